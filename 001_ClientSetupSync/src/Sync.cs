/*
 * Keeps a local client setup file and per-package policy files in step with a management server
 * whose address is read from the registry, and publishes progress in registry values. Start reads
 * folder paths and calls DoSync. DoSync checks the address, pings the server, checks registration,
 * then calls FetchClientSetupInfo. FetchClientSetupInfo fetches package metadata, refreshes the
 * package files through StorePackageInfoInDisk and returns a code that tells DoSync whether to
 * download setup.exe. Every step reports through SetClientPackageStatus, and any exception that
 * escapes reaches Start, which logs it and records the error status.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using K7JSONParser;

namespace ClientSetupSync
{
    /// <summary>
    /// Fields are filled in order: the folders in Start, then the server address in DoSync, so the
    /// helper methods depend on being called only after those steps.
    /// </summary>
    public class Sync
    {
        const string ADDON_REG_ROOT = @"SOFTWARE\OBMENIA Computing\K7AddonServer\AddOnServer";
        const string BS_REG_ROOT = @"SOFTWARE\OBMENIA Computing\K7AddonServer";
        const string ADDON_REG_CLIENT_PACKAGE = @"SOFTWARE\OBMENIA Computing\K7AddonServer\AddOnServer\ClientPackageInfo";
        const string ADDON_REG_CLIENT_PACKAGE_LIST = @"SOFTWARE\OBMENIA Computing\K7AddonServer\AddOnServer\ClientPackageInfo\Packages";
        const string SETUP_FILENAME = "setup.exe";

        /// <summary>
        /// Values written to ClntPkgStatus.
        /// </summary>
        const int CLIENT_PACKAGE_STATUS_NOSETUP = 0;
        const int CLIENT_PACKAGE_STATUS_UPTODATE = 1;
        const int CLIENT_PACKAGE_STATUS_DOWNLOADING_METADATA = 2;
        const int CLIENT_PACKAGE_STATUS_DOWNLOADING_SETUP = 3;
        const int CLIENT_PACKAGE_STATUS_NEWPACKAGE_UPDATED = 4;
        const int CLIENT_PACKAGE_SYNC_PROGRESS = 5;
        const int CLIENT_PACKAGE_NEW_AVAILABLE = 6;
        const int CLIENT_PACKAGE_LIST_UPDATED = 7;

        /// <summary>
        /// Written to ClntPkgStatus, while the ERROR_ codes below go to ClntPkgSyncError, so
        /// sharing the number 100 with ERROR_UNABLE_TO_CONNECT_MANAGEMENT_SERVER causes no clash.
        /// </summary>
        const int CLIENT_PACKAGE_STATUS_ERROR = 100;

        const int ERROR_UNABLE_TO_CONNECT_MANAGEMENT_SERVER = 100;
        const int ERROR_ADDON_SERVER_NOT_REGISTERED_WITH_MANAGEMENT_SERVER = 101;
        const int ERROR_CLIENT_SETUP_NOTFOUND_ON_MANAGEMENT_SERVER = 102;
        const int ERROR_UNABLE_TO_VERIFY_ADDON_REGISTRATION = 103;
        const int ERROR_WHILE_DOWNLOADING_PACKAGE_METADATA = 104;
        const int ERROR_WHILE_DOWNLOADING_POLICIES = 105;
        const int ERROR_CLIENT_SETUP_LOCAL_PATH_UNDEFINED = 106;
        const int ERROR_UNEXPECTED_ERROR = 107;
        const int ERROR_WHILE_DOWNLOADING_CLIENT_SETUP = 108;

        string   gm_strManagementServerAddress;
        string gm_strProgramDataFolder;
        string gm_strProductDir;
        bool bSkipRegistrationCheck;

        public Sync()
        {
        }

        /// <summary>
        /// Runs one whole sync pass and does not rethrow, so any failure inside DoSync ends as a
        /// log entry plus an error status.
        /// </summary>
        public void Start(string[] args)
        {
            Utils.DebugString("Started");
            gm_strProgramDataFolder = Utils.RegRead(BS_REG_ROOT, "DirProgramData");
            gm_strProductDir = Utils.RegRead(BS_REG_ROOT, "DirProductBase");
            // Marks the sync as in progress before any network work, so a stale status from an
            // earlier run is replaced at once.
            SetClientPackageStatus(CLIENT_PACKAGE_SYNC_PROGRESS, 0);

            try
            {
                // The switch is recognised only as the first argument, and only in exactly this
                // case.
                if (args.Length > 0 && args[0] == "/skipreg")
                {
                    bSkipRegistrationCheck = true;
                }
                
                DoSync();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            // Runs whether DoSync succeeded, returned early or threw, so ClntPkgLastSyncRun
            // records the time of the last attempt in Unix seconds.
            Utils.RegWrite(ADDON_REG_CLIENT_PACKAGE, "ClntPkgLastSyncRun", Utils.GetNow());
            Utils.DebugString("Written in Registry. ClntPkgLastSyncRun - " + Utils.GetNow());
        }

        /// <summary>
        /// Appends one line to Logs\ClientSyncErr.log under the program data folder, creating the
        /// folder first, and then records the unexpected-error status.
        /// </summary>
        void LogError(Exception ex)
        {
            string strLogFolder = gm_strProgramDataFolder + "\\Logs";
            
            if (!Directory.Exists(strLogFolder))
            {
                Directory.CreateDirectory(strLogFolder);
            }
            
            using (StreamWriter sw = new StreamWriter(strLogFolder + "\\ClientSyncErr.log", true))
            {
                sw.WriteLine(DateTime.Now.ToString() + " - " + ex.Message + " - " + ex.Source + " - " + ex.StackTrace);
            }
            
            Utils.DebugString("ERROR. Check the log file: " + strLogFolder + "\\ClientSyncErr.log");
            // Every logged error, including the download and copy failures, ends as
            // ERROR_UNEXPECTED_ERROR in the registry.
            SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_UNEXPECTED_ERROR);
        }

        /// <summary>
        /// Each failed check writes its own error status and returns, so later steps run only once
        /// the address, the ping and the registration are all confirmed.
        /// </summary>
        void DoSync()
        {
            //Check for management server address
            gm_strManagementServerAddress = Utils.RegRead(ADDON_REG_ROOT, "MSAddress");
            // RegRead gives null when the key is missing and an empty string when the value is
            // missing, so both cases mean the server was never registered.
            if (gm_strManagementServerAddress == null || gm_strManagementServerAddress == "")
            {
                SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR,ERROR_ADDON_SERVER_NOT_REGISTERED_WITH_MANAGEMENT_SERVER);
                Utils.DebugString("ADDON_SERVER_NOT_REGISTERED_WITH_MANAGEMENT_SERVER");
                return;
            }
            // The trimmed address is used to build every request URL below.
            gm_strManagementServerAddress = gm_strManagementServerAddress.Trim();

            if (!PingMasterServer())
            {
                SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_UNABLE_TO_CONNECT_MANAGEMENT_SERVER);
                Utils.DebugString("UNABLE_TO_CONNECT_MANAGEMENT_SERVER");
                return;
            }

            // 1 means registered, 0 means the check could not be made, and 2 means not registered.
            // /skipreg forces 1 and skips the server call.
            int intRegStatus = 0;
            
            if (bSkipRegistrationCheck)
            {
                intRegStatus = 1;
            }
            else
            {
                intRegStatus = IsAddonServerRegisteredWithManagementServer();    
            }
            switch (intRegStatus)
            {
                case 0:
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_UNABLE_TO_VERIFY_ADDON_REGISTRATION);
                    return;
                case 2:
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_ADDON_SERVER_NOT_REGISTERED_WITH_MANAGEMENT_SERVER);
                    return;
            }

            long lngSetupFileLastModified = 0;
            long lngClientSetupFileSize = 0;
            bool bDownloadSetupFile = false;

            // Codes come from FetchClientSetupInfo: 1 means the server reports no setup, 2 means
            // no setup file was found, 3 means up to date, 4 means up to date with new policies,
            // and 6 means no product folder. 0 and 5 fall to the default and start a download.
            switch (FetchClientSetupInfo(out lngSetupFileLastModified, out lngClientSetupFileSize)) 
            {
                case 1: 
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_NOSETUP, 0);
                    // With no setup on the server, every locally stored package file is removed.
                    DeleteAllPackages();
                    break;
                case 2:
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_CLIENT_SETUP_NOTFOUND_ON_MANAGEMENT_SERVER);
                    break;
                case 3:
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_UPTODATE, 0);
                    break;
                case 4:
                    SetClientPackageStatus(CLIENT_PACKAGE_NEW_AVAILABLE, 0);
                    break;
                case 6:
                    SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_CLIENT_SETUP_LOCAL_PATH_UNDEFINED);
                    break;
                case -1: // GetFullPackageList has set the error
                    break;
                default:
                    bDownloadSetupFile = true;
                    break;
            }

            // Only a download that passes its size check changes the status and stores the
            // server's modification time. On the next run FetchClientSetupInfo compares the local
            // file with that stored time.
            if (bDownloadSetupFile)
            {
                if (!DownloadClientSetup(lngClientSetupFileSize))
                {
                    return;
                }
                SetClientPackageStatus(CLIENT_PACKAGE_STATUS_NEWPACKAGE_UPDATED, 0);
                Utils.RegWrite(ADDON_REG_CLIENT_PACKAGE, "ClntPkgLastModified", lngSetupFileLastModified);
            }
        }
        
        /// <summary>
        /// Downloads setup.exe into install\Working first and copies it over install\setup.exe only
        /// when its length equals the size in the metadata, so a partial file never replaces the
        /// installed copy. Returns true only after that copy.
        /// </summary>
        bool DownloadClientSetup(long intRequiredFileSize)
        {
            string strInstallFolder;
            string strWorkInProgressFolder;

            if (gm_strProductDir == null || gm_strProductDir == "")
            {
                SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_CLIENT_SETUP_LOCAL_PATH_UNDEFINED);
                return false;
            }

            strInstallFolder = gm_strProductDir +  @"\k7biz\install\";
            strWorkInProgressFolder = gm_strProductDir + @"\k7biz\install\Working\";

            if (!Directory.Exists(strWorkInProgressFolder))
            {
                Directory.CreateDirectory(strWorkInProgressFolder);
            }

            // Up to three attempts. A WebException waits five seconds and tries again, while any
            // other exception leaves through Start's handler.
            WebClient client = new WebClient();
            Uri uri = new Uri("http://" + gm_strManagementServerAddress + "/k7biz/install/setup.exe");
            
            bool Downloaded = false;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    Utils.DebugString("Downloading setup file");
                    client.DownloadFile(uri, strWorkInProgressFolder + SETUP_FILENAME);
                    Downloaded = true;
                }
                catch (WebException ex)
                {
                    if (ex.Status != WebExceptionStatus.Success)
                    {
                        Thread.Sleep(5000);
                    }
                    continue;
                }
                break;
            }
            client.Dispose();
            
            try
            {
                if (Downloaded)
                {
                    FileStream fs = File.OpenRead(strWorkInProgressFolder + SETUP_FILENAME);
                    long lngSetupFileSize = fs.Length;
                    fs.Close();
                    fs.Dispose();
                    // Size is the only consistency check. For example, metadata size 1048576 with
                    // a downloaded length of 1048000 logs an error, and the working copy is left
                    // in place.
                    if (lngSetupFileSize == intRequiredFileSize)
                    {
                        File.Copy(strWorkInProgressFolder + SETUP_FILENAME, strInstallFolder + SETUP_FILENAME, true);
                        File.Delete(strWorkInProgressFolder + SETUP_FILENAME);
                        Utils.DebugString("Copied to the Install folder");
                        return true;
                    }
                    else
                    {
                        Exception ex = new Exception("The consistancy of the client setup file is differs");
                        LogError(ex);
                    }
                }
                else
                {
                    Exception ex = new Exception("Unable to download the package");
                    LogError(ex);
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening, copying or deleting the file is wrapped with this
                // prefix before logging.
                Exception lex = new Exception("Download Succeeds. Unable to move the file from working directory to install folder. " + ex.Message);
                LogError(lex);
            }
            return false;
        }

        /// <summary>
        /// Tries GET ping.asp up to three times and returns true on the first 200 response. A
        /// five-second pause follows every failed attempt, including the last.
        /// </summary>
        bool PingMasterServer()
        {
            bool bRet = false;
            string strRequestURL = "http://" + gm_strManagementServerAddress + "/k7bizclnt/ping.asp";
            HttpWebResponse myHttpWebResponse = null;

            for (int i = 0; i < 3; i++)
            {
                Utils.DebugString("Pinging Master Server " + strRequestURL);
                myHttpWebResponse = Utils.SendWebRequest(strRequestURL, "GET", null);
                if (myHttpWebResponse != null && myHttpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    myHttpWebResponse.Close();
                    bRet = true;
                    break;
                }
                Thread.Sleep(5000);
            }

            if (!bRet && myHttpWebResponse != null)
            {
                myHttpWebResponse.Close();
            }
            return bRet;
        }

        /// <summary>
        /// Returns 2 when no ServerId is stored or the server's sts is not "1", 0 when no 200
        /// response arrives, and 1 when sts is "1".
        /// </summary>
        int IsAddonServerRegisteredWithManagementServer()
        {
            int intRetVal = 0;

            string strSysId = Utils.RegRead(ADDON_REG_ROOT, "ServerId");
            if (strSysId == null || strSysId.Trim() == "")
            {
                return 2;
            }

            string strRequestURL = "http://" + gm_strManagementServerAddress + "/k7bizclnt/ads/registeraddon.asp";
            // The ServerId is appended to the form body as it stands.
            string strPostParam = "action=isreg&sysid=" + strSysId;

            Utils.DebugString("Checking AOS registration " + strRequestURL + "??" + strPostParam);
            
            HttpWebResponse myHttpWebResponse;
            myHttpWebResponse = Utils.SendWebRequest(strRequestURL, "POST", strPostParam);
            if (myHttpWebResponse == null || myHttpWebResponse.StatusCode != HttpStatusCode.OK)
            {
                if (myHttpWebResponse != null)
                {
                    myHttpWebResponse.Close();
                }
                return intRetVal;
            }

            string strResponseData = (new StreamReader(myHttpWebResponse.GetResponseStream())).ReadToEnd();
            myHttpWebResponse.Close();

            // The response must be a JSON array whose first element is an object with an sts key,
            // or the cast or index throws to Start.
            Hashtable htData = (Hashtable)((ArrayList)JSON.JsonDecode(strResponseData))[0];
            Utils.DebugString("Registration response: " + JSON.JsonEncode(htData));
            if (htData["sts"].ToString() == "1")
            {
                intRetVal = 1;
            }
            else
            {
                intRetVal = 2;
            }

            return intRetVal;
        }

        /// <summary>
        /// Both values are written on every call, so a success status also resets ClntPkgSyncError
        /// to the value passed, 0 on every success path here.
        /// </summary>
        void SetClientPackageStatus(int StatusCode, int ErrorCode)
        {
            Utils.RegWrite(ADDON_REG_CLIENT_PACKAGE, "ClntPkgStatus", StatusCode);
            Utils.RegWrite(ADDON_REG_CLIENT_PACKAGE, "ClntPkgSyncError", ErrorCode);
            Utils.DebugString("Written in Registry. ClntPkgStatus - " + StatusCode);
            Utils.DebugString("Written in Registry. ClntPkgSyncError - " + ErrorCode);
        }
        
        /// <summary>
        /// Out values stay 0 unless the metadata passes the checks. The return code starts at 0,
        /// becomes 3 when the local setup matches the server time and size, then becomes 4 if any
        /// policy is downloaded and 5 if any stale package entry is removed. Both changes happen
        /// only when the code is already nonzero, so a code of 0 stays 0.
        /// </summary>
        int FetchClientSetupInfo(out long lngSetupFileLastModified, out long lngClientSetupFileSize)
        {
            Utils.DebugString("Getting Full Package list from the MS");
            Hashtable htData = GetFullPackageList();
            Utils.DebugString("Full Package Info:" + JSON.JsonEncode(htData));
            int retVal = 0;

            lngSetupFileLastModified = lngClientSetupFileSize = 0;
            if (htData == null)
            {
                // GetFullPackageList has already written the error status.
                return -1;
            }
            // Any sts other than "1" is read as the server having no setup.
            if (htData["sts"].ToString() != "1")
            {
                return 1;
            }

            if (htData["stp_fnd"].ToString() == "0")
            {
                return 2;
            }

            if (gm_strProductDir == null || gm_strProductDir == "")
            {
                return 6;
            }

            // mod_dt and size must be integer strings. A parse failure throws to Start.
            lngSetupFileLastModified = long.Parse(htData["mod_dt"].ToString());
            lngClientSetupFileSize = long.Parse(htData["size"].ToString());

            string strSetupFilePath = gm_strProductDir + @"\k7biz\install\" + SETUP_FILENAME;
            if (File.Exists(strSetupFilePath))
            {
                string strLocalmodifiedtime = Utils.RegRead(ADDON_REG_CLIENT_PACKAGE, "ClntPkgLastModified");
                // A missing stored time counts as 0, so an existing setup.exe never counts as up
                // to date on the first run.
                long lngLocalmodifiedtime = (strLocalmodifiedtime == null || strLocalmodifiedtime == "") ? 0 : long.Parse(strLocalmodifiedtime.Trim());
                FileStream fs = File.OpenRead(strSetupFilePath);
                long setupfileSize = fs.Length;
                fs.Close();
                fs.Dispose();
                if (lngLocalmodifiedtime == lngSetupFileLastModified && setupfileSize == lngClientSetupFileSize)
                {
                    Utils.DebugString("No change in setup");
                    retVal = 3;
                }
            }

            // The same package list is saved unchanged into pkg.meta below.
            ArrayList htPackages = (ArrayList)htData["pkgs"];
            Hashtable htConsolePackage = new Hashtable();
            htConsolePackage["pkgs"] = htPackages;
            Hashtable htPolicyContents = new Hashtable();
            Hashtable htPackagesToStore = new Hashtable();
            string strPolicyContent = "";
            bool bIsDownload = true;
            string strConPckId;
            string strPlcyId;

            Hashtable htLocalPackages = GetLocalPackages();
            // Each package needs plcyid and pkgid. Packages are filled from three places in turn:
            // a policy already downloaded in this pass, a stored .pkg file whose ver equals
            // plcy_ver, or a new download.
            foreach (Hashtable htPack in htPackages)
            {
                strPlcyId = htPack["plcyid"].ToString();
                strConPckId = htPack["pkgid"].ToString();
                bIsDownload = true;

                // Caches policy content by policy id, so packages that share a policy cause a
                // single request. Hashtable.Add throws on a repeated package id.
                if (htPolicyContents.ContainsKey(strPlcyId))
                {
                    htPackagesToStore.Add(strConPckId, htPolicyContents[strPlcyId]);
                    bIsDownload = false;
                }
                else if(htLocalPackages.Count > 0 && htLocalPackages.ContainsKey(strConPckId))
                {
                    // A stored .pkg file must decode to a JSON object with a ver key. Its text is
                    // reused as it stands when that version matches.
                    Hashtable htTemp = (Hashtable)JSON.JsonDecode(htLocalPackages[strConPckId].ToString());
                    if (htTemp != null && htTemp["ver"].ToString() == htPack["plcy_ver"].ToString())
                    {
                        strPolicyContent = htLocalPackages[strConPckId].ToString();
                        htPackagesToStore.Add(strConPckId, strPolicyContent);
                        bIsDownload = false;
                    }
                }
                if (bIsDownload)
                {
                    Utils.DebugString("Downloading Policy " + strPlcyId);
                    // GetUpdatePolicy returns an empty string on failure, and that empty string is
                    // still cached and written to the package file.
                    strPolicyContent = GetUpdatePolicy(strPlcyId);
                    if (!htPolicyContents.ContainsKey(strPlcyId))
                    {
                        htPolicyContents.Add(strPlcyId, strPolicyContent);
                    }
                    htPackagesToStore.Add(strConPckId, strPolicyContent);
                    if (retVal != 0)
                    {
                        retVal = 4;
                    }
                }
            }
            // StorePackageInfoInDisk returns true only when some local package was not in the
            // server's set.
            if (StorePackageInfoInDisk(htLocalPackages, htPackagesToStore, htConsolePackage))
            {
                if (retVal != 0)
                {
                    retVal = 5;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Writes each server package as &lt;id&gt;.pkg, UTF-8 with no byte order mark, rewrites
        /// pkg.meta and deletes local .pkg files whose id is not in the server's set. Returns true
        /// if any local id was missing from that set, even when its deletion failed.
        /// </summary>
        bool StorePackageInfoInDisk(Hashtable htLocalPackages, Hashtable htServerPackages, Hashtable htConsolePackage)
        {
            bool bRetVal = false;
            UTF8Encoding enc = new UTF8Encoding(false);
            string strPkgsPath = gm_strProgramDataFolder + @"\Packages\{0}.pkg";
            if (!Directory.Exists(gm_strProgramDataFolder + @"\Packages"))
            {
                Directory.CreateDirectory(gm_strProgramDataFolder + @"\Packages");
            }

            foreach (DictionaryEntry deEntry in htServerPackages)
            {
                string strPkgFile = string.Format(strPkgsPath, deEntry.Key.ToString());
                // An id that resolves outside the Packages folder is skipped. For example, the id
                // ..\x would give Packages\..\x.pkg, which leaves the folder.
                if (!IsPathInFolder(gm_strProgramDataFolder + @"\Packages", strPkgFile))
                {
                    Utils.DebugString("Package skipped, invalid id " + deEntry.Key.ToString());
                    continue;
                }
                File.WriteAllText(strPkgFile, deEntry.Value.ToString(), enc);
            }

            // pkg.meta holds only the pkgs list from the metadata.
            string strConPkgValue = JSON.JsonEncode(htConsolePackage);
            File.WriteAllText(gm_strProgramDataFolder + @"\Packages\pkg.meta", strConPkgValue, enc);

            foreach (DictionaryEntry deLocal in htLocalPackages)
            {
                if (!htServerPackages.ContainsKey(deLocal.Key))
                {
                    try
                    {
                        File.Delete(string.Format(strPkgsPath, deLocal.Key.ToString()));
                        Utils.DebugString("Package Deleted " + deLocal.Key.ToString());
                    }
                    catch
                    {
                    }
                    // Set even when File.Delete failed, since the catch is empty.
                    bRetVal = true;
                }
            }

            return bRetVal;
        }
        
        /// <summary>
        /// A separator is appended to the base path so that a sibling such as Packages2\a.pkg does
        /// not match the folder Packages. The comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool IsPathInFolder(string strFolder, string strFile)
        {
            string strBase = Path.GetFullPath(strFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(strFile).StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes every file in Packages, pkg.meta included. A file that cannot be deleted is left
        /// and the rest are still tried.
        /// </summary>
        void DeleteAllPackages()
        {
            if (!Directory.Exists(gm_strProgramDataFolder + @"\Packages"))
            {
                return;
            }

            string[] strFiles = Directory.GetFiles(gm_strProgramDataFolder + @"\Packages\", "*.*");
            foreach (string strFile in strFiles)
            {
                try
                {
                    File.Delete(strFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps each .pkg file name, minus its extension, to the file's full text. A missing folder
        /// gives an empty table, which FetchClientSetupInfo treats as having no local packages.
        /// </summary>
        Hashtable GetLocalPackages()
        {
            Hashtable htLocalPackages = new Hashtable();
            string[] strFiles;

            try
            {
                strFiles = Directory.GetFiles(gm_strProgramDataFolder + @"\Packages", "*.pkg");
            }
            catch (DirectoryNotFoundException)
            {
                return htLocalPackages;
            }

            foreach (string strFile in strFiles)
            {
                htLocalPackages.Add(Path.GetFileNameWithoutExtension(strFile),File.ReadAllText(strFile));
            }
            return htLocalPackages;
        }

        /// <summary>
        /// Returns an empty string on a non-200 response, an sts other than "1" or no update
        /// section. Otherwise it returns {"ver":&lt;version&gt;,"update":&lt;policy JSON&gt;}.
        /// </summary>
        string GetUpdatePolicy(string PolicyId)
        {
            HttpWebResponse myHttpWebResponse = null;
            string strRequestURL = "http://" + gm_strManagementServerAddress + "/k7bizclnt/getpolicy.asp";
            string strPostParam = "req=update&g=0&t=1&pid=" + PolicyId;

            Utils.DebugString("Getting Policy: " + strRequestURL + "??" + strPostParam);
            myHttpWebResponse = Utils.SendWebRequest(strRequestURL, "POST", strPostParam);
            if (myHttpWebResponse == null || myHttpWebResponse.StatusCode != HttpStatusCode.OK)
            {
                if (myHttpWebResponse != null)
                {
                    myHttpWebResponse.Close();
                }
                return "";
            }
            
            string strResponseData = (new StreamReader(myHttpWebResponse.GetResponseStream())).ReadToEnd();
            myHttpWebResponse.Close();

            Hashtable htData = (Hashtable)((ArrayList)JSON.JsonDecode(strResponseData))[0];
            Utils.DebugString("Policy response:" + JSON.JsonEncode(htData));
            if (htData["sts"].ToString() != "1")
            {
                return "";
            }

            Hashtable htpolicy = (Hashtable)((Hashtable)htData["policy"])["update"];

            if (htpolicy == null)
            {
                return "";
            }

            string strver = ((Hashtable)((Hashtable)htData["policy"])["header"])["version"].ToString();
            string strCont = JSON.JsonEncode(htpolicy);

            // The version is inserted without quotes, so it must be valid JSON as it stands, for
            // example 12, giving {"ver":12,"update":{...}}. A later run compares it with plcy_ver
            // as text.
            return "{\"ver\":" + strver + ",\"update\":" + strCont + "}";
        }

        /// <summary>
        /// Returns null after writing the metadata-download error status when no 200 response
        /// arrives. Otherwise it returns the first object of the decoded JSON array, which
        /// FetchClientSetupInfo reads for sts, stp_fnd, mod_dt, size and pkgs.
        /// </summary>
        Hashtable GetFullPackageList()
        {
            HttpWebResponse myHttpWebResponse = null;
            Hashtable htData = null;
            string strRequestURL = "http://" + gm_strManagementServerAddress + "/k7bizclnt/ads/clntstp.asp?action=getpkgmeta";
            Utils.DebugString("Getting Full package list:" + strRequestURL);
            myHttpWebResponse = Utils.SendWebRequest(strRequestURL, "GET", null);

            if (myHttpWebResponse == null || myHttpWebResponse.StatusCode != HttpStatusCode.OK)
            {
                if (myHttpWebResponse != null)
                {
                    myHttpWebResponse.Close();
                }
                SetClientPackageStatus(CLIENT_PACKAGE_STATUS_ERROR, ERROR_WHILE_DOWNLOADING_PACKAGE_METADATA);
                return htData;
            }

            string strResponseData = (new StreamReader(myHttpWebResponse.GetResponseStream())).ReadToEnd();
            myHttpWebResponse.Close();

            htData = (Hashtable)((ArrayList)JSON.JsonDecode(strResponseData))[0];
            Utils.DebugString("Full package response:" + JSON.JsonEncode(htData));

            return htData;
        }
    }
}
