// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Unified logging (ULS): traces and events are written to standard error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity
    {
        None,
        Unexpected,
        Monitorable,
        High,
        Medium,
        Verbose,
        VerboseEx
    }

    public enum EventSeverity
    {
        None,
        ErrorCritical,
        Error,
        Warning,
        Information,
        Verbose
    }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
            TraceSeverity = traceSeverity;
            EventSeverity = eventSeverity;
        }

        public string Name { get; private set; }

        public TraceSeverity TraceSeverity { get; set; }

        public EventSeverity EventSeverity { get; set; }

        public SPDiagnosticsArea Area { get; internal set; }
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection(categories);
            foreach (SPDiagnosticsCategory category in Categories)
                category.Area = this;
        }

        public string Name { get; private set; }

        public SPDiagnosticsCategoryCollection Categories { get; private set; }
    }

    public class SPDiagnosticsCategoryCollection : IEnumerable<SPDiagnosticsCategory>
    {
        private readonly List<SPDiagnosticsCategory> items;

        internal SPDiagnosticsCategoryCollection(IEnumerable<SPDiagnosticsCategory> items)
        {
            this.items = items == null ? new List<SPDiagnosticsCategory>() : items.ToList();
        }

        public SPDiagnosticsCategory this[string name]
        {
            get { return items.Find(c => c.Name == name); }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator<SPDiagnosticsCategory> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPDiagnosticsAreaCollection : IEnumerable<SPDiagnosticsArea>
    {
        private readonly List<SPDiagnosticsArea> items;

        internal SPDiagnosticsAreaCollection(IEnumerable<SPDiagnosticsArea> items)
        {
            this.items = items == null ? new List<SPDiagnosticsArea>() : items.ToList();
        }

        public SPDiagnosticsArea this[string name]
        {
            get { return items.Find(a => a.Name == name); }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator<SPDiagnosticsArea> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Base of a diagnostics service: its areas come from ProvideAreas, its writes go to standard error.</summary>
    public abstract class SPDiagnosticsServiceBase : SPService
    {
        private SPDiagnosticsAreaCollection areas;

        protected SPDiagnosticsServiceBase()
        {
        }

        protected SPDiagnosticsServiceBase(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        public SPDiagnosticsAreaCollection Areas
        {
            get { return areas ?? (areas = new SPDiagnosticsAreaCollection(ProvideAreas())); }
        }

        protected abstract IEnumerable<SPDiagnosticsArea> ProvideAreas();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            // Every trace is written whatever the category's TraceSeverity is, whereas SharePoint
            // drops traces less severe than the level set for the category.
            Write("Trace", id, category, severity.ToString(), output, data);
        }

        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            Write("Event", id, category, severity.ToString(), output, data);
        }

        /// <summary>
        /// Each message becomes a single timestamped line on standard error, whereas SharePoint
        /// writes traces to the ULS log files and events to the Windows event log as well.
        /// </summary>
        private void Write(string kind, uint id, SPDiagnosticsCategory category, string severity, string output, object[] data)
        {
            string message = data != null && data.Length > 0 ? string.Format(CultureInfo.InvariantCulture, output, data) : output;
            string area = category != null && category.Area != null ? category.Area.Name : Name;
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} ULS {1} {2} [{3}/{4}] {5}: {6}",
                DateTime.Now, kind, id, area, category == null ? string.Empty : category.Name, severity, message);
        }
    }
}
