/*
 * Builds the tray icon's right-click menu with two bold items, an info entry and an exit entry.
 * The caller attaches the returned strip to the notify icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cysavex.RalvenorKeyService
{
    /// <summary>
    /// Всплывающие меню
    /// </summary>
    public class ContextMenus
    {
        /// <summary>
        /// Механизм отображения контекстного меню
        /// </summary>
        public ContextMenuStrip Create()
        {
            var menu = new ContextMenuStrip();
            var exit = new ToolStripMenuItem
            {
                Text = @"Выход",
                Font = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold),
                Image = Resource.exit
            };
            // Application.Exit ends the message loop in Main, so the using block there disposes
            // the icon and the web server.
            exit.Click += (sender, args) => Application.Exit();

            var info = new ToolStripMenuItem
            {
                Text = @"О программе",
                Font = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold),
                Image = Resource.info
            };
            // Shows a message box with the product name and contact details as plain text; it
            // opens no window of its own.
            info.Click += (sender, args) => MessageBox.Show("Ralvenor Key Service 2016\nООО \"Компания\"\n000000, г. Город, ул. Примерная, д.1\nт.(000) 000-00-00 E-mail: support@company.example", @"Ralvenor Key Service");

            // Items are added in this order, so the info entry sits above the exit entry.
            menu.Items.Add(info);
            menu.Items.Add(exit);
            return menu;
        }
    }
}
