/*
 * Static helpers for the sync: Unix-second time conversion, reading and writing values under
 * HKEY_LOCAL_MACHINE, HTTP requests that hand back error responses instead of throwing, and output
 * to the Windows debug stream.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Net;
using System.Text;
using System.IO;

namespace ClientSetupSync
{
    public static class Utils
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern void OutputDebugString(string message);

        //UTC is in seconds
        public static DateTime GetDateTimeFromUTC(long UTC)
        {
            DateTime univDateTime = Convert.ToDateTime("1970-Jan-01");
            // Takes the local offset at the converted instant. For example, UTC 0 with a +5:30
            // offset gives 1970-01-01 05:30.
            TimeSpan localOffset = TimeZone.CurrentTimeZone.GetUtcOffset(univDateTime.AddSeconds(UTC));
            double doubleUtcOffset = localOffset.TotalSeconds;
            return univDateTime.AddSeconds(UTC + doubleUtcOffset);
        }

        public static long GetUTCFromDateTime(DateTime dt)
        {
            double utc = dt.ToUniversalTime().Subtract(Convert.ToDateTime("1970-01-01")).TotalSeconds;
            // The cast drops the fractional part, so 1.9 seconds becomes 1.
            return (long)utc;
        }

        /// <summary>
        /// Returns null when the key is missing and an empty string when only the value is missing,
        /// because Convert.ToString turns null into an empty string.
        /// </summary>
        public static string RegRead(string SubKey, string KeyName)
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(SubKey, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
            {
                if (reg == null)
                    return null;
                return Convert.ToString(reg.GetValue(KeyName));
            }
        }

        /// <summary>
        /// Registry.SetValue creates the key if needed. int values such as GetNow become DWORD, and
        /// long values such as the setup modification time become QWORD.
        /// </summary>
        public static void RegWrite(string KeyName, string ValueName, object Data)
        {
            RegistryValueKind valueKind;
            if (Data is string)
            {
                valueKind = RegistryValueKind.String;
            }
            else if (Data is Int16 || Data is Int32)
            {
                valueKind = RegistryValueKind.DWord;
            }
            else if (Data is Int64)
            {
                valueKind = RegistryValueKind.QWord;
            }
            else
            {
                valueKind = RegistryValueKind.Unknown;
            }

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + KeyName, ValueName, Data, valueKind);
        }

        public static void RegDelete(string SubKey, string ValueName)
        {
            using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(SubKey, true))
            {
                if (reg == null)
                    return;
                reg.DeleteValue(ValueName);
            }
        }

        /// <summary>
        /// Unix time in whole seconds, truncated to int.
        /// </summary>
        public static int GetNow()
        {
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// A WebException returns its attached response, such as a 404, or null when no response
        /// arrived, so callers check for null and then StatusCode. POST bodies are sent
        /// ASCII-encoded as form data.
        /// </summary>
        public static HttpWebResponse SendWebRequest(string URL, string HttpMethod, string PostParams)
        {
            HttpWebResponse myHttpWebResponse = null;
            HttpWebRequest myHttpWebRequest;

            myHttpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
            myHttpWebRequest.Method = HttpMethod;
            try
            {
                if (HttpMethod.ToUpper() == "POST")
                {
                    myHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    byte[] bytes = new ASCIIEncoding().GetBytes(PostParams);
                    myHttpWebRequest.ContentLength = bytes.Length;
                    using (Stream stream = myHttpWebRequest.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            }
            catch (WebException webEx)
            {
                myHttpWebResponse = (HttpWebResponse)webEx.Response;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return myHttpWebResponse;
        }

        public static void DebugString(string msg)
        {
            // Output appears only to an attached debugger or a debug-output viewer.
            OutputDebugString(msg);
        }
}
}
