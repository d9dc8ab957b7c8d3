// Stand-in for the Autodesk Inventor COM API (not the maker's interop): work features, sketches
// and a part's body as its file lists it, features and fillets. Nothing is solved or remodelled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Inventor
{
    public abstract class WorkFeature
    {
        internal Document Doc;
        internal bool Origin;
        internal string Path;   // how a constraint names it: "<occurrence>/<name>" for a proxy
        string name; bool visible;
        public string Name { get => name; set { name = value; Doc?.Changed(); } }
        public bool Visible { get => visible; set { visible = value; Doc?.Changed(); } }
        internal string Ref => Path ?? Name;
        internal abstract WorkFeature Moved(Point by);
    }
    public class WorkAxis : WorkFeature
    {
        public Line Line { get; internal set; }
        internal override WorkFeature Moved(Point t) => new WorkAxis { Name = Name, Line = new Line { RootPoint = Line.RootPoint.Plus(t), Direction = Line.Direction } };
    }
    public class WorkPoint : WorkFeature
    {
        public Point Point { get; internal set; }
        internal override WorkFeature Moved(Point t) => new WorkPoint { Name = Name, Point = Point.Plus(t) };
    }
    public class WorkPlane : WorkFeature
    {
        internal Point Root; internal UnitVector Normal, XDir;
        internal override WorkFeature Moved(Point t) => new WorkPlane { Name = Name, Root = Root.Plus(t), Normal = Normal, XDir = XDir };
        internal static UnitVector AnyPerpendicular(Point n)
        {
            Point a = Math.Abs(n.X) < 0.9 ? new Point(1, 0, 0) : new Point(0, 1, 0);
            return a.Plus(n, -a.Dot(n)).Unit();
        }
    }

    public class WorkFeatures<T> : Items<T> where T : WorkFeature
    {
        internal ComponentDefinition Def;
        internal T Add(T f) { f.Doc = Def.Doc; List.Add(f); Def.Doc?.Changed(); return f; }
        protected string Next(string kind) => kind + (List.Count(f => !f.Origin) + 1);
    }
    public class WorkAxes : WorkFeatures<WorkAxis> { }
    public class WorkPoints : WorkFeatures<WorkPoint>
    {
        public WorkPoint AddFixed(Point point, bool construction = false) => Add(new WorkPoint { Name = Next("Work Point"), Point = point, Visible = true });
    }
    public class WorkPlanes : WorkFeatures<WorkPlane>
    {
        // the plane through origin spanned by the two directions
        public WorkPlane AddFixed(Point origin, UnitVector xAxis, UnitVector yAxis, bool construction = false)
            => Add(new WorkPlane { Name = Next("Work Plane"), Root = origin, Normal = xAxis.Cross(yAxis).Unit(), XDir = xAxis, Visible = true });
        /// <summary>
        /// Only a work axis and a work point are accepted here, as the casts require; Inventor also
        /// takes edges and sketch curves.
        /// </summary>
        public WorkPlane AddByNormalToCurve(object curve, object point, bool construction = false)
        {
            var n = ((WorkAxis)curve).Line.Direction;
            return Add(new WorkPlane { Name = Next("Work Plane"), Root = ((WorkPoint)point).Point, Normal = n, XDir = WorkPlane.AnyPerpendicular(n), Visible = true });
        }
        /// <summary>
        /// Only a work plane is accepted here; Inventor also takes a planar face.
        /// </summary>
        public WorkPlane AddByPlaneAndOffset(object plane, object offset, bool construction = false)
        {
            var p = (WorkPlane)plane;
            return Add(new WorkPlane { Name = Next("Work Plane"), Root = p.Root.Plus(p.Normal, Convert.ToDouble(offset, CultureInfo.InvariantCulture)), Normal = p.Normal, XDir = p.XDir, Visible = true });
        }
    }

    // --- sketches: a 2D frame on a plane, and lines in it
    public class SketchPoint { public Point2d Geometry { get; internal set; } }
    public class SketchEntity { }
    public class SketchLine : SketchEntity
    {
        public SketchPoint StartSketchPoint { get; internal set; }
        public SketchPoint EndSketchPoint { get; internal set; }
        public bool Reference { get; internal set; }
        public bool Construction { get; internal set; }
    }
    public class SketchLines : Items<SketchLine>
    {
        internal PlanarSketch Sketch;
        public SketchLine AddByTwoPoints(object startPoint, object endPoint)
        {
            Func<object, SketchPoint> sp = p => p as SketchPoint ?? new SketchPoint { Geometry = (Point2d)p };
            var l = new SketchLine { StartSketchPoint = sp(startPoint), EndSketchPoint = sp(endPoint) };
            List.Add(l); Sketch.Doc.Changed();
            return l;
        }
    }
    /// <summary>
    /// AddGround returns the entity itself here, where Inventor returns a new ground constraint.
    /// </summary>
    public class GeometricConstraints { public object AddGround(SketchEntity entity) => entity; }
    public class Profile { internal PlanarSketch Sketch; }
    public class Profiles
    {
        internal PlanarSketch Sketch;
        // the lines must close: every end meets the end of another line
        public Profile AddForSolid(bool combine = true, object paths = null, object reserved = null)
        {
            // Only the closure of sketch lines is checked here, and no region is built; combine
            // and reserved are ignored. Inventor builds profile paths from all sketch curves, so a
            // single circle also makes a closed profile.
            var lines = paths == null ? Sketch.SketchLines.ToList() : ((ObjectCollection)paths).Cast<SketchLine>().ToList();
            var ends = lines.SelectMany(l => new[] { l.StartSketchPoint.Geometry, l.EndSketchPoint.Geometry }).ToList();
            if (lines.Count < 3 || ends.Any(p => ends.Count(q => Math.Abs(p.X - q.X) < 1e-6 && Math.Abs(p.Y - q.Y) < 1e-6) < 2))
                throw Xml.Bad("the profile is not closed");
            return new Profile { Sketch = Sketch };
        }
    }
    public class PlanarSketch
    {
        internal Document Doc;
        internal string PlaneRef;
        internal Point Root; internal UnitVector X, Y;
        string name; bool visible = true;
        public string Name { get => name; set { name = value; Doc.Changed(); } }
        public bool Visible { get => visible; set { visible = value; Doc.Changed(); } }
        internal bool Editing;
        public SketchLines SketchLines { get; }
        public Profiles Profiles { get; }
        public GeometricConstraints GeometricConstraints { get; } = new GeometricConstraints();
        internal PlanarSketch(Document doc, WorkPlane on)
        {
            Doc = doc; PlaneRef = on.Ref; Root = on.Root; X = on.XDir; Y = on.Normal.Cross(on.XDir).Unit();
            SketchLines = new SketchLines { Sketch = this }; Profiles = new Profiles { Sketch = this };
        }
        public void Edit() { Editing = true; Doc.Changed(); }
        public Point SketchToModelSpace(Point2d p) => Root.Plus(X, p.X).Plus(Y, p.Y);
        public Point2d ModelToSketchSpace(Point p) { var d = p.Plus(Root, -1); return new Point2d(d.Dot(X), d.Dot(Y)); }

        internal static PlanarSketch Load(ComponentDefinition def, XElement e)
        {
            var on = e.Attribute("root") != null
                ? new WorkPlane { Root = Xml.P(e, "root"), Normal = Xml.P(e, "normal").Unit(), XDir = Xml.P(e, "xdir").Unit() }
                : def.WorkPlanes.FirstOrDefault(p => p.Name == Xml.S(e, "plane")) ?? throw Xml.Bad("sketch plane not found: " + Xml.S(e, "plane"));
            var s = new PlanarSketch(def.Doc, on) { name = Xml.S(e, "name"), visible = Xml.Visible(e), Editing = (bool?)e.Attribute("editing") ?? false, PlaneRef = Xml.S(e, "plane") };
            foreach (XElement l in e.Elements("line"))
                s.SketchLines.List.Add(new SketchLine { StartSketchPoint = new SketchPoint { Geometry = P2(l, "from") }, EndSketchPoint = new SketchPoint { Geometry = P2(l, "to") },
                    Construction = (bool?)l.Attribute("construction") ?? false, Reference = (bool?)l.Attribute("reference") ?? false });
            return s;
        }
        static Point2d P2(XElement e, string a) { var p = Xml.P(e, a); return new Point2d(p.X, p.Y); }
        internal XElement ToXml() => new XElement("sketch", new XAttribute("name", Name), new XAttribute("plane", PlaneRef ?? ""), new XAttribute("visible", Visible), new XAttribute("editing", Editing),
            new XAttribute("root", Root), new XAttribute("normal", X.Cross(Y)), new XAttribute("xdir", X),
            SketchLines.Select(l => new XElement("line", new XAttribute("from", l.StartSketchPoint.Geometry), new XAttribute("to", l.EndSketchPoint.Geometry), new XAttribute("construction", l.Construction), new XAttribute("reference", l.Reference))));
    }
    public class PlanarSketches : Items<PlanarSketch>
    {
        internal ComponentDefinition Def;
        // on a work plane of this document, or on its proxy in an assembly
        public PlanarSketch Add(object planarEntity, bool useFaceEdges = false)
        {
            // Only a work plane is accepted and useFaceEdges is ignored; Inventor also sketches on
            // planar faces and can project their edges.
            var p = planarEntity as WorkPlane ?? throw Xml.Bad("a sketch needs a work plane");
            var s = new PlanarSketch(Def.Doc, p); s.Name = "Sketch" + (Count + 1);
            List.Add(s);
            return s;
        }
    }

    // --- a part's body: faces and edges as its file lists them
    public class Vertex { public Point Point { get; internal set; } }
    public class EdgeEvaluator { internal Edge Edge; public Box RangeBox => new Box(Edge.Points); }
    public class Edge
    {
        internal string Id; internal List<Point> Points; internal bool Closed;
        public Items<Face> Faces { get; } = new Items<Face>();
        public EdgeEvaluator Evaluator => new EdgeEvaluator { Edge = this };
        public Vertex StartVertex => Closed ? null : new Vertex { Point = Points[0] };
        public Vertex StopVertex => Closed ? null : new Vertex { Point = Points[Points.Count - 1] };
        public Point PointOnEdge => Points[Points.Count / 2];
    }
    public class Face
    {
        internal string Id; internal XElement X;
        public SurfaceTypeEnum SurfaceType { get; internal set; }
        public Items<Edge> Edges { get; } = new Items<Edge>();
        public object Geometry
        {
            get
            {
                switch (SurfaceType)
                {
                    case SurfaceTypeEnum.kPlaneSurface: return new Plane { RootPoint = Xml.P(X, "root"), Normal = Xml.P(X, "normal").Unit() };
                    case SurfaceTypeEnum.kCylinderSurface: return new Cylinder { BasePoint = Xml.P(X, "base"), Radius = Xml.D(X, "radius") };
                    case SurfaceTypeEnum.kSphereSurface: return new Sphere { CenterPoint = Xml.P(X, "center"), Radius = Xml.D(X, "radius") };
                    // Cone, torus and B-spline faces give null here; Inventor returns a geometry
                    // object for these surfaces too.
                    default: return null;
                }
            }
        }
        internal IEnumerable<Point> Extent()
        {
            var g = Geometry; double r = Xml.D(X, "radius");
            Point c = (g as Plane)?.RootPoint ?? (g as Cylinder)?.BasePoint ?? (g as Sphere)?.CenterPoint ?? new Point(0, 0, 0);
            return new[] { c.Plus(new Point(r, r, r), -1), c.Plus(new Point(r, r, r)) };
        }
    }
    public class SurfaceBody { public Items<Face> Faces { get; } = new Items<Face>(); }

    public class PartFeature
    {
        internal PartComponentDefinition Def;
        internal string name;
        public string Name
        {
            get => name;
            set { if (value != name && Def.Features.Any(f => f.name == value)) throw Xml.Bad("the name is already in use: " + value); name = value; Def.Doc.Changed(); }
        }
        public Items<Face> Faces { get; } = new Items<Face>();
        /// <summary>
        /// This is always up to date here, since nothing is remodelled; Inventor reports a
        /// feature's actual health.
        /// </summary>
        public HealthStatusEnum HealthStatus => HealthStatusEnum.kUpToDateHealth;
    }
    public class FilletFeature : PartFeature { internal XElement Spec; }
    public class PartFeatures : Items<PartFeature>
    {
        public FilletFeatures FilletFeatures { get; internal set; }
    }

    // --- fillets: recorded with their kind, edges and radii; the body is not changed
    public class FilletVariableRadiusEdgeSet
    {
        internal XElement X;
        public void AddIntermediateRadius(Edge edge, object radius, double position)
        {
            FilletFeatures.Length(radius);
            X.Add(new XElement("radius", new XAttribute("edge", edge.Id), new XAttribute("value", radius), new XAttribute("at", position.ToString("R", CultureInfo.InvariantCulture))));
        }
    }
    public class FilletDefinition
    {
        internal List<XElement> Sets = new List<XElement>();
        XElement Set(string kind, EdgeCollection edges, params object[] radii)
        {
            foreach (object r in radii) FilletFeatures.Length(r);
            var x = new XElement(kind, new XAttribute("edges", string.Join("|", edges.Select(e => e.Id))), radii.Select((r, i) => new XAttribute(i == 0 ? "radius" : "end", r)));
            Sets.Add(x);
            return x;
        }
        public object AddConstantRadiusEdgeSet(EdgeCollection edges, object radius) => Set("constant", edges, radius);
        public FilletVariableRadiusEdgeSet AddVariableRadiusEdgeSet(EdgeCollection edges, object startRadius, object endRadius) => new FilletVariableRadiusEdgeSet { X = Set("variable", edges, startRadius, endRadius) };
    }
    public class FilletFeatures : Items<FilletFeature>
    {
        internal PartComponentDefinition Def;
        // "12.50 mm" in cm; like a CAD system, a radius that is not positive is refused
        internal static double Length(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            double k = s.EndsWith("mm") ? 0.1 : 1;
            double v = double.Parse(s.Replace("mm", "").Replace("cm", "").Trim(), CultureInfo.InvariantCulture) * k;
            if (!(v > 0)) throw Xml.Bad("the fillet radius must be positive: " + s);
            return v;
        }
        public FilletDefinition CreateFilletDefinition() => new FilletDefinition();
        public FilletFeature Add(FilletDefinition definition, bool a = true, bool b = false, bool c = false, bool d = true, bool e = true)
        {
            // The five flag arguments are ignored here, and the body is left as it is; Inventor
            // rounds the edges, which changes the faces and edges of the body.
            if (definition.Sets.Count == 0) throw Xml.Bad("the fillet has no edges");
            int n = 1; while (Def.Features.Any(f => f.name == "Fillet" + n)) n++;
            return Def.AddFillet(new FilletFeature { Def = Def, name = "Fillet" + n, Spec = new XElement("fillet", definition.Sets) });
        }
    }

    public class PartComponentDefinition : ComponentDefinition
    {
        public Items<SurfaceBody> SurfaceBodies { get; } = new Items<SurfaceBody>();
        public PartFeatures Features { get; } = new PartFeatures();

        internal PartComponentDefinition(PartDocument doc, XElement x)
        {
            Doc = doc;
            LoadWork(x);
            Features.FilletFeatures = new FilletFeatures { Def = this };
            var body = new SurfaceBody();
            var faces = new Dictionary<string, Face>();
            foreach (XElement e in x.Elements("face"))
            {
                var f = new Face { Id = Xml.S(e, "id"), X = e, SurfaceType = (SurfaceTypeEnum)Enum.Parse(typeof(SurfaceTypeEnum), "k" + Xml.S(e, "type") + "Surface", true) };
                faces[f.Id] = f; body.Faces.List.Add(f);
                string fn = Xml.S(e, "feature");
                if (fn.Length == 0) continue;
                var feat = Features.FirstOrDefault(p => p.name == fn);
                if (feat == null) Features.List.Add(feat = new PartFeature { Def = this, name = fn });
                feat.Faces.List.Add(f);
            }
            if (body.Faces.Count > 0) SurfaceBodies.List.Add(body);
            foreach (XElement e in x.Elements("edge"))
            {
                var ed = new Edge { Id = Xml.S(e, "id"), Closed = (bool?)e.Attribute("closed") ?? false, Points = Xml.S(e, "points").Split(';').Select(Point.Parse).ToList() };
                foreach (string id in Xml.S(e, "faces").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) { ed.Faces.List.Add(faces[id]); faces[id].Edges.List.Add(ed); }
                Edges.Add(ed);
            }
            foreach (XElement e in x.Elements("fillet")) AddFillet(new FilletFeature { Def = this, name = Xml.S(e, "name"), Spec = e });
            Doc.Dirty = false;
        }
        internal List<Edge> Edges = new List<Edge>();
        internal FilletFeature AddFillet(FilletFeature f) { Features.List.Add(f); Features.FilletFeatures.List.Add(f); Doc.Changed(); return f; }

        internal XElement ToXml(XElement x)
        {
            SaveWork(x);
            foreach (Face f in SurfaceBodies.SelectMany(b => b.Faces)) x.Add(new XElement(f.X));
            x.Add(Edges.Select(e => new XElement("edge", new XAttribute("id", e.Id), new XAttribute("faces", string.Join(" ", e.Faces.Select(f => f.Id))),
                new XAttribute("points", string.Join("; ", e.Points)), new XAttribute("closed", e.Closed))));
            foreach (FilletFeature f in Features.FilletFeatures) { var s = new XElement(f.Spec); s.SetAttributeValue("name", f.Name); x.Add(s); }
            return x;
        }
    }
}
