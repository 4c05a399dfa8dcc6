/*
 * Starts the Windows Forms program on an STA thread and runs MainForms until that window closes.
 */
using System;
using System.Windows.Forms;

namespace かんたん地積測量図ver1_08
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or Windows Forms throws an exception.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForms());
        }
    }
}
