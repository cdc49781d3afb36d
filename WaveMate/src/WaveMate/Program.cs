using System;
using System.Windows.Forms;

namespace WaveMate
{
    static class Program
    {
        /// <summary>
        /// The main entry point. An optional argument names the folder the file list shows.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain(args.Length > 0 ? args[0] : ""));
        }
    }
}
