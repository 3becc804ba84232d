/*
 * Holds one settings object per database slot in a static registry, and creates each one the first
 * time it is asked for. The key is the enum value, so aliases such as AppDB and A0 get the same
 * instance. When the connection type is Undefined, the slot uses the embedded database, and a
 * marker file decides whether that is VistaDB or Compact. ServerMode and ConnectionType give the
 * modes and connection kinds a slot can have.
 */
using System;
using System.Collections.Generic;
using AppCompleteGeneric;
using MDriven.MDrivenServer;

namespace EcoSpaceGenericx
{
    /// <summary>
    /// NONE is 0 and the default, and the rest count up from 1, so SingleServer is 1 and Versioning
    /// is 3.
    /// </summary>
    public enum ServerMode
    {
        NONE = 0,
        SingleServer,
        Standalone,
        Versioning,
        Master,
        HistorySlave,
        MasterWhenSlave,
        Release,
        SlaveOnly,
        SlaveOut,
        SlaveOutAndBatch,
        MainOut,
    }

    /// <summary>
    /// The run-time settings of one database slot, copied from the admin model's ACApplication, and the
    /// master/slave merge figures. One shared instance per slot.
    /// </summary>
    public class AppSlotSettings
    {
        private static readonly Dictionary<DatabaseIdentity, AppSlotSettings> _settings = new Dictionary<DatabaseIdentity, AppSlotSettings>();

        /// <summary>
        /// The lock means concurrent first calls for one slot get the same instance, not two.
        /// </summary>
        public static AppSlotSettings GetAppSlotSettings(DatabaseIdentity dbid)
        {
            lock (_settings)
            {
                if (!_settings.TryGetValue(dbid, out var res))
                {
                    res = new AppSlotSettings(dbid);
                    _settings[dbid] = res;
                }
                return res;
            }
        }

        /// <summary>
        /// The private constructor makes the registry the only way to get an instance.
        /// </summary>
        private AppSlotSettings(DatabaseIdentity dbid) { DBId = dbid; }

        /// <summary>The values as they are now, for comparing with the shared settings later.</summary>
        public AppSlotSettings Copy() => (AppSlotSettings)MemberwiseClone();

        public DatabaseIdentity DBId { get; }
        public bool IsInitiated { get; set; }
        public string Connstr { get; set; }
        public ConnectionType Conntype { get; set; }
        public ServerMode ServerMode { get; set; }
        public bool VersioningCompatible { get; set; }
        public int VersioningKeepHistoryWeeks { get; set; }
        public bool CacheInvalidationEnabled { get; set; }
        public int? MasterQueueLengthInDays { get; set; }
        public string MasterWhenSlavePWD { get; set; }
        public string MasterWhenSlaveURL { get; set; }
        public string MasterWhenSlaveUser { get; set; }
        public string MasterWhenSlaveAppSlot { get; set; }
        public string ModelIdBeforeHistoryTransformation { get; set; }
        public string AssetsTKPath { get; set; }
        /// <summary>
        /// Get-only, and Copy is a shallow MemberwiseClone, so a copy shares this same list with
        /// the registered instance.
        /// </summary>
        public List<string> PingServers { get; } = new List<string>();
        public DateTime? LatestTimeSeenInSlave { get; set; }
        public DateTime? SlaveMergedToTime { get; set; }
        public DateTime? LatestTimeMergeInSlave { get; set; }
        public int? LatestCountUnmergedInSlave { get; set; }

        /// <summary>
        /// Only Undefined means the embedded database. With any other connection type, both this
        /// and IsSqlCE are false.
        /// </summary>
        public bool IsVistaDBNotCompact => Conntype == ConnectionType.Undefined && AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact();
        public bool IsSqlCE => Conntype == ConnectionType.Undefined && !AppCompleteGenericCommon.Common.GetEmbeddedDBIsVistaDBNotCompact();
        /// <summary>
        /// This gives DateTime for every connection type.
        /// </summary>
        public System.Data.DbType CESafeDateTimeDBType => System.Data.DbType.DateTime;
    }
}

namespace AppCompleteGeneric
{
    /// <summary>
    /// Undefined is 0, so a new AppSlotSettings starts on the embedded database until Conntype is
    /// set.
    /// </summary>
    public enum ConnectionType { Undefined = 0, SqlServer, SqlCE, Azure, MySQL, PostgreSQL }
}
