// Stand-in for the Autodesk Inventor COM API (not the maker's interop): an assembly's
// occurrences, constraints (recorded, never solved), cut extrusions and design views.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Inventor
{
    public class ComponentOccurrence
    {
        internal AssemblyComponentDefinition Owner;
        internal Document Doc;      // the document it places
        internal Point At;          // its translation
        internal string File;
        public string Name { get; internal set; }
        public ComponentDefinition Definition => (Doc as PartDocument)?.ComponentDefinition ?? (ComponentDefinition)((AssemblyDocument)Doc).ComponentDefinition;
        public Items<SurfaceBody> SurfaceBodies => (Doc as PartDocument)?.ComponentDefinition.SurfaceBodies ?? new Items<SurfaceBody>();
        public Items<ComponentOccurrence> SubOccurrences => (Doc as AssemblyDocument)?.ComponentDefinition.Occurrences ?? new Items<ComponentOccurrence>();
        // the box of its part's edges (or faces), moved by its translation
        public Box RangeBox
        {
            get
            {
                var pd = (Doc as PartDocument)?.ComponentDefinition;
                var pts = pd == null ? new List<Point>() : pd.Edges.SelectMany(e => e.Points).ToList();
                if (pts.Count == 0 && pd != null) pts = pd.SurfaceBodies.SelectMany(b => b.Faces).SelectMany(f => f.Extent()).ToList();
                return new Box(pts.Select(p => p.Plus(At)));
            }
        }
        // the entity as seen in the assembly: its geometry moved by the translation
        public void CreateGeometryProxy(object entity, out object result)
        {
            // Only work features get a proxy here, moved by the translation alone, and any other
            // entity yields null. Inventor also makes proxies of faces, edges and other geometry,
            // using the occurrence's full transform.
            var f = entity as WorkFeature;
            if (f == null) { result = null; return; }
            var p = f.Moved(At); p.Path = Name + "/" + f.Ref;
            result = p;
        }
        public bool Visible
        {
            get => !Owner.RepresentationsManager.Active.Hidden.Contains(Name);
            set { if (value) Owner.RepresentationsManager.Active.Hidden.Remove(Name); else Owner.RepresentationsManager.Active.Hidden.Add(Name); Owner.Doc.Changed(); }
        }
        public Asset Appearance
        {
            get { string a; return Owner.RepresentationsManager.Active.Looks.TryGetValue(Name, out a) ? Owner.Doc.Assets.FirstOrDefault(x => x.DisplayName == a) : null; }
            set { Owner.RepresentationsManager.Active.Looks[Name] = value.DisplayName; Owner.Doc.Changed(); }
        }
        public void Delete()
        {
            Owner.Occurrences.List.Remove(this);
            Owner.Constraints.List.RemoveAll(c => c.A.StartsWith(Name + "/") || c.B.StartsWith(Name + "/"));
            Owner.Doc.Changed();
        }
    }

    public class ComponentOccurrences : Items<ComponentOccurrence>
    {
        internal AssemblyComponentDefinition Owner;
        // loads the file (a missing one throws) and names the occurrence "<file name>:<n>"
        public ComponentOccurrence Add(string fullFileName, Matrix position)
        {
            // Only the matrix's translation is used, as this Matrix keeps no rotation; Inventor
            // also places the occurrence with the matrix's rotation.
            Document d = Owner.Doc.App.Documents.Open(fullFileName);
            string stem = System.IO.Path.GetFileNameWithoutExtension(d.FullFileName);
            int n = 1; while (List.Any(o => o.Name == stem + ":" + n)) n++;
            var occ = Place(d, stem + ":" + n, position.Translation, d.FullFileName);
            Owner.Doc.Changed();
            return occ;
        }
        internal ComponentOccurrence Place(Document d, string name, Point at, string file)
        {
            var o = new ComponentOccurrence { Owner = Owner, Doc = d, Name = name, At = at, File = file };
            List.Add(o);
            return o;
        }
    }

    public class AssemblyConstraint
    {
        internal AssemblyConstraints Owner;
        internal string A, B; internal double Offset;
        string name;
        public string Name { get => name; set { name = value; Owner.Doc.Changed(); } }
        /// <summary>
        /// This is always up to date here, because constraints are only recorded and never solved.
        /// In Inventor, adding a constraint moves the occurrences, and a constraint that cannot be
        /// met reports its failure.
        /// </summary>
        public HealthStatusEnum HealthStatus => HealthStatusEnum.kUpToDateHealth;
        public void Delete() { Owner.List.Remove(this); Owner.Doc.Changed(); }
    }
    public class MateConstraint : AssemblyConstraint { }
    public class FlushConstraint : AssemblyConstraint { }

    public class AssemblyConstraints : Items<AssemblyConstraint>
    {
        internal Document Doc;
        internal T Add<T>(T c, object e1, object e2, double offset, string kind) where T : AssemblyConstraint
        {
            var f1 = e1 as WorkFeature; var f2 = e2 as WorkFeature;
            if (f1 == null || f2 == null) throw Xml.Bad("the parameter is incorrect: a constraint needs two work features");
            c.Owner = this; c.A = f1.Ref; c.B = f2.Ref; c.Offset = offset; c.Name = kind + ":" + (Count + 1);
            List.Add(c);
            return c;
        }
        /// <summary>
        /// The inferred types and bias points are ignored here; Inventor uses them to decide how
        /// each entity is read and which solution is taken.
        /// </summary>
        public MateConstraint AddMateConstraint(object entityOne, object entityTwo, object offset, InferredTypeEnum typeOne, InferredTypeEnum typeTwo, object biasPointOne = null, object biasPointTwo = null)
            => Add(new MateConstraint(), entityOne, entityTwo, Convert.ToDouble(offset, CultureInfo.InvariantCulture), "Mate");
        public FlushConstraint AddFlushConstraint(object entityOne, object entityTwo, object offset, object biasPointOne = null, object biasPointTwo = null)
            => Add(new FlushConstraint(), entityOne, entityTwo, Convert.ToDouble(offset, CultureInfo.InvariantCulture), "Flush");
    }

    // --- cut extrusions in the assembly: every occurrence takes part until removed
    public class ExtrudeDefinition { internal Profile Profile; internal string Distance = ""; internal PartFeatureExtentDirectionEnum Direction;
        public void SetDistanceExtent(object distance, PartFeatureExtentDirectionEnum direction) { Distance = Convert.ToString(distance, CultureInfo.InvariantCulture); Direction = direction; } }
    public class ExtrudeFeature
    {
        internal AssemblyComponentDefinition Owner;
        internal string Sketch, Distance; internal PartFeatureExtentDirectionEnum Direction;
        internal List<string> Taking = new List<string>();
        string name;
        public string Name { get => name; set { name = value; Owner.Doc.Changed(); } }
        public Items<ComponentOccurrence> Participants { get { var p = new Items<ComponentOccurrence>(); p.List.AddRange(Owner.Occurrences.Where(o => Taking.Contains(o.Name))); return p; } }
        public void RemoveParticipant(ComponentOccurrence occurrence) { Taking.Remove(occurrence.Name); Owner.Doc.Changed(); }
        /// <summary>
        /// This is always up to date here; Inventor reports the feature's actual health.
        /// </summary>
        public HealthStatusEnum HealthStatus => HealthStatusEnum.kUpToDateHealth;
    }
    public class ExtrudeFeatures : Items<ExtrudeFeature>
    {
        internal AssemblyComponentDefinition Owner;
        /// <summary>
        /// The operation is not kept here, and no extrusion changes any body; in Inventor an
        /// assembly cut removes material from its participants.
        /// </summary>
        public ExtrudeDefinition CreateExtrudeDefinition(Profile profile, PartFeatureOperationEnum operation) => new ExtrudeDefinition { Profile = profile };
        public ExtrudeFeature Add(ExtrudeDefinition definition)
        {
            var f = new ExtrudeFeature { Owner = Owner, Sketch = definition.Profile.Sketch.Name, Distance = definition.Distance, Direction = definition.Direction, Taking = Owner.Occurrences.Select(o => o.Name).ToList() };
            f.Name = "Extrusion" + (Count + 1);
            List.Add(f);
            return f;
        }
    }
    public class AssemblyFeatures { public ExtrudeFeatures ExtrudeFeatures { get; internal set; } }

    // --- design views: each keeps its own occurrence visibility and appearance
    public class DesignViewRepresentation
    {
        internal RepresentationsManager Owner;
        internal HashSet<string> Hidden = new HashSet<string>();
        internal Dictionary<string, string> Looks = new Dictionary<string, string>();
        public string Name { get; internal set; }
        public void Activate() { Owner.Active = this; Owner.Doc.Changed(); }
    }
    public class DesignViewRepresentations : Items<DesignViewRepresentation>
    {
        internal RepresentationsManager Owner;
        // a copy of the active view
        public DesignViewRepresentation Add(string name = null, bool reserved = false)
        {
            var v = new DesignViewRepresentation { Owner = Owner, Name = name, Hidden = new HashSet<string>(Owner.Active.Hidden), Looks = new Dictionary<string, string>(Owner.Active.Looks) };
            List.Add(v); Owner.Doc.Changed();
            return v;
        }
    }
    public class RepresentationsManager
    {
        internal Document Doc;
        internal DesignViewRepresentation Active;
        public DesignViewRepresentations DesignViewRepresentations { get; } = new DesignViewRepresentations();
    }

    public class AssemblyComponentDefinition : ComponentDefinition
    {
        public ComponentOccurrences Occurrences { get; } = new ComponentOccurrences();
        public AssemblyConstraints Constraints { get; } = new AssemblyConstraints();
        public AssemblyFeatures Features { get; } = new AssemblyFeatures();
        public RepresentationsManager RepresentationsManager { get; } = new RepresentationsManager();

        internal AssemblyComponentDefinition(AssemblyDocument doc, System.Xml.Linq.XElement x)
        {
            Doc = doc; Occurrences.Owner = this; Constraints.Doc = doc; RepresentationsManager.Doc = doc; RepresentationsManager.DesignViewRepresentations.Owner = RepresentationsManager;
            Features.ExtrudeFeatures = new ExtrudeFeatures { Owner = this };
            string dir = System.IO.Path.GetDirectoryName(doc.FullFileName);
            foreach (XElement e in x.Elements("occurrence"))
            {
                string file = Xml.S(e, "file");
                Occurrences.Place(doc.App.Documents.Open(System.IO.Path.Combine(dir, file)), Xml.S(e, "name"), Xml.P(e, "at"), file);
            }
            LoadWork(x);
            foreach (XElement e in x.Elements("constraint"))
            {
                AssemblyConstraint c = Xml.S(e, "type") == "Mate" ? new MateConstraint() : (AssemblyConstraint)new FlushConstraint();
                c.Owner = Constraints; c.Name = Xml.S(e, "name"); c.A = Xml.S(e, "a"); c.B = Xml.S(e, "b"); c.Offset = Xml.D(e, "offset");
                Constraints.List.Add(c);
            }
            foreach (XElement e in x.Elements("extrude"))
            {
                var f = new ExtrudeFeature { Owner = this, Sketch = Xml.S(e, "sketch"), Distance = Xml.S(e, "distance"), Taking = Xml.List(e, "participants").ToList(),
                    Direction = (PartFeatureExtentDirectionEnum)Enum.Parse(typeof(PartFeatureExtentDirectionEnum), Xml.S(e, "direction")) };
                f.Name = Xml.S(e, "name");
                Features.ExtrudeFeatures.List.Add(f);
            }
            foreach (XElement e in x.Elements("view"))
            {
                var v = new DesignViewRepresentation { Owner = RepresentationsManager, Name = Xml.S(e, "name") };
                foreach (XElement o in e.Elements("occurrence"))
                {
                    if (!Xml.Visible(o)) v.Hidden.Add(Xml.S(o, "name"));
                    if (o.Attribute("appearance") != null) v.Looks[Xml.S(o, "name")] = Xml.S(o, "appearance");
                }
                RepresentationsManager.DesignViewRepresentations.List.Add(v);
                if ((bool?)e.Attribute("active") ?? false) RepresentationsManager.Active = v;
            }
            if (RepresentationsManager.DesignViewRepresentations.Count == 0) RepresentationsManager.DesignViewRepresentations.List.Add(new DesignViewRepresentation { Owner = RepresentationsManager, Name = "Default" });
            if (RepresentationsManager.Active == null) RepresentationsManager.Active = RepresentationsManager.DesignViewRepresentations[1];
        }

        internal XElement ToXml(XElement x)
        {
            string dir = System.IO.Path.GetDirectoryName(Doc.FullFileName) + System.IO.Path.DirectorySeparatorChar;
            x.Add(Occurrences.Select(o => new XElement("occurrence", new XAttribute("name", o.Name),
                new XAttribute("file", o.File.StartsWith(dir) ? o.File.Substring(dir.Length) : o.File), new XAttribute("at", o.At))));
            SaveWork(x);
            x.Add(Constraints.Select(c => new XElement("constraint", new XAttribute("type", c is MateConstraint ? "Mate" : "Flush"), new XAttribute("name", c.Name),
                new XAttribute("a", c.A), new XAttribute("b", c.B), new XAttribute("offset", c.Offset.ToString("R", CultureInfo.InvariantCulture)))));
            x.Add(Features.ExtrudeFeatures.Select(f => new XElement("extrude", new XAttribute("name", f.Name), new XAttribute("sketch", f.Sketch), new XAttribute("distance", f.Distance),
                new XAttribute("direction", f.Direction), new XAttribute("participants", string.Join("|", f.Taking)))));
            x.Add(RepresentationsManager.DesignViewRepresentations.Select(v => new XElement("view", new XAttribute("name", v.Name), new XAttribute("active", v == RepresentationsManager.Active),
                Occurrences.Where(o => v.Hidden.Contains(o.Name) || v.Looks.ContainsKey(o.Name)).Select(o => new XElement("occurrence", new XAttribute("name", o.Name),
                    new XAttribute("visible", !v.Hidden.Contains(o.Name)), v.Looks.ContainsKey(o.Name) ? new XAttribute("appearance", v.Looks[o.Name]) : null)))));
            return x;
        }
    }
}
