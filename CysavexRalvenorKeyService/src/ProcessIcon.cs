/*
 * Runs the program's tray presence and its local HTTP API together. Display shows the icon, wires
 * left-click and the context menu, and then starts the OWIN web server with the Startup class on
 * the URLs from GetConfig. Dispose stops that server and removes the icon, so it must run after
 * the message loop ends.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using Microsoft.Owin.Hosting;

namespace Cysavex.RalvenorKeyService
{
    /// <summary>
    /// Иконка в системном трее
    /// </summary>
    internal class ProcessIcon : IDisposable
    {
        /// <summary>
        /// Иконка в системном трее
        /// </summary>
        private readonly NotifyIcon _ntfIcon;

        /// <summary>
        /// Имя приложения
        /// </summary>
        public const string Name = "Ralvenor Key Service";

        /// <summary>
        /// Запущенный веб-сервер
        /// </summary>
        private IDisposable _app;


        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public ProcessIcon()
        {
            // Only the icon object is created here. It is not visible until Display runs.
            _ntfIcon = new NotifyIcon();
        }

        /// <summary>
        /// Отображение
        /// </summary>
        public void Display()
        {
            _ntfIcon.Icon = Resource.frog;
            _ntfIcon.Text = Name;
            _ntfIcon.Visible = true;
            _ntfIcon.MouseClick += (sender, args) =>
            {
                if (args.Button == MouseButtons.Left)
                {
                    // A left click starts Explorer with no arguments, which opens its default
                    // window.
                    Process.Start("explorer", null);
                }
            };
            _ntfIcon.ContextMenuStrip = new ContextMenus().Create();
            // The server starts after the icon is shown. If binding to a URL fails, the exception
            // leaves Display and reaches the catch in Main.
            _app = WebApp.Start<Startup>(GetConfig());
        }

        /// <summary>
        /// Стандартный путь
        /// </summary>
        private const string DefaultPath = "http://*:4444";

        /// <summary>
        /// Стандартный SSL путь
        /// </summary>
        private const string DefaultSslPath = "https://*:4445";


        /// <summary>
        /// Проверка переменов при запусе на соответствующий порт
        /// </summary>
        public static StartOptions GetConfig()
        {
            // Writes a "-" line to the log at each start.
            CORE_Static.Logger("-", "UcLog.txt");
            try
            {
                var config = new StartOptions();
                var path = ConfigurationManager.AppSettings["Path"];
                config.Urls.Add(string.IsNullOrEmpty(path) ? DefaultPath : path);

                var sslPath = ConfigurationManager.AppSettings["SslPath"];
                config.Urls.Add(string.IsNullOrEmpty(sslPath) ? DefaultSslPath : sslPath);

                return config;
            }
            catch
            {
                // If reading the configuration throws, both default URLs are used.
                return new StartOptions
                {
                    Urls = {DefaultPath, DefaultSslPath}
                };
            }
        }

        /// <summary>
        /// Освобождение процесса
        /// </summary>
        public void Dispose()
        {
            // The icon is switched before anything is disposed. _app is null when Display never
            // ran, which is why it is checked with ?. here.
            _ntfIcon.Icon = Resource.iconBad;
            _app?.Dispose();
            _ntfIcon?.Dispose();
        }
    }
}
