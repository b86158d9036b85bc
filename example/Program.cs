/*
 * Reads the command-line options, builds a SiteSimulation over a Repository for the database path
 * and wires its four events to console output. It then passes each typed line to Run until input
 * ends or "quit" is typed. Run splits a line into words and dispatches on the first one. Point
 * jobs go through the pointJobs table with the remaining words parsed as integers, and clears go
 * through the clears table. "start" opens a new CommunicationService and hands it to the
 * simulation. Any exception a job throws is printed, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Advanced.Communication.Service;
using Advanced.Domain;
using Advanced.FileProcessing.NCF;
using Advanced.Simulation.Site;
using ServiceTool.DataAccess;

namespace Advanced.Simulation.Example
{
    // The start: loads a site file into a SiteSimulation, connects it to a panel and takes the simulation's jobs
    // as typed lines.
    public static class Program
    {
        /// <summary>
        /// Printed when a line's first word matches no job or comes with the wrong number of words.
        /// </summary>
        private const string Usage = "usage: list | load FILE | start | activate|fault|normal|disable|enable OID... | clear all|active|fault|disabled | stop | quit";

        /// <summary>
        /// Set once in Main, before either job table is built, because both tables bind its
        /// methods.
        /// </summary>
        private static SiteSimulation simulation;
        /// <summary>
        /// Replaced by a new connection on each "start"; "stop" disconnects whichever one was made
        /// last.
        /// </summary>
        private static CommunicationService communication;
        /// <summary>
        /// Maps a job word to the simulation method that takes the OIDs following it on the line.
        /// </summary>
        private static Dictionary<string, Action<List<int>>> pointJobs;
        private static Dictionary<string, Action> clears;
        /// <summary>
        /// Defaults that "--panel HOST:PORT" overrides; "start" reads them when it connects.
        /// </summary>
        private static string panelHost = "localhost";
        private static int panelPort = 5000;

        public static void Main(string[] args)
        {
            // Default that "--database PATH" replaces.
            string databasePath = "site.sdf";
            string siteFile = null;
            for (int index = 0; index < args.Length; index++)
            {
                // An option is taken only when a value follows it; a trailing "--panel" with
                // nothing after it falls to the last branch and becomes the site file.
                if (args[index] == "--panel" && index + 1 < args.Length)
                {
                    // For "--panel panelhost:6000" this gives host "panelhost" and port 6000; a
                    // value with no colon makes panel[1] throw, and Main has no handler around it.
                    string[] panel = args[++index].Split(':');
                    panelHost = panel[0];
                    panelPort = int.Parse(panel[1]);
                }
                else if (args[index] == "--database" && index + 1 < args.Length)
                {
                    databasePath = args[++index];
                }
                else
                {
                    // Any other argument is the site file; if several are given, the last one
                    // wins.
                    siteFile = args[index];
                }
            }

            simulation = new SiteSimulation(new Repository(databasePath), AppContext.BaseDirectory);
            simulation.ProgressChanged += (sender, e) => Console.WriteLine("loading {0}%", e.ProgressPercentage);
            simulation.LoadFileComplete += (sender, e) => Console.WriteLine("loaded {0}", e.FileName);
            simulation.SimulationStarted += (sender, e) => Console.WriteLine("simulation started");
            simulation.SimulationFailed += (sender, e) => Console.WriteLine("simulation failed: {0}, user level {1}", e.Reason, e.UserLevel);
            // Each method group here is bound to the simulation instance that exists at this
            // point.
            pointJobs = new Dictionary<string, Action<List<int>>>
            {
                { "activate", simulation.SimulateActivate }, { "fault", simulation.SimulateFault }, { "normal", simulation.SimulateNormal },
                { "disable", simulation.SimulateDisable }, { "enable", simulation.SimulateEnable }
            };
            clears = new Dictionary<string, Action>
            {
                { "all", simulation.ClearAll }, { "active", simulation.ClearActive }, { "fault", simulation.ClearFault }, { "disabled", simulation.ClearDisabled }
            };
            // The command-line file goes through Run like a typed "load", so a bad path or
            // malformed file is printed rather than ending the program.
            if (siteFile != null)
            {
                Run("load " + siteFile);
            }

            string line;
            // "quit" is compared after Trim, so surrounding spaces are allowed; end of input also
            // ends the loop.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Run(line);
            }
        }

        private static void Run(string line)
        {
            // RemoveEmptyEntries keeps repeated spaces from making empty words; a blank line gives
            // no words, its job is "", and it falls through to the usage text.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string job = words.Length == 0 ? "" : words[0];
            try
            {
                if (job == "list" && words.Length == 1)
                {
                    List();
                }
                else if (job == "load" && words.Length == 2)
                {
                    // The job needs exactly one word after "load", so a path containing spaces
                    // cannot be loaded from here.
                    simulation.LoadFile(NCFFile.Load(words[1]));
                }
                else if (job == "start" && words.Length == 1)
                {
                    // The TcpClient inside Connect throws if the panel cannot be reached, so Start
                    // is not called and Run prints the error.
                    communication = new CommunicationService();
                    communication.Connect(panelHost, panelPort);
                    simulation.Start(communication);
                }
                else if (pointJobs.ContainsKey(job) && words.Length > 1)
                {
                    // For "fault 12 15" this calls SimulateFault with [12, 15]; ToList parses
                    // every word first, so one non-number throws FormatException before the
                    // simulation is called.
                    pointJobs[job](words.Skip(1).Select(int.Parse).ToList());
                }
                else if (job == "clear" && words.Length == 2 && clears.ContainsKey(words[1]))
                {
                    // A "clear" with an unknown kind fails the ContainsKey test and prints the
                    // usage text.
                    clears[words[1]]();
                }
                else if (job == "stop" && words.Length == 1)
                {
                    // The simulation is stopped before its link is closed.
                    simulation.Stop();
                    communication.Disconnect();
                }
                else
                {
                    Console.WriteLine(Usage);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("{0}: {1}", exception.GetType().Name, exception.Message);
            }
        }

        private static void List()
        {
            // Items with no Parent are the nodes; Cast throws InvalidCastException if SiteItems
            // holds anything that is not an IndexedItem.
            foreach (IndexedItem node in simulation.SiteItems.Cast<IndexedItem>().Where(item => item.Parent == null))
            {
                Console.WriteLine("node {0} {1}", node.Number, node.Name);
                foreach (IndexedItem loop in node.Children)
                {
                    Console.WriteLine("  loop {0}", loop.Number);
                    foreach (PointDetail point in loop.Points)
                    {
                        // The two state bytes are cast to Point's enums so they print by name; a
                        // byte outside an enum prints as its number.
                        Console.WriteLine("    point oid {0} zone {1} index {2} loop {3} address {4}.{5} {6} state {7} visible {8} {9}", point.Oid, point.Zone,
                            point.PointIndex, point.Loop, point.Address, point.SubAddress, point.LocationText, (Point.PointState) point.State,
                            (Point.VisibleState) point.VisibleState, point.Enabled ? "enabled" : "disabled");
                    }

                    foreach (ZoneDetail zone in loop.Zones)
                    {
                        // Printed as eight hex digits in the Zone flag layout; for example,
                        // 0x00010001 means in fire with some inputs disabled.
                        Console.WriteLine("    zone {0} {1} state 0x{2:X8}", zone.Number, zone.Name, zone.State);
                    }
                }
            }
        }
    }
}
