/*
 * Serves one data slot whose EcoSpace is supplied by TheA0EcoSpaceProvider, adding admin tools on
 * top of the base DataController: per-class instance statistics as a view or a downloadable XML
 * file, evaluation of OCL-PS queries, and manual runs of a server-side job on one object.
 * OclPsFromSS and ExecuteOneJobManuallyAction read a job's configuration from a borrowed admin
 * EcoSpace, return that space in a finally block, and pass the copied strings on to OclPS or
 * ExecuteOneJobManually. Those two do the work in the slot's own EcoSpace. Rows produced by OclPS
 * link back to Display and, when a job is being inspected, to ExecuteOneJobManuallyAction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Eco.MVC;
using Eco.Handles;
using Eco.ViewModel.Models;
using Microsoft.Extensions.Caching.Memory;
using Eco.ViewModel;
using AppCompleteGeneric.Model;
using Eco.ObjectRepresentation;
using Microsoft.AspNetCore.Mvc;
using MDriven.MDrivenServer;
using MDriven.MDrivenServer.Model.AppComplete;

namespace AppCompleteGeneric.Controllers
{
    public class Data_A0Controller : DataController
    {
        public Data_A0Controller(IMemoryCache memoryCache) : base(memoryCache)
        {
            //here we wire up which provider to use
            EcoSpaceProvider = new TheA0EcoSpaceProvider();
        }

        /// <summary>
        /// returns info about the running model in the admin manner
        /// </summary>
        protected override void UpdateInfoAboutConnection()
        {
            // Info is the text TheA0EcoSpaceProvider builds on each borrow from the database
            // identity, version number, uploader and checksum.
            ViewBag.InfoAboutConnection = (EcoSpaceProvider as TheA0EcoSpaceProvider).Info;
        }

        string GetValidLinkHtml(IObject objref)
        {
            // Links to the Display action with the object's external id and a view named MDrAF_
            // plus the class name, so an object of class Order opens with view MDrAF_Order.
            return "<a href='Data_A0/Display/" + objref.ExternalId() + "?view=MDrAF_" + objref.UmlClass.Name + "'>" + objref.ExternalId() + "</a>";
        }

        public ActionResult InstanceStats(string id, string membername = "")
        {
            // ProduceStatsFile passes a class name in the id position with an empty member name,
            // so id is looked up as a class name here.
            StatsVM stats = AppCompleteGenericPMP.LookUpStatValuesForMember(EcoSpace, id, membername);
            return View(stats);
        }

        public ActionResult ProduceStatsFile()
        {
            // Starts from an empty root so each class can append one stat element; the catch below
            // replaces the whole document.
            XDocument document = XDocument.Parse("<root/>");
            try
            {
                List<StatsVM> data = new List<StatsVM>();
                // One stat element per class in the type system, holding the class name and
                // instance count, plus one link element per multilink with its max and average.
                foreach (Eco.UmlRt.IClass lsClass in EcoSpace.TypeSystem.AllClasses)
                {
                    var stat = AppCompleteGenericPMP.LookUpStatValuesForMember(EcoSpace,
                        lsClass.Name, "");
                    data.Add(stat);
                    var xstat = new XElement("stat");
                    document.Root.Add(xstat);
                    xstat.Add(new XAttribute("classname", stat.ClassName));
                    xstat.Add(new XAttribute("count", stat.Count));
                    foreach (var ml in stat.Multilinks)
                    {
                        var xml = new XElement("link");
                        xstat.Add(xml);
                        xml.Add(new XAttribute("name", ml.Name));
                        xml.Add(new XAttribute("max", ml.Max));
                        xml.Add(new XAttribute("avg", ml.Avg));

                    }
                }
            }
            catch (Exception e)
            {
                // Any exception discards the stats gathered so far and returns a root holding only
                // the message, so the download still arrives as an XML file.
                document = new XDocument(new XElement("root", "(Evolve DB? Only verified with SQLServer): " + e.Message));
            }
            string fileName = "MDrivenServerDataStats.xml";
            string mimeType = "text/xml";
            // Encoding.Unicode writes UTF-16 little-endian bytes, offered for download under the
            // fixed file name with a text/xml type.
            return File(Encoding.Unicode.GetBytes(document.ToString()), mimeType, fileName);
        }

        public ActionResult OclPsFromSS(string id)
        {
            OclPSVM m = new OclPSVM() { };
            // Job definitions live in the admin EcoSpace, which is borrowed here and must be
            // returned in the finally block whatever happens.
            var themainobjspace= AppCompleteAdminEcoSpace.Borrow(true);
            try
            { 
            // id is the external id of a ServerSideViewModel; when no object is found, ?. yields
            // null and m stays empty, so OclPS shows only the empty form.
            var ss = (ServerSideViewModel)themainobjspace.ExternalIds.ObjectForId(id)?.GetValue();
            if (ss != null)
            {
                m.OclPS = ss.OclEffective;

                #region Run in context of ACApp to get variables that is defined by the main app - admin does not have any variable space definitions...
                // Application-level variables come first and the job's own are appended after a
                // line break; with application "a: Integer" and job "b: String" the result is two
                // lines, and when either side is empty no separator is added.
                string vars = ss.ACApplication.Variables?.Trim();
                    if (!String.IsNullOrEmpty(vars) && !String.IsNullOrEmpty(ss.Variables))
                        vars += "\r\n";
                    vars += ss.Variables;
                    m.Variables = vars;

                    string pe = ss.ACApplication.PreEAL?.Trim();
                    // Pre-EAL is joined the same way but with ";" before the line break, so the
                    // application's statements and the job's run as one sequence, application
                    // first.
                    if (!String.IsNullOrEmpty(pe) && !String.IsNullOrEmpty(ss.PreEAL))
                        pe += ";\r\n";
                    pe += ss.PreEAL;
                    m.PreEAL = pe;

                    #endregion
                    // A job without MaxAnswers is paged at 100 rows.
                    m.MaxPerPage = (ss.MaxAnswers != null) ? ss.MaxAnswers.Value : 100;
                    m.ServerSideJobInspected = ss.Name;
                    m.CachedAndAutoUpdated = ss.CachedAndAutoUpdated;
                    m.CacheInvalidationEnabled = ss.ACApplication.CacheInvalidationEnabled;
                }
            }
            finally
            {
                // Everything OclPS needs was copied into m as strings before the admin space is
                // returned, so OclPS works only in this controller's EcoSpace.
                AppCompleteAdminEcoSpace.BorrowedReturn(themainobjspace);
            }
            return OclPS(m);
        }

        /// <summary>
        /// Evaluates an OCL-PS expression on the slot's data, with the variables and pre-EAL given, and
        /// shows one page of the answers, each linked to its object and, for a job, to a manual run.
        /// </summary>
        public ActionResult OclPS(OclPSVM m)
        {
            UpdateInfoAboutConnection();
            m.Results = new List<List<ResultCell>>();
            if (!string.IsNullOrEmpty(m.OclPS))
            {
                // Variables are declared first, pre-EAL may then assign them, and the OCL-PS
                // expression sees the result; each runs with no context object.
                IModifiableVariableList vars = EcoSpace.VariableFactory.CreateVariableList();
                List<string> incomingVariables = new List<string>();
                // Each non-empty line, split on CRLF or LF, is read as one variable declaration
                // and added to vars.
                if (m.Variables != null)
                    foreach (var line in m.Variables.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        Eco.ViewModel.Runtime.ViewModel.InterpretStringAsVariableDeclaration(EcoSpace.TypeSystem, line, incomingVariables, vars);
                if (!string.IsNullOrEmpty(m.PreEAL))
                    EcoSpace.ActionLanguage.Evaluate(null, m.PreEAL, vars);
                var answers = EcoSpace.OclPs.Execute(null, m.OclPS, vars).ToList();
                // Page numbers below 1 count as 1; with 100 per page, page 3 skips 200 answers and
                // shows answers 201 to 300.
                var page = Math.Max(1, m.Page);
                // The header counts all answers, not only the rows on this page.
                m.Header = answers.Count + " objects, page " + page;
                foreach (IObject obj in answers.Skip((page - 1) * m.MaxPerPage).Take(m.MaxPerPage))
                {
                    // First cell is the raw HTML link to the object, second its class name as
                    // plain text.
                    var row = new List<ResultCell> { new ResultCell { IsRaw = true, Value = GetValidLinkHtml(obj) }, new ResultCell { Value = obj.UmlClass.Name } };
                    // The run-job link appears only when a job name is set, passing the object's
                    // external id as root and the job name as view to ExecuteOneJobManuallyAction.
                    if (!string.IsNullOrEmpty(m.ServerSideJobInspected))
                        row.Add(new ResultCell { IsRaw = true, Value = "<a href='Data_A0/ExecuteOneJobManuallyAction/" + obj.ExternalId() + "?view=" + m.ServerSideJobInspected + "'>Run job</a>" });
                    m.Results.Add(row);
                }
            }
            return View("OclPS", m);
        }

        public ActionResult ExecuteOneJobManuallyAction(string id, string view)
        {
            ExecuteOneJobManuallyM m = new ExecuteOneJobManuallyM() { };

            // The job is found by name among all ServerSideViewModel instances in the admin space;
            // the first match wins.
            var themainobjspace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                ServerSideViewModel ss = null;
                foreach (ServerSideViewModel serverSide in themainobjspace.Extents.AllInstances<ServerSideViewModel>())
                {
                    if (serverSide.Name == view)
                    {
                        ss = serverSide;
                        break;
                    }
                }
                // With no match the model keeps null fields and is still passed on.
                if (ss != null)
                {
                    // Working with configuration
                    m.Variables = ss.Variables;
                    m.PreEAL = ss.PreEAL;
                    m.ServerSideJobInspected = view;
                    // id is the external id of the object the job is to run on, resolved later in
                    // the slot's EcoSpace.
                    m.ServerSideJobRootID = id;
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(themainobjspace);
            }

            return ExecuteOneJobManually(m);
        }

        public ActionResult ExecuteOneJobManually(ExecuteOneJobManuallyM executemodel)
        {
            executemodel.Output = new List<string>();
            IModifiableVariableList vars = EcoSpace.VariableFactory.CreateVariableList();
            List<string> IncomingVariables = new List<string>();
            
            if (executemodel.Variables != null)
            {
                // Declarations are split only on CRLF here, so text with bare LF line endings
                // arrives as one line.
                var lines = executemodel.Variables.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    Eco.ViewModel.Runtime.ViewModel.InterpretStringAsVariableDeclaration(EcoSpace.TypeSystem, line, IncomingVariables, vars);
                }
            }

            if (!string.IsNullOrEmpty(executemodel.PreEAL))
            {
                EcoSpace.ActionLanguage.Evaluate(
                    null,
                    executemodel.PreEAL,
                    vars);
            }

            // The root object is resolved in the slot's EcoSpace; when the lookup yields null the
            // job is not run and Output stays empty.
            IObject root = EcoSpace.ExternalIds.ObjectForId(executemodel.ServerSideJobRootID);
            if (root != null)
            {
                try
                {

                    // countdirty is passed by ref to the job runner and reported once it returns.
                    int countdirty = 0;
                    CommonServerSideJobActions ssjobs = new CommonServerSideJobActions("ExecuteManually");
                    // Each log message is appended to Output, followed, when an exception is
                    // attached, by its message and stack trace and by the inner exception's stack
                    // trace.
                    ssjobs.OnLog += (s, args) =>
                    {

                    executemodel.Output.Add(args.Log);
                        if (args.Exception != null)
                        {
                        executemodel.Output.Add("EXCEPTION");
                        executemodel.Output.Add(args.Exception.Message);
                        executemodel.Output.Add(args.Exception.StackTrace);
                            if (args.Exception.InnerException != null)
                            {
                                executemodel.Output.Add("INNEREXCEPTION");
                            executemodel.Output.Add(args.Exception.InnerException.StackTrace);
                            }
                        }
                    };
                    // Each email the job raises is recorded in Output with its host and its To, Cc
                    // and Bcc fields.
                    ssjobs.OnSendEmail += (s, args) =>
                    {
                    executemodel.Output.Add("EmailSend Blocked in ExecuteManually Host:" + args.EmailSettings.Host);
                    executemodel.Output.Add("EmailSend Blocked in ExecuteManually To:" + args.EmailSettings.To);
                    executemodel.Output.Add("EmailSend Blocked in ExecuteManually CC:" + args.EmailSettings.Cc);
                    executemodel.Output.Add("EmailSend Blocked in ExecuteManually Bcc:" + args.EmailSettings.Bcc);
                    };
                    // Runs the named job once for the root object with the variables prepared
                    // above, against the MDrivenSolutionModel database identity.
                    ssjobs.RunOneViewObjectCombination(ref countdirty, vars, EcoSpace, executemodel.ServerSideJobInspected, DatabaseIdentity.MDrivenSolutionModel, root);

                executemodel.Output.Add("ExecuteManually Done, count dirty:" + countdirty);
                }
                finally
                {
                }
            }
            return View("ExecuteOneJobManually", executemodel);
        }

    }

    /// <summary>
    /// Carries the job name, root object id, variable text and pre-EAL text in, and the collected
    /// log lines out.
    /// </summary>
    public class ExecuteOneJobManuallyM
    {
        public string Variables { get; set; }
        public string PreEAL { get; set; }
        public string ServerSideJobInspected { get; set; }
        public string ServerSideJobRootID { get; set; }
        /// <summary>
        /// ExecuteOneJobManually replaces this with a new list at the start of each run.
        /// </summary>
        public List<string> Output { get; set; }
    }

    public class OclPSVM
    {
        public string OclPS { get; set; }
        public string Variables { get; set; }
        public string SQL { get; set; }
        public string Header { get; set; }
        public string PreEAL { get; set; }
        public string ServerSideJobInspected { get; set; }
        /// <summary>
        /// These defaults give the first page of 100 rows when a request does not supply them.
        /// </summary>
        public int MaxPerPage { get; set; } = 100;
        public int Page { get; set; } = 1;
        public List<List<ResultCell>> Results { get; set; }

        public bool CachedAndAutoUpdated { get; set; }
        /// <summary>
        /// The internal setter lets code in this assembly, such as OclPsFromSS, set the flag.
        /// </summary>
        public bool CacheInvalidationEnabled { get; internal set; }
    }

    public class ResultCell
    {
        /// <summary>
        /// True when Value holds HTML markup built by the controller, such as links, rather than
        /// plain text.
        /// </summary>
        public bool IsRaw { get; set; }
        public string Value { get; set; }
    }
}
