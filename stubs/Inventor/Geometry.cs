// Stand-in for the Autodesk Inventor COM API (not the maker's interop): transient geometry,
// enums and 1-based collections. Lengths are in cm, as in the real API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Inventor
{
    public enum HealthStatusEnum { kUpToDateHealth, kOutOfDateHealth, kSickHealth }
    public enum InferredTypeEnum { kNoInference, kInferredLine, kInferredPoint, kInferredPlane }
    public enum SurfaceTypeEnum { kPlaneSurface, kCylinderSurface, kConeSurface, kSphereSurface, kTorusSurface, kBSplineSurface, kUnknownSurface }
    public enum PartFeatureOperationEnum { kJoinOperation, kCutOperation, kIntersectOperation, kNewBodyOperation }
    public enum PartFeatureExtentDirectionEnum { kPositiveExtentDirection, kNegativeExtentDirection, kSymmetricExtentDirection }

    public class Point
    {
        public double X, Y, Z;
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal Point Plus(Point v, double k = 1) => new Point(X + k * v.X, Y + k * v.Y, Z + k * v.Z);
        internal double Dot(Point v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Point Cross(Point v) => new Point(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        internal UnitVector Unit() { double l = Math.Sqrt(Dot(this)); return new UnitVector(X / l, Y / l, Z / l); }
        internal static Point Parse(string s)
        {
            double[] v = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            return new Point(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R}", X, Y, Z);
    }
    public class UnitVector : Point { public UnitVector(double x, double y, double z) : base(x, y, z) { } }
    public class Vector : Point { public Vector(double x, double y, double z) : base(x, y, z) { } }
    public class Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R}", X, Y);
    }
    public class Matrix
    {
        internal Point Translation = new Point(0, 0, 0);
        /// <summary>
        /// Only the translation is kept and resetRotation is ignored, as this Matrix holds no
        /// rotation; Inventor's matrix is a full 4x4 transform.
        /// </summary>
        public void SetTranslation(Vector v, bool resetRotation = false) { Translation = new Point(v.X, v.Y, v.Z); }
    }
    public class Box
    {
        public Point MinPoint, MaxPoint;
        internal Box(IEnumerable<Point> pts)
        {
            var p = pts.ToList();
            if (p.Count == 0) p.Add(new Point(0, 0, 0));
            MinPoint = new Point(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z));
            MaxPoint = new Point(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z));
        }
    }
    public class Line { public Point RootPoint; public UnitVector Direction; }
    public class Plane { public Point RootPoint; public UnitVector Normal; }
    public class Cylinder { public Point BasePoint; public double Radius; }
    public class Sphere { public Point CenterPoint; public double Radius; }

    public class TransientGeometry
    {
        public Point CreatePoint(double x = 0, double y = 0, double z = 0) => new Point(x, y, z);
        public Point2d CreatePoint2d(double x = 0, double y = 0) => new Point2d(x, y);
        public UnitVector CreateUnitVector(double x = 0, double y = 0, double z = 1) => new Point(x, y, z).Unit();
        public Vector CreateVector(double x = 0, double y = 0, double z = 0) => new Vector(x, y, z);
        public Matrix CreateMatrix() => new Matrix();
    }

    // a COM collection: enumerable, Count, 1-based indexer
    public class Items<T> : IEnumerable<T>
    {
        internal List<T> List = new List<T>();
        public int Count => List.Count;
        public T this[int index] => List[index - 1];
        public IEnumerator<T> GetEnumerator() => List.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class ObjectCollection : Items<object> { public void Add(object o) { List.Add(o); } }
    public class EdgeCollection : Items<Edge> { public void Add(Edge e) { List.Add(e); } }
    public class TransientObjects
    {
        /// <summary>
        /// Both creators ignore their argument, so each collection starts empty; Inventor fills the
        /// new collection from that argument.
        /// </summary>
        public ObjectCollection CreateObjectCollection(object vector = null) => new ObjectCollection();
        public EdgeCollection CreateEdgeCollection(object vector = null) => new EdgeCollection();
    }
}
