/*
 * Windows service wrapper around one ListenerServer built in the constructor. The start and stop
 * callbacks each hand the server to a new thread, so the service control manager gets its answer
 * without waiting. Failures launching those threads go to the event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace WelmeTec
{
    public class NV4VService : ServiceBase
    {
        private ListenerServer server;
        private IContainer components;
        private EventLog eventLog1;

        public NV4VService()
        {
            InitializeComponent();
            server = new ListenerServer();

        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var startThread = new Thread(server.Start);
                startThread.Start();
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message);
            }
        }

        protected override void OnStop()
        {
            try
            {
                var stopThread = new Thread(server.Stop);
                // OnStop returns once the thread starts, before server.Stop completes.
                stopThread.Start();
            }
            catch (Exception ex)
            {
                WriteToLog(ex.Message);
            }
        }

        protected void WriteToLog(string msg)
        {
            try
            {
                // Creates the source, in a log of the same name, on first use; any failure,
                // including lacking rights, is dropped.
                if (!EventLog.SourceExists("ncService"))
                {
                    EventLog.CreateEventSource("ncService", "ncService");
                }
                eventLog1.Source = "ncService";
                eventLog1.WriteEntry(msg);
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here must match ProjectInstaller and Program.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog1 = new EventLog();
            eventLog1.BeginInit();
            ServiceName = "BranoZo";
            eventLog1.EndInit();
        }
    }
}
