using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The printer stand-in takes raw jobs on the one port 9100, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CX1200FWUpdater.Tests
{
    /// <summary>
    /// The printer stand-in, run as stubs/start runs it, as a process of its own, on the queue
    /// "Color Label Press" of the spooler stand-in, which reads its queues from the file that
    /// WINSPOOL_QUEUES names.
    /// </summary>
    sealed class RunningPrinter : IDisposable
    {
        public static readonly string sDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string sQueues = Path.GetTempFileName();
        /// <summary>
        /// The printer's host, as Form1 takes it from the queue's port.
        /// </summary>
        public readonly string hostName;
        readonly Process printer;

        static RunningPrinter()
        {
            Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", sQueues);
        }

        public static void SetQueue(string sPort)
        {
            File.WriteAllText(sQueues, "Other Queue=LPT1:\n" + Properties.Settings.Default.DefaultPrinter + "=" + sPort + "\n");
        }

        public RunningPrinter(string ripFW, string engineFW)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "PrinterStandIn.exe 0 " + ripFW + " \"" + engineFW + "\"");
            start.WorkingDirectory = sDir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            printer = Process.Start(start);
            hostName = "127.0.0.1:" + printer.StandardOutput.ReadLine().Substring("web port ".Length);
            SetQueue("IP_" + hostName);
        }

        public void Dispose()
        {
            // The next printer needs port 9100 free
            printer.Kill();
            printer.WaitForExit();
        }
    }

    /// <summary>
    /// Runs Form1 as Program does, with Application.Run. Mono hands a BackgroundWorker's events to
    /// the thread that made the first form, so every form runs in turn on that one thread.
    /// </summary>
    sealed class RunningForm : IDisposable
    {
        static readonly BlockingCollection<RunningForm> waiting = new BlockingCollection<RunningForm>();
        public Form1 form;
        readonly ManualResetEvent created = new ManualResetEvent(false);
        readonly ManualResetEvent exited = new ManualResetEvent(false);

        static RunningForm()
        {
            Thread thread = new Thread(() =>
            {
                foreach (RunningForm running in waiting.GetConsumingEnumerable())
                {
                    running.form = new Form1();
                    running.created.Set();
                    Application.Run(running.form);
                    running.exited.Set();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public RunningForm()
        {
            waiting.Add(this);
            created.WaitOne();
        }

        public Control this[string sName]
        {
            get { return form.Controls[sName]; }
        }

        /// <summary>
        /// Asks the form's own thread, every tenth of a second, until the answer is true or the
        /// time is up.
        /// </summary>
        public bool WaitFor(Func<bool> fDone, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (form.IsHandleCreated && (bool)form.Invoke(fDone))
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// True when the program has left Application.Run within the time given.
        /// </summary>
        public bool Exited(int seconds)
        {
            return exited.WaitOne(seconds * 1000);
        }

        public void Dispose()
        {
            if (!exited.WaitOne(0))
                form.Invoke(new Action(form.Close));
            exited.WaitOne();
        }
    }
}
