#region Using Directives

using System;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration.Install;
using System.ServiceProcess;

using ZalbeLio.Helpers;

#endregion

namespace Service
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the service application.
        /// </summary>
        private static void Main(string[] args)
        {
            // handles all desktop thread errors
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;

            // catch all unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Start service
            if (Environment.UserInteractive)
            {
                switch (string.Concat(args))
                {
                    case "--install":
                        {
                            if (!HelperFunctions.IsServiceInstalled("CGVPNCliService"))
                                try { ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location }); }
                                catch (System.Exception ex) { Console.Error.WriteLine("COULD NOT INSTALL SERVICE " + ex.Message); Environment.ExitCode = 1; }
                        }
                        break;
                    case "--uninstall":
                        {
                            if (HelperFunctions.IsServiceInstalled("CGVPNCliService"))
                                try { ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location }); }
                                catch (System.Exception ex) { Console.Error.WriteLine("COULD NOT UNINSTALL SERVICE " + ex.Message); Environment.ExitCode = 1; }
                        }
                        break;
                }
            }
            else
            {
                var servicesToRun = new ServiceBase[]
                    {
                        // Start the new service
                        new ServiceController()
                    };
                ServiceBase.Run(servicesToRun);
            }

        }

        /// <summary>
        /// Catches all unhandled exceptions so that the service does not simply die unnoticed;
        /// the exception is written to the log instead.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = (System.Exception)e.ExceptionObject;
            HelperFunctions.LogException(exception, "", false);
        }

        /// <summary>
        /// Errors which occur in another thread are not reported in the current thread or causing it to crash.
        /// Thus, also handle the ThreadException so that we get to know about errors that occur in those threads
        /// </summary>
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            HelperFunctions.LogException(e.Exception, "", false);
        }
    }
}
