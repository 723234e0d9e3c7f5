using System;
using System.Collections.Generic;
using System.Linq;

namespace MelvoVia.Wpf.Forms
{
    /// <summary>
    /// The menu the browser extension shows. It goes to the page as JSON (port and items, each
    /// with id and text); the extension requests http://localhost:{port}/?command={id} for the
    /// item clicked, and that id comes back to Execute.
    /// </summary>
    public class ExtensionMenu
    {
        public ExtensionMenu(int port)
        {
            this.port = port;
        }

        public int port { get; }

        public List<MenuItem> items { get; } = new List<MenuItem>();

        public void AddMenuItem(string text, Action callBack)
        {
            items.Add(new MenuItem { id = "menu" + items.Count, text = text, callBack = callBack });
        }

        /// <summary>
        /// The extension draws an item with the text "-" as a line.
        /// </summary>
        public void AddSeparator()
        {
            items.Add(new MenuItem { id = "separator" + items.Count, text = "-" });
        }

        /// <summary>
        /// Runs the action of the item with this id; unknown ids and separators do nothing.
        /// </summary>
        public void Execute(string command)
        {
            items.FirstOrDefault(item => item.id == command)?.callBack?.Invoke();
        }
    }
}
