// PINGdBm UI: the app's main window. PINGdBm.exe compiles this file into cache\glutui-<hash>.dll
// (PINGdBm.ps1 compiles it itself while that file is missing), with only System, System.Drawing,
// System.Windows.Forms and Accessibility referenced, in C# 5 as Windows PowerShell 5.1 compiles it.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace GlutUI
{
    public class MainWindow : Form
    {
        // settings: the key=value pairs of settings.ini, colours as "R,G,B".
        public MainWindow(IDictionary settings)
        {
            Text = "PINGdBm";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 440);
            Font = new Font("Segoe UI", 10F);
            BackColor = Rgb(settings["Background"]);
            ForeColor = Rgb(settings["Text"]);

            Panel bar = new Panel();
            bar.Dock = DockStyle.Top; bar.Height = 4; bar.BackColor = Rgb(settings["Accent"]);
            Label title = new Label();
            title.Text = "PINGdBm"; title.Font = new Font("Segoe UI Semibold", 16F);
            title.Left = 24; title.Top = 24; title.AutoSize = true;
            Controls.AddRange(new Control[] { bar, title });
        }

        static Color Rgb(object value)
        {
            string[] p = ((string)value).Split(',');
            return Color.FromArgb(int.Parse(p[0].Trim()), int.Parse(p[1].Trim()), int.Parse(p[2].Trim()));
        }
    }
}
