/*
 * Tests a program that reads performance counters named in an XML config and sends each value to
 * Graphite as a plaintext line over TCP. A loopback TcpListener stands in for Graphite, and a
 * temporary config file points the program at it. The program is driven two ways: in-process
 * through MainCode and Service1, with console output captured in a StringWriter, or as
 * GraphiteForwarder.exe launched under mono with its standard output read back. Each test checks
 * the lines that reach the listener and the messages the program writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GraphiteForwarder.Tests
{
    // MainCode keeps static state: all tests stay in this one class, which xunit runs one test at a time.
    public class GraphiteForwarderTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, so the real port is read back through Port once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly StringWriter m_oOutput = new StringWriter();

        public GraphiteForwarderTests()
        {
            m_oListener.Start();
            // MainCode writes to the console, so redirecting it here lets tests search everything
            // MainCode prints during the test.
            Console.SetOut(m_oOutput);
            MainCode.m_bDebug = true;
            MainCode.m_bRunningAsService = false;
        }

        /// <summary>
        /// xunit makes a new instance for each test and calls Dispose after it, so each test gets
        /// its own listener and output.
        /// </summary>
        public void Dispose()
        {
            MainCode.FullStop();
            m_oListener.Stop();
        }

        private int Port
        {
            get { return ((IPEndPoint)m_oListener.LocalEndpoint).Port; }
        }

        private string WriteConfig(string sGraphite, string sCategories)
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllText(sFile, "<Config>" + sGraphite + sCategories + "</Config>");
            // Setting m_sConfigFile makes in-process GoGo calls read this file; the returned path
            // is what the exe tests pass after -c.
            MainCode.m_sConfigFile = sFile;
            return sFile;
        }

        private string WriteConfig(string sCategories)
        {
            // The alias testhost and the listener port are what AssertLine and Accept rely on.
            return WriteConfig("<Host alias=\"testhost\"/><Graphite host=\"127.0.0.1\" port=\"" + Port + "\"/>", sCategories);
        }

        /// <summary>
        /// An interval of 1 keeps the wait for the first line well inside the 10 second limit in
        /// Accept.
        /// </summary>
        private const string CPU = "<Categories interval=\"1\"><Category name=\"Processor\" alias=\"cpu\"><Counter name=\"% Processor Time\" alias=\"busy\"/></Category></Categories>";

        private static StreamReader Accept(TcpListener oListener)
        {
            Task<TcpClient> oAccept = oListener.AcceptTcpClientAsync();
            Assert.True(oAccept.Wait(10000), "Nothing connected to Graphite.");
            TcpClient oClient = oAccept.Result;
            // With this timeout a silent connection makes ReadLine throw after 10 seconds instead
            // of hanging the test.
            oClient.ReceiveTimeout = 10000;
            return new StreamReader(oClient.GetStream());
        }

        private static void AssertLine(string sLine)
        {
            // Expects host, category and counter aliases joined by dots, then a value that may use
            // exponent form, then an integer, then a trailing space, e.g. "testhost.cpu.busy
            // 3.2E-05 42 ".
            Assert.Matches(new Regex(@"^testhost\.cpu\.busy -?[0-9.E+-]+ -?\d+ $"), sLine);
        }

        private static Process RunExe(string sArgs)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("mono", "GraphiteForwarder.exe " + sArgs);
            oInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardOutput = true;
            return Process.Start(oInfo);
        }

        [Fact]
        public void ForegroundForwardsCountersAndReportsBadOnes()
        {
            string sFile = WriteConfig("<Categories interval=\"1\"><Category name=\"NoSuchCategory\"><Counter name=\"x\"/></Category>"
                + "<Category name=\"Processor\" alias=\"cpu\"><Counter/><Counter name=\"% Processor Time\" alias=\"busy\"/></Category></Categories>");
            // The config holds one missing category and one Counter without a name, so output
            // should report both and still forward the valid counter.
            Process oProcess = RunExe("-f -d -c " + sFile);
            try
            {
                using (StreamReader oReader = Accept(m_oListener))
                {
                    AssertLine(oReader.ReadLine());
                }
            }
            finally
            {
                // Kill ends the process and closes its output pipe, which lets ReadToEnd below
                // return.
                oProcess.Kill();
            }
            string sOutput = oProcess.StandardOutput.ReadToEnd();
            Assert.Contains("Enter main code", sOutput);
            Assert.Contains("Counter name: % Processor Time", sOutput);
            Assert.Contains("Category doesn't exist. (<Category name=\"NoSuchCategory\">", sOutput);
            Assert.Contains("Counter requires name attribute. (<Counter />)", sOutput);
        }

        [Fact]
        public void CommandLineErrorsExitWithTheirCodes()
        {
            foreach (var oCase in new[] { Tuple.Create("-c /no/such/file", 1), Tuple.Create("-c", 4), Tuple.Create("-x", 5) })
            {
                Process oProcess = RunExe(oCase.Item1);
                // ReadToEnd comes before WaitForExit so a full output pipe cannot block the child
                // while the test waits for it to exit.
                string sOutput = oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
                Assert.Equal(oCase.Item2, oProcess.ExitCode);
                // The usage text is expected for the argument errors (codes 4 and 5) but not for a
                // missing config file (code 1).
                Assert.Equal(oCase.Item2 != 1, sOutput.Contains("-c|C <file> Load specified config file"));
            }
        }

        [Fact]
        public void IntervalUnderOneSecondIsReplacedByThirty()
        {
            // With no Host node in this config, the check on the host alias line matches the text
            // exactly as MainCode prints it.
            WriteConfig("<Graphite host=\"127.0.0.1\" port=\"" + Port + "\"/>", "<Categories interval=\"0.5\"/>");
            Assert.True(MainCode.GoGo());
            Assert.Contains("Host alias: {0}", m_oOutput.ToString());
            Assert.Contains("Interval set to 30 seconds.", m_oOutput.ToString());
            Assert.Contains("Default interval: 30", m_oOutput.ToString());
        }

        [Fact]
        public void ConfigErrorsMakeGoGoFail()
        {
            TcpListener oClosed = new TcpListener(IPAddress.Loopback, 0);
            oClosed.Start();
            int iClosedPort = ((IPEndPoint)oClosed.LocalEndpoint).Port;
            // Stopping the listener leaves a port with nothing listening, so the connect attempt
            // in the last case is refused.
            oClosed.Stop();

            string[][] oCases = new[] {
                new[] { "", CPU, "Missing Graphite node." },
                new[] { "<Graphite host=\"\"/>", CPU, "Graphite host not specifie." },
                new[] { "<Graphite host=\"127.0.0.1\" port=\"" + Port + "\"/>", "", "Missing Categories node." },
                new[] { "<Graphite host=\"127.0.0.1\" port=\"" + iClosedPort + "\"/>", CPU, "Can not connect to graphite." },
            };
            foreach (string[] oCase in oCases)
            {
                WriteConfig(oCase[0], oCase[1]);
                Assert.False(MainCode.GoGo());
                // Output builds up across cases, so this only checks that each case's message has
                // appeared somewhere so far.
                Assert.Contains(oCase[2], m_oOutput.ToString());
            }
        }

        [Fact]
        public void NetworkSendReconnectsWhenGraphiteDropsTheConnection()
        {
            WriteConfig(CPU);
            Assert.True(MainCode.GoGo());
            using (StreamReader oReader = Accept(m_oListener))
            {
                AssertLine(oReader.ReadLine());
            }
            // The port is saved before Stop so the replacement listener can bind the same address
            // the forwarder was told to use.
            int iPort = Port;
            using (StreamReader oReader = Accept(m_oListener))
            {
                AssertLine(oReader.ReadLine());
                // Stopping the listener, then closing the reader when the using block ends, leaves
                // the forwarder with a dropped connection and nothing to reconnect to.
                m_oListener.Stop();
            }
            // Polls for up to 10 seconds (100 tries of 100 ms) for the failed reconnect message.
            for (int i = 0; i < 100 && !m_oOutput.ToString().Contains("Can't connect to Graphite"); i++) { Thread.Sleep(100); }
            Assert.Contains("Can't connect to Graphite", m_oOutput.ToString());
            TcpListener oBack = new TcpListener(IPAddress.Loopback, iPort);
            oBack.Start();
            try
            {
                using (StreamReader oReader = Accept(oBack))
                {
                    AssertLine(oReader.ReadLine());
                }
            }
            finally
            {
                oBack.Stop();
            }
            Assert.Contains("Can't send (testhost.cpu.busy", m_oOutput.ToString());
        }

        private class HostedService : Service1
        {
            /// <summary>
            /// These wrappers let the test call Service1's protected start and stop members
            /// directly, without a service host.
            /// </summary>
            public void StartService() { OnStart(new string[0]); }
            public void StopService() { OnStop(); }
        }

        [Fact]
        public void ServiceForwardsUntilStopped()
        {
            WriteConfig(CPU);
            HostedService oService = new HostedService();
            oService.StartService();
            using (StreamReader oReader = Accept(m_oListener))
            {
                AssertLine(oReader.ReadLine());
                oService.StopService();
                // Draining to end of stream checks that stopping the service closes its
                // connection; if it stays open, the 10 second receive timeout makes ReadLine throw
                // and the test fails.
                while (oReader.ReadLine() != null) { }
            }
        }
    }
}
