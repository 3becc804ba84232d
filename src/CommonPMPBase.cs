/*
 * Builds the configured ADO persistence mapper for an app slot and handles upkeep of the embedded
 * VistaDB file that the slots share. GetConfiguredSQLPMapper reads the slot settings and picks SQL
 * Server, MySQL or PostgreSQL when a connection type is set. Otherwise it falls back to the
 * embedded database, either VistaDB or SQL CE. Every path calls
 * PopulatePMapperWithOrMapperBuilder, which sets the OR-mapping naming and connection limits.
 * Static flags and a timestamp are shared across all slots for the life of the process: a one-time
 * exclusive-lock probe, a one-time repair and pack, and a periodic pack gated by elapsed minutes.
 * The sync handler forwards commit-block events to virtual hooks.
 */
using AppCompleteGeneric;
using AppCompleteGenericCommon;
using System;
using System.ComponentModel.Design;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;

namespace AppCompleteGeneric
{ 
    public class CommonPMPBase : Eco.Persistence.PersistenceMapperProvider
    {
        /// <summary>
        /// Set after the first VistaDB mapper creation tries repair and pack, whether or not they
        /// succeed. Later creations then skip that work.
        /// </summary>
        private static bool _haveTriedRepairOnVistaThisRunAlready = false;
        /// <summary>
        /// Set once an exclusive open of the VistaDB file has succeeded. From then on the lock
        /// probe returns at once, because any later lock is taken to be this process's own.
        /// </summary>
        private static bool _weHaveBeenHereOnceAndSucceededSoAnyFileLockIsLikelyOurs = false;


        /// <summary>
        /// Minutes that must pass between periodic packs. PopulatePMapperWithOrMapperBuilder also
        /// uses this value, 20, as the open and pooled connection cap.
        /// </summary>
        private const int VistaDBIntervallBetweenPackingToNotSlowDown = 20;
        /// <summary>
        /// Starts at type initialization, so the first periodic pack is due more than 20 minutes
        /// after this class is first touched. A failed pack pushes it 10 minutes into the future.
        /// </summary>
        private static DateTime _VistaDBRepackTimestamp = DateTime.Now;

        public static Eco.Persistence.PersistenceMapperAdo2 GetConfiguredSQLPMapper(MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            // The Admin slot is exempt from the initiation check. Any other slot must have its
            // settings initiated first; otherwise the major-event time is stamped and the call
            // throws.
            if (dbid != MDriven.MDrivenServer.DatabaseIdentity.Admin && EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).IsInitiated == false)
            {
                AppCompleteGenericCommon.Common.MajorEventOccuredTime = DateTime.Now;
                throw new Exception("Access to GetConfiguredSQLPMapper before init of AlternateConnectionString " + dbid.ToString());
            }

            EcoSpaceGenericx.AppSlotSettings aAppSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid);

            // Undefined covers Admin, unknown identities, and A0–A2 slots with no connection type
            // set. It sends control past the server branches to the embedded-database fallback.
            ConnectionType connType = GetConnectionType(dbid);

            if (connType != ConnectionType.Undefined)
            {
                // SqlCE and Azure also take the SQL Server mapper and SqlClient connection here.
                // They differ only in the mapping naming that PopulatePMapperWithOrMapperBuilder
                // applies for each type.
                if (connType == ConnectionType.SqlServer || connType == ConnectionType.SqlCE || connType==ConnectionType.Azure)
                {
                    var ps = new Eco.Persistence.PersistenceMapperSqlServer();
                    ps.Connection = new Microsoft.Data.SqlClient.SqlConnection();
                    Eco.Persistence.Configuration.DatabaseEngineInitializer.InitializeDbEngineSettings(Eco.Persistence.Configuration.DataBaseEngine.SqlServer, ps.SqlDatabaseConfig);
                    ps.Connection.ConnectionString = GetAlternateConnectionString(dbid);
                    // A timeout of 0 leaves ADO.NET commands without a time limit, so long schema
                    // evolutions are not cut off.
                    ps.CommandTimeout = 0;
                    ps.SqlDatabaseConfig.SupportsFilteredIndex = true;
                    ps.SqlDatabaseConfig.TablesTableHasIndex = true;

                    PopulatePMapperWithOrMapperBuilder(ps, connType);
                    // This runs after PopulatePMapperWithOrMapperBuilder. For Azure, that call has
                    // already turned on the timestamp table and clock log regardless of mode; this
                    // check adds them for other types in Versioning or versioning-compatible
                    // slots.
                    if (aAppSlotSettings.ServerMode == ServerMode.Versioning || aAppSlotSettings.VersioningCompatible)
                    {
                        ps.SqlDatabaseConfig.UseTimestampTable = true;
                        ps.SqlDatabaseConfig.UseClockLog = true;
                    }

                    return ps;
                }

                if (connType == ConnectionType.MySQL)
                {
                    var pm = new Eco.Persistence.PersistenceMapperMySql();
                    pm.Connection = new MySql.Data.MySqlClient.MySqlConnection();
                    Eco.Persistence.Configuration.DatabaseEngineInitializer.InitializeDbEngineSettings(Eco.Persistence.Configuration.DataBaseEngine.MySQL, pm.SqlDatabaseConfig);
                    pm.Connection.ConnectionString = GetAlternateConnectionString(dbid);
                    pm.CommandTimeout = 0;
                    pm.SqlDatabaseConfig.SupportsFilteredIndex = false;
                    PopulatePMapperWithOrMapperBuilder(pm, connType);
                    // On MySQL, the timestamp table and clock log are enabled only when the server
                    // mode is Versioning.
                    if (aAppSlotSettings.ServerMode == ServerMode.Versioning)
                    {
                        pm.SqlDatabaseConfig.UseTimestampTable = true;
                        pm.SqlDatabaseConfig.UseClockLog = true;
                    }

                    return pm;
                }

                if (connType == ConnectionType.PostgreSQL)
                {
                    var pm = new MDriven.Persistence.PersistenceMapperPostgreSQL();
                    pm.Connection = new Npgsql.NpgsqlConnection();
                    Eco.Persistence.Configuration.DatabaseEngineInitializer.InitializeDbEngineSettings(Eco.Persistence.Configuration.DataBaseEngine.PostgreSQL, pm.SqlDatabaseConfig);
                    pm.Connection.ConnectionString = GetAlternateConnectionString(dbid);
                    pm.CommandTimeout = 0;
                    pm.SqlDatabaseConfig.SupportsFilteredIndex = false;
                    PopulatePMapperWithOrMapperBuilder(pm, connType);
                    if (aAppSlotSettings.ServerMode == ServerMode.Versioning)
                    {
                        pm.SqlDatabaseConfig.UseTimestampTable = true;
                        pm.SqlDatabaseConfig.UseClockLog = true;
                    }

                    return pm;
                }


                // A connection type that is set but is none of SqlServer, SqlCE, Azure, MySQL or
                // PostgreSQL ends here.
                throw new Exception("No impl of connectiontype");
            }



            //No database settings a VistaDB
            if (aAppSlotSettings.IsVistaDBNotCompact)
            {
                // Locking on the slot settings object serialises creation of the slot's VistaDB
                // mapper.
                lock (aAppSlotSettings)
                {
                    // Runs before the connection is built. If another process holds the VistaDB
                    // file, the server is restarted instead of letting requests queue on the lock.
                    CheckIfVistaDBIsLockedIfSoDieFast();

                    Eco.Persistence.PersistenceMapperVistaDB pm = new Eco.Persistence.PersistenceMapperVistaDB();
                    VistaDB.Provider.VistaDBConnection cn = new VistaDB.Provider.VistaDBConnection();
                    pm.Connection = cn;
                    Eco.Persistence.Configuration.DatabaseEngineInitializer.InitializeDbEngineSettings(Eco.Persistence.Configuration.DataBaseEngine.VistaDB, pm.SqlDatabaseConfig);
                    // All slots point at the same embedded database. The identity-plus-underscore
                    // prefix keeps each slot's tables apart inside it.
                    pm.SqlDatabaseConfig.MultiTenantPrefix = AppCompleteGenericCommon.Common.GetDBIdentityString(dbid) + "_";
                    pm.SqlDatabaseConfig.SupportsFilteredIndex = false;
                    pm.Connection.ConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                    // Repair runs only on Windows and pack runs everywhere; failures are
                    // swallowed, and the flag is set either way so this happens once per process.
                    // All slots share the file, so this takes the admin slot's lock, as the periodic pack does.
                    lock (EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.Admin))
                    if (_haveTriedRepairOnVistaThisRunAlready==false) //do not run for every request
                    {
                        if (Environment.OSVersion.Platform==PlatformID.Win32NT)
                        {
                            try
                            {
                                cn.RepairDatabase();
                            }
                            catch { }
                        }
                        try
                        {
                            cn.PackDatabase();
                        }
                        catch { }
                        _haveTriedRepairOnVistaThisRunAlready = true;
                    }
                    pm.CommandTimeout = 0;
                    if (aAppSlotSettings.ServerMode == ServerMode.Versioning || aAppSlotSettings.VersioningCompatible)
                    {
                        pm.SqlDatabaseConfig.UseTimestampTable = true;
                        pm.SqlDatabaseConfig.UseClockLog = true;
                    }
                    // Mapping naming follows the slot settings' Conntype. For A0–A2 this is
                    // Undefined here, so PopulatePMapperWithOrMapperBuilder takes its final
                    // branch. For Admin, GetConnectionType ignores the settings, so whatever the
                    // admin settings hold decides.
                    PopulatePMapperWithOrMapperBuilder(pm, aAppSlotSettings.Conntype);

                    return pm;
                }

            }
            else
            {
                // SQL CE fallback: it uses the SQL Server mapper over a SqlCeConnection with SqlCe
                // engine settings, the shared embedded connection string and the same per-slot
                // table prefix.
                var pm = new Eco.Persistence.PersistenceMapperSqlServer();
                var cn = new System.Data.SqlServerCe.SqlCeConnection();
                pm.Connection = cn;
                Eco.Persistence.Configuration.DatabaseEngineInitializer.InitializeDbEngineSettings(Eco.Persistence.Configuration.DataBaseEngine.SqlCe, pm.SqlDatabaseConfig);
                pm.SqlDatabaseConfig.MultiTenantPrefix = AppCompleteGenericCommon.Common.GetDBIdentityString(dbid) + "_";
                pm.SqlDatabaseConfig.SupportsFilteredIndex = false;
                pm.Connection.ConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                pm.CommandTimeout = 0;
                pm.SqlDatabaseConfig.PersistenceMappers.FindByName("System.Double").MapperTypeName = "Eco.Persistence.Default.DoubleAsNumeric";

                if (aAppSlotSettings.ServerMode == ServerMode.Versioning || aAppSlotSettings.VersioningCompatible)
                {
                    pm.SqlDatabaseConfig.UseTimestampTable = true;
                    pm.SqlDatabaseConfig.UseClockLog = true;
                }
                PopulatePMapperWithOrMapperBuilder(pm, aAppSlotSettings.Conntype);

                return pm;
            }


        }

        /// <summary>
        /// Packs the shared VistaDB file under the Admin slot settings lock, which is the same lock
        /// the one-time repair in GetConfiguredSQLPMapper takes. Success resets the timestamp to
        /// now. On failure it moves the timestamp 10 minutes ahead, so the Check method next
        /// returns true about 30 minutes later (10 + 20). A missing file leaves the timestamp
        /// unchanged.
        /// </summary>
        internal static void HiAgePossiblyPackVistaDBDo()
        {
            EcoSpaceGenericx.AppSlotSettings aAppSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.Admin);
            lock (aAppSlotSettings)
            {
                var fn = AppCompleteGenericCommon.Common.GetFilePathToAppData() + System.IO.Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6";
                if (System.IO.File.Exists(fn))
                {
                    using VistaDB.Provider.VistaDBConnection cn = new VistaDB.Provider.VistaDBConnection();
                    cn.ConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                    try
                    {
                        AppCompleteGenericCommon.Common.CentralLogging("VistaDB PackingFile Start");
                        cn.PackDatabase();
                        AppCompleteGenericCommon.Common.CentralLogging("VistaDB PackingFile Done!****");
                        _VistaDBRepackTimestamp = DateTime.Now;
                    }
                    catch (Exception ae)
                    {
                        _VistaDBRepackTimestamp = DateTime.Now.AddMinutes(10);
                        AppCompleteGenericCommon.Common.CentralLogging("VistaDB PackingFile Failed " + ae.Message);
                    }
                }
            }

        }
        /// <summary>
        /// Returns true only when the embedded database is VistaDB and more than 20 minutes have
        /// passed since the timestamp. For example, a pack at 12:00 makes this true from just after
        /// 12:20.
        /// </summary>
        internal static bool HiAgePossiblyPackVistaDBCheck()
        {
            if (AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact())
            {
                if ((DateTime.Now - _VistaDBRepackTimestamp).TotalMinutes > VistaDBIntervallBetweenPackingToNotSlowDown)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Probes the VistaDB file once per process. A missing file is skipped without setting the
        /// flag, so the probe runs again on the next call.
        /// </summary>
        private static void CheckIfVistaDBIsLockedIfSoDieFast()
        {
            if (_weHaveBeenHereOnceAndSucceededSoAnyFileLockIsLikelyOurs)
                return;

            var fname = AppCompleteGenericCommon.Common.GetFilePathToAppData() + System.IO.Path.DirectorySeparatorChar + "DatabaseVistaDB.vdb6";
            if (File.Exists(fname))
            {
                try
                {
                    // FileShare.None makes the open fail if any other handle has the file. The
                    // stream is closed at once, so the probe itself holds no lock afterwards.
                    using (var stream = new FileStream(fname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        _weHaveBeenHereOnceAndSucceededSoAnyFileLockIsLikelyOurs = true;
                    }
                }
                catch
                {
                    AppCompleteGeneric.admin.CommonServer.RestartMDrivenServer("VistaDB file already locked - killing this to avoid traffic jam");
                }
            }
        }

        /// <summary>
        /// One DefaultORMappingBuilder serves as both the runtime and the new mapping provider, so
        /// the two cannot disagree. Open and pooled connections are both capped at 20.
        /// </summary>
        private static void PopulatePMapperWithOrMapperBuilder(Eco.Persistence.PersistenceMapperAdo2 pmapp, ConnectionType cttype)
        {
            var mb = new Eco.Persistence.ORMapping.DefaultORMappingBuilder();
            pmapp.RunTimeMappingProvider = mb;
            pmapp.NewMappingProvider = mb;
            pmapp.MaxOpenConnections = VistaDBIntervallBetweenPackingToNotSlowDown;
            pmapp.MaxPoolConnections = VistaDBIntervallBetweenPackingToNotSlowDown;

            if (cttype == ConnectionType.SqlCE) //This wrecks havoc if used with SQL server and vice versa
            {
                // The as-cast cannot give null here because the builder was assigned just above.
                var mapper = pmapp.RunTimeMappingProvider as Eco.Persistence.ORMapping.DefaultORMappingBuilder;
                mapper.ChildMapRootClass = false;
                // SqlCE keeps ECO_ID for primary keys and the bare role name for single links,
                // without child-mapping the root class.
                mapper.DefaultSingleLinkColumnName = "<Name>";
                mapper.IdColumnName = "ECO_ID"; // Used VistaDB
            }
            else if (cttype == ConnectionType.Azure) //This wrecks havoc if used with SQL server and vice versa
            {
                // Azure uses Guid identity keys and turns on SQL-92 joins plus the timestamp
                // column, timestamp table and clock log. The key column names are left at the
                // builder's values.
                var mapper = pmapp.RunTimeMappingProvider as Eco.Persistence.ORMapping.DefaultORMappingBuilder;
                mapper.ChildMapRootClass = true;
                mapper.IdKeySignature = "System.Guid";
                mapper.IdMapperName = "Guid";
                pmapp.SqlDatabaseConfig.UseClockLog = true;
                pmapp.SqlDatabaseConfig.UseSQL92Joins = true;
                pmapp.SqlDatabaseConfig.UseTimestampColumn = true;
                pmapp.SqlDatabaseConfig.UseTimestampTable = true;
            }
            else
            {
                // Every other type, Undefined included, gets per-table ID columns such as a
                // Customer table keyed by CustomerID and single links named role plus ID.
                var mapper = pmapp.RunTimeMappingProvider as Eco.Persistence.ORMapping.DefaultORMappingBuilder;
                mapper.ChildMapRootClass = true;
                mapper.DefaultSingleLinkColumnName = "<Name>ID";
                mapper.IdColumnName = "<TableName>ID"; // Used Sql server
            }
        }


        /// <summary>
        /// A0–A2 return the slot's own connection string. Admin and any other identity get the
        /// embedded database connection string.
        /// </summary>
        private static string GetAlternateConnectionString(MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            switch (dbid)
            {
                case MDriven.MDrivenServer.DatabaseIdentity.A0:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Connstr;
                case MDriven.MDrivenServer.DatabaseIdentity.A1:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Connstr;
                case MDriven.MDrivenServer.DatabaseIdentity.A2:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Connstr;
                case MDriven.MDrivenServer.DatabaseIdentity.Admin:
                    return AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                default:
                    return AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
            }
        }
        /// <summary>
        /// Only A0–A2 read a type from their settings. Admin and anything else are Undefined, which
        /// routes them to the embedded database.
        /// </summary>
        private static ConnectionType GetConnectionType(MDriven.MDrivenServer.DatabaseIdentity dbid)
        {
            switch (dbid)
            {
                case MDriven.MDrivenServer.DatabaseIdentity.A0:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Conntype;
                case MDriven.MDrivenServer.DatabaseIdentity.A1:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Conntype;
                case MDriven.MDrivenServer.DatabaseIdentity.A2:
                    return EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(dbid).Conntype;
                case MDriven.MDrivenServer.DatabaseIdentity.Admin:
                    return ConnectionType.Undefined;
                default:
                    return ConnectionType.Undefined;
            }
        }



        /// <summary>
        /// Each call makes a new handler that keeps 10000 history entries and subscribes this
        /// instance's forwarding handlers to both commit-block events.
        /// </summary>
        protected Eco.Persistence.AbstractSyncHandler GetConfiguredSyncHandler()
        {
            var sh = new Eco.Persistence.SyncHandler();
            sh.HistoryLength = 10000;
            sh.OnSubmittedCommitBlock += this.Res_OnSubmittedCommitBlock;
            sh.OnLoadPersistedCommitBlocks += Res_OnLoadPersistedCommitBlocks;
            return sh;
        }

        /// <summary>
        /// Instances of AppCompleteGenericPMP drop the event. Other instances pass it to the
        /// overridable hook, which does nothing by default.
        /// </summary>
        void Res_OnLoadPersistedCommitBlocks(object sender, Eco.Persistence.OnLoadPersistedCommitBlocksArgs e)
        {
            if (this is AppCompleteGenericPMP)
                return;

            OnLoadPersistedCommitBlocks(e);
        }
        protected virtual void OnLoadPersistedCommitBlocks(Eco.Persistence.OnLoadPersistedCommitBlocksArgs e)
        {
        }
        /// <summary>
        /// The same filter applies to submitted commit blocks: AppCompleteGenericPMP ignores them,
        /// and other providers forward them to their override.
        /// </summary>
        void Res_OnSubmittedCommitBlock(object sender, Eco.Persistence.OnSubmittedCommitBlockArgs e)
        {
            if (this is AppCompleteGenericPMP)
                return;

            OnSubmittedCommitBlock(e);
        }

        protected virtual void OnSubmittedCommitBlock(Eco.Persistence.OnSubmittedCommitBlockArgs e)
        {
        }
    }
}
