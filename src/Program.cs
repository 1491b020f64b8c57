/*
 * Runs VirgaWindow in a WinForms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace VirgaPreview
{
    internal static class Program
    {
        [STAThread]
        static void Main() { Application.Run(new VirgaWindow()); }
    }
}
