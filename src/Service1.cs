/*
 * Runs the forwarder as a Windows service. OnStart starts a worker thread that runs GoGo and then
 * waits on a reset event. OnStop sets that event so the worker calls FullStop, and waits up to 30
 * seconds for the worker to finish.
 */
using System.ServiceProcess;
using System.Threading;

namespace GraphiteForwarder
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();
        }

        protected Thread m_oThread;
        protected ManualResetEvent m_oManualResetEvent;

        protected void ServiceMain()
        {
            bool bHalt = false;

            // Set before GoGo so that errors during loading already go to the event log.
            MainCode.m_bRunningAsService = true;

            MainCode.GoGo();

            do
            { 
                // With an infinite timeout, WaitOne returns only when OnStop sets the event.
                bHalt = m_oManualResetEvent.WaitOne(Timeout.Infinite, true);
            } while (!bHalt);

            MainCode.FullStop();
        }

        protected override void OnStart(string[] args)
        {
            ThreadStart oServiceMainDelegate = new ThreadStart(ServiceMain);

            m_oManualResetEvent = new System.Threading.ManualResetEvent(false);

            m_oThread = new Thread(oServiceMainDelegate);

            m_oThread.Start();

            base.OnStart(args);
        }

        protected override void OnStop()
        {
            m_oManualResetEvent.Set();

            // OnStop returns after 30 seconds even if FullStop has not finished.
            m_oThread.Join(30000);

            base.OnStop();
        }
    }
}
