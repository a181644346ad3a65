/*
 * Holds a single pending error report and a dedicated background thread that writes it out. The
 * three AddErrorMessage overloads each overwrite every field of that report under the lock, so a
 * newer report replaces one not yet written. Run blocks on PtBugTracker.ThreadSyncer, then formats
 * the pending report, prints it to the console, appends it to the error file and clears the
 * fields. The thread is marked as background, so it does not keep the process alive.
 */
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System;

namespace Zenrelia.Debug
{
    public class PtBugTrackerBGThread
    {
        Thread worker;

        /// <summary>
        /// -1 means no number. Run prints the number line only for values of 0 or greater.
        /// </summary>
        private int _currentErrorNumber;
        private string _currentErrorMessage = "";
        private string _currentLocation = "";
        private string _errorFileName = "";
        private string _currentStackTrace = "";
        private string _currentSource = "";

        // Guards the fields above, so that a report added while Run writes the last one is not reset.
        private object _locker = new object();

        /// <summary>
        /// Only builds the thread. start must be called before any report is written, and
        /// PtBugTracker.ThreadSyncer must already exist because Run waits on it.
        /// </summary>
        public PtBugTrackerBGThread(string errorFileName, ThreadPriority priority)
        {
            _errorFileName = errorFileName;
            worker = new Thread(Run);
            worker.Name = "PtBugTrackerBGThread";
            worker.Priority = priority;
            worker.IsBackground = true;
        }

        public void start()
        {
            worker.Start();
        }

        public void AddErrorMessage(int errorNumber, string errorLocation, string errorMessage)
        {
            lock (_locker)
            {
                _currentErrorNumber = errorNumber;
                _currentErrorMessage = errorMessage;
                _currentLocation = errorLocation;
                _currentStackTrace = "";
                _currentSource = "";
            }
        }

        public void AddErrorMessage(string errorMessage)
        {
            lock (_locker)
            {
                _currentErrorNumber = -1;
                _currentErrorMessage = errorMessage;
                _currentLocation = "";
                _currentStackTrace = "";
                _currentSource = "";
            }
        }

        public void AddErrorMessage(string errorMessage, string stackTrace, string source)
        {
            lock (_locker)
            {
                _currentErrorNumber = -1;
                _currentErrorMessage = errorMessage;
                // A null stack trace or source becomes empty, so the Length checks in Run don't
                // throw and that line is simply left out.
                _currentStackTrace = stackTrace ?? "";
                _currentSource = source ?? "";
                _currentLocation = "";
            }
        }


        private void Run()
        {
            try
            {
                while (true)
                {
                    // Wakes once per signal. The lock then keeps the add methods from changing
                    // fields in the middle of formatting.
                    PtBugTracker.ThreadSyncer.WaitOne();

                    lock (_locker)
                    {
                        StringBuilder sb = new StringBuilder();
                        if (_currentErrorNumber > -1)
                        {
                            // Padded to four digits, so 7 prints as #0007 while 12345 prints as
                            // #12345.
                            sb.AppendLine("[ERROR NUMBER] #" + _currentErrorNumber.ToString("0000"));
                        }
                        sb.AppendLine("[TIME]         " + System.DateTime.Now.ToLongDateString() + ", " + System.DateTime.Now.ToLongTimeString());
                        if (_currentLocation.Length > 0)
                        {
                            sb.AppendLine("[LOCATION]     " + _currentLocation);
                        }
                        if (_currentSource.Length > 0)
                        {
                            sb.AppendLine("[SOURCE]     " + _currentSource);
                        }
                        if (_currentErrorMessage.Length > 0)
                        {
                            sb.AppendLine("[MESSAGE]      " + _currentErrorMessage);
                        }
                        if (_currentStackTrace.Length > 0) {
                            sb.AppendLine("[TRACE]      " + _currentStackTrace);
                        }
                        sb.AppendLine();
                        sb.AppendLine("------------------------------------------------------");
                        sb.AppendLine();

                        Console.WriteLine(sb.ToString());

                        // A failed write, such as to a missing directory, is ignored. The report
                        // has still gone to the console.
                        try
                        {
                            File.AppendAllText(_errorFileName, sb.ToString());
                        }
                        catch
                        {
                        }

                        // Cleared after writing, so a further signal with no new report writes a
                        // block containing only the time line and the separator.
                        _currentErrorNumber = -1;
                        _currentErrorMessage = "";
                        _currentLocation = "";
                        _currentStackTrace = "";
                        _currentSource = "";
                    }
                }

            }
            catch
            {
            }
        }

        public void Abort()
        {
            worker.Abort();
        }
        
    }
}
