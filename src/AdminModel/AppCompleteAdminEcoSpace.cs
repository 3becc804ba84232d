using System;
using System.IO;
using System.Linq;
using System.Threading;
using Eco.Handles;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>
    /// The object space of the admin model, on the embedded admin database. Each borrow gets a space of
    /// its own that loads the admin data when activated; a returned space is dropped with its changes.
    /// </summary>
    public class AppCompleteAdminEcoSpace : DefaultEcoSpace
    {
        public static readonly object LockThisToFreezeJobs = new object();
        private static readonly object _ensureGlobalSettingsLock = new object();
        private static int _busyCount;
        private bool _ensuringGlobalSettings;

        /// <summary>The admin model: the classes of this namespace, with the viewmodels of AdminViewModels.xml.</summary>
        static AppCompleteAdminEcoSpace()
        {
            var ts = Eco.UmlRt.Impl.EcoTypeSystem.FromTypes(typeof(AppCompleteAdminEcoSpace).Assembly.GetTypes().Where(t => t.Namespace == typeof(AppCompleteAdminEcoSpace).Namespace));
            ts.ViewModels.AddRange(Eco.ViewModel.Runtime.ViewModelDefinition.ReadAll(System.Xml.Linq.XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AdminViewModels.xml")).Root));
            SetTypeSystemServiceFor(typeof(AppCompleteAdminEcoSpace), new Eco.UmlRt.Impl.TypeSystemService(ts));
        }

        public AppCompleteAdminEcoSpace()
        {
            PersistenceMapper = typeof(AppCompleteGenericPMP);
        }

        public static AppCompleteAdminEcoSpace Borrow(bool fromPool)
        {
            Interlocked.Increment(ref _busyCount);
            return new AppCompleteAdminEcoSpace();
        }

        public static void BorrowedReturn(AppCompleteAdminEcoSpace es)
        {
            if (es == null) return;
            Interlocked.Decrement(ref _busyCount);
            es.Dispose();
        }

        public static void BorrowedReturnAndDestruct(AppCompleteAdminEcoSpace es) => BorrowedReturn(es);

        /// <summary>No returned space is kept, so there is nothing free to destruct.</summary>
        public static void DestructAllFree() { }

        /// <summary>Waits until no other thread holds a borrowed space, at most the given time.</summary>
        public static void WaitForAllBusyFromOtherThreads(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (Volatile.Read(ref _busyCount) > 0 && DateTime.Now < until)
                Thread.Sleep(50);
        }

        public static ITypeSystemService GetTypeSystemService() => GetTypeSystemServiceFor(typeof(AppCompleteAdminEcoSpace));

        public static string BuildDate() => File.GetLastWriteTime(typeof(AppCompleteAdminEcoSpace).Assembly.Location).ToString("yyyy-MM-dd HH:mm");

        /// <summary>The password of the built-in user "local": made once per install and kept in App_Data.</summary>
        public static string GetTheLocalGeneratedPWD()
        {
            var file = Path.Combine(AppCompleteGenericCommon.Common.GetFilePathToAppData(), "LocalGeneratedPWD.txt");
            lock (_ensureGlobalSettingsLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
                }
                return File.ReadAllText(file).Trim();
            }
        }

        public void GetTheUsedUrl(out string databaseName, out string mdrUrl)
        {
            databaseName = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
            mdrUrl = AppCompleteGenericCommon.Common.GetMDrivenServerUrl();
        }

        /// <summary>Reads the admin data again into the objects in memory.</summary>
        public void Refresh() => Reload();

        /// <summary>The admin database always holds one GlobalSettings; it is made when missing.</summary>
        protected override void OnActivated()
        {
            if (_ensuringGlobalSettings || Extents.AllInstances<GlobalSettings>().Any()) return;
            lock (_ensureGlobalSettingsLock)
            {
                _ensuringGlobalSettings = true;
                try
                {
                    Reload();
                    if (!Extents.AllInstances<GlobalSettings>().Any())
                    {
                        new GlobalSettings(this);
                        UpdateDatabase();
                    }
                }
                finally { _ensuringGlobalSettings = false; }
            }
        }
    }

    /// <summary>The persistence mapper provider the admin space uses.</summary>
    public class PMPForAdmin
    {
        public static PMPForAdmin Instance { get; } = new PMPForAdmin();
        public bool ReCreateDueToErrors { get; set; }
    }
}
