/*
 * Starts the control program by turning on visual styles and then running MainForm on an STA
 * thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace ObneLio.Control
{
    /// <summary>Start of ObneLio.Control.exe.</summary>
    internal static class ControlProgram
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
