/*
 * Drives the setup program and the launcher by loading their assemblies with reflection and
 * calling their private static Main or helper methods, while a UI timer answers their dialogs by
 * matching control text. The static constructor points the data folder and the PowerShell log at a
 * throw-away home, wipes that home and copies the launcher into its own folder, all before the
 * first test. Install, UserData and ResetLauncher put the folders and registry key into a known
 * state, Run takes one Main to its end and returns its exit code, and WaitGone polls for things
 * removed after Main returns. All tests share these folders and the registry key, which is why
 * parallel runs are disabled.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs of PINGdBm-Setup.exe and PINGdBm.exe, driven through their Main as built, with their
// dialogs answered by clicking. Run through stubs/run: Mono, Xvfb and the stand-ins.
public class ProgramTests
{
    /// <summary>
    /// Install deletes this key before each install; tests read DisplayVersion and UninstallString
    /// from it or check that it is gone.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PINGdBm";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    // With an umlaut, as in a Windows profile path such as C:\Users\Jürgen.
    static readonly string Home = Path.Combine(Path.GetTempPath(), "pingdbm-tests-jürgen");
    /// <summary>
    /// Lies under the XDG_DATA_HOME set below, so the setup installs here and not into the real
    /// data folder.
    /// </summary>
    static readonly string Dir = Path.Combine(Home, "data", "Programs", "PINGdBm");
    static readonly string App = Path.Combine(Home, "launcher", "PINGdBm-App");
    /// <summary>
    /// Its path is handed over in PINGDBM_POWERSHELL_LOG; the start test expects one line of
    /// PowerShell arguments in it, and the failing start expects no file.
    /// </summary>
    static readonly string PowerShellLog = Path.Combine(Home, "powershell.log");
    /// <summary>
    /// Trimmed so a trailing newline in the file cannot break comparisons with DisplayVersion,
    /// INSTALLED.txt or the unpacked VERSION.
    /// </summary>
    static readonly string Version = File.ReadAllText(Path.Combine(Bin, "VERSION")).Trim();
    /// <summary>
    /// GetType returns null when the type is missing, and every test would then fail inside Run.
    /// </summary>
    static readonly Type Setup, Launcher;

    /// <summary>
    /// Runs once per test run, so leftovers from an earlier run are removed but tests within the
    /// run share state.
    /// </summary>
    static ProgramTests()
    {
        // A data folder of their own, so no installed files are touched. The Apps entry is the one
        // in Mono's registry of the user who runs them (~/.mono/registry).
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        // Set in this process before any Main is called, so the loaded programs read these values.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("PINGDBM_POWERSHELL_LOG", PowerShellLog);
        Setup = Assembly.LoadFrom(Path.Combine(Bin, "PINGdBm-Setup.exe")).GetType("Setup");
        // The launcher unpacks beside its own file, so it runs from a copy in a folder of its own.
        Directory.CreateDirectory(Path.GetDirectoryName(App));
        File.Copy(Path.Combine(Bin, "PINGdBm.exe"), Path.Combine(Home, "launcher", "PINGdBm.exe"), true);
        // Loading from the copy makes its own folder Home/launcher, so App is where it unpacks.
        Launcher = Assembly.LoadFrom(Path.Combine(Home, "launcher", "PINGdBm.exe")).GetType("Launcher");
    }

    [Fact]
    public void InstallCopiesTheProgramAndRegistersTheAppsEntry()
    {
        Install();
        Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "PINGdBm.exe")), File.ReadAllBytes(Path.Combine(Dir, "PINGdBm.exe")));
        Assert.True(File.Exists(Path.Combine(Dir, "PINGdBm-Deinstallieren.exe")));
        // Only the prefix is checked; whatever follows "installed " may vary.
        Assert.StartsWith("PINGdBm " + Version + " - installed ", File.ReadAllText(Path.Combine(Dir, "INSTALLED.txt")));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
        {
            Assert.Equal(Version, k.GetValue("DisplayVersion"));
            // The path is quoted and followed by /uninstall, the same argument the uninstall tests
            // pass.
            Assert.Equal("\"" + Path.Combine(Dir, "PINGdBm-Deinstallieren.exe") + "\" /uninstall", k.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void UpdateReplacesTheProgramAndKeepsTheUsersData()
    {
        Install();
        UserData();
        // Overwritten with junk so the byte comparison below proves the update replaced it.
        File.WriteAllText(Path.Combine(Dir, "PINGdBm.exe"), "old");
        // Waiting for a control reading "Update PINGdBm" confirms the setup took the update path,
        // not a fresh install.
        Assert.Equal(0, Run(Setup, new string[0], null, "Update PINGdBm", "Start PINGdBm afterwards", "Update", "Done"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "PINGdBm.exe")), File.ReadAllBytes(Path.Combine(Dir, "PINGdBm.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Dir, "PINGdBm-App", "settings.ini")));
        Assert.True(File.Exists(Path.Combine(Dir, "PINGdBm-App", "measurements", "m.csv")));
    }

    [Fact]
    public void UninstallKeepingTheDataLeavesOnlySettingsAndMeasurements()
    {
        Install();
        UserData();
        // Yes confirms the uninstall, No keeps the data, OK closes the last message.
        Assert.Equal(0, Run(Setup, new[] { "/uninstall" }, null, "Yes", "No", "OK"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Assert.False(File.Exists(Path.Combine(Dir, "PINGdBm.exe")));
        Assert.False(File.Exists(Path.Combine(Dir, "INSTALLED.txt")));
        // The cache folder and PINGdBm.ps1 from UserData must be gone, leaving only these two.
        Assert.Equal(new[] { "measurements" }, Directory.GetDirectories(Path.Combine(Dir, "PINGdBm-App")).Select(Path.GetFileName));
        Assert.Equal(new[] { "settings.ini" }, Directory.GetFiles(Path.Combine(Dir, "PINGdBm-App")).Select(Path.GetFileName));
        // Removed only after Main has returned, so it is polled for.
        WaitGone(Path.Combine(Dir, "PINGdBm-Deinstallieren.exe"));
    }

    [Fact]
    public void RemoveFromTheUpdateDialogDeletingEverythingLeavesNoFolder()
    {
        Install();
        UserData();
        // The answer holds the single ellipsis character and must match the button text exactly.
        Assert.Equal(0, Run(Setup, new string[0], null, "Remove …", "Yes", "Yes", "OK"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        WaitGone(Dir);
    }

    [Fact]
    public void NoToTheFirstUninstallQuestionChangesNothing()
    {
        Install();
        // One answer ends the program; Run also checks that every answer was used.
        Assert.Equal(0, Run(Setup, new[] { "/uninstall" }, null, "No"));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Key));
        Assert.True(File.Exists(Path.Combine(Dir, "PINGdBm.exe")));
        Assert.True(File.Exists(Path.Combine(Dir, "PINGdBm-Deinstallieren.exe")));
    }

    [Fact]
    public void StartUnpacksCompilesTheUiAndEndsWhenTheAppWindowShows()
    {
        ResetLauncher();
        Form window = null;
        string cache = Path.Combine(App, "cache");
        Stopwatch watch = Stopwatch.StartNew();
        // The regex below expects only -Foo after -LaunchTicks, so the argument holding a quote
        // must not reach PowerShell.
        int code = Run(Launcher, new[] { "-Foo", "-Bar\"x" }, () =>
        {
            string dll = Directory.Exists(cache) ? Directory.GetFiles(cache, "glutui-*.dll").FirstOrDefault() : null;
            // Does nothing until the compiled library appears, and only once after that.
            if (window != null || dll == null) return;
            // As PINGdBm.ps1 opens it: the key=value pairs of settings.ini handed to GlutUI.MainWindow.
            Hashtable settings = new Hashtable();
            // Lines starting with ';' or without '=' are skipped; "a = b" gives key "a" and value
            // "b", and text after a second '=' is lost.
            foreach (string line in File.ReadAllLines(Path.Combine(App, "settings.ini")).Where(l => l.Contains("=") && !l.StartsWith(";")))
                settings[line.Split('=')[0].Trim()] = line.Split('=')[1].Trim();
            window = (Form)Activator.CreateInstance(Assembly.LoadFrom(dll).GetType("GlutUI.MainWindow"), settings);
            window.Show();
        });
        Assert.Equal(0, code);
        // The launcher must end because the window showed, well before any splash time-out.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the splash waited for its time-out, not for the window");
        Assert.Equal("PINGdBm", window.Text);
        Assert.Equal(Color.FromArgb(13, 12, 11), window.BackColor);
        Assert.Equal(Color.FromArgb(246, 239, 233), window.ForeColor);
        // Ordinal order puts upper-case names first, so "settings.ini" sorts last.
        Assert.Equal(new[] { "GlutUI.cs", "PINGdBm.ps1", "VERSION", "settings.ini" }, Directory.GetFiles(App).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Matches("^-NoProfile .* -File " + Regex.Escape(Path.Combine(App, "PINGdBm.ps1")) + @" -LaunchTicks \d+ -Foo\n$", File.ReadAllText(PowerShellLog));
    }

    [Fact]
    public void StartThatCannotUnpackEndsWithExitCode1AfterItsMessage()
    {
        ResetLauncher();
        // A file at the folder's path makes unpacking fail.
        File.WriteAllText(App, "a file where the folder belongs");
        Assert.Equal(1, Run(Launcher, new string[0], null, "OK"));
        // With no log, PowerShell was never started.
        Assert.False(File.Exists(PowerShellLog));
    }

    [Fact]
    public void UpdateUnpackKeepsTheUsersFilesAndACurrentStampSkipsTheUnpack()
    {
        string dir = Path.Combine(Home, "unpack");
        // Calls the private static Unpack directly, with no dialogs.
        Launch("Unpack", dir);
        File.WriteAllText(Path.Combine(dir, "settings.ini"), "mine");
        Directory.CreateDirectory(Path.Combine(dir, "measurements"));
        File.WriteAllText(Path.Combine(dir, "measurements", "m.csv"), "1");
        Directory.CreateDirectory(Path.Combine(dir, "cache"));
        File.WriteAllText(Path.Combine(dir, "cache", "glutui-000000000000.dll"), "x");
        File.WriteAllText(Path.Combine(dir, "PINGdBm.ps1"), "old");
        // A stale stamp is what should make NeedsUnpack report true.
        File.WriteAllText(Path.Combine(dir, "VERSION"), "0.0.0-old");
        Assert.True((bool)Launch("NeedsUnpack", dir));

        Launch("Unpack", dir);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "settings.ini")));
        Assert.True(File.Exists(Path.Combine(dir, "measurements", "m.csv")));
        // Unpack must keep settings, measurements and the cache while renewing the script and
        // VERSION.
        Assert.True(File.Exists(Path.Combine(dir, "cache", "glutui-000000000000.dll")));
        Assert.NotEqual("old", File.ReadAllText(Path.Combine(dir, "PINGdBm.ps1")));
        Assert.Equal(Version, File.ReadAllText(Path.Combine(dir, "VERSION")));
        Assert.False((bool)Launch("NeedsUnpack", dir));

        // With a current VERSION, Unpack itself must skip and leave this change in place.
        File.WriteAllText(Path.Combine(dir, "PINGdBm.ps1"), "changed");
        Launch("Unpack", dir);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(dir, "PINGdBm.ps1")));
    }

    static void Install()
    {
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        // false means no exception when the key is missing.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        Assert.Equal(0, Run(Setup, new string[0], null, "Start PINGdBm afterwards", "Install", "Done"));
    }

    static void UserData()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "PINGdBm-App", "measurements"));
        Directory.CreateDirectory(Path.Combine(Dir, "PINGdBm-App", "cache"));
        File.WriteAllText(Path.Combine(Dir, "PINGdBm-App", "settings.ini"), "mine");
        // Empty script so the uninstall test can show program files go while settings stay.
        File.WriteAllText(Path.Combine(Dir, "PINGdBm-App", "PINGdBm.ps1"), "");
        File.WriteAllText(Path.Combine(Dir, "PINGdBm-App", "measurements", "m.csv"), "1");
    }

    static void ResetLauncher()
    {
        if (Directory.Exists(App)) Directory.Delete(App, true);
        // Both deletes are needed because the failing-start test leaves a file where the folder
        // belongs.
        File.Delete(App);
        File.Delete(PowerShellLog);
    }

    static object Launch(string method, string dir)
    {
        // The method must be private, static and take only the folder path.
        return Launcher.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dir });
    }

    static void WaitGone(string path)
    {
        // Up to 300 waits of 100 ms, about 30 seconds.
        for (int i = 0; i < 300 && (File.Exists(path) || Directory.Exists(path)); i++) Thread.Sleep(100);
        Assert.False(File.Exists(path) || Directory.Exists(path), path + " is still there");
    }

    // Runs a program's Main on a thread of its own with an English UI and answers its dialogs in
    // turn: each answer is the text of a control that must show; a button is clicked, a check box
    // toggled, anything else only awaited. tick, when given, runs every 100 ms on the same thread.
    static int Run(Type program, string[] args, Action tick, params string[] answers)
    {
        object result = null;
        Exception error = null;
        int next = 0;
        Thread thread = new Thread(() =>
        {
            // English texts are what the answers are written against.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            // A Forms timer fires only while this thread pumps messages, that is while Main shows
            // a dialog or runs a form.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                if (tick != null) tick();
                // Searching the newest open form first finds a dialog before the window beneath
                // it; once all answers are used, nothing more is clicked.
                Control c = next == answers.Length ? null : Application.OpenForms.Cast<Form>().Reverse().Select(f => Find(f, answers[next])).FirstOrDefault(x => x != null);
                if (c == null) return;
                next++;
                if (c is Button) ((Button)c).PerformClick();
                else if (c is CheckBox) ((CheckBox)c).Checked ^= true;
            };
            timer.Start();
            try { result = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { error = e.InnerException; }
            timer.Dispose();
            // Copied to a list first because disposing a form removes it from OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        });
        // WinForms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the program did not end");
        // Rethrown on the test thread so the real failure is reported.
        if (error != null) throw error;
        // Proves every expected control appeared, in order.
        Assert.Equal(answers.Length, next);
        return (int)result;
    }

    static Control Find(Control parent, string text)
    {
        foreach (Control c in parent.Controls)
        {
            // Depth-first: the first visible, enabled control with the exact text wins.
            if (c.Text == text && c.Visible && c.Enabled) return c;
            Control inner = Find(c, text);
            if (inner != null) return inner;
        }
        return null;
    }
}
