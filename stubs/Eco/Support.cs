// Stand-ins for small framework helpers: type resolution, memory tracking switches, logging listener,
// OCL error type, environment, subscription and the cache condition (Eco.Support, Eco.Logging, ...).
using System;
using System.Collections.Generic;

namespace Eco.Support
{
    public class EventArgsEcoSpaceRuntimeTypeResolution : EventArgs
    {
        public EventArgsEcoSpaceRuntimeTypeResolution(string name) { EcoSpaceTypeName = name; }
        public string EcoSpaceTypeName { get; }
        public Type ResolvedType { get; set; }
    }

    public static class TypeSupport
    {
        public static event EventHandler<EventArgsEcoSpaceRuntimeTypeResolution> EcoSpaceRuntimeTypeResolution;

        /// <summary>Finds a space type by name in the loaded assemblies, or asks the resolution event.</summary>
        public static Type ResolveEcoSpaceType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(name, false);
                if (t != null) return t;
            }
            var args = new EventArgsEcoSpaceRuntimeTypeResolution(name);
            EcoSpaceRuntimeTypeResolution?.Invoke(null, args);
            return args.ResolvedType;
        }
    }

    public static class MemoryTracking
    {
        public static bool TrackDisposeLifecycle { get; set; }
        public static bool CollectInstantiationStackTrace { get; set; }
    }

    public static class FinalizationDebugger<T>
    {
        public static bool RunProperDispose { get; set; }
    }

    public class ReportingRecyclableMemoryStreamManager
    {
        public static ReportingRecyclableMemoryStreamManager Singleton { get; } = new ReportingRecyclableMemoryStreamManager();
        public bool CollectReport { get; set; }
        public Microsoft.IO.RecyclableMemoryStreamManager MemoryStreamManager { get; } = new Microsoft.IO.RecyclableMemoryStreamManager();
    }
}

namespace Eco.Logging
{
    public class TraceEventArgs : EventArgs
    {
        public object Category { get; set; }
        public string Message { get; set; }
    }

    public class EcoListener
    {
        public static EcoListener Singleton { get; } = new EcoListener();
        public event EventHandler<TraceEventArgs> OnTraceLog;
        public void Trace(object category, string message) => OnTraceLog?.Invoke(this, new TraceEventArgs { Category = category, Message = message });
    }
}

namespace Eco.Exceptions
{
    public class EcoOclErrorException : Exception
    {
        public EcoOclErrorException(string message, string expression) : base(message) { Expression = expression; }
        public string Expression { get; }
    }
}

namespace Eco.Ocl.Support
{
    /// <summary>The environment OCL and the server see: the user of the current request.</summary>
    public static class EcoEnvironment
    {
        private static readonly System.Threading.AsyncLocal<object> _userName = new System.Threading.AsyncLocal<object>();
        public static object UserName { get => _userName.Value; set => _userName.Value = value; }
    }
}

namespace Eco.Ocl.Impl
{
    public class MDrivenCacheCondition
    {
        public string ClassName { get; set; }
        public string ViewModelName { get; set; }
        public bool DoCacheUnCached { get; set; }
        public bool DoInvalidationRun { get; set; }
        public bool DoReturnListToUpdate { get; set; }
        public int MaxAnswers { get; set; }
        public string DbId { get; set; }
        public string ViewModelMetaChecksum { get; set; }
    }
}

namespace Eco.Subscription
{
    public class EventSubscriber : Eco.Services.ISubscriber
    {
        public Eco.Services.ISubscriber AsISubscriber => this;
    }
}
