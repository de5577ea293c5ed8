/*
 * Installs the program into a per-user folder under local app data without administrator rights,
 * and removes it again from the same executable. Main picks the path: an /uninstall or -uninstall
 * argument, or an executable name containing "deinstall", leads to Uninstall, and anything else
 * leads to Install. Install shows a dark dialog and, once confirmed, runs four steps, one per
 * timer tick: it creates the folder, unpacks the embedded app and copies itself as the
 * uninstaller, writes the per-user Apps entry, and creates or removes shortcuts. Uninstall removes
 * the shortcuts and the entry, keeps or deletes user data on request, and hands deletion of the
 * running executable to a temporary cmd script.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

// PINGdBm Setup: ein einziges EXE fuer Anwender.
// - In den Benutzerordner, ohne Administrator-Rechte.
// - Eintrag unter "Apps" (Windows-Einstellungen).
// - Verknuepfungen, sauberer Start der PINGdBm.exe.
// - Entfernen ueber dieselbe EXE (/uninstall).
internal static class Setup
{
    /// <summary>
    /// App is used as the folder name under Programs, as the DisplayName in the Apps entry and as
    /// every message box caption.
    /// </summary>
    const string App = "PINGdBm";
    /// <summary>
    /// Under HKEY_CURRENT_USER this is the per-user Uninstall key that the Apps list reads, which
    /// is why no administrator rights are needed; Register writes it and Uninstall deletes the
    /// whole tree.
    /// </summary>
    const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PINGdBm";

    // Farbpalette des Programms
    static readonly Color Bg = Color.FromArgb(13, 12, 11);
    static readonly Color Card = Color.FromArgb(28, 25, 24);
    static readonly Color Ink = Color.FromArgb(246, 239, 233);
    static readonly Color Muted = Color.FromArgb(176, 160, 148);
    static readonly Color Accent = Color.FromArgb(249, 115, 22);
    static readonly Color Line = Color.FromArgb(54, 48, 45);
    /// <summary>
    /// Computed once when the class is first used: a German UI culture selects the German text of
    /// each L call, and every other language gets English.
    /// </summary>
    static bool De = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    static string L(string de, string en) { return De ? de : en; }

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFileW(string path);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    /// <summary>
    /// Every install path, the InstallLocation value and both cleanup branches derive from this
    /// folder, so changing it moves all of them together.
    /// </summary>
    static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", App); } }
    static string StartLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PINGdBm.lnk"); } }
    /// <summary>
    /// This shortcut points at the uninstaller copy without arguments; Main still uninstalls
    /// because it checks the executable's name.
    /// </summary>
    static string UninstLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PINGdBm deinstallieren.lnk"); } }
    static string DeskLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PINGdBm.lnk"); } }

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Any argument equal to /uninstall or -uninstall, compared case-insensitively, runs
            // Uninstall; other arguments are ignored here, and Uninstall reads /fromapp on its
            // own.
            foreach (string a in args)
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase))
                    return Uninstall();
            // The copy that the install step writes is named PINGdBm-Deinstallieren.exe, so
            // starting it with no arguments also takes the uninstall path.
            string me = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            if (me.IndexOf("deinstall", StringComparison.OrdinalIgnoreCase) >= 0)
                return Uninstall(); // eingebettete Kopie im Zielordner (PINGdBm-Deinstallieren.exe)
            return Install();
        }
        catch (Exception ex)
        {
            // Exceptions that escape Install or Uninstall end here as a warning and exit code 1;
            // errors inside the install steps are instead shown in the dialog by the timer
            // handler.
            MessageBox.Show(L("Das hat leider nicht geklappt:\n", "That did not work:\n") + ex.Message,
                App, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    // ---------- gebettete Dateien & Verknuepfungen ----------

    static string Version()
    {
        // Reads the embedded text resource named version and trims it; a missing resource yields
        // an empty string, so the title and subtitle then show no number.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("version"))
        {
            if (s == null) return String.Empty;
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd().Trim();
        }
    }

    static void Unblock(string file)
    {
        // Deletes the Zone.Identifier alternate data stream, which removes any internet zone mark
        // from the file; failures, including a stream that does not exist, are ignored.
        try { if (!String.IsNullOrEmpty(file)) DeleteFileW(file + ":Zone.Identifier"); } catch { }
    }

    /// <summary>
    /// Primary buttons get the accent colour with white text and a darker orange on hover;
    /// secondary ones get the card colour, ink text and a slightly lighter hover shade.
    /// </summary>
    static Button MakeButton(string text, bool primary)
    {
        Button b = new Button();
        b.Text = text;
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = primary ? Accent : Card;
        b.ForeColor = primary ? Color.White : Ink;
        b.Cursor = Cursors.Hand;
        // Rahmen nur bei sekundaeren Knoepfen - der Hauptknopf bleibt ohne Rahmen
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Line;
        b.FlatAppearance.MouseOverBackColor = primary
            ? Color.FromArgb(234, 98, 10)
            : Color.FromArgb(44, 40, 38);
        return b;
    }

    /// <summary>
    /// Returns 0 whether the user installs, cancels or hits a failing step; choosing Remove hands
    /// over to Uninstall only after the dialog has closed.
    /// </summary>
    static int Install()
    {
        try { SetProcessDPIAware(); } catch { }
        string ver = Version();
        // An existing PINGdBm.exe in the target folder switches to update mode: different titles,
        // a note that the data stays, a Remove button, and a desktop checkbox that mirrors the
        // existing shortcut.
        bool update = File.Exists(Path.Combine(Dir, "PINGdBm.exe"));

        Form f = new Form();
        f.Text = "PINGdBm " + ver + " – Setup";
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false; f.MinimizeBox = false;
        f.StartPosition = FormStartPosition.CenterScreen;
        // The layout is written in 96-DPI pixels, and automatic scaling is off because Polish
        // scales the whole form by the actual DPI itself.
        f.AutoScaleMode = AutoScaleMode.None;
        f.ClientSize = new Size(580, 390);
        f.Font = new Font("Segoe UI", 10F);
        f.BackColor = Bg; f.ForeColor = Ink;
        try { f.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        PictureBox pic = new PictureBox();
        pic.Left = 24; pic.Top = 22; pic.Width = 56; pic.Height = 56; pic.SizeMode = PictureBoxSizeMode.Zoom;
        // If extracting or resizing the icon fails, the picture box simply stays empty.
        try { pic.Image = new Icon(f.Icon, 64, 64).ToBitmap(); } catch { }

        Label t = new Label();
        t.Text = update ? L("PINGdBm aktualisieren", "Update PINGdBm") : L("PINGdBm installieren", "Install PINGdBm");
        t.Font = new Font("Segoe UI Semibold", 16F);
        t.Left = 92; t.Top = 22; t.Width = 440; t.Height = 34;
        Label subtitle = new Label();
        subtitle.Text = L("Version ", "Version ") + ver + L("  ·  fest auf diesem PC", "  ·  firmly on this PC");
        subtitle.ForeColor = Muted; subtitle.Left = 94; subtitle.Top = 56; subtitle.Width = 440; subtitle.Height = 22;
        Label info = new Label();
        info.Left = 24; info.Top = 96; info.Width = 532; info.Height = 86; info.ForeColor = Muted;
        info.Text = L("Für dich als Windows-Benutzer, ohne Administrator-Rechte. Deinstallieren geht später unter Einstellungen → Apps.\nOrdner: ", "For you as Windows user, no administrator rights needed. Uninstall later under Settings → Apps.\nFolder: ") + Dir + (update ? L("\nDeine Messungen und Einstellungen bleiben erhalten.", "\nYour measurements and settings are kept.") : String.Empty);
        CheckBox ckStart = new CheckBox();
        ckStart.Text = L("Eintrag im Startmenü", "Start menu entry"); ckStart.Checked = true; ckStart.Left = 24; ckStart.Top = 190; ckStart.Width = 500; ckStart.ForeColor = Ink;
        CheckBox ckDesk = new CheckBox();
        // On a fresh install the desktop shortcut is on by default; on an update it is on only if
        // the shortcut already exists, so the earlier choice carries over.
        ckDesk.Text = L("Verknüpfung auf dem Desktop", "Desktop shortcut"); ckDesk.Checked = !update || File.Exists(DeskLnk); ckDesk.Left = 24; ckDesk.Top = 220; ckDesk.Width = 500; ckDesk.ForeColor = Ink;
        CheckBox ckRun = new CheckBox();
        ckRun.Text = L("PINGdBm danach starten", "Start PINGdBm afterwards"); ckRun.Checked = true; ckRun.Left = 24; ckRun.Top = 250; ckRun.Width = 500; ckRun.ForeColor = Ink;

        Panel bar = new Panel();
        // The progress bar is a grey panel whose orange child panel widens after each step; both
        // the bar and the step label stay hidden until installation starts.
        bar.Left = 24; bar.Top = 292; bar.Width = 532; bar.Height = 6; bar.BackColor = Line; bar.Visible = false;
        Panel fill = new Panel();
        fill.Left = 0; fill.Top = 0; fill.Width = 0; fill.Height = 6; fill.BackColor = Accent;
        bar.Controls.Add(fill);
        Label step = new Label();
        step.Left = 24; step.Top = 302; step.Width = 532; step.Height = 22; step.ForeColor = Muted; step.Visible = false;

        Button ok = MakeButton(update ? L("Aktualisieren", "Update") : L("Installieren", "Install"), true);
        // These bounds are provisional: Polish recomputes size and position, placing OK rightmost
        // and Cancel to its left.
        ok.SetBounds(316, 328, 130, 36);
        Button ca = MakeButton(L("Abbrechen", "Cancel"), false);
        ca.SetBounds(454, 328, 82, 36);
        ca.DialogResult = DialogResult.Cancel;

        f.Controls.AddRange(new Control[] { pic, t, subtitle, info, ckStart, ckDesk, ckRun, bar, step, ok, ca });

        // Set by the Remove button, which closes the dialog with Abort; Uninstall runs only after
        // ShowDialog has returned, so the form is already gone.
        bool wantRemove = false;
        if (update)
        {
            Button rm = MakeButton(L("Entfernen …", "Remove …"), false);
            rm.SetBounds(24, 328, 130, 36);
            rm.Click += (s, a) => { wantRemove = true; f.DialogResult = DialogResult.Abort; f.Close(); };
            f.Controls.Add(rm);
        }
        f.AcceptButton = ok; f.CancelButton = ca;
        // Remove was added last, so on an update it is the last control in the collection; a fresh
        // install has no left button.
        Polish(f, new Button[] { ok, ca }, update ? (Button)f.Controls[f.Controls.Count - 1] : null);

        string exe = Path.Combine(Dir, "PINGdBm.exe");
        // done becomes true only after every step has run; a later OK click then closes with
        // DialogResult.OK, and that is the only path that starts the program.
        bool done = false;

        ok.Click += delegate
        {
            if (done) { f.DialogResult = DialogResult.OK; f.Close(); return; }
            ok.Enabled = false; ca.Enabled = false; ckStart.Enabled = ckRun.Enabled = ckDesk.Enabled = false;
            // Remove (the last control on an update) waits too, so no uninstall runs beside the steps.
            if (update) f.Controls[f.Controls.Count - 1].Enabled = false;
            bar.Visible = true; step.Visible = true;

            // Each step pairs the label shown while it runs with its action; the order matters,
            // because copying needs the folder and Register reads the copied exe's size.
            List<KeyValuePair<string, Action>> steps = new List<KeyValuePair<string, Action>>();
            steps.Add(new KeyValuePair<string, Action>(L("Ordner anlegen …", "Creating folder …"),
                () => Directory.CreateDirectory(Dir)));
            steps.Add(new KeyValuePair<string, Action>(L("Programm kopieren …", "Copying program …"), () =>
            {
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.exe"))
                {
                    if (src == null) throw new InvalidOperationException("app.exe fehlt im Setup");
                    using (FileStream dst = File.Create(exe)) src.CopyTo(dst);
                }
                // The copy is skipped when setup already runs from the uninstaller path, since
                // copying a file onto itself would fail.
                string un = Path.Combine(Dir, "PINGdBm-Deinstallieren.exe");
                string self = Assembly.GetExecutingAssembly().Location;
                if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(un), StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, un, true);
                Unblock(un); Unblock(exe);
                // INSTALLED.txt records the version and the local time in the sortable "s" format.
                File.WriteAllText(Path.Combine(Dir, "INSTALLED.txt"),
                    "PINGdBm " + ver + " - installed " + DateTime.Now.ToString("s") + "\r\n", System.Text.Encoding.UTF8);
            }));
            steps.Add(new KeyValuePair<string, Action>(L("Bei Windows anmelden (Apps-Liste) …", "Registering with Windows (apps list) …"), () => Register(ver, exe)));
            steps.Add(new KeyValuePair<string, Action>(L("Verknüpfungen anlegen …", "Creating shortcuts …"), () =>
            {
                // Shortcut errors are swallowed so a COM failure never stops the installation; an
                // unchecked box removes any shortcut left by an earlier install.
                try { if (ckStart.Checked) { MakeLink(StartLnk, exe); MakeLink(UninstLnk, Path.Combine(Dir, "PINGdBm-Deinstallieren.exe")); } else { TryDelete(StartLnk); TryDelete(UninstLnk); } } catch { }
                try { if (ckDesk.Checked) MakeLink(DeskLnk, exe); else TryDelete(DeskLnk); } catch { }
            }));

            int k = 0;
            // Running one step per 380 ms tick on the UI thread lets the dialog repaint the label
            // and the bar between steps; each step still blocks while it runs.
            Timer tm = new Timer(); tm.Interval = 380;
            tm.Tick += delegate
            {
                try
                {
                    if (k < steps.Count)
                    {
                        step.Text = steps[k].Key; steps[k].Value();
                        // Multiplying before dividing keeps the integer widths exact: with four
                        // steps and an unscaled 532-pixel bar, the fill grows to 133, 266, 399 and
                        // then 532.
                        k++; fill.Width = bar.Width * k / steps.Count; return;
                    }
                    // The tick after the last step ends the sequence: it stops the timer, marks
                    // done and re-enables only OK, now labelled Start or Done.
                    tm.Stop();
                    done = true;
                    step.Text = "✓  " + (update ? L("PINGdBm wurde aktualisiert.", "PINGdBm has been updated.") : L("PINGdBm ist installiert.", "PINGdBm is installed."));
                    step.ForeColor = Color.FromArgb(74, 222, 128);
                    ok.Text = ckRun.Checked ? L("Starten", "Start") : L("Fertig", "Done");
                    ok.Enabled = true; ok.Focus();
                }
                catch (Exception ex)
                {
                    // A failing step stops the sequence where it is and keeps the steps already
                    // completed; OK stays disabled, and only Close is offered.
                    tm.Stop();
                    step.ForeColor = Color.FromArgb(248, 113, 113);
                    step.Text = L("Fehler: ", "Error: ") + ex.Message;
                    ca.Enabled = true; ca.Text = L("Schließen", "Close");
                }
            };
            tm.Start();
        };

        DialogResult r = f.ShowDialog();
        // Remove takes precedence over whatever result the dialog returned.
        if (wantRemove) return Uninstall();
        if (r != DialogResult.OK || !done) return 0;
        // The installed exe is started through the shell with the install folder as its working
        // directory, and setup exits with 0 right afterwards.
        if (ckRun.Checked)
        {
            ProcessStartInfo si = new ProcessStartInfo(exe);
            si.WorkingDirectory = Dir;
            si.UseShellExecute = true;
            Process.Start(si);
        }
        return 0;
    }

    // Fenster mit dunkler Titelleiste und sauberer Skalierung (DPI) neu aufbauen
    static void Polish(Form f, Button[] right, Button left)
    {
        float s = 1f;
        // The scale factor comes from the screen DPI, for example 144 DPI gives 1.5; within 0.01
        // of 1 the form is left unscaled.
        using (Graphics g = f.CreateGraphics()) s = g.DpiX / 96f;
        if (Math.Abs(s - 1f) > 0.01f) f.Scale(new SizeF(s, s));
        // At a factor of 1.5 the padding is 36, the gap 15 and the button height 57 pixels, and
        // each button is at least 144 wide or its text width plus 54.
        int pad = (int)(24f * s), gap = (int)(10f * s), h = (int)(38f * s);
        int y = f.ClientSize.Height - pad - h;
        int x = f.ClientSize.Width - pad;
        // Buttons are placed right to left starting from the right padding, so the first array
        // entry ends up rightmost.
        foreach (Button b in right)
        {
            int w = Math.Max((int)(96f * s), TextRenderer.MeasureText(b.Text, b.Font).Width + (int)(36f * s));
            x -= w; b.SetBounds(x, y, w, h); x -= gap;
        }
        if (left != null)
        {
            int w = Math.Max((int)(96f * s), TextRenderer.MeasureText(left.Text, left.Font).Width + (int)(36f * s));
            left.SetBounds(pad, y, w, h);
        }
        // CreateGraphics above has already created the handle, so the dark title bar is set now
        // and again whenever the handle is created anew.
        EventHandler dark = delegate
        {
            try { int one = 1; DwmSetWindowAttribute(f.Handle, 20, ref one, 4); } catch { }
        };
        f.HandleCreated += dark; dark(f, EventArgs.Empty);
    }

    // Eintrag unter "Apps" = unter Windows angemeldet
    static void Register(string ver, string exe)
    {
        // CreateSubKey opens the key if it already exists, so an update overwrites the values in
        // place.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
        {
            k.SetValue("DisplayName", App);
            k.SetValue("DisplayVersion", ver);
            k.SetValue("Publisher", "Erika Beispiel");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", Dir);
            k.SetValue("UninstallString", "\"" + Path.Combine(Dir, "PINGdBm-Deinstallieren.exe") + "\" /uninstall");
            // NoModify and NoRepair set to 1 leave only the uninstall action for this entry in the
            // Apps list.
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes: the exe size plus 4096, so a 2,097,152-byte exe gives
            // 2048 + 4096 = 6144.
            k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024 + 4096), RegistryValueKind.DWord);
        }
    }

    static void MakeLink(string lnk, string target)
    {
        // WScript.Shell is used late-bound through reflection, so no interop assembly is
        // referenced; Save writes the .lnk file, replacing an existing one.
        Type wt = Type.GetTypeFromProgID("WScript.Shell");
        object sh = Activator.CreateInstance(wt);
        object link = wt.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
        // The suffix ",0" selects the first icon inside the target exe.
        lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
        lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "PINGdBm – Internet, Ausfälle und Empfang messen" });
        lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    // ---------- Entfernen ----------

    static int Uninstall()
    {
        try { SetProcessDPIAware(); } catch { }
        // /fromapp skips only the first confirmation; the question about user data below is always
        // asked.
        bool silent = Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("/fromapp", StringComparison.OrdinalIgnoreCase));
        if (!silent && MessageBox.Show(L("PINGdBm von diesem PC entfernen?\n\nBitte PINGdBm vorher schließen.", "Remove PINGdBm from this PC?\n\nPlease close PINGdBm first."),
            App, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

        // Messungen/Einstellungen gehoeren dir - nur auf Wunsch werden sie geloescht
        DialogResult delete = MessageBox.Show(L("Sollen auch deine Messungen, Einstellungen (z. B. Farben) und der Grundriss gelöscht werden?\n\nJa = alles löschen\nNein = behalten (für eine spätere Installation)\n\nGespeichert sind sie in:\n" + Dir + "\\PINGdBm-App", "Delete your measurements, settings (e.g. colours) and floor plan as well?\n\nYes = delete everything\nNo = keep them (for a later installation)\n\nThey are stored in:\n" + Dir + "\\PINGdBm-App"), App, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        // The dialog asks whether to delete: No keeps the data, Cancel aborts before anything is
        // removed.
        if (delete == DialogResult.Cancel) return 0;

        // Shortcuts and the Apps entry are removed first in both branches, and missing ones are
        // ignored.
        TryDelete(StartLnk);
        TryDelete(DeskLnk);
        TryDelete(UninstLnk);
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }
        string appData = Path.Combine(Dir, "PINGdBm-App");
        // No keeps the measurements folder and settings.ini inside PINGdBm-App and deletes every
        // other subfolder and file there, plus the program exe and INSTALLED.txt.
        if (delete == DialogResult.No)
        {
            try { TryDelete(Path.Combine(Dir, "PINGdBm.exe")); } catch { }
            try { TryDelete(Path.Combine(Dir, "INSTALLED.txt")); } catch { }
            if (Directory.Exists(appData))
            {
                foreach (string d in Directory.GetDirectories(appData))
                    if (Path.GetFileName(d).ToLowerInvariant() != "measurements")
                        try { Directory.Delete(d, true); } catch { }
                foreach (string fl in Directory.GetFiles(appData))
                    if (!Path.GetFileName(fl).Equals("settings.ini", StringComparison.OrdinalIgnoreCase))
                        TryDelete(fl);
            }
            // The running uninstaller cannot delete its own file, so only that file is left to the
            // script.
            SelfDelete("del /f /q \"" + Path.Combine(Dir, "PINGdBm-Deinstallieren.exe") + "\"");
        }
        else
        {
            // Yes removes the whole install folder, including the running uninstaller, through the
            // script.
            SelfDelete("rmdir /s /q \"" + Dir + "\"");
        }
        // The script runs in parallel and can only finish once this process has exited and
        // released its executable.
        MessageBox.Show(L("PINGdBm wurde entfernt.", "PINGdBm has been removed."), App, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // EXE kann nicht von sich selbst geloescht werden - daher ueber eine Cmd-Datei im Temp-Ordner
    static void SelfDelete(string cmd)
    {
        // Eight hex characters from a new GUID give each script its own name, so a leftover script
        // is never overwritten.
        string bat = Path.Combine(Path.GetTempPath(), "pingdbm-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".cmd");
        // The script stops retrying once this path is gone: the whole folder for rmdir, otherwise
        // just the uninstaller file.
        string wait = cmd.StartsWith("rmdir") ? Dir : Path.Combine(Dir, "PINGdBm-Deinstallieren.exe");
        // One try per second and at most 30 tries (about 30 s) while this process exits and
        // releases the EXE; the last line deletes the script itself. cmd reads the script in the
        // console's code page, so chcp 65001 has it read as the UTF-8 it is written in (no BOM).
        File.WriteAllText(bat,
            "@echo off\r\nchcp 65001 >nul\r\nset n=0\r\n:loop\r\ntimeout /t 1 /nobreak >nul\r\n"
            + cmd + " 2>nul\r\nif not exist \"" + wait + "\" goto done\r\nset /a n+=1\r\nif %n% lss 30 goto loop\r\n:done\r\n(goto) 2>nul & del \"%~f0\"\r\n",
            new System.Text.UTF8Encoding(false));
        // The script is started hidden and without shell execute, so no console window appears,
        // and setup does not wait for it to finish.
        ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
        // The temp folder as working directory keeps the script from holding the install folder
        // open as its current directory while it tries to remove it.
        si.CreateNoWindow = true; si.UseShellExecute = false; si.WindowStyle = ProcessWindowStyle.Hidden;
        si.WorkingDirectory = Path.GetTempPath();
        Process.Start(si);
    }
}
