using System;
using System.Windows.Forms;

namespace BrivoLio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);


            // The form's Load handler performs the whole update, then exits when run hidden.
            Application.Run(new LANDERIOUpdate());
        }
    }
}
