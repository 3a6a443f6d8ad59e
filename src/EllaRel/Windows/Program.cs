/*
 * Runs the WPF application with `MainWindow` on an STA thread and exits when that window closes.
 */
using System;
using System.Windows;

namespace EllaRel.Windows
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow());
        }
    }
}
