/*
 * Runs the MainForm window with the command-line arguments and reports any exception escaping it
 * in an error message box.
 */
using System;
using System.Windows.Forms;

namespace AD2KiCadPCBGUI
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Application.Run(new MainForm(args));
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "AD2KiCadPCB", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }          
        }
    }
}
