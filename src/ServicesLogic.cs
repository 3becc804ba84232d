/*
 * Borrows and returns pooled model spaces and holds two application-wide identification flags.
 * GetEcoSpaceX borrows the admin space to find the application for a database id, then borrows a
 * running-model space keyed by that application's checksum. Callers must hand that space back
 * through ReturnEcoSpace, which drops unsaved changes before routing it to its pool.
 * GetACApplicationX does the same admin lookup without a model space. The static flags are written
 * only through the internal update methods.
 */
using Eco3SourceGenericX.Admin;
using Eco.Handles;
using MDriven.MDrivenServer;
using System;
using System.Web;


namespace AppCompleteGeneric
{
    public class ServicesLogic
    {
        public const string Role_SuperAdmin = "SuperAdmin";
        public const string Role_AppUser = "AppUser";
        public const string Role_ServiceUser = "ServiceUser";

        private static bool _servicesRequireIdentification;
        private static bool _adminRequireIdentification;

        public static void ReturnEcoSpace(DefaultEcoSpace ecoSpaceX)
        {
            // A returned space that still has dirty objects is deactivated, with dirty
            // deactivation explicitly allowed, so the next borrower does not inherit unsaved
            // changes.
            if (ecoSpaceX.Active)
            {
                if (ecoSpaceX.DirtyList.AllDirtyObjects().Count > 0)
                {
                    ecoSpaceX.AllowDeactivateDirty = true;
                    ecoSpaceX.Active = false;
                }
            }
            // Each type check sends the space back to the pool that matches its runtime type.
            if (ecoSpaceX is AppCompleteAdminEcoSpace)
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceX as AppCompleteAdminEcoSpace);
            if (ecoSpaceX is EcoSpaceGenericx.RunningModelEcoSpaceBase)
                EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(ecoSpaceX as EcoSpaceGenericx.RunningModelEcoSpaceBase);
        }

        /* Use when creating Model/Database specific Webservice */
        public static DefaultEcoSpace GetEcoSpaceX(DatabaseIdentity dbid)
        {
            DefaultEcoSpace runningSpace = null;
            var adminEcoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                adminEcoSpace.Active = true;
                // Refresh runs before the lookup so that a reused pooled space reads current
                // application data.
                adminEcoSpace.Refresh();
                var application = ACApplication.GetFromDatabaseIdentity(adminEcoSpace, dbid);
                if (application != null)
                {
                    // A running space is borrowed only when the application has a current version
                    // with a non-empty model file; otherwise runningSpace stays null.
                    if (application.CurrentVersion != null)
                        if (application.CurrentVersion.ModlrFile != null)
                            if (application.CurrentVersion.ModlrFile.Length > 0)
                            {
                                try
                                {
                                    // The checksum string keys the pooled space, and the model
                                    // file goes in as a delegate rather than as bytes, so Borrow
                                    // decides when to read it.
                                    runningSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.Borrow(
                                       application.GetCurrentCheckSumstring(),
                                       () => application.CurrentVersion.ModlrFile,
                                      string.Empty,
                                      Eco.MVC.MapPathService.GetDataDirectory());
                                }
                                catch (System.Exception e)
                                {
                                    AppCompleteGenericCommon.Common.CentralLogging("GetEcoSpaceX " + dbid.ToString() + "Problem RunningModelEcoSpaceBase.Borrow", e);
                                    throw;
                                }
                            }
                }
                // The admin database falls back to a borrowed admin space when no uploaded model
                // supplied one; any other identity without a model yields null.
                if (dbid == DatabaseIdentity.admin && runningSpace == null)
                {
                    runningSpace = AppCompleteAdminEcoSpace.Borrow(true);
                }

                if (runningSpace != null)
                    runningSpace.Active = true;
                return runningSpace;
            }
            finally
            {
                // The lookup space goes back to its pool on every path, including when Borrow
                // throws, while the returned running space stays with the caller.
                AppCompleteAdminEcoSpace.BorrowedReturn(adminEcoSpace);
            }
        }

        public static ACApplication GetACApplicationX(DatabaseIdentity dbid)
        {
            var adminEcoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                adminEcoSpace.Active = true;
                adminEcoSpace.Refresh();
                // The ACApplication that is returned belongs to the admin space, and that space is
                // handed back before the caller reads the object.
                return ACApplication.GetFromDatabaseIdentity( adminEcoSpace, dbid);
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(adminEcoSpace);
            }
        }

        public static bool AppWideSetting_ServicesRequireIdentification
        {
            get { return _servicesRequireIdentification; }
        }

        public static bool AppWideSetting_AdminRequireIdentification
        {
            get { return _adminRequireIdentification; }
        }

        internal static void UpdateAppWideSetting_AdminRequireIdentification(bool value)
        {
            _adminRequireIdentification = value;
        }

        internal static void UpdateAppWideSetting_ServicesRequireIdentification(bool value)
        {
            _servicesRequireIdentification = value;
        }
    }
}
