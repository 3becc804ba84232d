/*
 * Holds view models for admin pages: class listings with a set of classes to limit, work names
 * with log links, memory diagnostics, log text with a filter list, and a server URL. Most are
 * plain property bags, but the memory model keeps none of its tracking flags itself. Its
 * properties read and write static settings in Eco.Support, so a change made through one instance
 * is seen by every instance.
 */
using log4net;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AppCompleteGeneric.Controllers
{
    public class VMClassesInA0OrAdmin
    {
        public List<string> Classenames { get; set; }
        public HashSet<string> ClassesThatWillBeLimited { get; set; }
        public string Header { get; internal set; }
        public string DB { get; internal set; }
        public bool ShowQueryWinLink { get; internal set; }
    }
    public class WorkInfoVM
    {
        public string Filter { get; set; }
        public List<string> Names { get; set; }
        public List<string> LogLinks { get; set; }
    }
    public class MemoryInfoVM
    {
        public bool UseDisposeFunctionality { get; set; }
        public bool TrackDisposeLifecycle 
        { 
            // Forwards to the static MemoryTracking flag, so binding a form to this property
            // changes tracking for the whole application, not just this model.
            get => Eco.Support.MemoryTracking.TrackDisposeLifecycle;
            set => Eco.Support.MemoryTracking.TrackDisposeLifecycle= value;
        }
        public bool CollectInstantiationStackTrace
        { 
            get => Eco.Support.MemoryTracking.CollectInstantiationStackTrace;
            set => Eco.Support.MemoryTracking.CollectInstantiationStackTrace= value;
        }
        public bool RunProperDisposeForAll 
        {
            // The getter reads only the Datablock setting, while the setter writes the same value
            // to all eight data representation types, so the value read matches the others only
            // when they were last set together through this setter.
            get => Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose;
            set {
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.Datablock>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectContents>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdCollection>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.SingleAssociationEnd>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectSingleAssociationEnd>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.MultiAssociationEnd>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.IndirectMultiAssociationEnd>.RunProperDispose=value;
                Eco.Support.FinalizationDebugger<Eco.DataRepresentation.ObjectIdList>.RunProperDispose=value;
            } 
        }
        public System.Diagnostics.Process CurrentProcess
        {
            get
            {
                // Each read creates a new Process object, and Refresh drops its cached values so
                // the memory figures shown are current as of the read.
                var p=System.Diagnostics.Process.GetCurrentProcess();
                p.Refresh();
                return p;
            }
        }
        public Eco.Support.ReportingRecyclableMemoryStreamManager ReportingRecyclableMemoryStreamManager
        {
            get
            {
                // Reading this property turns on report collection for the shared singleton as a
                // side effect before returning it.
                Eco.Support.ReportingRecyclableMemoryStreamManager.Singleton.CollectReport= true;
                return Eco.Support.ReportingRecyclableMemoryStreamManager.Singleton;
            }
        }
        /// <summary>
        /// MemoryStreamManager dynamically collecting memory allocation info for Microsoft.IO.RecyclableMemoryStream
        /// </summary>
        public Microsoft.IO.RecyclableMemoryStreamManager RecyclableMemoryStreamManager
        {
            get
            {
                // Goes through the reporting property above, so reading this also enables report
                // collection.
                return ReportingRecyclableMemoryStreamManager.MemoryStreamManager;
            }
        }
    }
    public class LogVM
    {
        public bool Exceptions { get; set; }
        public string LogText { get; set; }
        public string LogName { get; internal set; }
        /// <summary>
        /// Shows the last 300 log rows unless another value is set.
        /// </summary>
        public int RowsFromBottom { get; set; } = 300;
        public List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem> SSVMS { get; internal set; }
        public string FilterOnSSVM { get; set; }
    }
    public class IndexVM
    {
        public string ServerUrl { get; set; }
    }
}
