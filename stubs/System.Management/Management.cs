// STAND-IN for Windows' WMI (System.Management), whose classes throw NotImplementedException under mono.
// An unsigned assembly of the same name, loaded from beside PulseConsole.exe, with only the members PulseConsole calls.
// It answers Win32_Processor, Win32_LogicalDisk and Win32_OperatingSystem from this machine's own data.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    static class Wmi
    {
        // The instance of a WMI class ("win32_processor", "Win32_LogicalDisk.DeviceID=\"c:\"", "SELECT * FROM Win32_OperatingSystem").
        public static Dictionary<string, object> Instance(string sPathOrQuery)
        {
            // Only the class name is used, so the DeviceID key and any WHERE clause are ignored
            // and every disk path gives the same serial. WMI answers per instance.
            string sClass = sPathOrQuery.Split(' ').Last().Split('.')[0].ToLower();
            string sMachineId = File.ReadAllText("/etc/machine-id").Trim().ToUpper();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (sClass == "win32_processor")
                values["ProcessorId"] = sMachineId.Substring(0, 16);
            else if (sClass == "win32_logicaldisk")
                values["VolumeSerialNumber"] = sMachineId.Substring(16, 8);
            else if (sClass == "win32_operatingsystem")
            {
                string sPretty = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME="));
                values["Caption"] = sPretty.Substring(12).Trim('"');
                ushort iServicePack;
                ushort.TryParse(Environment.OSVersion.ServicePack, out iServicePack);
                values["ServicePackMajorVersion"] = iServicePack;
                values["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            }
            else
                throw new ManagementException("Invalid class " + sClass);
            return values;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string sMessage) : base(sMessage) { }
    }

    public class ManagementObject
    {
        private string sPath;
        private Dictionary<string, object> values;

        /// <summary>
        /// Values stay unset until Get is called, while the real ManagementObject binds on first
        /// property access.
        /// </summary>
        public ManagementObject(string path) { sPath = path; }

        internal ManagementObject(Dictionary<string, object> inValues) { values = inValues; }

        public void Get() { values = Wmi.Instance(sPath); }

        public object this[string propertyName] { get { return GetPropertyValue(propertyName); } }

        public object GetPropertyValue(string propertyName)
        {
            if (!values.ContainsKey(propertyName)) throw new ManagementException("Not found " + propertyName);
            return values[propertyName];
        }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }
    }

    public class PropertyDataCollection
    {
        private ManagementObject owner;

        internal PropertyDataCollection(ManagementObject inOwner) { owner = inOwner; }

        public PropertyData this[string propertyName] { get { return new PropertyData(owner.GetPropertyValue(propertyName)); } }
    }

    public class PropertyData
    {
        internal PropertyData(object inValue) { Value = inValue; }

        public object Value { get; private set; }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private ManagementObject[] objects;

        /// <summary>
        /// Always holds one object, while WMI's GetInstances returns every instance, such as one
        /// per logical disk.
        /// </summary>
        internal ManagementObjectCollection(string sPathOrQuery) { objects = new[] { new ManagementObject(Wmi.Instance(sPathOrQuery)) }; }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementClass
    {
        private string sPath;

        public ManagementClass(string path) { sPath = path; }

        public ManagementObjectCollection GetInstances() { return new ManagementObjectCollection(sPath); }
    }

    public class ManagementObjectSearcher
    {
        private string sQuery;

        public ManagementObjectSearcher(string queryString) { sQuery = queryString; }

        public ManagementObjectCollection Get() { return new ManagementObjectCollection(sQuery); }
    }
}
