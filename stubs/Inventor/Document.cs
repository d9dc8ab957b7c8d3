// Stand-in for the Autodesk Inventor COM API (not the maker's interop): documents, their files
// (small XML files in cm, see the README) and the work features every document has.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Inventor
{
    public class Asset
    {
        public string DisplayName { get; internal set; }
        /// <summary>
        /// replaceExisting is ignored here, and a copy is always added, even beside an asset of the
        /// same name; Inventor uses that argument to decide what happens to an existing asset of
        /// that name.
        /// </summary>
        public Asset CopyTo(Document target, object replaceExisting = null)
        {
            var a = new Asset { DisplayName = DisplayName };
            target.Assets.List.Add(a); target.Changed();
            return a;
        }
    }

    public abstract class Document
    {
        internal Application App;
        public string FullFileName { get; internal set; }
        public bool Dirty { get; set; }
        public Items<Asset> Assets { get; } = new Items<Asset>();
        internal void Changed() { Dirty = true; }
        /// <summary>
        /// Update does nothing here; Inventor recomputes the document.
        /// </summary>
        public void Update() { }
        public void Activate() { App.active = this; }
        public void Close(bool skipSave = false) { App.Documents.List.Remove(this); }
        // a save writes the document's own file; an assembly's also writes its dirty references
        public void Save() { Save2(this is AssemblyDocument); }
        public void Save2(bool saveDependents = false, object documentsToSave = null)
        {
            // documentsToSave is ignored here; in Inventor it names which dependent documents are
            // saved.
            if (saveDependents) foreach (Document d in AllReferencedDocuments) if (d.Dirty) d.Save2(false);
            ToXml().Save(FullFileName);
            Dirty = false;
            App.unsaved?.Remove(FullFileName);
        }
        public IEnumerable<Document> AllReferencedDocuments
        {
            get
            {
                var all = new List<Document>();
                Action<Document> walk = null;
                walk = d => { var a = d as AssemblyDocument; if (a != null) foreach (var o in a.ComponentDefinition.Occurrences) if (!all.Contains(o.Doc)) { all.Add(o.Doc); walk(o.Doc); } };
                walk(this);
                return all;
            }
        }
        internal abstract void Load(XElement x);
        internal abstract XElement ToXml();
    }

    public class PartDocument : Document
    {
        public PartComponentDefinition ComponentDefinition { get; private set; }
        public Asset ActiveAppearance { get; private set; }
        internal override void Load(XElement x)
        {
            ActiveAppearance = new Asset { DisplayName = (string)x.Attribute("appearance") ?? "Default" };
            Assets.List.Add(ActiveAppearance);
            ComponentDefinition = new PartComponentDefinition(this, x);
        }
        internal override XElement ToXml() => ComponentDefinition.ToXml(new XElement("part", new XAttribute("appearance", ActiveAppearance.DisplayName)));
    }

    public class AssemblyDocument : Document
    {
        public AssemblyComponentDefinition ComponentDefinition { get; private set; }
        internal override void Load(XElement x)
        {
            foreach (XElement a in x.Elements("asset")) Assets.List.Add(new Asset { DisplayName = (string)a.Attribute("name") });
            ComponentDefinition = new AssemblyComponentDefinition(this, x);
        }
        internal override XElement ToXml() => ComponentDefinition.ToXml(new XElement("assembly", Assets.Select(a => new XElement("asset", new XAttribute("name", a.DisplayName)))));
    }

    public abstract class ComponentDefinition
    {
        internal Document Doc;
        public object Document => Doc;
        public WorkAxes WorkAxes { get; } = new WorkAxes();
        public WorkPlanes WorkPlanes { get; } = new WorkPlanes();
        public WorkPoints WorkPoints { get; } = new WorkPoints();
        public PlanarSketches Sketches { get; } = new PlanarSketches();

        // the origin features every document has, then the named ones its file lists
        protected void LoadWork(XElement x)
        {
            WorkAxes.Def = WorkPlanes.Def = WorkPoints.Def = Sketches.Def = this;
            Func<double, double, double, UnitVector> u = (a, b, c) => new UnitVector(a, b, c);
            var o = new Point(0, 0, 0);
            WorkAxes.Add(new WorkAxis { Name = "X Axis", Origin = true, Line = new Line { RootPoint = o, Direction = u(1, 0, 0) } });
            WorkAxes.Add(new WorkAxis { Name = "Y Axis", Origin = true, Line = new Line { RootPoint = o, Direction = u(0, 1, 0) } });
            WorkAxes.Add(new WorkAxis { Name = "Z Axis", Origin = true, Line = new Line { RootPoint = o, Direction = u(0, 0, 1) } });
            WorkPlanes.Add(new WorkPlane { Name = "YZ Plane", Origin = true, Root = o, Normal = u(1, 0, 0), XDir = u(0, 1, 0) });
            WorkPlanes.Add(new WorkPlane { Name = "XZ Plane", Origin = true, Root = o, Normal = u(0, 1, 0), XDir = u(1, 0, 0) });
            WorkPlanes.Add(new WorkPlane { Name = "XY Plane", Origin = true, Root = o, Normal = u(0, 0, 1), XDir = u(1, 0, 0) });
            WorkPoints.Add(new WorkPoint { Name = "Center Point", Origin = true, Point = o });
            foreach (XElement e in x.Elements("axis"))
                WorkAxes.Add(new WorkAxis { Name = Xml.S(e, "name"), Visible = Xml.Visible(e), Line = new Line { RootPoint = Xml.P(e, "root"), Direction = Xml.P(e, "dir").Unit() } });
            foreach (XElement e in x.Elements("plane"))
            {
                var p = new WorkPlane { Name = Xml.S(e, "name"), Visible = Xml.Visible(e), Root = Xml.P(e, "root"), Normal = Xml.P(e, "normal").Unit() };
                p.XDir = e.Attribute("xdir") != null ? Xml.P(e, "xdir").Unit() : WorkPlane.AnyPerpendicular(p.Normal);
                WorkPlanes.Add(p);
            }
            foreach (XElement e in x.Elements("point")) WorkPoints.Add(new WorkPoint { Name = Xml.S(e, "name"), Visible = Xml.Visible(e), Point = Xml.P(e, "at") });
            foreach (XElement e in x.Elements("sketch")) Sketches.List.Add(PlanarSketch.Load(this, e));
        }

        internal XElement SaveWork(XElement x)
        {
            Func<WorkFeature, XAttribute[]> head = f => new[] { new XAttribute("name", f.Name), new XAttribute("visible", f.Visible) };
            x.Add(WorkAxes.Where(a => !a.Origin).Select(a => new XElement("axis", head(a), new XAttribute("root", a.Line.RootPoint), new XAttribute("dir", a.Line.Direction))));
            x.Add(WorkPlanes.Where(p => !p.Origin).Select(p => new XElement("plane", head(p), new XAttribute("root", p.Root), new XAttribute("normal", p.Normal), new XAttribute("xdir", p.XDir))));
            x.Add(WorkPoints.Where(p => !p.Origin).Select(p => new XElement("point", head(p), new XAttribute("at", p.Point))));
            x.Add(Sketches.Select(s => s.ToXml()));
            return x;
        }
    }

    static class Xml
    {
        internal static string S(XElement e, string a) => (string)e.Attribute(a) ?? "";
        internal static Point P(XElement e, string a) => Point.Parse((string)e.Attribute(a) ?? "0 0 0");
        internal static double D(XElement e, string a, double dflt = 0) => e.Attribute(a) == null ? dflt : double.Parse((string)e.Attribute(a), CultureInfo.InvariantCulture);
        internal static bool Visible(XElement e) => (bool?)e.Attribute("visible") ?? true;
        internal static string[] List(XElement e, string a) => S(e, a).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        internal static Exception Bad(string what) => new COMException(what, unchecked((int)0x80070057));
    }
}
