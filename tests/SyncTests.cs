/*
 * Each test builds a temporary server folder with two registered ids, three packages on two
 * policies and a 3000-byte setup.exe. It then starts ManagementServer.exe on a free loopback port
 * and resets the K7AddonServer registry tree to point at it and at fresh data and product folders.
 * The tests run syncs, change the server's files between them, and check the ClientPackageInfo
 * status pair, the files under data/Packages and the setup copy under product/k7biz/install.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClientSetupSync;
using K7JSONParser;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs the sync in this process, as Program.Main does, against the management-server stand-in in its own process.
    public class SyncTests : IDisposable
    {
        public const string BS_REG_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\OBMENIA Computing\K7AddonServer";
        const string ADDON_REG_ROOT = BS_REG_ROOT + @"\AddOnServer";
        const string ADDON_REG_CLIENT_PACKAGE = ADDON_REG_ROOT + @"\ClientPackageInfo";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder and its own
        /// server.
        /// </summary>
        string strRoot = Path.Combine(Path.GetTempPath(), "SyncTests-" + Guid.NewGuid());
        string strServer;
        string strData;
        string strProduct;
        Process server;
        List<string> requests = new List<string>();

        public SyncTests()
        {
            strServer = Path.Combine(strRoot, "server");
            strData = Path.Combine(strRoot, "data");
            strProduct = Path.Combine(strRoot, "product");
            Directory.CreateDirectory(Path.Combine(strServer, "policies"));
            File.WriteAllText(Path.Combine(strServer, "registered.txt"), "SRV0\nSRV1\n");
            // p1 and p2 share policy 10, so one download of that policy has to serve both, as
            // checked after the first sync.
            File.WriteAllText(Path.Combine(strServer, "packages.json"),
                "[{\"pkgid\":\"p1\",\"plcyid\":\"10\"},{\"pkgid\":\"p2\",\"plcyid\":\"10\"},{\"pkgid\":\"p3\",\"plcyid\":\"20\"}]");
            WritePolicy("10", 3);
            WritePolicy("20", 7);
            File.WriteAllBytes(Path.Combine(strServer, "setup.exe"), new byte[3000]);

            int port = FreePort();
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagementServer.exe"), "\"" + strServer + "\" " + port);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            server = Process.Start(psi);
            server.OutputDataReceived += (sender, e) => { lock (requests) if (e.Data != null) requests.Add(e.Data); };
            server.BeginOutputReadLine();
            // Waits up to 100 × 100 ms, about ten seconds, for the server to answer; if it never
            // does, the loop just ends without an error.
            for (int i = 0; i < 100 && !Ping(port); i++)
            {
                Thread.Sleep(100);
            }

            // Passing false keeps this from throwing when the tree does not exist; the call clears
            // values that a previous test left.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\OBMENIA Computing\K7AddonServer", false);
            Registry.SetValue(BS_REG_ROOT, "DirProgramData", strData);
            Registry.SetValue(BS_REG_ROOT, "DirProductBase", strProduct);
            // The spaces around the address stay in the value; the tests that expect a successful
            // sync rely on the address being accepted with them.
            Registry.SetValue(ADDON_REG_ROOT, "MSAddress", " 127.0.0.1:" + port + " ");
            Registry.SetValue(ADDON_REG_ROOT, "ServerId", "SRV1");
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(strRoot, true);
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static bool Ping(int port)
        {
            try
            {
                WebRequest.Create("http://127.0.0.1:" + port + "/k7bizclnt/ping.asp").GetResponse().Close();
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        void WritePolicy(string PolicyId, int version)
        {
            File.WriteAllText(Path.Combine(strServer, "policies", PolicyId + ".json"),
                "{\"header\":{\"version\":" + version + "},\"update\":{\"url\":\"http://upd/" + PolicyId + "\",\"days\":[1,2]}}");
        }

        string[] Requests()
        {
            lock (requests)
                return requests.ToArray();
        }

        static void Sync(params string[] args)
        {
            new Sync().Start(args);
        }

        static object Reg(string ValueName)
        {
            return Registry.GetValue(ADDON_REG_CLIENT_PACKAGE, ValueName, null);
        }

        static void AssertStatus(int status, int error)
        {
            // Assert.Equal passes only if the value reads back as a boxed int, as a REG_DWORD
            // does.
            Assert.Equal(status, Reg("ClntPkgStatus"));
            Assert.Equal(error, Reg("ClntPkgSyncError"));
        }

        string PackageFile(string PackageId)
        {
            return Path.Combine(strData, "Packages", PackageId + ".pkg");
        }

        Hashtable Package(string PackageId)
        {
            return (Hashtable)JSON.JsonDecode(File.ReadAllText(PackageFile(PackageId)));
        }

        string SetupFile()
        {
            return Path.Combine(strProduct, "k7biz", "install", "setup.exe");
        }

        [Fact]
        public void FirstSyncStoresSetupAndPackages()
        {
            Sync();

            AssertStatus(4, 0);
            Assert.Equal(3000, new FileInfo(SetupFile()).Length);
            // Each entry is package:policy:version, e.g. p3:20:7 expects p3.pkg to have ver 7 and
            // the update url of policy 20.
            foreach (string strPackage in new[] { "p1:10:3", "p2:10:3", "p3:20:7" })
            {
                string[] strParts = strPackage.Split(':');
                Hashtable htPackage = Package(strParts[0]);
                Assert.Equal(strParts[2], htPackage["ver"].ToString());
                Assert.Equal("http://upd/" + strParts[1], ((Hashtable)htPackage["update"])["url"]);
            }
            ArrayList alMeta = (ArrayList)((Hashtable)JSON.JsonDecode(File.ReadAllText(Path.Combine(strData, "Packages", "pkg.meta"))))["pkgs"];
            Assert.Equal(new[] { "p1", "p2", "p3" }, alMeta.Cast<Hashtable>().Select(ht => ht["pkgid"].ToString()));
            long lngModified = (long)(File.GetLastWriteTimeUtc(Path.Combine(strServer, "setup.exe")) - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Equal(lngModified, Reg("ClntPkgLastModified"));
            Assert.InRange(Convert.ToInt64(Reg("ClntPkgLastSyncRun")), Utils.GetNow() - 60, Utils.GetNow());

            // The stand-in logs each request before answering it; the setup download comes after the policies.
            for (int i = 0; i < 50 && !Requests().Any(r => r.StartsWith("GET /k7biz/install/setup.exe")); i++)
            {
                // Output lines arrive on another thread, so this waits up to 50 × 100 ms for the
                // setup line before counting.
                Thread.Sleep(100);
            }
            // The policy request's logged body ends with pid=10, and exactly one such line means
            // policy 10 was fetched once for both p1 and p2.
            Assert.Single(Requests(), r => r.EndsWith("pid=10"));

            // With folders in the setup's place the copy to the install folder fails, and its error stays.
            File.Delete(SetupFile());
            Directory.CreateDirectory(Path.Combine(SetupFile(), "setup.exe"));
            Sync();
            AssertStatus(100, 107);
        }

        [Fact]
        public void SyncAgainKeepsWhatIsCurrentAndFollowsTheServer()
        {
            Sync();
            string strPackage = File.ReadAllText(PackageFile("p1"));

            // Nothing changed on the server, so the status is 1 and the text of p1.pkg stays as it
            // was.
            Sync();
            AssertStatus(1, 0);
            Assert.Equal(strPackage, File.ReadAllText(PackageFile("p1")));
            Assert.True(File.Exists(SetupFile()));

            // Only policy 20 moves to version 8, so only p3 changes and the status becomes 6.
            WritePolicy("20", 8);
            Sync();
            AssertStatus(6, 0);
            Assert.Equal("8", Package("p3")["ver"].ToString());
            Assert.Equal("3", Package("p1")["ver"].ToString());

            // With p1 as the only package listed, the files of p2 and p3 are removed.
            File.WriteAllText(Path.Combine(strServer, "packages.json"), "[{\"pkgid\":\"p1\",\"plcyid\":\"10\"}]");
            Sync();
            Assert.True(File.Exists(PackageFile("p1")));
            Assert.False(File.Exists(PackageFile("p2")));
            Assert.False(File.Exists(PackageFile("p3")));

            // A policy that failed to download is fetched again once the server has it.
            File.Delete(Path.Combine(strServer, "policies", "10.json"));
            Sync();
            WritePolicy("10", 3);
            Sync();
            Assert.Equal("3", Package("p1")["ver"].ToString());
        }

        [Fact]
        public void ServerWithoutSetupOrPackages()
        {
            Sync();

            File.Delete(Path.Combine(strServer, "setup.exe"));
            WritePolicy("20", 8);
            Sync();
            AssertStatus(100, 102);

            File.Delete(Path.Combine(strServer, "packages.json"));
            Sync();
            AssertStatus(0, 0);
            Assert.Empty(Directory.GetFiles(Path.Combine(strData, "Packages")));
        }

        [Fact]
        public void RegistrationAndSettingsErrors()
        {
            // SRV2 is not in registered.txt, so the sync stops with error 101 before either folder
            // is created.
            Registry.SetValue(ADDON_REG_ROOT, "ServerId", "SRV2");
            Sync();
            AssertStatus(100, 101);
            Assert.False(Directory.Exists(strData));
            Assert.False(Directory.Exists(strProduct));

            // /skipreg goes past the failed registration check and syncs in full.
            Sync("/skipreg");
            AssertStatus(4, 0);
            Assert.True(File.Exists(SetupFile()));

            Registry.SetValue(BS_REG_ROOT, "DirProductBase", "");
            Sync("/skipreg");
            AssertStatus(100, 106);

            // A port that was just released has nothing listening, so the server cannot be reached
            // and the error is 100.
            Registry.SetValue(ADDON_REG_ROOT, "MSAddress", "127.0.0.1:" + FreePort());
            Sync("/skipreg");
            AssertStatus(100, 100);

            Registry.SetValue(ADDON_REG_ROOT, "MSAddress", "");
            Sync("/skipreg");
            AssertStatus(100, 101);
        }

        [Fact]
        public void EntryPointReturnsWhileAnotherInstanceRuns()
        {
            Registry.SetValue(ADDON_REG_CLIENT_PACKAGE, "ClntPkgLastSyncRun", 12345);
            // The mutex is created without being owned, so the test passes only if the entry point
            // treats an existing mutex of this name as another running instance.
            using (new Mutex(false, "{524AA3C0-3E7C-4a1a-8B33-07BC839D5982}"))
            {
                typeof(Sync).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            Assert.Equal(12345, Reg("ClntPkgLastSyncRun"));
        }
    }
}
