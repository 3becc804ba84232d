/*
 * Keeps the state for one running app slot and does two jobs with it. The first is deciding when a
 * server-side job is due, which callers pair with UpdateWhenRun once the job starts. The second is
 * creating or evolving the slot's database for an ACApplicationVersion. That path builds a
 * prototype EcoSpace from the version's model and creates or evolves the schema with a mapper it
 * always disposes. It then adds the server's own tables and moves the version to DatabaseUpdated
 * or EvolveFailed. The log is always appended and the admin space saved, and
 * LastDBChangeStarted/Finished bracket the whole run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AppCompleteGenericCommon;
using Eco.Persistence;
using Eco.UmlRt.Impl;

namespace AppCompleteGeneric
{
    /// <summary>The watcher's state for one running app slot: its model, jobs and timings.</summary>
    public class OneSystem
    {
        public bool ShutDown { get; set; }
        public string LastCheckCheckSumstring { get; set; }
        public byte[] Modlr { get; set; }
        public List<ServerSideViewModel> ServerSideViewModels { get; set; } = new List<ServerSideViewModel>();
        /// <summary>
        /// Get-only: the list instance never changes, and callers add and remove entries in it.
        /// </summary>
        public List<string> ListOfActualRunningAsyncTicket { get; } = new List<string>();
        public List<string> ListOfActualRunningNormals { get; } = new List<string>();
        public List<string> EnlistedNames { get; } = new List<string>();
        public DateTime LastWatchStarted { get; set; }
        public DateTime LastWatchFinished { get; set; }
        public DateTime LastReCreateStarted { get; set; }
        public DateTime LastReCreateFinished { get; set; }
        public DateTime ServerRestartedTime { get; set; }
        /// <summary>
        /// The private setters mean only this class sets these two times, and DoDBCreateOrEvolve
        /// sets them as its first and last steps, even when it fails.
        /// </summary>
        public DateTime LastDBChangeStarted { get; private set; }
        public DateTime LastDBChangeFinished { get; private set; }

        /// <summary>A job is due when it was asked to run at once, has never run, or its interval (seconds) has passed.</summary>
        public bool IsServerSideViewModelTriggerFullfilled(ServerSideViewModel ssvm)
        {
            // A job whose name matches what PeekRunAsapInfo returns runs regardless of its
            // interval, and a job with no LastExecution is always due.
            if (ServerSideViewModel.PeekRunAsapInfo() == ssvm.Name || ssvm.LastExecution == null) return true;
            // A null Interval counts as 0 seconds, so such a job is due on every check. Example:
            // LastExecution 10:00:00 and Interval 60 give false at 10:00:59 and true from 10:01:00
            // on.
            return DateTime.Now - ssvm.LastExecution.Value >= TimeSpan.FromSeconds(ssvm.Interval ?? 0);
        }

        /// <summary>Records that the job is started: it leaves the run-at-once list.</summary>
        public void UpdateWhenRun(ServerSideViewModel ssvm)
        {
            // Clearing the run-at-once request here stops the next trigger check from firing the
            // job again through the PeekRunAsapInfo branch.
            ServerSideViewModel.RunAsapDone(ssvm.Name);
            ssvm.LastExecution = DateTime.Now;
        }

        /// <summary>
        /// Creates or evolves the slot's database for the version's model, adds the server's own tables,
        /// and marks the version DatabaseUpdated, or EvolveFailed with the reason in its log.
        /// </summary>
        public void DoDBCreateOrEvolve(ACApplicationVersion version, AppCompleteAdminEcoSpace es)
        {
            LastDBChangeStarted = DateTime.Now;
            var app = version.ACApplication;
            // The slot name goes through the enum and back. "a0" matches case-insensitively to A0
            // and becomes "A0", while an unrecognised name gives Unknown and so an empty slot
            // string.
            var dbid = Common.GetDatabaseIdFromString(app.DatabaseIdentity);
            var slot = Common.GetDBIdentityString(dbid);
            var log = new StringBuilder();
            try
            {
                var err = new StringBuilder();
                var failed = false;
                var model = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(version.ModlrFile, Common.DirectoryForTempAss(), app.ServerMode);
                var prototype = EcoSpaceGenericx.RunningModelEcoSpaceBase.PrototypeRunGetNewRunningModelEcoSpace_Typed(version.ModelId, model, Common.DirectoryForTempAss(), err, ref failed, slot);
                // A failing model build throws into the outer catch, so the version goes to
                // EvolveFailed and nothing touches the database.
                if (failed) throw new Exception("Model has errors: " + err);
                Eco.Handles.EcoSpace.SetTypeSystemServiceFor(prototype.GetType(), prototype.TypeSystemService);
                CommonPMPBaseForAppSlots.QuicklyInitConnectionAndMasterInfo(es, dbid);

                var mapper = CommonPMPBase.GetConfiguredSQLPMapper(dbid);
                // The finally closes and disposes the mapper even when creating or evolving
                // throws, and the exception still reaches the outer catch.
                try
                {
                    // Only the ReCreateDatabase state builds a fresh schema, and every other state
                    // evolves the existing one.
                    if (version.State == ACApplicationVersion.Eco_StateMachineConsts.ReCreateDatabase.Name)
                    {
                        mapper.CreateDatabaseSchema(prototype.TypeSystemService, new DefaultCleanPsConfig(true));
                        log.AppendLine("Database created for " + slot);
                    }
                    else
                    {
                        var evolutor = mapper.GetEvolutor(prototype.TypeSystemService);
                        evolutor.CalculateScript();
                        evolutor.ExecuteScript();
                        log.AppendLine("Database evolved for " + slot);
                        // The statements are listed after ExecuteScript, so the log holds what
                        // actually ran against the slot.
                        foreach (var statement in evolutor.GenerateExecutedStatements()) log.AppendLine(statement);
                    }
                }
                finally
                {
                    mapper.CloseConnections(true);
                    mapper.Dispose();
                }
                // The server tables come after the schema step. Sync and admin tables are always
                // ensured, cache tables only when invalidation is on, and versioning tables for
                // Versioning mode or VersioningCompatible. A throw here lands in the catch after
                // the schema has already changed.
                Common.AppBridge.EnsureMDrivenServerSynk(slot);
                if (app.CacheInvalidationEnabled) Common.AppBridge.EnsureCacheInvalidationTables(slot);
                if (app.ServerMode == ServerMode.Versioning || app.VersioningCompatible) Common.AppBridge.EnsureVersioningTablesInDB(slot);
                Common.AppBridge.EnsureAdminTables(slot, app);
                // ModelId takes the prototype's checksum only on success, so a failed run leaves
                // the previous ModelId.
                version.ModelId = prototype.TypeSystem.CheckSum.ToString();
                version.DatabaseUpdated();
            }
            catch (Exception e)
            {
                Common.CentralLogging("DoDBCreateOrEvolve " + slot, e);
                log.AppendLine("Failed: " + e.Message);
                // EvolveFailed fires only when the state machine allows it, and otherwise the
                // state stays put while the log still records the failure.
                if (version.EvolveFailed_CanTrigger()) version.EvolveFailed();
            }
            // The log accumulates across runs with a CRLF between entries, and a null earlier
            // value concatenates as empty.
            version.ServerDBCreateAndEvolveLog = version.ServerDBCreateAndEvolveLog + "\r\n" + log;
            // The admin space is saved on both outcomes, which persists the new state, the ModelId
            // and the log together.
            es.UpdateDatabase();
            LastDBChangeFinished = DateTime.Now;
        }
    }
}
