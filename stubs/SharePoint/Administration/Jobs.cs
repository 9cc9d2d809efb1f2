// Stand-in for SharePoint (assembly Microsoft.SharePoint): timer job definitions and schedules. The
// host's "run timer job now" does what the timer service does for a due job. Not SharePoint's own
// code; see the README.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None = 0,
        ContentDatabase = 1,
        Job = 2
    }

    public abstract class SPSchedule
    {
    }

    public sealed class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }

        public int BeginMinute { get; set; }

        public int BeginSecond { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public int EndSecond { get; set; }

        public override string ToString()
        {
            return string.Format("daily between {0:00}:{1:00}:{2:00} and {3:00}:{4:00}:{5:00}", this.BeginHour, this.BeginMinute, this.BeginSecond,
                this.EndHour, this.EndMinute, this.EndSecond);
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        [Persisted]
        private string title;
        [Persisted]
        private SPSchedule schedule;
        [Persisted]
        private SPService service;
        [Persisted]
        private SPServer server;
        [Persisted]
        private SPJobLockType lockType;
        [Persisted]
        private bool verboseTracingEnabled;
        private int progress;

        public SPJobDefinition()
        {
        }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service)
        {
            this.service = service;
            this.server = server;
            this.lockType = lockType;
        }

        public string Title
        {
            get { return string.IsNullOrEmpty(this.title) ? this.Name : this.title; }
            set { this.title = value; }
        }

        public override string DisplayName
        {
            get { return this.Title; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        public SPSchedule Schedule
        {
            get { return this.schedule; }
            set { this.schedule = value; }
        }

        public SPService Service
        {
            get { return this.service; }
        }

        public SPServer Server
        {
            get { return this.server; }
        }

        /// <summary>
        /// The lock type is only stored, and RunNow ignores it. SharePoint's timer service uses it
        /// to run a Job-locked job on one server at a time and a ContentDatabase-locked job once
        /// for each content database.
        /// </summary>
        public SPJobLockType LockType
        {
            get { return this.lockType; }
        }

        public bool VerboseTracingEnabled
        {
            get { return this.verboseTracingEnabled; }
            set { this.verboseTracingEnabled = value; }
        }

        /// <summary>The percentage the running job last reported.</summary>
        internal int Progress
        {
            get { return this.progress; }
        }

        public DateTime LastRunTime { get; private set; }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        public void UpdateProgress(int percentage)
        {
            this.progress = percentage;
        }

        /// <summary>
        /// Runs the job now, as the timer service does when it is due. A service job runs only
        /// where an instance of its service is online; returns whether the job ran.
        /// </summary>
        internal virtual bool RunNow()
        {
            this.progress = 0;
            // This always passes Guid.Empty. SharePoint passes the content database id to a job
            // locked to content databases.
            this.Execute(Guid.Empty);
            this.LastRunTime = DateTime.Now;
            return true;
        }
    }

    public abstract class SPPausableJobDefinition : SPJobDefinition
    {
        protected SPPausableJobDefinition()
        {
        }

        protected SPPausableJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service, server, lockType)
        {
        }

        public override void Execute(Guid targetInstanceId)
        {
            this.Execute(new SPJobState());
        }

        public abstract void Execute(SPJobState jobState);
    }

    public abstract class SPServiceJobDefinition : SPPausableJobDefinition
    {
        protected SPServiceJobDefinition()
        {
        }

        protected SPServiceJobDefinition(string name, SPService service) : base(name, service, null, SPJobLockType.None)
        {
        }

        internal override bool RunNow()
        {
            SPService service = this.Service;
            bool online = service != null && service.Instances.Any(i => i.Server != null && i.Server.Id == SPServer.Local.Id && i.Status == SPObjectStatus.Online);
            return online && base.RunNow();
        }
    }

    public sealed class SPJobState
    {
        /// <summary>True once the timer service asks the job to stop; the stand-in never does.</summary>
        public bool ShouldStop
        {
            get { return false; }
        }
    }

    public sealed class SPJobDefinitionCollection : SPPersistedObjectCollection<SPJobDefinition>
    {
        internal SPJobDefinitionCollection(SPService service) : base(service)
        {
        }
    }
}
