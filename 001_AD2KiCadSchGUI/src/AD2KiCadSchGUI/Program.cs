/*
 * Entry point that refuses to start in a 32-bit process, showing a warning that names the x64
 * executable, and otherwise runs MainForm.
 */
using System;
using System.Windows.Forms;

namespace AD2KiCadSchGUI
{
    internal static class Program
    {
        /// <summary>
        /// WinForms dialogs and drag-and-drop require a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            if (!Environment.Is64BitProcess)
            {
                MessageBox.Show(
                    "Altium SchLib 转 KiCad 需要 64-bit .NET Framework WinForms。\r\n" +
                    "请启动同目录下的 AD2KiCadSchGUI-x64.exe；none 版不能直接运行。",
                    "Altium SchLib 转 KiCad",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
