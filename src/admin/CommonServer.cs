/*
 * Administers the server's embedded admin database and its app slots: it creates, evolves,
 * snapshots and replaces the admin database, validates app databases, manages roles and
 * server-side jobs, and restarts the process. Several operations are split across a restart by
 * marker files in App_Data: a method writes a request or trigger file and calls
 * RestartMDrivenServer, and SetAppStartTime acts on those files at the next start, while the
 * database file is not yet locked. All admin-database schema and mapping work is serialized by
 * taking _objectToSerializeEvolveAdminDB and then the admin type system, in that order. A static
 * constructor installs the app bridge and subscribes to first use of a new model, which then
 * mirrors the model's code assemblies to a folder beside App_Data.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Data.SqlServerCe;
using AppCompleteGeneric.Logic;
using AppCompleteGenericCommon;
using Eco.DataRepresentation;
using Eco.Handles;
using Eco.Persistence;
using Eco.Persistence.Connection;
using Eco.Services;
using Eco.World;
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Linq;
using MDriven.MDrivenServer;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Drawing;
using Eco.Web.AspProviders;
using Modlr.Logic;
using log4net;
using ModlrExtendedModelLayer;
using ErrorLogging;
using TKUtil;
using System.Net.NetworkInformation;
using System.Net;
using Eco.ObjectRepresentation;
using Eco.ObjectImplementation;
using Eco.Web;
using Eco.Runtime.Zip;
using System.Runtime.Loader;
using Eco.Modlr.ExtendedModelLayer;
using Eco.Modlr.ModelLayer;
using MDriven.WebApi.Client;

namespace AppCompleteGeneric.admin
{
    public class CommonServer
    {
        /// <summary>
        /// Lock object that serializes every read and write of the admin database schema and its
        /// stored O/R mapping. Its type matters only as a reference; nothing is ever added to the
        /// list.
        /// </summary>
        private static object _objectToSerializeEvolveAdminDB = new List<string>();

        /// <summary>
        /// Set by SetAppEndTime; SetAppStartTime compares it with _AppStartTime to detect that a
        /// new start has followed an end.
        /// </summary>
        private static DateTime _AppEndTime = DateTime.MinValue;

        /// <summary>
        /// DateTime.MinValue means no start has been recorded yet, so the first SetAppStartTime
        /// call always runs the startup checks.
        /// </summary>
        private static DateTime _AppStartTime = DateTime.MinValue;

        //file convention

        public static string DatabaseCompact_NEWFILEAFTERRESTARTSWAP = Path.DirectorySeparatorChar + "DatabaseCompact_NEWFILEAFTERRESTARTSWAP.sdf";
        /// <summary>
        /// The marker file names below start with the directory separator so they can be appended
        /// straight to the App_Data path, e.g. apppath + DatabaseCompact_SnapshotRequest.
        /// </summary>
        public static string DatabaseCompact_SnapshotRequest = Path.DirectorySeparatorChar + "DatabaseCompact.SnapshotRequest";
        /// <summary>
        /// Holds the copy that CheckOnAdminDBSnapshot takes at startup and GetAdminDBAsByteArray
        /// later sends, whichever embedded database kind is in use.
        /// </summary>
        public static string DatabaseCompact_Snapshot = Path.DirectorySeparatorChar + "DatabaseCompact_Snapshot.dbfile";
        /// <summary>
        /// Written by SetAdminDBAsByteArray with the password hash to restore; read and deleted by
        /// CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray after the swap.
        /// </summary>
        public static string dbswitchtriggerfile = Path.DirectorySeparatorChar + "dbswitchtriggerfile.xml";
        /// <summary>
        /// Overwritten by SampleExtractProgress on each step of a sample download so the state can
        /// be read from outside the request.
        /// </summary>
        public static string SampleRequestProgress = Path.DirectorySeparatorChar + "SampleRequestProgress.xml";

        /// <summary>
        /// Calling this static method forces the static constructor to run if it has not run yet,
        /// so the bridge and event subscription exist before other calls.
        /// </summary>
        public static void EnsureInit()
        {
        }

        //used to capture modelextender interface and bridge it into modellogic streatching fro mModelLogic to here.
        static CommonServer()
        {
            // The bridge is installed before InitCodeDressing so that it is already in place when
            // the first new model raises the event.
            AppBridge appBridge = new AppBridge();
            Common.InstallAppBridge(appBridge);
            InitCodeDressing();

        }

        /// <summary>
        /// Returns true when the slot served by thetype is a HistorySlave or a MasterWhenSlave.
        /// Callers then route updates through CommonUpdateOverride instead of writing locally;
        /// every other mapper kind or server mode returns false.
        /// </summary>
        public static bool CommonCheckOverride(Type thetype)
        {
            var mapper=PersistenceMapperProvider.GetInstance(thetype);
            if(mapper is CommonPMPBaseForAppSlots)
            {
                var slotsettings = (mapper as CommonPMPBaseForAppSlots).GetSlotSettings();
                if (slotsettings.ServerMode == EcoSpaceGenericx.ServerMode.HistorySlave)
                    return true;
                if (slotsettings.ServerMode == EcoSpaceGenericx.ServerMode.MasterWhenSlave)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Handles updates for slots where CommonCheckOverride is true. A HistorySlave refuses all
        /// writes; a MasterWhenSlave forwards the datablock to the master server's web API and
        /// passes its out values back. The ref client is created on first use and handed back to
        /// the caller, so later calls reuse the same client and its credentials.
        /// </summary>
        public static void CommonUpdateOverride(Type thetype, ref PersistenceMapperWEBAPIClient persistenceMapperWEBAPIClient, IPersistenceMapper originalpmapper, Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            var mapper = PersistenceMapperProvider.GetInstance(thetype);
            if (mapper is CommonPMPBaseForAppSlots)
            {
                var slotsettings = (mapper as CommonPMPBaseForAppSlots).GetSlotSettings();
                if (slotsettings.ServerMode == EcoSpaceGenericx.ServerMode.HistorySlave)
                    throw new Exception("Cannot write to HistorySlave");
                if (slotsettings.ServerMode == EcoSpaceGenericx.ServerMode.MasterWhenSlave)
                {
                    if (persistenceMapperWEBAPIClient == null)
                    {
                        // The URI is built from the slot settings. With MasterWhenSlaveURL X and
                        // an empty MasterWhenSlaveAppSlot, the slot falls back to A0 and the URI
                        // becomes X/API/A0_WebApi.
                        persistenceMapperWEBAPIClient = new PersistenceMapperWEBAPIClient();
                        var realAppSlot = slotsettings.MasterWhenSlaveAppSlot;
                        if (string.IsNullOrEmpty(realAppSlot))
                            realAppSlot = "A0";
                        persistenceMapperWEBAPIClient.Uri = slotsettings.MasterWhenSlaveURL + "/API/" + realAppSlot + "_WebApi";
                        persistenceMapperWEBAPIClient.ServerUserName = slotsettings.MasterWhenSlaveUser;
                        persistenceMapperWEBAPIClient.ServerPassword = slotsettings.MasterWhenSlavePWD;
                    }
                    // The remote mapper is borrowed for this one update and always returned in the
                    // finally block, even when Update throws.
                    var subContentMapper=persistenceMapperWEBAPIClient.GetPersistenceMapper(mapper.GetTypeSystemService(true));
                    try
                    {
                        subContentMapper.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
                    }
                    finally
                    {
                        persistenceMapperWEBAPIClient.ReturnPersistenceMapper(subContentMapper);
                    }
                    return;
                }
            }
            // Reached for any mapper that is not a CommonPMPBaseForAppSlots, or whose mode is
            // neither of the two handled above.
            throw new Exception("Unclear when this can happen - if CheckUpdateOverride returns true - we should not end up here");
        }

          /// <summary>
          /// Removing the handler before adding it keeps exactly one subscription on the static
          /// event, however many times this runs.
          /// </summary>
          private static void InitCodeDressing()
        {
            EcoSpaceGenericx.RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime -= RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime;
            EcoSpaceGenericx.RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime += RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime;
        }


        /// <summary>
        /// Runs when a model is used for the first time. It compares the checksum of the model file
        /// with the checksum stored after the last successful extraction. Only when they differ
        /// does it extract the model's assets and mirror its ModelCodeAssemblies folder to a
        /// sibling of App_Data. The new checksum is written only after mirroring succeeds, so a
        /// failed attempt is repeated the next time the event fires. AssetsTKPath is set for the
        /// slot in every case, including skips and failures.
        /// </summary>
        private static void RunningModelEcoSpaceBase_OnNewModelIsUsedForFirstTime(object sender, EcoSpaceGenericx.OnNewModelIsUsedForFirstTimeArgs e)
        {
            string root=Common.GetFilePathToAppData();
            string aShaInModelFile;
            string lastextractedsha;
            string pathToshaFile = root + Path.DirectorySeparatorChar + "AssetsTKChecksum.xml";
            // Reads both the checksum of the model bytes in e.Modlrfile and the last checksum
            // recorded in AssetsTKChecksum.xml.
            Common.ChecksumByteArray_Read(ref e.Modlrfile, out aShaInModelFile, out lastextractedsha, pathToshaFile);
            if (aShaInModelFile != lastextractedsha)
            {
                try
                {
                    Common.CentralLogging("AssetTK: Cleaning up tmps from earlier failed attempts\r\n");
                    // Removes temporary files left by earlier failed attempts before extracting
                    // again.
                    Common.OldVersionsTmpXXFilesCleanUp(root);

                    // here we will only copy the "ModelCodeAssemblies" subfolder inside our model.zip => ModelCodeAssemblies folder in DataBridgeTkCodeDressing.zip
                    // the target is set as a parent to our own running path

                    string fileNameToCodeDressingZip = root + Path.DirectorySeparatorChar + e.DatabaseID;
                    using (ZipFile modelZip = ZipFile.Read(e.Modlrfile))
                    {
                        string pathWhereToExpandTheListOutput;
                        // Extraction reports the folder it expanded into through the out
                        // parameter; the mirror step below reads from there.
                        string log = ModlrFileHandler.ExtractTKAssetsFromZip(modelZip, fileNameToCodeDressingZip, root + Path.DirectorySeparatorChar, out pathWhereToExpandTheListOutput
                            );

                        //Write log to separate file in warm track - to be stable event handler can disconnect
                        string logfile = root + Path.DirectorySeparatorChar + "ExtractForExpansionInSite.log";
                        // The log file is replaced rather than appended to, so it only ever holds
                        // the latest attempt.
                        if (File.Exists(logfile))
                            File.Delete(logfile);
                        File.WriteAllText(logfile, log);

                        Common.CentralLogging("AssetTK: Starting MDrivenServer Mirroring - only ModelCodeAssemblies\r\n");

                        List<string> resultoflog;
                        // here we will only copy the "ModelCodeAssemblies" subfolder inside our model.zip => ModelCodeAssemblies folder in DataBridgeTkCodeDressing.zip
                        // the target is set as a parent to our own running path
                        Common.MirrorFilesFrom(pathWhereToExpandTheListOutput + Path.DirectorySeparatorChar+"ModelCodeAssemblies",
                            root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "ModelCodeAssemblies",
                            out resultoflog);
                        foreach (var item in resultoflog)
                            Common.CentralLogging(item);

                        Common.CentralLogging("AssetTK: Done MDrivenServer Mirroring - only ModelCodeAssemblies\r\n");
                        // Written last, after mirroring has finished, so an exception earlier
                        // leaves the old checksum and the work is retried.
                        Common.ChecksumByteArray_Write(aShaInModelFile, pathToshaFile);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the same log file is overwritten with the error text and time;
                    // the checksum file is left unchanged.
                    string logfile = root + Path.DirectorySeparatorChar + "ExtractForExpansionInSite.log";
                    string txtToSave = "AssetTK: Problem expanding AssetsTK:" + ex.Message + Environment.NewLine
                    + "Time: " + DateTime.Now.ToLongTimeString();
                    if (File.Exists(logfile))
                        File.Delete(logfile);
                    File.WriteAllText(logfile, txtToSave);
                    Common.CentralLogging("AssetTK: Problem expanding AssetsTK, see logfile ExtractForExpansionInSite.log");
                }
            }
            else
            {
                Common.CentralLogging("AssetTK: SKIPPED MDrivenServer Mirroring -Due to checksum equality of AssetsTK zip " + aShaInModelFile);
            }

            // we register the path for 
            var moduleBridgeVars=EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(Common.GetDatabaseIdFromString(e.DatabaseID));
            // Runs whether extraction happened, was skipped or failed, so the slot always points
            // at the parent of App_Data.
            moduleBridgeVars.AssetsTKPath = root + Path.DirectorySeparatorChar + "..";
        }

        public static void CheckSecurityContext()
        {
        }

        /// <summary>
        /// Brings the admin database schema in line with the admin model. Returns "Evolve success"
        /// followed by each executed statement on its own line, or the exception message on
        /// failure. Any recovery mapping file is loaded first so the evolutor compares against it.
        /// C# locks are re-entrant on the same thread, so the nested lock taken in
        /// LoadEvolveScriptFromMissingOrMappingIfExisting does not block.
        /// </summary>
        public static string EvolveAdminDB()
        {
            try
            {
                lock (_objectToSerializeEvolveAdminDB)
                {
                    LoadEvolveScriptFromMissingOrMappingIfExisting();

                    string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                    PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);

                    var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                    string[] executedstatementsStringArray;
                    string res;
                    lock (adminWorld)
                    {
                        var sqlevolutor=persistenceMapper.GetEvolutor(adminWorld);
                        (sqlevolutor as global::Eco.Persistence.Evolutor.TBoldDataBaseEvolutor).UnSupervisedTryToRepair = true;
                        // The evolutor steps run in a fixed sequence: calculate, generate the DB
                        // and mapping scripts, collect warnings and errors, then execute. The
                        // executed statements are only available after ExecuteScript.
                        sqlevolutor.CalculateScript();
                        sqlevolutor.GenerateDbScript();
                        sqlevolutor.GenerateMappingScript();

                        sqlevolutor.GenerateWarnings();
                        sqlevolutor.GenerateErrors();
                        sqlevolutor.ExecuteScript();
                        res = ("Evolve success" + "\r\n");
                        executedstatementsStringArray = sqlevolutor.GenerateExecutedStatements();
                    }
                    foreach (var item in executedstatementsStringArray)
                        res = res + item + "\r\n";

                    return res;
                }
            }
            catch (Exception ex)
            {
                // The message checks below pick a known cause and log matching advice. Every
                // branch still returns ex.Message to the caller.
                if (ex.Message.Contains("hexadecimal value 0x3C"))
                {
                    Common.CentralLogging("EvolveAdmin failed with known problem, invalid XML in the model mapping data. Place recovery file 'MissingOrMapping.xml' in App_Data folder. Please search the wiki for 'MissingOrMapping'.", ex);
                }
                else if (ex.Message.Contains("AdminOrMapping is null"))
                {
                    Common.CentralLogging("EvolveAdmin failed with known problem, null XML in the model mapping data. Place recovery file 'MissingOrMapping.xml' in App_Data folder. Please search the wiki for 'MissingOrMapping'.", ex);
                }
                else 
                {
                    if (ex.Message.Contains("admin_CommonSuperclass"))
                    {
                        Common.CentralLogging("EvolveAdmin failed with known problem, missing table admin_CommonSuperclass, Fix by creating that table which will then be removed at evolve.", ex);
                        // Creates the missing table so that the next evolve can find it and remove
                        // it; this call does not evolve again.
                        RepairMissing_admin_CommonSuperclass();
                    }
                    else
                        Common.CentralLogging("EvolveAdmin:", ex);
                }
               
                return ex.Message;
            }

        }
        /// <summary>
        /// Creates an empty admin_CommonSuperclass table with one int column. It takes the same two
        /// locks as EvolveAdminDB, in the same order. Errors are logged at both levels and
        /// rethrown; the connection is always returned to the mapper.
        /// </summary>
        internal static void RepairMissing_admin_CommonSuperclass()
        {
            try
            {
                lock (_objectToSerializeEvolveAdminDB)
                {
                    string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                    PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);
                    var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                    lock (adminWorld)
                    {
                        IDatabase dbconn = persistenceMapper.GetDatabaseConnection(false);
                        try
                        {
                            try
                            {
                                var q = dbconn.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText("CREATE TABLE admin_CommonSuperclass (dummy int)");
                                    q.ExecSql();
                                }
                                finally
                                {
                                    dbconn.ReleaseExecQuery(q);
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.CentralLogging("RepairMissing_admin_CommonSuperclass " + ex.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            persistenceMapper.ReturnDatabaseConnection(dbconn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.CentralLogging("RepairMissing_admin_CommonSuperclass:", ex);
                throw;
            }

        }
        /// <summary>
        /// Saves the current admin model's mapping info into the admin database without evolving
        /// the schema. Errors are logged and rethrown.
        /// </summary>
        internal static string RepairEvolveAdminDB()
        {
            try
            {
                lock (_objectToSerializeEvolveAdminDB)
                {
                    string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                    PersistenceMapperAdo2 persistenceMapper=  CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);
                    var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                    lock (adminWorld)
                    {
                        persistenceMapper.SaveMappingInfo(adminWorld);
                    }
                    return "Updated the mapping info for admindb";
                }
            }
            catch (Exception ex)
            {
                Common.CentralLogging("RepairAdmin:", ex);
                throw;
            }

        }

        /// <summary>
        /// Applies a one-off recovery mapping. When App_Data/MissingOrMapping.xml exists, its text
        /// replaces all rows of Admin_ECO_ORMAPPING as a single row with id 0. The file is then
        /// renamed to Used_MissingOrMapping.xml so it is applied only once. Without the file this
        /// returns at once without taking any lock.
        /// </summary>
        internal static void LoadEvolveScriptFromMissingOrMappingIfExisting()
        {
            var filepath=Eco.MVC.MapPathService.MapPath("~/App_Data/MissingOrMapping.xml");
            if (!System.IO.File.Exists(filepath))
                return;

            lock (_objectToSerializeEvolveAdminDB)
            {
                string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);

                var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                lock (adminWorld)
                {
                    var dbconn = persistenceMapper.GetDatabaseConnection(false);
                    try
                    {
                        try
                        {
                            var q = dbconn.GetQuery();
                            try
                            {
                                q.AssignSqlText("select * from Admin_ECO_ORMAPPING");
                                q.Open();
                                // The select is only used to find out whether any rows exist; the
                                // delete is skipped when the table is already empty.
                                bool data = (!q.Eof);
                                q.Close();
                                if (data)
                                {
                                    var q2 = dbconn.GetExecQuery();
                                    try
                                    {
                                        q2.AssignSqlText("delete from Admin_ECO_ORMAPPING");
                                        q2.ExecSql();
                                    }
                                    finally
                                    {
                                        dbconn.ReleaseExecQuery(q2);
                                    }
                                }
                                var ormapping = System.IO.File.ReadAllText(filepath);
                                var destName = Eco.MVC.MapPathService.MapPath("~/App_Data/Used_MissingOrMapping.xml");
                                // File.Move throws when the destination exists, so any earlier
                                // used copy is deleted first.
                                if (System.IO.File.Exists(destName))
                                    System.IO.File.Delete(destName);
                                System.IO.File.Move(filepath, destName);

                                var q3 = dbconn.GetExecQuery();
                                try
                                {
                                    q3.AssignSqlText("insert into Admin_ECO_ORMAPPING (id,ECO_ORMAPPING) values (0,:param)");
                                    var p = q3.ParamByName("param");
                                    p.Value = ormapping;
                                    q3.ExecSql();
                                }
                                finally
                                {
                                    dbconn.ReleaseExecQuery(q3);
                                }
                            }
                            finally
                            {
                                dbconn.ReleaseQuery(q);
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.CentralLogging("WriteEvolveScript " + ex.Message);
                            throw;
                        }
                    }
                    finally
                    {
                        persistenceMapper.ReturnDatabaseConnection(dbconn);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the stored O/R mapping with ascript, deleting every row and inserting a single
        /// row with id 0. ReadEvolveScript relies on there being at most one row.
        /// </summary>
        internal static void WriteEvolveScript(string ascript)
        {
            try
            {
                lock (_objectToSerializeEvolveAdminDB)
                {
                    string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                    PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);
                    var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                    lock (adminWorld)
                    {
                        var dbconn = persistenceMapper.GetDatabaseConnection(false);
                        try
                        {
                            try
                            {
                                var q = dbconn.GetExecQuery();
                                try
                                {
                                    q.AssignSqlText("delete from Admin_ECO_ORMAPPING");
                                    q.ExecSql();
                                    // The same exec query object is reassigned for the insert; the
                                    // value is passed as the bound parameter :param, not placed in
                                    // the SQL text.
                                    q.AssignSqlText("insert into Admin_ECO_ORMAPPING (id,ECO_ORMAPPING) values (0,:param)");
                                    var p = q.ParamByName("param");
                                    p.Value = ascript;
                                    q.ExecSql();
                                }
                                finally
                                {
                                    dbconn.ReleaseExecQuery(q);
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.CentralLogging("WriteEvolveScript " + ex.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            persistenceMapper.ReturnDatabaseConnection(dbconn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.CentralLogging("WriteEvolveScript:", ex);
                throw;
            }
        }
        /// <summary>
        /// Returns the ECO_ORMAPPING value of the first row, or "" when the table is empty. The
        /// loop body breaks at once, so only one row is read. A value that is not a string comes
        /// back as null through the as cast.
        /// </summary>
        internal static string ReadEvolveScript()
        {
            string res = "";
            try
            {
                lock (_objectToSerializeEvolveAdminDB)
                {
                    string adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
                    PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);
                    var adminWorld = AppCompleteAdminEcoSpace.GetTypeSystemService();
                    lock (adminWorld)
                    {
                        var dbconn = persistenceMapper.GetDatabaseConnection(false);
                        try
                        {
                            try
                            {
                                var q = dbconn.GetQuery();
                                try
                                {
                                    q.AssignSqlText("select ECO_ORMAPPING from Admin_ECO_ORMAPPING");
                                    q.Open();
                                    while (!q.Eof)
                                    {
                                        res = q.FieldByName("ECO_ORMAPPING").Value as string;
                                        break;
                                    }
                                    q.Close();
                                }
                                finally
                                {
                                    dbconn.ReleaseQuery(q);
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.CentralLogging("ReadEvolveScript " + ex.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            persistenceMapper.ReturnDatabaseConnection(dbconn);
                        }

                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                Common.CentralLogging("ReadEvolveScript:", ex);
                throw;
            }

        }


        /// <summary>
        /// Replaces the admin database with newdb while keeping the current password hash of the
        /// user named 'a'. The hash is read first, because after the swap only the new database is
        /// present. If no such user exists, the hash stays "" and UpdatePWDOnAToPwdHash later skips
        /// the restore.
        /// </summary>
        internal static string InjectAdminDB(byte[] newdb)
        {
            string orgpwdhash = "";
            var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpaceAdmin.Active = true;
                var admin = ecoSpaceAdmin.Ocl.Evaluate("ASP_User.allinstances->select(name='a')->first").GetValue<ASP_User>();
                if (admin != null)
                    orgpwdhash = admin.Password;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceAdmin);
            }

            // The swap itself takes effect only after the restart that SetAdminDBAsByteArray
            // triggers.
            return SetAdminDBAsByteArray(ref newdb, orgpwdhash);
        }
        /// <summary>
        /// The admin database file cannot be copied while it is open, so this only writes a request
        /// file holding the current tick count and restarts. CheckOnAdminDBSnapshot makes the copy
        /// at the next start. An existing request is kept, together with its original time.
        /// </summary>
        public static string SnapshotAdminDB()
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            Common.CentralLogging("Checking SnapshotadminDB");
            if (!File.Exists(apppath + DatabaseCompact_SnapshotRequest))
            {
                XDocument doc = XDocument.Parse("<root timeOfSnapshotInTicks='" + DateTime.Now.Ticks.ToString() + "'/>");
                doc.Save(apppath + DatabaseCompact_SnapshotRequest);
            }
            RestartMDrivenServer("Snapshot AdminDb on startup");
            return "Snapshot request handled - will restart to unlock db file";
        }

        /// <summary>
        /// Returns the snapshot made at startup, or a null array with a "No ... found" message.
        /// FileShare.ReadWrite lets the read proceed even while another handle has the file open
        /// for writing.
        /// </summary>
        public static string GetAdminDBAsByteArray(out byte[] admindb)
        {
            string res = "";
            admindb = null;
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            if (File.Exists(apppath + DatabaseCompact_Snapshot))
            {
                FileStream stream = new FileStream(apppath + DatabaseCompact_Snapshot, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                admindb = new byte[stream.Length];
                stream.Read(admindb, 0, (int)stream.Length);
                stream.Close();
                // The message only names the database kind; the file sent is the snapshot file in
                // both cases.
                if (AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact())
                    res = "DatabaseVistaDB.vdb6 found and sent";
                else
                    res = "DatabaseCompact_Snapshot.sdf found and sent";
            }
            else
            {
                res = res + "No "+ DatabaseCompact_Snapshot+" found";
            }
            return res;
        }

        /// <summary>
        /// Paired with SetAppStartTime: a later start call sees _AppEndTime newer than
        /// _AppStartTime and runs the startup checks again.
        /// </summary>
        public static void SetAppEndTime()
        {
            _AppEndTime = DateTime.Now;
        }

        /// <summary>
        /// Runs the startup work once per start: on the very first call, or when an end was
        /// recorded after the last start. Repeated calls in between do nothing. The temp directory
        /// is installed before the two marker-file checks run.
        /// </summary>
        public static void SetAppStartTime()
        {
            if (_AppStartTime < _AppEndTime || _AppStartTime == DateTime.MinValue)
            {
                _AppStartTime = DateTime.Now;
                Common.InstallTempDirectoryPath(Common.GetFilePathToAppData()+Path.DirectorySeparatorChar+"TempDir");
                CheckOnAdminDBSnapshot();
                CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray();
            }
        }

        /// <summary>
        /// Completes a pending snapshot request at startup by copying the live embedded database
        /// file to the snapshot file and deleting the request. If the copy fails, for example
        /// because the file is locked, the request may be dropped when it is older than 60 seconds,
        /// a restart is requested, and the thrown exception is caught and logged by the outer
        /// catch.
        /// </summary>
        public static void CheckOnAdminDBSnapshot()
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            try
            {
                Common.CentralLogging("Checking CheckOnAdminDBSnapshot");
                if (File.Exists(apppath + DatabaseCompact_SnapshotRequest))
                {
                    //this file contains de snapshotted db - with serverpwd present
                    bool actiontakenok = false;
                    // File.Copy without overwrite fails when the target exists, so an older
                    // snapshot is removed first.
                    if (File.Exists(apppath + DatabaseCompact_Snapshot))
                        File.Delete(apppath + DatabaseCompact_Snapshot);
                    try
                    {
                        if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                            File.Copy(apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6", apppath + DatabaseCompact_Snapshot);
                        else
                            File.Copy(apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf", apppath + DatabaseCompact_Snapshot);
                        // The request is only deleted after a successful copy; otherwise it stays
                        // for the next start to retry.
                        File.Delete(apppath + DatabaseCompact_SnapshotRequest);
                        actiontakenok = true;
                    }
                    catch
                    {
                        // this could happen if the snapshot request comes directly at startup.
                        // then the file will be locked - hence the extra copy file handling.
                        ConsiderGiveUpSnapshot();
                        RestartMDrivenServer("Tried to Snapshot AdminDb but file was locked");
                        throw new Exception("Trying to Snapshot Admin db");
                    }
                    if (actiontakenok)
                    {
                        Common.CentralLogging("Action DONE CheckOnAdminDBSnapshot, will try to update pwd to old db's pwd");

                    }
                }
                else
                    Common.CentralLogging("NoAction CheckOnAdminDBSnapshot");

            }
            catch (Exception ex)
            {
                Common.CentralLogging("CheckOnAdminDBSnapshot", ex);
            }
        }

        /// <summary>
        /// Drops a snapshot request older than 60 seconds so a file that stays locked does not
        /// cause endless restarts. Ticks are 100 ns units: a request stamped at T and checked at T
        /// + 700,000,000 ticks is 70 seconds old and is deleted. A missing root element or
        /// attribute leaves the request in place; a value that is not a number makes long.Parse
        /// throw.
        /// </summary>
        public static void ConsiderGiveUpSnapshot()
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            if (File.Exists(apppath + DatabaseCompact_SnapshotRequest))
            {
                var timereqdoc = XDocument.Load(apppath + DatabaseCompact_SnapshotRequest);
                if (timereqdoc.Root != null)
                {
                    var ticksattr = timereqdoc.Root.Attribute("timeOfSnapshotInTicks");
                    if (ticksattr != null)
                    {
                        var origticks = long.Parse(ticksattr.Value);
                        if (TimeSpan.FromTicks(DateTime.Now.Ticks - origticks).TotalSeconds > 60)
                        {
                            Common.CentralLogging("Giving up on DBSnapshot - waited for file lock to release for 60 secs");
                            File.Delete(apppath + DatabaseCompact_SnapshotRequest);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Second step of replacing the admin database, run at startup. It moves the live file
        /// aside to DatabaseCompact_Moved.sdf and the uploaded file into its place. Then it evolves
        /// the new database and restores the old password hash recorded in the trigger file. Any
        /// exception is caught and logged, so startup continues.
        /// </summary>
        public static void CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray()
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            try
            {
                Common.CentralLogging("Checking SetAdminDBAsByteArray_2StepAfterRestartSwap");
                if (File.Exists(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP))
                {
                    bool actiontakenok = false;

                    // File.Move fails when the target exists, so the previous moved copy is
                    // removed before this swap.
                    if (File.Exists(apppath + Path.DirectorySeparatorChar + "DatabaseCompact_Moved.sdf"))
                        File.Delete(apppath + Path.DirectorySeparatorChar + "DatabaseCompact_Moved.sdf");
                    try
                    {
                        // The same backup name DatabaseCompact_Moved.sdf is used for both database
                        // kinds.
                        if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                        {
                            File.Move(apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6", apppath + Path.DirectorySeparatorChar + "DatabaseCompact_Moved.sdf");
                            File.Move(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP, apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6");
                        }
                        else
                        {
                            File.Move(apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf", apppath + Path.DirectorySeparatorChar + "DatabaseCompact_Moved.sdf");
                            File.Move(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP, apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf");
                        }
                        actiontakenok = true;
                    }
                    catch
                    {
                        // The swap file stays in place, so the next start retries it.
                        RestartMDrivenServer("Tried to replace AdminDb but file was locked");
                        throw new Exception("Trying to apply Admin db");
                    }
                    if (actiontakenok)
                    {
                        Common.CentralLogging("Action DONE SetAdminDBAsByteArray_2StepAfterRestartSwap, will try to update pwd to old db's pwd");
                        if (File.Exists(apppath + dbswitchtriggerfile))
                        {
                            var doc = XDocument.Load(apppath + dbswitchtriggerfile);
                            // The trigger file is deleted once read, so the password restore and
                            // evolve happen only once per swap.
                            File.Delete(apppath + dbswitchtriggerfile);
                            var pwdattr = doc.Root.Attribute("existingpwd");
                            if (pwdattr != null && pwdattr.Value != null)
                            {
                                // we are now opening a new unreleased db - const called here to be sure about this
                                // the admin db may still have an old schema design
                                Common.CentralLogging("Action DONE should really try and evolve db - since the oldone may very well have an old schema");
                                // Evolve runs before the password update, so the schema matches
                                // the admin model when the user object is saved.
                                Common.CentralLogging("EvolveAdminDB: "+EvolveAdminDB());

                                UpdatePWDOnAToPwdHash(pwdattr.Value);
                            }

                        }
                    }
                }
                else
                    Common.CentralLogging("NoAction SetAdminDBAsByteArray_2StepAfterRestartSwap File not found: "+apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP);

            }
            catch (Exception ex)
            {
                Common.CentralLogging("SetAdminDBAsByteArray_2StepAfterRestartSwap", ex);
            }
        }

        /// <summary>
        /// Sets the password of the user named 'a' to the given hash and saves it. It does nothing
        /// for a null or empty hash, or when that user is missing, and logs which outcome occurred.
        /// The borrowed admin space is always returned.
        /// </summary>
        private static void UpdatePWDOnAToPwdHash(string orgpwdhash)
        {
            bool success = false;
            Common.CentralLogging("Trying to inject existing MDriven password...");
            if (!string.IsNullOrEmpty(orgpwdhash))
            {
                var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    ecoSpaceAdmin.Active = true;
                    var admin = ecoSpaceAdmin.Ocl.Evaluate("ASP_User.allinstances->select(name='a')->first").GetValue<ASP_User>();
                    if (admin != null)
                    {
                        //then insert the old one - 
                        admin.Password = orgpwdhash; //old one is saved so that the mindset of the owner (committed to repository) is restored and not just what was uploaded
                        ecoSpaceAdmin.UpdateDatabase();
                        success = true;
                    }
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceAdmin);
                }
            }
            if(success)
                Common.CentralLogging("Password of MDrivenServer retained!");
            else
                Common.CentralLogging("Unable to retrain Password of MDrivenServer");
        }




        /// <summary>
        /// First step of replacing the admin database. It writes the bytes to the swap file and
        /// records the password hash in the trigger file, then asks for a restart so
        /// CheckOn2StepAfterRestartSwap_SetAdminDBAsByteArray can swap the files while they are
        /// unlocked. Errors are returned in the result text, not thrown.
        /// </summary>
        public static string SetAdminDBAsByteArray(ref byte[] admindb, string pwdhash)
        {
            string res = "";
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            try
            {
                if (File.Exists(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP))
                {
                    File.Delete(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP);
                }
                File.WriteAllBytes(apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP, admindb);
                Common.CentralLogging("Created new db file: " + apppath + DatabaseCompact_NEWFILEAFTERRESTARTSWAP);

                // grabnewdbonstart is written but not read back; only existingpwd is read after
                // the restart.
                XDocument doc = XDocument.Parse("<root grabnewdbonstart='true' existingpwd='" + pwdhash + "'/>");
                if (File.Exists(apppath + dbswitchtriggerfile))
                    File.Delete(apppath + dbswitchtriggerfile);
                doc.Save(apppath + dbswitchtriggerfile);
                Common.CentralLogging("Created trigger file: " + apppath + dbswitchtriggerfile);


                // The restart may be deferred while a sample download is in progress; its returned
                // text is appended to the result either way.
                res = res + "\r\nTrying to restart to make server take new db:" + RestartMDrivenServer("Apply new AdminDB");
            }
            catch (Exception ex)
            {
                res = res + "\r\nUnableto apply AdminDB\r\n" + ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Makes sure an embedded admin database exists and returns a text describing what
        /// happened. The unique id file is ensured first. For the .vdb6 kind a start copy must
        /// already exist in App_Data. For the .sdf kind a start copy is used when present;
        /// otherwise an empty database is created with the admin schema. An existing live database
        /// is never overwritten.
        /// </summary>
        public static string CreateAdminDB_OnlyIfNoneExists()
        {
            EnsureUniqueIdFile();
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            if (Common.GetEmbeddedDBIsVistaDBNotCompact())
            {
                //check if we have a copy 
                string vistaDBStartFile = apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB_TkStartDb.vdb6";
                if (!File.Exists(vistaDBStartFile))
                    return "DatabaseVistaDB_TkStartDb.vdb6 not found, remove file UseVistaDBIfThisFileExists.xml to use Compact";
                else
                {
                    if (File.Exists(apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6"))
                        return "Cannot copy DatabaseVistaDB_TkStartDb.vdb6, db already in place";
                    File.Copy(vistaDBStartFile, apppath + Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6");
                    return "DatabaseVistaDB_TkStartDb.vdb6 copied";
                }
            }
            {
                // The .vdb6 branch above always returns, so this block runs only for the .sdf
                // kind.
                string dbFile = apppath + Path.DirectorySeparatorChar + "DatabaseCompact_TkStartDb.sdf";
                if (File.Exists(dbFile))
                {
                    if (File.Exists(apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf"))
                        return "Cannot copy DatabaseCompact_TkStartDb.sdf, db already in place";
                    File.Copy(dbFile, apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf");
                    return "DatabaseCompact_TkStartDb.sdf copied";
                }
                else
                {
                    Directory.CreateDirectory(apppath);
                    return CreateAdminDB(apppath + Path.DirectorySeparatorChar + "DatabaseCompact.sdf");
                }
            }
        }

        /// <summary>
        /// Replaces UniqueIdFile.xml with one holding aguid and the current UTC time in the
        /// yyyyMMdd HH:mm:ss format. It does not update the value cached by EnsureUniqueIdFile for
        /// this run.
        /// </summary>
        public static void ReCreateUniqueIdFile(string aguid)
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            string filename = apppath + Path.DirectorySeparatorChar + "UniqueIdFile.xml";
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            XDocument doc = XDocument.Parse("<root guid='" + aguid + "' created='" + DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss") + "' />");
            Directory.CreateDirectory(apppath);
            doc.Save(filename);
        }

        //scopes this lookup to once  per startup - if the file is removed during runtime we do not want to cause a confusion by looking it up again
        //  in case it was created (to handle better new db handling) after start
        static bool _readUniqueIdOnceThisRun = false;
        /// <summary>
        /// Value cached on the first successful read of UniqueIdFile.xml, valid while
        /// _readUniqueIdOnceThisRun is true.
        /// </summary>
        static string _readUniqueId;
        /// <summary>
        /// Returns existing if existing - if not - creates - always exist after call
        /// </summary>
        /// <returns></returns>
        public static string EnsureUniqueIdFile()
        {
            // The existence check comes before the cache. If the file is deleted during a run, a
            // new guid is generated and written even when a value is cached. If the file is
            // replaced with another guid, the cached value is still returned.
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            string filename = apppath + Path.DirectorySeparatorChar + "UniqueIdFile.xml";
            if (File.Exists(filename))
            {
                if (_readUniqueIdOnceThisRun)
                {
                    return _readUniqueId;
                }
                var doc = XDocument.Load(filename);
                _readUniqueId= doc.Root.Attribute("guid").Value;
                _readUniqueIdOnceThisRun = true;
                return doc.Root.Attribute("guid").Value;
            }
            // A new guid is written but not cached, so the next call reads it back from the file.
            var guid = System.Guid.NewGuid().ToString();

            ReCreateUniqueIdFile(guid);
            return guid;
        }

        /// <summary>
        /// Creates an empty SQL Server Compact file at pathandname and then the admin schema
        /// through the configured mapper. Returns early with a message when the file already
        /// exists. The connection string makes the database case sensitive with LCID 1033.
        /// </summary>
        internal static string CreateAdminDB(string pathandname)
        {
            if (File.Exists(pathandname))
            {
                return "You already have a " + pathandname;
            }

            //Versioned for Admin
            String connstring = "Data Source='" + pathandname + "'; LCID=1033; Case Sensitive = TRUE";
            SqlCeEngine engine = new SqlCeEngine(connstring);
            engine.CreateDatabase();
            engine.Dispose();
            String adminDBConnStr = Common.GetConnectionStringToEmbeddedDB();
            PersistenceMapperAdo2 persistenceMapper = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.EmbeddedDB);

            persistenceMapper.CreateDatabaseSchema(AppCompleteAdminEcoSpace.GetTypeSystemService(), new DefaultCleanPsConfig(true));

            return "Admin database create done";
        }

        internal static void ChangeServicesSetting(string newSettingFileName,string actualname)
        {
        }

        /// <summary>
        /// Stores an uploaded model as a new version of the slot's application and makes it
        /// current. When two-factor upload is on, a wrong code returns a message and nothing is
        /// stored. The first version recreates the slot database; later versions evolve it. After a
        /// successful upload the two-factor code is replaced, so each code works for one upload
        /// only.
        /// </summary>
        internal static string SubmitNewModel(byte[] modlrcontent, DatabaseIdentity dbid, bool automatedDeploy, string username, string modelidIfKnown, string twoFactorUploadCode)
        {
            var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(false);
            try
            {
                ecoSpaceAdmin.Active = true;
                var app = ACApplication.EnsureApp(ecoSpaceAdmin, dbid);
                var globalsetting = ecoSpaceAdmin.Extents.AllInstances<GlobalSettings>().FirstOrDefault();
                if (globalsetting != null)
                {
                    if (globalsetting.TwoFactorForModelUpload)
                    {
                        if (!globalsetting.TwoFactorCodeCheck(twoFactorUploadCode))
                        {
                            return "This server " + globalsetting.NameOfServer + " requires 2 factor verification for upload "+ globalsetting.TwoFactorCodeGet();
                        }
                    }
                }
                var ver = new ACApplicationVersion(ecoSpaceAdmin);
                ver.ModlrFile = modlrcontent;
                ver.ModelId = modelidIfKnown;
                app.ACApplicationVersion.Add(ver);
                ver.UploadedBy = username;
                // Both checks run before the database is touched; whether a failing model stops
                // the upload depends on what they do.
                ver.CheckModel();
                ver.CheckModelSuccess();
                bool initialDBCreation = true;
                // Count is 1 only when the version just added is the application's first.
                if (app.ACApplicationVersion.Count == 1)
                    ver.ReCreateDatabase();
                else
                {
                    initialDBCreation = false;
                    ver.EvolveModel();
                }
                // The version is saved before it becomes current, and saved again after pruning.
                ecoSpaceAdmin.UpdateDatabase();
                app.CurrentVersion = ver;
                Common.MajorEventOccuredTime = DateTime.Now;
                // Keeps at most 8 versions by deleting from index 0. For example, 9 versions after
                // the upload lead to one deletion.
                while (app.ACApplicationVersion.Count > 8)
                {
                    app.ACApplicationVersion[0].AsIObject().Delete();
                }
                ecoSpaceAdmin.UpdateDatabase();

                if (globalsetting != null)
                {
                    if (globalsetting.TwoFactorForModelUpload)
                    {
                        globalsetting.TwoFactorCodeForceNewCode();
                    }
                }

                return "ok";
            }
            finally
            {
                // The space is destructed on return, not pooled, so no state from this upload is
                // reused.
                AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
            }
        }

        /// <summary>
        /// Compares the database columns with the model fields and returns the findings. The
        /// embedded admin database is checked against the admin model. Any other slot is checked
        /// against its current model version, loaded into a running space. Exceptions become list
        /// entries, and an empty result becomes the single entry "Check done - nothing found".
        /// </summary>
        public static List<string> ColumnFieldConsistencyCheck(string dbstring)
        {
            var res = new List<string>();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(dbstring);

                if (dbid == DatabaseIdentity.EmbeddedDB)
                {
                    var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(false);
                    try
                    {
                        PersistenceMapperAdo2 pm = CommonPMPBase.GetConfiguredSQLPMapper(dbid);

                        // The space is deactivated before its mapper is swapped and reactivated
                        // afterwards.
                        ecoSpaceAdmin.Active = false;
                        ecoSpaceAdmin.PersistenceMapper = pm;
                        ecoSpaceAdmin.Active = true;

                        pm.ColumnFieldConsistencyCheck(res, ecoSpaceAdmin.GetEcoService<Eco.Services.ITypeSystemService>(), true);
                    }
                    finally
                    {
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
                    }
                }
                else
                {

                    var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(false);
                    try
                    {
                        ecoSpaceAdmin.Active = true;
                        Common.CentralLogging("Getting new Admin EcoSys for Validate");
                        // A slot without a current version adds nothing, so the placeholder entry
                        // is returned.
                        ACApplication testapp = ACApplication.GetFromDatabaseIdentity(ecoSpaceAdmin, dbid);
                        if (testapp.CurrentVersion != null)
                        {
                            var info = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
                            
                            
                            // Temporary assemblies for the model go to a folder per database
                            // identity under the temp assembly directory.
                            var tempDir = Common.DirectoryForTempAss() + Path.DirectorySeparatorChar + testapp.DatabaseIdentity;

                            EcoModelLayerSpace_WithDiagrams testml =
                                EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(
                                testapp.CurrentVersion.ModlrFile, tempDir, info.ServerMode);

                            
                            StringBuilder errLogger = new StringBuilder();
                            bool runnerAlreadyExisted = false;
                            var testclone = EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(
                                testapp.GetCurrentCheckSumstring(), testml, tempDir, errLogger, ref runnerAlreadyExisted, dbstring);


                            // The check only runs when a new running space was created. When a
                            // runner already existed, nothing is checked and the result is the
                            // placeholder message.
                            if (!runnerAlreadyExisted)
                            {
                                PersistenceMapperAdo2 pm = CommonPMPBase.GetConfiguredSQLPMapper(dbid);
                                

                                testclone.PersistenceMapper = pm;
                                testclone.Active = true;

                                pm.ColumnFieldConsistencyCheck(res, testclone.GetEcoService<Eco.Services.ITypeSystemService>(), true);

                            }
                        }
                    }
                    finally
                    {
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
                    }
                }
            }
            catch (Exception ex)
            {
                res.Add(ex.Message);
            }
            if (res.Count == 0)
            {
                res.Add("Check done - nothing found");
            }
            return res;
        }




        /// <summary>
        /// Works like ColumnFieldConsistencyCheck: it picks the model the same way and has the same
        /// empty and error handling, but calls ValidateDataStructure to check the data structure.
        /// </summary>
        public static List<string> ValidateDB(string dbstring)
        {
            var res = new List<string>();
            try
            {
                var dbid = Common.GetDatabaseIdFromString(dbstring);

                if (dbid == DatabaseIdentity.EmbeddedDB)
                {
                    var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(false);
                    try
                    {
                        PersistenceMapperAdo2 pm = CommonPMPBase.GetConfiguredSQLPMapper(dbid);


                        ecoSpaceAdmin.Active = false;
                        ecoSpaceAdmin.PersistenceMapper = pm;

                        ecoSpaceAdmin.Active = true;


                        pm.ValidateDataStructure(res, ecoSpaceAdmin.GetEcoService<Eco.Services.ITypeSystemService>(), true);
                    }
                    finally
                    {
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
                    }

                }
                else
                {

                    var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(false);
                    try
                    {
                        ecoSpaceAdmin.Active = true;

                        Common.CentralLogging("Getting new Admin EcoSys for Validate");
                        ACApplication testapp = ACApplication.GetFromDatabaseIdentity(ecoSpaceAdmin, dbid);
                        if (testapp.CurrentVersion != null)
                        {
                            EcoSpaceGenericx.AppSlotSettings info = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);
                            var tempDir = Common.DirectoryForTempAss() + Path.DirectorySeparatorChar + testapp.DatabaseIdentity;

                            EcoModelLayerSpace_WithDiagrams testml =
                                EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(
                                testapp.CurrentVersion.ModlrFile, tempDir, info.ServerMode);
                            
                            StringBuilder errLogger = new StringBuilder();
                            bool runnerAlreadyExisted = false;
                            var testclone = EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(
                                testapp.GetCurrentCheckSumstring(), testml, tempDir, errLogger, ref runnerAlreadyExisted, dbstring);
                            
                            if (!runnerAlreadyExisted)
                            {
                                PersistenceMapperAdo2 pm = CommonPMPBase.GetConfiguredSQLPMapper(dbid);

                                testclone.PersistenceMapper = pm;
                                testclone.Active = true;


                                pm.ValidateDataStructure(res, testclone.GetEcoService<Eco.Services.ITypeSystemService>(), true);

                            }
                        }

                    }
                    finally
                    {
                        AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(ecoSpaceAdmin);
                    }
                }
            }
            catch (Exception ex)
            {
                res.Add(ex.Message);
            }
            if (res.Count == 0)
            {
                res.Add("Check done - nothing found");
            }
            return res;
        }

        public static void EnterSSLConfigMode()
        {
        }

        public static void EnterNonSSLConfigModeInsecure()
        {
        }

        /// <summary>
        /// Triggers a full restart when a database error message reports that another process has
        /// locked part of the file. Other messages are ignored.
        /// </summary>
        public static void CheckForVistaFileLock(string message)
        {
            if (message.Contains("another process has locked a portion of the file"))
            {
                RestartMDrivenServer("VistDB - other process file lock discovered - force KILL KILL KILL everything and hope it recovers.");
            }
        }

        /// <summary>
        /// Start time of a sample download. For 5 minutes after this, RestartMDrivenServer defers
        /// all restarts; MinValue means no hold.
        /// </summary>
        private static DateTime _HoldOfRestartWaitForSample = DateTime.MinValue;

        /// <summary>
        /// Requests a restart by killing the process after a short delay, returning the text at
        /// once so the current response can still be sent. While a sample download hold is under 5
        /// minutes old, the restart is skipped and the deferral message is returned. For example,
        /// with a hold set at time t, a call at t+3 minutes is deferred, and a call at t+6 minutes
        /// proceeds.
        /// </summary>
        public static string RestartMDrivenServer(string aReason)
        {
            if (_HoldOfRestartWaitForSample > DateTime.MinValue &&
                _HoldOfRestartWaitForSample > DateTime.Now.AddMinutes(-5))
            {
                Common.CentralLogging("RestartMDrivenServer defered because of Sample download in progress");
                return "RestartMDrivenServer defered because of Sample download in progress";
            }

            Common.CentralLogging("RestartMDrivenServer:" + aReason);
            var s = aReason + ", calling UnloadAppDomain and it worked";
            // The flag is set before the delayed kill starts, so other code checking it can stop
            // work during the delay.
            Common.ShutDownAndKillEverything = true;
            // The task is discarded deliberately so the caller is not blocked; its failures are
            // logged inside DoActualShutDownAsync.
            _ = DoActualShutDownAsync();
            return s;
        }

        /// <summary>
        /// Kills the current process after 2 seconds. If the kill throws, it touches web.config's
        /// last write time instead, a change ASP.NET treats as a reason to restart the application.
        /// If that also fails, it only logs.
        /// </summary>
        private static async Task DoActualShutDownAsync()
        {
            try
            {
                // Schedule the shutdown after the response is complete
                await Task.Delay(2000);
                
                // Get current process
                var currentProcess = Process.GetCurrentProcess();
                currentProcess.Kill();
            }
            catch (Exception ex)
            {
                Common.CentralLogging("RestartMDrivenServer Error:" + ex.Message);
                string ConfigPath = Eco.MVC.MapPathService.MapPath("~/Web.Config");
                Common.CentralLogging("RestartMDrivenServer By thouching web.config instead");
                try
                {
                    System.IO.File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow);
                }
                catch (Exception ex2)
                {
                    Common.CentralLogging("RestartMDrivenServer By thouching web.config instead - failed" + ex2.Message);
                }
            }
        }



        /// <summary>
        /// Borrows the database mapper for a slot. Only AppDB maps to A0_PMP; EmbeddedDB and every
        /// other identity return null. A non-null result must be handed back through
        /// ReturnPMDBForAppSlot with the same dbid.
        /// </summary>
        public static PersistenceMapperDb.PersistenceMapperAdapter GetPMDBForAppSlot(DatabaseIdentity dbid)
        {
            PersistenceMapperDb.PersistenceMapperAdapter res = null;
            switch (dbid)
            {
                case DatabaseIdentity.EmbeddedDB:
                    break;
                case DatabaseIdentity.AppDB:
                    res = A0_PMP.Instance.GetPersistenceMapper(A0_PMP.Instance.GetTypeSystemService(true)) as PersistenceMapperDb.PersistenceMapperAdapter;
                    break;
                default:
                    break;
            }
            return res;
        }

        /// <summary>
        /// Counterpart of GetPMDBForAppSlot; only AppDB returns the mapper to A0_PMP, and all other
        /// identities do nothing.
        /// </summary>
        public static void ReturnPMDBForAppSlot(DatabaseIdentity dbid, PersistenceMapperDb.PersistenceMapperAdapter pm)
        {
            switch (dbid)
            {
                case DatabaseIdentity.EmbeddedDB:
                    return;
                case DatabaseIdentity.AppDB:
                    A0_PMP.Instance.ReturnPersistenceMapper(pm);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Returns the shared A0_PMP instance for AppDB and null for every other identity.
        /// </summary>
        public static CommonPMPBaseForAppSlots GetPMPInstanceForAppSlot(DatabaseIdentity dbid)
        {
            CommonPMPBaseForAppSlots res = null;
            switch (dbid)
            {
                case DatabaseIdentity.EmbeddedDB:
                    break;
                case DatabaseIdentity.AppDB:
                    res = A0_PMP.Instance;
                    break;
                default:
                    break;
            }
            return res;
        }

        /// <summary>
        /// Each call maps a Windows security config file onto the active config name used by the
        /// web services and the web UI.
        /// </summary>
        internal static void UseWindowsAuthentication()
        {
            ChangeServicesSetting("WebServices_SecurityWCFWindows.config", "WebServices_SecurityWCFActual.Config");
            ChangeServicesSetting("WebServices_SecurityWEBUIWindows.config", "WebServices_SecurityWEBUIActual.Config");
        }
        internal static void UseFormsAuthentication()
        {
            ChangeServicesSetting("WebServices_SecurityWCFForms.config", "WebServices_SecurityWCFActual.Config");
            ChangeServicesSetting("WebServices_SecurityWEBUIForms.config", "WebServices_SecurityWEBUIActual.Config");
        }

        /// <summary>
        /// Makes the role set exactly SuperAdmin, AppUser and ServiceUser. Missing ones are
        /// created, roles with any other name are deleted, and the result is saved. Duplicates of a
        /// built-in name are all kept, because each match only clears its flag.
        /// </summary>
        internal static void EnsureRoles(AppCompleteAdminEcoSpace ecoSpaceAdmin)
        {
            var roles = ecoSpaceAdmin.Extents.AllInstances<ASP_Role>();
            var rolenamelist = new List<ASP_Role>();
            bool supernotfound = true;
            bool appnotfound = true;
            bool servicenotfound = true;
            foreach (ASP_Role r in roles)
            {
                if (r.Name == "SuperAdmin")
                    supernotfound = false;
                else if (r.Name == "AppUser")
                    appnotfound = false;
                else if (r.Name == "ServiceUser")
                    servicenotfound = false;
                else
                    rolenamelist.Add(r);
            }
            if (supernotfound)
            {
                new ASP_Role(ecoSpaceAdmin) { Name = "SuperAdmin" };
            }

            if (appnotfound)
            {
                new ASP_Role(ecoSpaceAdmin) { Name = "AppUser" };
            }

            if (servicenotfound)
            {
                new ASP_Role(ecoSpaceAdmin) { Name = "ServiceUser" };
            }

            foreach (var item in rolenamelist)
            {
                item.AsIObject().Delete();
            }
            ecoSpaceAdmin.UpdateDatabase();
        }

        /// <summary>
        /// Downloads a sample archive to App_Data/SampleDB.zip in the background and returns at
        /// once. On completion, the first .sdf entry is injected as the new admin database and a
        /// restart is requested. Each stage is written to the progress file. Entries without the
        /// .sdf extension are skipped. An archive without any .sdf entry only clears the hold, and
        /// no restart happens.
        /// </summary>
        internal static string ApplySampleModel(string thevalue)
        {
            var wc = new WebClient();
            // we need a different naming here
            var filename = Common.GetFilePathToAppData() + Path.DirectorySeparatorChar + "SampleDB.zip";
            SampleExtractProgress("started");
            wc.DownloadFileCompleted += (object s, System.ComponentModel.AsyncCompletedEventArgs e) =>
            {
                try
                {
                    Common.CentralLogging("Download of SampleDB complete from " + thevalue);
                    try
                    {
                        SampleExtractProgress("downloadedNotExtracted");
                        Common.CentralLogging("Download of SampleDB reading zip " + filename);
                    
                        using (ZipFile modelZip = ZipFile.Read(filename))
                        {
                            foreach (var entryName in modelZip.EntryFileNames)
                            {
                                // problem: 
                                // the elements here may be folder names - e.g. Samples (folder) /apan.sdf (filename) and not only Samples/apan.sdf
                                // on the other hand - if we use ZipFile.Read(theabocvefile) => ZipFileIReadOnly.ZipEntry data are missing 
                                if (Path.GetExtension(entryName) == ".sdf")
                                {
                                    Common.CentralLogging("Download of SampleDB found .sdf " + entryName);
                                    MemoryStream ms = new MemoryStream();
                                    // CRC errors are ignored so a damaged checksum does not stop
                                    // extraction of the entry.
                                    modelZip[entryName].DoNotThrowOnCRCError = true;
                                    modelZip[entryName].Extract(ms);
                                    ms.Position = 0;
                                    ms.GetBuffer();
                                    Common.CentralLogging("Download of SampleDB trying InjectAdminDB with bytelength " + ms.Length.ToString());
                                    SampleExtractProgress("extacted");
                                    var res = InjectAdminDB(ms.ToArray());
                                    SampleExtractProgress("restartinitiated");
                                    Common.CentralLogging("Download of SampleDB InjectAdminDB: " + res);
                                    // The hold is cleared before the restart call, otherwise
                                    // RestartMDrivenServer would defer it as a sample download in
                                    // progress.
                                    _HoldOfRestartWaitForSample = DateTime.MinValue;
                                    RestartMDrivenServer("Sample requires restart to apply");
                                    return;
                                }
                                Common.CentralLogging("Download of SampleDB skipping since it is not sdf: "+entryName);
                                SampleExtractProgress("skippingNotSDF");
                            }
                        }
                    }
                    finally
                    {
                        // The hold is cleared on every path out of the handler, so a failed or
                        // .sdf-less download does not keep blocking restarts until the 5 minutes
                        // run out.
                        _HoldOfRestartWaitForSample = DateTime.MinValue;
                    }
                }
                catch (Exception exxxx)
                {
                    Common.CentralLogging("Download of SampleDB Failed " + exxxx.Message);
                    SampleExtractProgress("error " + exxxx.Message);

                }
            };
            // The hold is set before the download starts, so a restart requested meanwhile, for
            // example by a file lock, is deferred instead of cutting the download short.
            _HoldOfRestartWaitForSample = DateTime.Now;
            wc.DownloadFileAsync(new Uri(thevalue), filename);
            return "Download of sample started - it will be applied thereafter";

        }

        /// <summary>
        /// Overwrites the progress file with the current tick count and status; a null status is
        /// saved as an empty string.
        /// </summary>
        private static void SampleExtractProgress(string status)
        {
            var apppath = Eco.MVC.MapPathService.MapPath("~/App_Data");
            var doc = new XDocument(new XElement("root",
                new XAttribute("time", DateTime.Now.Ticks.ToString()),
                new XAttribute("statusOfSampleFileDownloadAttempt", status ?? "")));
            doc.Save(apppath + SampleRequestProgress);
        }

        /// <summary>
        /// Injects the bundled start database for the current kind, .vdb6 or .sdf, keeping the 'a'
        /// password hash as InjectAdminDB does. File.ReadAllBytes throws when the start file is
        /// missing.
        /// </summary>
        internal static string RevertBackToDefaultModel()
        {
            var path1 = Common.GetFilePathToAppData()+Path.DirectorySeparatorChar+"DatabaseCompact_TkStartDb.sdf";
            if (Common.GetEmbeddedDBIsVistaDBNotCompact())
                path1 = Common.GetFilePathToAppData() + Path.DirectorySeparatorChar + "DatabaseVistaDB_TkStartDb.vdb6";
            var bytes = File.ReadAllBytes(path1);
            return InjectAdminDB(bytes);
        }

        /// <summary>
        /// Draws recent timings for timingName as a 900 x 40 JPEG and returns it in a MemoryStream
        /// positioned at 0 that the caller must dispose. Finished work points are drawn in five
        /// bands covering the last 10 hours, 2 hours, 20 minutes, 5 minutes and 1 minute. Ongoing
        /// points are overlaid on the 1-minute band.
        /// </summary>
        internal static MemoryStream CreateAndWriteImageToStream(string timingName)
        {
            WorkPoint[] mylist;
            WorkPoint[] mylistongoing;
            // The indexer throws when timingName has no entry. Only the two array references are
            // taken under the lock; drawing happens after it is released.
            lock (LogUsage.Timings)
            {
                mylist = LogUsage.Timings[timingName].List;
                mylistongoing = LogUsage.Timings[timingName].ListOngoing;
            }
            int w = 900;
            int h = 40;
            {
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.WhiteSmoke);
                        // Each band gets its own window start from DateTime.Now, but all bands
                        // share this end time.
                        DateTime now = DateTime.Now;
                        DoOneIntervall(mylist, w, g, new Pen(Color.Blue) { Width = 3 }, 0, DateTime.Now.AddHours(-10), now, false);
                        DoOneIntervall(mylist, w, g, new Pen(Color.Green) { Width = 3 }, 6, DateTime.Now.AddHours(-2), now, false);
                        DoOneIntervall(mylist, w, g, new Pen(Color.DarkOrange) { Width = 3 }, 12, DateTime.Now.AddMinutes(-20), now, false);
                        DoOneIntervall(mylist, w, g, new Pen(Color.Orchid) { Width = 3 }, 18, DateTime.Now.AddMinutes(-5), now, false);
                        DoOneIntervall(mylist, w, g, new Pen(Color.Red) { Width = 3 }, 24, DateTime.Now.AddMinutes(-1), now, false);
                        // Uses the same y offset as the red band, so ongoing work overlays the
                        // last minute's finished work.
                        DoOneIntervall(mylistongoing, w, g, new Pen(Color.Crimson) { Width = 3 }, 24, DateTime.Now.AddMinutes(-1), now, true);

                        MemoryStream ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Jpeg);
                        ms.Position = 0;
                        return ms;
                    }
                }
            }
        }

        /// <summary>
        /// Draws each work point as a horizontal line. The x position is the point's start time
        /// scaled into the window and the length its duration, at least one pixel. Lines cycle
        /// through rows yoffset+1 to yoffset+6 so neighbours do not overlap. For example, with
        /// w=900 and a 10-hour window (36,000,000 ms), a point starting 5 hours ago has x = 450. A
        /// duration of 1 minute gives round(900*60000/36000000) = round(1.5) = 2 pixels.
        /// </summary>
        private static void DoOneIntervall(WorkPoint[] list, int w, Graphics g, Pen pen, int yoffset, DateTime first, DateTime last, bool isOnGoing)
        {

            int j = yoffset;
            double totms = (last - first).TotalMilliseconds;
            foreach (WorkPoint p in list)
            {
                // When the window is empty or inverted, nothing is drawn and the division by totms
                // is never reached.
                if (last > first)
                {
                    j++;
                    TimeSpan durbefore = p.Start - first; int x = (int)Math.Round(w * durbefore.TotalMilliseconds / totms);
                    int dpix = 1;
                    if (p.Duration > TimeSpan.Zero)
                    {
                        dpix = (int)Math.Round(w * p.Duration.TotalMilliseconds / totms); dpix = Math.Max(dpix, 1);
                    }
                    g.DrawLine(pen, x, j, x + dpix, j);
                    // After drawing on row yoffset+6, j resets to yoffset, so the next point is
                    // drawn on yoffset+1 again.
                    if (j > 5 + yoffset)
                        j = yoffset;
                }
            }
        }

        /// <summary>
        /// Replaces every server-side view model of the slot with one per job in jobs and saves
        /// once at the end. The result lists each added name. An empty jobs array therefore removes
        /// all of them. Blocking defaults to true and CachedAndAutoUpdated to false when the job
        /// leaves them unset.
        /// </summary>
        public static string UpdateServerSideJobsInternal(DatabaseIdentity dbid, ServerSideJobDefinition[] jobs)
        {
            var ecoSpaceAdmin = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ecoSpaceAdmin.Active = true;
                var app = ACApplication.EnsureApp(ecoSpaceAdmin, dbid);
                if (app == null)
                    return "Appslot not instansiated";
                string res = "";
                var viewmodels = app.ServerSideViewModel;
                // ToArray copies the list first, because deleting objects removes them from the
                // association being iterated.
                foreach (var item in viewmodels.ToArray())
                {
                    item.AsIObject().Delete();
                }

                foreach (var job in jobs)
                {
                    var viewmodel = new ServerSideViewModel(ecoSpaceAdmin);
                    viewmodel.Interval = job.Interval;
                    viewmodel.MaxAnswers = job.MaxItemsPerBatch;
                    viewmodel.Name = job.ViewModelName;
                    viewmodel.OclText = job.SelectOcl;
                    viewmodel.PreEAL = job.PreEAL;
                    viewmodel.Variables = job.Variables;
                    if (job.Blocking.HasValue)
                        viewmodel.Blocking = job.Blocking.Value;
                    else
                        viewmodel.Blocking = true;
                    if (job.CachedAndAutoUpdated.HasValue)
                        viewmodel.CachedAndAutoUpdated = job.CachedAndAutoUpdated.Value;
                    else
                        viewmodel.CachedAndAutoUpdated = false;
                    app.ServerSideViewModel.Add(viewmodel);
                    res = res + "Added serverSideViewModel " + viewmodel.Name + "\r\n";
                }

                ecoSpaceAdmin.UpdateDatabase();
                return res;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(ecoSpaceAdmin);
            }
        }

        /// <summary>
        /// Creating the database must come before evolving it, because EvolveAdminDB expects the
        /// embedded file to exist.
        /// </summary>
        internal static void SanityCheckAtAppStart()
        {
            CreateAdminDB_OnlyIfNoneExists();
            EvolveAdminDB();
        }

    }

}
