using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Inventor;

// Per-nozzle swage-junction fillets via the Inventor COM API.
//   SwageFillet <tag> <inner|outer> <centreR> <rimR> [dishThk] [-doc <docSubstring>] [-file <abs.ipt>] [-nosave]
//   SwageFillet -batch <layout.json> <dishThk> [-doc <docSubstring>] [-file <abs.ipt>] [-nosave]
// Equal centre and rim radii give a constant fillet; otherwise a variable one
// with the rim radius at the edge ends and the centre radius where the edge
// crosses the centre side. For outer fillets the dish thickness is subtracted
// from both radii. In batch mode the radii come from swageCentre/swageRim of
// each JSON block, else from defaults by tag and DN.
// Without -file it attaches to the running Inventor; with -file it starts its
// own hidden, silent instance and quits it at the end.
class Program
{
    static void Log(string s) { Console.WriteLine(s); }

    static int Main(string[] args)
    {
        if (args.Length < 3) {
            Log("usage: see header");
            return 2;
        }
        string docTag = null, docFile = null; bool noSave = false;
        var pos = new List<string>();
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "-doc" && i + 1 < args.Length) docTag = args[++i];
            else if (args[i] == "-file" && i + 1 < args.Length) docFile = args[++i];
            else if (args[i] == "-nosave") noSave = true;
            else pos.Add(args[i]);
        }

        // --- attach to a running Inventor, or with -file start our own hidden,
        // silent one (no dialogs can appear and block the run).
        Inventor.Application inv = null; bool owned = false, silentWas = false;
        // Without -file only an existing session is used. A failed lookup falls through to the
        // error below.
        if (docFile == null) { try { inv = (Inventor.Application)Marshal.GetActiveObject("Inventor.Application"); } catch { inv = null; } }
        if (inv == null) {
            if (docFile == null) { Log("no running Inventor (use -file to launch one)"); return 3; }
            inv = (Inventor.Application)Activator.CreateInstance(Type.GetTypeFromProgID("Inventor.Application"));
            inv.Visible = false; inv.SilentOperation = true; owned = true;
            // Deactivate the Vault add-in in the owned instance.
            foreach (ApplicationAddIn a in inv.ApplicationAddIns)
                try { if (a.Activated && a.DisplayName.IndexOf("Vault", StringComparison.OrdinalIgnoreCase) >= 0) a.Deactivate(); } catch { }
            Log("own hidden instance");
        } else { try { silentWas = inv.SilentOperation; } catch { } }

        PartDocument doc = null;
        // Every return and exception below passes the finally, which quits an owned instance.
        try {
        if (docFile != null) {
            foreach (Document d in inv.Documents)
                if (string.Equals(d.FullFileName, docFile, StringComparison.OrdinalIgnoreCase)) doc = d as PartDocument;
            if (doc == null) {
                // Open silent so no modal can block the open.
                try { inv.SilentOperation = true; } catch { }
                // The true argument opens the document visible.
                doc = inv.Documents.Open(docFile, true) as PartDocument;
            }
        } else if (docTag != null) {
            foreach (Document d in inv.Documents)
                if (d.FullFileName.IndexOf(docTag, StringComparison.OrdinalIgnoreCase) >= 0) doc = d as PartDocument;
            if (doc != null) { try { doc.Activate(); } catch { } }
        } else {
            doc = inv.ActiveDocument as PartDocument;
        }
        if (doc == null) { Log("target part not found/open"); return 3; }
        Log("document: " + System.IO.Path.GetFileName(doc.FullFileName));

        int rc = 0;
        // The check on args counts flags, not positionals; with none the usage below answers.
        if (pos.Count > 0 && pos[0] == "-batch") {
            if (pos.Count < 3) { Log("usage: -batch <layout.json> <dishThk>"); return 2; }
            rc = Batch(inv, doc, pos[1], double.Parse(pos[2]), noSave);
        } else {
            if (pos.Count < 4) { Log("usage: <tag> <inner|outer> <centreR> <rimR> [dishThk]"); return 2; }
            // Single-nozzle build; an optional dish thickness shrinks both outer radii.
            var tag = pos[0];
            var surf = pos[1].ToLower();
            double cR = double.Parse(pos[2]), rR = double.Parse(pos[3]);
            double thk = pos.Count > 4 ? double.Parse(pos[4]) : 0.0;
            // The thickness is applied only to outer fillets, and only when positive.
            if (surf == "outer" && thk > 0) { cR -= thk; rR -= thk; }
            // Radii within 1e-9 of each other are treated as equal and built constant.
            rc = (Math.Abs(cR - rR) < 1e-9) ? BuildConstant(inv, doc, tag, surf, rR)
                                            : BuildOne(inv, doc, tag, surf, cR, rR);
            if (rc == 0 && !noSave) {
                try { doc.Save2(false, Missing.Value); Log("SAVED"); }
                catch { Log("save deferred (modal?)"); }
            }
        }

        return rc;
        } finally {
        // Closing with true skips the save prompt. Without -nosave the part was already saved
        // above.
        if (owned) { try { doc.Close(true); } catch { } try { inv.Quit(); } catch { } }
        else { try { inv.SilentOperation = silentWas; } catch { } }
        }
    }

    /// Fillet every nozzle listed in a layout JSON: outer (radii less the dish
    /// thickness) then inner. Nozzles whose _R1 and _R2 features already exist
    /// are skipped. Saves after each nozzle unless -nosave.
    static int Batch(Inventor.Application inv, PartDocument doc, string layoutPath, double thk, bool noSave)
    {
        string json = System.IO.File.ReadAllText(layoutPath);
        var nozzles = new List<Tuple<string,int,double,double>>();   // tag, dn, centreR, rimR
        // Matches only innermost brace blocks, so each nozzle object must be flat (no nested
        // objects or arrays of objects).
        foreach (Match b in Regex.Matches(json, @"\{[^{}]*\}")) {
            string obj = b.Value;
            Match mt = Regex.Match(obj, @"""tag""\s*:\s*""([^""]+)"""), md = Regex.Match(obj, @"""dn""\s*:\s*(\d+)");
            if (!mt.Success || !md.Success) continue;
            string t = mt.Groups[1].Value; int dn = int.Parse(md.Groups[1].Value);
            // Default radii by tag and DN; explicit swageCentre/swageRim win.
            double centreR, rimR;
            // M and AO nozzles get equal radii and are built constant in the loop below.
            if (Regex.IsMatch(t, @"^(M|AO)$", RegexOptions.IgnoreCase)) { centreR = 60.0; rimR = 60.0; }
            else if (dn >= 450)         { centreR = 125.0; rimR = 50.0; }
            else if (dn >= 200)         { centreR = 70.0;  rimR = 45.0; }
            else                        { centreR = 60.0;  rimR = 40.0; }
            Match co = Regex.Match(obj, @"""swageCentre""\s*:\s*([0-9.]+)"), ro = Regex.Match(obj, @"""swageRim""\s*:\s*([0-9.]+)");
            // JSON numbers use a dot whatever the culture, and the pattern accepts only
            // unsigned digits and dots.
            if (co.Success) centreR = double.Parse(co.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); if (ro.Success) rimR = double.Parse(ro.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            nozzles.Add(Tuple.Create(t, dn, centreR, rimR));
        }
        Log("batch: " + nozzles.Count + " nozzles, dishThk=" + thk);
        int built = 0, failed = 0;
        foreach (var n in nozzles) {
            var tag = n.Item1; double centreR = n.Item3, rimR = n.Item4;
            bool constant = Regex.IsMatch(tag, @"^(M|AO)$", RegexOptions.IgnoreCase);
            Log("===== " + tag + (constant ? " (constant) outer " + (centreR - thk) + " then inner " + centreR + " =====" : " outer " + (centreR-thk) + "/" + (rimR-thk) + " then inner " + centreR + "/" + rimR + " ====="));
            bool oDone = false, iDone = false;
            foreach (PartFeature f in doc.ComponentDefinition.Features)
                if (f.Name == tag + "_R1") oDone = true;
                else if (f.Name == tag + "_R2") iDone = true;
            // A nozzle is skipped when both features exist. With one present only the other is
            // built, and the one there counts as built.
            if (oDone && iDone) { Log("   " + tag + "_R1/_R2 already built - skipped"); built += 2; continue; }
            int oRc, iRc;
            if (constant) {
                // The outer radius is clamped to at least 1.0, so a dish thicker than the radius
                // still yields a fillet.
                oRc = oDone ? 0 : BuildConstant(inv, doc, tag, "outer", Math.Max(1.0, centreR - thk));
                iRc = iDone ? 0 : BuildConstant(inv, doc, tag, "inner", centreR);
                // Code 5 means no junction edges were found for this surface.
                if (iRc == 5)
                    Log("   M inner: NO BORE RING - the agitator bore is blind (M_CUT did not pierce the dish); rebuild with build_agitator_revolve.ps1 (600 mm cut)");
            } else {
                oRc = oDone ? 0 : BuildOne(inv, doc, tag, "outer", centreR - thk, rimR - thk);
                // Codes 6 and 7 mean no centre crossing, or the API rejected the variable fillet.
                // The fallback is a constant fillet at the rim radius.
                if (oRc == 6 || oRc == 7) { Log("   outer variable refused -> trying CONSTANT " + (rimR - thk)); oRc = BuildConstant(inv, doc, tag, "outer", rimR - thk); }
                iRc = iDone ? 0 : BuildOne(inv, doc, tag, "inner", centreR, rimR);
                if (iRc == 6 || iRc == 7) { Log("   inner variable refused -> trying CONSTANT " + rimR); iRc = BuildConstant(inv, doc, tag, "inner", rimR); }
            }
            if (oRc == 0) built++; else failed++;
            if (iRc == 0) built++; else failed++;
            // Save after every nozzle so built features survive a later failure.
            if (!noSave) { try { doc.Save2(false, Missing.Value); Log("   saved"); } catch { Log("   save deferred"); } }
        }
        Log("BATCH DONE: " + built + " built, " + failed + " failed");
        // Exit code 8 is returned when any of the two fillets for any nozzle failed. A skipped
        // nozzle counts as two built.
        return failed == 0 ? 0 : 8;
    }

    class Ring
    {
        public double rTarget;
        public Func<Point, double> Az;
        public List<Tuple<Edge,double,double,double>> frags = new List<Tuple<Edge,double,double,double>>();
    }

    /// Find a nozzle's junction ring: its radius and the body edges (edge, axial
    /// position, start azimuth, stop azimuth) where on-axis cylinders of that
    /// radius meet a neighbouring face. Null when no axis or radius is found.
    static Ring FindRing(Inventor.Application inv, PartDocument doc, string tag, string surf)
    {
        const double RAD = Math.PI / 180.0;
        var def = doc.ComponentDefinition;
        TransientGeometry tg = inv.TransientGeometry;

        // Axis: <tag>_AXIS, or for M the Y axis through the origin.
        WorkAxis axisW = null;
        foreach (WorkAxis a in def.WorkAxes) if (a.Name == tag + "_AXIS") axisW = a;
        double rx, ry, rz, dx, dy, dz;
        if (axisW != null) {
            var root = axisW.Line.RootPoint; var dir = axisW.Line.Direction;
            rx = root.X; ry = root.Y; rz = root.Z; dx = dir.X; dy = dir.Y; dz = dir.Z;
        } else if (Regex.IsMatch(tag, @"^M$", RegexOptions.IgnoreCase)) {
            rx = 0; ry = 0; rz = 0; dx = 0; dy = 1; dz = 0;
        } else { Log(tag + "_AXIS missing"); return null; }

        // Azimuth frame: u = direction from the axis root towards the Y axis,
        // made perpendicular to the axis; w = d x u.
        double ux = -rx, uy = 0, uz = -rz, d = ux * dx + uy * dy + uz * dz;
        ux -= d * dx; uy -= d * dy; uz -= d * dz;
        double un = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        // A root on the Y axis, or an axis along the root-to-centre line, leaves no usable
        // direction, so X is taken instead. In that case u is not made perpendicular to the axis.
        if (un < 1e-9) { ux = 1; uy = 0; uz = 0; } else { ux /= un; uy /= un; uz /= un; }
        double wx = dy * uz - dz * uy, wy = dz * ux - dx * uz, wz = dx * uy - dy * ux;
        // The signed angle about the axis in (-π, π], with 0 along u and +π/2 along w.
        Func<Point, double> Az = p => { double x = p.X - rx, y = p.Y - ry, z = p.Z - rz; return Math.Atan2(x * wx + y * wy + z * wz, x * ux + y * uy + z * uz); };
        Func<Point, double> Off = p => (p.X - rx) * dx + (p.Y - ry) * dy + (p.Z - rz) * dz;

        // --- Ring radius: the largest cylinder of the nozzle's cut (inner) or
        // revolve (outer) feature.
        double rTarget = -1;
        foreach (PartFeature f in def.Features)
            if (f.Name == tag + (surf == "inner" ? "_CUT" : "_SWG"))
                foreach (Face fc in f.Faces)
                    if (fc.SurfaceType == SurfaceTypeEnum.kCylinderSurface) {
                        double r = ((Cylinder)fc.Geometry).Radius;
                        if (r > rTarget) rTarget = r;
                    }
        // A radius under 0.5 means no named feature gave a cylinder, so the body itself is
        // searched.
        if (rTarget < 0.5) {
            // Fallback: on-axis body cylinders up to r = 40, smallest for inner,
            // largest for outer.
            double rr = surf == "inner" ? 1e9 : -1;
            foreach (Face fc in def.SurfaceBodies[1].Faces) {
                if (fc.SurfaceType != SurfaceTypeEnum.kCylinderSurface) continue;
                var cy = (Cylinder)fc.Geometry;
                var p = cy.BasePoint;
                double ax = p.X - rx, ay = p.Y - ry, az = p.Z - rz;
                double am = ax * dx + ay * dy + az * dz;
                double px = ax - am * dx, py = ay - am * dy, pz = az - am * dz;
                if (Math.Sqrt(px * px + py * py + pz * pz) > 1.0) continue;
                double r = cy.Radius;
                // Only cylinders up to radius 40 are considered, which keeps the outer fallback
                // from picking the wall.
                if (r > 40.0) continue;   // the boss/body outer wall
                if (surf == "inner") { if (r < rr) rr = r; } else { if (r > rr) rr = r; }
            }
            rTarget = rr;
        }
        // The 1e8 bound catches the inner fallback that found nothing and kept its 1e9 seed.
        if (rTarget < 0.5 || rTarget > 1e8) { Log(tag + " " + surf + ": no ring radius found"); return null; }

        // --- Junction fragments among the BODY's edges.
        var ring = new Ring { rTarget = rTarget, Az = Az };
        bool dbg = System.Environment.GetEnvironmentVariable("SWAGE_DEBUG") == "1";
        foreach (Face fc in def.SurfaceBodies[1].Faces) {
            if (fc.SurfaceType != SurfaceTypeEnum.kCylinderSurface) continue;
            var cy = (Cylinder)fc.Geometry;
            // The 0.2 tolerance is in the model units returned by the geometry, the same units as
            // rTarget.
            if (Math.Abs(cy.Radius - rTarget) > 0.2) continue;   // cylinders at the ring radius only
            var p = cy.BasePoint;
            double ax = p.X - rx, ay = p.Y - ry, az = p.Z - rz;
            double am = ax * dx + ay * dy + az * dz;
            double px = ax - am * dx, py = ay - am * dy, pz = az - am * dz;
            double pr = Math.Sqrt(px * px + py * py + pz * pz);
            if (dbg) Log(string.Format("   [dbg] cyl face r={0:F2} off-axis={1:F2} edges={2}", cy.Radius, pr, fc.Edges.Count));
            // Cylinders whose base point lies more than 1.0 from the axis line are a different
            // bore of equal radius and are skipped.
            if (pr > 1.0) continue;
            // Keep edges whose neighbour face is neither a plane nor a B-spline.
            foreach (Edge ed in fc.Edges) {
                Face other = null;
                // Edges bounded by a single face have no neighbour and are ignored.
                foreach (Face of in ed.Faces) if (!of.Equals(fc)) other = of;
                if (other == null) continue;
                SurfaceTypeEnum st = other.SurfaceType;
                if (dbg) { var gbx = ed.Evaluator.RangeBox; double gam = Off(tg.CreatePoint((gbx.MinPoint.X+gbx.MaxPoint.X)/2, (gbx.MinPoint.Y+gbx.MaxPoint.Y)/2, (gbx.MinPoint.Z+gbx.MaxPoint.Z)/2)); Log(string.Format("   [dbg] edge on cyl r={0:F2}: neighbour {1}, axial~{2:F2}, az {3:F1}->{4:F1}", cy.Radius, st, gam, ed.StartVertex==null?double.NaN:Az(ed.StartVertex.Point)/RAD, ed.StopVertex==null?double.NaN:Az(ed.StopVertex.Point)/RAD)); }
                if (st == SurfaceTypeEnum.kPlaneSurface) continue;
                if (st == SurfaceTypeEnum.kBSplineSurface) continue;
                var bx = ed.Evaluator.RangeBox;
                double eAxMid = Off(tg.CreatePoint((bx.MinPoint.X+bx.MaxPoint.X)/2, (bx.MinPoint.Y+bx.MaxPoint.Y)/2, (bx.MinPoint.Z+bx.MaxPoint.Z)/2));
                double eStart = ed.StartVertex == null ? double.NaN : Az(ed.StartVertex.Point),
                       eStop  = ed.StopVertex  == null ? double.NaN : Az(ed.StopVertex.Point);
                ring.frags.Add(Tuple.Create(ed, eAxMid, eStart, eStop));
            }
        }
        // Closed circles lying more than 8 mm axially beyond the lowest fragment
        // belong to another junction and are dropped; open fragments all stay.
        if (ring.frags.Count > 0) {
            // The lowest axial midpoint among all fragments is the reference, so the filter
            // depends on the axis direction.
            double amin = ring.frags.Min(c => c.Item2);
            Func<Tuple<Edge,double,double,double>, bool> closed = c =>
                double.IsNaN(c.Item3) || double.IsNaN(c.Item4) || Math.Abs(c.Item3 - c.Item4) < 1e-6;
            // A fragment is dropped only when it is both closed and more than 8 units above the
            // lowest axial midpoint. Open fragments and near circles are kept whatever their
            // height.
            ring.frags = ring.frags.Where(c => !closed(c) || !(c.Item2 > amin + 8)).ToList();
        }

        Log(string.Format("{0} {1}: ring r={2:F2} cm, {3} junction fragment(s)", tag, surf, rTarget, ring.frags.Count));
        foreach (var c in ring.frags) Log(string.Format("   frag axial={0:F2}  az {1:F1} -> {2:F1}", c.Item2, c.Item3/RAD, c.Item4/RAD));
        return ring;
    }

    /// Constant-radius fillet over all junction fragments of the ring.
    static int BuildConstant(Inventor.Application inv, PartDocument doc, string tag, string surf, double radius)
    {
        Ring ring = FindRing(inv, doc, tag, surf);
        if (ring == null || ring.frags.Count == 0) return 5;

        FilletFeatures fillets = doc.ComponentDefinition.Features.FilletFeatures;
        EdgeCollection ecol = inv.TransientObjects.CreateEdgeCollection();
        foreach (var c in ring.frags) ecol.Add(c.Item1);
        FilletFeature ff = null;
        try {
            FilletDefinition fd = fillets.CreateFilletDefinition();
            // The radius is passed as a unit string with two decimals, so values are rounded to
            // 0.01 mm.
            fd.AddConstantRadiusEdgeSet(ecol, radius.ToString("F2") + " mm");
            ff = fillets.Add(fd, true, false, false, true, true);
        } catch (Exception e) { Log("   constant refused: " + e.Message.Split('\n')[0]); return 7; }
        string fname = tag + (surf == "inner" ? "_R2" : "_R1");
        // If the name is already taken, the fillet keeps its default name and the next batch run
        // will not see it as built.
        try { ff.Name = fname; } catch { }
        Log(string.Format("{0} built CONSTANT {1} mm: health={2}", fname, radius, ff.HealthStatus));
        return 0;
    }

    static int BuildOne(Inventor.Application inv, PartDocument doc, string tag, string surf, double centreR, double rimR)
    {
        Ring ring = FindRing(inv, doc, tag, surf);
        if (ring == null) return 4;
        if (ring.frags.Count == 0) { Log("no junction edges found"); return 5; }

        Func<Point,double> Az = ring.Az;
        // Fraction along an open edge at which it reaches the target azimuth,
        // measured in the edge's own sweep direction (the point on the edge
        // tells which way it runs); null for closed edges or when not reached.
        Func<Edge,double,double?> cumPos = (ed, target) => {
            if (ed.StartVertex == null || ed.StopVertex == null) return null;
            double sAz = Az(ed.StartVertex.Point), eAz = Az(ed.StopVertex.Point);
            double pAz = Az(ed.PointOnEdge);
            // A start and stop at the same azimuth count as a full circle, which has no single
            // crossing fraction.
            bool closed = Math.Abs(sAz - eAz) < 1e-6;
            const double TAU = Math.PI*2;
            // Wraps any angle into [0, 2π), so the differences below never go negative across the
            // ±π seam of Atan2.
            Func<double,double> norm = a=>{while(a<0)a+=TAU; while(a>=TAU)a-=TAU; return a;};
            if (closed) return null;
            double sweep = norm(eAz - sAz);
            double pSweep = norm(pAz - sAz);
            // If the point on the edge lies within the start-to-stop angle, the edge runs the
            // short way from start to stop. Otherwise it runs the other way round, so the
            // parameter counts from the stop azimuth.
            bool cumOk = pSweep <= sweep + 1e-9;
            if (cumOk) {  // cum = start_az -> sweep
                // Fraction of the sweep, e.g. a start at -30° and a stop at +60° give a sweep of
                // 90°, so target 0° lands at 30/90 = 0.333.
                double st = norm(target - sAz); if (st > sweep) return null; return st / sweep;
            } else {       // cum = stop_az -> 360 - sweep
                // Reversed case: the stop-to-start arc is the remainder of the turn. E.g. sweep =
                // 1.5π gives rev = 0.5π, and the target's angular distance back from the start is
                // divided by it.
                double rev = TAU - sweep; double st = norm(sAz - target); if (st > rev) return null; return st / rev;
            }
        };

        // Lead = first open fragment that crosses the centre side (azimuth 0).
        Edge bestEdge = null; double bestPos = 0;
        // Only the first fragment whose span covers azimuth 0 is used. Fragments are taken in body
        // face order, so any other fragment is left unfilleted by the variable fillet.
        foreach (var o in ring.frags) { double? pos = cumPos(o.Item1, 0.0); if (pos.HasValue) { bestEdge = o.Item1; bestPos = pos.Value; break; } }
        if (bestEdge == null) { Log("no open fragment contains the centre-side plane crossing (closed/crown-only ring?)"); return 6; }
        Log(string.Format("centre crossing on lead fragment at percent {0:F3}", bestPos));

        FilletFeatures fillets = doc.ComponentDefinition.Features.FilletFeatures;
        string rCenter = centreR.ToString("F2") + " mm", rRim = rimR.ToString("F2") + " mm";
        FilletFeature ff = null;
        try {
            EdgeCollection ecol = inv.TransientObjects.CreateEdgeCollection();
            ecol.Add(bestEdge);
            FilletDefinition fd = fillets.CreateFilletDefinition();
            // The rim radius goes at both ends of the edge, and the centre radius is inserted at
            // the crossing fraction.
            FilletVariableRadiusEdgeSet vset = fd.AddVariableRadiusEdgeSet(ecol, rRim, rRim);
            vset.AddIntermediateRadius(bestEdge, rCenter, bestPos);
            ff = fillets.Add(fd, true, false, false, true, true);
        } catch (Exception e) { Log("   variable refused: " + e.Message.Split('\n')[0]); return 7; }
        // Name <tag>_R1 (outer) / <tag>_R2 (inner) so Batch can skip built nozzles.
        string fname = tag + (surf == "inner" ? "_R2" : "_R1");
        try { ff.Name = fname; } catch { /* name taken: leave default */ }
        Log(string.Format("{0} built VARIABLE centre {1} @ {2:F3} / rim {3}: health={4}", fname, rCenter, bestPos, rRim, ff.HealthStatus));
        return 0;
    }
}
