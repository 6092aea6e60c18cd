/*
 * Enables visual styles and runs the updater form, passing the command-line arguments to it
 * unchanged.
 */
using System;
using System.Windows.Forms;


namespace UpdateApp
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] pArgs)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmAutoUpdate(pArgs));
        }
        

    }
}
