using System;
using System.IO;
using System.Security.Cryptography;

namespace PulseClientUtilities.BusinessLayer
{
    static class MD5hash
    {
        /// <summary>
        /// Returns the MD5 of the file as lower case hex text, "" when the file can't be read.
        /// </summary>
        public static string hashFile(string sPath)
        {
            // Any failure (missing file, lock, denied access) gives "", which
            // downloadAndVerifyUpdate reports as code 17.
            try
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = File.OpenRead(sPath))
                {
                    // BitConverter writes "AB-01-FF". Stripping the dashes and lowering the case
                    // gives "ab01ff", so 16 bytes become 32 characters.
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Lists each file of the install folder with its name, byte count and MD5, as the Pulse Management Server holds them.
        /// </summary>
        public static string hashFiles()
        {
            string sResult = "";
            foreach (string sFile in Directory.GetFiles(Globals.getPulseInstallPath()))
            {
                FileInfo fi = new FileInfo(sFile);
                // A file that can't be hashed is still listed, with nothing after its byte count.
                sResult = sResult + fi.Name + " " + fi.Length + " " + hashFile(sFile) + Environment.NewLine;
            }
            return sResult;
        }
    }
}
