/*
 * Provides the admin pages of the server: a node health check, several generic admin views, a log
 * viewer, a timing list, and lists of model classes for browsing data. Most admin pages build a
 * named view model from the EcoSpace and render it through the shared GenericView. Log reads the
 * current log file backwards from its end, and can filter to one server-side view model while
 * keeping each entry's continuation lines. LogLink and WorkInfoLink enter Log and WorkInfo with a
 * pre-set filter. Data caches the running application's class list in static fields shared across
 * requests. It rebuilds that list under a lock only when the model checksum changes.
 */
using Eco.Handles;
using Eco.ViewModel.Runtime;
using EcoSpaceGenericx;
using log4net;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Caching.Memory;
using MDriven.Server.Signalr;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Text;
using AppCompleteGenericCommon;
using AppCompleteGeneric.admin;
using Microsoft.Extensions.Logging;
using MDriven.MDrivenServer;

namespace AppCompleteGeneric.Controllers
{
    public class HomeController : MDSBaseC
    {
        /// <summary>
        /// Checksum of the model the static class lists were last built from. It starts null, so
        /// the first Data call always builds them.
        /// </summary>
        private static string _checksumstring;
        public HomeController(IMemoryCache memoryCache, ILogger<MDSBaseC> logger) : base(memoryCache, logger)
        {
            
        }

        public ActionResult Index()
        {
            ViewBag.Title = "";
            return View("Index", new IndexVM()
            {
                ServerUrl =Common.GetMDrivenServerUrl()
            });
        }

        /// <summary>
        /// A missing name still answers 200 with a placeholder text. A node whose
        /// HideServerFromLoadBalancerUntil lies in the future answers 500, so any probe checking
        /// the status code sees it as unavailable.
        /// </summary>
        public ActionResult ReturnNodeNameIfOk()
        {
            var s = EcoSpace.Ocl.Evaluate("GlobalSettings.oclsingleton.NameOfServer").GetValue<string>();
            if (string.IsNullOrEmpty(s))
                s = "<Missing NameOfServer value>";
            else
            {
                if (EcoSpace.Ocl
                    .Evaluate("GlobalSettings.oclsingleton.HideServerFromLoadBalancerUntil>DateTime.Now")
                    .GetValue<bool>())
                {
                    s = s + " THIS NODE HAS REQUESTED TO BE LEFT ALONE";
                    return StatusCode(500, s);
                }
                    
            }

            return Content(s);
        }

        public ActionResult ModelInfo()
        {
            var vm = ViewModelHelper.CreateFromViewModel("AdminViewModel", EcoSpace, null); 
            return View("GenericView", vm);
        }
        public ActionResult PeriodicActions()
        {
            var vm = ViewModelHelper.CreateFromViewModel("AdminViewModelPeriodicActions", EcoSpace, null);
            return View("GenericView", vm);
        }

        public ActionResult MasterSlave()
        {
            var vmMasterSlave = ViewModelHelper.CreateFromViewModel("AdminViewModelMasterAndSlave", EcoSpace, null);

            // Slave merge statistics are copied into the view model's OCL variables only when slot
            // settings for App0 exist. Otherwise the variables keep their view-model defaults.
            var slotSettings = AppSlotSettings.GetAppSlotSettings(DatabaseIdentity.App0);
            if (slotSettings != null)
            {
                vmMasterSlave.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestCountUnmergedInSlave", slotSettings.LatestCountUnmergedInSlave);
                vmMasterSlave.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestTimeMergeInSlave", slotSettings.LatestTimeMergeInSlave);
                vmMasterSlave.ViewModelClass.ViewModel.SetOclVariableValueFromName("vLatestTimeSeenInSlave", slotSettings.LatestTimeSeenInSlave);
                vmMasterSlave.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSlaveMergedToTime", slotSettings.SlaveMergedToTime);

            }

            return View("GenericView", vmMasterSlave);
        }
        public ActionResult Cacheinvalidation()
        {
            var vm = ViewModelHelper.CreateFromViewModel("AdminViewModelCacheInvalidation", EcoSpace, null);
            return View("GenericView", vm);
        }

        public ActionResult Users()
        {
            // Roles are ensured before the view model is built, so the role lists it shows are
            // populated.
            admin.CommonServer.EnsureRoles(EcoSpace as AppCompleteAdminEcoSpace);

            var vm = ViewModelHelper.CreateFromViewModel("UserAndRolesAdmin", EcoSpace, null);
            return View("GenericView", vm);
        
        }
        public ActionResult Admin()
        {
            admin.CommonServer.EnsureRoles(EcoSpace as AppCompleteAdminEcoSpace);

            var vm = ViewModelHelper.CreateFromViewModel("AdminFunc", EcoSpace, null);
            return View("GenericView", vm);
        }

        private static string HtmlSafe(string s)
        {
            if (s == null)
                return "";
            // The ampersand is replaced first; doing it later would double-escape the entities
            // produced for the angle brackets.
            return s
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        public ActionResult Log(LogVM vm, string submitButton = "")
        {
            // The marker lines let a reader find a known point in the log. With Exceptions set,
            // the marker is logged with an exception attached.
            if (submitButton == "DoMarker")
            {
                if (vm != null && vm.Exceptions)
                {
                    AppCompleteGenericCommon.Common.CentralLogging("MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:", new Exception("MARK"));
                }
                else
                {
                    AppCompleteGenericCommon.Common.CentralLogging("MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:MARK:");
                }
                
            }
            if (submitButton == "RunNow")
            {
                // Every server-side view model whose name equals the selected filter is scheduled,
                // so duplicate names all run.
                if (vm != null && !string.IsNullOrEmpty(vm.FilterOnSSVM) && vm.FilterOnSSVM!= "<No filter>")
                {
                    foreach (var x in this.EcoSpace.Extents.AllInstances<ServerSideViewModel>())
                    {
                        if (x.Name == vm.FilterOnSSVM)
                        {
                            x.RunASAP();
                        }
                    }
                }
            }


            // A first visit with no posted model shows the last 300 lines unfiltered.
            if (vm==null)
            {
                vm = new LogVM
                {
                    RowsFromBottom = 300,
                };
            }

            // The dropdown is rebuilt only when the posted model does not carry it, sorted by
            // name.
            if (vm.SSVMS == null)
            {
                vm.SSVMS = new List<SelectListItem>();
                foreach (var x in this.EcoSpace.Extents.AllInstances<ServerSideViewModel>().OrderBy((a, b) => String.Compare(a.Name, b.Name)))
                {
                    vm.SSVMS.Add(new SelectListItem()
                    {
                        Text = x.Name,
                        Value = x.Name
                    });
                }
                
            }
            if (string.IsNullOrEmpty(vm.FilterOnSSVM))
                vm.FilterOnSSVM = "<No filter>";

            var logFiles = LogUsage.GettheLogfilesOnTheServer();
            // The last matching file in the list wins: an ERRORS file when Exceptions is set, any
            // other file otherwise. With no match, LogName stays as posted and the File.Exists
            // check skips reading.
            foreach (var logFile in logFiles)
            {
                if(logFile.Contains("ERRORS") && vm.Exceptions)
                    vm.LogName = logFile;
                if (!logFile.Contains("ERRORS") && !vm.Exceptions)
                    vm.LogName = logFile;
            }
            if (System.IO.File.Exists(vm.LogName))
            {

                StringBuilder text = new StringBuilder();
                // FileShare.ReadWrite lets the file be read while the logger still holds it open
                // for writing.
                using (var fs = new FileStream(vm.LogName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.Default, true))
                {
                    var fullFile = new List<string>();
                    while (!sr.EndOfStream)
                    {
                        // Each line is escaped as it is read, because the text is later emitted as
                        // HTML.
                        fullFile.Add(HtmlSafe(sr.ReadLine()));
                    }
                    var leap = 0;
                    var printedlineCount = 0;
                    var hasServerFilter = vm.FilterOnSSVM != "<No filter>";
                    var waitingLines = new List<string>();
                    var textAgeMark = "";

                    // leap counts lines from the end of the file, so output runs newest first. The
                    // loop stops after RowsFromBottom printed lines or at the top of the file.
                    // Continuation lines do not count toward RowsFromBottom.
                    while (printedlineCount<vm.RowsFromBottom && leap<fullFile.Count())
                    {

                        var rowLine = fullFile[fullFile.Count - leap - 1];
                        if (hasServerFilter)
                        {
                            // With a filter, a line with more than five colon-separated fields is
                            // treated as an entry header whose fifth field names its source.
                            // Fields 0 and 1 are rejoined because the time itself contains a
                            // colon.
                            var splitLine = rowLine.Split(':');
                            if (splitLine.Length > 5)
                            {
                                if (splitLine[4] == vm.FilterOnSSVM ||  splitLine[4] == "MARK")
                                {
                                    var st = splitLine[0] + ":" + splitLine[1];
                                    DateTime lineTime;
                                    if (DateTime.TryParse(st,out lineTime))
                                    {

                                        string agemark = "";
                                        var timespan = DateTime.Now - lineTime;
                                        // Headings are written only when the age bucket changes,
                                        // so newest-first output shows groups from recent to old.
                                        // Any age from 60 minutes up to 2 days is labelled
                                        // "Yesterday".
                                        if ((timespan.TotalMinutes) < 5)
                                            agemark = "Less than 5 minutes ago";
                                        else if ((timespan.TotalMinutes) < 10)
                                            agemark = "Less than 10 minutes ago";
                                        else if ((timespan.TotalMinutes) < 30)
                                            agemark = "Less than 30 minutes ago";
                                        else if ((timespan.TotalMinutes) < 60)
                                            agemark = "Less than 60 minutes ago";
                                        else if ((timespan.TotalDays) < 2)
                                            agemark = "Yesterday";
                                        else
                                            agemark = "Older than 2 days";

                                        if (textAgeMark!=agemark)
                                        {
                                            text.AppendLine("<h2>" + agemark + "</h2><br/>");
                                            textAgeMark = agemark;
                                        }
                                    }


                                    text.AppendLine(rowLine + "<br/>");
                                    printedlineCount++;
                                    // Continuation lines are printed after their header in file
                                    // order. For a file H1, c1, c2, H2, reading backwards prints
                                    // H2, then collects [c2] and [c1, c2], then prints H1, c1, c2.
                                    foreach (var l in waitingLines)
                                    {
                                        text.AppendLine(l + "<br/>");
                                    }
                                }
                                // The buffer is cleared for matching and non-matching headers
                                // alike, so continuation lines of filtered-out entries are
                                // discarded.
                                waitingLines.Clear();
                                

                            }
                            else
                            {
                                // Inserting at the front restores file order while reading
                                // backwards. Dropping the last element caps the buffer at the 20
                                // lines nearest the header above them.
                                waitingLines.Insert(0,rowLine);
                                if (waitingLines.Count > 20)
                                    waitingLines.RemoveAt(waitingLines.Count - 1);
                            }
                            
                        }
                        else
                        {
                            text.AppendLine(rowLine + "<br/>");
                            printedlineCount++;
                        }
                        
                            
                        leap++;
                    }

                }
                vm.LogText = text.ToString();
            }
            return View("LogView", vm);
        }

        public ActionResult WorkInfo(WorkInfoVM vm)
        {
            string filter = "";
            if (vm != null && !string.IsNullOrEmpty(vm.Filter))
                filter = vm.Filter;

            // An empty filter splits to a single empty token, which the check below treats as no
            // filter, so every key matches.
            var filterTokens = filter.Split(';');

            if (vm == null)
                vm = new WorkInfoVM();
            vm.Names = new List<string>();
            vm.LogLinks = new List<string>();
            foreach (var item in LogUsage.Timings.OrderBy(x=>x.Key))
            {
                var match = true;
                if (filterTokens.Length != 0 && filterTokens[0] != "")
                {
                    match = false;
                    foreach (var f in filterTokens)
                    {
                        // A key matches when any token occurs in it as a case-insensitive
                        // substring.
                        if (item.Key.ToLower().IndexOf(f.ToLower()) != -1)
                            match = true;
                    }
                }
                if(match)
                    if(item.Key.Contains("¤"))
                        vm.LogLinks.Add(item.Key);
                    else
                        vm.Names.Add(item.Key);
            }
            return View("WorkInfoView", vm);
        }

        public ActionResult MemoryInfo(MemoryInfoVM vm)
        {
            return View("MemoryInfoView", vm);
        }

        public ActionResult LogLink(string item)
        {
            return Log(new LogVM()
            {
                FilterOnSSVM = item.Split('¤')[1],
            });
        }

        public ActionResult WorkInfoLink(string item)
        {
            return WorkInfo(new WorkInfoVM()
            {
                Filter = item,
            });
        }


        private static List<string> _classenames = new List<string>();
        private static HashSet<string> _classesThatWillBeLimited = new HashSet<string>();

        public ActionResult Data()
        {
            // A model class list is taken from an EcoSpace borrowed for the running App0 model
            // version. The finally block returns it even if the view call throws.
            var app = ACApplication.GetStartedAndRunningFromDatabaseIdentity(EcoSpace, DatabaseIdentity.App0);

            DefaultEcoSpace space = RunningModelEcoSpaceBase.Borrow(app.GetCurrentCheckSumstring(),
                                            () => app.CurrentVersion.ModlrFile, "", Eco.MVC.MapPathService.GetDataDirectory());
            
            // The lock guards both static collections, because concurrent requests can see a new
            // checksum at the same time.
            lock (_classenames)
            {
                if (app.GetCurrentCheckSumstring() != _checksumstring)
                {
                    _checksumstring = app.GetCurrentCheckSumstring();
                    _classenames.Clear();
                    _classesThatWillBeLimited.Clear();
                    foreach (Eco.UmlRt.IClass c in space.TypeSystem.AllClasses)
                    {
                        // Only concrete, explicit, persistent classes are listed. Those with more
                        // than 30 structural features are marked as limited.
                        if (!c.IsAbstract && !c.IsImplicit && c.Persistent)
                        {
                            _classenames.Add(c.Name);
                            if (c.AllStructuralFeatures.Count > 30)
                                _classesThatWillBeLimited.Add(c.Name);
                        }
                    }
                    _classenames.Sort();
                }
            }

            try
            {
                // The view receives the shared static collections themselves, which a later
                // rebuild clears and refills.
                var vm = new VMClassesInA0OrAdmin
                {
                    Classenames = _classenames,
                    ClassesThatWillBeLimited = _classesThatWillBeLimited,
                    Header = "Classes in A0",
                    DB = "A0",
                    ShowQueryWinLink = true
                };

                return View("DataView", vm);

            }
            finally
            {
                RunningModelEcoSpaceBase.ReturnEcoSpace(space);
            }

        }

        public ActionResult DataAdmin()
        {
            var classNames = new List<string>();
            var classesThatWillBeLimited = new HashSet<string>();

                // The list comes from the admin EcoSpace's own type system and is rebuilt on every
                // request without caching. Non-persistent classes are included here, unlike in
                // Data.
                foreach (Eco.UmlRt.IClass c in EcoSpace.TypeSystem.AllClasses)
                {
                    if (!c.IsAbstract && !c.IsImplicit)
                    {
                        classNames.Add(c.Name);
                        if (c.AllStructuralFeatures.Count > 30)
                            classesThatWillBeLimited.Add(c.Name);
                    }
                }

            classNames.Sort();

            var vm = new VMClassesInA0OrAdmin
            {
                Classenames = classNames,
                ClassesThatWillBeLimited = new HashSet<string>(),
                Header = "Classes in Admin",
                DB = "Admin"
            };

            return View("DataView", vm);
        }

        private void RefreshAuformCacheIfNeeded(ACApplication app)
        {

        }

    }
}
