/*
 * Runs SwageFillet's own Main in this process on a fresh copy of the swage model folder for each
 * test, with a session that has dish.ipt open. Single-nozzle calls take a tag, a side and radii,
 * optionally with -file, -doc or -nosave; -batch reads a layout file plus a number. Tests check
 * exit codes, console lines and the fillet elements in dish.ipt, which Part rereads from disk on
 * every access.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// SwageFillet on the dish part in data/swage, through the Inventor stand-in.
public class SwageFilletTests
{
    readonly string dir = Run.Model("swage", "dish.ipt");
    string output;

    int Swage(params string[] args) { return Run.Main("SwageFillet", "Program", out output, args); }
    string Part { get { return File.ReadAllText(Path.Combine(dir, "dish.ipt")); } }

    [Fact]
    public void OneNozzleVariableFromItsOwnInstanceConstantWhenAttached()
    {
        // A centre of 12 with a rim of 8 builds a variable fillet; the saved part records 8 mm at
        // both ends of edge E1.
        Assert.Equal(0, Swage("N2", "inner", "12", "8", "-file", Path.Combine(dir, "dish.ipt")));
        Assert.Contains("centre crossing on lead fragment at percent 0.500", output);
        Assert.Contains("N2_R2 built VARIABLE centre 12.00 mm @ 0.500 / rim 8.00 mm", output);
        Assert.Contains("<variable edges=\"E1\" radius=\"8.00 mm\" end=\"8.00 mm\">", Part);

        // With a third argument of 3, radii 10/10 yield a constant 7 mm fillet, and -nosave leaves
        // the part file without it.
        Assert.Equal(0, Swage("N2", "outer", "10", "10", "3", "-doc", "dish", "-nosave"));
        Assert.Contains("N2_R1 built CONSTANT 7 mm", output);
        Assert.DoesNotContain("N2_R1", Part);
        // Without -file or -doc the call still builds the fillet and saves the part.
        Assert.Equal(0, Swage("N4", "outer", "30", "30"));
        Assert.Contains("SAVED", output);
        Assert.Contains("<constant edges=\"E10\" radius=\"30.00 mm\" />", Part);
    }

    [Fact]
    public void OneNozzleChecks()
    {
        // Each nozzle fault gets its own exit code: a missing axis 4, no junction edges 5, no
        // fragment holding the crossing 6, a refused constant 7, too few arguments 2, no session
        // 3.
        Assert.Equal(4, Swage("N9", "inner", "12", "8"));
        Assert.Contains("N9_AXIS missing", output);
        Assert.Equal(5, Swage("N5", "inner", "12", "8"));
        Assert.Contains("no junction edges found", output);
        Assert.Equal(6, Swage("N3", "inner", "12", "8"));
        Assert.Contains("no open fragment contains the centre-side plane crossing", output);
        Assert.Equal(7, Swage("N2", "outer", "5", "5", "6"));
        Assert.Contains("constant refused", output);
        Assert.Equal(2, Swage("N2", "inner", "12"));
        Environment.SetEnvironmentVariable("INVENTOR_SESSION", null);
        Assert.Equal(3, Swage("N2", "inner", "12", "8"));
        Assert.Contains("no running Inventor", output);
    }

    [Fact]
    public void BatchBuildsEveryNozzleWithItsRadiiAndARerunSkipsThem()
    {
        Assert.Equal(0, Swage("-batch", Path.Combine(dir, "layout.json"), "3", "-file", Path.Combine(dir, "dish.ipt")));
        // With 3 as the number, each header shows outer radii 3 below the inner ones, for example
        // 80/50 becoming 77/47. Four tags with two fillets each make eight.
        Assert.Contains("===== M (constant) outer 57 then inner 60 =====", output);
        Assert.Contains("===== N2 outer 77/47 then inner 80/50 =====", output);
        Assert.Contains("===== N3 outer 67/42 then inner 70/45 =====", output);
        Assert.Contains("===== N4 outer 122/47 then inner 125/50 =====", output);
        Assert.Contains("inner variable refused -> trying CONSTANT 45", output);
        Assert.Contains("BATCH DONE: 8 built, 0 failed", output);
        Assert.Equal(8, Part.Split('\n').Count(l => l.Contains("<fillet name=\"")));

        Assert.Equal(0, Swage("-batch", Path.Combine(dir, "layout.json"), "3"));
        // The rerun reports four skips, although the first run left eight fillets in the part.
        Assert.Equal(4, output.Split('\n').Count(l => l.Contains("already built - skipped")));
    }

    [Fact]
    public void BatchReadsJsonRadiiWhateverTheCultureAndBuildsOnlyAMissingFillet()
    {
        // The layout holds a single N2 entry with centre 80.5. The outer fillet is built
        // beforehand with 77/47, so the batch adds only N2_R2.
        File.WriteAllText(Path.Combine(dir, "layout.json"), "[{ \"tag\": \"N2\", \"dn\": 150, \"swageCentre\": 80.5, \"swageRim\": 50 }]");
        Assert.Equal(0, Swage("N2", "outer", "77", "47", "-file", Path.Combine(dir, "dish.ipt")));
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        // Under de-DE the JSON dot decimal is still read as 80.5, while the console prints it as
        // 80,50.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { Assert.Equal(0, Swage("-batch", Path.Combine(dir, "layout.json"), "3", "-file", Path.Combine(dir, "dish.ipt"))); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        Assert.Contains("N2_R2 built VARIABLE centre 80,50 mm", output);
        Assert.DoesNotContain("N2_R1 built", output);
        Assert.Equal(2, Part.Split('\n').Count(l => l.Contains("<fillet name=\"")));
    }

    [Fact]
    public void BatchFallsBackToConstantAndExits8WhenAnyFails()
    {
        // With 50 as the number, one outer rim drops to constant 0 and three fillets fail, giving
        // exit 8; -nosave leaves the part without fillets.
        Assert.Equal(8, Swage("-batch", Path.Combine(dir, "layout.json"), "50", "-nosave"));
        Assert.Contains("outer variable refused -> trying CONSTANT 0", output);
        Assert.Contains("M_R1 built CONSTANT 10 mm", output);
        Assert.Contains("BATCH DONE: 5 built, 3 failed", output);
        Assert.DoesNotContain("<fillet", Part);
    }
}
