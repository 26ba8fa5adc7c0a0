using System;
using System.IO;
using System.Windows.Forms;
using Torvonix.SECS.AutoSecsHandler;

namespace EditorExample
{
    /// <summary>
    /// Opens the handler editor window on a configuration file (the example's own by default).
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Editor.config.xml");
            Application.EnableVisualStyles();
            AutoSecsHandlerPropertiesWindow window = new AutoSecsHandlerPropertiesWindow();
            window.SetConfigFileName(Path.GetFullPath(file));
            Application.Run(window);
        }
    }
}
