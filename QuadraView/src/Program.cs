using System;
using System.IO;
using System.Windows.Forms;

namespace QuadraView
{
    static class Program
    {
        /// <summary>
        /// Folder of the open test (no trailing separator) and the file name of the graph shown
        /// in it.
        /// </summary>
        public static string Folder = "";
        public static string Graph = "";

        /// <summary>
        /// The main entry point for the application. An optional argument, the path of a graph
        /// file, opens the viewer on that file's folder with that graph selected.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                string path = Path.GetFullPath(args[0]);
                Folder = Path.GetDirectoryName(path);
                Graph = Path.GetFileName(path);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ViewForm());
        }
    }
}
