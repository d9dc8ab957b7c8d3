/*
 * Installs a desktop application from a zip embedded as the manifest resource payload.zip, either
 * silently from the command line or through a small Windows Forms wizard. Main parses the switches
 * and then either calls Install directly or shows SetupForm. SetupForm's button runs Install on a
 * worker thread and streams its progress lines into a log box. Install extracts the zip into the
 * target folder, writes config.json, makes sure a pwsh.exe exists (installing a bundled MSI
 * through msiexec if needed), then runs app\install.ps1 with the same settings. FindPwsh, Quote
 * and Run are helpers for locating PowerShell, building its command line and running child
 * processes with a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// RALVETO Swaged Dish Designer - installer.
///
/// Extracts the app to the chosen folder, writes config.json, installs the bundled PowerShell 7
/// if none is present, and runs app\install.ps1 to register the app for this user.
///
/// Run it normally for the wizard, or as:  Setup.exe /S  [/dir=DIR] [/api=URL] [/key=KEY] [/vault=PATH]
/// </summary>
internal static class Program
{
    /// <summary>
    /// Shown in the wizard title, the heading and the message box caption.
    /// </summary>
    const string AppName = "RALVETO Swaged Dish Designer";

    /// <summary>
    /// Main fills this from the payload's VERSION entry before the wizard is built, because
    /// SetupForm reads it for its title; it is "?" when the entry cannot be read.
    /// </summary>
    static string ver = "";

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        ver = ReadVersionFromPayload();
        string defaultKey   = "";
        string defaultApi   = "https://inventor-ai.example";
        string defaultVault = @"D:\Vault";
        string defaultDir   = @"C:\RALVETO\SwagedDish";
        string apiArg = defaultApi;  string keyArg = defaultKey;  string vaultArg = defaultVault;  bool silent = false;

        // Switches are matched case-insensitively, unknown ones are ignored, and a repeated switch
        // overrides the earlier one. Each Substring offset equals its prefix length, e.g.
        // "/vault=E:\V" drops 7 characters to give E:\V, and surrounding quotes are stripped.
        foreach (string a in args) {
            if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) { silent = true; }
            else if (a.StartsWith("/dir=",   StringComparison.OrdinalIgnoreCase)) { defaultDir = a.Substring(5).Trim('"'); }
            else if (a.StartsWith("/api=",   StringComparison.OrdinalIgnoreCase)) { apiArg = a.Substring(5).Trim('"'); }
            else if (a.StartsWith("/key=",   StringComparison.OrdinalIgnoreCase)) { keyArg = a.Substring(5).Trim('"'); }
            else if (a.StartsWith("/vault=", StringComparison.OrdinalIgnoreCase)) { vaultArg = a.Substring(7).Trim('"'); }
        }

        // Silent mode reports only through the exit code: 0 on success, or 1 with the message on
        // standard error. No progress is printed because log is null.
        if (silent)
        {
            try { Install(defaultDir, apiArg, keyArg, vaultArg, null); return 0; }
            catch (Exception ex) { Console.Error.WriteLine("install failed: " + ex.Message); return 1; }
        }

        // Wizard mode returns 0 whatever happens inside the form.
        Application.Run(new SetupForm(defaultDir, apiArg, keyArg, vaultArg));
        return 0;
    }

    static string ReadVersionFromPayload()
    {
        // Any failure, including a missing resource or a zip without a VERSION entry, yields "?"
        // instead of stopping setup.
        try
        {
            using (Stream z = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive zip = new ZipArchive(z, ZipArchiveMode.Read))
            {
                ZipArchiveEntry entry = zip.GetEntry("VERSION");
                if (entry != null)
                {
                    using (StreamReader r = new StreamReader(entry.Open()))
                        return r.ReadToEnd().Trim();
                }
            }
        }
        catch { }
        return "?";
    }

    // ------------------------------------------------------------------ install core

    public static void Install(string dir, string api, string key, string vault, Action<string> log)
    {
        // Lets Install run with a null log in silent mode.
        Action<string> say = m => { if (log != null) log(m); };
        if (string.IsNullOrWhiteSpace(key))
            throw new Exception("the installation key is required (ask RALVETO's design office)");

        Directory.CreateDirectory(dir);
        say("Extracting the application to " + dir + " ...");
        Assembly me = Assembly.GetExecutingAssembly();
        using (Stream z = me.GetManifestResourceStream("payload.zip"))
        using (ZipArchive zip = new ZipArchive(z, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // Zip names use forward slashes. Each name is resolved to a full path so that
                // entries containing ".." can be compared with the install folder on the next line
                // and skipped.
                string dest = Path.GetFullPath(Path.Combine(dir, e.FullName.Replace('/', '\\')));
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue;
                // Entries ending in "/" are directory records with no data, so they only create
                // the folder. Files overwrite any existing copy, so rerunning Setup over an
                // install replaces its files.
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                e.ExtractToFile(dest, true);
            }
        }
        Directory.CreateDirectory(Path.Combine(dir, @"generated\jobs"));

        say("Writing config.json ...");
        // The JSON is built by hand: trailing slashes are trimmed from the API URL and each
        // backslash in the vault path is doubled, e.g. D:\Vault is stored as D:\\Vault. Port,
        // liveView and autoStart are fixed values.
        string cfg = "{\n" +
            "  \"cloudApi\": \"" + api.TrimEnd('/') + "\",\n" +
            "  \"apiKey\": \"" + key.Trim() + "\",\n" +
            "  \"vaultRoot\": \"" + vault.Replace("\\", "\\\\") + "\",\n" +
            "  \"port\": 8765,\n" +
            "  \"liveView\": false,\n" +
            "  \"autoStart\": true\n" +
            "}\n";
        // Written without a byte-order mark. Because this happens before the PowerShell step, a
        // later failure leaves the extracted files and config.json in place.
        File.WriteAllText(Path.Combine(dir, "config.json"), cfg, new UTF8Encoding(false));

        string pwsh = FindPwsh();
        if (pwsh == null)
        {
            string pkg = null;
            string toolDir = Path.Combine(dir, "tools", "pwsh");
            if (Directory.Exists(toolDir))
            {
                // If several MSIs match, the last one GetFiles returns is used.
                foreach (string f in Directory.GetFiles(toolDir, "PowerShell-*-win-x64.msi")) pkg = f;
            }
            if (pkg == null)
                throw new Exception("PowerShell 7 is not installed and the installer has no bundled copy - install it from https://aka.ms/powershell and run Setup again");
            say("PowerShell 7 not found - installing the bundled " + Path.GetFileName(pkg) + " (about a minute; Windows may ask for permission) ...");
            try
            {
                // Quiet install with up to 15 minutes (900000 ms). A timeout or non-zero exit
                // falls through to the interactive attempt below.
                Run("msiexec.exe", "/i \"" + pkg + "\" /qn /norestart ADD_PATH=1 ENABLE_PSREMOTING=0 REGISTER_MANIFEST=1", say, 900000);
            }
            catch (Exception ex)
            {
                say("silent install did not complete (" + ex.Message + ") - opening the PowerShell 7 installer for you");
                // The passive installer's exit code is not inspected; success is judged only by
                // searching for pwsh.exe again.
                Process.Start("msiexec.exe", "/i \"" + pkg + "\" /passive /norestart ADD_PATH=1").WaitForExit();
            }
            pwsh = FindPwsh();
            if (pwsh == null)
                throw new Exception("PowerShell 7 could not be installed - run " + pkg + " manually, then run Setup again");
        }

        say("Registering the app (Start menu, auto-start, health check) ...");
        string script = Path.Combine(dir, @"app\install.ps1");
        // Quote wraps each value so that paths or keys containing spaces reach the script as
        // single parameters. The script is given 5 minutes (300000 ms).
        string args = "-NoProfile -ExecutionPolicy Bypass -File " + Quote(script) + " -CloudApi " + Quote(api.TrimEnd('/')) + " -ApiKey " + Quote(key.Trim()) + " -VaultRoot " + Quote(vault);
        Run(pwsh, args, say, 300000);
        say("Done. The app is running - its Eldebex icon is next to the clock; double-click it to open the designer.");
    }

    /// <summary>
    /// Builds one double-quoted argument using the Windows command-line rules. Backslashes stay
    /// literal unless they precede a quote; there they are doubled and the quote is escaped. A
    /// trailing run of backslashes is doubled so it does not escape the closing quote. Example:
    /// C:\a\ becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    static string Quote(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in s ?? "")
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"') b.Append('\\', slashes * 2 + 1).Append('"');
            else b.Append('\\', slashes).Append(c);
            slashes = 0;
        }
        b.Append('\\', slashes * 2).Append('"');
        return b.ToString();
    }

    static string FindPwsh()
    {
        // The standard install folder is checked first, then the per-user app alias, and only then
        // each PATH entry in order.
        string[] paths = { @"C:\Program Files\PowerShell\7\pwsh.exe", @"%LOCALAPPDATA%\Microsoft\WindowsApps\pwsh.exe" };
        foreach (string p in paths)
        {
            string e = Environment.ExpandEnvironmentVariables(p);
            if (File.Exists(e)) return e;
        }
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Malformed PATH entries that make Path.Combine throw are skipped.
        foreach (string d in path.Split(';')) { try { string c = Path.Combine(d.Trim(), "pwsh.exe"); if (File.Exists(c)) return c; } catch { } }
        return null;
    }

    /// <summary>
    /// Passes each stdout and stderr line to log as it arrives. Throws on timeout, after trying to
    /// kill the process, and on a non-zero exit code.
    /// </summary>
    static void Run(string exe, string args, Action<string> log, int timeoutMs)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (Process p = Process.Start(psi))
        {
            p.OutputDataReceived += (s, e) => { if (e.Data != null) log(e.Data); };
            p.ErrorDataReceived  += (s, e) => { if (e.Data != null) log(e.Data); };
            // Both pipes are read asynchronously, so a child writing a lot of output cannot block
            // on a full buffer while WaitForExit waits.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new Exception(Path.GetFileName(exe) + " timed out"); }
            if (p.ExitCode != 0) throw new Exception(Path.GetFileName(exe) + " exited " + p.ExitCode);
        }
    }

    // ------------------------------------------------------------------ wizard UI

    class SetupForm : Form
    {
        TextBox tDir, tApi, tKey, tVault;
        TextBox tLog;
        Button bInstall, bBrowse;

        public SetupForm(string dir, string api, string key, string vault)
        {
            Text = AppName + " - Setup " + ver;
            Width = 640; Height = 520; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);

            Label title = new Label { Text = AppName, Font = new System.Drawing.Font("Segoe UI", 15f, FontStyle.Bold), Left = 20, Top = 16, Width = 580, Height = 34 };
            Label sub = new Label { Text = "Installs the designer on this PC. It builds on this PC's Autodesk Inventor 2025 and Vault workspace and uses RALVETO's cloud service for enquiry parsing, the past-builds catalog, the expert and updates.", Left = 20, Top = 52, Width = 590, Height = 48 };

            int y = 108;
            tDir   = Row("Install folder", dir,   ref y);
            // Placed at the right end of the install-folder row; the text box is narrowed to 390
            // below so the two do not overlap.
            bBrowse = new Button { Text = "...", Left = 560, Top = tDir.Top - 1, Width = 40, Height = 26 };
            bBrowse.Click += (o, ev) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    // A SwagedDish subfolder is appended to the chosen folder, so picking C:\Apps
                    // gives C:\Apps\SwagedDish.
                    if (dlg.ShowDialog() == DialogResult.OK) tDir.Text = Path.Combine(dlg.SelectedPath, "SwagedDish");
                }
            };
            Controls.Add(bBrowse);
            tDir.Width = 390;
            tApi   = Row("Cloud API URL", api,   ref y);
            tKey   = Row("Installation key", key,   ref y);
            tVault = Row("Vault root", vault, ref y);
            bInstall = new Button { Text = "Install", Left = 480, Top = y + 6, Width = 120, Height = 34 }; bInstall.Click += OnInstall;
            Controls.Add(bInstall);
            tLog = new TextBox { Left = 20, Top = y + 50, Width = 580, Height = 190, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new System.Drawing.Font("Consolas", 9f) };
            Controls.AddRange(new Control[] { title, sub, tLog });
        }
        /// <summary>
        /// Adds a label and a text box at height y, then moves y down 34 pixels, so rows stack in
        /// call order.
        /// </summary>
        TextBox Row(string label, string val, ref int y)
        {
            Label l = new Label { Text = label, Left = 20, Top = y + 3, Width = 130 };
            TextBox t = new TextBox { Left = 150, Top = y, Width = 450, Text = val };
            Controls.Add(l);
            Controls.Add(t);
            y += 34;
            return t;
        }
        void OnInstall(object s, EventArgs e)
        {
            bInstall.Enabled = false; tLog.Clear();
            // Values are read on the UI thread before the worker starts, because the worker must
            // not touch the controls.
            string dir = tDir.Text.Trim(), api = tApi.Text.Trim(), key = tKey.Text.Trim(), vault = tVault.Text.Trim();
            // Progress lines from the worker are marshalled to the UI thread with BeginInvoke.
            Action<string> log = m => { if (InvokeRequired) BeginInvoke(new Action(() => tLog.AppendText(m + "\r\n"))); else tLog.AppendText(m + "\r\n"); };
            // A background thread, so closing the window ends the process even mid-install. On
            // failure the message is logged and the Install button is re-enabled for another try.
            new System.Threading.Thread(() =>
            {
                try { Install(dir, api, key, vault, log); BeginInvoke(new Action(() => { MessageBox.Show(this, "Installed. Look for the Eldebex icon next to the clock - double-click it to open the designer.", AppName); Close(); })); }
                catch (Exception ex) { log("FAILED: " + ex.Message); BeginInvoke(new Action(() => bInstall.Enabled = true)); }
            }) { IsBackground = true }.Start();
        }
    }
}
