using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;

// PINGdBm — single-file Windows entry point.
//
// The app itself is a PowerShell script.  This program is only a front door: it shows a splash
// at once, unpacks the payload once into the PINGdBm-App folder next to the .exe (user settings,
// measurements and the cached UI are kept there, so the next start is instant) and starts
// Windows PowerShell with the unchanged script.  One job, one program.

internal static class Launcher
{
    const string FolderName = "PINGdBm-App";
    static long launchTicks;

    // Without this the program is "bitmap-scaled" on HiDPI screens: the splash looks out of place
    // and — worse — the WinForms dialogs of the app itself get scaled the same way a moment later,
    // which makes them look oversized/blurry. An exe without app.manifest is DPI-unaware by default.
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    // Erases the "downloaded from the internet" mark from the single-file exe.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFileW(string path);

    // Lets the splash notice when the app's main window is up (its own process, not ours).
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);

    static void Unblock(string file)
    {
        // A missing stream or a failed delete is ignored. The start goes on either way.
        try { if (!String.IsNullOrEmpty(file)) DeleteFileW(file + ":Zone.Identifier"); } catch { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        launchTicks = DateTime.UtcNow.Ticks;
        try { SetProcessDPIAware(); } catch { }
        Unblock(Assembly.GetExecutingAssembly().Location);
        Application.EnableVisualStyles();

        string exeDir  = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string dir     = Path.Combine(exeDir, FolderName);
        bool   de      = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        string first   = de ? "wird vorbereitet (einmalig) …" : "preparing (once) …";
        string started = de ? "wird gestartet …"               : "starting …";

        // -------- splash: appears immediately ----------
        // All measurements scale with the monitor DPI, so the splash is in the same relative
        // proportions on every screen and never falls back to bitmap scaling.
        float z = 1f;
        // For example, 144 dpi gives z = 1.5 and S(64) = 96. If the DPI cannot be read, z stays 1.
        try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) z = g.DpiX / 96f; } catch { }
        Func<int,int> S = v => (int)Math.Round(v * z);

        var form = new Form();
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition   = FormStartPosition.CenterScreen;
        form.ShowInTaskbar   = true;          // visible while it is the only window of the app
        form.Text            = "PINGdBm …";
        form.BackColor       = Color.FromArgb(13, 12, 11);
        form.AutoScaleMode   = AutoScaleMode.None;
        form.TopMost         = true;
        try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        var pic = new PictureBox { Left = S(22), Top = S(24), Width = S(64), Height = S(64), SizeMode = PictureBoxSizeMode.Zoom };
        try { pic.Image = new Icon(form.Icon, S(64), S(64)).ToBitmap(); } catch { }

        var title = new Label { Text = "PINGdBm", AutoSize = true, Left = S(100), Top = S(20),
                                ForeColor = Color.FromArgb(246, 239, 233), Font = new Font("Segoe UI Semibold", 15f), BackColor = Color.Transparent };
        var info = new Label { Text = first, AutoSize = true, Left = S(102),
                               ForeColor = Color.FromArgb(176, 160, 148), Font = new Font("Segoe UI", 10f), BackColor = Color.Transparent };
        info.Top = title.Top + title.PreferredHeight + S(2);   // .NET pads AutoSize labels a lot — keep the lines close
        info.Text = started;
        // Math.Max keeps the track at least 3 px high at low DPI.
        var track = new Panel { Left = S(104), Top = info.Top + info.PreferredHeight + S(10), Width = S(250), Height = Math.Max(3, S(4)), BackColor = Color.FromArgb(54, 48, 45) };
        var run   = new Panel { Left = 0, Top = 0, Width = S(70), Height = track.Height, BackColor = Color.FromArgb(249, 115, 22) };
        track.Controls.Add(run);

        // The height follows whichever of picture or progress track ends lower, and the icon is
        // then centred vertically.
        form.ClientSize = new Size(S(380), Math.Max(pic.Bottom, track.Bottom) + S(24));
        pic.Top = (form.ClientSize.Height - pic.Height) / 2;
        form.Controls.AddRange(new Control[] { pic, title, info, track });

        int  exitCode   = 0;
        var  appStarted = DateTime.MinValue;
        int  pos        = 0;
        var timer = new System.Windows.Forms.Timer { Interval = 30 };
        timer.Tick += delegate
        {
            // Wrapping at track width plus bar width lets the bar slide fully in from the left and
            // fully out on the right. At 96 dpi that is (250 + 70) px in 6 px steps, about 54
            // ticks or 1.6 s per sweep.
            pos = (pos + S(6)) % (track.Width + run.Width);
            run.Left = pos - run.Width;
            if (appStarted != DateTime.MinValue)
            {
                // The splash is titled "PINGdBm …", so this exact-title search does not find the
                // splash itself.
                IntPtr w = FindWindow(null, "PINGdBm");
                // The splash closes when the app's window shows, or after 40 seconds, so a script
                // that never opens a window cannot leave it up.
                if ((w != IntPtr.Zero && IsWindowVisible(w)) || (DateTime.Now - appStarted).TotalSeconds > 40)
                {
                    timer.Stop();
                    form.Close();
                }
            }
        };

        form.Shown += delegate
        {
            timer.Start();
            // The unpack below blocks the UI thread, so the splash must paint before it starts.
            Application.DoEvents();
            try
            {
                // NeedsUnpack only chooses the label. Unpack runs on every start and decides for
                // itself, and any read error here just shows "preparing".
                if (NeedsUnpack(dir))
                {
                    info.Text = first;                 // only this case is called "preparing"
                    // This repaints the new label before the long unpack begins.
                    Application.DoEvents();
                }
                Unpack(dir);
            }
            catch (Exception ex)                        // e.g. running the .exe straight from a ZIP
            {
                timer.Stop();
                form.Hide();
                MessageBox.Show(
                    "PINGdBm konnte seine Dateien nicht neben der .exe ablegen:\n" + dir + "\n\n" + ex.Message +
                    "\n\nBitte die .exe in einen Ordner legen, in den du schreiben darfst " +
                    "(z. B. auf den USB-Stick oder in \"Dokumente\").",
                    "PINGdBm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Exit codes are 0 when started, 1 when unpacking failed and 2 when PowerShell
                // could not be started.
                exitCode = 1;
                form.Close();
                return;
            }
            info.Text = started;

            // This runs only after Unpack, so GlutUI.cs is already on disk.
            PrecompileUi(dir);      // fire and forget: builds the UI assembly while the app starts

            if (!StartApp(dir, args))
            {
                timer.Stop();
                exitCode = 2;
                form.Close();
                return;
            }
            // The timer only looks for the app window once this is set, which happens only after a
            // successful start.
            appStarted = DateTime.Now;
        };

        Application.Run(form);
        return exitCode;
    }

    // Starts Windows PowerShell with the script and no visible console: through
    // "conhost --headless" where that exists (Windows 10 1903 and later), otherwise directly.
    static bool StartApp(string dir, string[] args)
    {
        string script  = Path.Combine(dir, "PINGdBm.ps1");

        // Switch arguments without shell metacharacters are forwarded; -LaunchTicks passes
        // the time the launcher was started.
        var psArgs = new StringBuilder("-NoProfile -NoLogo -NonInteractive -STA -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -LaunchTicks " + launchTicks);
        // Only switches pass through. Anything without a leading "-", or with a quote or shell
        // operator character, is dropped without notice.
        foreach (string a in args)
            if (a.StartsWith("-") && a.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^' }) < 0)
                psArgs.Append(' ').Append(a);

        string system32  = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string powershell = Path.Combine(system32, @"WindowsPowerShell\v1.0\powershell.exe");
        string conhost    = Path.Combine(system32, "conhost.exe");

        try
        {
            var preferHeadless = new ProcessStartInfo(conhost, "--headless \"" + powershell + "\" " + psArgs)
            {
                UseShellExecute = false,
                CreateNoWindow  = true,
                WorkingDirectory = dir
            };

            // The headless start info is built in any case, but it is only used when conhost
            // exists and the build is 18362 or later.
            if (!File.Exists(conhost) || Environment.OSVersion.Version.Build < 18362)
            {
                var direct = new ProcessStartInfo(powershell, psArgs.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                    WorkingDirectory = dir
                };
                Process.Start(direct);
                return true;
            }

            Process.Start(preferHeadless);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Windows PowerShell konnte nicht gestartet werden:\n" + ex.Message,
                            "PINGdBm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    // Compiles the UI assembly (GlutUI.cs) into a file cache if it is missing.  Runs on its own
    // thread; a flag file marks that a compile is in progress.
    static void PrecompileUi(string dir)
    {
        try
        {
            string src = Path.Combine(dir, "GlutUI.cs");
            if (!File.Exists(src)) return;
            string code = File.ReadAllText(src, Encoding.UTF8);
            string hash;
            using (SHA256 s = SHA256.Create())
            {
                // The runtime version is part of the hash, so a framework update gives a new file
                // name and a recompile. Six bytes give 12 hex digits, as in "glutui-" plus 12 hex
                // characters plus ".dll".
                byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes(code + "|" + Environment.Version.ToString()));
                var sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));
                hash = sb.ToString();
            }
            string cache = Path.Combine(dir, "cache");
            Directory.CreateDirectory(cache);
            string dll = Path.Combine(cache, "glutui-" + hash + ".dll");
            if (File.Exists(dll)) return;
            string flag = Path.Combine(cache, "glutui.compiling");
            File.WriteAllText(flag, DateTime.Now.ToString("s"));
            var t = new Thread(delegate()
            {
                try
                {
                    // Assemblies built from older sources are deleted before the new one is built,
                    // so the cache holds at most one.
                    foreach (string f in Directory.GetFiles(cache, "glutui-*.dll"))
                        try { File.Delete(f); } catch { }
                    string tmp = Path.Combine(cache, "glutui-" + hash + ".tmp");
                    var p = new System.CodeDom.Compiler.CompilerParameters(
                        new string[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "Accessibility.dll" });
                    p.GenerateInMemory   = false;
                    p.GenerateExecutable = false;
                    p.OutputAssembly     = tmp;
                    p.CompilerOptions    = "/optimize+";
                    using (var provider = new Microsoft.CSharp.CSharpCodeProvider())
                    {
                        var results = provider.CompileAssemblyFromSource(p, code);
                        // Compiling to .tmp and then renaming means the final name only appears
                        // for a finished assembly. An existing .dll is therefore never partial.
                        if (!results.Errors.HasErrors && File.Exists(tmp)) File.Move(tmp, dll);
                        else try { File.Delete(tmp); } catch { }
                    }
                }
                catch { }
                finally { try { File.Delete(flag); } catch { } }
            });
            // As a foreground thread it keeps the process alive until the compile ends, even after
            // the splash has closed and Main has returned.
            t.IsBackground = false;
            t.Start();
        }
        catch { }
    }

    // The version stamp is tiny — comparing it costs milliseconds, so the big payload is only
    // touched when an update is actually needed.
    static bool NeedsUnpack(string dir)
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream raw = asm.GetManifestResourceStream("payload.bin"))
            using (var gz = new GZipStream(raw, CompressionMode.Decompress))
            using (var br = new BinaryReader(gz, Encoding.UTF8))
            {
                br.ReadString(); br.ReadInt32();            // magic, file count
                string first = br.ReadString();             // first record is the version stamp
                long len = br.ReadInt64();
                byte[] data = br.ReadBytes((int)len);
                // Both sides are trimmed, so a trailing newline in either does not force an
                // unpack.
                string stamp = Encoding.UTF8.GetString(data).Trim();

                string have = Path.Combine(dir, "VERSION");
                return !(File.Exists(have) && File.ReadAllText(have).Trim() == stamp);
            }
        }
        catch { return true; }
    }

    // The user's settings, measurements and already compiled files: never overwritten once
    // they exist.
    static bool Keep(string rel)
    {
        // Slashes and case are normalised, so "Measurements/x.csv" and "measurements\x.csv" are
        // both kept. A kept path is still written when it does not exist yet, which is how
        // defaults get in on the first unpack.
        rel = rel.Replace('/', '\\').ToLowerInvariant();
        return rel == "settings.ini" ||
               rel.StartsWith("measurements\\") ||
               rel.StartsWith("cache\\");
    }

    static void Unpack(string dir)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream raw = asm.GetManifestResourceStream("payload.bin"))
        {
            if (raw == null) throw new InvalidOperationException("payload.bin fehlt in der .exe");
            using (var gz = new GZipStream(raw, CompressionMode.Decompress))
            using (var br = new BinaryReader(gz, Encoding.UTF8))
            {
                if (br.ReadString() != "PDBM1") throw new InvalidDataException("unbekanntes Format");
                int n = br.ReadInt32();
                string verFile  = Path.Combine(dir, "VERSION");
                string newStamp = null;
                // The trailing separator stops a sibling folder such as "PINGdBm-App2" from
                // passing the prefix test below.
                string root     = Path.GetFullPath(dir + Path.DirectorySeparatorChar);

                for (int i = 0; i < n; i++)
                {
                    string rel = br.ReadString();
                    long   len = br.ReadInt64();
                    byte[] data = br.ReadBytes((int)len);

                    if (rel == "VERSION")
                    {
                        newStamp = Encoding.UTF8.GetString(data).Trim();
                        if (File.Exists(verFile) && File.ReadAllText(verFile).Trim() == newStamp &&
                            File.Exists(Path.Combine(dir, "PINGdBm.ps1")))
                        {
                            // This early return happens before any file is touched. It relies on
                            // VERSION being the first record, the same order NeedsUnpack assumes.
                            return;                       // already current — keep and start
                        }
                        // The folder is created before the first file record is written.
                        Directory.CreateDirectory(dir);
                        continue;
                    }

                    // Safety: never write outside of our folder, whatever the payload says.
                    string target = Path.GetFullPath(Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
                    // Entries that resolve outside the folder, for example through "..\", are
                    // skipped silently rather than failing the unpack.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

                    // User data and caches that already exist are left as they are.
                    if (Keep(rel) && File.Exists(target)) continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, data);
                }
                // The stamp is written only after every file has been written, so an unpack that
                // stops halfway leaves the old stamp or none, and the next start unpacks again. If
                // the payload has no VERSION record, no stamp is written and every start unpacks
                // in full.
                if (newStamp != null) File.WriteAllText(verFile, newStamp);
            }
        }
    }
}
