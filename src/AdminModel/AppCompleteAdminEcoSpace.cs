using System;
using System.Collections.Generic;
using Eco.Handles;
using Eco.Services;

namespace AppCompleteGeneric
{
    /// <summary>The object space of the admin model, on the embedded admin database; spaces are pooled.</summary>
    public class AppCompleteAdminEcoSpace : DefaultEcoSpace
    {
        public static readonly object LockThisToFreezeJobs = new object();

        public static AppCompleteAdminEcoSpace Borrow(bool fromPool) => new AppCompleteAdminEcoSpace();
        public static void BorrowedReturn(AppCompleteAdminEcoSpace es) { }
        public static void BorrowedReturnAndDestruct(AppCompleteAdminEcoSpace es) { es?.Dispose(); }
        public static void DestructAllFree() { }
        public static void WaitForAllBusyFromOtherThreads(int milliseconds) { }
        public static ITypeSystemService GetTypeSystemService() => GetTypeSystemServiceFor(typeof(AppCompleteAdminEcoSpace));
        public static string BuildDate() => System.IO.File.GetLastWriteTime(typeof(AppCompleteAdminEcoSpace).Assembly.Location).ToString("yyyy-MM-dd HH:mm");
        public static string GetTheLocalGeneratedPWD() => throw new NotImplementedException("GetTheLocalGeneratedPWD");

        public void GetTheUsedUrl(out string databaseName, out string mdrUrl)
        {
            databaseName = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
            mdrUrl = AppCompleteGenericCommon.Common.GetMDrivenServerUrl();
        }

        public void Refresh() { }
    }

    /// <summary>The persistence mapper provider the admin space uses.</summary>
    public class PMPForAdmin
    {
        public static PMPForAdmin Instance { get; } = new PMPForAdmin();
        public bool ReCreateDueToErrors { get; set; }
    }
}
