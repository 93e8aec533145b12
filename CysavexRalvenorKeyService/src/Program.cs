/*
 * Entry point. It refuses to start a second copy, shows the tray icon with its web server, and
 * runs a message loop that has no main form until the exit menu item ends it. Startup errors are
 * logged and shown to the user in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace Cysavex.RalvenorKeyService
{
    /// <summary>
    /// Точка входа
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Запуск дополнения
        /// </summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                // The check runs before any UI setup, so a second copy only shows the warning and
                // returns.
                if (IsRunning(Process.GetCurrentProcess()))
                {
                    MessageBox.Show($@"Приложение {ProcessIcon.Name} уже запущено!  ", ProcessIcon.Name, MessageBoxButtons.OK,
                                    MessageBoxIcon.Exclamation);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The using block disposes the icon and the web server once Application.Run
                // returns.
                using (var pi = new ProcessIcon())
                {
                    pi.Display();
                    Application.Run();
                }
                Application.Exit();
            }
            catch (Exception ex)
            {
                CORE_Static.Logger(ex, "UcLog.txt");
                // Only the inner exception's message is appended, right after the name with no
                // separator. An exception without an inner one shows only the name.
                MessageBox.Show(@"Ошибка при запуске " + ProcessIcon.Name + ex.InnerException?.Message, ProcessIcon.Name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Проверка, запущен ли уже другой экземпляр приложения
        /// </summary>
        public static bool IsRunning(this Process process)
        {
            try
            {
                // Counts processes with the current process name. Any process with that name, even
                // one started from another path, counts as a running copy.
                return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1;
            }
            catch (InvalidOperationException)
            {
                // If the process list cannot be read, the program starts as though no copy is
                // running.
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
