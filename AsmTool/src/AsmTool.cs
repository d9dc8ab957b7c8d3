/*
 * Drives Autodesk Inventor through its COM API from the command line to constrain stub ends,
 * flanges and a manhole stump onto a dish that is always taken as occurrence 1 of an assembly.
 * Main dispatches on the first argument. "stage-stubs" starts its own hidden Inventor instance and
 * runs StageStubs, a batch that opens the assembly and ensures the origin constraints and
 * RL_plane. It then places one part per instruction-file line, applies appearance overrides, hides
 * datums, builds the design views and saves only when nothing failed. Every other command attaches
 * to a running Inventor, finds an open assembly by path substring and performs one step.
 * Tag-prefixed constraint names mark finished work, so reruns skip it.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Inventor;
using Path = System.IO.Path;
using File = System.IO.File;

/// <summary>
/// Every member is static; state moves only through parameters and the Inventor objects passed
/// around, apart from the two design-view name constants below.
/// </summary>
static class AsmTool
{
    // design views: "Stubbed" carries the appearance overrides and shows every stub end,
    // "No stub ends" hides everything but the dish. Hiding in a view never deletes anything.
    const string StubbedView = "Stubbed";
    /// <summary>
    /// These two strings are also the only values Main accepts for the optional view argument of
    /// stage-stubs, compared with exact, case-sensitive equality.
    /// </summary>
    const string NoStubsView = "No stub ends";

    /// <summary>
    /// Used only by GetInventorPid to map Inventor's main window handle to the id of the process
    /// that owns it.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    static void Log(string s) { Console.WriteLine(s); }

    /// <summary>
    /// Returns the first open document whose full path contains key (case-insensitive) and that is
    /// an assembly; a matching part is passed over and the search continues, and null means no
    /// match.
    /// </summary>
    static AssemblyDocument FindDoc(Application inv, string key)
    {
        foreach (Document d in inv.Documents)
            if (d.FullFileName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 && d is AssemblyDocument) return (AssemblyDocument)d;
        return null;
    }

    /// <summary>
    /// def must be a part or an assembly definition: anything that is not a part is cast to an
    /// assembly definition, so any other type throws. Names match exactly and case-sensitively, the
    /// first hit wins, and null means not found.
    /// </summary>
    static WorkAxis Axis(object def, string name)
    {
        WorkAxes wa = (def is PartComponentDefinition) ? ((PartComponentDefinition)def).WorkAxes : ((AssemblyComponentDefinition)def).WorkAxes;
        foreach (WorkAxis w in wa) if (w.Name == name) return w;
        return null;
    }
    /// <summary>
    /// Same lookup rules as Axis, over work planes instead of work axes.
    /// </summary>
    static WorkPlane Plane(object def, string name)
    {
        WorkPlanes wp = (def is PartComponentDefinition) ? ((PartComponentDefinition)def).WorkPlanes : ((AssemblyComponentDefinition)def).WorkPlanes;
        foreach (WorkPlane w in wp) if (w.Name == name) return w;
        return null;
    }
    /// <summary>
    /// Constraints in the assembly need geometry in the occurrence's context, so an entity of the
    /// occurrence's definition is wrapped as a proxy before it is passed to AddMateConstraint or
    /// AddFlushConstraint.
    /// </summary>
    static object Proxy(ComponentOccurrence occ, object ent)
    {
        object p; occ.CreateGeometryProxy(ent, out p); return p;
    }

    // --- dump -----------------------------------------------------------------
    static int CountBodies(ComponentOccurrence o, int depth)
    {
        // Recursion stops below depth 4, so at most five levels (0 to 4) are counted. Callers
        // treat a total of 0 as "the placed file resolved to no solid geometry".
        if (depth > 4) return 0;
        int n = 0;
        // An occurrence whose bodies or sub-occurrences cannot be read adds 0 instead of aborting
        // the count.
        try { n += o.SurfaceBodies.Count; } catch { }
        try { foreach (ComponentOccurrence s in o.SubOccurrences) n += CountBodies(s, depth + 1); } catch { }
        return n;
    }

    static void DumpCyls(ComponentOccurrence o, int depth, double rMin, double rMax)
    {
        // Reads four levels (depth 0 to 3) of the occurrence tree. Unlike CountBodies, an
        // exception here is not caught and reaches the caller.
        if (depth > 3) return;
        // cnt is per occurrence and only counts logged faces, so at most 12 in-range cylinders are
        // printed for each occurrence; out-of-range faces do not use up the limit.
        int cnt = 0;
        foreach (SurfaceBody b in o.SurfaceBodies)
            foreach (Face f in b.Faces)
                if (f.SurfaceType == SurfaceTypeEnum.kCylinderSurface && cnt < 12)
                {
                    // The API radius is in centimetres, so ×10 gives millimetres; with the
                    // defaults 150..400, a 25 cm radius (250 mm) is logged and a 45 cm radius (450
                    // mm) is not, because both bounds are exclusive.
                    double r = ((Cylinder)f.Geometry).Radius * 10.0;
                    if (r > rMin && r < rMax) { Log("   [" + o.Name + "] r=" + r.ToString("F1")); cnt++; }
                }
        foreach (ComponentOccurrence s in o.SubOccurrences) DumpCyls(s, depth + 1, rMin, rMax);
    }

    static ComponentOccurrence FindOcc(AssemblyComponentDefinition acd, string key, int defaultIndex)
    {
        // With a real key, the first top-level occurrence whose name contains it
        // (case-insensitive) is returned, and a key that matches nothing yields null rather than
        // the default.
        if (!string.IsNullOrEmpty(key) && key != "-")
            foreach (ComponentOccurrence o in acd.Occurrences)
                if (o.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return o;
        // An empty key or "-" selects the occurrence at the 1-based defaultIndex, for example
        // index 2 is the second occurrence; with only one occurrence present the result is null.
        if (string.IsNullOrEmpty(key) || key == "-") return acd.Occurrences.Count >= defaultIndex ? acd.Occurrences[defaultIndex] : null;
        return null;
    }

    // --- the whole stage in one guarded run -------------------------------------
    static int StageStubs(string iamPath, string instrFile, string activeView)
    {
        // Creates a new Inventor process instead of attaching to a running one, so the batch works
        // on its own session; the finally block at the end quits it.
        Application inv = (Application)Activator.CreateInstance(Type.GetTypeFromProgID("Inventor.Application"));
        inv.Visible = false;
        // Silent operation suppresses dialogs that would otherwise block an unattended run.
        inv.SilentOperation = true;
        // deactivate the Vault and Data Standard add-ins for the batch run
        try { foreach (ApplicationAddIn a in inv.ApplicationAddIns) { try { if (a.Activated && (a.DisplayName.IndexOf("Vault") >= 0 || a.DisplayName.IndexOf("Data Standard") >= 0)) a.Deactivate(); } catch { } } } catch { }
        AssemblyDocument doc = null;
        // ok, bad and miss count the instruction lines and feed the summary line and the return
        // code: bad blocks the save, while miss only turns a successful save's 0 into 8.
        int ok = 0, bad = 0, miss = 0;
        try
        {
            // The second argument opens the document visibly within the hidden application; doc is
            // kept outside the try so the finally block can close it.
            doc = (AssemblyDocument)inv.Documents.Open(iamPath, true);
            AssemblyComponentDefinition acd = doc.ComponentDefinition;
            ComponentOccurrence dish = acd.Occurrences[1]; // the dish is the first occurrence
            object dishDef = dish.Definition;
            TransientGeometry tg = inv.TransientGeometry;

            // dish origin - the axis/section constraints need it
            bool hasO = false;
            // The presence of Origin_Y_Y alone is taken to mean that all three origin constraints
            // exist.
            foreach (AssemblyConstraint a in acd.Constraints) if (a.Name == "Origin_Y_Y") { hasO = true; break; }
            if (!hasO)
            {
                // Axis mate plus two plane flushes pin the dish's own origin to the assembly
                // origin, so RL_plane and every assembly-level offset, which are expressed in
                // assembly coordinates, line up with the dish's model coordinates.
                MateConstraint m = acd.Constraints.AddMateConstraint(Proxy(dish, Axis(dishDef, "Y Axis")), Axis(acd, "Y Axis"), 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m.Name = "Origin_Y_Y";
                FlushConstraint f1 = acd.Constraints.AddFlushConstraint(Proxy(dish, Plane(dishDef, "XZ Plane")), Plane(acd, "XZ Plane"), 0.0, Missing.Value, Missing.Value);
                f1.Name = "Origin_XZ_XZ";
                FlushConstraint f2 = acd.Constraints.AddFlushConstraint(Proxy(dish, Plane(dishDef, "XY Plane")), Plane(acd, "XY Plane"), 0.0, Missing.Value, Missing.Value);
                f2.Name = "Origin_XY_XY";
                Log("origin constraints added");
            }
            else Log("origin constraints already present");

            // RL plane (rule 7.5: created in the assembly, grounded to its XZ plane)
            WorkPlane rl = Plane(acd, "RL_plane");
            if (rl == null)
            {
                // The fixed plane passes through Y = -36.5 cm (-365 mm) and spans the Z and X
                // directions, so it is parallel to the XZ plane.
                rl = acd.WorkPlanes.AddFixed(tg.CreatePoint(0, -36.5, 0), tg.CreateUnitVector(0, 0, 1), tg.CreateUnitVector(1, 0, 0), false);
                rl.Name = "RL_plane"; rl.Visible = true;
                // The flush against the assembly XZ plane, with the same -36.5 cm offset as the
                // creation point, ties RL_plane to the assembly datum so it does not hang only on
                // its fixed creation position.
                FlushConstraint fr = acd.Constraints.AddFlushConstraint(Plane(acd, "XZ Plane"), rl, -36.5, Missing.Value, Missing.Value);
                fr.Name = "RL_Ground";
                Log("RL_plane created + grounded at XZ-365");
            }
            else Log("RL_plane already present");
            // Solves the new origin and RL constraints before stubs are placed relative to them;
            // an update error is ignored here and only shows up later as sick constraints.
            try { doc.Update(); } catch { }

            // Each line reads tag|path|offsetMm[|kind[|slabMm]]. For example
            // "N2|<path>|450|STUBTILT|30" puts stub end N2 450 mm along its tilted axis from RL
            // and trims it with a 30 mm mitre; an empty kind field matches no kind and falls
            // through to the plain stub handling.
            string[] lines = File.ReadAllLines(instrFile);
            foreach (string raw in lines)
            {
                if (raw.Trim().Length == 0) continue;
                string[] f = raw.Split('|');
                if (f.Length < 3) { Log("bad instr line: " + raw); bad++; continue; }
                string tag = f[0], stubPath = f[1];
                double offMm;
                // double.TryParse uses the current culture, so the decimal separator in the file
                // has to match the machine's settings.
                if (!double.TryParse(f[2], out offMm)) { Log("bad offset: " + raw); bad++; continue; }
                string kind = f.Length >= 4 ? f[3] : "STUB";
                double slabMm = 0.0;
                // A missing or unparsable slab leaves slabMm at 0, which later means no mitre cut.
                if (f.Length >= 5) double.TryParse(f[4], out slabMm);

                // The MANHOLE kind ignores the offset and slab fields; the stump is seated on the
                // dish's MANHOLE HT datum instead.
                if (kind == "MANHOLE")
                {
                    bool done = false;
                    // The presence of any N1_Stump_ or N1_AXIS_Stump_ (place-stump) constraint marks
                    // the manhole as done, so a rerun never adds a second stump.
                    foreach (AssemblyConstraint a in acd.Constraints) if (a.Name.StartsWith("N1_Stump_") || a.Name.StartsWith("N1_AXIS_Stump_")) { done = true; break; }
                    if (done) { Log("== N1 already carries stump constraints - skipped"); continue; }
                    // ok and bad count this line like any stub line, so a failed stump blocks the
                    // save.
                    if (DoManholeStump(inv, doc, acd, dish, stubPath)) { ok++; Log("== N1 ok: manhole stump (rule 7.8)"); }
                    else { bad++; Log("== N1 manhole stump FAILED"); }
                    continue;
                }
                if (kind == "FLANGE")
                {
                    // rule 7.5: parts at the tag's OWN plane datum (XZ + offset mm, on
                    // <tag>_HT) - never at RL_plane; axis mate + flush to <tag>_HT
                    bool done = false;
                    // Any existing constraint named <tag>_Flange_ counts as "already done", so a
                    // rerun leaves a previously placed flange untouched.
                    foreach (AssemblyConstraint a in acd.Constraints) if (a.Name.StartsWith(tag + "_Flange_")) { done = true; break; }
                    if (done) { Log("== " + tag + " already carries flange constraints - skipped"); continue; }
                    // occurrences of this flange file already in the assembly - a failed run
                    // removes only the ones it added itself
                    System.Collections.Generic.HashSet<ComponentOccurrence> priorOccs = new System.Collections.Generic.HashSet<ComponentOccurrence>();
                    foreach (ComponentOccurrence d in acd.Occurrences)
                        try { if (string.Equals(((Document)d.Definition.Document).FullFileName, stubPath, StringComparison.OrdinalIgnoreCase)) priorOccs.Add(d); } catch { }
                    try
                    {
                        // When DoBodyFlange returns false it has already removed its own
                        // occurrence through DropFlange; only a thrown exception needs the cleanup
                        // in the catch below.
                        if (DoBodyFlange(inv, doc, acd, dish, tag, stubPath, offMm)) { ok++; Log("== " + tag + " ok: body flange " + Path.GetFileName(stubPath) + ", face at XZ + " + offMm.ToString("F0") + " mm"); }
                        else { bad++; Log("== " + tag + " body flange FAILED"); }
                    }
                    catch (Exception ff)
                    {
                        bad++; Log("== " + tag + " body flange FAILED: " + ff.Message.Split('\n')[0]);
                        // Matches are collected into a list first, so the Occurrences collection
                        // is not changed while it is being enumerated.
                        System.Collections.Generic.List<ComponentOccurrence> doomed = new System.Collections.Generic.List<ComponentOccurrence>();
                        foreach (ComponentOccurrence d in acd.Occurrences)
                            try { if (!priorOccs.Contains(d) && string.Equals(((Document)d.Definition.Document).FullFileName, stubPath, StringComparison.OrdinalIgnoreCase)) doomed.Add(d); } catch { }
                        foreach (ComponentOccurrence d in doomed) DropFlange(acd, d, tag);
                    }
                    continue;
                }
                // Everything that is not MANHOLE or FLANGE, including STUB, STUBTILT and unknown
                // kinds, is handled as a stub end from here on.
                bool stubDone = false;
                foreach (AssemblyConstraint a in acd.Constraints) if (a.Name.StartsWith(tag + "_Stub_")) { stubDone = true; break; }
                if (stubDone) { Log("== " + tag + " already carries stub constraints - skipped"); continue; }
                if (stubPath.IndexOf(';') >= 0 || stubPath.IndexOf('*') >= 0)
                {
                    // candidate list: "path*len;path*len" - pick the first stub whose
                    // bottom reaches the tag's neck (low point of the trim-sketch slant); when none
                    // does, fall back to the longest and warn
                    Inventor.PartComponentDefinition dishPd = dish.Definition as Inventor.PartComponentDefinition;
                    // neckLow is measured in mm above RL; NaN means the dish has no trim sketch
                    // for this tag or is not a part.
                    double neckLow = (dishPd != null) ? NeckLowRL(dishPd, tag) : double.NaN;
                    string[] cand = stubPath.Split(';');
                    string chosen = null; double chosenLen = 0; string chosenWhy = "";
                    string shortest = null; double shortestLen = 0;
                    foreach (string c in cand)
                    {
                        if (c.Trim().Length == 0) continue;
                        string[] pl = c.Split('*');
                        string p0 = pl[0]; double l0 = 0;
                        if (pl.Length > 1) double.TryParse(pl[1], out l0);
                        if (shortest == null) { shortest = p0; shortestLen = l0; }
                        // Without a neck height, the first non-blank candidate is taken whatever
                        // its length.
                        if (double.IsNaN(neckLow)) { chosen = p0; chosenLen = l0; chosenWhy = "no trim sketch - first candidate"; break; }
                        // Candidates without a positive length, either missing or unparsable after
                        // the '*', can never be chosen by reach.
                        if (l0 <= 0) continue;
                        // The stub end's bottom sits at offMm - length above RL. For example, with
                        // offMm 600, neckLow 380 and candidates 150 and 250: 600-150=450 is above
                        // 380.05 and is skipped, while 600-250=350 reaches the neck and is chosen.
                        // The 0.05 mm allows for rounding.
                        if (offMm - l0 <= neckLow + 0.05) { chosen = p0; chosenLen = l0; chosenWhy = "bottom RL+" + (offMm - l0).ToString("F0") + " <= neck RL+" + neckLow.ToString("F0"); break; }
                    }
                    if (chosen == null)
                    {
                        // The fallback scans every candidate for the greatest length; best starts
                        // at the first candidate, so if every length reads as 0 or less the first
                        // path is still used.
                        double longest = -1; string best = shortest;
                        foreach (string c in cand) { string[] pl = c.Split('*'); double l0 = 0; if (pl.Length > 1) double.TryParse(pl[1], out l0); if (l0 > longest) { longest = l0; best = pl[0]; } }
                        chosen = best; chosenLen = longest;
                        // For example, with offMm 600, neckLow 380 and longest 200, the line
                        // reports a need of 220 mm and a stub hanging 20 mm short.
                        Log("   " + tag + ": NO stub end reaches the neck (needs " + (offMm - neckLow).ToString("F0") + " mm of length, longest available " + longest.ToString("F0") + ") - using the longest; it will hang " + (offMm - longest - neckLow).ToString("F0") + " mm short");
                    }
                    else if (cand.Length > 1 && chosen != shortest) Log("   " + tag + ": the " + shortestLen.ToString("F0") + " mm stub end left a " + (offMm - shortestLen - neckLow).ToString("F0") + " mm gap - stepped up to " + Path.GetFileNameWithoutExtension(chosen) + " (" + chosenWhy + ")");
                    stubPath = chosen;
                }
                // Tag "M" is the main stub end on the dish's own Y axis and XY plane; every other
                // tag uses the dish datums <tag>_AXIS and <tag>_SECTION.
                WorkAxis dishAx = (tag == "M") ? Axis(dishDef, "Y Axis") : Axis(dishDef, tag + "_AXIS");
                WorkPlane dishSec = (tag == "M") ? Plane(dishDef, "XY Plane") : Plane(dishDef, tag + "_SECTION");
                if (dishAx == null || dishSec == null) { Log("== " + tag + " axis/section missing - FAILED"); bad++; continue; }

                // place the stub end on the dish axis with a 40 cm Y head-start, then lock it to
                // the datums with constraints - no absolute coordinates are typed
                Matrix mx = tg.CreateMatrix();
                Point dishP = dishAx.Line.RootPoint;
                // The head-start only gives the solver a start position off the dish; the final
                // position comes from the constraints.
                mx.SetTranslation(tg.CreateVector(dishP.X, dishP.Y + 40.0, dishP.Z), true);
                ComponentOccurrence stub;
                // A placement failure is counted as miss, not bad, so it does not block the save
                // by itself but produces return code 8.
                try { stub = acd.Occurrences.Add(stubPath, mx); }
                catch (Exception addEx) { Log("== " + tag + " SKIPPED: stub end could not be placed (" + addEx.Message.Split('\n')[0].Trim() + ") - its child part is probably missing from the Vault workspace (get it from Vault): " + Path.GetFileName(stubPath)); miss++; continue; }
                // A stub file that loads with zero bodies is removed again and also counted as
                // miss.
                if (CountBodies(stub, 0) == 0)
                {
                    Log("== " + tag + " SKIPPED: stub end has NO geometry - its child part is missing from the Vault workspace (get it from Vault): " + Path.GetFileName(stubPath));
                    try { stub.Delete(); } catch { }
                    miss++; continue;
                }
                object stubDef = stub.Definition;
                WorkPlane hTilt = null; // the tag's tilt datum - plane NORMAL to the tilted axis (see below)
                if (kind == "STUBTILT")
                {
                    // height is measured along the tilted axis: the tag gets its tilt datum at
                    // the RL pierce point + offset along the axis, normal to it
                    hTilt = Plane(dishDef, tag + "_HT");
                    if (hTilt == null)
                    {
                        try
                        {
                            Inventor.PartComponentDefinition dishPd = dishDef as Inventor.PartComponentDefinition;
                            if (dishPd == null) { Log("== " + tag + " dish is not a part - FAILED"); try { stub.Delete(); } catch { } bad++; continue; }
                            Inventor.UnitVector d1 = dishAx.Line.Direction;
                            Inventor.Point rp = dishAx.Line.RootPoint;
                            double ux = d1.X, uy = d1.Y, uz = d1.Z;
                            // The direction is flipped to point upward (positive Y), so a positive
                            // offset moves up the axis from RL.
                            if (uy < 0) { ux = -ux; uy = -uy; uz = -uz; }
                            // An axis with no Y component never crosses the horizontal RL plane,
                            // so there is no point to measure from.
                            if (Math.Abs(uy) < 1e-6) { Log("== " + tag + " tilted axis is horizontal - cannot anchor at RL, FAILED"); try { stub.Delete(); } catch { } bad++; continue; }
                            // tt is the axis parameter where the axis crosses RL at Y = -36.5 cm.
                            // For example, with root (0,0,0) and direction (0.6,0.8,0), tt =
                            // -45.625, giving a pierce point at x = -27.375; an offset of 400 mm
                            // (40 cm) then gives (-3.375, -4.5, 0) cm.
                            double tt = (-36.5 - rp.Y) / uy;
                            double px = rp.X + tt * ux + (offMm / 10.0) * ux;   // a point ON the axis
                            double py = -36.5 + (offMm / 10.0) * uy;            //   on RL, along the tilt
                            double pz = rp.Z + tt * uz + (offMm / 10.0) * uz;
                            // The hidden fixed work point anchors the plane that is normal to the
                            // axis, so both datums live in the dish part and not in the assembly.
                            Inventor.WorkPoint hp = dishPd.WorkPoints.AddFixed(tg.CreatePoint(px, py, pz), false); hp.Visible = false;
                            hTilt = dishPd.WorkPlanes.AddByNormalToCurve(dishAx, hp, false);
                            hTilt.Name = tag + "_HT";
                            try { hTilt.Visible = false; } catch { }
                            // Updating and saving the dish part writes the new datum into the part
                            // file; a failed save is ignored, and the datum stays in the open
                            // document for the rest of the run.
                            try { Inventor.Document dishDoc = (Document)dishPd.Document; dishDoc.Update(); dishDoc.Save2(false, Missing.Value); } catch { }
                            Log("   " + tag + "_HT: normal to the tilted axis at RL-pierce + " + offMm.ToString("F0") + " mm along it -> (" + (px * 10.0).ToString("F1") + "," + (py * 10.0).ToString("F1") + "," + (pz * 10.0).ToString("F1") + ") mm");
                        }
                        catch (Exception e) { Log("== " + tag + " HT datum FAILED: " + e.Message.Split('\n')[0]); try { stub.Delete(); } catch { } bad++; continue; }
                    }
                }
                try
                {
                    // The axis mate and section flush fix the stub end's direction and rotation
                    // about it; the RL constraint that follows fixes its height along the axis.
                    MateConstraint m1 = acd.Constraints.AddMateConstraint(Proxy(stub, Axis(stubDef, "Y Axis")), Proxy(dish, dishAx), 0.0,
                        InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                    m1.Name = tag + "_Stub_Axis";
                    FlushConstraint f1 = acd.Constraints.AddFlushConstraint(Proxy(stub, Plane(stubDef, "XY Plane")), Proxy(dish, dishSec), 0.0, Missing.Value, Missing.Value);
                    f1.Name = tag + "_Stub_Section";
                    if (kind == "STUBTILT")
                    {
                        // FLUSH first, fall back to MATE only if the flush cannot be placed
                        try
                        {
                            FlushConstraint f2 = acd.Constraints.AddFlushConstraint(Proxy(stub, Plane(stubDef, "XZ Plane")), Proxy(dish, hTilt), 0.0, Missing.Value, Missing.Value);
                            f2.Name = tag + "_Stub_RL";
                        }
                        catch (Exception e)
                        {
                            Log("   HT flush: " + e.Message.Split('\n')[0] + " -> MATE");
                            MateConstraint f2 = acd.Constraints.AddMateConstraint(Proxy(stub, Plane(stubDef, "XZ Plane")), Proxy(dish, hTilt), 0.0,
                                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                            f2.Name = tag + "_Stub_RL";
                        }
                    }
                    else
                    {
                        // The offset goes from mm to cm, for example 450 mm becomes 45.0 cm from
                        // RL_plane to the stub's XZ plane; RL_plane is the first argument, so the
                        // offset is measured from it.
                        FlushConstraint f2 = acd.Constraints.AddFlushConstraint(rl, Proxy(stub, Plane(stubDef, "XZ Plane")), offMm / 10.0, Missing.Value, Missing.Value);
                        f2.Name = tag + "_Stub_RL";
                    }
                }
                catch (Exception ce) { Log("== " + tag + " constraint FAILED: " + ce.Message.Split('\n')[0]); bad++; continue; }
                // The update lets the solver act before health is read; health read earlier would
                // not reflect the new constraints.
                try { doc.Update(); } catch { }

                // per-constraint health
                int sick = 0;
                // A health value that cannot be read counts as not healthy.
                foreach (AssemblyConstraint a in acd.Constraints)
                    if (a.Name.StartsWith(tag + "_Stub_"))
                    {
                        bool h = false; try { h = a.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
                        if (!h) { sick++; Log("   SICK: " + a.Name); }
                    }
                if (sick > 0 && kind == "STUBTILT")
                {
                    // a sick RL constraint on the tilt datum is retried as MATE
                    AssemblyConstraint rlc = null;
                    // If several constraints carry the name, the last unhealthy one is the one
                    // retried.
                    foreach (AssemblyConstraint a in acd.Constraints) if (a.Name == tag + "_Stub_RL") { bool h = false; try { h = a.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { } if (!h) rlc = a; }
                    if (rlc != null)
                    {
                        // sick is reset and recounted over all <tag>_Stub_ constraints after the
                        // MATE retry, so the result reflects the new state.
                        try { rlc.Delete(); Inventor.MateConstraint m = acd.Constraints.AddMateConstraint(Proxy(stub, Plane(stubDef, "XZ Plane")), Proxy(dish, hTilt), 0.0, InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value); m.Name = tag + "_Stub_RL"; doc.Update(); sick = 0;
                            foreach (AssemblyConstraint a in acd.Constraints)
                                if (a.Name.StartsWith(tag + "_Stub_")) { bool h = false; try { h = a.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { } if (!h) { sick++; Log("   SICK after MATE retry: " + a.Name); } }
                            if (sick == 0) Log("   " + tag + "_Stub_RL: FLUSH was sick -> healthy as MATE"); }
                        catch (Exception e) { Log("   MATE retry failed: " + e.Message.Split('\n')[0]); }
                    }
                }
                // An unhealthy stub end stays in the assembly, but bad rises, which later blocks
                // the save.
                if (sick > 0) { bad++; Log("== " + tag + " NOT healthy"); }
                else
                {
                    ok++; Log("== " + tag + " ok: " + Path.GetFileName(stubPath) + " @ RL+" + offMm.ToString("F0"));
                    // A stub whose mitre fails is counted in both ok and bad; tag M never gets a
                    // mitre.
                    if (slabMm > 0.0 && tag != "M")
                    {
                        if (!DoMitre(inv, doc, acd, dish, stub, tag, slabMm)) { bad++; Log("== " + tag + " mitre FAILED"); }
                    }
                }
            }
            // --- appearance overrides (set in the "Stubbed" design view) + the two design views ---
            DoAppearanceOverrides(doc, acd, dish);

            // tidy (rule 7.6): no work plane, axis, point or sketch left visible on the dish part
            // or in the assembly
            try
            {
                // Hiding only changes visibility; no datum or sketch is deleted, so later runs
                // still find them by name.
                int tidyN = 0;
                Inventor.PartComponentDefinition dishPd = dishDef as Inventor.PartComponentDefinition;
                if (dishPd != null)
                {
                    foreach (WorkPlane wp in dishPd.WorkPlanes) if (wp.Visible) { wp.Visible = false; tidyN++; }
                    foreach (WorkAxis wa in dishPd.WorkAxes) if (wa.Visible) { wa.Visible = false; tidyN++; }
                    foreach (Inventor.WorkPoint wpt in dishPd.WorkPoints) if (wpt.Visible) { wpt.Visible = false; tidyN++; }
                    foreach (Inventor.PlanarSketch sk in dishPd.Sketches) if (sk.Visible) { sk.Visible = false; tidyN++; }
                    // The dish part is saved so the hidden state is stored in the part file; a
                    // save error is ignored.
                    try { ((Inventor.Document)dishPd.Document).Save2(false, Missing.Value); } catch { }
                }
                foreach (WorkPlane wp in acd.WorkPlanes) if (wp.Visible) { wp.Visible = false; tidyN++; } // RL_plane
                foreach (WorkAxis wa in acd.WorkAxes) if (wa.Visible) { wa.Visible = false; tidyN++; }
                foreach (Inventor.PlanarSketch sk in acd.Sketches) if (sk.Visible) { sk.Visible = false; tidyN++; }
                Log("   tidy: " + tidyN + " planes/axes/points/sketches hidden");
            }
            catch (Exception te) { Log("   tidy err: " + te.Message.Split('\n')[0]); }

            // DoStubViews builds "No stub ends" only if DoAppearanceOverrides created or found the
            // "Stubbed" view, so the call order matters.
            DoStubViews(acd, dish, instrFile, activeView);

            // Health is counted over every constraint in the assembly, including ones from earlier
            // runs or made by hand, not only the ones added now.
            int nbad = 0;
            foreach (AssemblyConstraint a in acd.Constraints)
            {
                bool h = false; try { h = a.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
                if (!h) nbad++;
            }
            Log("STUBS DONE: " + ok + " placed, " + bad + " failed, " + miss + " missing-part; constraints " + acd.Constraints.Count + " total, " + nbad + " sick");
            // The save needs both no failed lines and no unhealthy constraint anywhere in the
            // assembly.
            if (bad == 0 && nbad == 0)
            {
                // refuse to save while a library file outside the iam folder stays dirty
                if (!GuardLibrarySave(doc))
                {
                    // Return 5 here means everything solved but a referenced file outside the iam
                    // folder stayed modified.
                    Log("iam NOT saved - a library file would have been written (landmine 35 guard)");
                    return 5;
                }
                // Logs both process ids next to the save.
                Log("SAVE_PID " + System.Diagnostics.Process.GetCurrentProcess().Id + " INVENTOR_PID " + GetInventorPid(inv));
                inv.SilentOperation = false;
                // The finally block sets silent operation back on even if Save throws.
                try { doc.Save(); Log("iam saved (pipeline deliverable)"); }
                finally { inv.SilentOperation = true; }
                // 8 means saved, but at least one stub end was skipped because its file gave no
                // geometry or could not be placed.
                return miss > 0 ? 8 : 0;
            }
            Log("NOT saved (failures/sick)");
            // Code 5 is shared with the library guard above; the logged line tells the two apart.
            return 5;
        }
        catch (Exception ex) { Log("stage-stubs error: " + ex.Message.Split('\n')[0]); return 4; }
        finally
        {
            // The true argument closes without saving again, so after the explicit save earlier,
            // or after a failure, no further write happens here.
            if (doc != null) { try { doc.Close(true); } catch { } }
            // The instance created at the start is quit on every exit path, including the early
            // returns inside the try.
            try { inv.Quit(); } catch { }
        }
    }

    static uint GetInventorPid(Inventor.Application inv)
    {
        // Returns 0 when the window handle or the lookup is unavailable.
        try { uint pid; GetWindowThreadProcessId((IntPtr)inv.MainFrameHWND, out pid); return pid; }
        catch { return 0; }
    }

    // --- neck slant: the two endpoints of the tag's slanted neck line, read from its
    // own trim sketch (a line that is neither horizontal nor vertical) ---
    static bool NeckSlant(Inventor.PartComponentDefinition pd, string tag, out Inventor.Point tanA, out Inventor.Point tanB)
    {
        // Both outputs are cleared first, so a false result always comes with null points.
        tanA = null; tanB = null;
        Inventor.PlanarSketch sk = null;
        // The tag's <tag>_TRIM_SK sketch is preferred; <tag>_CUT_SKETCH is the fallback name.
        foreach (Inventor.PlanarSketch s in pd.Sketches) if (s.Name == tag + "_TRIM_SK") { sk = s; break; }
        if (sk == null) foreach (Inventor.PlanarSketch s in pd.Sketches) if (s.Name == tag + "_CUT_SKETCH") { sk = s; break; }
        if (sk == null) return false;
        foreach (Inventor.SketchLine l in sk.SketchLines)
        {
            // Reference and construction lines are helpers, not the neck outline, so they are
            // skipped.
            if (l.Reference || l.Construction) continue;
            Inventor.Point2d a = l.StartSketchPoint.Geometry, b = l.EndSketchPoint.Geometry;
            // A line counts as slanted only if it moves more than 0.3 sketch units (3 mm in cm
            // units) in both X and Y; the loop does not break, so when several qualify the last
            // one wins.
            if (Math.Abs(a.X - b.X) > 0.3 && Math.Abs(a.Y - b.Y) > 0.3)
            { tanA = sk.SketchToModelSpace(a); tanB = sk.SketchToModelSpace(b); }
        }
        return tanA != null;
    }

    // is p part of parent's sub-occurrence tree?
    static bool IsUnder(ComponentOccurrence p, ComponentOccurrence parent)
    {
        // The tree is walked recursively; an exception anywhere during the walk results in false.
        try
        {
            foreach (ComponentOccurrence o in parent.SubOccurrences)
            {
                // Name equality also counts as a match, so a sub-occurrence that only shares the
                // name is treated as the same one.
                if (ReferenceEquals(o, p) || o.Name == p.Name) return true;
                if (IsUnder(p, o)) return true;
            }
        }
        catch { }
        return false;
    }

    // the lowest point of the tag's neck slant, in mm above RL - NaN when there is no trim sketch
    static double NeckLowRL(Inventor.PartComponentDefinition pd, string tag)
    {
        Inventor.Point a, b;
        if (!NeckSlant(pd, tag, out a, out b)) return double.NaN;
        // Sketch points are returned in model space in cm, so ×10 gives mm; for example, a low end
        // at Y = -20 cm is -200 mm and lies 165 mm above RL.
        double lowY = Math.Min(a.Y, b.Y) * 10.0; // model Y in mm
        return 365.0 + lowY;                     // RL_plane is at model Y -365 mm
    }

    // --- rule 7.8: the mitre cut that trims the stub end along the neck slant. A closed
    // profile on the tag's section plane (the slant line, extended both ways, down to a
    // line normal to the axis below the neck and the stub) is cut symmetrically by the
    // slab width; only the stub stays a participant of the cut ---
    static bool DoMitre(Application inv, AssemblyDocument doc, AssemblyComponentDefinition acd,
                        ComponentOccurrence dish, ComponentOccurrence stub, string tag, double slabMm)
    {
        // The mitre uses the dish part's own tag datums and sketches, so an assembly-based dish
        // cannot be mitred.
        PartComponentDefinition pd = dish.Definition as PartComponentDefinition;
        if (pd == null) { Log("   mitre " + tag + ": dish is not a part"); return false; }

        // Same sketch priority as NeckSlant; here it only checks that one of the two exists before
        // NeckSlant reads it.
        PlanarSketch tk = null;
        foreach (Inventor.PlanarSketch s in pd.Sketches)
            if (s.Name == tag + "_TRIM_SK") { tk = s; break; }
        if (tk == null) foreach (Inventor.PlanarSketch s in pd.Sketches)
            if (s.Name == tag + "_CUT_SKETCH") { tk = s; break; }
        if (tk == null) { Log("   mitre " + tag + ": " + tag + "_TRIM_SK / _CUT_SKETCH missing"); return false; }

        Inventor.Point tanA, tanB; // the slant line on the dish's own part sketch
        if (!NeckSlant(pd, tag, out tanA, out tanB)) { Log("   mitre " + tag + ": tangent not found"); return false; }
        WorkAxis dishAx = Axis(pd, tag + "_AXIS");
        WorkPlane dishSec = Plane(pd, tag + "_SECTION");
        if (dishAx == null || dishSec == null) { Log("   mitre " + tag + ": axis/section missing"); return false; }
        Inventor.UnitVector d1 = dishAx.Line.Direction;
        Inventor.Point rp = dishAx.Line.RootPoint;
        double ux = d1.X, uy = d1.Y, uz = d1.Z;
        // Flipping to positive Y makes "lower along the axis" mean smaller projected values below.
        if (uy < 0) { ux = -ux; uy = -uy; uz = -uz; }

        TransientGeometry tg = inv.TransientGeometry;

        // --- (1) the cut sketch on the tag's section plane ---
        PlanarSketch cs = null;
        // An assembly sketch already carrying the name is reused, and the profile lines are added
        // to it.
        foreach (PlanarSketch s in acd.Sketches) if (s.Name == tag + "_STUB_SKETCH") { cs = s; break; }
        if (cs == null)
        {
            cs = acd.Sketches.Add(Proxy(dish, dishSec), false);
            cs.Name = tag + "_STUB_SKETCH";
        }

        // --- (2) the axis direction in sketch space, and the cut depth along it ---
        Inventor.Point2d ta = cs.ModelToSketchSpace(tanA);
        Inventor.Point2d tb = cs.ModelToSketchSpace(tanB);
        Inventor.Point2d r0 = cs.ModelToSketchSpace(tg.CreatePoint(rp.X, rp.Y, rp.Z));
        Inventor.Point2d r1 = cs.ModelToSketchSpace(tg.CreatePoint(rp.X + ux, rp.Y + uy, rp.Z + uz));
        // sx, sy is the axis direction as seen in the sketch, normalised to unit length; it
        // measures position along the axis.
        double sx = r1.X - r0.X, sy = r1.Y - r0.Y;
        double sl = Math.Sqrt(sx * sx + sy * sy);
        sx /= sl; sy /= sl;
        // pa and pb are the slant endpoints' positions along the axis, in sketch units (cm).
        double pa = ta.X * sx + ta.Y * sy;
        double pb = tb.X * sx + tb.Y * sy;
        // The cut floor starts 10 cm (100 mm) below the lower slant endpoint along the axis.
        double cutAt = Math.Min(pa, pb) - 10.0;
        try
        {
            // reach below the lowest corner of the stub's range box as well
            Inventor.Box box = stub.RangeBox;
            double[] xs = new double[] { box.MinPoint.X, box.MaxPoint.X };
            double[] ys = new double[] { box.MinPoint.Y, box.MaxPoint.Y };
            double[] zs = new double[] { box.MinPoint.Z, box.MaxPoint.Z };
            double stubLow = double.MaxValue;
            foreach (double x in xs)
                foreach (double y in ys)
                    foreach (double z in zs)
                    {
                        Inventor.Point2d q = cs.ModelToSketchSpace(tg.CreatePoint(x, y, z));
                        double pq = q.X * sx + q.Y * sy;
                        if (pq < stubLow) stubLow = pq;
                    }
            // The floor moves down to 5 cm below the stub's lowest corner when that is lower. For
            // example, pa 12 and pb 18 give cutAt 2, and a lowest corner at -7 moves it to -12.
            if (stubLow < double.MaxValue && stubLow - 5.0 < cutAt) cutAt = stubLow - 5.0;
        }
        catch { }

        // --- (3) the closed profile: slant extended 20 each way, then down to cutAt ---
        double ex = tb.X - ta.X, ey = tb.Y - ta.Y;
        double el = Math.Sqrt(ex * ex + ey * ey);
        if (el > 1e-6) { ex /= el; ey /= el; }
        else { ex = 1.0; ey = 0.0; }
        // The slant is extended 20 cm past each endpoint so the cut fully crosses the stub's
        // width.
        double p0x = ta.X - ex * 20.0, p0y = ta.Y - ey * 20.0;
        double p1x = tb.X + ex * 20.0, p1y = tb.Y + ey * 20.0;
        double s0 = p0x * sx + p0y * sy, s1 = p1x * sx + p1y * sy;
        // q0 and q1 are p0 and p1 slid along the axis down to the floor cutAt, so l2 and l4 run
        // parallel to the axis and l3 lies normal to it at the floor.
        double q0x = p0x + (cutAt - s0) * sx, q0y = p0y + (cutAt - s0) * sy;
        double q1x = p1x + (cutAt - s1) * sx, q1y = p1y + (cutAt - s1) * sy;
        SketchLine l1 = cs.SketchLines.AddByTwoPoints(tg.CreatePoint2d(p0x, p0y), tg.CreatePoint2d(p1x, p1y));
        // Each line starts on the previous line's end sketch point, so the four lines share points
        // and form one closed loop that the profile needs.
        SketchLine l2 = cs.SketchLines.AddByTwoPoints(l1.EndSketchPoint, tg.CreatePoint2d(q1x, q1y));
        SketchLine l3 = cs.SketchLines.AddByTwoPoints(l2.EndSketchPoint, tg.CreatePoint2d(q0x, q0y));
        SketchLine l4 = cs.SketchLines.AddByTwoPoints(l3.EndSketchPoint, l1.StartSketchPoint);
        foreach (SketchLine ln in new SketchLine[] { l1, l2, l3, l4 })
            try { cs.GeometricConstraints.AddGround((SketchEntity)ln); } catch { }
        ObjectCollection oc = inv.TransientObjects.CreateObjectCollection(Missing.Value);
        oc.Add(l1);
        oc.Add(l2);
        oc.Add(l3);
        oc.Add(l4);
        // The profile is built from exactly these four lines, ignoring any other geometry in a
        // reused sketch.
        Profile prof = cs.Profiles.AddForSolid(false, oc, Missing.Value);

        // --- (4) symmetric cut of the slab width in the assembly ---
        ExtrudeDefinition ed = acd.Features.ExtrudeFeatures.CreateExtrudeDefinition(prof, PartFeatureOperationEnum.kCutOperation);
        // F0 rounds the slab to whole millimetres, for example 12.6 becomes "13 mm"; symmetric
        // extent splits it evenly on both sides of the section plane.
        ed.SetDistanceExtent(slabMm.ToString("F0") + " mm", PartFeatureExtentDirectionEnum.kSymmetricExtentDirection);
        ExtrudeFeature ef = acd.Features.ExtrudeFeatures.Add(ed);
        // the cut belongs to THIS stub only - every other participant is removed
        System.Collections.Generic.List<ComponentOccurrence> others = new System.Collections.Generic.List<ComponentOccurrence>();
        int kept = 0;
        // Participants are collected first and removed afterwards, so the collection is not
        // changed while it is being enumerated.
        foreach (ComponentOccurrence o in ef.Participants)
        {
            bool isStub = false;
            // The stub itself, an occurrence with its name, or anything inside it counts as the
            // stub; anything that throws during the check is removed.
            try { isStub = ReferenceEquals(o, stub) || o.Name == stub.Name || IsUnder(o, stub); } catch { }
            if (isStub) kept++; else others.Add(o);
        }
        foreach (ComponentOccurrence o in others) ef.RemoveParticipant(o);
        // A stub missing from the participants only produces a warning; the health and dish checks
        // below decide the result.
        if (kept == 0) Log("   mitre " + tag + ": WARNING - the stub was not among the cut participants");
        ef.Name = tag + "_STUB_MITRE";
        try { doc.Update(); } catch { }
        try { cs.Visible = false; } catch { }

        bool healthy = false; try { healthy = ef.HealthStatus == Inventor.HealthStatusEnum.kUpToDateHealth; } catch { }
        bool dishOk = false;
        // Participants are read again after the removals, so this confirms that the dish really
        // ended up outside the cut.
        foreach (ComponentOccurrence o in ef.Participants) if (o.Name == dish.Name) { dishOk = true; break; }
        Log("   mitre " + tag + ": " + (healthy ? "healthy" : "SICK")
            + ", participants exclude dish: " + (!dishOk));
        // Success needs both a healthy feature and the dish excluded; the stub check above does
        // not affect the return value.
        return healthy && !dishOk;
    }

    // --- rule 7.8: the manhole stump, seated on MANHOLE HT (150 mm above the point where
    // N1_AXIS pierces the outer crown sphere), clocked to N1_Plane, axis on N1_AXIS ---
    static bool DoManholeStump(Application inv, AssemblyDocument doc, AssemblyComponentDefinition acd, ComponentOccurrence dish, string stumpPath)
    {
        // All three manhole datums are looked up in the dish part; MANHOLE HT is optional and
        // built below when missing.
        PartComponentDefinition pd = dish.Definition as PartComponentDefinition;
        if (pd == null) { Log("   manhole: dish is not a part"); return false; }
        WorkAxis manAx = Axis(pd, "N1_AXIS");
        WorkPlane nPl = Plane(pd, "N1_Plane");
        // An existing MANHOLE HT is reused as it is, however it was built; the manhole-stump
        // command in Main builds it another way.
        WorkPlane manHT = Plane(pd, "MANHOLE HT");
        if (manAx == null || nPl == null) { Log("   manhole: N1_AXIS/N1_Plane missing"); return false; }
        TransientGeometry tg = inv.TransientGeometry;
        if (manHT == null)
        {
            Inventor.UnitVector d1 = manAx.Line.Direction;
            Inventor.Point rp = manAx.Line.RootPoint;
            double ux = d1.X, uy = d1.Y, uz = d1.Z;
            // The upward direction makes the "upper" pierce point and the +15 cm step below go
            // away from the dish bottom.
            if (uy < 0) { ux = -ux; uy = -uy; uz = -uz; }
            // the outer crown: the largest sphere centred on the Y axis
            Inventor.Sphere crown = null;
            double crownR = 0.0;
            foreach (SurfaceBody b in pd.SurfaceBodies)
                foreach (Face f in b.Faces)
                {
                    if (f.SurfaceType != SurfaceTypeEnum.kSphereSurface) continue;
                    Inventor.Sphere sp = (Inventor.Sphere)f.Geometry;
                    // Only spheres centred within 1 cm of the model Y axis in X and Z count.
                    if (Math.Abs(sp.CenterPoint.X) > 1.0 || Math.Abs(sp.CenterPoint.Z) > 1.0) continue;
                    if (sp.Radius > crownR) { crownR = sp.Radius; crown = sp; }
                }
            if (crown == null) { Log("   manhole: outer crown sphere not found"); return false; }
            // Solves |root + t·u - centre|² = R² with unit u, that is t² + 2·bq·t + cq = 0, so t =
            // -bq ± √(bq² - cq). For example, with the root at the centre and R 100: bq 0, cq
            // -10000, t = ±100.
            double ox = rp.X - crown.CenterPoint.X, oy = rp.Y - crown.CenterPoint.Y, oz = rp.Z - crown.CenterPoint.Z;
            double bq = ox * ux + oy * uy + oz * uz;
            double cq = ox * ox + oy * oy + oz * oz - crownR * crownR;
            double disc = bq * bq - cq;
            if (disc < 0) { Log("   manhole: axis misses the crown sphere"); return false; }
            double sq = Math.Sqrt(disc);
            double t1 = -bq + sq, t2 = -bq - sq;
            // Of the two hits, the one with the larger Y is kept.
            double t = (rp.Y + t1 * uy > rp.Y + t2 * uy) ? t1 : t2; // the upper pierce point
            double px = rp.X + t * ux, py = rp.Y + t * uy, pz = rp.Z + t * uz;
            // 15 cm along the axis is the 150 mm step above the crown pierce point.
            Inventor.Point htPt = tg.CreatePoint(px + 15.0 * ux, py + 15.0 * uy, pz + 15.0 * uz);
            Inventor.WorkPoint hp = pd.WorkPoints.AddFixed(htPt, false); hp.Visible = false;
            manHT = pd.WorkPlanes.AddByNormalToCurve(manAx, hp, false);
            // The plane is made visible here; the tidy step in StageStubs hides it again before
            // the views are built.
            manHT.Name = "MANHOLE HT"; manHT.Visible = true;
            // The dish part is updated and saved so MANHOLE HT persists in the part file; a
            // failure is only logged and placement goes on with the unsaved datum.
            Inventor.Document dishDoc = (Inventor.Document)pd.Document;
            try
            {
                dishDoc.Update();
                dishDoc.Save2(false, Missing.Value);
                Log("   MANHOLE HT created at crown-pierce+150: (" + (htPt.X * 10.0).ToString("F1") + "," + (htPt.Y * 10.0).ToString("F1") + "," + (htPt.Z * 10.0).ToString("F1") + ") mm, part saved");
            }
            catch (Exception e) { Log("   part save deferred: " + e.Message.Split('\n')[0]); }
        }
        Inventor.Matrix mx = tg.CreateMatrix();
        Inventor.Point p0 = manAx.Line.RootPoint;
        // Start position 20 cm off in X and 40 cm up from the axis root; the three constraints
        // below set the final position.
        mx.SetTranslation(tg.CreateVector(p0.X - 20.0, p0.Y + 40.0, p0.Z), true);
        ComponentOccurrence mo = acd.Occurrences.Add(stumpPath, mx);
        object mDef = mo.Definition;
        // failures counts constraints that could not be added at all; the health count below
        // catches those that were added but do not solve.
        int failures = 0;
        try
        {
            // The seat tries FLUSH first and falls back to MATE under the same name, so either
            // type satisfies the health check.
            FlushConstraint f1 = acd.Constraints.AddFlushConstraint(Proxy(mo, Plane(mDef, "XZ Plane")), Proxy(dish, manHT), 0.0, Missing.Value, Missing.Value);
            f1.Name = "N1_Stump_HT";
        }
        catch (Exception e)
        {
            Log("   HT flush: " + e.Message.Split('\n')[0] + " -> MATE");
            try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(Proxy(mo, Plane(mDef, "XZ Plane")), Proxy(dish, manHT), 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m1.Name = "N1_Stump_HT";
            }
            catch { failures++; }
        }
        try
        {
            MateConstraint m2 = acd.Constraints.AddMateConstraint(Proxy(mo, Plane(mDef, "XY Plane")), Proxy(dish, nPl), 0.0,
                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
            m2.Name = "N1_Stump_Clock";
        }
        catch { failures++; }
        try
        {
            MateConstraint m3 = acd.Constraints.AddMateConstraint(Proxy(mo, Axis(mDef, "Y Axis")), Proxy(dish, manAx), 0.0,
                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
            m3.Name = "N1_Stump_Axis";
        }
        catch { failures++; }
        try { doc.Update(); } catch { }
        int nok = 0;
        // Constraints are found by their three fixed names, so a stump constraint with one of
        // these names from another source would also be counted.
        foreach (AssemblyConstraint c in acd.Constraints)
        {
            if (c.Name != "N1_Stump_HT" && c.Name != "N1_Stump_Clock" && c.Name != "N1_Stump_Axis") continue;
            bool h = false; try { h = c.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
            if (h) nok++;
        }
        Log("   manhole stump " + Path.GetFileName(stumpPath) + ": " + nok + "/3 constraints healthy");
        // If this returns false the stump stays in the assembly with whatever constraints it got,
        // and StageStubs only counts it as failed.
        return failures == 0 && nok == 3;
    }

    // --- rule 7.5: body flange on the tag's own height datum <tag>_HT (dish XZ + offset),
    // axis mate to <tag>_AXIS, clocked to <tag>_Plane when that is solvable ---
    static bool DoBodyFlange(Application inv, AssemblyDocument doc, AssemblyComponentDefinition acd, ComponentOccurrence dish, string tag, string flangePath, double topAboveMm)
    {
        // Only part dishes are handled, because _AXIS, _Plane and _HT are read from the part
        // definition.
        PartComponentDefinition pd = dish.Definition as PartComponentDefinition;
        if (pd == null) { Log("   flange: dish is not a part"); return false; }
        WorkAxis axis = Axis(pd, tag + "_AXIS");
        WorkPlane tagPl = Plane(pd, tag + "_Plane");
        if (axis == null) { Log("   flange: " + tag + "_AXIS missing"); return false; }
        TransientGeometry tg = inv.TransientGeometry;
        // An existing <tag>_HT is reused whatever its orientation; the vertical check below
        // applies only when it has to be created.
        WorkPlane hp = Plane(pd, tag + "_HT");
        if (hp == null)
        {   // vertical axis => datum = dish XZ plane + offset
            Inventor.UnitVector dir = axis.Line.Direction;
            // Only near-vertical axes qualify: |dir.Y| must be at least 0.9999, which is about
            // 0.8° from vertical, because the datum is an offset of the horizontal XZ plane.
            if (Math.Abs(dir.Y) < 0.9999) { Log("   flange: " + tag + "_AXIS is not vertical - XZ datum does not apply"); return false; }
            WorkPlane xz = Plane(pd, "XZ Plane");
            if (xz == null) { Log("   flange: dish XZ Plane missing"); return false; }
            // The offset goes from mm to cm, so a top 450 mm above XZ becomes a plane 45.0 cm
            // above the dish XZ plane.
            hp = pd.WorkPlanes.AddByPlaneAndOffset(xz, topAboveMm / 10.0, false); hp.Name = tag + "_HT";
            try { hp.Visible = false; } catch { }
            // The part is saved so the new datum persists; any error is ignored.
            try { Inventor.Document dd = (Document)pd.Document; dd.Update(); dd.Save2(false, Missing.Value); } catch { }
            Log("   " + tag + "_HT: flange face at XZ + " + topAboveMm.ToString("F0") + " mm");
        }
        Inventor.Matrix mx = tg.CreateMatrix();
        Inventor.Point p0 = axis.Line.RootPoint;
        mx.SetTranslation(tg.CreateVector(p0.X, p0.Y + 40.0, p0.Z), true);
        ComponentOccurrence fo = acd.Occurrences.Add(flangePath, mx);
        // An empty occurrence is deleted directly, since it has no constraints yet.
        if (CountBodies(fo, 0) == 0)
        {
            Log("   flange: NO geometry (child part missing from the Vault workspace)");
            try { fo.Delete(); } catch { }
            return false;
        }
        object fDef = fo.Definition;
        try
        {
            // Without the axis mate the flange has no position to build on, so the occurrence and
            // its constraints are dropped immediately.
            MateConstraint m1 = acd.Constraints.AddMateConstraint(Proxy(fo, Axis(fDef, "Y Axis")), Proxy(dish, axis), 0.0,
                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
            m1.Name = tag + "_Flange_Axis";
        }
        catch (Exception e) { Log("   flange axis mate: " + e.Message.Split('\n')[0]); DropFlange(acd, fo, tag); return false; }
        try
        {
            // Height is tried as FLUSH first, then MATE; if both throw, the flange is dropped.
            FlushConstraint f1 = acd.Constraints.AddFlushConstraint(Proxy(fo, Plane(fDef, "XZ Plane")), Proxy(dish, hp), 0.0, Missing.Value, Missing.Value);
            f1.Name = tag + "_Flange_HT";
        }
        catch (Exception e)
        {
            Log("   flange HT flush: " + e.Message.Split('\n')[0] + " -> MATE");
            try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(Proxy(fo, Plane(fDef, "XZ Plane")), Proxy(dish, hp), 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m1.Name = tag + "_Flange_HT";
            }
            catch (Exception e2) { Log("   flange HT mate: " + e2.Message.Split('\n')[0]); DropFlange(acd, fo, tag); return false; }
        }
        try { doc.Update(); } catch { }
        // a sick FLUSH height constraint is retried as MATE
        foreach (AssemblyConstraint c in acd.Constraints)
        {
            if (c.Name != tag + "_Flange_HT") continue;
            bool h = false; try { h = c.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
            if (!h)
            {
                try
                {
                    // The unhealthy FLUSH is deleted before the MATE is added; if the retry
                    // throws, the height may be left without a constraint, and the final check
                    // then finds no healthy HT.
                    c.Delete();
                    MateConstraint m2 = acd.Constraints.AddMateConstraint(Proxy(fo, Plane(fDef, "XZ Plane")), Proxy(dish, hp), 0.0,
                        InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                    m2.Name = tag + "_Flange_HT";
                    doc.Update();
                    Log("   " + tag + "_Flange_HT: FLUSH was sick -> MATE");
                }
                catch (Exception e) { Log("   flange HT MATE retry: " + e.Message.Split('\n')[0]); }
            }
            break;
        }
        // Clocking is attempted only when the dish has <tag>_Plane; without it the flange may
        // rotate about its axis.
        if (tagPl != null)
        {
            AssemblyConstraint clock = null;
            try
            {
                clock = (AssemblyConstraint)acd.Constraints.AddFlushConstraint(Proxy(fo, Plane(fDef, "XY Plane")), Proxy(dish, tagPl), 0.0, Missing.Value, Missing.Value);
                clock.Name = tag + "_Flange_Clock";
                doc.Update();
            }
            catch { }
            bool ch = false;
            try { ch = clock != null && clock.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
            // A clock constraint that exists but is unhealthy is deleted, so round flanges, where
            // rotation is undefined, do not count as sick.
            if (clock != null && !ch)
            {
                try { clock.Delete(); doc.Update(); } catch { }
                Log("   " + tag + "_Flange_Clock: not solvable - left free (round flange)");
            }
        }
        // Every <tag>_Flange_ constraint is counted, including any from earlier runs; success
        // needs none sick, at least axis plus height, and a healthy height.
        int sick = 0, total = 0;
        bool htOk = false;
        foreach (AssemblyConstraint c in acd.Constraints)
        {
            if (!c.Name.StartsWith(tag + "_Flange_")) continue;
            total++;
            bool h = false; try { h = c.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
            if (!h) { sick++; Log("   SICK: " + c.Name); }
            else if (c.Name == tag + "_Flange_HT") htOk = true;
        }
        Log("   body flange " + Path.GetFileName(flangePath) + ": " + (total - sick) + "/" + total + " constraints healthy" + (htOk ? "" : " - NO healthy height constraint"));
        if (sick == 0 && total >= 2 && htOk) return true;
        // On failure the flange and all its constraints are removed, so a failed line leaves no
        // half-placed flange behind.
        DropFlange(acd, fo, tag);
        return false;
    }

    // clear the dirty flag of every referenced document outside the iam folder; false when
    // one stays dirty or the references cannot be read
    static bool GuardLibrarySave(AssemblyDocument doc)
    {
        // Relies on Windows backslash separators throughout.
        string baseDir; // the iam folder with a trailing separator
        try
        {
            string d0 = Path.GetDirectoryName(doc.FullFileName);
            // The trailing separator keeps a sibling folder such as "...\Job2" from passing as
            // inside "...\Job".
            baseDir = d0.TrimEnd('\\') + "\\";
        }
        catch (Exception e) { Log("   library-save guard: iam folder unreadable - " + e.Message.Split('\n')[0]); return false; }
        System.Collections.Generic.List<Document> refs = new System.Collections.Generic.List<Document>();
        // Enumerates the whole reference tree; if it cannot be read, the guard answers false and
        // the save is refused.
        try { foreach (Document rd in doc.AllReferencedDocuments) refs.Add(rd); }
        catch (Exception e) { Log("   library-save guard: referenced documents unreadable - " + e.Message.Split('\n')[0]); return false; }
        bool ok = true;
        foreach (Document rd in refs)
        {
            string name = "?";
            try
            {
                name = rd.FullFileName;
                // Documents under the iam folder, subfolders included, are left dirty and are
                // written by the save.
                if (name.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue; // our assembly
                if (!rd.Dirty) continue;
                rd.Dirty = false; // keep the library file from being written by the iam save
                // Dirty is read back because setting it to false may not clear it; a document that
                // stays dirty makes the guard refuse.
                if (rd.Dirty) { ok = false; Log("   library file STILL dirty after un-dirty: " + name); }
                else Log("   library file kept unsaved (was dirty): " + name);
            }
            catch (Exception e) { ok = false; Log("   library-save guard: " + name + " - " + e.Message.Split('\n')[0]); }
        }
        // ok is false if any outside document stayed dirty or threw while being checked.
        return ok;
    }

    // remove a failed flange: its <tag>_Flange_ constraints first, then the occurrence
    static void DropFlange(AssemblyComponentDefinition acd, ComponentOccurrence fo, string tag)
    {
        // Constraints are collected first and deleted afterwards, so the collection is not changed
        // while it is being enumerated.
        System.Collections.Generic.List<AssemblyConstraint> doomed = new System.Collections.Generic.List<AssemblyConstraint>();
        foreach (AssemblyConstraint c in acd.Constraints)
            if (c.Name.StartsWith(tag + "_Flange_")) doomed.Add(c);
        foreach (AssemblyConstraint c in doomed)
            try { c.Delete(); } catch { }
        // The occurrence is deleted after its constraints; a delete error is ignored and the log
        // line is written regardless.
        try { fo.Delete(); } catch { }
        Log("   flange: placement failed - occurrence removed");
    }

    /// <summary>
    /// Returns the number of occurrences that received the dish appearance; it also creates or
    /// activates the "Stubbed" design view that DoStubViews depends on.
    /// </summary>
    static int DoAppearanceOverrides(AssemblyDocument doc, AssemblyComponentDefinition acd, Inventor.ComponentOccurrence dish)
    {
        // the dish part's active appearance, copied onto the assembly doc so every
        // occurrence can reference it
        Inventor.Asset dishAsset = null;
        // Any failure in the cast chain, such as a dish that is not a part, leaves dishAsset null
        // and skips the overrides and the view setup.
        try { dishAsset = ((Inventor.PartDocument)((Inventor.PartComponentDefinition)dish.Definition).Document).ActiveAppearance; } catch { }
        if (dishAsset == null) { Log("   appearance: dish asset unreadable - skipped"); return 0; }
        Inventor.Asset local = null;
        // An assembly asset with the same display name is reused, so reruns do not copy the
        // appearance again.
        foreach (Inventor.Asset a in doc.Assets) if (a.DisplayName == dishAsset.DisplayName) { local = a; break; }
        if (local == null) local = dishAsset.CopyTo(doc, Missing.Value);

        // the overrides are set while the "Stubbed" design view is active so they persist there
        try
        {
            Inventor.RepresentationsManager rm = acd.RepresentationsManager;
            Inventor.DesignViewRepresentation sv = null;
            // The loop does not break, so if several views carry the name, the last one is used.
            foreach (Inventor.DesignViewRepresentation v in rm.DesignViewRepresentations) if (v.Name == StubbedView) sv = v;
            if (sv == null) sv = rm.DesignViewRepresentations.Add(StubbedView, false);
            // The view is activated before the overrides, so they are stored in "Stubbed"; if this
            // block fails, the overrides still go into whichever view is active.
            sv.Activate();
            Log("   appearance: design view 'Stubbed' active (overrides persist there)");
        }
        catch (Exception e) { Log("   appearance: design view setup failed - " + e.Message.Split('\n')[0]); }
        int aN = 0;
        foreach (ComponentOccurrence o in acd.Occurrences)
        {
            // The dish is recognised by name and keeps its own appearance; every other top-level
            // occurrence gets the dish's appearance.
            if (o.Name == dish.Name) continue;
            try { o.Appearance = local; aN++; } catch { }
        }
        Log("   appearance: " + aN + " occurrences overridden with " + local.DisplayName);
        return aN;
    }

    static void DoStubViews(AssemblyComponentDefinition acd, Inventor.ComponentOccurrence dish, string instrFile, string activeView)
    {
        // nv stays null if the lookup fails, which steers the final view choice back to "Stubbed".
        Inventor.DesignViewRepresentation sv = null, nv = null;
        try
        {
            Inventor.RepresentationsManager rm = acd.RepresentationsManager;
            foreach (Inventor.DesignViewRepresentation v in rm.DesignViewRepresentations)
            {
                if (v.Name == StubbedView) sv = v;
                if (v.Name == NoStubsView) nv = v;
            }
            // Without "Stubbed", no view is created or activated here, and the save keeps whatever
            // view is current.
            if (sv == null)
            {
                Log("   views: 'Stubbed' missing - 'No stub ends' not created");
                return;
            }
            // "Stubbed" is activated before "No stub ends" is added or activated.
            sv.Activate();
            if (nv == null) nv = rm.DesignViewRepresentations.Add(NoStubsView, false);
            nv.Activate();
            int hidden = 0;
            // Visibility set while "No stub ends" is active is stored in that view only, which
            // keeps "Stubbed" unchanged.
            foreach (Inventor.ComponentOccurrence o in acd.Occurrences)
            {
                if (o.Name == dish.Name)
                {
                    // The dish is forced visible in this view in case an earlier run or a user hid
                    // it.
                    try { if (o.Visible == false) o.Visible = true; } catch { }
                    continue; // the dish stays visible
                }
                // hidden increases for every non-dish occurrence whose visibility was read,
                // including ones that were already hidden.
                try { if (o.Visible == true) o.Visible = false; hidden++; } catch (Exception e) { Log("   views: " + o.Name + " could not be hidden - " + e.Message.Split('\n')[0]); }
            }
            // Datums and sketches are hidden in this view as well.
            foreach (Inventor.WorkPlane wp in acd.WorkPlanes) if (wp.Visible == true) wp.Visible = false;
            foreach (Inventor.WorkAxis wa in acd.WorkAxes) if (wa.Visible == true) wa.Visible = false;
            foreach (Inventor.PlanarSketch sk in acd.Sketches) if (sk.Visible == true) sk.Visible = false;
            Log("   views: '" + NoStubsView + "' - " + hidden + " stub ends/stumps/body flange hidden, dish visible");
        }
        catch (Exception e) { Log("   views: 'No stub ends' setup FAILED - " + e.Message.Split('\n')[0]); }

        // the view requested on the command line is left active for the save
        Inventor.DesignViewRepresentation actv = (activeView == NoStubsView) ? nv : sv;
        // If "No stub ends" was requested but could not be set up, "Stubbed" is used instead.
        if (actv == null) actv = sv;
        if (actv == null) return;
        try { actv.Activate(); Log("   views: '" + actv.Name + "' active for the save"); }
        catch (Exception e) { Log("   views: activating '" + actv.Name + "' FAILED - " + e.Message.Split('\n')[0]); }
    }

    static int Main(string[] args)
    {
        // All commands need at least a command word and one more argument; code 2 always means a
        // usage error.
        if (args.Length < 2) { Log("usage: AsmTool origin|place-stump|gap|stub|stage-stubs <docKey> [args]"); return 2; }
        if (args[0] == "stage-stubs")
        {
            if (args.Length < 3) { Log("usage: stage-stubs <iamPath> <instrFile> [Stubbed|\"No stub ends\"]"); return 2; }
            // The view argument defaults to "Stubbed".
            string view = (args.Length >= 4) ? args[3] : StubbedView;
            if (view != StubbedView && view != NoStubsView) { Log("stage-stubs: unknown view '" + view + "'"); return 2; }
            return StageStubs(args[1], args[2], view);
        }
        Application inv;
        // Every command except stage-stubs works on the Inventor session already running and
        // leaves it open.
        try { inv = (Application)Marshal.GetActiveObject("Inventor.Application"); }
        catch { Log("no running Inventor"); return 3; }
        // args[1] is a path substring, so a short key can select the wrong assembly when several
        // are open.
        AssemblyDocument doc = FindDoc(inv, args[1]);
        if (doc == null) { Log("assembly not open: " + args[1]); return 3; }
        // Activating the document makes it the active window for the commands below.
        doc.Activate();
        AssemblyComponentDefinition acd = doc.ComponentDefinition;
        Log("doc: " + Path.GetFileName(doc.FullFileName));

        // The origin command does not check whether the origin constraints already exist; each of
        // the three is tried separately, failures are only logged, and the command returns 0.
        if (args[0] == "origin")
        {
            ComponentOccurrence dish = acd.Occurrences[1];
            object dishDef = dish.Definition;
            Log("dish: " + dish.Name);
            object y1 = Proxy(dish, Axis(dishDef, "Y Axis"));
            object xz = Proxy(dish, Plane(dishDef, "XZ Plane"));
            object xy = Proxy(dish, Plane(dishDef, "XY Plane"));
            try
            {
                MateConstraint m = acd.Constraints.AddMateConstraint(y1, Axis(acd, "Y Axis"), 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m.Name = "Origin_Y_Y";
                Log("Y-Y mate OK");
            }
            catch (Exception e) { Log("Y-Y: " + e.Message.Split('\n')[0]); }
            try
            {
                FlushConstraint f = acd.Constraints.AddFlushConstraint(xz, Plane(acd, "XZ Plane"), 0.0, Missing.Value, Missing.Value);
                f.Name = "Origin_XZ_XZ";
                Log("XZ-XZ flush OK");
            }
            catch (Exception e) { Log("XZ-XZ: " + e.Message.Split('\n')[0]); }
            try
            {
                FlushConstraint f = acd.Constraints.AddFlushConstraint(xy, Plane(acd, "XY Plane"), 0.0, Missing.Value, Missing.Value);
                f.Name = "Origin_XY_XY";
                Log("XY-XY flush OK");
            }
            catch (Exception e) { Log("XY-XY: " + e.Message.Split('\n')[0]); }
            try { doc.Update(); } catch { }
            Log("constraints: " + acd.Constraints.Count);
            return 0;
        }

        // For place-stump the arguments are stumpPath, axis and optional plane; for
        // constrain-stump they are axis, optional occurrence key and optional plane, so args[2]
        // and args[3] mean different things in the two forms.
        if (args[0] == "place-stump" || args[0] == "constrain-stump")
        {
            bool place = (args[0] == "place-stump");
            if (place && args.Length < 4) { Log("usage: place-stump <docKey> <stumpPath> <dishAxisName> [dishPlaneName]"); return 2; }
            if (!place && args.Length < 3) { Log("usage: constrain-stump <docKey> <dishAxisName> [occKey] [dishPlaneName]"); return 2; }
            string dishAxisName = place ? args[3] : args[2];
            string patt = (!place && args.Length >= 4) ? args[3] : "";
            string dishPlaneName = "XY Plane"; // default dish plane for the stump's XY plane
            // For both forms the plane name sits at args[4].
            if (place && args.Length >= 5) dishPlaneName = args[4];
            if (!place && args.Length >= 5) dishPlaneName = args[4];
            ComponentOccurrence dish = acd.Occurrences[1];
            object dishDef = dish.Definition;
            WorkAxis dishAxis = Axis(dishDef, dishAxisName);
            WorkPlane dishXY = Plane(dishDef, dishPlaneName);
            // The axis is checked before the plane, so when both are missing only the axis is
            // reported.
            if (dishAxis == null) { Log(dishAxisName + " missing on the dish"); return 4; }
            if (dishXY == null) { Log(dishPlaneName + " missing on the dish"); return 4; }
            Log("dish plane for stump XY: " + dishPlaneName);

            ComponentOccurrence stump;
            if (place)
            {
                // place the stump near the dish axis (-20 cm X, +40 cm Y head-start), then lock
                // it to the datums with constraints
                Inventor.TransientGeometry tg = inv.TransientGeometry;
                Inventor.Matrix m = tg.CreateMatrix();
                Inventor.Point p = dishAxis.Line.RootPoint;
                m.SetTranslation(tg.CreateVector(p.X - 20.0, p.Y + 40.0, p.Z), true);
                // The new occurrence is not checked for geometry, unlike the batch path.
                stump = acd.Occurrences.Add(args[2], m);
                Log("stump placed: " + stump.Name);
            }
            else
            {
                // existing occurrence - lock it with the same pattern
                stump = FindOcc(acd, patt, 2);
                if (stump == null) { Log("no stump occurrence to constrain" + (patt.Length > 0 ? " matching: " + patt : "")); return 4; }
                Log("re-constraining existing stump: " + stump.Name);
                // remove a previous locking pattern on this stump so the re-run owns the state
                for (int i = acd.Constraints.Count; i >= 1; i--)
                {
                    AssemblyConstraint c = acd.Constraints[i];
                    // Every constraint whose name starts with <axis>_Stump is deleted, whichever
                    // occurrence it belongs to.
                    if (c.Name.StartsWith(dishAxisName + "_Stump"))
                    {
                        Log("  deleting constraint " + c.Name);
                        try { c.Delete(); } catch { }
                    }
                }
            }
            object stumpDef = stump.Definition;
            WorkAxis stumpAxis = Axis(stumpDef, "Y Axis");
            WorkPlane stumpXY = Plane(stumpDef, "XY Plane");

            object cAxis = Proxy(dish, dishAxis);
            object cXY = Proxy(dish, dishXY);
            object sAxis = Proxy(stump, stumpAxis);
            object sXY = Proxy(stump, stumpXY);
            try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(sAxis, cAxis, 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                // Constraint names use the dish axis name as prefix, which is how constrain-stump
                // and flip-stump find them again.
                m1.Name = dishAxisName + "_Stump_Axis";
                Log("stump Y axis <-> " + dishAxisName + " mate OK");
            }
            catch (Exception e) { Log("axis mate: " + e.Message.Split('\n')[0]); }
            try
            {
                FlushConstraint f1 = acd.Constraints.AddFlushConstraint(sXY, cXY, 0.0, Missing.Value, Missing.Value);
                f1.Name = dishAxisName + "_Stump_XY";
                Log("stump XY <-> dish XY flush OK");
            }
            catch (Exception e)
            {
                // FLUSH and MATE on the same pair differ by a 180° flip, so MATE is the fallback
                // when FLUSH cannot be added.
                Log("XY flush: " + e.Message.Split('\n')[0] + " -> trying MATE");
                try
                {
                    MateConstraint m1 = acd.Constraints.AddMateConstraint(sXY, cXY, 0.0,
                        InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                    m1.Name = dishAxisName + "_Stump_XY";
                    Log("stump XY <-> dish XY mate OK");
                }
                catch (Exception e2) { Log("XY mate: " + e2.Message.Split('\n')[0]); }
            }
            try { doc.Update(); } catch { }
            Log("constraints: " + acd.Constraints.Count);
            // Returns 0 even when a constraint failed; only the log shows it.
            return 0;
        }

        if (args[0] == "stub")
        {
            // STUB-END pattern on an already placed stub end:
            //   1. dish <tag>_AXIS (Axis) <-> stub Y Axis (Axis), MATE 0
            //   2. dish <tag>_SECTION (section plane) <-> stub XY Plane, FLUSH 0
            //   3. RL_plane <-> stub XZ Plane, FLUSH offset mm
            if (args.Length < 5) { Log("usage: stub <docKey> <tag> <occKey> <offsetMm>"); return 2; }
            string tag = args[2];
            ComponentOccurrence dish = acd.Occurrences[1];
            ComponentOccurrence stub = FindOcc(acd, args[3], 2);
            if (stub == null) { Log("no occurrence matching: " + args[3]); return 4; }
            double off;
            if (!double.TryParse(args[4], out off)) { Log("bad offsetMm: " + args[4]); return 2; }
            // Converted to cm for the API, for example 450 mm becomes 45.0.
            off = off / 10.0; // mm -> cm

            object dishDef = dish.Definition;
            WorkAxis dishAx = (tag == "M") ? Axis(dishDef, "Y Axis") : Axis(dishDef, tag + "_AXIS");
            WorkPlane dishSec = (tag == "M") ? Plane(dishDef, "XY Plane") : Plane(dishDef, tag + "_SECTION");
            WorkPlane rl = Plane(acd, "RL_plane");
            if (dishAx == null) { Log(tag + "_AXIS missing on the dish"); return 4; }
            if (dishSec == null) { Log(tag + "_SECTION missing on the dish"); return 4; }
            // This command never creates RL_plane; only stage-stubs does.
            if (rl == null) { Log("RL_plane missing in the assembly (engineer creates it, rule 7.5)"); return 4; }

            object stubDef = stub.Definition;
            WorkAxis stubAxis = Axis(stubDef, "Y Axis");
            WorkPlane stubXY = Plane(stubDef, "XY Plane");
            WorkPlane stubXZ = Plane(stubDef, "XZ Plane");

            object cDishAx = Proxy(dish, dishAx);
            object cDishSec = Proxy(dish, dishSec);
            object cStubAx = Proxy(stub, stubAxis);
            object cStubXY = Proxy(stub, stubXY);
            object cStubXZ = Proxy(stub, stubXZ);

            // restart-safe: skip constraints that already exist under this tag
            System.Collections.Generic.HashSet<string> have = new System.Collections.Generic.HashSet<string>();
            // Existing names are read once before anything is added, so each of the three steps is
            // checked against the state before this run.
            foreach (AssemblyConstraint c0 in acd.Constraints) have.Add(c0.Name);
            int failures = 0;
            if (have.Contains(tag + "_Stub_Axis")) Log("1. " + tag + "_Stub_Axis already present - skipped");
            else try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(cStubAx, cDishAx, 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m1.Name = tag + "_Stub_Axis";
                Log("1. " + tag + "_AXIS <-> stub Y MATE ok");
            }
            catch (Exception e) { Log("1. axis mate: " + e.Message.Split('\n')[0]); failures++; }

            if (have.Contains(tag + "_Stub_Section")) Log("2. " + tag + "_Stub_Section already present - skipped");
            else try
            {
                FlushConstraint f1 = acd.Constraints.AddFlushConstraint(cStubXY, cDishSec, 0.0, Missing.Value, Missing.Value);
                f1.Name = tag + "_Stub_Section";
                Log("2. " + tag + "_SECTION <-> stub XY FLUSH ok");
            }
            catch (Exception e) { Log("2. section flush: " + e.Message.Split('\n')[0]); failures++; }

            if (have.Contains(tag + "_Stub_RL")) Log("3. " + tag + "_Stub_RL already present - skipped");
            else try
            {
                // The same constraint StageStubs adds for a non-tilted stub, with RL_plane as the
                // first argument so the offset is measured from it.
                FlushConstraint f1 = acd.Constraints.AddFlushConstraint(rl, cStubXZ, off, Missing.Value, Missing.Value);
                f1.Name = tag + "_Stub_RL";
                Log("3. RL_plane <-> stub XZ FLUSH offset " + (off * 10.0).ToString("F0") + " mm ok");
            }
            catch (Exception e) { Log("3. RL flush: " + e.Message.Split('\n')[0]); failures++; }

            try { doc.Update(); } catch { }
            int nok = 0;
            foreach (AssemblyConstraint c in acd.Constraints)
            {
                if (c.Name != tag + "_Stub_Axis" && c.Name != tag + "_Stub_Section" && c.Name != tag + "_Stub_RL") continue;
                bool h = false; try { h = c.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
                Log("   " + c.Name + ": " + (h ? "healthy" : "SICK"));
                if (h) nok++;
            }
            // Code 7 means some constraint is missing or unhealthy; anything already added stays
            // in place.
            if (failures > 0 || nok < 3) { Log("NOT fully constrained"); return 7; }
            Log("stub end fully constrained per the taught pattern");
            return 0;
        }

        if (args[0] == "manhole-stump")
        {
            // rule 7.8: the manhole stump seats on MANHOLE HT, a plane normal to N1_AXIS through
            // the centre of the N1_SWG_CUT cut face; clocked to N1_Plane, axis on N1_AXIS
            if (args.Length < 3) { Log("usage: manhole-stump <docKey> <stumpPath>"); return 2; }
            ComponentOccurrence dish = acd.Occurrences[1];
            Inventor.PartComponentDefinition dishPd = dish.Definition as Inventor.PartComponentDefinition;
            if (dishPd == null) { Log("occurrence 1 is not a part - unexpected dish structure"); return 4; }
            Inventor.WorkAxis manAx = null;
            // The loop does not break, so the last work axis named N1_AXIS is used.
            foreach (Inventor.WorkAxis wa in dishPd.WorkAxes) if (wa.Name == "N1_AXIS") manAx = wa;
            Inventor.WorkPlane nPl = null, manHT = null;
            foreach (Inventor.WorkPlane p in dishPd.WorkPlanes)
            {
                if (p.Name == "N1_Plane") nPl = p;
                if (p.Name == "MANHOLE HT") manHT = p;
            }
            if (manAx == null || nPl == null) { Log("N1_AXIS/N1_Plane missing on the dish part"); return 4; }
            if (manHT == null)
            {
                // N1_AXIS pierces the planar face of N1_SWG_CUT that is most normal to it
                Inventor.PartFeature sphereFeat = null;
                // The feature is found by name on the dish part; this command cannot build MANHOLE
                // HT without it.
                foreach (Inventor.PartFeature f in dishPd.Features) if (f.Name == "N1_SWG_CUT") { sphereFeat = f; break; }
                if (sphereFeat == null) { Log("N1_SWG_CUT missing - cut the manhole first"); return 4; }
                Inventor.UnitVector axDir = manAx.Line.Direction;
                Inventor.Face planarFace = null; double bestDot = 0.0;
                // The planar face whose normal is most parallel to the axis (largest |n·u|) is
                // taken as the cut face.
                foreach (Inventor.Face f in sphereFeat.Faces)
                    if (f.SurfaceType == SurfaceTypeEnum.kPlaneSurface)
                    {
                        Inventor.Plane pl = (Inventor.Plane)f.Geometry;
                        double dot = Math.Abs(pl.Normal.X * axDir.X + pl.Normal.Y * axDir.Y + pl.Normal.Z * axDir.Z);
                        if (dot > bestDot) { bestDot = dot; planarFace = f; }
                    }
                if (planarFace == null) { Log("no planar face on N1_SWG_CUT"); return 4; }
                Inventor.Plane cutPl = (Inventor.Plane)planarFace.Geometry;
                Inventor.Point rp = manAx.Line.RootPoint;
                double den = axDir.X * cutPl.Normal.X + axDir.Y * cutPl.Normal.Y + axDir.Z * cutPl.Normal.Z;
                if (Math.Abs(den) < 1e-6) { Log("axis parallel to cut face?"); return 4; }
                // Line–plane intersection: t = ((root of plane − axis root)·n) / (u·n). For
                // example, with the axis root at the origin, u = (0,1,0) and the plane through
                // (0,50,0) with n = (0,1,0), t = 50.
                double tcut = ((cutPl.RootPoint.X - rp.X) * cutPl.Normal.X + (cutPl.RootPoint.Y - rp.Y) * cutPl.Normal.Y
                            + (cutPl.RootPoint.Z - rp.Z) * cutPl.Normal.Z) / den;
                Inventor.TransientGeometry tg = inv.TransientGeometry;
                Inventor.Point cutCenter = tg.CreatePoint(rp.X + tcut * axDir.X, rp.Y + tcut * axDir.Y, rp.Z + tcut * axDir.Z);
                Log("cut-face centre: (" + (cutCenter.X * 10.0).ToString("F1") + "," + (cutCenter.Y * 10.0).ToString("F1") + "," + (cutCenter.Z * 10.0).ToString("F1") + ") mm  [face normal dot axis " + bestDot.ToString("F3") + "]");
                // The fixed point at the intersection anchors a plane normal to N1_AXIS, the same
                // construction as in DoManholeStump but with a different point.
                Inventor.WorkPoint htp = dishPd.WorkPoints.AddFixed(cutCenter, false); htp.Visible = false;
                manHT = dishPd.WorkPlanes.AddByNormalToCurve(manAx, htp, false);
                manHT.Name = "MANHOLE HT"; manHT.Visible = true;
                Inventor.Document dishDocM = (Inventor.Document)dishPd.Document;
                try { dishDocM.Update(); } catch { }
                try { dishDocM.Save2(false, Missing.Value); Log("MANHOLE HT created on the part + part saved"); }
                catch (Exception e) { Log("part save deferred: " + e.Message.Split('\n')[0]); }
            }
            else Log("MANHOLE HT already on the part");
            // This check runs after MANHOLE HT may have been created and saved, so code 4 here can
            // leave a new datum on the part.
            foreach (AssemblyConstraint c in acd.Constraints)
                if (c.Name.StartsWith("N1_Stump_") || c.Name.StartsWith("N1_AXIS_Stump_"))
                {
                    Log("N1 already carries " + c.Name + " - remove the old state first");
                    return 4;
                }

            Inventor.TransientGeometry tgm = inv.TransientGeometry;
            Inventor.Matrix mxm = tgm.CreateMatrix();
            Inventor.Point p0m = manAx.Line.RootPoint;
            mxm.SetTranslation(tgm.CreateVector(p0m.X - 20.0, p0m.Y + 40.0, p0m.Z), true);
            // Uses the same -20 cm X, +40 cm Y start offset as place-stump and DoManholeStump.
            ComponentOccurrence mo = acd.Occurrences.Add(args[2], mxm);
            Log("stump placed: " + mo.Name);
            object mDef = mo.Definition;
            object cMHT = Proxy(dish, manHT);
            object cNPl = Proxy(dish, nPl);
            object cManAx = Proxy(dish, manAx);
            object cMXZ = Proxy(mo, Plane(mDef, "XZ Plane"));
            object cMXY = Proxy(mo, Plane(mDef, "XY Plane"));
            object cMAx = Proxy(mo, Axis(mDef, "Y Axis"));

            int failures = 0;
            try
            {
                // The same three constraints and names as DoManholeStump, so the batch's "already
                // done" check recognises a stump placed by this command.
                FlushConstraint f1 = acd.Constraints.AddFlushConstraint(cMXZ, cMHT, 0.0, Missing.Value, Missing.Value);
                f1.Name = "N1_Stump_HT";
                Log("1. stump XZ <-> MANHOLE HT FLUSH ok");
            }
            catch (Exception e)
            {
                Log("1. HT flush: " + e.Message.Split('\n')[0] + " -> trying MATE");
                try
                {
                    MateConstraint m1 = acd.Constraints.AddMateConstraint(cMXZ, cMHT, 0.0,
                        InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                    m1.Name = "N1_Stump_HT";
                    Log("1. stump XZ <-> MANHOLE HT MATE ok");
                }
                catch (Exception e2) { Log("1. HT mate: " + e2.Message.Split('\n')[0]); failures++; }
            }
            try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(cMXY, cNPl, 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m1.Name = "N1_Stump_Clock";
                Log("2. stump XY <-> N1_Plane MATE ok");
            }
            catch (Exception e) { Log("2. clock mate: " + e.Message.Split('\n')[0]); failures++; }
            try
            {
                MateConstraint m1 = acd.Constraints.AddMateConstraint(cMAx, cManAx, 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                m1.Name = "N1_Stump_Axis";
                Log("3. stump Y <-> N1_AXIS MATE ok");
            }
            catch (Exception e) { Log("3. axis mate: " + e.Message.Split('\n')[0]); failures++; }
            try { doc.Update(); } catch { }
            int nok = 0;
            foreach (AssemblyConstraint c in acd.Constraints)
            {
                if (c.Name != "N1_Stump_HT" && c.Name != "N1_Stump_Clock" && c.Name != "N1_Stump_Axis") continue;
                bool h = false; try { h = c.HealthStatus == HealthStatusEnum.kUpToDateHealth; } catch { }
                Log("   " + c.Name + ": " + (h ? "healthy" : "SICK"));
                if (h) nok++;
            }
            // Code 7 leaves the stump and its constraints in the assembly for inspection.
            if (failures > 0 || nok < 3) { Log("NOT fully constrained"); return 7; }
            Log("manhole stump constrained per rule 7.8");
            return 0;
        }

        if (args[0] == "sketch-on")
        {
            if (args.Length < 4) { Log("usage: sketch-on <docKey> <dishPlaneName> <sketchName>"); return 2; }
            ComponentOccurrence dish = acd.Occurrences[1];
            object dishDef = dish.Definition;
            WorkPlane pl = Plane(dishDef, args[2]);
            if (pl == null) { Log(args[2] + " missing on the dish"); return 4; }
            PlanarSketch sk = null;
            // The loop does not break, so the last sketch with the name is used.
            foreach (PlanarSketch s in acd.Sketches) if (s.Name == args[3]) sk = s;
            if (sk == null)
            {
                // The sketch lies in the assembly on a proxy of the dish plane, not inside the
                // dish part.
                object pp = Proxy(dish, pl);
                sk = acd.Sketches.Add(pp, false);
                sk.Name = args[3];
                Log("assembly sketch created: " + args[3] + " on " + args[2]);
            }
            else Log("assembly sketch exists: " + args[3]);
            // The command exits leaving the sketch open for editing in the running session.
            sk.Edit();
            Log("sketch in EDIT mode");
            return 0;
        }

        if (args[0] == "flip-stump")
        {
            // re-orient a stump flipped by 180 deg: delete the <tag>_Stump_XY constraint and
            // re-add the same pair with the other type (FLUSH <-> MATE)
            if (args.Length < 3) { Log("usage: flip-stump <docKey> <dishAxisName> [occKey] [dishPlaneName]"); return 2; }
            string dishAxisName = args[2];
            // With no occurrence key, FindOcc takes the second occurrence.
            string patt = (args.Length >= 4) ? args[3] : "";
            ComponentOccurrence dish = acd.Occurrences[1];
            ComponentOccurrence stump = FindOcc(acd, patt, 2);
            if (stump == null) { Log("no stump occurrence matching: " + patt); return 4; }
            string planeA = (args.Length >= 5) ? args[4] : "XY Plane";
            string planeF = "XY Plane"; // the stump's own XY plane
            object dishDef = dish.Definition;
            WorkPlane p1 = Plane(dishDef, planeA);
            WorkPlane p2 = Plane(stump.Definition, planeF);
            if (p1 == null) { Log(planeA + " missing on the dish"); return 4; }
            string target = dishAxisName + "_Stump_XY";
            AssemblyConstraint current = null;
            foreach (AssemblyConstraint c in acd.Constraints) if (c.Name == target) current = c;
            if (current == null) { Log("constraint not found: " + target); return 4; }
            // The current type decides the new one: FLUSH becomes MATE and MATE becomes FLUSH, on
            // the same pair of planes.
            bool wasFlush = (current is FlushConstraint);
            Log("current " + target + " is " + (wasFlush ? "FLUSH" : "MATE") + " - swapping");
            // The old constraint is deleted before the new one is added; if the re-add throws, the
            // command returns 5 and the old constraint is not restored.
            current.Delete();
            object c1 = Proxy(dish, p1);
            object c2 = Proxy(stump, p2);
            try
            {
                AssemblyConstraint added;
                // The stump plane is the first argument and the dish plane the second, the same
                // order place-stump uses.
                if (wasFlush) added = (AssemblyConstraint)acd.Constraints.AddMateConstraint(c2, c1, 0.0,
                    InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, Missing.Value, Missing.Value);
                else added = (AssemblyConstraint)acd.Constraints.AddFlushConstraint(c2, c1, 0.0, Missing.Value, Missing.Value);
                added.Name = target;
                Log(target + " re-added as " + (wasFlush ? "MATE" : "FLUSH") + " - stump rotated 180 deg");
            }
            catch (Exception e)
            {
                Log("re-add failed: " + e.Message.Split('\n')[0]);
                return 5;
            }
            try { doc.Update(); } catch { }
            return 0;
        }

        if (args[0] == "gap")
        {
            // read-only: minimum distance between the dish and a second occurrence, plus a
            // dump of the cylinder radii (mm) within [rMin, rMax] in both
            if (acd.Occurrences.Count < 2) { Log("need 2 occurrences"); return 4; }
            string occKey = (args.Length >= 3) ? args[2] : "";
            // The radius window defaults to 150..400 mm; an argument that does not parse sets that
            // bound to 0.
            double rMin = 150, rMax = 400;
            if (args.Length >= 4) double.TryParse(args[3], out rMin);
            if (args.Length >= 5) double.TryParse(args[4], out rMax);
            ComponentOccurrence o1 = acd.Occurrences[1];
            ComponentOccurrence o2 = FindOcc(acd, occKey, 2);
            if (o2 == null) { Log("no occurrence matching: " + occKey); return 4; }
            // The context argument is passed by reference, with Type.Missing meaning no context.
            object ctx = Type.Missing;
            double d = inv.MeasureTools.GetMinimumDistance(o1, o2,
                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, ref ctx);
            // The API distance is in cm, so ×10 gives mm with two decimals.
            Log("min distance " + o1.Name + " <-> " + o2.Name + ": " + (d * 10.0).ToString("F2") + " mm");
            Log("cylinders in " + o1.Name + " (r mm):");
            // DumpCyls is called for the dish and then for the second occurrence, each with the
            // same radius window.
            DumpCyls(o1, 0, rMin, rMax);
            Log("cylinders in " + o2.Name + " (r mm):");
            DumpCyls(o2, 0, rMin, rMax);
            return 0;
        }

        // Any command word not handled above ends here with the usage code 2.
        Log("unknown command");
        return 2;
    }
}
