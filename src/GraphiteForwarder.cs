/*
 * Reads an XML configuration of Windows performance counters, keeps one TCP connection to a
 * Graphite host, and sends each counter's computed value as a plaintext line on that counter's own
 * timer. GoGo reads the Config, Graphite and Categories nodes and connects. It then walks the
 * Category, Instance and Counter elements through LoadInstance, LoadCounters and LoadCounter,
 * which build a dotted key, take a first sample and register a started timer in m_oData. Each tick
 * goes through oTimer_Elapsed to SendToGraphite and then NetworkSend. FullStop tears everything
 * down. m_oData, the connection fields and the lock on m_sHostName are shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Xml;

namespace GraphiteForwarder
{
    /// <summary>
    /// Holds everything one timer needs: the names read from the configuration, the key being
    /// built, the counter itself and the last sample taken from it. CloneCounterData copies a
    /// template of this at the category and instance levels before the counter fields are filled
    /// in.
    /// </summary>
    class CounterData
    {
        public String CategoryName;
        public String CategoryNameAlias;
        /// <summary>
        /// Stays empty for counters of single-instance categories, so the PerformanceCounter is
        /// opened with an empty instance name.
        /// </summary>
        public String InstanceName = "";
        public String InstanceNameAlias;
        public String CounterName;
        public String CounterNameAlias;
        /// <summary>
        /// Built up one segment at a time: host alias, then category alias, then instance alias
        /// (multi-instance only), then counter alias. For example "HOST" becomes "HOST.Processor",
        /// then "HOST.Processor.0", then "HOST.Processor.0.% Processor Time", and LoadCounter
        /// finally strips the spaces.
        /// </summary>
        public String GraphiteKey;

        /// <summary>
        /// The previous raw sample. CounterSample.Calculate needs it as the baseline for rate and
        /// average counters, so it is replaced after every send.
        /// </summary>
        public CounterSample CounterSample;
        public PerformanceCounter PerformanceCounter;
        public PerformanceCounterCategory PerformanceCounterCategory;
    }

    class MainCode
    {
        /// <summary>
        /// When still null at GoGo, a file named GraphiteForwarder.conf in the executable's
        /// directory is used; Program sets it from the -c argument.
        /// </summary>
        public static string m_sConfigFile = null;
        
        public static bool m_bDebug = false;
        /// <summary>
        /// Set by Service1 before GoGo runs; it routes ReportError to the event log instead of the
        /// console.
        /// </summary>
        public static bool m_bRunningAsService = false;

        /// <summary>
        /// Used both as the default interval and as the replacement for any configured interval
        /// below MINIMUM_INTERVAL. An interval of 0.5 becomes 30, not 1.
        /// </summary>
        const double DEFAULT_INTERVAL = 30.0;   //[s]
        const double MINIMUM_INTERVAL = 1.0;   //[s]

        /// <summary>
        /// Maps each started System.Timers.Timer to its CounterData, so the Elapsed handler can
        /// find its counter from the sender alone. It is null before GoGo and after FullStop, and
        /// the handlers check for that.
        /// </summary>
        private static System.Collections.Hashtable m_oData = null;
        /// <summary>
        /// The Unix epoch in UTC, subtracted from sample timestamps to get the seconds value
        /// Graphite expects.
        /// </summary>
        private static DateTime m_dUnixStartDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Shuts down the connection first, then stops every timer and closes its counter. It holds
        /// the shared lock so no send is in progress while the table is cleared, and finally nulls
        /// m_oData so that later ticks return early.
        /// </summary>
        public static void FullStop()
        {
            NetworkClose();

            if (m_oData != null)
            {
                // The interned machine-name string is the one lock object shared by FullStop,
                // oTimer_Elapsed, SendToGraphite and NetworkClose.
                lock (m_sHostName)
                {
                    foreach (System.Collections.DictionaryEntry oValues in m_oData)
                    {
                        System.Timers.Timer oTimer = (System.Timers.Timer)oValues.Key;
                        CounterData oCounterData = (CounterData)oValues.Value;

                        if (oTimer != null)
                        {
                            oTimer.Stop();
                        }

                        if (oCounterData != null)
                        {
                            if (oCounterData.PerformanceCounter != null)
                            {
                                oCounterData.PerformanceCounter.Close();
                            }
                            oCounterData.PerformanceCounter = null;

                            oCounterData = null;
                        }
                    }

                    m_oData.Clear();
                }
                m_oData = null;
            }
        }


        /// <summary>
        /// Copies only the category, instance and key fields plus the shared
        /// PerformanceCounterCategory. CounterName, its alias, the PerformanceCounter and the
        /// sample are left unset, so every counter loaded from the copy gets its own counter object
        /// and baseline.
        /// </summary>
        private static CounterData CloneCounterData(CounterData oCounterDataOrig)
        {
            CounterData oCounterData = new CounterData();

            oCounterData.CategoryName = oCounterDataOrig.CategoryName;
            oCounterData.CategoryNameAlias = oCounterDataOrig.CategoryNameAlias;
            oCounterData.InstanceName = oCounterDataOrig.InstanceName;
            oCounterData.InstanceNameAlias = oCounterDataOrig.InstanceNameAlias;
            oCounterData.GraphiteKey = oCounterDataOrig.GraphiteKey;
            oCounterData.PerformanceCounterCategory = oCounterDataOrig.PerformanceCounterCategory;

            return oCounterData;
        }


        /// <summary>
        /// Runs on a thread-pool thread for each tick. It finds the counter by using the timer as
        /// the key and sends it while holding the shared lock, so sends from different timers never
        /// overlap on the stream.
        /// </summary>
        private static void oTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CounterData oCounterData = null;
            // After FullStop, a tick that was already queued finds m_oData null and does nothing.
            if (m_oData == null)
            {
                return;
            }

            lock (m_sHostName)
            {
                if (m_oData.ContainsKey(sender))
                {
                    oCounterData = (CounterData)m_oData[sender];
                }
                else
                {
                    return;
                }

                if (oCounterData == null)
                {
                    return;
                }

                SendToGraphite(oCounterData);
            }
        }
 

        /// <summary>
        /// Takes a new sample and computes the value against the stored one, then advances the
        /// baseline. It converts the sample time to Unix seconds and writes one Graphite plaintext
        /// line of the form "key value seconds".
        /// </summary>
        private static void SendToGraphite(CounterData oCounterData)
        {
            CounterSample oCounterSample = oCounterData.PerformanceCounter.NextSample();
            float fValue = CounterSample.Calculate(oCounterData.CounterSample, oCounterSample);
            oCounterData.CounterSample = oCounterSample;

            // DateTime ticks count from year 1. Adding 1600 years moves the origin to 1601, the
            // Windows file-time origin of TimeStamp100nSec, so subtracting the Unix epoch then
            // gives seconds since 1970.
            DateTime oTimestamp = new DateTime(oCounterSample.TimeStamp100nSec, DateTimeKind.Utc);
            oTimestamp = oTimestamp.AddYears(1600);
            TimeSpan oT = oTimestamp - m_dUnixStartDate;
            double dTimestamp = oT.TotalSeconds;
            // Formatting with en-US keeps a dot as the decimal separator whatever the machine
            // culture. For example, 12.5 gives "HOST.Processor.0.%ProcessorTime 12.5 1700000000
            // \n".
            string sMessage = oCounterData.GraphiteKey + " " + fValue.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-US")) + " " + (long)dTimestamp + " \n";

            // The lock is re-entered while oTimer_Elapsed still holds it, which a Monitor allows
            // on the same thread.
            if (m_oData != null)
            {
                lock (m_sHostName)
                {
                    NetworkSend(sMessage);
                }
            }
        }


        /// <summary>
        /// A single connection shared by every counter, opened in NetworkInit and dropped in
        /// NetworkClose.
        /// </summary>
        static System.Net.Sockets.TcpClient m_oTcpClient = null;
        static System.Net.Sockets.NetworkStream m_oNetworkStream = null;
        /// <summary>
        /// Filled in by GoGo from the Graphite element before the first NetworkInit.
        /// </summary>
        static String m_sGraphite_Host = "";
        static int m_iGraphite_Port = 0;

        private static String m_sHostName = System.Environment.MachineName;


        /// <summary>
        /// Closes the stream under the shared lock and the client only if it is still connected,
        /// ignoring any error. Both fields are nulled either way, so the next send reconnects.
        /// </summary>
        private static void NetworkClose()
        {
            if (m_oNetworkStream != null)
            {
                try
                {
                    lock (m_sHostName)
                    {
                        m_oNetworkStream.Close();
                    }  
                }
                catch { }
                m_oNetworkStream = null;
            }

            if (m_oTcpClient != null)
            {
                try
                {
                    if (m_oTcpClient.Connected) { m_oTcpClient.Close(); }
                }
                catch { }
                m_oTcpClient = null;
            }
        }


        /// <summary>
        /// Connects lazily when no stream is open. On an IOException it reports the error and
        /// reconnects, but the message that failed is not sent again. Any other exception, such as
        /// writing after a failed connect has left the stream null, is only reported.
        /// </summary>
        private static void NetworkSend(String sMessage)
        {
            try
            {
                    if (m_oNetworkStream == null) { NetworkInit(); }
                    Byte[] data = System.Text.Encoding.ASCII.GetBytes(sMessage);
                    m_oNetworkStream.Write(data, 0, data.Length);
            }
            catch (System.IO.IOException ex)
            {
                ReportError("Can't send (" + sMessage + ")", ex);
                NetworkClose();
                NetworkInit();
            }
            catch (Exception ex)
            {
                ReportError("Can't send (" + sMessage + ")", ex);
            }
        }


        /// <summary>
        /// Always drops any existing connection before connecting to the configured host and port.
        /// It returns false after reporting any failure, which leaves the stream null.
        /// </summary>
        private static Boolean NetworkInit()
        {
            try
            {
                NetworkClose();

                m_oTcpClient = new System.Net.Sockets.TcpClient();
                m_oTcpClient.Connect(m_sGraphite_Host, m_iGraphite_Port);
                m_oNetworkStream = m_oTcpClient.GetStream();
            }
            catch (Exception ex)
            {
                ReportError("Can't connect to Graphite (Host: " + m_sGraphite_Host + " Port: " + m_iGraphite_Port + ")", ex);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Finds the adapter whose Name (such as the name shown in network settings) equals the
        /// given text, or returns null.
        /// </summary>
        private static System.Net.NetworkInformation.NetworkInterface GetNetworkPhysicalCardFromInterfaceName(String sInterfaceName)
        {
            System.Net.NetworkInformation.NetworkInterface[] oNetworkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (System.Net.NetworkInformation.NetworkInterface oNetworkInterface in oNetworkInterfaces)
            {
                if (oNetworkInterface.Name == sInterfaceName)
                {
                    return oNetworkInterface;
                }
            }

            return null;
        }


        /// <summary>
        /// Finds the adapter whose Description, rewritten by
        /// PhysicalCardNameToPerformanceCounterInstanceName, equals the given counter instance
        /// name, or returns null.
        /// </summary>
        private static System.Net.NetworkInformation.NetworkInterface GetNetworkPhysicalCardFromPerformanceCounterInstanceName(String sInstanceName)
        {
            System.Net.NetworkInformation.NetworkInterface[] oNetworkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            String sInstanceName2;

            foreach (System.Net.NetworkInformation.NetworkInterface oNetworkInterface in oNetworkInterfaces)
            {
                sInstanceName2 = PhysicalCardNameToPerformanceCounterInstanceName(oNetworkInterface.Description);
                if (sInstanceName2 == sInstanceName)
                {
                    return oNetworkInterface;
                }
            }

            return null;
        }


        /// <summary>
        /// Rewrites an adapter description into the form used by network counter instances. For
        /// example, "Adapter (R) #2" becomes "Adapter [R] _2".
        /// </summary>
        private static String PhysicalCardNameToPerformanceCounterInstanceName(String sPhysicalCard)
        {
            sPhysicalCard = sPhysicalCard.Replace("(", "[");
            sPhysicalCard = sPhysicalCard.Replace(")", "]");
            sPhysicalCard = sPhysicalCard.Replace("#", "_");
            sPhysicalCard = sPhysicalCard.Replace("/", "_");
            sPhysicalCard = sPhysicalCard.Replace("\\", "_");

            return sPhysicalCard;
        }


        /// <summary>
        /// Adds the instance segment to the key and then loads the instance's counters. For the
        /// network categories with resolveNetworkInterface="true", the name may be either a counter
        /// instance or an adapter name. The adapter is resolved either way, and the alias can use
        /// {1} for the adapter name next to {0} for the instance.
        /// </summary>
        private static Boolean LoadInstance(System.Collections.Hashtable oData, CounterData oCounterData, XmlNode oInstanceXml, Double dDefaultInterval)
        {

            if (oCounterData.CategoryName == "Network Interface" || oCounterData.CategoryName == "Network Adapter")
            {
                String sResolveNetworkInterface = null;
                System.Net.NetworkInformation.NetworkInterface oNetworkInterface = null;

                GetXmlAttribute(oInstanceXml, "resolveNetworkInterface", out sResolveNetworkInterface, "false");
                // Boolean.Parse throws on anything but true or false. The exception propagates to
                // GoGo, whose catch stops the whole load.
                if (Boolean.Parse(sResolveNetworkInterface))
                {
                    if (oCounterData.PerformanceCounterCategory.InstanceExists(oCounterData.InstanceName))
                    {
                        oNetworkInterface = GetNetworkPhysicalCardFromPerformanceCounterInstanceName(oCounterData.InstanceName);

                        if (oNetworkInterface == null)
                        {
                            ReportError("Can not find Network Interface.( Category: " + oCounterData.CategoryName + " Instance: " + oCounterData.InstanceName + "  ).", null);
                            return false;
                        }
                    }
                    else
                    {
                        // The name is not an existing instance, so it is treated as an adapter
                        // name and translated to that adapter's instance name.
                        oNetworkInterface = GetNetworkPhysicalCardFromInterfaceName(oCounterData.InstanceName);

                        if (oNetworkInterface == null)
                        {
                            ReportError("Can not find Network Interface.( Category: " + oCounterData.CategoryName + " Instance: " + oCounterData.InstanceName + "  ).", null);
                            return false;
                        }
                        oCounterData.InstanceName = PhysicalCardNameToPerformanceCounterInstanceName(oNetworkInterface.Description);
                        // A mismatch here is only reported; loading continues, and LoadCounter
                        // will report each counter that cannot be opened.
                        if (!oCounterData.PerformanceCounterCategory.InstanceExists(oCounterData.InstanceName))
                        {
                            ReportError("Can not find Network Interface.( Category: " + oCounterData.CategoryName + " Instance: " + oCounterData.InstanceName + " Interface name: " + oNetworkInterface.Name + "  ).", null);
                            
                        }
                    }

                    Debug("\t\tNetwork card: " + oNetworkInterface.Name + "(" + oNetworkInterface.Description + ")");
                    oCounterData.GraphiteKey += "." + String.Format(oCounterData.InstanceNameAlias, oCounterData.InstanceName, oNetworkInterface.Name);
                }
                else
                {
                    oCounterData.GraphiteKey += "." + String.Format(oCounterData.InstanceNameAlias, oCounterData.InstanceName);
                }
            }
            else
            {
                oCounterData.GraphiteKey += "." + String.Format(oCounterData.InstanceNameAlias, oCounterData.InstanceName);
            }


            return LoadCounters(oData, oCounterData, oInstanceXml, dDefaultInterval);

        }


        /// <summary>
        /// Loads every Counter child of the given element from its own copy of the template. A
        /// counter that fails is reported and skipped without stopping the others, and no Counter
        /// children means nothing is added.
        /// </summary>
        private static Boolean LoadCounters(System.Collections.Hashtable oData, CounterData oCounterDataTemplate, XmlNode oParentXmlNode, Double dDefaultInterval)
        {
            XmlNodeList oCounterXmls = oParentXmlNode.SelectNodes("./Counter");

            if (oCounterXmls == null)
            {
                return false;
            }

            foreach (XmlNode oCounterXml in oCounterXmls)
            {
                CounterData oCounterData = CloneCounterData(oCounterDataTemplate);
                LoadCounter(oData, oCounterData, oCounterXml, dDefaultInterval);
            }

            return true;

        }


        /// <summary>
        /// Reads the name, interval and alias, opens the counter and takes the baseline sample, and
        /// completes the key. It then starts a timer that fires every interval seconds and
        /// registers it in oData. Any failure is reported, and the counter is not added.
        /// </summary>
        private static Boolean LoadCounter(System.Collections.Hashtable oData, CounterData oCounterData, XmlNode oCounterXml, Double dDefaultInterval)
        {
            Double interval = dDefaultInterval;

            try
            {
                /*
                Name (required)  -  counter name
                Interval (optional)
                Alias (optional) -  name displayed in Graphite
                */

                //Name (required)

                if (!GetXmlAttribute(oCounterXml, "name", out oCounterData.CounterName, null) || oCounterData.CounterName == "")
                {
                    ReportError("Counter requires name attribute. (" + oCounterXml.OuterXml + ")", null);
                    return false;
                }
                Debug("\t\tCounter name: " + oCounterData.CounterName);

                //Interval (optional)
                GetXmlAttribute(oCounterXml, "interval", out interval, dDefaultInterval);

                // A missing or empty attribute yields the inherited interval; only values under
                // one second are replaced.
                if (interval < MINIMUM_INTERVAL)
                {
                    ReportWarning("Interval set to " + DEFAULT_INTERVAL + " seconds. (" + oCounterXml.OuterXml + ")", null);
                    interval = DEFAULT_INTERVAL;
                }

                //Alias (optional)
                GetXmlAttribute(oCounterXml, "alias", out oCounterData.CounterNameAlias, "{0}");

                oCounterData.PerformanceCounter = new PerformanceCounter(oCounterData.CategoryName, oCounterData.CounterName, oCounterData.InstanceName, true);
                // Without this first sample, the first Calculate would have no baseline.
                oCounterData.CounterSample = oCounterData.PerformanceCounter.NextSample();
                oCounterData.GraphiteKey += "." + String.Format(oCounterData.CounterNameAlias, oCounterData.CounterName);
                // Removes spaces from the whole key, including the host, category and instance
                // segments added earlier.
                oCounterData.GraphiteKey = oCounterData.GraphiteKey.Replace(" ", "");

                // Converts seconds to milliseconds, so 30 gives 30000. The timer repeats until
                // FullStop stops it.
                System.Timers.Timer oTimer = new System.Timers.Timer(interval * 1000.0);
                oTimer.Elapsed += new ElapsedEventHandler(oTimer_Elapsed);
                oTimer.Start();

                // Hashtable.Add throws on a duplicate key, but each timer is new, so every counter
                // gets its own entry.
                oData.Add(oTimer, oCounterData);
            }
            catch (Exception ex)
            {
                ReportError("Can not load counter ( Category: " + oCounterData.CategoryName + " Instance: " + oCounterData.InstanceName + " Counter: " + oCounterData.CounterName + "  ).", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes only when debugging was requested with -d.
        /// </summary>
        private static void Debug(String sMessage)
        {
            if (!m_bDebug)
            {
                return;
            }

            Console.WriteLine(sMessage);
        }

        /// <summary>
        /// Writes to the event log under the source name GraphiteForwarder when running as a
        /// service, otherwise to the console. It adds the exception message and stack trace when
        /// one is given.
        /// </summary>
        private static void ReportError(String sMessage, Exception ex)
        {
            if (m_bRunningAsService)
            {
                EventLog.WriteEntry("GraphiteForwarder", sMessage);
                if (ex != null)
                {
                    EventLog.WriteEntry("GraphiteForwarder", "Error message: " + ex.Message);
                    EventLog.WriteEntry("GraphiteForwarder", "Stack trace: " + ex.StackTrace);
                }
            }
            else
            {
                Console.WriteLine(sMessage);
                if(ex != null)
                {
                    Console.WriteLine("Error message: " + ex.Message);
                    Console.WriteLine("Stack trace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Warnings use exactly the same path as errors.
        /// </summary>
        private static void ReportWarning(String sMessage, Exception ex)
        {
            ReportError(sMessage, ex);
        }



        /// <summary>
        /// Returns false only when the attribute is absent and no default exists. Otherwise it
        /// parses the text, or the default converted to text, with Double.Parse in the current
        /// culture; for example, a default of 30.0 becomes "30" and parses back to 30.
        /// </summary>
        static Boolean GetXmlAttribute(XmlNode oNode, String sAttributeName, out Double val, object defaultValue)
        {
            val = 0;
            Object aVal = null;

            Boolean bRt = GetXmlAttribute(oNode, sAttributeName, out aVal, defaultValue);

            if (aVal == null)
            {
                return false;
            }

            val = Double.Parse(aVal + "");

            return bRt;
        }

        static Boolean GetXmlAttribute(XmlNode oNode, String sAttributeName, out int val, object defaultValue)
        {
            val = 0;
            Object aVal = null;

            Boolean bRt = GetXmlAttribute(oNode, sAttributeName, out aVal, defaultValue);

            if (aVal == null)
            {
                return false;
            }

            val = int.Parse(aVal + "");

            return bRt;
        }

        /// <summary>
        /// The default is cast to String, so callers pass only strings or null here.
        /// </summary>
        static Boolean GetXmlAttribute(XmlNode oNode, String sAttributeName, out String val, object defaultValue)
        {
            Object aVal = null;

            Boolean bRt = GetXmlAttribute(oNode, sAttributeName, out aVal, defaultValue);

            val = (String)aVal;

            return bRt;
        }

        /// <summary>
        /// The base overload of the other three. A missing node or attribute yields the default,
        /// returning true, or null, returning false. A present attribute yields its text, and empty
        /// text is also replaced by a non-null default, so interval="" with a default of 30 gives
        /// 30.
        /// </summary>
        static Boolean GetXmlAttribute(XmlNode oNode, String sAttributeName, out Object o, object defaultValue)
        {
            o = null;

            if (oNode == null || oNode.Attributes[sAttributeName] == null)
            {
                if (defaultValue == null)
                {
                    return false;
                }
                else
                {
                    o = defaultValue;
                    return true;
                }
            }
            else
            {
                o = (oNode.Attributes[sAttributeName].Value == null) ? "" : oNode.Attributes[sAttributeName].Value;
            }

            if(o + "" == "" && defaultValue != null)
            {
                o = defaultValue;
            }

            return true;
        }

        /// <summary>
        /// Loads the configuration, connects, and starts every configured counter timer. It returns
        /// true once the load finishes, even if some categories, instances or counters were skipped
        /// with an error. A missing required node, a failed connection or any thrown exception
        /// jumps to Break, where FullStop undoes whatever was started and false is returned.
        /// </summary>
        public static Boolean GoGo()
        {
            try
            {
                Debug("Enter main code");

                m_oData = new System.Collections.Hashtable();

                if (m_sConfigFile == null)
                {
                    // Resolves the directory of the running assembly from its CodeBase URI,
                    // unescaping characters such as %20 so that File.Exists sees a real path.
                    String codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    UriBuilder uri = new UriBuilder(codeBase);
                    String path = Uri.UnescapeDataString(uri.Path);
                    String ExePath = Path.GetDirectoryName(path);

                    m_sConfigFile = Path.Combine(ExePath, "GraphiteForwarder.conf");
                }

                if (!File.Exists(m_sConfigFile))
                {
                    ReportError("Configuration file dosent exist. (" + m_sConfigFile + ")", null);
                    return false;
                }

                Debug("Config file: " + m_sConfigFile);

                XmlDocument oConfigXml = new XmlDocument();
                oConfigXml.Load(m_sConfigFile);

                XmlNode oConfigHostXml = oConfigXml.SelectSingleNode("//Config/Host");
                String sHostNameAlias = null;
                // Without a Host element, or without its alias, the key starts with the bare
                // machine name through "{0}".
                GetXmlAttribute(oConfigHostXml, "alias", out sHostNameAlias, "{0}");
                Debug("Host alias: " + sHostNameAlias);

                /*Graphite (required)
                Host (required) - graphite host
                Port (required) - graphite inejction port*/
                XmlNode oGraphiteXml = oConfigXml.SelectSingleNode("//Config/Graphite");
                if (oGraphiteXml == null)
                {
                    ReportError("Missing Graphite node. (" + oConfigXml.OuterXml + ")", null);
                    goto Break;
                }

                //Host (required)
                if (!GetXmlAttribute(oGraphiteXml, "host", out m_sGraphite_Host, null) || m_sGraphite_Host  == "")
                {
                    ReportError("Graphite host not specifie. (" + oGraphiteXml.OuterXml + ")", null);
                    goto Break;
                }
                Debug("Graphite host: " + m_sGraphite_Host);

                //Port (required)

                if (!GetXmlAttribute(oGraphiteXml, "port", out m_iGraphite_Port, 2003) || m_sGraphite_Host == "")
                {
                    ReportError("Graphite port not specifie. (" + oGraphiteXml.OuterXml + ")", null);
                    goto Break;
                }
                Debug("Graphite port: " + m_iGraphite_Port);

                /*Categories (required)
                Interval (optional) - in seconds, default is 30*/

                XmlNode oCategoriesXml = oConfigXml.SelectSingleNode("//Categories");
                if (oCategoriesXml == null)
                {
                    ReportError("Missing Categories node. (" + oConfigXml.OuterXml + ")", null);
                    goto Break;
                }

                Double oCategoriesInterval = 0;
                GetXmlAttribute(oCategoriesXml, "interval", out oCategoriesInterval, DEFAULT_INTERVAL);
                if (oCategoriesInterval < MINIMUM_INTERVAL)
                {
                    ReportWarning("Interval set to " + DEFAULT_INTERVAL + " seconds. (" + oCategoriesXml.OuterXml + ")", null);
                    oCategoriesInterval = DEFAULT_INTERVAL;
                }
                Debug("Default interval: " + oCategoriesInterval);

                // Connecting before any counter is loaded means an unreachable Graphite host stops
                // the start-up before any timer runs.
                if(!NetworkInit())
                {
                    ReportError("Can not connect to graphite. (Host: " + m_sGraphite_Host + " Port: " + m_iGraphite_Port + ")", null);
                    goto Break;
                }



                XmlNodeList oCategoryXmls = oConfigXml.SelectNodes("//Category");
                Debug("Loading categories");
                foreach (XmlNode oCategoryXml in oCategoryXmls)
                {
                    CounterData oCounterDataTemplate = new CounterData();

                    // Every category starts a fresh key from the host alias, so segments from
                    // earlier categories never carry over.
                    oCounterDataTemplate.GraphiteKey = String.Format(sHostNameAlias, Environment.MachineName);
                    Double oInterval = oCategoriesInterval;

                    if (!GetXmlAttribute(oCategoryXml, "name", out oCounterDataTemplate.CategoryName, null) || oCounterDataTemplate.CategoryName == "")
                    {
                        ReportError("Category requires name attribute. (" + oCategoryXml.OuterXml + ")", null);
                        continue;
                    }
                    Debug("Category: " + oCounterDataTemplate.CategoryName);

                    // Intervals cascade: Categories gives the default, a Category may override it,
                    // and an Instance or Counter may override that again.
                    GetXmlAttribute(oCategoryXml, "interval", out oInterval, oCategoriesInterval);

                    if (oInterval < MINIMUM_INTERVAL)
                    {
                        ReportWarning("Interval set to " + DEFAULT_INTERVAL + " seconds. (" + oCategoryXml.OuterXml + ")", null);
                        oInterval = DEFAULT_INTERVAL;
                    }

                    GetXmlAttribute(oCategoryXml, "alias", out oCounterDataTemplate.CategoryNameAlias, "{0}");
                    oCounterDataTemplate.GraphiteKey += "." + String.Format(oCounterDataTemplate.CategoryNameAlias, oCounterDataTemplate.CategoryName);

                    // A category that does not exist is skipped, even though its key segment was
                    // already appended to this discarded template.
                    if (!PerformanceCounterCategory.Exists(oCounterDataTemplate.CategoryName))
                    {
                        ReportError("Category doesn't exist. (" + oCategoryXml.OuterXml + ")", null);
                        continue;
                    }
                    oCounterDataTemplate.PerformanceCounterCategory = new PerformanceCounterCategory(oCounterDataTemplate.CategoryName);


                    // Only multi-instance categories read Instance elements; single-instance
                    // categories take their Counter elements directly, with no instance segment in
                    // the key.
                    if (oCounterDataTemplate.PerformanceCounterCategory.CategoryType == PerformanceCounterCategoryType.MultiInstance)
                    {
                        XmlNodeList oInstanceXmls = oCategoryXml.SelectNodes("./Instance");

                        foreach (XmlNode oInstanceXml in oInstanceXmls)
                        {
                            Double oInstanceInterval = oInterval;
                            CounterData oCounterDataInstanesTemplate = CloneCounterData(oCounterDataTemplate);
                            

                            if(!GetXmlAttribute(oInstanceXml, "name", out oCounterDataInstanesTemplate.InstanceName, null) || oCounterDataInstanesTemplate.InstanceName == "")
                            {
                                ReportError("Instance requires name attribute. (" + oInstanceXml.OuterXml + ")", null);
                                continue;
                            }

                            GetXmlAttribute(oInstanceXml, "interval", out oInstanceInterval, oInterval);

                            if (oInstanceInterval < MINIMUM_INTERVAL)
                            {
                                ReportWarning("Interval set to " + DEFAULT_INTERVAL + " seconds. (" + oInstanceXml.OuterXml + ")", null);
                                oInstanceInterval = DEFAULT_INTERVAL;
                            }

                            GetXmlAttribute(oInstanceXml, "alias", out oCounterDataInstanesTemplate.InstanceNameAlias, "{0}");

                            // "*" expands to every current instance of the category except _total,
                            // compared without case. Each instance gets its own copy, and the
                            // Instance element's counters are repeated for each one.
                            if (oCounterDataInstanesTemplate.InstanceName == "*")
                            {
                                String[] sInstances = oCounterDataTemplate.PerformanceCounterCategory.GetInstanceNames();
                                foreach (String sInstanceName in sInstances)
                                {
                                    CounterData oCounterDataInstances = CloneCounterData(oCounterDataInstanesTemplate);
                                    oCounterDataInstances.InstanceName = sInstanceName;
                                    if (oCounterDataInstances.InstanceName.ToLower() != "_total")
                                    {
                                        Debug("\tInstance: " + oCounterDataInstances.InstanceName);
                                        LoadInstance(m_oData, oCounterDataInstances, oInstanceXml, oInstanceInterval);
                                    }
                                }
                            }
                            else
                            {

                                Debug("\tInstance: " + oCounterDataInstanesTemplate.InstanceName);
                                LoadInstance(m_oData, oCounterDataInstanesTemplate, oInstanceXml, oInstanceInterval);
                            }
                        }
                    }
                    else
                    {
                        LoadCounters(m_oData, oCounterDataTemplate, oCategoryXml, oInterval);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception anywhere, including an unreadable XML file, is reported with an
                // empty message followed by its details.
                ReportError("", ex);
                goto Break;
            }

            // Success leaves the timers running and the connection open; they are released only by
            // a later FullStop.
            return true;
        Break:

            FullStop();


            return false;
        }


    }
}
