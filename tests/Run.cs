using System;
using System.IO;
using System.Reflection;
using Xunit;

// Main, the console and the environment are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs a program's own Main in this process, the way its start command does, with its console captured.
static class Run
{
    public static int Main(string assembly, string type, out string output, params string[] args)
    {
        MethodInfo main = Assembly.Load(assembly).GetType(type).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        TextWriter o = Console.Out, e = Console.Error;
        StringWriter w = new StringWriter();
        Console.SetOut(w); Console.SetError(w);
        try { return (int)main.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(o); Console.SetError(e); output = w.ToString(); }
    }

    // a copy of data/<name> in a new folder, and a running session with <open> open in it
    public static string Model(string name, string open)
    {
        string d = TempDir();
        foreach (string f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../data", name))) File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(d, "session"));
        File.WriteAllText(Path.Combine(d, "session", "documents.txt"), "../" + open + "\n");
        Environment.SetEnvironmentVariable("INVENTOR_SESSION", Path.Combine(d, "session"));
        return d;
    }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "swt-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }
}
