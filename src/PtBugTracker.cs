/*
 * Routes error reports from anywhere in the process to one background writer thread, and ends the
 * process on an unhandled exception. Init must run first: it hooks the AppDomain
 * unhandled-exception event, creates the shared auto-reset event and starts the worker. Until
 * then, and after Abort, every reporting method returns without doing anything. Each report stores
 * its fields in the worker and then signals the event, which wakes the worker to format and write
 * the pending report.
 */
using System;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Threading;

namespace Zenrelia.Debug
{
    [SecurityPermissionAttribute(SecurityAction.Demand, ControlAppDomain = true)]
    public static class PtBugTracker
    {
        /// <summary>
        /// Gates every public entry point. It is set last in Init, so reports are accepted only
        /// once the event and the worker exist.
        /// </summary>
        private static bool _initialized = false;

        public static void Init(Form form, string errorFilename)
        {
            _form = form;
            AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;
            ThreadSyncer = new AutoResetEvent(false);
            _bgThread = new PtBugTrackerBGThread(errorFilename, ThreadPriority.BelowNormal);
            _bgThread.start();
            _initialized = true;
        }


        public static void Abort()
        {
            if (!_initialized)
                return;

            // Cleared first, so that later calls return doing nothing instead of calling Set on
            // the closed event.
            _initialized = false;
            if (_bgThread != null)
            {
                _bgThread.Abort();
            }
            ThreadSyncer.Close();
        }

        /// <summary>
        /// Logs the exception as error number 0 and waits two seconds so the worker can write it.
        /// It then stops the worker, waits again, closes the form and exits with code 0. Failures
        /// during shutdown are swallowed so that Environment.Exit is still reached.
        /// </summary>
        private static void currentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!_initialized)
                return;

            Exception ex = (Exception)e.ExceptionObject;
            lock (_locker)
            {
                AddErrorMessage(0, "Unhandled Exception", ex.Message);
            }
            try
            {
                Thread.Sleep(2000);
                Abort();
                Thread.Sleep(2000);
                if (_form != null)
                {
                    _form.Close();
                }
            }
            catch (Exception)
            {
            }
            
            try
            {
                Environment.Exit(0);
            }
            catch (Exception)
            {
               
            }

        }

        /// <summary>
        /// Shared with the worker thread, which waits on it. Being auto-reset, each WaitOne
        /// consumes one signal, so several Set calls made before the worker wakes count as one.
        /// </summary>
        public static EventWaitHandle ThreadSyncer;
        private static PtBugTrackerBGThread _bgThread;
        private static Form _form;

        // our object for synchron protection
        private static object _locker = new object();

        public static void AddErrorMessage(int errorNumber, string errorLocation, string errorMessage)
        {
            if (!_initialized)
                return;

            lock (_locker)
            {
                _bgThread.AddErrorMessage(errorNumber, errorLocation, errorMessage);
                ThreadSyncer.Set();
            }
        }

        /// <summary>
        /// Unlike the numbered overload, this one takes no lock here, so its Set call can interleave
        /// with other writers.
        /// </summary>
        public static void AddErrorMessage(string errorMessage)
        {
            if (!_initialized)
                return;

            _bgThread.AddErrorMessage(errorMessage);
            ThreadSyncer.Set();
        }

        public static void AddException(Exception ex)
        {
            if (!_initialized)
                return;

            _bgThread.AddErrorMessage(ex.Message, ex.StackTrace, ex.Source);
            ThreadSyncer.Set();
            
        }
    }
}
