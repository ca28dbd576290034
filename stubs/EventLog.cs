// STAND-IN for Windows' event log reader (System.Diagnostics.Eventing.Reader), compiled only into
// non-Windows builds, where these types shadow the framework's (warning CS0436). A log named N is
// the file N.xml in the current folder: Windows event XML as `wevtutil qe N /f:RenderedXml` writes
// it, the events under one root element, oldest first. The query is evaluated as XPath against
// each event, with timediff() measured from the machine's clock (machine.txt "Clock", else now).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;
using LanmeLio.SleepDrain;

namespace System.Diagnostics.Eventing.Reader
{
    internal enum PathType { LogName = 1 }

    internal class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    internal class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    internal sealed class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public string Path { get; private set; }
        public string Query { get; private set; }
        public bool ReverseDirection { get; set; }
    }

    internal sealed class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery query)
        {
            string file = query.Path + ".xml";
            if (!File.Exists(file)) throw new EventLogNotFoundException("The specified channel could not be found.");
            List<XElement> events;
            try { events = XDocument.Load(file).Root.Elements().ToList(); }
            catch (XmlException e) { throw new EventLogException("The event log file is corrupted. " + e.Message); }
            var filter = new QueryFilter(query.Query);
            var matching = events.Where(filter.Matches).Select(e => new EventRecord(e)).ToList();
            if (query.ReverseDirection) matching.Reverse();
            records = new Queue<EventRecord>(matching);
        }

        /// <summary>The next record, or null at the end.</summary>
        public EventRecord ReadEvent() { return records.Count > 0 ? records.Dequeue() : null; }

        public void Dispose() { records.Clear(); }
    }

    internal sealed class EventRecord : IDisposable
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        readonly XElement ev;

        public EventRecord(XElement ev) { this.ev = ev; }

        XElement System { get { return ev.Element(Ns + "System"); } }

        public string ProviderName { get { return (string)System.Element(Ns + "Provider").Attribute("Name"); } }
        public int Id { get { return (int)System.Element(Ns + "EventID"); } }
        public long? RecordId { get { return (long?)System.Element(Ns + "EventRecordID"); } }

        // Windows gives the creation time in local time.
        public DateTime? TimeCreated
        {
            get
            {
                var t = System.Element(Ns + "TimeCreated");
                string s = t == null ? null : (string)t.Attribute("SystemTime");
                DateTime when;
                if (s == null || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out when)) return null;
                return DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime();
            }
        }

        // The event's XML without the rendered text, as Windows returns it.
        public string ToXml()
        {
            var copy = new XElement(ev);
            copy.Elements(Ns + "RenderingInfo").Remove();
            return copy.ToString(SaveOptions.DisableFormatting);
        }

        public string FormatDescription()
        {
            var info = ev.Element(Ns + "RenderingInfo");
            return info == null ? null : (string)info.Element(Ns + "Message");
        }

        public void Dispose() { }
    }

    /// <summary>The structured query's XPath, matched against one event with its namespace
    /// removed, so that the query's plain names (System, EventID, ...) find its elements.</summary>
    sealed class QueryFilter : XsltContext
    {
        readonly XPathExpression expr;
        readonly DateTime now;

        public QueryFilter(string query)
        {
            string clock = StandInMachine.Get("Clock");
            DateTime c;
            now = clock != null && DateTime.TryParse(clock, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out c)
                ? c : DateTime.UtcNow;
            try
            {
                expr = XPathExpression.Compile(query);
                expr.SetContext(this);
            }
            catch (XPathException e) { throw new EventLogException("The specified query is invalid. " + e.Message); }
        }

        public bool Matches(XElement ev)
        {
            var plain = new XDocument(Strip(ev));
            return plain.CreateNavigator().Select(expr).Count > 0;
        }

        static XElement Strip(XElement e)
        {
            return new XElement(e.Name.LocalName,
                e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                e.Nodes().Select(n => n is XElement ? Strip((XElement)n) : n));
        }

        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
        {
            return name == "timediff" ? new TimeDiff(now) : null;
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name) { return null; }
        public override bool Whitespace { get { return false; } }
        public override bool PreserveWhitespace(XPathNavigator node) { return false; }
        public override int CompareDocument(string baseUri, string nextbaseUri) { return 0; }

        // timediff(@SystemTime): milliseconds from that time to now.
        sealed class TimeDiff : IXsltContextFunction
        {
            readonly DateTime now;
            public TimeDiff(DateTime now) { this.now = now; }
            public int Minargs { get { return 1; } }
            public int Maxargs { get { return 1; } }
            public XPathResultType ReturnType { get { return XPathResultType.Number; } }
            public XPathResultType[] ArgTypes { get { return new[] { XPathResultType.NodeSet }; } }

            public object Invoke(XsltContext context, object[] args, XPathNavigator docContext)
            {
                var nodes = (XPathNodeIterator)args[0];
                DateTime t;
                if (!nodes.MoveNext() || !DateTime.TryParse(nodes.Current.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out t)) return double.NaN;
                return (now - t).TotalMilliseconds;
            }
        }
    }
}
