// Stand-in for the launcher 貓貓TMS登入器.exe that the release ships: a window titled "TMS Login"
// that stays open until it is closed or killed.
using System;
using System.Drawing;
using System.Windows.Forms;

static class Launcher
{
    [STAThread]
    static void Main()
    {
        Form window = new Form { Text = "TMS Login", ClientSize = new Size(360, 160), StartPosition = FormStartPosition.CenterScreen };
        window.Controls.Add(new Label { Text = "TMS Login（替代登入器）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(window);
    }
}
