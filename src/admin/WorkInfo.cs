/*
 * Keeps timing records for one name: started timings wait in an ongoing list and finished ones
 * move, with their duration, to a completed list. LogUsage creates one WorkInfo per
 * PersistenceTiming name and feeds it every start and end.
 */
namespace AppCompleteGeneric.admin
{
    using Eco.Persistence;
    using System;
    using System.Collections.Generic;

    public class WorkInfo
    {
        List<WorkPoint> _wplist = new List<WorkPoint>();
        List<WorkPoint> _wplistOngoing = new List<WorkPoint>();

        public WorkInfo()
        {
        }

        /// <summary>
        /// A started timing is kept as ongoing; when it is done it moves to the finished list with its
        /// duration.
        /// </summary>
        public void Add(PersistenceTiming pt, bool isStart)
        {
            if (isStart)
            {
                lock (_wplistOngoing)
                    _wplistOngoing.Add(new WorkPoint { Start = pt.Start, Name = pt.Name, PT = pt });
                return;
            }
            WorkPoint wp;
            lock (_wplistOngoing)
            {
                // An end is matched to its start by reference to the same PersistenceTiming; an
                // end with no recorded start gets a new point, so it is still listed with its
                // duration.
                wp = _wplistOngoing.Find(p => p.PT == pt) ?? new WorkPoint { Start = pt.Start, Name = pt.Name, PT = pt };
                _wplistOngoing.Remove(wp);
            }
            // Each list has its own lock and neither is held across both, so a reader can briefly
            // see a finishing point in neither list.
            wp.Duration = pt.DurationSoFar;
            lock (_wplist)
                _wplist.Add(wp);
        }

        public WorkPoint[] List
        {
            get
            {
                // Returns a copy, so callers can enumerate it while timings keep being added.
                lock (_wplist)
                {
                    return _wplist.ToArray();
                }
            }
        }

        public WorkPoint[] ListOngoing
        {
            get
            {
                lock (_wplistOngoing)
                {
                    return _wplistOngoing.ToArray();
                }
            }
        }
    }

    public class WorkPoint
    {
        public DateTime Start { get; set; }
        public TimeSpan Duration { get; set; }
        public string OCL { get; set; }
        public string Name { get; set; }
        public PersistenceTiming PT { get; set; }
    }
}
