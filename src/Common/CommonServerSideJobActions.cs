using System;
using System.Collections.Generic;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;

namespace MDriven.MDrivenServer
{
    public class KPICreateArgs : EventArgs
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
        public string DatabaseIdentity { get; set; }
        public string GroupName { get; set; }
        public string Name { get; set; }
    }

    public class LogArgs : EventArgs
    {
        public string Log { get; set; }
        public Exception Exception { get; set; }
    }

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

    public class RealtimeTriggerArgs : EventArgs
    {
        public string EventGuid { get; set; }
        public string EventData { get; set; }
        public bool EventRemoveAfterSend { get; set; }
    }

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
            using var client = new System.Net.Mail.SmtpClient(settings.Host, settings.HostPort) { EnableSsl = settings.HostSsl, UseDefaultCredentials = settings.UseDefaultCredentials };
            if (!settings.UseDefaultCredentials && !string.IsNullOrEmpty(settings.HostPwd))
                client.Credentials = new System.Net.NetworkCredential(settings.FromToUseAsLogin, settings.HostPwd);
            var msg = new System.Net.Mail.MailMessage { From = new System.Net.Mail.MailAddress(settings.From, settings.FromPresentation), Subject = settings.Subject, Body = settings.Body };
            foreach (var to in (settings.To ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.To.Add(to.Trim());
            foreach (var cc in (settings.Cc ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.CC.Add(cc.Trim());
            foreach (var bcc in (settings.Bcc ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) msg.Bcc.Add(bcc.Trim());
            client.Send(msg);
        }
    }

    /// <summary>
    /// Runs server-side jobs: the job's OCL picks objects, its viewmodel's actions run on each, and what
    /// the actions ask for (log, e-mail, KPI, realtime, timers) is raised as events.
    /// </summary>
    public class CommonServerSideJobActions
    {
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

        public static void MergeVariablesBasedOnNameFromFirstToSecond(IExternalVariableList from, IExternalVariableList to)
            => throw new NotImplementedException("MergeVariablesBasedOnNameFromFirstToSecond");

        public void ExecuteAllRootClassActionsOnViewModel_OnFailWriteToModel_SkipSaving(DefaultEcoSpace es, VMClass vmc, DatabaseIdentity dbid, ref int touchCount)
            => throw new NotImplementedException("ExecuteAllRootClassActionsOnViewModel_OnFailWriteToModel_SkipSaving");

        public List<ManifestRow> HandleMDrivenCache_UpdateOrCreateManifest(DefaultEcoSpace es, VMClass vmc)
            => throw new NotImplementedException("HandleMDrivenCache_UpdateOrCreateManifest");

        public int CommonServerSideJob_Run(ref int touchCount, IModifiableVariableList vars, DefaultEcoSpace es, string ocl, int maxAnswers, string vmName, DatabaseIdentity dbid, List<string> runningAsyncTickets, List<string> runningNormals)
            => throw new NotImplementedException("CommonServerSideJob_Run");

        public void RunOneViewObjectCombination(ref int touchCount, IModifiableVariableList vars, DefaultEcoSpace es, string vmName, DatabaseIdentity dbid, IObject root)
            => throw new NotImplementedException("RunOneViewObjectCombination");
    }
}
