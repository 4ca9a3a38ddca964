/*
 * Starts the Windows Forms application. It stores the command-line arguments for FindArg, installs
 * logging handlers for unhandled and UI-thread exceptions, runs G.Startup and then runs Form1
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace HaloBatch
{
    static class Program
    {
        public static String[] args;
        static volatile int inerror = 0;
        /// <summary>
        /// Returns the rest of the first argument that starts with pref, or null when none does.
        /// For example, pref "-x=" with the argument "-x=5" gives "5".
        /// </summary>
        public static String FindArg(String pref)
        {
            foreach (String s in args)
                if (s.StartsWith(pref))
                    return s.Substring(pref.Length);
            return null;
        }
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // The counter skips logging when the handler is re-entered while a fault is already
            // being logged.
            if (inerror > 0)
                return;
            inerror++;
            System.Exception exc = e.Exception;
            G.Log("THREAD FAULT " + exc.Message + " " + exc.StackTrace);
            inerror--;
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                System.Exception ex = e.ExceptionObject as System.Exception;
                G.Log("FAULT " + ex.ToString());
            }
            catch (Exception) { }
            // The process exits with code 1 even if logging the fault failed.
            Environment.Exit(1);
        }

        [STAThread]
        static void Main(String[] _args)
        {
            G.trace("Start Main");
            AppDomain.CurrentDomain.UnhandledException += (CurrentDomain_UnhandledException);
            Application.ThreadException += Application_ThreadException;
            args = _args;
            G.Startup();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            G.trace("run Form1");
            Application.Run(new Form1());
            G.trace("Form1 ret");
        }
        /// <summary>
        /// This field is never read. Its only effect is the G.trace call made when the class's
        /// static fields are initialized.
        /// </summary>
        static bool createing = G.trace("Program create");
    }
}
