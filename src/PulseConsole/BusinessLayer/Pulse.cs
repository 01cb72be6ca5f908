using System;

namespace PulseConsole.BusinessLayer
{
    public class Pulse
    {
        private MainLogic po;  //po = Object of the type MainLogic, the parent object of this invocation of Pulse.

        public Pulse(MainLogic instantiatingObject)
        {
            this.po = instantiatingObject;
        }



        /// <summary>
        /// Returns false only when the webservice call or the status print throws, and
        /// areCommandsPending is then false.
        /// </summary>
        public Boolean sendPulse(out Boolean areCommandsPending)
        {

            int commandsPending = 0;
            Boolean bSuccess = true;
            // Set before the try so the out value is defined on every path, including the
            // exception path.
            areCommandsPending = false;

            try
            {
                String sSuccess;
                PulseConsole.MainPulseWebservices.MainServices mainPulseAPI = new MainPulseWebservices.MainServices();
                mainPulseAPI.Url = "http://localhost:12345/MainServices.asmx";


                //NOTE: Sends time in UTC...
                mainPulseAPI.AcceptPulse(12345, "PulseConsole.testclientusername", Properties.Settings.Default.ClientMachineID, DateTime.UtcNow, "PST", out commandsPending, out sSuccess);


                // Only a positive count raises the flag; zero or a negative count leaves it false.
                if (commandsPending > 0) { areCommandsPending = true; }
                else { areCommandsPending = false; }
                

                po.print("Succesfully sent pulse to server and number of commands pending is: " + commandsPending, 1);
            }
            catch (Exception e)
            {
                CustomError.logError(2, "Pulse client encountered an exception calling the SendPulse() webservice.", ErrorSeverity.MediumSeverity, ErrorLogLocation.logLocally);
                bSuccess = false;
            }

            return bSuccess; //true on successful pulse execution - not related to commands pending on this pulse...
        }

    }
}
