using System;
using System.Threading;
using System.Windows.Forms;
using Zenrelia.Debug;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Form form = new Form();
            form.Text = "PtBugTracker example";
            PtBugTracker.Init(form, "errors.log");
            form.Shown += delegate { new Thread(Report).Start(); };
            Application.Run(form);
        }

        // The tracker holds one pending report at a time, so each call waits for the worker.
        private static void Report()
        {
            PtBugTracker.AddErrorMessage(7, "Example.Report", "A numbered report");
            Thread.Sleep(500);
            PtBugTracker.AddErrorMessage("A plain report");
            Thread.Sleep(500);
            try
            {
                throw new InvalidOperationException("A caught exception");
            }
            catch (Exception ex)
            {
                PtBugTracker.AddException(ex);
            }
            Thread.Sleep(500);
            // Nothing catches this one: the tracker reports it and ends the program with code 0.
            throw new ApplicationException("An exception that nothing catches");
        }
    }
}
