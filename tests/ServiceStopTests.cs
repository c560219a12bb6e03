/*
 * Each test gets a fresh temporary folder that serves both as SERVICES_DIR, where the k7webserver
 * file holds that service's status, and as the DirProgramData registry value, under which errors
 * are expected in Logs/ErrLog.txt; Dispose deletes the folder again.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Runs k7wsss's entry point against the service-manager stand-in, each service a file in SERVICES_DIR.
    public class ServiceStopTests : IDisposable
    {
        string strRoot = Path.Combine(Path.GetTempPath(), "ServiceStopTests-" + Guid.NewGuid());
        string strService;
        string strErrLog;

        public ServiceStopTests()
        {
            Directory.CreateDirectory(strRoot);
            Environment.SetEnvironmentVariable("SERVICES_DIR", strRoot);
            Registry.SetValue(SyncTests.BS_REG_ROOT, "DirProgramData", strRoot);
            strService = Path.Combine(strRoot, "k7webserver");
            strErrLog = Path.Combine(strRoot, "Logs", "ErrLog.txt");
        }

        public void Dispose()
        {
            Directory.Delete(strRoot, true);
        }

        static void Run(params string[] args)
        {
            // Main's single string[] parameter is passed as the one element of the object array.
            Assembly.Load("k7wsss").EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void StopEndsARunningService()
        {
            File.WriteAllText(strService, "Running");
            Run("stop");
            Assert.Equal("Stopped", File.ReadAllText(strService));
            Assert.False(File.Exists(strErrLog));
        }

        [Fact]
        public void MissingServiceIsLogged()
        {
            Run("stop");
            Assert.Contains("Service k7webserver was not found", File.ReadAllText(strErrLog));
        }

        [Fact]
        public void OtherArgumentsLeaveTheServiceRunning()
        {
            File.WriteAllText(strService, "Running");
            // Neither no arguments nor "start" may stop the service; a stop would have rewritten
            // the file to Stopped.
            Run();
            Run("start");
            Assert.Equal("Running", File.ReadAllText(strService));
        }
    }
}
