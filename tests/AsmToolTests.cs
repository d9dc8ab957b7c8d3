/*
 * Drives AsmTool's own Main in this process against a fresh copy of the asm model folder. The
 * session variable points at a session that has tank.iam open. xUnit makes a new instance for each
 * test, so every test starts from an untouched copy; within one test, later calls see what earlier
 * calls saved, which is how reruns and skips are checked. Each test checks the exit code, the
 * captured console text and the files left on disk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// AsmTool on the model files in data/asm, through the Inventor stand-in.
public class AsmToolTests
{
    /// <summary>
    /// The field initializer runs before the constructor, so the copy exists and the session
    /// variable is set before the working directory is switched to it.
    /// </summary>
    readonly string dir = Run.Model("asm", "tank.iam");
    string output;

    public AsmToolTests() { Environment.CurrentDirectory = dir; }   // instruction files name their parts relative to it

    /// <summary>
    /// Each call overwrites output, so assertions on it always refer to the most recent command.
    /// </summary>
    int Asm(params string[] args) { return Run.Main("AsmTool", "AsmTool", out output, args); }
    string P(string file) { return Path.Combine(dir, file); }
    /// <summary>
    /// Stage rewrites i.txt every time, so consecutive calls in one test replace the instructions
    /// rather than add to them.
    /// </summary>
    int Stage(string instr, string view = "Stubbed")
    {
        File.WriteAllText(P("i.txt"), instr);
        return Asm("stage-stubs", P("tank.iam"), P("i.txt"), view);
    }

    [Fact]
    public void StageStubsPlacesEverythingSavesAndARerunSkipsEveryTag()
    {
        // The first run has no view argument; six tags are placed, tank.iam is saved, and dish.ipt
        // is changed as well.
        Assert.Equal(0, Asm("stage-stubs", P("tank.iam"), P("stubs.txt")));
        string iam = File.ReadAllText(P("tank.iam"));
        Assert.Contains("STUBS DONE: 6 placed, 0 failed, 0 missing-part", output);
        foreach (string s in new[] { "Origin_Y_Y", "RL_plane", "N2_STUB_MITRE", "participants=\"stub-400:1\"", "a=\"stub-600:1/Y Axis\" b=\"dish:1/N3_AXIS\"",
                                     "N4_Stub_RL", "N5_Flange_HT", "N1_Stump_Axis", "appearance=\"Stainless\"", "<view name=\"No stub ends\" active=\"false\">" })
            Assert.Contains(s, iam);
        Assert.Contains("MANHOLE HT", File.ReadAllText(P("dish.ipt")));

        // This reruns on the files the first run saved and names a view. All six tags report their
        // constraints as already present, and the named view becomes the active one.
        Assert.Equal(0, Asm("stage-stubs", P("tank.iam"), P("stubs.txt"), "No stub ends"));
        Assert.Equal(6, output.Split('\n').Count(l => l.Contains("already carries")));
        Assert.Contains("<view name=\"No stub ends\" active=\"true\">", File.ReadAllText(P("tank.iam")));
    }

    [Fact]
    public void StageStubsSkipsAManholeStumpThatPlaceStumpConstrained()
    {
        // Replaces the assembly with one in which stump:1 already has the N1 Mate constraint, so
        // staging N1 must skip it instead of adding stump:2.
        File.WriteAllText(P("tank.iam"), "<assembly><occurrence name=\"dish:1\" file=\"dish.ipt\" at=\"0 0 0\" /><occurrence name=\"stump:1\" file=\"stump.ipt\" at=\"0 40 0\" />" +
            "<constraint type=\"Mate\" name=\"N1_AXIS_Stump_Axis\" a=\"stump:1/Y Axis\" b=\"dish:1/N1_AXIS\" offset=\"0\" /></assembly>");
        Assert.Equal(0, Stage("N1|stump.ipt|0|MANHOLE"));
        Assert.Contains("== N1 already carries stump constraints - skipped", output);
        Assert.DoesNotContain("stump:2", File.ReadAllText(P("tank.iam")));
    }

    [Fact]
    public void StageStubsChoosesTheStubEndAgainstTheNeck()
    {
        Assert.Equal(0, Stage("N2|stub-400.ipt*400;stub-600.ipt*600|1200\nM|stub-400.ipt*400;stub-600.ipt*600|1000\nN3|stub-400.ipt*400;stub-600.ipt*600|700"));
        // For N2 the message gives 880 mm needed against a longest end of 600, so 880 - 600 = 280
        // mm short, and the 600 end is the one constrained.
        Assert.Contains("N2: NO stub end reaches the neck (needs 880 mm of length, longest available 600) - using the longest; it will hang 280 mm short", output);
        string iam = File.ReadAllText(P("tank.iam"));
        Assert.Contains("a=\"stub-600:1/Y Axis\" b=\"dish:1/N2_AXIS\"", iam);
        Assert.Contains("a=\"stub-400:1/Y Axis\" b=\"dish:1/Y Axis\"", iam);   // no trim sketch: the first
        Assert.Contains("a=\"stub-400:2/Y Axis\" b=\"dish:1/N3_AXIS\"", iam);  // the shortest reaches
    }

    [Fact]
    public void StageStubsExitCodes()
    {
        // Snapshot used to show that the failing runs below leave the assembly byte-for-byte
        // unchanged.
        string before = File.ReadAllText(P("tank.iam"));
        // Empty instructions with the default view exit 0 in another test; here the view is Hidden
        // and the exit code is 2.
        Assert.Equal(2, Stage("", "Hidden"));
        // A malformed line and an unknown tag are both reported, and the run exits 5.
        Assert.Equal(5, Stage("N2|x\nN9|stub-400.ipt|700"));
        Assert.Contains("bad instr line: N2|x", output);
        Assert.Contains("== N9 axis/section missing - FAILED", output);
        Assert.Equal(5, Stage("N5|flange-empty.ipt|1200|FLANGE"));
        Assert.Contains("flange: NO geometry", output);
        Assert.Contains("'No stub ends' - 0 stub ends/stumps/body flange hidden", output);   // the flange is gone again
        Assert.Equal(before, File.ReadAllText(P("tank.iam")));
        // N2's part is missing, giving exit 8, yet N3 is still placed and saved, so skipping one
        // tag does not stop the others.
        Assert.Equal(8, Stage("N2|missing.ipt|700\nN3|stub-400.ipt|700"));
        Assert.Contains("== N2 SKIPPED: stub end could not be placed", output);
        string iam = File.ReadAllText(P("tank.iam"));
        Assert.DoesNotContain("flange", iam);
        Assert.Contains("N3_Stub_RL", iam);
        Assert.Equal(4, Asm("stage-stubs", P("none.iam"), P("i.txt")));
    }

    [Fact]
    public void OriginConstrainsTheDish()
    {
        // Attached commands take the document as tank, which matches the tank.iam entry in the
        // session list.
        Assert.Equal(0, Asm("origin", "tank"));
        Assert.Contains("XY-XY flush OK", output);
        Assert.Contains("constraints: 3", output);
    }

    [Fact]
    public void PlaceStumpThenFlipStumpThenConstrainStumpKeepTheSessionState()
    {
        Assert.Equal(0, Asm("place-stump", "tank", P("stump.ipt"), "N2_AXIS", "N2_SECTION"));
        Assert.Contains("stump placed: stump:1", output);
        // The second flip reports the state left by the first, which shows the session keeps
        // changes between separate Main calls.
        Assert.Equal(0, Asm("flip-stump", "tank", "N2_AXIS", "stump"));
        Assert.Contains("N2_AXIS_Stump_XY re-added as MATE", output);
        Assert.Equal(0, Asm("flip-stump", "tank", "N2_AXIS", "stump"));
        Assert.Contains("current N2_AXIS_Stump_XY is MATE", output);
        Assert.Equal(0, Asm("constrain-stump", "tank", "N2_AXIS", "stump:1"));
        Assert.Contains("deleting constraint N2_AXIS_Stump_XY", output);
        Assert.Contains("constraints: 2", output);
        // This test never placed a flange, so constraining one exits 4, as does placing on an N9
        // axis.
        Assert.Equal(4, Asm("constrain-stump", "tank", "N2_AXIS", "flange"));
        Assert.Equal(4, Asm("place-stump", "tank", P("stump.ipt"), "N9_AXIS"));
        // None of these session commands wrote a stump into tank.iam on disk.
        Assert.DoesNotContain("stump", File.ReadAllText(P("tank.iam")));   // nothing saved
    }

    [Fact]
    public void StubConstrainsAPlacedStubEndAndSkipsWhatIsThere()
    {
        Assert.Equal(0, Stage(""));
        Assert.Equal(0, Asm("place-stump", "tank", P("stub-400.ipt"), "N2_AXIS"));
        Assert.Equal(0, Asm("stub", "tank", "N2", "stub-400", "700"));
        Assert.Contains("3. RL_plane <-> stub XZ FLUSH offset 700 mm ok", output);
        Assert.Contains("stub end fully constrained", output);
        // A rerun skips the three constraints already added. A non-numeric length exits 2 and an
        // unknown tag exits 4.
        Assert.Equal(0, Asm("stub", "tank", "N2", "stub-400", "700"));
        Assert.Equal(3, output.Split('\n').Count(l => l.Contains("already present - skipped")));
        Assert.Equal(2, Asm("stub", "tank", "N2", "stub-400", "x"));
        Assert.Equal(4, Asm("stub", "tank", "N9", "stub-400", "700"));
    }

    [Fact]
    public void ManholeStumpSeatsOnTheCutFaceCentre()
    {
        Assert.Equal(0, Asm("manhole-stump", "tank", P("stump.ipt")));
        Assert.Contains("cut-face centre: (200.0,470.0,0.0) mm", output);
        Assert.Contains("manhole stump constrained per rule 7.8", output);
        Assert.Contains("name=\"MANHOLE HT\"", File.ReadAllText(P("dish.ipt")));
        // The first call added N1_Stump_HT, so a second call on the same session exits 4.
        Assert.Equal(4, Asm("manhole-stump", "tank", P("stump.ipt")));
        Assert.Contains("N1 already carries N1_Stump_HT", output);
    }

    [Fact]
    public void SketchOnLeavesANewSketchInEditMode()
    {
        Assert.Equal(0, Asm("sketch-on", "tank", "N2_SECTION", "SK1"));
        Assert.Contains("assembly sketch created: SK1 on N2_SECTION", output);
        // Creating a sketch whose name already exists is not an error; an unknown section exits 4.
        Assert.Equal(0, Asm("sketch-on", "tank", "N2_SECTION", "SK1"));
        Assert.Contains("assembly sketch exists: SK1", output);
        Assert.Equal(4, Asm("sketch-on", "tank", "N9_SECTION", "SK2"));
    }

    [Fact]
    public void GapMeasuresAndListsCylinders()
    {
        // With only the document name, gap exits 4. After a flange is placed on N5, it measures 0
        // mm and lists both radii.
        Assert.Equal(4, Asm("gap", "tank"));
        Assert.Equal(0, Asm("place-stump", "tank", P("flange.ipt"), "N5_AXIS"));
        Assert.Equal(0, Asm("gap", "tank", "flange", "100", "400"));
        Assert.Contains("min distance dish:1 <-> flange:1: 0.00 mm", output);
        Assert.Contains("[dish:1] r=200.0", output);
        Assert.Contains("[flange:1] r=300.0", output);
    }

    [Fact]
    public void AttachedCommandsNeedARunningSessionAndTheAssembly()
    {
        Assert.Equal(3, Asm("origin", "other.iam"));
        Assert.Contains("assembly not open: other.iam", output);
        // Later tests are unaffected, because each new instance sets the variable again in
        // Run.Model.
        Environment.SetEnvironmentVariable("INVENTOR_SESSION", null);
        Assert.Equal(3, Asm("origin", "tank"));
        Assert.Contains("no running Inventor", output);
        // Without a document name, origin exits 2.
        Assert.Equal(2, Asm("origin"));
    }
}
