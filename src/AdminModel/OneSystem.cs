using System;
using System.Collections.Generic;

namespace AppCompleteGeneric
{
    /// <summary>The watcher's state for one running app slot: its model, jobs and timings.</summary>
    public class OneSystem
    {
        public bool ShutDown { get; set; }
        public string LastCheckCheckSumstring { get; set; }
        public byte[] Modlr { get; set; }
        public List<ServerSideViewModel> ServerSideViewModels { get; set; } = new List<ServerSideViewModel>();
        public List<string> ListOfActualRunningAsyncTicket { get; } = new List<string>();
        public List<string> ListOfActualRunningNormals { get; } = new List<string>();
        public List<string> EnlistedNames { get; } = new List<string>();
        public DateTime LastWatchStarted { get; set; }
        public DateTime LastWatchFinished { get; set; }
        public DateTime LastReCreateStarted { get; set; }
        public DateTime LastReCreateFinished { get; set; }
        public DateTime ServerRestartedTime { get; set; }
        public DateTime LastDBChangeStarted { get; private set; }
        public DateTime LastDBChangeFinished { get; private set; }

        public bool IsServerSideViewModelTriggerFullfilled(ServerSideViewModel ssvm) => throw new NotImplementedException("IsServerSideViewModelTriggerFullfilled");
        public void UpdateWhenRun(ServerSideViewModel ssvm) => throw new NotImplementedException("UpdateWhenRun");
        public void DoDBCreateOrEvolve(ACApplicationVersion version, AppCompleteAdminEcoSpace es) => throw new NotImplementedException("DoDBCreateOrEvolve");
    }
}
