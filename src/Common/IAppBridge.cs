/*
 * Lists the server functions reachable from the admin model through Common.AppBridge, the
 * implementation set by InstallAppBridge. DoDBCreateOrEvolve calls the four Ensure methods after
 * creating or evolving a slot's schema. The methods cover table setup, cache modules, history
 * trimming, admin database evolution, sync diagnostics and authentication mode.
 */
using System;
using AppCompleteGeneric;

namespace AppCompleteGenericCommon
{
    /// <summary>The server functions the admin model's actions reach; the server installs its AppBridge at start.</summary>
    public interface IAppBridge
    {
        /// <summary>
        /// dbidstr is the slot name that GetDBIdentityString gives, such as "A0" or "admin".
        /// </summary>
        void EnsureMDrivenServerSynk(string dbidstr);
        void EnsureAdminTables(string dbidstr, ACApplication acApplication);
        void EnsureVersioningTablesInDB(string dbidstr);
        void EnsureCacheInvalidationTables(string dbidstr);
        string GetInvalidatedCacheModules(bool freshest);
        string GetUpdatedCacheModules(bool freshest);
        string GetRecentlyUpdated();
        string GetManifestRowsForCacheModule(int i);
        void DeleteCacheModule(string viewModel, int objectid);
        void TruncHistory();
        string TruncHistoryStatus();
        void RestartMDrivenServer();
        string EvolveAdminDB();
        string RepairEvolveAdminDB();
        void WriteEvolveScript(string ascript);
        string ReadEvolveScript();
        string ValidateDB(string slot);
        string ColumnFieldConsistencyCheck(string slot);
        void RefreshSSJobs(ACApplication app);
        void SubmitUploadedModelAsNewVersion(ACApplication aCApplication);
        string FindSyncBlockWithDelete(string aTimeString, out DateTime lasttime, string aLookForId);
        string GetSpecificSyncBlockForDebug(string appslot, int id);
        void GetModelFromMaster(string appslot);
        void UseWindowsAuthentication();
        void UseFormsAuthentication();
    }
}
