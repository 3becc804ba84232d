/*
 * Holds the admin model's persistent classes: server-wide settings, one application per slot with
 * its uploaded model versions, server-side jobs, user accounts with roles, KPI values and log
 * rows. Each class derives from CommonSuperclass, an EcoObject that gets its own Guid. States are
 * plain strings taken from the Name of StateConst values held in nested Eco_StateMachineConsts
 * classes. GlobalSettings passes its admin functions to the shared app bridge, reading
 * DebugArgument1 and DebugArgument2 and writing DebugResult. ACApplication finds or creates the
 * application of a DatabaseIdentity under a lock, and ServerSideViewModel keeps a process-wide
 * queue of job names to run at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Eco.ObjectImplementation;
using Eco.ObjectRepresentation;
using Eco.Services;
using AppCompleteGenericCommon;
using EcoSpaceGenericx;
using MDriven.MDrivenServer;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A named state whose Name is the string stored in the State properties of ACApplication and
    /// ACApplicationVersion; every state test compares those strings, not StateConst instances.
    /// </summary>
    public class StateConst : IState
    {
        public StateConst(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>The superclass of every admin model class.</summary>
    public abstract class CommonSuperclass : EcoObject
    {
        protected CommonSuperclass(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        /// <summary>
        /// Each new instance gets a fresh Guid when constructed; GetCurrentCheckSumstring feeds the
        /// current version's Guid into its checksum.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();
    }

    /// <summary>
    /// Server-wide settings; the admin space's OnActivated creates and saves one when its database
    /// holds none.
    /// </summary>
    public class GlobalSettings : CommonSuperclass
    {
        public GlobalSettings(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public bool? TurnOffRegistration { get; set; }
        public bool? AdminRequireIdentification { get; set; }
        public bool? ServicesRequireIdentification { get; set; }
        public int? ColorOfHeader { get; set; }
        public string NameOfServer { get; set; }
        public DateTime? HideServerFromLoadBalancerUntil { get; set; }
        public bool CheckLoadBalancerBeforeRunningJobs { get; set; }
        public string LoadBalancedMDrivenServerUrl { get; set; }
        public string SlackWebHookUrlEvolve { get; set; }
        public int KeepLogForDays { get; set; } = 30;
        public int SSJobParallellismAsyncTickets { get; set; } = 4;
        public int SSJobParallellismNormal { get; set; } = 4;
        public bool TwoFactorForModelUpload { get; set; }
        public string TwoFactorCode { get; set; }
        public DateTime? TwoFactorCodeTime { get; set; }

        /// <summary>With two-factor upload on, a code lives ten minutes before a new one is made.</summary>
        public void TwoFactorCodeUpdate()
        {
            // A new code is made when two-factor upload is on and the code is empty, has no time,
            // or is older than ten minutes. For example, a code made at 12:00 is replaced on the
            // first call after 12:10. With the setting off, the stored code is left as it is.
            if (TwoFactorForModelUpload && (string.IsNullOrEmpty(TwoFactorCode) || TwoFactorCodeTime == null || DateTime.Now - TwoFactorCodeTime.Value > TimeSpan.FromMinutes(10)))
                TwoFactorCodeForceNewCode();
        }

        /// <summary>
        /// The check never looks at the code's age, so a code stays valid until TwoFactorCodeUpdate
        /// replaces it. While no code exists, every input fails, including null or empty.
        /// </summary>
        public bool TwoFactorCodeCheck(string code) => !string.IsNullOrEmpty(TwoFactorCode) && code == TwoFactorCode;

        /// <summary>What an uploader without the right code is told; the code itself is shown to admins only.</summary>
        public string TwoFactorCodeGet() => "- ask the server's administrator for the current upload code";

        /// <summary>Input for the admin functions below: a slot, a time, an id, a script.</summary>
        public string DebugArgument1 { get; set; }
        /// <summary>Second input for the admin functions below: an id or a viewmodel name.</summary>
        public string DebugArgument2 { get; set; }
        /// <summary>What the last admin function returned.</summary>
        public string DebugResult { get; set; }

        /// <summary>
        /// Each admin function below hands its work to the app bridge held in Common and mostly
        /// shows the bridge's text in DebugResult.
        /// </summary>
        private static IAppBridge Bridge => AppCompleteGenericCommon.Common.AppBridge;
        /// <summary>
        /// The slot functions use DebugArgument1, or A0 when it is null or empty.
        /// </summary>
        private string SlotArgument => string.IsNullOrEmpty(DebugArgument1) ? "A0" : DebugArgument1;

        public void EvolveAdminDB() => DebugResult = Bridge.EvolveAdminDB();
        public void RepairEvolveAdminDB() => DebugResult = Bridge.RepairEvolveAdminDB();
        public void ReadEvolveScript() => DebugResult = Bridge.ReadEvolveScript();
        /// <summary>
        /// DebugArgument1 is written as the script; DebugResult gets fixed text, not a reply from
        /// the bridge.
        /// </summary>
        public void WriteEvolveScript()
        {
            Bridge.WriteEvolveScript(DebugArgument1);
            DebugResult = "Evolve script written";
        }
        public void ValidateDB() => DebugResult = Bridge.ValidateDB(SlotArgument);
        public void ColumnFieldConsistencyCheck() => DebugResult = Bridge.ColumnFieldConsistencyCheck(SlotArgument);
        /// <summary>
        /// Truncates, then reads the bridge's status text at once; TruncHistoryStatus reads the
        /// same status again later.
        /// </summary>
        public void TruncHistory()
        {
            Bridge.TruncHistory();
            DebugResult = Bridge.TruncHistoryStatus();
        }
        public void TruncHistoryStatus() => DebugResult = Bridge.TruncHistoryStatus();
        /// <summary>
        /// Sets no DebugResult, so the previous result stays shown.
        /// </summary>
        public void RestartMDrivenServer() => Bridge.RestartMDrivenServer();
        public void InvalidatedCacheModules() => DebugResult = Bridge.GetInvalidatedCacheModules(true);
        public void UpdatedCacheModules() => DebugResult = Bridge.GetUpdatedCacheModules(true);
        public void RecentlyUpdated() => DebugResult = Bridge.GetRecentlyUpdated();
        /// <summary>
        /// DebugArgument1 must hold an integer; int.Parse throws on null, empty or non-numeric text
        /// before the bridge is called.
        /// </summary>
        public void ManifestRowsForCacheModule() => DebugResult = Bridge.GetManifestRowsForCacheModule(int.Parse(DebugArgument1));
        public void DeleteCacheModule()
        {
            // DebugArgument2 is passed first and DebugArgument1, parsed as an integer, second; a
            // non-numeric DebugArgument1 throws before anything is deleted.
            Bridge.DeleteCacheModule(DebugArgument2, int.Parse(DebugArgument1));
            DebugResult = "Cache module deleted";
        }

        /// <summary>Looks for deletes in the sync blocks from the time in DebugArgument1; the next start time goes back there.</summary>
        public void FindSyncBlockWithDelete()
        {
            // A null DebugArgument2 is passed as an empty string.
            DebugResult = Bridge.FindSyncBlockWithDelete(DebugArgument1, out var lasttime, DebugArgument2 ?? "");
            // The bridge's last time is written in invariant yyyy-MM-dd HH:mm:ss.fff form, which
            // can be read back as input on the next call; DateTime.MinValue means no time and
            // leaves DebugArgument1 unchanged.
            if (lasttime != DateTime.MinValue) DebugArgument1 = lasttime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The slot comes from DebugArgument1 (A0 when empty) and the id from DebugArgument2, which
        /// must parse as an integer.
        /// </summary>
        public void SyncBlock() => DebugResult = Bridge.GetSpecificSyncBlockForDebug(SlotArgument, int.Parse(DebugArgument2));
        public void ModelFromMaster()
        {
            Bridge.GetModelFromMaster(SlotArgument);
            DebugResult = "Model fetched from master";
        }
        public void UseWindowsAuthentication()
        {
            Bridge.UseWindowsAuthentication();
            DebugResult = "Windows authentication";
        }
        public void UseFormsAuthentication()
        {
            Bridge.UseFormsAuthentication();
            DebugResult = "Forms authentication";
        }

        public void TwoFactorCodeForceNewCode()
        {
            // Draws a uniform number from 0 to 999999 and pads it to six digits, so 4217 becomes
            // 004217.
            TwoFactorCode = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            // This time starts the ten-minute life that TwoFactorCodeUpdate checks; the new code
            // is saved only when the service provider is a DefaultEcoSpace.
            TwoFactorCodeTime = DateTime.Now;
            (ServiceProvider() as Eco.Handles.DefaultEcoSpace)?.UpdateDatabase();
        }
    }

    /// <summary>
    /// A URL owned by an ACApplication through that application's MDrivenServerToPingForKeepAlive
    /// link list.
    /// </summary>
    public class MDrivenServerToPingForKeepAlive : CommonSuperclass
    {
        public MDrivenServerToPingForKeepAlive(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public string Url { get; set; }
        public ACApplication ACApplication { get; set; }
    }

    /// <summary>
    /// The application of one slot, keyed by its DatabaseIdentity string. It owns its uploaded
    /// versions, server-side jobs and keep-alive URLs, and CurrentVersion points at the version
    /// whose model file identifies the running model.
    /// </summary>
    public class ACApplication : CommonSuperclass
    {
        public static class Eco_StateMachineConsts
        {
            public static readonly StateConst Started = new StateConst("Started");
            public static readonly StateConst Paused = new StateConst("Paused");
        }

        public ACApplication(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }

        public string DatabaseIdentity { get; set; }
        /// <summary>
        /// New applications start in Started; PauseApp moves them to Paused.
        /// </summary>
        public string State { get; set; } = Eco_StateMachineConsts.Started.Name;
        public string AlternateConnectionString { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public ServerMode ServerMode { get; set; } = ServerMode.SingleServer;
        public int? MasterQueueLengthInDays { get; set; }
        public string MasterWhenSlavePWD { get; set; }
        public string MasterWhenSlaveURL { get; set; }
        public string MasterWhenSlaveUser { get; set; }
        public string MasterWhenSlaveAppSlot { get; set; }
        public bool VersioningCompatible { get; set; }
        public int VersioningKeepHistoryWeeks { get; set; }
        public bool CacheInvalidationEnabled { get; set; }
        public byte[] ModlrFileToCreateVersionFrom { get; set; }
        public DateTime? ScheduledClosingTime { get; set; }
        public string ScheduledClosingMessage { get; set; }
        public string SharedSecret { get; set; }
        public string EmailFrom { get; set; }
        public string EmailFromPresentation { get; set; }
        public string EmailHost { get; set; }
        public int? EmailHostPort { get; set; }
        public string EmailHostPWD { get; set; }
        public bool? EmailHostSSL { get; set; }
        public bool? EmailUseDefaultCredentials { get; set; }
        public string Variables { get; set; }
        public string PreEAL { get; set; }
        public ACApplicationVersion CurrentVersion { get; set; }
        /// <summary>
        /// Each link list is created on first read with this object as owner and is then kept.
        /// </summary>
        public EcoLinkList<ACApplicationVersion> ACApplicationVersion => _aCApplicationVersion ??= new EcoLinkList<ACApplicationVersion>(this);
        private EcoLinkList<ACApplicationVersion> _aCApplicationVersion;
        public EcoLinkList<ServerSideViewModel> ServerSideViewModel => _serverSideViewModel ??= new EcoLinkList<ServerSideViewModel>(this);
        private EcoLinkList<ServerSideViewModel> _serverSideViewModel;
        public EcoLinkList<MDrivenServerToPingForKeepAlive> MDrivenServerToPingForKeepAlive => _mDrivenServerToPingForKeepAlive ??= new EcoLinkList<MDrivenServerToPingForKeepAlive>(this);
        private EcoLinkList<MDrivenServerToPingForKeepAlive> _mDrivenServerToPingForKeepAlive;

        /// <summary>
        /// Static, so the look-then-create steps in EnsureApp run for one caller at a time across
        /// all spaces in the process.
        /// </summary>
        private static readonly object _ensureAppLock = new object();

        /// <summary>The application of a slot, created and saved at once when there is none, so that spaces asking at the
        /// same time get the same one; null for a slot that is not recognised.</summary>
        public static ACApplication EnsureApp(AppCompleteAdminEcoSpace es, DatabaseIdentity dbid)
        {
            // The default DatabaseIdentity counts as no slot and gives null without taking the
            // lock.
            if (dbid == default(DatabaseIdentity)) return null;
            lock (_ensureAppLock)
            {
                // Lookup and creation share the lock, so two callers cannot both find none and
                // both create an application.
                var res = GetFromDatabaseIdentity(es, dbid);
                if (res == null)
                {
                    res = new ACApplication(es) { DatabaseIdentity = AppCompleteGenericCommon.Common.GetDBIdentityString(dbid) };
                    // Saved before the lock is released, so the application is stored before the
                    // next caller looks.
                    es.Persistence.UpdateDatabase(res);
                }
                return res;
            }
        }

        public static ACApplication GetFromDatabaseIdentity(Eco.Handles.DefaultEcoSpace es, DatabaseIdentity dbid)
        {
            var name = AppCompleteGenericCommon.Common.GetDBIdentityString(dbid);
            // Matches the identity's string form ignoring case; for example, a stored "a0" matches
            // an identity whose string is "A0". When several match, the first one is taken.
            return es.Extents.AllInstances<ACApplication>().FirstOrDefault(a => string.Equals(a.DatabaseIdentity, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The slot's application when it is started; before the first upload it runs no model.</summary>
        public static ACApplication GetStartedAndRunningFromDatabaseIdentity(Eco.Handles.DefaultEcoSpace es, DatabaseIdentity dbid)
        {
            var res = GetFromDatabaseIdentity(es, dbid);
            // Any other state, such as Paused, gives null, just like a missing application.
            return res != null && res.State == Eco_StateMachineConsts.Started.Name ? res : null;
        }

        /// <summary>A version of the slot's application that waits for its database to be created or evolved.</summary>
        public static ACApplicationVersion GetFromDatabaseIdentityOneVersionWithDBChangeState(AppCompleteAdminEcoSpace es, DatabaseIdentity dbid)
            => GetFromDatabaseIdentity(es, dbid)?.ACApplicationVersion.FirstOrDefault(v =>
                v.State == AppCompleteGeneric.ACApplicationVersion.Eco_StateMachineConsts.ReCreateDatabase.Name
                || v.State == AppCompleteGeneric.ACApplicationVersion.Eco_StateMachineConsts.EvolveDatabase.Name);

        /// <summary>Identifies the running model: the current version's model file and whether the cache is kept. A change
        /// of the slot's connection, server mode or versioning is found by the slot's settings check instead.</summary>
        public string GetCurrentCheckSumstring()
        {
            // With no current version, the checksum is the empty string.
            if (CurrentVersion == null) return "";
            // Joins the version's Guid, number, the cache flag and the SHA-256 hex of the model
            // file (an empty array when null), so a change in any of these changes the result.
            var text = CurrentVersion.Guid + "|" + CurrentVersion.VersionNumber + "|" + CacheInvalidationEnabled + "|"
                + Convert.ToHexString(SHA256.HashData(CurrentVersion.ModlrFile ?? new byte[0]));
            // The joined text is hashed again with SHA-256, and only the first 16 hex characters,
            // 64 bits, are kept.
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 16);
        }
        /// <summary>
        /// Pausing is offered only from Started.
        /// </summary>
        public bool PauseApp_CanTrigger() => State == Eco_StateMachineConsts.Started.Name;
        public void PauseApp() { State = Eco_StateMachineConsts.Paused.Name; }
        /// <summary>
        /// Both actions pass this application to the app bridge, which does the work.
        /// </summary>
        public void RefreshSSJobs() => AppCompleteGenericCommon.Common.AppBridge.RefreshSSJobs(this);
        public void SubmitUploadedModelAsNewVersion() => AppCompleteGenericCommon.Common.AppBridge.SubmitUploadedModelAsNewVersion(this);
    }

    /// <summary>
    /// One uploaded model of an application. The methods below set its State string to one of the
    /// six names in Eco_StateMachineConsts, and EvolveFailed is the only move with a guard.
    /// </summary>
    public class ACApplicationVersion : CommonSuperclass
    {
        public static class Eco_StateMachineConsts
        {
            public static readonly StateConst Uploaded = new StateConst("Uploaded");
            public static readonly StateConst Checked = new StateConst("Checked");
            public static readonly StateConst ReCreateDatabase = new StateConst("ReCreateDatabase");
            public static readonly StateConst EvolveDatabase = new StateConst("EvolveDatabase");
            public static readonly StateConst DatabaseUpdated = new StateConst("DatabaseUpdated");
            public static readonly StateConst EvolveFailed = new StateConst("EvolveFailed");
        }

        public ACApplicationVersion(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }

        public ACApplication ACApplication { get; set; }
        public byte[] ModlrFile { get; set; }
        public string ModelId { get; set; }
        public string UploadedBy { get; set; }
        public int? VersionNumber { get; set; }
        /// <summary>
        /// New versions start as Uploaded.
        /// </summary>
        public string State { get; set; } = Eco_StateMachineConsts.Uploaded.Name;
        public DateTime? Changetime { get; set; }
        public string CodeDressingStatus { get; set; }
        public string ServerDBCreateAndEvolveLog { get; set; }

        /// <summary>Numbers the version after the application's others and marks it checked.</summary>
        public void CheckModel()
        {
            // Max over the other versions skips null numbers. With no other numbered version, or
            // no owning application, it gives null and the number becomes 1. For example, siblings
            // numbered 1, 2 and 5 give 6; excluding this version keeps its number stable when the
            // check runs again.
            VersionNumber = (ACApplication?.ACApplicationVersion.Where(v => v != this).Max(v => v.VersionNumber) ?? 0) + 1;
            Changetime = DateTime.Now;
            State = Eco_StateMachineConsts.Checked.Name;
        }
        public void CheckModelSuccess() { }
        public void ReCreateDatabase() { State = Eco_StateMachineConsts.ReCreateDatabase.Name; }
        public void EvolveModel() { State = Eco_StateMachineConsts.EvolveDatabase.Name; }
        /// <summary>
        /// Unlike the other state moves, this one also stamps Changetime.
        /// </summary>
        public void DatabaseUpdated()
        {
            State = Eco_StateMachineConsts.DatabaseUpdated.Name;
            Changetime = DateTime.Now;
        }
        /// <summary>
        /// EvolveFailed may be triggered from every state except EvolveFailed itself.
        /// </summary>
        public bool EvolveFailed_CanTrigger() => State != Eco_StateMachineConsts.EvolveFailed.Name;
        public void EvolveFailed() { State = Eco_StateMachineConsts.EvolveFailed.Name; }
    }

    /// <summary>
    /// A server-side job of an application, with its OCL, run settings and figures from its last
    /// run.
    /// </summary>
    public class ServerSideViewModel : CommonSuperclass
    {
        public ServerSideViewModel(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }

        public string Name { get; set; }
        public int? Interval { get; set; }
        public int? MaxAnswers { get; set; }
        public bool Blocking { get; set; }
        public bool CachedAndAutoUpdated { get; set; }
        public string OclText { get; set; }
        /// <summary>
        /// Ocl only reads and writes OclText and is NotMapped, so OclText is the one stored value.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Ocl { get => OclText; set => OclText = value; }
        /// <summary>The OCL that runs: the text without the %AVOIDRUNNING% mark, as running tickets are skipped by the runner.</summary>
        public string OclEffective => OclText?.Replace("%AVOIDRUNNING%", "");
        public string Variables { get; set; }
        public string PreEAL { get; set; }
        public DateTime? LastExecution { get; set; }
        public TimeSpan? LastExecutionLength { get; set; }
        public DateTime? LastExecutionWithThouch { get; set; }
        public int LastThouchedCount { get; set; }
        public ACApplication ACApplication { get; set; }

        /// <summary>
        /// A process-wide queue of job names in request order, shared by all instances and guarded
        /// by locking the list itself. Names are not tied to an application, so equal names in two
        /// applications share one entry.
        /// </summary>
        private static readonly List<string> _runAsap = new List<string>();

        public void RunASAP() => ClientWantsThisToExecuteASAP(Name);

        /// <summary>Asks the job runner to run the named job at its next pass. A name that is no job of the
        /// admin database is not queued: while it waited first in the queue, no other job would run.</summary>
        public static void ClientWantsThisToExecuteASAP(string name)
        {
            // A space is borrowed only to check the name against every job in the admin database.
            // It is returned in finally before the queue is touched, also when the name is
            // missing.
            var es = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                es.Active = true;
                if (!es.Extents.AllInstances<ServerSideViewModel>().Any(j => j.Name == name))
                    return;
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(es);
            }
            // A name already queued keeps its place, so repeated requests neither move it back nor
            // add a second entry.
            lock (_runAsap)
                if (!_runAsap.Contains(name)) _runAsap.Add(name);
        }

        /// <summary>The name of the oldest job asked to run at once; "" when none is.</summary>
        public static string PeekRunAsapInfo()
        {
            // Only peeks: the name stays first until RunAsapDone removes it, so repeated peeks
            // return the same name.
            lock (_runAsap) return _runAsap.Count > 0 ? _runAsap[0] : "";
        }

        /// <summary>Takes the named job off the run-at-once list, once it has run.</summary>
        public static void RunAsapDone(string name)
        {
            // Removing a name that is not queued does nothing.
            lock (_runAsap) _runAsap.Remove(name);
        }
    }

    public class ASP_Role : CommonSuperclass
    {
        public ASP_Role(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public string Name { get; set; }
    }

    /// <summary>
    /// Holds one user's roles and is linked to ASP_User only by UserName equalling the user's Name
    /// exactly.
    /// </summary>
    public class ASP_RoleUser : CommonSuperclass
    {
        public ASP_RoleUser(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public string ApplicationName { get; set; }
        public string UserName { get; set; }
        public EcoLinkList<ASP_Role> Roles => _roles ??= new EcoLinkList<ASP_Role>(this);
        private EcoLinkList<ASP_Role> _roles;
    }

    public class ASP_User : CommonSuperclass
    {
        private const int MaxFailedPasswordAttempts = 5;

        public ASP_User(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>The password's salted PBKDF2 hash, as salt:hash in base64.</summary>
        public string Password { get; set; }
        public bool IsLockedOut { get; set; }
        public int FailedPasswordAttemptCount { get; set; }
        /// <summary>
        /// Searches every ASP_RoleUser on each read with an exact, case-sensitive match, although
        /// Find matches user names ignoring case. Null when there is none or no extent service.
        /// </summary>
        public ASP_RoleUser RoleUser => ServiceProvider()?.GetEcoService<IExtentService>()?.AllInstances<ASP_RoleUser>().FirstOrDefault(r => r.UserName == Name);
        /// <summary>
        /// A user without a role holder has an empty role list.
        /// </summary>
        public IEnumerable<ASP_Role> Roles => RoleUser?.Roles ?? Enumerable.Empty<ASP_Role>();

        public static string HashPassword(string password)
        {
            // A new 16-byte salt per call, so hashing the same password twice gives different
            // strings.
            var salt = RandomNumberGenerator.GetBytes(16);
            // PBKDF2 with SHA-256, 100000 iterations and a 32-byte key; a null password is hashed
            // as empty.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 100000, HashAlgorithmName.SHA256, 32);
            // Base64 has no colon, so PasswordMatches can split the stored string on ':' into
            // exactly salt and hash.
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public bool PasswordMatches(string password)
        {
            var parts = (Password ?? "").Split(':');
            // A null, empty or colon-less stored value never matches.
            if (parts.Length != 2) return false;
            // Hashes the given password again with the stored salt and the same settings as
            // HashPassword; the two must stay equal for stored hashes to keep matching.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256, 32);
            // The comparison takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }

        /// <summary>
        /// User names compare ignoring case, and the first match is taken.
        /// </summary>
        private static ASP_User Find(Eco.Handles.DefaultEcoSpace es, string user)
            => es.Extents.AllInstances<ASP_User>().FirstOrDefault(u => string.Equals(u.Name, user, StringComparison.OrdinalIgnoreCase));

        /// <summary>Checks the password of an account that is not locked out; five failures in a row lock it out.</summary>
        public static bool ValidateUserSharedWithCore(Eco.Handles.DefaultEcoSpace es, string user, string pwd)
        {
            var u = Find(es, user);
            // Unknown and locked-out users fail without touching any counter.
            if (u == null || u.IsLockedOut) return false;
            var ok = u.PasswordMatches(pwd);
            // Success resets the count and each failure adds one. After four failures, a fifth
            // makes the count 5 and sets IsLockedOut; that call still returns false, and later
            // calls fail at the lockout test.
            u.FailedPasswordAttemptCount = ok ? 0 : u.FailedPasswordAttemptCount + 1;
            if (u.FailedPasswordAttemptCount >= MaxFailedPasswordAttempts) u.IsLockedOut = true;
            // Saved after every check, success or failure, so the count is stored across spaces.
            es.UpdateDatabase();
            return ok;
        }

        /// <summary>Creates and saves an account whose name and e-mail are the user name; false when the name is taken.</summary>
        public static bool CreateUserSharedWithCore(Eco.Handles.DefaultEcoSpace es, string user, string pwd)
        {
            // Null or empty names are refused, as is any name equal to an existing one ignoring
            // case.
            if (string.IsNullOrEmpty(user) || Find(es, user) != null) return false;
            // Constructed in es, so UpdateDatabase saves it without it being kept in a variable.
            new ASP_User(es) { Name = user, Email = user, Password = HashPassword(pwd) };
            es.UpdateDatabase();
            return true;
        }

        public static ASP_User GetUserSharedWithCore(Eco.Handles.DefaultEcoSpace es, string user, string appName) => Find(es, user);

        /// <summary>
        /// Clears the lockout and failure count and replaces the password without asking for the
        /// old one; false only when no user has that name.
        /// </summary>
        public static bool UnlockUserAndSetNewPWD(Eco.Handles.DefaultEcoSpace es, string user, string newPwd)
        {
            var u = Find(es, user);
            if (u == null) return false;
            u.IsLockedOut = false;
            u.FailedPasswordAttemptCount = 0;
            u.Password = HashPassword(newPwd);
            es.UpdateDatabase();
            return true;
        }

        /// <summary>Gives the user a role, making the user's role holder when there is none.</summary>
        public void AddRole(string role)
        {
            // The provider is cast directly to DefaultEcoSpace. A missing role holder is created
            // there with ApplicationName "/" and this user's Name. Nothing is saved here.
            var es = (Eco.Handles.DefaultEcoSpace)ServiceProvider();
            // An unknown role name throws rather than creating the role.
            var r = es.Extents.AllInstances<ASP_Role>().FirstOrDefault(x => x.Name == role) ?? throw new Exception("No role " + role);
            (RoleUser ?? new ASP_RoleUser(es) { ApplicationName = "/", UserName = Name }).Roles.Add(r);
        }

        public void RemoveRole(string role)
        {
            // Only the user's current roles are searched, so a role the user lacks is ignored;
            // RoleUser is non-null whenever r is found.
            var r = Roles.FirstOrDefault(x => x.Name == role);
            if (r != null) RoleUser.Roles.Remove(r);
        }

        /// <summary>
        /// Looks the user up again by this Name in the given space, ignoring case, and reads that
        /// object's roles; false when not found.
        /// </summary>
        public bool IsUserInRole(Eco.Handles.DefaultEcoSpace es, string role)
            => Find(es, Name)?.Roles.Any(r => r.Name == role) == true;

        public void Unlock()
        {
            // Same reset as UnlockUserAndSetNewPWD but keeps the password; saved only when the
            // provider is a DefaultEcoSpace.
            IsLockedOut = false;
            FailedPasswordAttemptCount = 0;
            (ServiceProvider() as Eco.Handles.DefaultEcoSpace)?.UpdateDatabase();
        }

        /// <summary>Sets a new password when the old one, or its stored hash, is given.</summary>
        public bool ChangePwd(string oldPwdOrHash, string newPwd)
        {
            // A wrong value returns false and leaves the stored password unchanged.
            if (oldPwdOrHash != Password && !PasswordMatches(oldPwdOrHash)) return false;
            // A new salt is drawn, so even the same password gets a new stored string.
            Password = HashPassword(newPwd);
            (ServiceProvider() as Eco.Handles.DefaultEcoSpace)?.UpdateDatabase();
            return true;
        }
    }

    /// <summary>
    /// One measured value, tied to an application by its DatabaseIdentity string rather than by a
    /// link.
    /// </summary>
    public class KPIValue : CommonSuperclass
    {
        public KPIValue(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public DateTime TimeCollected { get; set; }
        public double Value { get; set; }
        public string DatabaseIdentity { get; set; }
        public string GroupName { get; set; }
        public string Name { get; set; }
    }

    public class LogRow : CommonSuperclass
    {
        public LogRow(IEcoServiceProvider serviceProvider) : base(serviceProvider) { }
        public DateTime createtime { get; set; }
        public string Text { get; set; }
    }
}
