/*
 * Runs the guide form, passing it the first command-line argument or null.
 */
using System;
using System.Windows.Forms;

namespace LanveTix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new GuideForm(true, args.Length > 0 ? args[0] : null));
        }
    }
}
