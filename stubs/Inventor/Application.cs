// Stand-in for the Autodesk Inventor COM API (not the maker's interop): the application, its
// documents and the running session. No solver, no geometry kernel: see the README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Inventor
{
    public class ApplicationAddIn
    {
        public string DisplayName { get; internal set; }
        public bool Activated { get; internal set; }
        /// <summary>
        /// Deactivate only clears the flag here; Inventor also shuts the add-in down.
        /// </summary>
        public void Deactivate() { Activated = false; }
    }

    public class MeasureTools
    {
        // the distance between the two occurrences' range boxes, 0 where they overlap
        public double GetMinimumDistance(object a, object b, InferredTypeEnum ta, InferredTypeEnum tb, ref object context)
        {
            // The distance here is taken only between the two occurrences' range boxes, ignoring
            // the inferred types and the context. Shapes whose boxes overlap therefore give 0 even
            // when they are apart; Inventor measures between the nearest points of the actual
            // geometry.
            Box p = ((ComponentOccurrence)a).RangeBox, q = ((ComponentOccurrence)b).RangeBox;
            Func<double, double, double, double, double> gap = (lo1, hi1, lo2, hi2) => Math.Max(0, Math.Max(lo2 - hi1, lo1 - hi2));
            double dx = gap(p.MinPoint.X, p.MaxPoint.X, q.MinPoint.X, q.MaxPoint.X), dy = gap(p.MinPoint.Y, p.MaxPoint.Y, q.MinPoint.Y, q.MaxPoint.Y), dz = gap(p.MinPoint.Z, p.MaxPoint.Z, q.MinPoint.Z, q.MaxPoint.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public class Documents : Items<Document>
    {
        internal Application App;
        // loads the file and the files its occurrences reference; a missing file throws
        public Document Open(string fullFileName, bool openVisible = true)
        {
            // openVisible is ignored here; in Inventor, false opens the document without a window.
            string path = System.IO.Path.GetFullPath(fullFileName);
            Document d = List.FirstOrDefault(x => string.Equals(x.FullFileName, path, StringComparison.OrdinalIgnoreCase));
            if (d != null) return d;
            XElement x0 = null;
            if (App.unsaved == null || !App.unsaved.TryGetValue(path, out x0))
                x0 = System.IO.File.Exists(path) ? XElement.Load(path) : throw new COMException("file not found: " + path, unchecked((int)0x80004005));
            d = x0.Name == "assembly" ? (Document)new AssemblyDocument() : new PartDocument();
            d.App = App; d.FullFileName = path;
            List.Add(d);
            try { d.Load(x0); } catch { List.Remove(d); throw; }
            d.Dirty = App.unsaved != null && App.unsaved.ContainsKey(path);
            return d;
        }
    }

    public class Application
    {
        public Documents Documents { get; }
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public MeasureTools MeasureTools { get; } = new MeasureTools();
        public Items<ApplicationAddIn> ApplicationAddIns { get; } = new Items<ApplicationAddIn>();
        public bool Visible { get; set; } = true;
        public bool SilentOperation { get; set; }
        /// <summary>
        /// This is a fixed value here; Inventor returns the handle of its main window.
        /// </summary>
        public int MainFrameHWND { get; } = 1;
        internal Document active;
        public Document ActiveDocument => active != null && Documents.List.Contains(active) ? active : Documents.List.FirstOrDefault();
        /// <summary>
        /// Quit only forgets the open documents here; Inventor ends the application.
        /// </summary>
        public void Quit() { Documents.List.Clear(); }

        // a new hidden instance with no documents open
        public Application() { Documents = new Documents { App = this }; }

        // --- the running session: a folder named by INVENTOR_SESSION whose documents.txt lists the
        // documents open in it; unsaved.xml keeps their unsaved state between attached commands
        internal Dictionary<string, XElement> unsaved;
        static readonly Dictionary<string, Application> sessions = new Dictionary<string, Application>();

        public static Application Running()
        {
            string dir = Environment.GetEnvironmentVariable("INVENTOR_SESSION");
            if (string.IsNullOrEmpty(dir) || !System.IO.File.Exists(System.IO.Path.Combine(dir, "documents.txt")))
                throw new COMException("Operation unavailable", unchecked((int)0x800401E3));
            dir = System.IO.Path.GetFullPath(dir);
            lock (sessions)
            {
                Application app;
                if (sessions.TryGetValue(dir, out app)) return app;
                app = new Application { unsaved = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase) };
                string state = System.IO.Path.Combine(dir, "unsaved.xml");
                if (System.IO.File.Exists(state))
                    foreach (XElement d in XElement.Load(state).Elements("document")) app.unsaved[(string)d.Attribute("path")] = d.Elements().First();
                foreach (string line in System.IO.File.ReadAllLines(System.IO.Path.Combine(dir, "documents.txt")))
                    if (line.Trim().Length > 0) app.Documents.Open(System.IO.Path.Combine(dir, line.Trim()));
                if (sessions.Count == 0) AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (sessions) foreach (var kv in sessions) kv.Value.KeepUnsaved(kv.Key); };
                sessions[dir] = app;
                return app;
            }
        }

        void KeepUnsaved(string dir)
        {
            var x = new XElement("session", Documents.List.Where(d => d.Dirty).Select(d => new XElement("document", new XAttribute("path", d.FullFileName), d.ToXml())));
            x.Save(System.IO.Path.Combine(dir, "unsaved.xml"));
        }
    }
}
