using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MDriven.MDrivenServer;

namespace AppCompleteGenericCommon
{
    public class LoggingEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception E { get; set; }
        public bool Debug { get; set; }
    }

    /// <summary>
    /// Helpers shared by the server and the admin model: logging, paths, the embedded database, the
    /// server url and slot names.
    /// </summary>
    public static class Common
    {
        private static IAppBridge _appBridge;
        private static string _tempDirectoryPath;
        private static DateTime _serverRestartedTime = System.Diagnostics.Process.GetCurrentProcess().StartTime;
        private static readonly List<string> _rememberedErrors = new List<string>();
        private static readonly List<string> _urlHistory = new List<string>();
        private static string _loadBalancerStatus = "";

        public static event EventHandler<LoggingEventArgs> LoggingHook;

        public static DateTime MajorEventOccuredTime { get; set; }
        public static bool ShutDownAndKillEverything { get; set; }
        public static string AppName { get; set; }
        public static IAppBridge AppBridge => _appBridge;

        public static void InstallAppBridge(IAppBridge bridge) { _appBridge = bridge; }

        public static void CentralLogging(string message) => CentralLogging(message, null);
        public static void CentralLogging(Exception e) => CentralLogging(e.Message, e);
        public static void CentralLogging(string message, Exception e)
            => LoggingHook?.Invoke(null, new LoggingEventArgs { Message = message, E = e, Debug = false });

        public static string GetFilePathToAppData() => Eco.MVC.MapPathService.MapPath("~/App_Data").TrimEnd(Path.DirectorySeparatorChar);

        public static bool GetEmbeddedDBIsVistaDBNotCompact()
            => File.Exists(Path.Combine(GetFilePathToAppData(), "UseVistaDBIfThisFileExists.xml"));

        public static string GetConnectionStringToEmbeddedDB()
        {
            var file = GetEmbeddedDBIsVistaDBNotCompact() ? "DatabaseVistaDB.vdb6" : "DatabaseCompact.sdf";
            return "Data Source='" + Path.Combine(GetFilePathToAppData(), file) + "'";
        }

        /// <summary>The slot's name, used as table prefix in the embedded database ("A0", "admin", ...).</summary>
        public static string GetDBIdentityString(DatabaseIdentity dbid)
        {
            switch (dbid)
            {
                case DatabaseIdentity.Admin: return "admin";
                case DatabaseIdentity.A0: return "A0";
                case DatabaseIdentity.A1: return "A1";
                case DatabaseIdentity.A2: return "A2";
                default: return "";
            }
        }

        /// <summary>The slot for a name such as "A0" or "admin"; default(DatabaseIdentity) when the name is unknown.</summary>
        public static DatabaseIdentity GetDatabaseIdFromString(string dbid)
        {
            foreach (var id in GetDBIdentitiesAsArray().Append(DatabaseIdentity.Admin))
                if (string.Equals(GetDBIdentityString(id), dbid, StringComparison.OrdinalIgnoreCase))
                    return id;
            return default;
        }

        public static DatabaseIdentity[] GetDBIdentitiesAsArray() => new[] { DatabaseIdentity.A0, DatabaseIdentity.A1, DatabaseIdentity.A2 };

        private static string _urlFromRequests = "";

        /// <summary>
        /// The url of this server, ending with '/': the one App_Data/HardServerUrl.xml names, else the
        /// first one the server was reached at; "" before either is known.
        /// </summary>
        public static string GetMDrivenServerUrl()
        {
            var file = Path.Combine(GetFilePathToAppData(), "HardServerUrl.xml");
            if (!File.Exists(file)) return _urlFromRequests;
            var url = System.Xml.Linq.XDocument.Load(file).Root?.Value?.Trim() ?? "";
            return url != "" && !url.EndsWith("/") ? url + "/" : url;
        }

        /// <summary>The portal the server reports its usage figures to, ending with '/': App_Data/PortalUrl.xml names it; this machine when it is not set.</summary>
        public static string GetPortalUrl()
        {
            var file = Path.Combine(GetFilePathToAppData(), "PortalUrl.xml");
            var url = File.Exists(file) ? System.Xml.Linq.XDocument.Load(file).Root?.Value?.Trim() ?? "" : "";
            if (url == "") url = "http://127.0.0.1/";
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>Notes a url the server was reached at; the first becomes the server url.</summary>
        public static void RememberUrl(string url)
        {
            lock (_urlHistory)
            {
                if (_urlHistory.Contains(url)) return;
                _urlHistory.Add(url);
                if (_urlFromRequests == "") _urlFromRequests = url;
            }
        }

        public static IEnumerable<string> GetUrlHistory() { lock (_urlHistory) return _urlHistory.ToList(); }

        public static bool ServerUsesSSL() => GetMDrivenServerUrl().StartsWith("https:", StringComparison.OrdinalIgnoreCase);

        public static void RememberThisError(string error) { lock (_rememberedErrors) _rememberedErrors.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error); }
        public static IEnumerable<string> GetRememberdErros() { lock (_rememberedErrors) return _rememberedErrors.ToList(); }

        public static void SetLoadBalancerStatus(string status) { _loadBalancerStatus = status; }
        public static string GetLoadBalancerStatus() => _loadBalancerStatus;

        public static void SetServerRestartedTime(DateTime time) { _serverRestartedTime = time; }
        public static string GetServerRestartedTimeAsString()
            => _serverRestartedTime == DateTime.MinValue ? "" : " Restarted " + _serverRestartedTime.ToString("yyyy-MM-dd HH:mm:ss");

        public static void InstallTempDirectoryPath(string path)
        {
            _tempDirectoryPath = path;
            Directory.CreateDirectory(path);
        }

        public static string DirectoryForTempAss() => _tempDirectoryPath ?? Path.Combine(GetFilePathToAppData(), "TempDir");

        /// <summary>Hashes the content and reads the hash stored at shaFilePath ("" when there is none).</summary>
        public static void ChecksumByteArray_Read(ref byte[] content, out string shaOfContent, out string lastStoredSha, string shaFilePath)
        {
            shaOfContent = Convert.ToHexString(SHA256.HashData(content ?? new byte[0]));
            lastStoredSha = File.Exists(shaFilePath) ? File.ReadAllText(shaFilePath).Trim() : "";
        }

        public static void ChecksumByteArray_Write(string sha, string shaFilePath) => File.WriteAllText(shaFilePath, sha);

        /// <summary>Removes the tmp folders earlier failed extractions left under root.</summary>
        public static void OldVersionsTmpXXFilesCleanUp(string root)
        {
            foreach (var dir in Directory.GetDirectories(root, "tmp*"))
                try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>Copies every file of fromDir into toDir, keeping the folder structure.</summary>
        public static void MirrorFilesFrom(string fromDir, string toDir, out List<string> log)
        {
            log = new List<string>();
            if (!Directory.Exists(fromDir)) return;
            foreach (var file in Directory.GetFiles(fromDir, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(toDir, Path.GetRelativePath(fromDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
                log.Add("Copied " + target);
            }
        }
    }
}
