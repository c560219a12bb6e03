// A plain stand-in for the management server that ClientSetupSync talks to, for running and testing it here.
// Started as: ManagementServer.exe <folder> <port>. It listens on 127.0.0.1:<port> only, answers from the files
// in <folder> at each request (registered.txt, packages.json, policies\<plcyid>.json, setup.exe) and prints
// each request it gets on standard output.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using K7JSONParser;

namespace ManagementServer
{
    class Program
    {
        static string gm_strFolder;

        static void Main(string[] args)
        {
            gm_strFolder = args[0];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string strBody = new StreamReader(request.InputStream).ReadToEnd();
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + strBody);

            NameValueCollection form = new NameValueCollection();
            foreach (string strPair in strBody.Split('&'))
            {
                string[] strParts = strPair.Split(new char[] { '=' }, 2);
                form[Uri.UnescapeDataString(strParts[0])] = strParts.Length > 1 ? Uri.UnescapeDataString(strParts[1]) : "";
            }

            string strPath = request.Url.AbsolutePath;
            string strSetup = Path.Combine(gm_strFolder, "setup.exe");
            Hashtable htReply = new Hashtable();
            byte[] bytes;

            if (strPath == "/k7bizclnt/ping.asp")
            {
                bytes = new byte[0];
            }
            else if (strPath == "/k7bizclnt/ads/registeraddon.asp" && form["action"] == "isreg")
            {
                string strRegistered = Path.Combine(gm_strFolder, "registered.txt");
                bool bRegistered = File.Exists(strRegistered) && Array.IndexOf(File.ReadAllLines(strRegistered), form["sysid"]) >= 0;
                htReply["sts"] = bRegistered ? 1 : 0;
                bytes = Reply(htReply);
            }
            else if (strPath == "/k7bizclnt/ads/clntstp.asp" && request.QueryString["action"] == "getpkgmeta")
            {
                string strPackages = Path.Combine(gm_strFolder, "packages.json");
                ArrayList alPackages = new ArrayList();
                if (File.Exists(strPackages))
                {
                    foreach (Hashtable htPack in (ArrayList)JSON.JsonDecode(File.ReadAllText(strPackages)))
                    {
                        Hashtable htPolicy = ReadPolicy(htPack["plcyid"].ToString());
                        htPack["plcy_ver"] = htPolicy == null ? 0 : ((Hashtable)htPolicy["header"])["version"];
                        alPackages.Add(htPack);
                    }
                }
                FileInfo fiSetup = new FileInfo(strSetup);
                htReply["sts"] = File.Exists(strPackages) ? 1 : 0;
                htReply["stp_fnd"] = fiSetup.Exists ? 1 : 0;
                htReply["mod_dt"] = fiSetup.Exists ? (long)(fiSetup.LastWriteTimeUtc - new DateTime(1970, 1, 1)).TotalSeconds : 0;
                htReply["size"] = fiSetup.Exists ? fiSetup.Length : 0;
                htReply["pkgs"] = alPackages;
                bytes = Reply(htReply);
            }
            else if (strPath == "/k7bizclnt/getpolicy.asp" && form["req"] == "update")
            {
                Hashtable htPolicy = ReadPolicy(form["pid"]);
                htReply["sts"] = htPolicy == null ? 0 : 1;
                if (htPolicy != null)
                {
                    htReply["policy"] = htPolicy;
                }
                bytes = Reply(htReply);
            }
            else if (strPath == "/k7biz/install/setup.exe" && File.Exists(strSetup))
            {
                bytes = File.ReadAllBytes(strSetup);
            }
            else
            {
                response.StatusCode = 404;
                return;
            }

            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static Hashtable ReadPolicy(string PolicyId)
        {
            string strPolicy = Path.Combine(gm_strFolder, "policies", PolicyId + ".json");
            return File.Exists(strPolicy) ? (Hashtable)JSON.JsonDecode(File.ReadAllText(strPolicy)) : null;
        }

        static byte[] Reply(Hashtable htReply)
        {
            ArrayList alReply = new ArrayList();
            alReply.Add(htReply);
            return Encoding.UTF8.GetBytes(JSON.JsonEncode(alReply));
        }
    }
}
