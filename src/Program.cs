/*
 * Parses the command-line switches and then acts on them. Install, uninstall and test exit at once
 * with a result code; otherwise it either runs the forwarder in the console or hands control to
 * the service host. Switches set MainCode's static configuration before GoGo runs, whether GoGo is
 * called here or from Service1 when the service starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO;


namespace GraphiteForwarder
{
    static class Program
    {
        static void PrintUsageParams()
        {
            Console.WriteLine("GraphiteForwarder");
            Console.WriteLine("Copyright (C) 2015 Jon Sample <jon.sample@mail.example>");
            Console.WriteLine("This program comes with ABSOLUTELY NO WARRANTY");
            Console.WriteLine("");
            Console.WriteLine("Params:");
            Console.WriteLine("\t-f|F        Run in foreground");
            Console.WriteLine("\t-d|D        Debug");
            Console.WriteLine("\t-i|I        Install Windows Service");
            Console.WriteLine("\t-u|U        Uninstall Windows Service");
            Console.WriteLine("\t-t|T        Test Service. Exit code 0 if service exist, 99 if not.");
            Console.WriteLine("\t-c|C <file> Load specified config file");

        }

        /// <summary>
        /// Reading DisplayName throws when no service of that name exists, so an exception means it
        /// is not installed.
        /// </summary>
        static Boolean TestServiceInstalled()
        {
            ServiceController sc = new ServiceController("GraphiteForwarder");
            try
            {
                String sName = sc.DisplayName;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                sc.Close();
            }

            return true;
        }

        static int Main(string[] args)
        {
            Boolean bForeground = false;

            // Arguments are consumed in order, so -c can take the next argument as its file name.
            Queue<String> oQueue = new Queue<String>(args);

            while (oQueue.Count > 0)
            {
                String sArg = oQueue.Dequeue();

                // The patterns are not anchored, so an argument containing "-f" or "/F" anywhere
                // matches. The branches are tested in this order, and the first match wins.
                if (Regex.IsMatch(sArg, "[-/][Ff]"))
                {
                    bForeground = true;
                }
                else if(Regex.IsMatch(sArg, "[-/]C|[-/]c|[-/]config"))
                {
                    // Exit codes: 1 for a missing configuration file, 4 for -c without a file, 2
                    // for a failed install, 3 for a failed uninstall, 5 for an unknown switch, and
                    // 99 when the service is not installed.
                    if (oQueue.Count > 0)
                    {
                        MainCode.m_sConfigFile = oQueue.Dequeue();
                        if (!File.Exists(MainCode.m_sConfigFile))
                        {
                            Console.WriteLine("Configuration file doesn't exist.");
                            return 1;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Parameter -config requires file name.");
                        PrintUsageParams();
                        return 4;
                    }

                }
                else if (Regex.IsMatch(sArg, "[-/][Dd]"))
                {
                    MainCode.m_bDebug = true;
                }
                else if (Regex.IsMatch(sArg, "[-/][Ii]"))
                {
                    try
                    {
                        // Runs the installers of this assembly, such as ProjectInstaller, passing
                        // the full argument list to the install context. Returning here ignores
                        // any arguments after this one.
                        using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
                        {
                            IDictionary state = new Hashtable();
                            inst.UseNewContext = true;

                            inst.Install(state);
                            inst.Commit(state);

                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Install failed.");
                        Console.WriteLine("Error message: " + ex.Message);
                        return 2;
                    }
                }
                else if (Regex.IsMatch(sArg, "[-/][Uu]"))
                {
                    try
                    {
                        using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
                        {
                            IDictionary state = new Hashtable();
                            inst.UseNewContext = true;

                            inst.Uninstall(state);
                            inst.Commit(state);

                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Uninstall failed.");
                        Console.WriteLine("Error message: " + ex.Message);
                        return 3;
                    }
                }
                else if (Regex.IsMatch(sArg, "[-/][Tt]"))
                {
                    if (TestServiceInstalled())
                    {
                        return 0;
                    }

                    return 99;
                }
                else
                {
                    PrintUsageParams();
                    return 5;
                }
            }

            if (bForeground)
            {
                // The result of GoGo is ignored; on failure, the process still stays alive with
                // nothing running.
                MainCode.GoGo();

                // System.Timers callbacks run on background thread-pool threads, so the main
                // thread must block or the process would exit.
                Thread.Sleep(Timeout.Infinite);            
            }
            else
            {
                // Blocks until the service control manager stops the service.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new Service1() };
                ServiceBase.Run(ServicesToRun);
            }

            return 0;
        }
    }
}
