/*
 * Restarts or shuts down the WPF application. Restart picks a path by reason: the logout-type
 * reasons relaunch the current executable at once, while UPGRADE downloads a new executable to a
 * temporary path under local application data and launches it when the download completes. Reasons
 * not listed in the switch do nothing. Each path that launches a process then calls
 * ShutdownApplication, which shuts the application down and kills the process on the UI
 * dispatcher.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Common.Helpers
{
    public static class RestartHelper
    {
		
		private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Restart(RestartReason reason, string startPath = null)
        {
            switch (reason)
            {
                case RestartReason.MULTI_LOGINS:
                case RestartReason.LOGOUT:
                case RestartReason.INACTIVITY:
                case RestartReason.LANGUAGE_CHANGE:
                    logger.Info("Restarting app: " + reason);
                    InternalRestart();
                    break;
                // startPath is the download URI here, not a local path.
                case RestartReason.UPGRADE:
                    RestartUpgradedVersion(startPath);
                    break;
            }
        }

		public static void Shutdown(ShutdownReason reason)
		{
			logger.Info("Shutting down: " + reason);
			ShutdownApplication();
		}

        /// <summary>
        /// Task.Yield lets Restart return to its caller before the download is set up. Failures are
        /// logged rather than thrown.
        /// </summary>
        private static async void RestartUpgradedVersion(string startPath)
        {
            await Task.Yield();

            string upgradePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp/example.exe");

            using (var client = new WebClient())
            {
                // The handler starts the downloaded file only after a completed, uncancelled
                // download.
                client.DownloadFileCompleted += new AsyncCompletedEventHandler((s,e) =>
                {
                    // A failed or cancelled download leaves no new executable to start.
                    if (e.Error != null || e.Cancelled)
                        logger.Error("Upgrade download failed: " + e.Error);
                    else
                        StartProcess(upgradePath);
                });

                try
                {
                    // startPath must be an absolute URI. A null or malformed value makes the Uri
                    // constructor throw, and that exception is logged.
                    client.DownloadFileAsync(new Uri(startPath), upgradePath);
                }
                catch (Exception e)
                {
                    logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Runs from the download-completed handler. If Process.Start throws through
        /// Dispatcher.Invoke, the shutdown is skipped and the error is logged.
        /// </summary>
        private static void StartProcess(string path)
        {
            logger.Info("Upgrading to new version: " + path);
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Process.Start(path);
                }));
                ShutdownApplication();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void InternalRestart()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The first command-line argument is the running executable's path, so the new
                // instance is started before this one exits.
                Process.Start(Environment.GetCommandLineArgs()[0]);
            }));
            ShutdownApplication();
        }

        private static void ShutdownApplication()
        {
            // The Process object is captured before the dispatcher call so the lambda can kill it
            // right after Application.Shutdown, ending the process immediately.
            Process currentProc = Process.GetCurrentProcess();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.Shutdown();
                currentProc.Kill();
            }));

        }
    }
}
