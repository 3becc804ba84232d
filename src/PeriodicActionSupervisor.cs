using System;
using System.Collections.Generic;
using System.Linq;
using AppCompleteGenericCommon;
using Eco.Handles;
using Eco.Support;
using MDriven.MDrivenServer;
using Eco.Persistence;

namespace AppCompleteGeneric
{
    /// <summary>
    /// A singleton utilized to run the PeriodicActionWatcherAndHealth.Watch(); once in while
    /// </summary>
    public class PeriodicActionSupervisor

    {
        static PeriodicActionSupervisor()
        {
            
        }

        /// <summary>
        /// Timer event generator that trigger the Watch.
        /// </summary>
        public System.Timers.Timer _timer;
        
        private static DateTime _lastRun = DateTime.MinValue;
       
        private static DateTime _starttime;
        public static DateTime GetStartTime()
        {
            return _starttime;
        }

        private static int _pulse = 3000;

        private static int _insidewatch = 0;

        private static int _insidetimer = 0;

        private static PeriodicActionSupervisor _PeriodicActionSupervisor;
        private static List<object> _locksemphorForCreationOfPeriodicActionSupervisor = new List<object>();


        /// <summary>
        /// Starts the pulse timer and checks for a pending password reset file
        /// </summary>
        private void StartTheBackgroundTimer()
        {
            Common.CentralLogging("********************************");
            Common.CentralLogging("********************************");
            Common.CentralLogging("*******In OnStart.**************");
            Common.CentralLogging("********************************");
            Common.CentralLogging("********************************");
            
            // The handler is static, so each new instance replaces the subscription instead of adding one.
            Eco.Support.TypeSupport.EcoSpaceRuntimeTypeResolution -= TypeSupport_EcoSpaceRuntimeTypeResolution;
            Eco.Support.TypeSupport.EcoSpaceRuntimeTypeResolution += TypeSupport_EcoSpaceRuntimeTypeResolution;

            // Any previous timer on this instance is stopped and unsubscribed before a new one is
            // created, so ticks from the old timer do not reach this instance.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= new System.Timers.ElapsedEventHandler(_timer_Elapsed);
                _timer = null;
            }
            _timer = new System.Timers.Timer(_pulse);
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
            _starttime = DateTime.Now;
            _timer.Start();

            CheckResetPWDFile();
        }

        private void CheckResetPWDFile()
        {
            String filePath = Common.GetFilePathToAppData() + System.IO.Path.DirectorySeparatorChar + "PwdReset.txt";
            if (System.IO.File.Exists(filePath))
            {
                string pass = System.IO.File.ReadAllText(filePath);
                if (!string.IsNullOrEmpty(pass))
                {
                    // The trimmed content is handed to the watcher as a pending password. The file
                    // is deleted afterwards whether or not it had content, so a reset is applied
                    // only once; a failed delete is logged and does not stop startup.
                    PeriodicActionWatcherAndHealth.PwdReset = pass.Trim();
                    Common.CentralLogging("Found " + filePath + " with content - this will be set as a pwd in ASP_User");
                }
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception e)
                {
                    Common.CentralLogging(e);
                }
            }
            else
            {
                Common.CentralLogging("Did not find " + filePath);
            }
        }

        /// <summary>
        /// Resolves the runtime EcoSpace type from the database id at the end of the type name
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// 
        private static void TypeSupport_EcoSpaceRuntimeTypeResolution(object sender, EventArgsEcoSpaceRuntimeTypeResolution e)
        {
            // Names of one character or fewer are left unresolved, and so is the admin EcoSpace
            // type.
            if (e.EcoSpaceTypeName.Length > 1)
                if (e.EcoSpaceTypeName != typeof (AppCompleteAdminEcoSpace).FullName)
                {
                    admin.CommonServer.EnsureInit();
                    // Takes the last two characters of the type name, upper-cased, as the database
                    // id. A two-character name resolves from its whole text.
                    string spaceid = e.EcoSpaceTypeName.Substring(e.EcoSpaceTypeName.Length - 2, 2).ToUpper();
                    DatabaseIdentity id = Common.GetDatabaseIdFromString(spaceid);
                    e.ResolvedType = EcoSpaceGenericx.RunningModelEcoSpaceBase.GetTypeFromDBId(id);
                }
        }

        /// <summary>
        /// timerfunctionality on server
        /// </summary>
        /// <param name="sender">The timer that raised the event; anything else is ignored</param>
        /// <param name="e"></param>
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Common.ShutDownAndKillEverything) return;

            //if sender is not a timer the call is ignored; a timer other than the current one is stopped and unsubscribed
            
            if (!(sender is System.Timers.Timer) )
                return;
            // An older instance's timer can still fire after the instance has been replaced. It is
            // stopped and unsubscribed here so that only one pulse source stays alive.
            if (sender != _timer)
            {
                var timer = sender as System.Timers.Timer;

                timer.Stop();
                timer.Elapsed -= _timer_Elapsed;
                Common.CentralLogging("Rogue pulse timer killed ");
                return;

            }else if (sender==_timer && _insidetimer!=0)
            {
                Common.CentralLogging("Pulse timer re-entry avoided - investigate this " + _insidetimer);
                return;
            }


            lock (this)
            {
                try
                {
                    _insidetimer++;
                    // A stale instance stops its own timer on its next tick and never runs Watch
                    // again.
                    if (_markedAsStale)
                    {
                        _timer.Stop();
                        return;
                    }

                    // Ticks within the first 5 seconds after the timer starts are ignored.
                    if (DateTime.Now.Subtract(_starttime).TotalSeconds < 5)
                        return;

                    // Adds 0.3 s of slack so a tick arriving slightly early is not rejected. With
                    // a 3000 ms pulse, a gap of 2.8 s gives 3.1, which passes the check against 3.
                    var diff =(DateTime.Now.Subtract(_lastRun).TotalSeconds + 0.3); // Just in case _pulse time is a bit shorter than system clock
                    // This is integer division, so 3000 / 1000 is 3 and any pulse below 1000 ms
                    // gives 0, which disables the check.
                    if (diff < (_pulse / 1000))
                    {
                        Common.CentralLogging("Call rate faster than pulse " + diff);

                        return;
                    }

                    // The timer is stopped for the duration of Watch, so a slow Watch delays the
                    // next tick instead of piling up ticks. The finally block below restarts it
                    // and records _lastRun even when Watch throws.
                    _timer.Stop();

                    // Checked again here, inside the lock, because Singleton may have swapped the
                    // active instance between the timer firing and the lock being taken; a
                    // replaced instance returns with its timer already stopped.
                    if (_PeriodicActionSupervisor != this)
                        return;// if this is not the active singleton instance - do not call this method - we need to recheck that this is true inside lock :(

                    try
                    {
                        lock (this)
                        {
                            using (new PersistenceTiming("Watch_MainTimerTick"))
                            {
                                _insidewatch++;
                                try
                                {
                                    PeriodicActionWatcherAndHealth.Watch();
                                }
                                finally
                                {
                                    _insidewatch--;
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Common.CentralLogging("Error in Watch: ", exception);
                    }
                    finally
                    {
                        _lastRun = DateTime.Now;
                        _timer.Start();
                    }
                }
                finally
                {
                    _insidetimer--;
                }
            }
        }

        /// <summary>
        /// Always use this (if a new singleton should be used then put it into the constructor parameter
        /// </summary>
        /// <param name="newSingleton">If not null the new singleton is passed</param>
        /// <returns></returns>
        public static PeriodicActionSupervisor Singleton(PeriodicActionSupervisor newSingleton)
        {
            // Turned off on every call, before the instance is resolved.
            Eco.Handles.DisplayQueue.DisplayQueueTurnedOn = false;

            // An instance whose timer was never started is not accepted as the active singleton.
            if (newSingleton!=null && newSingleton._timer==null)
                newSingleton = null;

            // Stale means no Watch is running, at least one run has happened, and nothing has run
            // for more than three pulses (9000 ms at the 3000 ms pulse). A Watch still in progress
            // never counts as stale, however long it takes.
            if (_insidewatch == 0 && _lastRun>DateTime.MinValue && DateTime.Now.Subtract(_lastRun).TotalMilliseconds > (3 * _pulse))
            {
                lock (_locksemphorForCreationOfPeriodicActionSupervisor)
                {
                    if (_PeriodicActionSupervisor != null)
                        _PeriodicActionSupervisor.MarkAsStale();
                }
                newSingleton = null;
                _PeriodicActionSupervisor = null;
                // The new instance has not run yet, so it is not judged by the old one's last run.
                _lastRun = DateTime.MinValue;
                Common.CentralLogging("PeriodicActionSupervisor - nulled out and should (re)start");
            }

            if (_PeriodicActionSupervisor == null && newSingleton != null)
                _PeriodicActionSupervisor = newSingleton;

            if (_PeriodicActionSupervisor != null)
                return _PeriodicActionSupervisor;

            // Double-checked creation means only one caller creates and starts a new instance. The
            // check inside the lock covers a caller that created one while this thread was
            // waiting.
            lock (_locksemphorForCreationOfPeriodicActionSupervisor)
            {
                if (_PeriodicActionSupervisor != null)
                    return _PeriodicActionSupervisor;

                using (new PersistenceTiming("PeriodicActionSupervisorCreated"))
                {
                    _PeriodicActionSupervisor = new PeriodicActionSupervisor();
                    _PeriodicActionSupervisor.StartTheBackgroundTimer();
                }
            }
            return _PeriodicActionSupervisor;
        }


        bool _markedAsStale = false;
        void MarkAsStale()
        {
            _markedAsStale = true;
            Common.CentralLogging("Stale PeriodicActionSupervisor detected - " + DateTime.Now.Subtract(_lastRun).TotalSeconds + " seconds since last run");
        }
        /// <summary>
        /// Use Singleton to get the active instance
        /// </summary>
        public PeriodicActionSupervisor()
        {
        }
    }
}
