/*
 * Carries out the admin service operations for the A0–A2 app slots: reading sync blocks,
 * downloading models, submitting or previewing a new model, reporting status, updating server-side
 * jobs, and moving the admin database. Each public operation first passes the security check. Slot
 * names are turned into a database identity, and the default identity stands for an unrecognised
 * name. Model reads borrow an admin EcoSpace, activate it, and return it in a finally block. The
 * preview builds a running EcoSpace from the uploaded model and asks the slot's configured
 * mapper's evolutor what would change. Submission and admin-database work go to CommonServer.
 */
using System;
using System.Collections.Generic;
using Eco.Handles;
using Eco;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using MDrivenServer = MDriven.MDrivenServer;
using System.ServiceModel;
using ModlrExtendedModelLayer;

using AppCompleteGeneric.admin;

namespace AppCompleteGeneric
{
    public class ServiceAdmin : IServiceAdmin
    {
        /// <summary>
        /// When true, the security check is skipped on the assumption that the caller was
        /// authenticated elsewhere.
        /// </summary>
        internal bool AuthenticatedOutside { get; set; }

        internal void CheckSecurityContext()
        {
            if (AuthenticatedOutside)
                return;

            AppCompleteGeneric.admin.CommonServer.CheckSecurityContext();
        }

        /// <summary>
        /// Delegates to the slot provider base, which fills a list from the cursor version onward;
        /// the list is copied into an array for the service contract.
        /// </summary>
        public void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out MDrivenSyncBlock[] blocks, out bool thereAreMoreBlocks)
        {
            CheckSecurityContext();
            List<MDrivenSyncBlock> lst;
            CommonPMPBaseForAppSlots.GetSyncBlocksFromCursorTime(appslot, aCursorVersionId, out lst, out thereAreMoreBlocks);

            blocks = lst.ToArray();
        }

        /// <summary>
        /// Returns the ModlrFile of the first version whose ModelId equals modelid. With no match
        /// it falls back to the current version's file, and it returns null when there is no
        /// current version either.
        /// </summary>
        public byte[] DownloadModelWithModelId(string appSlot, string modelid)
        {
            CheckSecurityContext();

            MDrivenServer.DatabaseIdentity aDatabaseIdentity = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);

            // GetDatabaseIdFromString yields the default identity for unknown names, so that value
            // means rejection here and in the other methods.
            if (aDatabaseIdentity==default(MDrivenServer.DatabaseIdentity))
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");

            AppCompleteAdminEcoSpace ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpace.Active = true;
                ACApplication aCApplication = ACApplication.EnsureApp(ecoSpace, aDatabaseIdentity);

                {
                    foreach (var item in aCApplication.ACApplicationVersion)
                    {
                        if (item.ModelId == modelid)
                            return item.ModlrFile;
                    }
                    if (aCApplication.CurrentVersion != null)
                    {
                        return aCApplication.CurrentVersion.ModlrFile;
                    }
                    return null;
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
            }
        }

        public byte[] DownloadCurrentModel(string appSlot)
        {
            CheckSecurityContext();

            MDrivenServer.DatabaseIdentity aDatabaseIdentity = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);

            if (aDatabaseIdentity==default(MDrivenServer.DatabaseIdentity))
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");

            AppCompleteAdminEcoSpace ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpace.Active = true;
                ACApplication aCApplication = ACApplication.EnsureApp(ecoSpace, aDatabaseIdentity);

                // A null application or a slot with no current version yields null rather than an
                // exception.
                if (aCApplication != null && aCApplication.CurrentVersion != null)
                {
                    return aCApplication.CurrentVersion.ModlrFile;
                }
                return null;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
            }
        }


        /// <summary>
        /// Lets ASP.NET Core accept request bodies of up to about 2 GB so large model files can be
        /// uploaded.
        /// </summary>
        [RequestSizeLimit(2000000000)]
        public string SubmitNewModel(byte[] modlrcontent, string appSlot, bool automatedDeploy, bool isOnlyCheckRequested = false, string twoFactorUploadCode = "")
        {
            CheckSecurityContext();

            MDrivenServer.DatabaseIdentity aDatabaseIdentity = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);

            if (aDatabaseIdentity==default(MDrivenServer.DatabaseIdentity))
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");

            // A check-only request previews the schema changes and returns them as text without
            // storing or deploying anything.
            if (isOnlyCheckRequested)
            {
                return GetChangesThatWillHappenIFTheModelIsSumbitted(modlrcontent, aDatabaseIdentity);

            }

            // The uploader name is EcoEnvironment.UserName taken as a string; a value of any other
            // type becomes null.
            return AppCompleteGeneric.admin.CommonServer.SubmitNewModel(modlrcontent, aDatabaseIdentity, automatedDeploy, Eco.Ocl.Support.EcoEnvironment.UserName as string, "", twoFactorUploadCode);
        }

        /// <summary>
        /// Builds a text preview of what submitting the model would do. It uses the borrowed admin
        /// space only to find the slot's application and versions, and it returns that space
        /// destroyed rather than reused.
        /// </summary>
        private string GetChangesThatWillHappenIFTheModelIsSumbitted(byte[] modlrcontent, MDrivenServer.DatabaseIdentity dbid)
        {
            AppCompleteAdminEcoSpace ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpace.Active = true;
                ACApplication aCApplication = ACApplication.GetFromDatabaseIdentity(ecoSpace, dbid);

                // With no stored versions, the answer is that the database would be recreated, and
                // no evolution is computed.
                if (aCApplication.ACApplicationVersion.Count == 0)
                {
                    return "If you upload Database will be Recreated";
                }
                else
                {
                    string folderForPreCreatedAssemblies = AppCompleteGenericCommon.Common.DirectoryForTempAss() + System.IO.Path.DirectorySeparatorChar + aCApplication.DatabaseIdentity;
                    bool isError = false;
                    System.Text.StringBuilder errStr = new System.Text.StringBuilder();
                    ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams modelLayerSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(modlrcontent, folderForPreCreatedAssemblies, aCApplication.ServerMode);
                    string modelIdInUse = aCApplication.CurrentVersion?.ModelId;

                    // Errors while building the running space from the uploaded model are
                    // collected in errStr and flagged through isError. Either case ends the
                    // preview before the database is touched.
                    Eco.Handles.DefaultEcoSpace runningEcoSpace = EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed("DUMMYCHECKSUMTOGETNEW", modelLayerSpace, folderForPreCreatedAssemblies, errStr, ref isError, aCApplication.DatabaseIdentity);
                    modelLayerSpace.Active = false;
                    if (isError)
                    {
                        return "Model has errors: " + errStr.ToString();
                    }

                    // The mapper comes from the same configuration the slot runs with, so the
                    // evolutor compares the new type system against the slot's real database.
                    var mapper = CommonPMPBase.GetConfiguredSQLPMapper(dbid);

                    var theEvolutor = mapper.GetEvolutor(runningEcoSpace.TypeSystemService);

                    var modelChecksum = runningEcoSpace.TypeSystemService.TypeSystem.CheckSum.ToString();

                    // The script is calculated before the statements, warnings and errors are read
                    // from the evolutor.
                    theEvolutor.CalculateScript();
                    var changeCmds = theEvolutor.GenerateDbScript();
                    var warnings = theEvolutor.GenerateWarnings();
                    var errors = theEvolutor.GenerateErrors();

                    var errString = new StringBuilder();
                    if (errors.Length>0)
                    {
                        errString.AppendLine("Upload Model will not evolve due to these errors:");
                        foreach (var s in errors)
                        {
                            errString.AppendLine(s);
                        }
                    }
                    if (warnings.Length>0)
                    {
                        errString.AppendLine("Upload Model will give these Warnings:");
                        foreach (var s in warnings)
                        {
                            errString.AppendLine(s);
                        }
                    }
                    if (changeCmds.Length>0)
                    {
                        errString.AppendLine("Upload Model will Exceute these statements:");
                        foreach (var s in changeCmds)
                        {
                            errString.AppendLine(s);
                        }
                    }

                    // When nothing else is reported but the type system checksum differs from the
                    // current ModelId, this explains that only behaviour changed. With no current
                    // version, modelIdInUse is null, so any checksum counts as different.
                    if (modelChecksum!=modelIdInUse && errString.Length == 0)
                    {
                        errString.AppendLine("No DB changes detected - but checksum differs (" + modelChecksum + "<>" + modelIdInUse + ") and this indicated changes to methods, non stored associationends or derivations");
                    }

                    runningEcoSpace.Dispose();
                    return errString.ToString();
                }
            }
            finally
            {
                // The borrowed space goes back through BorrowedReturnAndDestruct, not the
                // BorrowedReturn used by the other methods.
                AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpace);
            }
        }


        /// <summary>
        /// Unlike the download and submit methods, an unknown slot gives a message string here
        /// instead of an exception.
        /// </summary>
        public string CurrentStatus(string appSlot)
        {
            CheckSecurityContext();

            MDrivenServer.DatabaseIdentity aDatabaseIdentity = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);

            if (aDatabaseIdentity==default(MDrivenServer.DatabaseIdentity))
                return "Not recongnised appSlot - valid is A0,A1,A2";

            AppCompleteAdminEcoSpace ecoSpace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpace.Active = true;
                ACApplication aCApplication = ACApplication.EnsureApp(ecoSpace, aDatabaseIdentity);

                if (aCApplication==null)
                    return "Appslot not instansiated";

                string info = "";
                info += "Current state: " + aCApplication.State;
                if (aCApplication.CurrentVersion == null)
                {
                    info += " - No current version";
                    return info;
                }
                // Joins version number, state, uploader and change time on one line, then the code
                // dressing status and the create-and-evolve log on following lines separated by CR
                // LF.
                info += " - Current Version " + aCApplication.CurrentVersion.VersionNumber + " " + aCApplication.CurrentVersion.State + " uploader:" + aCApplication.CurrentVersion.UploadedBy + " at " + aCApplication.CurrentVersion.Changetime + "\r\n" + aCApplication.CurrentVersion.CodeDressingStatus + "\r\n" + aCApplication.CurrentVersion.ServerDBCreateAndEvolveLog;
                return info;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpace);
            }
        }

        /// <summary>
        /// After the security and slot checks, the job definitions are passed to CommonServer,
        /// whose result text is returned.
        /// </summary>
        public string UpdateServerSideJobs(string appSlot, ServerSideJobDefinition[] jobs)
        {
            CheckSecurityContext();

            MDrivenServer.DatabaseIdentity aDatabaseIdentity = AppCompleteGenericCommon.Common.GetDatabaseIdFromString(appSlot);

            if (aDatabaseIdentity==default(MDrivenServer.DatabaseIdentity))
                return "Not recongnised appSlot - valid is A0,A1,A2";


            return AppCompleteGeneric.admin.CommonServer.UpdateServerSideJobsInternal(aDatabaseIdentity, jobs);
        }

        /// <summary>
        /// The admin database bytes come back through adminDB, and the returned string carries the info
        /// text.
        /// </summary>
        public byte[] ExtractAdminDBCopy(out string infostr)
        {
            CheckSecurityContext();

            byte[] adminDB;
            infostr = AppCompleteGeneric.admin.CommonServer.GetAdminDBAsByteArray(out adminDB);
            return adminDB;
        }

        /// <summary>
        /// Accepts a replacement admin database of up to about 2 GB and returns CommonServer's
        /// result message.
        /// </summary>
        [RequestSizeLimit(2000000000)]
        public string InjectAdminDB(byte[] newdb)
        {
            CheckSecurityContext();

            return AppCompleteGeneric.admin.CommonServer.InjectAdminDB(newdb);
        }

        public string SnapshotAdminDB()
        {
            CheckSecurityContext();
            return AppCompleteGeneric.admin.CommonServer.SnapshotAdminDB();
        }

    }
}
