/*
 * Carries the data of a server-side job run to whoever handles the events, and sends e-mail over
 * SMTP. A run starts in CommonServerSideJob_Run, which selects objects by OCL and sends each down
 * one of three paths: deleting tickets, running async tickets, or RunOneViewObjectCombination. The
 * last path builds the viewmodel on the object and copies the job's variables into it. It then
 * runs the root actions and raises events from the reserved columns. touchCount is passed by ref
 * down the whole chain and summed. The running-ticket and running-job lists belong to the caller
 * and are changed only under a lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;

namespace MDriven.MDrivenServer
{
    /// <summary>
    /// RaiseWhatTheViewModelAsksFor fills this from the KPI columns, and DatabaseIdentity holds the
    /// slot name such as "A0", not the enum.
    /// </summary>
    public class KPICreateArgs : EventArgs
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
        public string DatabaseIdentity { get; set; }
        public string GroupName { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Log arrives already prefixed with the tag given to the constructor.
    /// </summary>
    public class LogArgs : EventArgs
    {
        public string Log { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// RaiseWhatTheViewModelAsksFor fills only the address, subject and body fields, and leaves the
    /// host, port, password and login fields at their defaults for the event's handler.
    /// </summary>
    public class EmailSettings
    {
        public bool HostSsl { get; set; }
        public string Host { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public int HostPort { get; set; }
        public string HostPwd { get; set; }
        public string FromToUseAsLogin { get; set; }
        public string From { get; set; }
        public string FromPresentation { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// The settings object starts non-null, so handlers can fill it in place.
    /// </summary>
    public class EmailArgs : EventArgs
    {
        public EmailSettings EmailSettings { get; set; } = new EmailSettings();
    }

    public class RealtimeSubscribeArgs : EventArgs
    {
        public string RealtimeHub { get; set; }
        public string EventGuid { get; set; }
        public string EventCookie { get; set; }
    }

    /// <summary>
    /// EventRemoveAfterSend is true only for the text "true" in any letter case.
    /// </summary>
    public class RealtimeTriggerArgs : EventArgs
    {
        public string EventGuid { get; set; }
        public string EventData { get; set; }
        public bool EventRemoveAfterSend { get; set; }
    }

    /// <summary>
    /// One subscription row of a cache manifest. membername is a member name or one of the markers
    /// "**deleted" and "**allinstances", and id is empty for allinstances rows.
    /// </summary>
    public class ManifestRow
    {
        public string id { get; set; }
        public string classname { get; set; }
        public string membername { get; set; }
    }

    public static class Emailer
    {
        /// <summary>Sends the e-mail through the SMTP host the settings name.</summary>
        public static void SendEmail(EmailSettings settings)
        {
            // The using declaration disposes the client when the method ends, whether or not the
            // send succeeds.
            using var client = new System.Net.Mail.SmtpClient(settings.Host, settings.HostPort) { EnableSsl = settings.HostSsl, UseDefaultCredentials = settings.UseDefaultCredentials };
            // Credentials are set only when default credentials are off and a password is given,
            // and FromToUseAsLogin is the user name.
            if (!settings.UseDefaultCredentials && !string.IsNullOrEmpty(settings.HostPwd))
                client.Credentials = new System.Net.NetworkCredential(settings.FromToUseAsLogin, settings.HostPwd);
            var msg = new System.Net.Mail.MailMessage { From = new System.Net.Mail.MailAddress(settings.From, settings.FromPresentation), Subject = settings.Subject, Body = settings.Body };
            // Addresses may be split by ';' or ','. For example, "a@x; b@y," gives "a@x" and "b@y"
            // after trimming, and a null list adds nothing.
            foreach (var to in (settings.To ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.To.Add(to.Trim());
            foreach (var cc in (settings.Cc ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.CC.Add(cc.Trim());
            foreach (var bcc in (settings.Bcc ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.Bcc.Add(bcc.Trim());
            client.Send(msg);
        }
    }

    /// <summary>
    /// Runs server-side jobs: the job's OCL picks objects, its viewmodel's root actions run on each, and
    /// what the viewmodel asks for through its reserved root columns is raised as events: EmailTo,
    /// EmailCc, EmailBcc, EmailSubject, EmailBody, EmailFrom (an e-mail), KPIName, KPIValue, KPIGroup (a
    /// KPI value), RealtimeSubscribeHub, RealtimeSubscribeEventGuid, RealtimeSubscribeCookie (a realtime
    /// subscription) and RealtimeTriggerEventGuid, RealtimeTriggerData, RealtimeTriggerRemoveAfterSend (a
    /// realtime event). Jobs named SysAsyncTicket_AutoChecker run the async tickets they select, and
    /// SysAsyncTicket_AutoCheckerTicketDelete deletes the tickets it selects.
    /// </summary>
    public class CommonServerSideJobActions
    {
        /// <summary>
        /// The event is raised with StartNotSTop true before an async ticket's run and false after
        /// it, and the false event fires even when the run throws.
        /// </summary>
        public class OnTimerArgs : EventArgs
        {
            public string ViewModelName { get; set; }
            public bool StartNotSTop { get; set; }
        }

        private readonly string _tagForLogging;

        public CommonServerSideJobActions(string tagForLogging) { _tagForLogging = tagForLogging; }

        public event EventHandler<KPICreateArgs> OnKPICreate;
        public event EventHandler<LogArgs> OnLog;
        public event EventHandler<EmailArgs> OnSendEmail;
        public event EventHandler<RealtimeSubscribeArgs> OnRealtimeSubscribe;
        public event EventHandler<RealtimeTriggerArgs> OnRealtimeTrigger;
        public event EventHandler<OnTimerArgs> OnTimer;

        /// <summary>
        /// Does nothing when no handler is attached to OnLog.
        /// </summary>
        private void Log(string text, Exception e = null) => OnLog?.Invoke(this, new LogArgs { Log = _tagForLogging + text, Exception = e });

        /// <summary>Gives each variable of the second list that the first list has the first list's value; adds those it lacks.</summary>
        public static void MergeVariablesBasedOnNameFromFirstToSecond(IExternalVariableList from, IExternalVariableList to)
        {
            // Either list being null makes the merge a no-op.
            if (from == null || to == null) return;
            foreach (var v in from)
            {
                // Names match by exact, case-sensitive comparison, and only the first match in the
                // target gets the value.
                var target = to.FirstOrDefault(t => t.Name == v.Name);
                // A name missing from the target is added only when the target is an
                // IModifiableVariableList. Otherwise that variable is skipped.
                if (target != null) target.Element.AsObject = v.Element?.AsObject;
                else (to as IModifiableVariableList)?.Add(v.Name, new Eco.Handles.Element(v.Element?.AsObject, v.StaticUmlType));
            }
        }

        /// <summary>Runs the viewmodel's root actions; a failing action is logged and its changes are not counted. The caller saves.</summary>
        public void ExecuteAllRootClassActionsOnViewModel_OnFailWriteToModel_SkipSaving(DefaultEcoSpace es, VMClass vmc, DatabaseIdentity dbid, ref int touchCount)
        {
            var self = vmc.Content as IElement;
            var vars = es.VariableFactory.CreateVariableList();
            // This merge runs from the viewmodel into a fresh list. RunOneViewObjectCombination
            // first merged the job's variables into the viewmodel, so job values reach the actions
            // through both merges.
            MergeVariablesBasedOnNameFromFirstToSecond(vmc.ViewModelClass.ViewModel.GetIExternalVariableList(), vars);
            // Actions run in their listed order, and a throwing action is logged while the next
            // one still runs.
            foreach (var action in vmc.Actions)
            {
                try
                {
                    es.ActionLanguage.Evaluate(self, action.Eal, vars);
                }
                catch (Exception e)
                {
                    Log("Action " + action.Name + " of " + vmc.ViewModelClass.Name + " failed on " + (vmc.Content as IEcoObject)?.ExternalId(), e);
                }
            }
            // This counts every object dirty in the space at this point, whichever step dirtied
            // it.
            touchCount += es.DirtyList.AllDirtyObjects().Count;
            // The events are raised after the actions, so the reserved columns show what the
            // actions produced.
            RaiseWhatTheViewModelAsksFor(vmc, dbid);
        }

        private void RaiseWhatTheViewModelAsksFor(VMClass vmc, DatabaseIdentity dbid)
        {
            // Refreshes the members so the columns read below reflect the object's current values.
            vmc.EnsureMembersAreUpToDate(out _);
            // Col returns null when the column is absent. A present column that is not a native
            // attribute, or whose value is null, gives "" because Convert.ToString turns null into
            // empty. Invariant culture keeps 2.5 as "2.5" on any server locale.
            string Col(string name) => vmc.AsDictionary.TryGetValue(name, out var v)
                ? Convert.ToString((v as VMNativeTypeAttribute)?.Value, System.Globalization.CultureInfo.InvariantCulture)
                : null;
            // An e-mail is raised only when EmailTo has text, and the other fields may be null.
            if (!string.IsNullOrEmpty(Col("EmailTo")))
            {
                var settings = new EmailSettings
                {
                    To = Col("EmailTo"),
                    Cc = Col("EmailCc"),
                    Bcc = Col("EmailBcc"),
                    Subject = Col("EmailSubject"),
                    Body = Col("EmailBody"),
                    From = Col("EmailFrom")
                };
                OnSendEmail?.Invoke(this, new EmailArgs { EmailSettings = settings });
            }
            if (!string.IsNullOrEmpty(Col("KPIName")))
            {
                OnKPICreate?.Invoke(this, new KPICreateArgs
                {
                    Time = DateTime.Now,
                    Name = Col("KPIName"),
                    GroupName = Col("KPIGroup"),
                    Value = Convert.ToDouble(Col("KPIValue") ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                    DatabaseIdentity = AppCompleteGenericCommon.Common.GetDBIdentityString(dbid)
                });
            }
            if (!string.IsNullOrEmpty(Col("RealtimeSubscribeEventGuid")))
            {
                OnRealtimeSubscribe?.Invoke(this, new RealtimeSubscribeArgs
                {
                    RealtimeHub = Col("RealtimeSubscribeHub"),
                    EventGuid = Col("RealtimeSubscribeEventGuid"),
                    EventCookie = Col("RealtimeSubscribeCookie")
                });
            }
            // A trigger is raised only when the event guid column has text. For the remove flag,
            // "True" gives true and "1" gives false.
            if (!string.IsNullOrEmpty(Col("RealtimeTriggerEventGuid")))
            {
                OnRealtimeTrigger?.Invoke(this, new RealtimeTriggerArgs
                {
                    EventGuid = Col("RealtimeTriggerEventGuid"),
                    EventData = Col("RealtimeTriggerData"),
                    EventRemoveAfterSend = string.Equals(Col("RealtimeTriggerRemoveAfterSend"), "true", StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        /// <summary>An object's key, as the commit history and cache tables name objects.</summary>
        private static string KeyOf(IObject o) => o.ExternalId().Split('!')[1];

        /// <summary>
        /// What the viewmodel shows, as the cache invalidation subscribes to it: each object shown
        /// (**deleted), each column that is a plain self.Member navigation, each nested list of
        /// self.Member, and the class of each nested list of allInstances (**allinstances).
        /// </summary>
        public List<ManifestRow> HandleMDrivenCache_UpdateOrCreateManifest(DefaultEcoSpace es, VMClass vmc)
        {
            var rows = new List<ManifestRow>();
            // Runs recursively through nested rows, so each object shown at any depth adds its own
            // rows. Rows are not de-duplicated, so an object shown twice appears twice.
            void Add(VMClass c)
            {
                if (c.Content is IObject shown)
                    rows.Add(new ManifestRow { id = KeyOf(shown), classname = shown.UmlClass.Name, membername = "**deleted" });
                if (c.Content is IObject o)
                    foreach (var col in c.Columns)
                    {
                        // "self.Name" gives the member "Name". "self.Name.Length" has a dot, so
                        // the check below fails and the column adds no row.
                        var member = col.Ocl?.StartsWith("self.") == true ? col.Ocl.Substring(5) : null;
                        if (member != null && member.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                            rows.Add(new ManifestRow { id = KeyOf(o), classname = o.UmlClass.Name, membername = member });
                    }
                foreach (var n in c.NestedLists)
                {
                    // The match is anchored at the start and ignores case.
                    // "Person.allInstances->select(...)" gives the class "Person" with an empty
                    // id.
                    var extent = System.Text.RegularExpressions.Regex.Match(n.Definition.Ocl ?? "", @"^(\w+)\.allInstances", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (extent.Success)
                        rows.Add(new ManifestRow { id = "", classname = extent.Groups[1].Value, membername = "**allinstances" });
                    // Nested lists get no character check. "self.Orders->select(x|x.Open)" gives
                    // the member "Orders->select(x|x.Open)".
                    if (c.Content is IObject owner && n.Definition.Ocl?.StartsWith("self.") == true)
                        rows.Add(new ManifestRow { id = KeyOf(owner), classname = owner.UmlClass.Name, membername = n.Definition.Ocl.Substring(5) });
                    foreach (var r in n.Rows) Add(r);
                }
            }
            Add(vmc);
            return rows;
        }

        /// <summary>Runs the job on the objects its OCL gives, at most maxAnswers of them, and saves; the count of objects run is returned.</summary>
        public int CommonServerSideJob_Run(ref int touchCount, IModifiableVariableList vars, DefaultEcoSpace es, string ocl, int maxAnswers, string vmName,
            DatabaseIdentity dbid, List<string> runningAsyncTickets, List<string> runningNormals)
        {
            // The OCL runs with no root object, and ToList fixes the set first, so deleting or
            // changing objects in the loop does not change which objects are visited.
            var objects = es.OclPs.Execute(null, ocl, vars).Take(maxAnswers).ToList();
            foreach (var obj in objects)
            {
                // The job names are compared exactly, including letter case.
                if (vmName == "SysAsyncTicket_AutoCheckerTicketDelete")
                {
                    // Each deleted ticket adds one touch, and the deletions are saved by the
                    // UpdateDatabase after the loop.
                    obj.Delete();
                    touchCount++;
                }
                else if (vmName == "SysAsyncTicket_AutoChecker")
                    RunAsyncTicket(ref touchCount, vars, es, dbid, obj, runningAsyncTickets);
                else
                {
                    // The job's name stays in the shared list while it runs. Remove takes out one
                    // occurrence, so two concurrent runs of the same job each keep their own entry
                    // until they end.
                    lock (runningNormals) runningNormals.Add(vmName);
                    try { RunOneViewObjectCombination(ref touchCount, vars, es, vmName, dbid, obj); }
                    finally { lock (runningNormals) runningNormals.Remove(vmName); }
                }
            }
            // An exception from a normal run leaves the loop before this save, and the objects
            // after it are not run. Runs already done were saved by RunOneViewObjectCombination.
            es.UpdateDatabase();
            // The count is of objects selected, including tickets skipped because their root was
            // already running.
            return objects.Count;
        }

        /// <summary>Runs the viewmodel a ticket names on the object its RootId names, then marks the ticket done.</summary>
        private void RunAsyncTicket(ref int touchCount, IModifiableVariableList vars, DefaultEcoSpace es, DatabaseIdentity dbid, IObject ticket, List<string> runningAsyncTickets)
        {
            var vmName = ticket.Properties["ViewModel"].GetValue() as string;
            var rootId = ticket.Properties["RootId"].GetValue() as string;
            lock (runningAsyncTickets)
            {
                // A ticket whose RootId is already running returns at once without being marked
                // Done.
                if (runningAsyncTickets.Contains(rootId)) return;
                runningAsyncTickets.Add(rootId);
            }
            OnTimer?.Invoke(this, new OnTimerArgs { ViewModelName = vmName, StartNotSTop = true });
            try
            {
                // A missing root or viewmodel is only logged, and the ticket is still marked Done
                // below.
                var root = es.ExternalIds.ObjectForId(rootId);
                if (root == null) Log("Async ticket for missing object " + rootId);
                else if (ViewModelDefinitionsInApplication.ViewModelFromName(vmName, es) == null) Log("Async ticket for missing viewmodel " + vmName);
                else RunOneViewObjectCombination(ref touchCount, vars, es, vmName, dbid, root);
                // Done is set only when the run did not throw. An exception skips it and
                // propagates after the finally clears the running entry.
                ticket.Properties["Done"].SetValue(DateTime.Now);
                es.UpdateDatabase();
            }
            finally
            {
                OnTimer?.Invoke(this, new OnTimerArgs { ViewModelName = vmName, StartNotSTop = false });
                lock (runningAsyncTickets) runningAsyncTickets.Remove(rootId);
            }
        }

        /// <summary>Runs the viewmodel's root actions on one object and saves what they changed.</summary>
        public void RunOneViewObjectCombination(ref int touchCount, IModifiableVariableList vars, DefaultEcoSpace es, string vmName, DatabaseIdentity dbid, IObject root)
        {
            // The using disposes the viewmodel when the method ends, and a null from
            // CreateFromViewModel throws instead.
            using var vmc = ViewModelHelper.CreateFromViewModel(vmName, es, root) ?? throw new Exception("No viewmodel named " + vmName);
            // The job's variables go into the viewmodel's external variables before any action
            // runs.
            MergeVariablesBasedOnNameFromFirstToSecond(vars, vmc.ViewModelClass.ViewModel.GetIExternalVariableList());
            ExecuteAllRootClassActionsOnViewModel_OnFailWriteToModel_SkipSaving(es, vmc, dbid, ref touchCount);
            // Each object's changes are saved on their own, before the success log line.
            es.UpdateDatabase();
            Log("Ran " + vmName + " on " + root.ExternalId());
        }
    }
}
