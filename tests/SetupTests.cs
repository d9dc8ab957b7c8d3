/*
 * Runs the Setup program's Main in this process, each time into a new temporary SwagedDish folder.
 * Silent runs use slash options and are checked by exit code, console text and the config.json
 * written. The wizard test starts Main on its own STA thread and finds the window in
 * Application.OpenForms. It reads private controls by reflection and makes every control access
 * through Invoke on the form's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    [Fact]
    public void SilentInstallUnpacksWritesConfigAndRunsTheScript()
    {
        string dir = Path.Combine(Run.TempDir(), "SwagedDish");
        string output;
        // The key has surrounding spaces and the API address a trailing slash; config.json shows
        // both trimmed, with the vault backslash escaped as JSON.
        int rc = Run.Main("Setup", "Program", out output, "/S", "/dir=" + dir, "/key= K-1 ", "/api=https://api.test/", @"/vault=V:\Vault");
        // Passing output as the message shows the installer log whenever the exit code is not 0.
        Assert.True(rc == 0, output);
        Assert.True(File.Exists(Path.Combine(dir, "app", "install.ps1")));
        Assert.True(Directory.Exists(Path.Combine(dir, "generated", "jobs")));
        string cfg = File.ReadAllText(Path.Combine(dir, "config.json"));
        Assert.Contains("\"cloudApi\": \"https://api.test\"", cfg);
        Assert.Contains("\"apiKey\": \"K-1\"", cfg);
        Assert.Contains("\"vaultRoot\": \"V:\\\\Vault\"", cfg);
    }

    [Fact]
    public void BlankKeyFailsBeforeAnythingIsWritten()
    {
        string dir = Path.Combine(Run.TempDir(), "SwagedDish");
        string output;
        // A key of spaces alone counts as blank, and the target folder is never created.
        Assert.Equal(1, Run.Main("Setup", "Program", out output, "/S", "/dir=" + dir, "/key=  "));
        Assert.Contains("install failed: the installation key is required", output);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void NoPowerShellFoundFailsWithTheBundledCopyMissing()
    {
        string dir = Path.Combine(Run.TempDir(), "SwagedDish");
        string la = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // Points LOCALAPPDATA at an empty folder; finally restores it, because the environment is
        // shared by the whole process.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Run.TempDir());
        try
        {
            string output;
            Assert.Equal(1, Run.Main("Setup", "Program", out output, "/S", "/dir=" + dir, "/key=K"));
            Assert.Contains("install failed: PowerShell 7 is not installed and the installer has no bundled copy", output);
            // config.json already exists, so the script step fails only after the configuration
            // has been written.
            Assert.True(File.Exists(Path.Combine(dir, "config.json")));
        }
        finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", la); }
    }

    /// <summary>
    /// A wrong field name gives a null FieldInfo, and the call then throws.
    /// </summary>
    static T Field<T>(Form f, string name) { return (T)f.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f); }

    static Form WaitForForm(Func<Form, bool> which)
    {
        // Polls every 50 ms, 600 times, about 30 seconds, before giving up.
        for (int i = 0; i < 600; i++)
        {
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(which);
            if (f != null) return f;
            Thread.Sleep(50);
        }
        throw new TimeoutException("no such window");
    }

    [Fact]
    public void WizardShowsTheVersionAndInstallsOrReenablesInstall()
    {
        string dir = Path.Combine(Run.TempDir(), "SwagedDish");
        int rc = -1; string output = null;
        Thread ui = new Thread(() => rc = Run.Main("Setup", "Program", out output, "/dir=" + dir));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Form wiz = WaitForForm(f => f.Text.Contains("Setup"));
        Assert.EndsWith("Setup " + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Setup/payload/VERSION")).Trim(), wiz.Text);
        Button install = Field<Button>(wiz, "bInstall");
        TextBox log = Field<TextBox>(wiz, "tLog");

        // blank key: the failure is logged and Install comes back
        wiz.Invoke(new Action(() => { Field<TextBox>(wiz, "tKey").Text = ""; install.PerformClick(); }));
        // Waits up to 100 × 50 ms = 5 s for Install to be enabled again after the failed attempt.
        for (int i = 0; i < 100 && !(bool)wiz.Invoke(new Func<bool>(() => install.Enabled)); i++) Thread.Sleep(50);
        Assert.Contains("FAILED: the installation key is required", (string)wiz.Invoke(new Func<string>(() => log.Text)));

        wiz.Invoke(new Action(() => { Field<TextBox>(wiz, "tKey").Text = "K-2"; install.PerformClick(); }));
        // Any second window is taken as the completion message; closing it lets Main return within
        // the 20-second join.
        Form done = WaitForForm(f => f != wiz);
        Assert.Contains("Done.", (string)wiz.Invoke(new Func<string>(() => log.Text)));
        done.Invoke(new Action(done.Close));
        Assert.True(ui.Join(20000));
        Assert.Equal(0, rc);
        Assert.Contains("\"apiKey\": \"K-2\"", File.ReadAllText(Path.Combine(dir, "config.json")));
    }
}
