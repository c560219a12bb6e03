/*
 * When run with the argument stop, asks the k7webserver Windows service to stop, checking its
 * status and resending the request up to six times. Any exception is appended, timestamped, to
 * ErrLog.txt under a Logs folder read from a LocalMachine registry value.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.ServiceProcess;

namespace k7ws_ss
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any other argument, or none, exits without touching the service.
            if (args.Length <= 0)
                return;
            if (args[0] != "stop")
                return;
            StopK7Ws();
        }

        static bool StopK7Ws()
        {
            bool success = false;
            int i = 0;

            using (ServiceController service = new ServiceController("k7webserver"))
            {
                try
                {
                    do
                    {
                        // Status is cached by the controller, so each pass must re-query it.
                        service.Refresh();
                        // StopPending counts as success, so the method does not wait for the stop
                        // to finish.
                        if (service.Status.Equals(ServiceControllerStatus.Stopped) || service.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            success = true;
                        }

                        if (success == true)
                            break;

                        service.Stop();
                        i++;
                    }
                    while (i <= 5);

                    // False means six Stop calls were made without the status being rechecked
                    // after the last one.
                    return success;
                }
                catch (Exception e1)
                {
                    LogError(e1.Message);
                    return false;
                }
            }
        }

        static string RegRead(string SubKey, string KeyName)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(SubKey))
            {
                if (rk == null) { return null; }
                // A missing value yields null; a non-string value makes the cast throw.
                return (string)rk.GetValue(KeyName);
            }
        }

        static void LogError(string ErrorMsg)
        {
            string logFolder = RegRead(@"SOFTWARE\OBMENIA Computing\K7AddonServer", "DirProgramData");
            // If the registry value or key is absent, logFolder is null and the path becomes the
            // relative "\Logs".
            logFolder = logFolder + @"\Logs";

            if (Directory.Exists(logFolder) == false) Directory.CreateDirectory(logFolder);

            using (StreamWriter sw = new StreamWriter(logFolder + @"\ErrLog.txt", true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " " + ErrorMsg);
            }
        }
    }
}
