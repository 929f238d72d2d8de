// Stand-in for SharePoint: the farm, its servers, web applications, job definitions with their
// schedules and properties, and running jobs, kept in the farm store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.StandIn;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Only Job is defined in this stub; SharePoint's enum also has None and ContentDatabase.
    /// </summary>
    public enum SPJobLockType { Job = 2 }

    public class SPPersistedObject
    {
        internal XElement E;

        public Guid Id { get; internal set; }
        public string Name { get; internal set; }

        /// <summary>
        /// Update and Delete do nothing in this stub unless a subclass overrides them. In
        /// SharePoint they save the object to the configuration database or remove it from there.
        /// </summary>
        public virtual void Update() { }
        public virtual void Delete() { }
        protected virtual bool HasAdditionalUpdateAccess() { return false; }
    }

    public class SPServer : SPPersistedObject
    {
        internal SPServer(XElement e)
        {
            E = e;
            Id = e.Id();
            Name = e.Attr("name");
        }

        public string DisplayName { get { return E.Attr("displayName") ?? Name; } }

        public static SPServer Local
        {
            get
            {
                FarmStore.Open();
                return new SPServer(FarmStore.Root.Elements("server").First(s => s.Attr("local") == "true"));
            }
        }
    }

    public class SPServerCollection : IEnumerable
    {
        public SPServer this[string name] { get { return new SPServer(FarmStore.Root.Elements("server").First(s => s.Attr("name") == name)); } }
        public IEnumerator GetEnumerator() { return FarmStore.Root.Elements("server").Select(s => new SPServer(s)).ToList().GetEnumerator(); }
    }

    public class SPFarm
    {
        public static SPFarm Local
        {
            get
            {
                FarmStore.Open();
                return new SPFarm();
            }
        }

        public SPServerCollection Servers { get { return new SPServerCollection(); } }

        /// <summary>
        /// Only the web applications' job definitions are searched, so the id of any other object
        /// gives null. In SharePoint, GetObject finds any persisted object in the farm.
        /// </summary>
        public SPPersistedObject GetObject(Guid id)
        {
            return FarmStore.Root.Elements("webApplication").SelectMany(w => new SPWebApplication(w).JobDefinitions).FirstOrDefault(j => j.Id == id);
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal SPWebApplication(XElement e)
        {
            E = e;
            Id = e.Id();
            Name = e.Attr("name");
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(E.Elements("job").Select(j => SPJobDefinition.Load(j, this)).ToList()); }
        }

        public SPRunningJobCollection RunningJobs
        {
            get
            {
                lock (FarmStore.Sync)
                    return new SPRunningJobCollection(E.Elements("runningJob").ToList().Select(r => new SPRunningJob(r, this)).ToList());
            }
        }
    }

    /// <summary>Enumerates a copy, so a job can be deleted while the definitions are enumerated.</summary>
    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly List<SPJobDefinition> jobs;
        internal SPJobDefinitionCollection(List<SPJobDefinition> jobs) { this.jobs = jobs; }
        public SPJobDefinition this[Guid id] { get { return jobs.FirstOrDefault(j => j.Id == id); } }
        public IEnumerator<SPJobDefinition> GetEnumerator() { return jobs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPRunningJob
    {
        private readonly XElement e;
        private readonly SPWebApplication application;

        internal SPRunningJob(XElement e, SPWebApplication application)
        {
            this.e = e;
            this.application = application;
        }

        public int PercentageDone { get { return int.Parse(e.Attr("percent") ?? "0", CultureInfo.InvariantCulture); } }
        public SPJobDefinition JobDefinition { get { return application.JobDefinitions[e.Id()]; } }
    }

    public class SPRunningJobCollection : IEnumerable
    {
        private readonly List<SPRunningJob> jobs;
        internal SPRunningJobCollection(List<SPRunningJob> jobs) { this.jobs = jobs; }
        public IEnumerator GetEnumerator() { return jobs.GetEnumerator(); }
    }

    /// <summary>A job definition, persisted with its type name; read back through its parameterless constructor.</summary>
    public class SPJobDefinition : SPPersistedObject
    {
        private readonly Hashtable properties = new Hashtable();

        public SPJobDefinition() { }

        /// <summary>
        /// The lock type is ignored and not stored in this stub, unlike SharePoint, where it sets
        /// the job's LockType.
        /// </summary>
        protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Id = Guid.NewGuid();
            Name = name;
            WebApplication = webApplication;
            Server = server;
        }

        public string Title { get; set; }
        public Hashtable Properties { get { return properties; } }
        public SPSchedule Schedule { get; set; }
        public DateTime LastRunTime { get; internal set; }
        public bool IsDisabled { get; internal set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPServer Server { get; private set; }

        public virtual void Execute(Guid targetInstanceId) { }

        /// <summary>Sets the percentage of this job's running-job entry.</summary>
        public void UpdateProgress(int percentage)
        {
            FarmStore.Write(() =>
            {
                foreach (var r in WebApplication.E.Elements("runningJob").Where(r => r.Id() == Id))
                    r.SetAttributeValue("percent", percentage);
            });
        }

        internal static SPJobDefinition Load(XElement e, SPWebApplication application)
        {
            var type = Type.GetType(e.Attr("type"), false) ?? typeof(SPJobDefinition);
            var job = (SPJobDefinition)Activator.CreateInstance(type);
            job.E = e;
            job.Id = e.Id();
            job.Name = e.Attr("name");
            job.Title = e.Attr("title");
            job.WebApplication = application;
            job.Server = e.Attr("server") == null ? null : new SPFarm().Servers[e.Attr("server")];
            job.Schedule = e.Attr("schedule") == null ? null : SPSchedule.FromString(e.Attr("schedule"));
            job.LastRunTime = FarmStore.Time(e.Attr("lastRunTime"));
            job.IsDisabled = e.Attr("disabled") == "true";
            foreach (var p in e.Elements("property"))
            {
                var valueType = Type.GetType(p.Attr("type"), true);
                job.properties[p.Attr("key")] = valueType.IsEnum ? Enum.Parse(valueType, p.Value)
                    : valueType == typeof(Guid) ? (object)new Guid(p.Value) : Convert.ChangeType(p.Value, valueType, CultureInfo.InvariantCulture);
            }
            return job;
        }

        public override void Update()
        {
            FarmStore.Write(() =>
            {
                if (E == null || E.Parent == null)
                {
                    E = new XElement("job");
                    WebApplication.E.Add(E);
                }
                E.RemoveAll();
                E.Add(new XAttribute("id", Id), new XAttribute("type", GetType().FullName + ", " + GetType().Assembly.GetName().Name),
                      new XAttribute("name", Name ?? string.Empty), new XAttribute("title", Title ?? string.Empty));
                if (Server != null) E.SetAttributeValue("server", Server.Name);
                if (Schedule != null) E.SetAttributeValue("schedule", Schedule.ToString());
                if (LastRunTime != DateTime.MinValue) E.SetAttributeValue("lastRunTime", FarmStore.Time(LastRunTime));
                if (IsDisabled) E.SetAttributeValue("disabled", "true");
                foreach (DictionaryEntry p in properties)
                    E.Add(new XElement("property", new XAttribute("key", p.Key),
                        new XAttribute("type", p.Value.GetType().FullName + ", " + p.Value.GetType().Assembly.GetName().Name),
                        Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            });
        }

        public override void Delete()
        {
            FarmStore.Write(() => WebApplication.E.Elements("job").Where(j => j.Id() == Id).Remove());
        }
    }
}
