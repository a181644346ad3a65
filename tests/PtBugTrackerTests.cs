/*
 * Tests PtBugTracker, a static reporter that hands each report to a worker thread, which writes it
 * to the console and to a log file, ending each report with a dashed separator line. A test calls
 * Init with a log in a new temporary folder, adds reports, polls the file until the expected text
 * shows, then checks which fields the last report holds. Some tests swap Console.Out to watch or
 * hold the worker's console writes, and one test runs the example program as its own process.
 * Dispose stops the worker between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Zenrelia.Debug.Tests
{
    // PtBugTracker is static, so its tests stay in this one class and run one after another. Each
    // ends with Abort, in Dispose, and waits for the worker to end, so that a failed test does not
    // leave its worker running to take the next test's reports.
    public class PtBugTrackerTests : IDisposable
    {
        /// <summary>
        /// Reports are split on this line; each report is expected to be followed by one, so the
        /// piece after the last separator is not a report.
        /// </summary>
        private const string Separator = "------------------------------------------------------";

        /// <summary>
        /// Join is capped at five seconds so a worker that never ends cannot hang the run; Worker
        /// returns null when Init never ran in this domain.
        /// </summary>
        public void Dispose()
        {
            Thread worker = Worker();
            PtBugTracker.Abort();
            worker?.Join(5000);
        }

        // The worker thread of the last Init, read by reflection: no public member shows it.
        private static Thread Worker()
        {
            // The static field holds an object whose instance field named worker is the thread;
            // with no Init yet the static field is null and so is the result.
            object bgThread = typeof(PtBugTracker).GetField("_bgThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return bgThread == null ? null : (Thread)bgThread.GetType().GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bgThread);
        }

        /// <summary>
        /// A folder with a random name gives each test its own empty log, so text from an earlier
        /// test can never satisfy WaitFor.
        /// </summary>
        private static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string InitWithNewFile()
        {
            string file = Path.Combine(NewTempFolder(), "errors.log");
            PtBugTracker.Init(null, file);
            return file;
        }

        // Polls for at most ten seconds; a read that meets the worker's write is tried again.
        private static string WaitFor(Func<string> read, string expected)
        {
            // With a 50 ms sleep between tries and a ten second limit, about 200 reads are made
            // before the timeout.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                try
                {
                    string text = read();
                    if (text.Contains(expected))
                        return text;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("never got: " + expected);
        }

        // Waits until the file holds the expected text, then returns the last report in it.
        private static string WaitForReport(string file, string expected)
        {
            // The worked case in the last test holds here too: four reports give five pieces, and
            // Length - 2 picks the fourth, the one the final separator closes.
            string[] reports = WaitFor(() => File.ReadAllText(file), expected).Split(new[] { Separator }, StringSplitOptions.None);
            return reports[reports.Length - 2];
        }

        /// <summary>
        /// Throwing and catching gives the exception a stack trace and a Source, which an exception
        /// that is only constructed lacks.
        /// </summary>
        private static Exception Thrown(string message)
        {
            try
            {
                throw new InvalidOperationException(message);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// The number 7 is written with four digits, as #0007.
        /// </summary>
        [Fact]
        public void NumberedReportHasPaddedNumberLocationAndMessage()
        {
            string file = InitWithNewFile();
            PtBugTracker.AddErrorMessage(7, "Parser.Read", "bad header");
            string report = WaitForReport(file, "[MESSAGE]      bad header");

            Assert.Contains("[ERROR NUMBER] #0007", report);
            Assert.Contains("[LOCATION]     Parser.Read", report);
        }

        /// <summary>
        /// An exception report comes first and a numbered one second, so a report that carried over
        /// fields from the one before would show SOURCE, TRACE, ERROR NUMBER or LOCATION where it
        /// should not. Each add waits for the previous report to reach the file.
        /// </summary>
        [Fact]
        public void PlainReportHasNoNumberOrLocationAndEachReportOnlyItsOwnFields()
        {
            string file = InitWithNewFile();
            PtBugTracker.AddException(Thrown("exception first"));
            WaitForReport(file, "[TRACE]");
            PtBugTracker.AddErrorMessage(3, "Loader", "numbered second");
            string numbered = WaitForReport(file, "[MESSAGE]      numbered second");
            PtBugTracker.AddErrorMessage("plain third");
            string plain = WaitForReport(file, "[MESSAGE]      plain third");

            Assert.DoesNotContain("[SOURCE]", numbered);
            Assert.DoesNotContain("[TRACE]", numbered);
            Assert.DoesNotContain("[ERROR NUMBER]", plain);
            Assert.DoesNotContain("[LOCATION]", plain);
        }

        // Holds the worker inside its console write until the test lets it go on.
        private class HeldWriter : StringWriter
        {
            public readonly ManualResetEvent Entered = new ManualResetEvent(false);
            public readonly ManualResetEvent Released = new ManualResetEvent(false);

            /// <summary>
            /// Released is a manual reset event, so once it is set every later write, held or not,
            /// goes straight through.
            /// </summary>
            public override void WriteLine(string value)
            {
                Entered.Set();
                Released.WaitOne();
                base.WriteLine(value);
            }
        }

        [Fact]
        public void ReportAddedWhileTheWorkerWritesTheLastOneIsNotLost()
        {
            // The real console writer is kept so the finally block can put it back for the other
            // tests.
            TextWriter console = Console.Out;
            HeldWriter output = new HeldWriter();
            Console.SetOut(output);
            string file = InitWithNewFile();
            try
            {
                PtBugTracker.AddErrorMessage("first report");
                Assert.True(output.Entered.WaitOne(10000), "the worker never wrote");
                // The second add runs on its own thread and gets up to 500 ms, so the test goes on
                // whether that call returns at once or waits on the held worker.
                Thread other = new Thread(() => PtBugTracker.AddErrorMessage("second report"));
                other.Start();
                other.Join(500);
                output.Released.Set();
                WaitForReport(file, "[MESSAGE]      second report");
            }
            finally
            {
                output.Released.Set();
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ExceptionReportHasSourceAndTraceOnlyWhenThrown()
        {
            string file = InitWithNewFile();
            PtBugTracker.AddException(Thrown("thrown one"));
            string thrown = WaitForReport(file, "[MESSAGE]      thrown one");
            Assert.Contains("[SOURCE]     Zenrelia.Debug.Tests", thrown);
            Assert.Contains("[TRACE]        at ", thrown);

            PtBugTracker.AddException(new InvalidOperationException("never thrown"));
            string unthrown = WaitForReport(file, "[MESSAGE]      never thrown");
            Assert.DoesNotContain("[SOURCE]", unthrown);
            Assert.DoesNotContain("[TRACE]", unthrown);
        }

        [Fact]
        public void CallsBeforeInitDoNothing()
        {
            // A new AppDomain has its own static fields, so there PtBugTracker has never had Init;
            // the test passes if none of the calls throws.
            AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                fresh.DoCallBack(CallEverythingButInit);
            }
            finally
            {
                AppDomain.Unload(fresh);
            }
        }

        private static void CallEverythingButInit()
        {
            PtBugTracker.AddErrorMessage(1, "location", "message");
            PtBugTracker.AddErrorMessage("message");
            PtBugTracker.AddException(new Exception("message"));
            PtBugTracker.Abort();
        }

        [Fact]
        public void FailedWriteStillReachesConsoleAndWorkerGoesOn()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The missing subfolder is never created, so each file write fails; the test checks
            // that both reports still reach the console.
            PtBugTracker.Init(null, Path.Combine(NewTempFolder(), "missing", "errors.log"));
            try
            {
                PtBugTracker.AddErrorMessage("first report");
                WaitFor(output.ToString, "[MESSAGE]      first report");
                PtBugTracker.AddErrorMessage("second report");
                WaitFor(output.ToString, "[MESSAGE]      second report");
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void AbortStopsTheWorkerAndClosesTheSyncer()
        {
            string file = InitWithNewFile();
            PtBugTracker.AddErrorMessage("before abort");
            WaitForReport(file, "before abort");
            // The thread is read before Abort so the test can join the very worker that Abort
            // should end.
            Thread worker = Worker();

            PtBugTracker.Abort();

            Assert.True(worker.Join(5000), "the worker still runs");
            Assert.True(PtBugTracker.ThreadSyncer.SafeWaitHandle.IsClosed, "the syncer is still open");
            // After Abort the add must not reach the file.
            PtBugTracker.AddErrorMessage("after abort");
            Assert.DoesNotContain("after abort", File.ReadAllText(file));
        }

        [Fact]
        public void UnhandledExceptionIsReportedAndEndsTheProgramWithCodeZero()
        {
            string folder = NewTempFolder();
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
            // The example writes errors.log by a relative path, so setting the working directory
            // to a new folder puts its log there.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + example + "\"");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "the example did not end");
                Assert.Equal(0, process.ExitCode);
            }

            string[] reports = File.ReadAllText(Path.Combine(folder, "errors.log")).Split(new[] { Separator }, StringSplitOptions.None);
            // The example makes four reports, numbered, plain, caught and unhandled, which split
            // into five pieces.
            Assert.Equal(5, reports.Length);
            // The unhandled exception is reported as number 0, padded to #0000, under the location
            // Unhandled Exception.
            Assert.Contains("[ERROR NUMBER] #0000", reports[3]);
            Assert.Contains("[LOCATION]     Unhandled Exception", reports[3]);
        }
    }
}
