/*
 * Simulates a networked site of panel nodes that were loaded from an NCF file and stored in a
 * local SQL CE database through XPO, so that a connected panel is answered as if the other nodes
 * were present. LoadFile rebuilds the database with one top-level IndexedItem per node, whose loop
 * children hold PointDetail and ZoneDetail rows. Start runs a polled state machine on a background
 * worker: it exchanges capability and start-simulation messages, switches the link to the network
 * protocol, then queues frames. Incoming messages go to a reader thread that answers requests,
 * while SendMessages packs outgoing items into frames that a writer thread forwards. The public
 * Simulate* and Clear* methods change point states, recompute zone states and send the changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Communication.Service;
using Advanced.Data;
using Advanced.Domain;
using Advanced.FileProcessing.NCF;
using Advanced.Message;
using Advanced.Message.Network;
using Advanced.Message.PC;
using Advanced.Types;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using ServiceTool.DataAccess;
using ServiceTool.Domain;

namespace Advanced.Simulation.Site
{
    /// <summary>
    /// Owns three XPO sessions and two worker threads. The sessions are released by Disconnect and
    /// the threads are ended by Stop; the two are separate calls.
    /// </summary>
    public class SiteSimulation
    {
        /// <summary>
        /// Steps of the Simulate loop. Start enters at Capability. The Wait states are left only by
        /// CommunicationOnProcessMessage, which moves to the matching Process state when a reply
        /// arrives. Running is reached through SendZoneStates.
        /// </summary>
        private enum SimulationState
        {
            Idle,
            Identity,
            WaitingForIdentity,
            ProcessIdentity,
            Capability,
            WaitForCapability,
            ProcessCapability,
            StartSimulation,
            WaitForSimulationStarted,
            ProcessSimulationStarted,
            ChangeToNetworkProtocol,
            ProcessIncomingMessages,
            Running,
            SendZoneStates
        }

        /// <summary>
        /// Source file of the last load; LoadFileRunWorkerCompleted reads its Name for the
        /// completion event.
        /// </summary>
        private NCFFile ncfFile;
        private Repository repository;
        /// <summary>
        /// Separate sessions are used for user commands and loading (mainSession), for the
        /// incoming-message thread (messageInSession) and for the tick timer (tickSession), so each
        /// of these threads queries through its own session.
        /// </summary>
        private Session mainSession;
        private Session messageInSession;
        private Session tickSession;
        private string applicationDataPath;
        /// <summary>
        /// Every IndexedItem in mainSession, nodes and loops alike. It is exposed through SiteItems
        /// and reloaded after each file load.
        /// </summary>
        private XPCollection siteItems;
        private CommunicationService communication;
        private bool cancelled;
        /// <summary>
        /// Read and written by the Simulate loop and by the message handler, and read by
        /// TickTimerElapsed and IsRunning.
        /// </summary>
        private SimulationState state;

        /// <summary>
        /// Latest message received while a handshake reply was awaited. The handler stores it
        /// before changing state, so the Process steps of Simulate read the reply that triggered
        /// them.
        /// </summary>
        private MemoryStream message;

        private Thread messageInThread;
        private Thread messageOutThread;
        /// <summary>
        /// messageInQueue holds raw received buffers for ProcessInQueue, and messageOutQueue holds
        /// NetworkFrame objects built by SendMessages for ProcessOutQueue. Each queue has its own
        /// lock object.
        /// </summary>
        private Queue<MemoryStream> messageInQueue;
        private Queue<object> messageOutQueue;

        private object inQueueLock;
        private object outQueueLock;
        private object stateLock;

        /// <summary>
        /// Set when the panel sends a no-more-messages item and cleared by MessageTimerElapsed. The
        /// quiet count tallies consecutive 2-second intervals without such an item.
        /// </summary>
        private bool receivedMessageFromPanel;
        private uint receivedMessageQuietCount;

        /// <summary>
        /// Counter stamped on each frame by CreateNetworkFrame and advanced once per frame.
        /// </summary>
        private SequenceNumber transmitSequenceNumber;

        public event FileLoadedEventHandler LoadFileComplete;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SimulationFailedEventHandler SimulationFailed;
        public event EventHandler SimulationStarted;

        /// <summary>
        /// Node that answered the start-simulation request. It is null until
        /// ProcessSimulationStarted and again after Simulate ends, and SendMessages queues nothing
        /// while it is null.
        /// </summary>
        private Node connectedNode;

        public XPCollection SiteItems
        {
            get { return siteItems; }
        }

        public bool Empty
        {
            get { return GetIsEmpty(); }
        }

        /// <summary>
        /// True from the SendZoneStates step until Simulate sets Idle on exit.
        /// </summary>
        public bool IsRunning
        {
            get { return state == SimulationState.Running; }
        }

        private bool GetIsEmpty()
        {
            return siteItems.Count == 0;
        }

        /// <summary>
        /// Builds the simulation over the repository's database without a file; LoadFile can supply
        /// one later.
        /// </summary>
        public SiteSimulation(Repository repository, string applicationDataPath)
        {
            this.repository = repository;
            Initialise(applicationDataPath);
        }

        public SiteSimulation(NCFFile ncfFile, Repository repository, string applicationDataPath)
        {
            this.ncfFile = ncfFile;
            this.repository = repository;
            Initialise(applicationDataPath);
        }

        /// <summary>
        /// Shared setup for both constructors: opens the sessions, creates the queues and locks,
        /// and starts in Idle. The transmit sequence counter is seeded with 250 before any frame is
        /// built.
        /// </summary>
        private void Initialise(string applicationDataPath)
        {
            InitialiseXPO(repository);
            this.applicationDataPath = applicationDataPath;
            cancelled = false;
            messageInQueue = new Queue<MemoryStream>();
            messageOutQueue = new Queue<object>();
            inQueueLock = new object();
            outQueueLock = new object();
            stateLock = new object();

            //Set Initial SequenceNumber
            transmitSequenceNumber = new SequenceNumber(250);

            state = SimulationState.Idle;
        }

        /// <summary>
        /// XpoDefault.ConnectionString is process-wide, so every session created afterwards with
        /// the default constructor connects to this repository's database. siteItems is bound to
        /// mainSession.
        /// </summary>
        private void InitialiseXPO(Repository repository)
        {
            XpoDefault.ConnectionString = DevExpress.Xpo.DB.MSSqlCEConnectionProvider.GetConnectionString(repository.DatabaseConnection.DatabasePath);
            mainSession = new Session();
            messageInSession = new Session();
            tickSession = new Session();
            siteItems = new XPCollection(mainSession, typeof(IndexedItem));
        }

        /// <summary>
        /// Disposes the three sessions. siteItems depends on mainSession, so it is not usable
        /// afterwards. Stop is not called here.
        /// </summary>
        public void Disconnect()
        {
            mainSession.Dispose();
            messageInSession.Dispose();
            tickSession.Dispose();
        }

        /// <summary>
        /// Rereads siteItems from the database, picking up changes saved through other sessions.
        /// </summary>
        public void Reload()
        {
            siteItems.Reload();
        }

        /// <summary>
        /// Recursively prepares a loaded node. Each point gets its base measurement and is enabled,
        /// and each child takes the parent's product code before its own points and children are
        /// processed.
        /// </summary>
        private void UpdateItemProperties(IndexedItem item)
        {
            foreach(PointDetail point in item.Points)
            {
                point.BaseMeasurement = Advanced.Data.Data.GetBaseMeasurement(point.Measurement);
                point.Enabled = true;
            }

            foreach(IndexedItem child in item.Children)
            {
                child.ProductCode = item.ProductCode;
                UpdateItemProperties(child);
            }
        }

        /// <summary>
        /// Returns the Sector of the top-level item (Parent null) whose Number equals nodeId. It
        /// returns 0 for node 0, which is answered without a query, and 0 when nothing matches. If
        /// several items match, the last one enumerated wins.
        /// </summary>
        private Byte GetSectorId(Session querySession, Byte nodeId)
        {
            Byte sectorId = 0;
            if (nodeId != 0)
            {
                foreach (IndexedItem node in new XPQuery<IndexedItem>(querySession).Where(item => item.Number == nodeId &&
                                                                                                 item.Parent == null))
                {
                    sectorId = node.Sector;
                }
            }

            return sectorId;
        }

        /// <summary>
        /// Returns the node id of the first zone with this number, or 0 if no such zone exists.
        /// </summary>
        private Byte GetNodeForZone(Session querySession, UInt16 zone)
        {
            byte nodeId = 0;
            foreach (ZoneDetail zoneDetail in new XPQuery<ZoneDetail>(querySession).Where(zoneDetail => zoneDetail.Number == zone).Take(1))
            {
                nodeId = zoneDetail.NodeId;
            }

            return nodeId;
        }

        /// <summary>
        /// Accessor for the UI. The record must be an IndexedItem, otherwise the cast throws.
        /// </summary>
        public int GetLoopNumber(object dataRecord)
        {
            return ((IndexedItem) dataRecord).Number;
        }

        public Byte GetProductCode(object dataRecord)
        {
            return ((IndexedItem) dataRecord).ProductCode;
        }

        /// <summary>
        /// Exact lookup by zone and point index. It returns null when no point matches, and callers
        /// check for that before sending.
        /// </summary>
        private PointDetail SearchForPoint(Session searchSession, UInt16 zone, UInt16 index)
        {
            PointDetail pointDetail = null;
            foreach (PointDetail point in new XPQuery<PointDetail>(searchSession).Where(point => point.Zone == zone &&
                                                                                                 point.PointIndex == index).OrderBy(point => point.PointIndex).Take(1))
            {
                pointDetail = point;
            }

            return pointDetail;
        }

        /// <summary>
        /// Answers a panel search by finding the nearest point in the zone whose condition words
        /// share any bit with the requested condition. Forward searches look at or after
        /// startIndex, backward searches at or before it. Unlike the exact overload, this one never
        /// returns null: when nothing matches it returns an unsaved PointDetail with PointIndex 0
        /// and the zone's node id, and SendContainsAnswerToSearchIndex reports that as a missing
        /// point.
        /// </summary>
        private PointDetail SearchForPoint(Session searchSession, UInt16 zone, UInt16 startIndex, UInt32 condition, SearchDirection searchDirection)
        {
            PointDetail pointDetail = new PointDetail();
            pointDetail.Zone = zone;
            pointDetail.PointIndex = 0;
            pointDetail.NodeId = GetNodeForZone(searchSession, zone);
            IEnumerable<PointDetail> pointEnumerator = null;

            // Splits the 32-bit condition into two 16-bit halves that are matched separately.
            // Example: 0x00020001 gives lower word 0x0001 and upper word 0x0002, so a point
            // matches if bit 0 of its lower word or bit 1 of its upper word is set.
            int conditionLowerWord = (Int32) (condition & 0x0000FFFF);
            int conditionUpperWord = (Int32) ((condition & 0xFFFF0000) >> 16);
            XPQuery<PointDetail> xpQuery = new XPQuery<PointDetail>(searchSession);
            // Forward takes the smallest matching index that is at least startIndex; any other
            // direction takes the largest index that is at most startIndex. With indices 3, 5 and
            // 9 matching and a start of 6, forward gives 9 and backward gives 5.
            if (searchDirection == SearchDirection.aptFORWARD)
            {
                pointEnumerator = xpQuery.Where(point => point.Zone == zone &&
                                                         point.PointIndex >= startIndex &&
                                                         ((point.EquivalentZoneConditionLowerWord & conditionLowerWord) != 0 ||
                                                          (point.EquivalentZoneConditionUpperWord & conditionUpperWord) != 0))
                    .OrderBy(point => point.PointIndex).Take(1);
            }
            else
            {
                pointEnumerator = xpQuery.Where(point => point.Zone == zone &&
                                                         point.PointIndex <= startIndex &&
                                                         ((point.EquivalentZoneConditionLowerWord & conditionLowerWord) != 0 ||
                                                          (point.EquivalentZoneConditionUpperWord & conditionUpperWord) != 0))
                    .OrderByDescending(point => point.PointIndex).Take(1);
            }

            // Take(1) leaves at most one row, so the placeholder is replaced only when a match
            // exists.
            foreach (PointDetail point in pointEnumerator)
            {
                pointDetail = point;
            }

            return pointDetail;
        }

        /// <summary>
        /// Rebuilds a zone's state from scratch using all of its points in index order, then saves
        /// it and increments MagicNumber, which is sent alongside the state. Nothing happens if the
        /// zone row does not exist.
        /// </summary>
        private void UpdateZoneState(UInt32 zoneNumber)
        {
            ZoneDetail zoneDetail = null;
            XPQuery<PointDetail> pointQuery = new XPQuery<PointDetail>(mainSession);
            XPQuery<ZoneDetail> zoneQuery = new XPQuery<ZoneDetail>(mainSession);

            Zone panelZone = new Zone();

            // If several zone rows share the number, the last one enumerated is the one updated.
            foreach (ZoneDetail zone in zoneQuery.Where(zone => zone.Number == zoneNumber))
            {
                zoneDetail = zone;
            }

            if (zoneDetail != null)
            {
                // Enable flags are tracked per device kind: a disabled output sets
                // AnyOutputsDisabled, an enabled input sets AnyInputsNotDisabled, and so on. A
                // zone can therefore carry disabled and not-disabled flags at the same time.
                foreach (PointDetail point in pointQuery.Where(point => point.Zone == zoneNumber).OrderBy(point => point.PointIndex))
                {
                    if (point.Enabled == false)
                    {
                        if (point.OutputDevice == false)
                        {
                            panelZone.AnyInputsDisabled = true;
                        }
                        else
                        {
                            panelZone.AnyOutputsDisabled = true;
                        }
                    }
                    else
                    {
                        if (point.OutputDevice == false)
                        {
                            panelZone.AnyInputsNotDisabled = true;
                        }
                        else
                        {
                            panelZone.AnyOutputsNotDisabled = true;
                        }
                    }


                    // Point states not listed here, such as Normal or Disabled, add no zone flag.
                    switch ((Point.PointState) point.State)
                    {
                        // A knockdown point sets InFire. When IsInFire already reports the zone in
                        // fire from an earlier point, InDoubleKnockFire is set as well.
                        case Point.PointState.FireKnockdown:
                            if (panelZone.IsInFire(panelZone.State) == false)
                            {
                                panelZone.InFire = true;
                            }
                            else
                            {
                                panelZone.InFire = true;
                                panelZone.InDoubleKnockFire = true;
                            }

                            break;
                        case Point.PointState.Fault:
                            panelZone.InFault = true;
                            break;
                        case Point.PointState.SupervisoryAlarm:
                            panelZone.InSupervisoryAlarm = true;
                            break;
                        case Point.PointState.PlantAlarm:
                            panelZone.InPlantAlarm = true;
                            break;
                        case Point.PointState.TestAlarm:
                            panelZone.InTestAlarm = true;
                            break;
                        case Point.PointState.PreAlarm:
                            panelZone.InPreAlarm = true;
                            break;
                        case Point.PointState.Control:
                            panelZone.InActiveControl = true;
                            break;
                        case Point.PointState.Maintenance:
                            panelZone.MaintenanceWarning = true;
                            break;
                    }
                }

                // The state comes from the accumulated flags. MagicNumber is incremented on every
                // recomputation, even when the state has not changed.
                zoneDetail.State = panelZone.State;
                zoneDetail.MagicNumber++;
                zoneDetail.Save();
            }
        }

        /// <summary>
        /// Computes the zone condition a single point contributes on its own. Only the first
        /// matching alarm kind is set, checked in the order fire, plant, test, pre-alarm, fault,
        /// supervisory, maintenance. The enable flags are added for input and output independently,
        /// so a point that is both sets two of them.
        /// </summary>
        private UInt32 ConstructEquivalentZoneCondition(PointDetail pointDetail)
        {
            Zone pointZone = new Zone();

            if (Point.IsInFire(pointDetail.State))
            {
                pointZone.InFire = true;
            }
            else if (Point.IsInPlantAlarm(pointDetail.State))
            {
                pointZone.InPlantAlarm = true;
            }
            else if (Point.IsInTestAlarm(pointDetail.State))
            {
                pointZone.InTestAlarm = true;
            }
            else if (Point.IsInPreAlarm(pointDetail.State))
            {
                pointZone.InPreAlarm = true;
            }
            else if (Point.IsInFault(pointDetail.State))
            {
                pointZone.InFault = true;
            }
            else if (Point.IsInSupervisoryAlarm(pointDetail.State))
            {
                pointZone.InSupervisoryAlarm = true;
            }
            else if (Point.IsInMaintenance(pointDetail.State))
            {
                pointZone.MaintenanceWarning = true;
            }

            if (pointDetail.InputDevice)
            {
                if (pointDetail.Enabled)
                {
                    pointZone.AnyInputsNotDisabled = true;
                }
                else
                {
                    pointZone.AnyInputsDisabled = true;
                }
            }

            if (pointDetail.OutputDevice)
            {
                if (pointDetail.Enabled)
                {
                    pointZone.AnyOutputsNotDisabled = true;
                }
                else
                {
                    pointZone.AnyOutputsDisabled = true;
                }
            }

            return pointZone.State;
        }

        /// <summary>
        /// Starts a session with the connected panel over communication. It subscribes to incoming
        /// messages, creates the in and out threads (which Simulate starts), and runs Simulate on a
        /// background worker beginning at Capability. The quiet-period counters are reset so the
        /// watchdog starts fresh.
        /// </summary>
        public void Start(CommunicationService communication)
        {
            this.communication = communication;
            cancelled = false;
            communication.OnProcessMessage += CommunicationOnProcessMessage;

            AdBackgroundWorker worker = new AdBackgroundWorker
            {
                Culture = Thread.CurrentThread.CurrentUICulture,
                WorkerSupportsCancellation = false
            };
            worker.RunWorkerCompleted += SimulationCompleted;
            worker.DoWork += Simulate;

            messageInThread = new Thread(ProcessInQueue);
            messageInThread.Name = "MessageIn";
            messageOutThread = new Thread(ProcessOutQueue);
            messageOutThread.Name = "MessageOut";

            state = SimulationState.Capability;

            receivedMessageFromPanel = false;
            receivedMessageQuietCount = 0;

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Requests shutdown by unsubscribing the handler and setting cancelled. This ends the
        /// Simulate loop and both queue threads within their 50 ms polls; Simulate then disposes
        /// the timers, joins the threads, empties the queues and returns to Idle.
        /// </summary>
        public void Stop()
        {
            communication.OnProcessMessage -= CommunicationOnProcessMessage;
            cancelled = true;
        }


        private void SimulationCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Worker body that polls state every 50 ms and performs one step per pass. Both timers are
        /// created here but enabled later: the 1-second tick timer when the start request is sent,
        /// and the 2-second watchdog once the zone states are queued.
        /// </summary>
        private void Simulate(object sender, DoWorkEventArgs e)
        {
            connectedNode = null;

            System.Timers.Timer tickTimer = new System.Timers.Timer(1000);
            tickTimer.Enabled = false;
            tickTimer.Elapsed += TickTimerElapsed;

            System.Timers.Timer receivedMessageTimer = new System.Timers.Timer(2000);
            receivedMessageTimer.Enabled = false;
            receivedMessageTimer.Elapsed += MessageTimerElapsed;

            messageInThread.Start();
            messageOutThread.Start();
            while (cancelled == false)
            {
                switch (state)
                {
                    // The wait state is set before the request is handed over. A reply that
                    // arrives immediately then finds WaitForCapability and is not queued as a
                    // normal message.
                    case SimulationState.Capability:
                        AdvancedPcMessage sendPCmessage = new AdvancedPcMessage();
                        PanelCapability panelCapabilityMessage = new PanelCapability(0, 0);
                        panelCapabilityMessage.PrepareToSend(ref sendPCmessage);
                        lock (stateLock)
                        {
                            state = SimulationState.WaitForCapability;
                        }
                        communication.AddOutMessage(sendPCmessage);

                        break;
                    // The reply stored in message is parsed by a temporary Node with
                    // IsProcessingCapability set. An OK status leads to StartSimulation only if
                    // the node reports CanSimulate; otherwise the loop is cancelled and
                    // SimulationFailed reports TPSInvalid. A non-OK status reports UserLevelError
                    // with the node's user level.
                    case SimulationState.ProcessCapability:
                        ServiceTool.Domain.Node capabilityNode = new ServiceTool.Domain.Node();
                        AdvancedMessage capabilityMessage = new AdvancedMessage(message);
                        capabilityNode.IsProcessingCapability = true;
                        Node.MessageStatus capabilityStatus = capabilityNode.ProcessMessage(capabilityMessage);
                        capabilityNode.IsProcessingCapability = false;
                        if (capabilityStatus == Node.MessageStatus.OK)
                        {
                            if (capabilityNode.CanSimulate)
                            {
                                state = SimulationState.StartSimulation;
                            }
                            else
                            {
                                cancelled = true;
                                if (SimulationFailed != null)
                                {
                                    AdvancedErrorEventArgs simulationArgs = new AdvancedErrorEventArgs();
                                    simulationArgs.Reason = AdvancedErrorReason.TPSInvalid;
                                    simulationArgs.UserLevel = 0;
                                    SimulationFailed(this, simulationArgs);
                                }
                            }
                        }
                        else
                        {
                            cancelled = true;
                            if (SimulationFailed != null)
                            {
                                AdvancedErrorEventArgs simulationArgs = new AdvancedErrorEventArgs();
                                simulationArgs.Reason = AdvancedErrorReason.UserLevelError;
                                simulationArgs.UserLevel = capabilityNode.UserLevel;
                                SimulationFailed(this, simulationArgs);
                            }
                        }

                        break;
                    // Enables the tick timer, although TickTimerElapsed sends nothing until
                    // Running. As with the capability request, the wait state is set before the
                    // request is queued.
                    case SimulationState.StartSimulation:
                        sendPCmessage = new AdvancedPcMessage();
                        Advanced.Message.PC.StartSimulation simulationMessage = new Advanced.Message.PC.StartSimulation();
                        simulationMessage.PrepareToSend(ref sendPCmessage);
                        tickTimer.Enabled = true;
                        lock (stateLock)
                        {
                            state = SimulationState.WaitForSimulationStarted;
                        }
                        communication.AddOutMessage(sendPCmessage);

                        break;
                    // This Node, kept as connectedNode, represents the real panel. Its NetworkId
                    // becomes the frame destination and the id that SendMessages skips. A non-OK
                    // status cancels with UserLevelError.
                    case SimulationState.ProcessSimulationStarted:
                        connectedNode = new ServiceTool.Domain.Node();
                        AdvancedMessage simulationStartedMessage = new AdvancedMessage(message);
                        Node.MessageStatus simulationStatus = connectedNode.ProcessMessage(simulationStartedMessage);
                        if (simulationStatus == Node.MessageStatus.OK)
                        {
                            if (SimulationStarted != null)
                            {
                                SimulationStarted(this, new EventArgs());
                            }

                            state = SimulationState.ChangeToNetworkProtocol;
                        }
                        else
                        {
                            cancelled = true;
                            if (SimulationFailed != null)
                            {
                                AdvancedErrorEventArgs simulationArgs = new AdvancedErrorEventArgs();
                                simulationArgs.Reason = AdvancedErrorReason.UserLevelError;
                                simulationArgs.UserLevel = connectedNode.UserLevel;
                                SimulationFailed(this, simulationArgs);
                            }
                        }

                        break;
                    // Switches the service to the network protocol; the messages queued from here
                    // on are NetworkFrame objects.
                    case SimulationState.ChangeToNetworkProtocol:
                        AdvancedNetworkProtocol networkProtocol = new AdvancedNetworkProtocol();
                        communication.ChangeProtocol(networkProtocol);
                        state = SimulationState.SendZoneStates;
                        break;
                    // The state is set to Running first, so the tick timer already sends its
                    // no-more-messages frames while the zone states of the simulated nodes are
                    // being queued. The watchdog is enabled only afterwards.
                    case SimulationState.SendZoneStates:
                        state = SimulationState.Running;
                        SendOffNormalZoneStates(mainSession);
                        receivedMessageTimer.Enabled = true;                        
                        break;
                }

                Thread.Sleep(50);
            }

            // Shutdown order: the timers are turned off and disposed, both threads are joined
            // (they exit on cancelled), then connectedNode is cleared and leftover queue items are
            // dropped.
            tickTimer.Enabled = false;
            receivedMessageTimer.Enabled = false;
            tickTimer.Dispose();
            receivedMessageTimer.Dispose();
            messageInThread.Join();
            messageOutThread.Join();
            connectedNode = null;
            lock (outQueueLock)
            {
                messageOutQueue.Clear();
            }

            lock (inQueueLock)
            {
                messageInQueue.Clear();
            }

            state = SimulationState.Idle;
        }

        /// <summary>
        /// Watchdog that runs every 2 seconds. Any no-more-messages item from the panel resets the
        /// count. Otherwise the count grows, and on the eleventh consecutive quiet interval, about
        /// 22 seconds, the link is disconnected and the simulation stopped.
        /// </summary>
        private void MessageTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (receivedMessageFromPanel == false)
            {
                receivedMessageQuietCount++;
                if (receivedMessageQuietCount > 10)
                {
                    communication.Disconnect();
                    Stop();
                }
            }
            else
            {
                receivedMessageQuietCount = 0;
                receivedMessageFromPanel = false;
            }
        }

        /// <summary>
        /// Each second while Running, sends a frame that holds only a no-more-messages item. It
        /// uses tickSession because it runs on a timer thread.
        /// </summary>
        private void TickTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (state == SimulationState.Running)
            {
                SendContainsNoMoreMessages(tickSession);
            }
        }

        /// <summary>
        /// For each point oid, applies the point's configured Action: VisibleState comes from the
        /// action, and State from that visible state. For enabled points the zone is then
        /// recomputed and sent and a new-point-alarm is sent, plus control keys for the Control1,
        /// Disable, Percentage and Entry visible states. Oids with no point are skipped.
        /// </summary>
        public void SimulateActivate(List<int> oids)
        {
            IndexedItem item = null;
            foreach (int oid in oids)
            {
                // The oid is an int, so the criteria text is "Oid = " followed by its digits, for
                // example "Oid = 42".
                CriteriaOperator criteria = CriteriaOperator.Parse("Oid = " + oid);
                PointDetail point = mainSession.FindObject<PointDetail>(criteria);
                if (point != null)
                {
                    item = point.Item;
                    point.VisibleState = (Byte) Point.GetVisibleState(point.Action);
                    point.State = (Byte) Point.GetPointState(point.VisibleState);
                    point.EquivalentZoneCondition = ConstructEquivalentZoneCondition(point);
                    // The point is saved before UpdateZoneState, which reads the zone's points
                    // through a new query.
                    point.Save();
                    point.Reload();

                    if (point.Enabled)
                    {
                        UpdateZoneState(point.Zone);
                        SendZoneState(mainSession, point.Zone);
                        SendContainsNewPointAlarm(mainSession, point, point.NodeId);
                        if (point.VisibleState == (Byte) Point.VisibleState.Control1 ||
                            point.VisibleState == (Byte) Point.VisibleState.Disable ||
                            point.VisibleState == (Byte) Point.VisibleState.Percentage ||
                            point.VisibleState == (Byte) Point.VisibleState.Entry)
                        {
                            SendContainsControlKeys(mainSession, point, point.NodeId);
                        }
                    }
                }
            }

            //figure out the parent alarm and update the node / sector
            if (item != null)
            {
                // Only the item of the last point found, and that item's parent, are marked
                // off-normal. With an empty list or no matches, item stays null and this step is
                // skipped.
                item.OffNormal = true;
                item.Save();
                item.Parent.OffNormal = true;
                item.Parent.Save();
            }
        }

        /// <summary>
        /// Works like SimulateActivate but forces Fault for both State and VisibleState. No alarm
        /// or control-key messages are sent, only the recomputed zone state for enabled points.
        /// </summary>
        public void SimulateFault(List<int> oids)
        {
            IndexedItem item = null;
            foreach (int oid in oids)
            {
                CriteriaOperator criteria = CriteriaOperator.Parse("Oid = " + oid);
                PointDetail point = mainSession.FindObject<PointDetail>(criteria);
                if (point != null)
                {
                    item = point.Item;
                    point.State = (Byte) Point.PointState.Fault;
                    point.VisibleState = (Byte) Point.VisibleState.Fault;
                    point.EquivalentZoneCondition = ConstructEquivalentZoneCondition(point);
                    point.Save();
                    point.Reload();

                    if (point.Enabled)
                    {
                        UpdateZoneState(point.Zone);
                        SendZoneState(mainSession, point.Zone);
                    }
                }
            }

            //figure out the parent fault and update the node / sector
            if (item != null)
            {
                item.OffNormal = true;
                item.Save();
                item.Parent.OffNormal = true;
                item.Parent.Save();
            }
        }

        /// <summary>
        /// Returns points to Normal in both State and VisibleState and resends the zone state for
        /// enabled points. Off-normal flags on items are left unchanged.
        /// </summary>
        public void SimulateNormal(List<int> oids)
        {
            foreach (int oid in oids)
            {
                CriteriaOperator criteria = CriteriaOperator.Parse("Oid = " + oid);
                PointDetail point = mainSession.FindObject<PointDetail>(criteria);
                if (point != null)
                {
                    point.State = (Byte) Point.PointState.Normal;
                    point.VisibleState = (Byte) Point.VisibleState.Normal;
                    point.EquivalentZoneCondition = ConstructEquivalentZoneCondition(point);
                    point.Save();
                    point.Reload();

                    if (point.Enabled)
                    {
                        UpdateZoneState(point.Zone);
                        SendZoneState(mainSession, point.Zone);
                    }
                }
            }
        }

        /// <summary>
        /// Disables each point. State becomes Disabled while VisibleState is kept, so
        /// SimulateEnable and ClearDisabled can restore the earlier state from it. The point's
        /// details are sent, then the zone is recomputed and sent, whether or not the point was
        /// enabled before.
        /// </summary>
        public void SimulateDisable(List<int> oids)
        {
            foreach (int oid in oids)
            {
                CriteriaOperator criteria = CriteriaOperator.Parse("Oid = " + oid);
                PointDetail point = mainSession.FindObject<PointDetail>(criteria);
                if (point != null)
                {
                    point.Enabled = false;
                    point.State = (Byte) Point.PointState.Disabled;
                    point.EquivalentZoneCondition = ConstructEquivalentZoneCondition(point);
                    point.Save();
                    point.Reload();
                    SendContainsPointCv(mainSession, point, point.NodeId);
                    UpdateZoneState(point.Zone);

                    SendZoneState(mainSession, point.Zone);
                }
            }
        }

        /// <summary>
        /// Re-enables points and derives State from the kept VisibleState. For example, a point
        /// disabled while visibly in Fault returns to the state GetPointState gives for Fault.
        /// </summary>
        public void SimulateEnable(List<int> oids)
        {
            foreach (int oid in oids)
            {
                CriteriaOperator criteria = CriteriaOperator.Parse("Oid = " + oid);
                PointDetail point = mainSession.FindObject<PointDetail>(criteria);
                if (point != null)
                {
                    point.Enabled = true;
                    point.State = (Byte) Point.GetPointState(point.VisibleState);
                    point.EquivalentZoneCondition = ConstructEquivalentZoneCondition(point);
                    point.Save();
                    point.Reload();
                    SendContainsPointCv(mainSession, point, point.NodeId);
                    UpdateZoneState(point.Zone);
                    SendZoneState(mainSession, point.Zone);
                }
            }
        }

        /// <summary>
        /// Resets every point not on the connected node that is off-normal or disabled. Zones are
        /// recomputed per point, but each changed zone is sent only once, after the loop, with its
        /// final state. connectedNode must already be set, because the query reads its NodeId.
        /// </summary>
        public void ClearAll()
        {
            List<UInt16> zonesUpdated = new List<UInt16>();
            foreach (PointDetail pointDetail in new XPQuery<PointDetail>(mainSession)
                .Where(point => point.NodeId != connectedNode.NodeId && (point.State != (Byte) Point.PointState.Normal || point.Enabled == false)))
            {
                pointDetail.State = (Byte) Point.PointState.Normal;
                pointDetail.VisibleState = (Byte) Point.VisibleState.Normal;
                pointDetail.Enabled = true;
                pointDetail.EquivalentZoneCondition = ConstructEquivalentZoneCondition(pointDetail);
                pointDetail.Save();
                pointDetail.Reload();
                UpdateZoneState(pointDetail.Zone);
                if (zonesUpdated.Contains(pointDetail.Zone) == false)
                {
                    zonesUpdated.Add(pointDetail.Zone);
                }
            }

            foreach (UInt16 zoneNumber in zonesUpdated)
            {
                SendZoneState(mainSession, zoneNumber);
            }
        }

        public void ClearActive()
        {
            List<UInt16> zonesUpdated = new List<UInt16>();
            // Clears alarms only: points that are non-normal, not visibly in fault, and enabled.
            // Faults and disabled points are left as they are.
            foreach (PointDetail pointDetail in new XPQuery<PointDetail>(mainSession).Where(point => point.NodeId != connectedNode.NodeId &&
                                                                                                     (point.State != (Byte) Point.PointState.Normal && point.VisibleState != (Byte) Point.VisibleState.Fault && point.Enabled == true)))
            {
                pointDetail.State = (Byte) Point.PointState.Normal;
                pointDetail.VisibleState = (Byte) Point.VisibleState.Normal;
                pointDetail.EquivalentZoneCondition = ConstructEquivalentZoneCondition(pointDetail);
                pointDetail.Save();
                pointDetail.Reload();
                UpdateZoneState(pointDetail.Zone);
                if (zonesUpdated.Contains(pointDetail.Zone) == false)
                {
                    zonesUpdated.Add(pointDetail.Zone);
                }
            }

            foreach (UInt16 zoneNumber in zonesUpdated)
            {
                SendZoneState(mainSession, zoneNumber);
            }
        }

        public void ClearFault()
        {
            List<UInt16> zonesUpdated = new List<UInt16>();
            // Clears points whose State and VisibleState are both Fault. A disabled point with a
            // visible fault is not matched, because its State is Disabled.
            foreach (PointDetail pointDetail in new XPQuery<PointDetail>(mainSession).Where(point => point.NodeId != connectedNode.NodeId &&
                                                                                                     (point.State == (Byte) Point.PointState.Fault &&
                                                                                                      point.VisibleState == (Byte) Point.VisibleState.Fault)))
            {
                pointDetail.State = (Byte) Point.PointState.Normal;
                pointDetail.VisibleState = (Byte) Point.VisibleState.Normal;
                pointDetail.EquivalentZoneCondition = ConstructEquivalentZoneCondition(pointDetail);
                pointDetail.Save();
                pointDetail.Reload();
                UpdateZoneState(pointDetail.Zone);
                if (zonesUpdated.Contains(pointDetail.Zone) == false)
                {
                    zonesUpdated.Add(pointDetail.Zone);
                }
            }

            foreach (UInt16 zoneNumber in zonesUpdated)
            {
                SendZoneState(mainSession, zoneNumber);
            }
        }

        public void ClearDisabled()
        {
            List<UInt16> zonesUpdated = new List<UInt16>();
            // Re-enables disabled points from their kept VisibleState, as SimulateEnable does, and
            // sends each affected zone once.
            foreach (PointDetail pointDetail in
                new XPQuery<PointDetail>(mainSession).Where(point => point.NodeId != connectedNode.NodeId && (point.State == (Byte) Point.PointState.Disabled)))
            {
                pointDetail.State = (Byte) Point.GetPointState(pointDetail.VisibleState);
                pointDetail.Enabled = true;
                pointDetail.EquivalentZoneCondition = ConstructEquivalentZoneCondition(pointDetail);
                pointDetail.Save();
                pointDetail.Reload();
                UpdateZoneState(pointDetail.Zone);
                if (zonesUpdated.Contains(pointDetail.Zone) == false)
                {
                    zonesUpdated.Add(pointDetail.Zone);
                }
            }

            foreach (UInt16 zoneNumber in zonesUpdated)
            {
                SendZoneState(mainSession, zoneNumber);
            }
        }

        /// <summary>
        /// Returns false before the simulation-started reply and after Simulate ends, because
        /// connectedNode is null at those times.
        /// </summary>
        public bool IsConnectedNode(Byte nodeId)
        {
            bool isConnectedNode = false;
            if (connectedNode != null)
            {
                isConnectedNode = (connectedNode.NetworkId == nodeId);
            }

            return isConnectedNode;
        }

        public bool OffNormal(object dataRecord)
        {
            return false;
        }

        /// <summary>
        /// Handles a panel's event-required item. For each point at the given node, loop, address
        /// and sub-address, the simulator's current state is sent only when it differs from the
        /// state in the request; matching states get no reply.
        /// </summary>
        private void SendContainsEventState(Session session, ContainsEventReqd containsEventRequired)
        {
            Console.WriteLine("SendContainsEventState {0} {1} {2} {3} {4}", containsEventRequired.Node, containsEventRequired.Loop,
                containsEventRequired.Address, containsEventRequired.SubAddress, containsEventRequired.State);
            foreach (PointDetail point in new XPQuery<PointDetail>(session).Where(point => point.NodeId == containsEventRequired.Node &&
                                                                                           point.Loop == containsEventRequired.Loop &&
                                                                                           point.Address == containsEventRequired.Address &&
                                                                                           point.SubAddress == containsEventRequired.SubAddress))
            {
                if (point.State != containsEventRequired.State)
                {
                    ContainsEventState containsEventState = new ContainsEventState();
                    containsEventState.Node = point.NodeId;
                    containsEventState.Loop = point.Loop;
                    containsEventState.Address = point.Address;
                    containsEventState.SubAddress = point.SubAddress;
                    containsEventState.State = point.State;
                    SendMessage(session, point.NodeId, containsEventState);
                }
            }
        }

        /// <summary>
        /// Sends the stored state of every zone on each top-level node except the connected one,
        /// whatever that state is. It sends one batch per node in node-number order, so
        /// SendMessages can pack each node's zones into frames from that node.
        /// </summary>
        private void SendOffNormalZoneStates(Session session)
        {
            List<object> messages = new List<object>();
            foreach (IndexedItem node in new XPQuery<IndexedItem>(session).Where(item => item.Number != connectedNode.NetworkId && item.Parent == null).OrderBy(item => item.Number))
            {
                // The list is reused. SendMessages wraps its items into frames before returning,
                // so clearing it for the next node does not affect frames already queued.
                messages.Clear();
                foreach (IndexedItem loop in node.Children)
                {
                    foreach (ZoneDetail zone in loop.Zones)
                    {
                        ContainsZoneState containsZoneState = new ContainsZoneState();
                        containsZoneState.Zone = zone.Number;
                        containsZoneState.State = zone.State;
                        containsZoneState.Options = (byte)(ContainsZoneState.ZoneOptions.ostORMASK | ContainsZoneState.ZoneOptions.ostZUFLAG);
                        containsZoneState.MagicNumber = zone.MagicNumber;
                        messages.Add(containsZoneState);
                    }
                }

                SendMessages(session, node.Number, messages);
            }
        }

        /// <summary>
        /// Sends one zone's state and magic number from the node that owns the zone. The zone is
        /// read through mainSession whatever session is passed; the passed session is used only for
        /// the sector lookup in SendMessages. Nothing goes out if the zone belongs to the connected
        /// node.
        /// </summary>
        private void SendZoneState(Session session, UInt16 zoneNumber)
        {
            foreach (ZoneDetail zone in new XPQuery<ZoneDetail>(mainSession).Where(zone => zone.Number == zoneNumber))
            {
                ContainsZoneState containsZoneState = new ContainsZoneState();
                containsZoneState.Zone = zoneNumber;
                containsZoneState.State = zone.State;
                containsZoneState.MagicNumber = zone.MagicNumber;
                containsZoneState.Options = (Byte) (ContainsZoneState.ZoneOptions.ostORMASK | ContainsZoneState.ZoneOptions.ostZUFLAG);
                SendMessage(session, zone.NodeId, containsZoneState);
            }
        }

        /// <summary>
        /// Answers a zone-text request with the zone name, sent from each top-level node whose
        /// number matches the zone's NodeId.
        /// </summary>
        private void SendZoneText(Session session, UInt16 zoneNumber)
        {
            XPQuery<ZoneDetail> zoneQuery = new XPQuery<ZoneDetail>(session);
            XPQuery<IndexedItem> nodeQuery = new XPQuery<IndexedItem>(session);

            foreach (ZoneDetail zoneDetail in zoneQuery.Where(zone => zone.Number == zoneNumber))
            {
                ContainsZoneText containsZoneText = new ContainsZoneText();
                containsZoneText.Zone = zoneNumber;
                containsZoneText.Text = zoneDetail.Name;
                foreach (IndexedItem nodeDetail in nodeQuery.Where(node => node.Number == zoneDetail.NodeId && node.Parent == null))
                {
                    SendMessage(session, nodeDetail.Number, containsZoneText);
                }
            }
        }

        /// <summary>
        /// Echoes the request's fields together with the found index. Index 0, the placeholder from
        /// the condition search, adds the missing-call-point bit to the request's supplemental
        /// bits. The point at that index is then looked up through messageInSession and its details
        /// are sent.
        /// </summary>
        private void SendContainsAnswerToSearchIndex(Session session, RequestSearchForIndex request, byte nodeId, UInt16 pointIndex)
        {
            ContainsAnswerToSearchIndex containsAnswerToSearchIndex = new ContainsAnswerToSearchIndex();
            containsAnswerToSearchIndex.Zone = request.Zone;
            containsAnswerToSearchIndex.StartIndex = request.StartIndex;
            containsAnswerToSearchIndex.ConditionByte1 = request.ConditionByte1;
            containsAnswerToSearchIndex.ConditionByte2 = request.ConditionByte2;
            containsAnswerToSearchIndex.ConditionByte3 = request.ConditionByte3;
            containsAnswerToSearchIndex.ConditionByte4 = request.ConditionByte4;
            containsAnswerToSearchIndex.SearchDirection = request.SearchDirection;
            containsAnswerToSearchIndex.PointIndex = pointIndex;
            if (pointIndex != 0)
            {
                containsAnswerToSearchIndex.Status = request.RequestSupplemental;
            }
            else
            {
                //call point does not exist
                containsAnswerToSearchIndex.Status = (Byte) (request.RequestSupplemental | (Byte) SearchIndexStatus.ssBIT_DUFF_CALL_POINT);
            }

            SendMessage(session, nodeId, containsAnswerToSearchIndex);
            PointDetail enumPointDetail = SearchForPoint(messageInSession, request.Zone, pointIndex);
            if (enumPointDetail != null)
            {
                SendContainsPointCv(session, enumPointDetail, enumPointDetail.NodeId);
                Console.WriteLine("Address {0}.{1} State {2}", enumPointDetail.Address, enumPointDetail.SubAddress, enumPointDetail.State);
            }
        }

        /// <summary>
        /// Sends a point's configuration and current state from the given node. Points with index 0
        /// are not sent, which covers the not-found placeholder; loaded points are numbered from 1.
        /// </summary>
        private void SendContainsPointCv(Session session, PointDetail pointDetail, byte nodeId)
        {
            if (pointDetail.PointIndex != 0)
            {
                ContainsPointCv containsPointCv = new ContainsPointCv();
                containsPointCv.Index = pointDetail.PointIndex;
                containsPointCv.NodeId = nodeId;
                containsPointCv.SectorId = pointDetail.SectorId;
                containsPointCv.Measurement = pointDetail.Measurement;
                containsPointCv.Properties = pointDetail.Properties;
                containsPointCv.Action = pointDetail.Action;
                containsPointCv.Zone = pointDetail.Zone;
                containsPointCv.Loop = pointDetail.Loop;
                containsPointCv.Address = pointDetail.Address;
                containsPointCv.SubAddress = pointDetail.SubAddress;
                containsPointCv.DeviceCount = 0;
                containsPointCv.VisibleState = pointDetail.VisibleState;
                containsPointCv.EngineeringValue = 0;
                containsPointCv.StateCategory = pointDetail.State;
                containsPointCv.Disabled = !pointDetail.Enabled;
                containsPointCv.SensitivityMode = 0;
                // The pdDCFLAG device flag marks points that have a detector number.
                if (pointDetail.DetectorNumber != 0)
                {
                    containsPointCv.DeviceFlags = (Byte) ContainsPointCv.PointData.pdDCFLAG;
                }
                else
                {
                    containsPointCv.DeviceFlags = 0;
                }

                containsPointCv.Text = pointDetail.LocationText;
                containsPointCv.DetectorNumber = pointDetail.DetectorNumber;
                containsPointCv.MeasurementVariant = 0;
                containsPointCv.AlarmVariant = 0;
                containsPointCv.ProtocolSummary = 0;
                containsPointCv.ReEnableTimeByte1 = 0;
                containsPointCv.ReEnableTimeByte2 = 0;
                containsPointCv.ReEnableTimeByte3 = 0;
                containsPointCv.ReEnableTimeByte4 = 0;

                SendMessage(session, nodeId, containsPointCv);
            }
        }

        /// <summary>
        /// Carries the same fields as ContainsPointCv and is sent when a point is activated.
        /// SubAddress is sent one higher than stored and the byte cast wraps, so 4 is sent as 5 and
        /// 255 as 0.
        /// </summary>
        private void SendContainsNewPointAlarm(Session session, PointDetail pointDetail, byte nodeId)
        {
            if (pointDetail.PointIndex != 0)
            {
                ContainsNewPointAlarm containsNewPointAlarm = new ContainsNewPointAlarm();
                containsNewPointAlarm.Index = pointDetail.PointIndex;
                containsNewPointAlarm.NodeId = nodeId;
                containsNewPointAlarm.SectorId = pointDetail.SectorId;
                containsNewPointAlarm.Measurement = pointDetail.Measurement;
                containsNewPointAlarm.Properties = pointDetail.Properties;
                containsNewPointAlarm.Action = pointDetail.Action;
                containsNewPointAlarm.Zone = pointDetail.Zone;
                containsNewPointAlarm.Loop = pointDetail.Loop;
                containsNewPointAlarm.Address = pointDetail.Address;
                containsNewPointAlarm.SubAddress = (Byte) (pointDetail.SubAddress + 1);
                containsNewPointAlarm.DeviceCount = 0;
                containsNewPointAlarm.VisibleState = pointDetail.VisibleState;
                containsNewPointAlarm.EngineeringValue = 0;
                containsNewPointAlarm.StateCategory = pointDetail.State;
                containsNewPointAlarm.Disabled = !pointDetail.Enabled;
                containsNewPointAlarm.SensitivityMode = 0;
                if (pointDetail.DetectorNumber != 0)
                {
                    containsNewPointAlarm.DeviceFlags = (Byte) ContainsPointCv.PointData.pdDCFLAG;
                }
                else
                {
                    containsNewPointAlarm.DeviceFlags = 0;
                }

                containsNewPointAlarm.Text = pointDetail.LocationText;
                containsNewPointAlarm.DetectorNumber = pointDetail.DetectorNumber;
                containsNewPointAlarm.MeasurementVariant = 0;
                containsNewPointAlarm.AlarmVariant = 0;
                containsNewPointAlarm.ProtocolSummary = 0;
                containsNewPointAlarm.ReEnableTimeByte1 = 0;
                containsNewPointAlarm.ReEnableTimeByte2 = 0;
                containsNewPointAlarm.ReEnableTimeByte3 = 0;
                containsNewPointAlarm.ReEnableTimeByte4 = 0;


                SendMessage(session, nodeId, containsNewPointAlarm);
            }
        }

        /// <summary>
        /// Sends the control keys for the point's visible state, with target node 0. The home zone
        /// is the sending node's PanelZone, or 0 when no top-level item has that number.
        /// </summary>
        private void SendContainsControlKeys(Session session, PointDetail pointDetail, byte nodeId)
        {
            ushort controlZone = 0;
            foreach (IndexedItem indexedItem in new XPQuery<IndexedItem>(mainSession).Where(item => item.Number == nodeId && item.Parent == null))
            {
                controlZone = indexedItem.PanelZone;
            }

            ContainsControlKeys containsControlKeys = new ContainsControlKeys();
            containsControlKeys.TargetNode = 0;
            containsControlKeys.Keys = ControlKey.GetKey((Point.VisibleState) pointDetail.VisibleState);
            containsControlKeys.HomeZone = controlZone;
            SendMessage(session, nodeId, containsControlKeys);
        }

        /// <summary>
        /// Sent with node id 0, for which GetSectorId returns 0 without a query. SendMessages still
        /// requires connectedNode, so nothing is sent before the simulation has started.
        /// </summary>
        private void SendContainsNoMoreMessages(Session session)
        {
            ContainsNoMoreMessages nullMessage = new ContainsNoMoreMessages();
            SendMessage(session, 0, nullMessage);
        }

        /// <summary>
        /// Wraps a single item in a list so that all sending goes through SendMessages.
        /// </summary>
        private void SendMessage(Session session, byte sendingNodeId, object message)
        {
            List<object> messageList = new List<object>();
            messageList.Add(message);
            SendMessages(session, sendingNodeId, messageList);
        }

        /// <summary>
        /// Packs items into NetworkFrame objects from sendingNodeId and queues them for
        /// ProcessOutQueue. Nothing is queued before connectedNode is set, or when the sender is
        /// the connected node itself. Every frame ends with a ContainsNoMoreMessages item.
        /// </summary>
        private void SendMessages(Session session, byte sendingNodeId, List<object> messages)
        {
            byte sectorId;
            NetworkFrame networkFrame;
            NetworkMessage networkMessage;
            int messageCount = 0;
            if (connectedNode != null)
            {
                if (sendingNodeId != connectedNode.NetworkId)
                {
                    NetworkMessage[] networkMessageList = new NetworkMessage[0];
                    NetworkMessages networkMessages = new NetworkMessages();
                    sectorId = GetSectorId(session, sendingNodeId);
                    networkFrame = CreateNetworkFrame(sendingNodeId, sectorId);
                    // Items are added one at a time. Once their summed length passes 60, the frame
                    // is closed with a terminator and queued, and a new frame with the next
                    // sequence number begins. Example with 25-byte items: after the third item the
                    // total is 75, so frame one holds three items plus the terminator, and the
                    // rest start frame two.
                    foreach (Object message in messages)
                    {
                        networkMessage = new NetworkMessage();
                        networkMessage.Item = message;
                        // Array.Resize allocates a new array each time, so the array already
                        // stored in a queued frame is not altered when the variable is reused for
                        // the next batch.
                        Array.Resize(ref networkMessageList, messageCount + 1);
                        networkMessageList[messageCount] = networkMessage;
                        messageCount++;
                        if (DataLength(networkMessageList) > 60) //just over half as messages get larger when converted
                        {
                            ContainsNoMoreMessages nullMessage = new ContainsNoMoreMessages();
                            networkMessage = new NetworkMessage();
                            networkMessage.Item = nullMessage;
                            Array.Resize(ref networkMessageList, messageCount + 1);
                            networkMessageList[messageCount] = networkMessage;
                            // Resetting the count makes the next Resize produce a one-element
                            // array, so DataLength counts only the new batch.
                            messageCount = 0;
                            networkMessages.Items = networkMessageList;
                            networkFrame.Items = new NetworkMessages[] { networkMessages };
                            lock (outQueueLock)
                            {
                                messageOutQueue.Enqueue(networkFrame);
                            }

                            networkFrame = CreateNetworkFrame(sendingNodeId, sectorId);
                            networkMessages = new NetworkMessages();
                            // Pauses after each full frame. This blocks the calling thread,
                            // whether that is a user command or the incoming-message thread.
                            Thread.Sleep(50);
                        }
                    }

                    // The final frame also gets a terminator. With an empty list it holds only
                    // that item, and if the last item closed a frame, this frame holds only the
                    // terminator.
                    ContainsNoMoreMessages lastNullMessage = new ContainsNoMoreMessages();
                    networkMessage = new NetworkMessage();
                    networkMessage.Item = lastNullMessage;
                    Array.Resize(ref networkMessageList, messageCount + 1);
                    networkMessageList[messageCount] = networkMessage;
                    networkMessages.Items = networkMessageList;
                    networkFrame.Items = new NetworkMessages[] { networkMessages };
                    lock (outQueueLock)
                    {
                        messageOutQueue.Enqueue(networkFrame);
                    }
                }
            }
        }

        /// <summary>
        /// Sums the Length of each wrapped message in the batch.
        /// </summary>
        private int DataLength(NetworkMessage[] messageList)
        {
            int length = 0;
            foreach (NetworkMessage message in messageList)
            {
                length = length + message.Length;
            }

            return length;
        }

        /// <summary>
        /// Builds a frame addressed to the connected node, using the simulated node as both station
        /// and node id. The postfix ++ reads the counter's current value for this frame and then
        /// advances it for the next one.
        /// </summary>
        private NetworkFrame CreateNetworkFrame(int sendingNodeId, Byte sendingSectorId)
        {
            NetworkFrame networkFrame = new NetworkFrame
            {
                FrameType = frameType.DtNoE,
                DestinationAddress = Convert.ToByte(connectedNode.NetworkId),
                ThisStation = Convert.ToByte(sendingNodeId),
                SequenceNumber = 0,
                SectorId = sendingSectorId,
                NodeId = Convert.ToByte(sendingNodeId),
                TransmitSequenceNumber = transmitSequenceNumber++.Value
            };

            return networkFrame;
        }

        /// <summary>
        /// Handler for received data. While a handshake reply is awaited, the message is kept in
        /// the field and the state moves to the matching Process step without queuing. In any other
        /// state, Running included, the message is queued for ProcessInQueue.
        /// </summary>
        private void CommunicationOnProcessMessage(object sender, MemoryStream message)
        {
            this.message = message;

            if (state == SimulationState.WaitingForIdentity)
            {
                lock (stateLock)
                {
                    state = SimulationState.ProcessIdentity;
                }
            }
            else if (state == SimulationState.WaitForCapability)
            {
                state = SimulationState.ProcessCapability;
            }
            else if (state == SimulationState.WaitForSimulationStarted)
                {
                    lock (stateLock)
                    {
                        state = SimulationState.ProcessSimulationStarted;
                    }
                }
            else
            {
                lock (inQueueLock)
                {
                    messageInQueue.Enqueue(message);
                }
            }
        }

        /// <summary>
        /// Reader thread that takes at most one buffer per 50 ms pass and handles it through
        /// messageInSession. It ends when cancelled is set.
        /// </summary>
        private void ProcessInQueue()
        {
            MemoryStream message = null;
            while (cancelled == false)
            {
                if (messageInQueue.Count() > 0)
                {
                    lock (inQueueLock)
                    {
                        message = messageInQueue.Dequeue();
                    }
                    ProcessMessages(messageInSession, message);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Writer thread that forwards at most one queued frame per 50 ms pass to the communication
        /// service, so at most about 20 frames per second reach the link.
        /// </summary>
        private void ProcessOutQueue()
        {
            object message = null;
            while (cancelled == false)
            {
                if (messageOutQueue.Count() > 0)
                {
                    lock (outQueueLock)
                    {
                        message = messageOutQueue.Dequeue();
                    }
                    communication.AddOutMessage(message);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Splits one received buffer into its items. Buffers of 10 bytes or more have the first 8
        /// and last 2 bytes dropped, and shorter buffers yield no data. In what remains, the byte
        /// after each item's id holds the item's total length, which is used to step to the next
        /// item. Example: data A,3,x,B,2 gives a 3-byte item at 0, then a 2-byte item at 3; index 5
        /// then ends the loop.
        /// </summary>
        public void ProcessMessages(Session session, MemoryStream message)
        {
            MemoryStream entireMessages = new MemoryStream();
            MemoryStream individualMessage;
            if (message.Length >= 10)
            {
                entireMessages.Write(message.GetBuffer(), 8, (Int32) message.Length - 10);
            }

            byte[] entireData = entireMessages.ToArray();
            bool isComplete = false;
            int index = 0;

            while (isComplete == false)
            {
                individualMessage = new MemoryStream();
                if (index < entireData.Length - 1)
                {
                    int messageLength = entireData[index + 1];
                    // A zero length or an item that would run past the end ends parsing. Every
                    // other length moves index forward, so the loop always finishes.
                    if (messageLength == 0 || index + messageLength > entireData.Length)
                    {
                        isComplete = true;
                    }
                    else
                    {
                        individualMessage.Write(entireData, index, messageLength);
                        index = index + messageLength;
                        ProcessMessage(session, individualMessage);
                    }
                }
                else
                {
                    isComplete = true;
                }
            }
        }

        /// <summary>
        /// Dispatches one item by its first byte. A no-more-messages item feeds the watchdog. A
        /// request has its first two bytes, id and length, removed, and ProcessRequest reads the
        /// request id from the new first byte. Other kinds are ignored, and any exception from
        /// parsing or handling is swallowed, so the remaining items of the buffer are still
        /// processed.
        /// </summary>
        public void ProcessMessage(Session session, MemoryStream messageData)
        {
            try
            {
                networkMessageId networkMessageId = (networkMessageId) messageData.ToArray()[0];
                switch (networkMessageId)
                {
                    case networkMessageId.RmcNO_EVENT_REQD: //Event Reqd 0xde
                        ContainsEventReqd containsEventReqd = new ContainsEventReqd(messageData);
                        SendContainsEventState(session, containsEventReqd);
                        break;
                    case networkMessageId.RmcNO_MORE_MESSAGES: //No More Messages 0xe1
                        receivedMessageFromPanel = true;
                        break;
                    case networkMessageId.RmcREQUEST: //Requests 0xe5
                        MemoryStream requestStream = new MemoryStream();
                        requestStream.Write(messageData.GetBuffer(), 2, (Int32) messageData.Length - 2);
                        ProcessRequest(session, requestStream);
                        break;
                    case networkMessageId.RmcNODE_STATUS_CHANGED: //NODE_STATUS_CHANGED 0xdf
                        break;
                    case networkMessageId.RmcSPCL_VOICE_MSG: //VOICE_MESSAGE 0xe0
                        break;
                    case networkMessageId.RmcCOMMS_STATE: //COMMS_STATE 0xe2
                        break;
                    default:
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Answers zone-text, search-for-index and point-by-index requests; other ids are ignored.
        /// A zone-text request for zone 0 gets no answer.
        /// </summary>
        private void ProcessRequest(Session session, MemoryStream requestMessage)
        {
            requestMessageId requestMessageId = (requestMessageId) requestMessage.ToArray()[0];
            switch (requestMessageId)
            {
                case requestMessageId.RmcREQUEST_ZONE_TEXT:
                    RequestZoneText requestZoneText = new RequestZoneText(requestMessage);
                    if (requestZoneText.Zone > 0)
                    {
                        SendZoneText(session, requestZoneText.Zone);
                    }

                    break;
                case requestMessageId.RmcREQUEST_SEARCH_FOR_INDEX:
                    RequestSearchForIndex requestSearchForIndex = new RequestSearchForIndex(requestMessage);
                    // The condition search never returns null, so this request always gets an
                    // answer, with index 0 when nothing matched. The point's details follow, and
                    // are skipped for index 0.
                    PointDetail pointSearchForIndex = SearchForPoint(session, requestSearchForIndex.Zone, requestSearchForIndex.StartIndex, requestSearchForIndex.Condition,
                        requestSearchForIndex.SearchDirection);
                    if (pointSearchForIndex != null)
                    {
                        SendContainsAnswerToSearchIndex(session, requestSearchForIndex, pointSearchForIndex.NodeId, pointSearchForIndex.PointIndex);
                        Console.WriteLine("ANSWER request_SEARCH_FOR_INDEX {0}, {1}", requestSearchForIndex.Zone, pointSearchForIndex.PointIndex);
                        SendContainsPointCv(session, pointSearchForIndex, pointSearchForIndex.NodeId);
                    }

                    break;
                case requestMessageId.RmcREQUEST_POINT_CV_BY_INDEX:
                    RequestPointCvByIndex pointCvByIndexRequest = new RequestPointCvByIndex(requestMessage);
                    Console.WriteLine("request_POINT_CV_BY_INDEX {0}, {1}", pointCvByIndexRequest.Zone, pointCvByIndexRequest.Index);
                    // Exact lookup through messageInSession; there is no reply when the index does
                    // not exist.
                    PointDetail pointCvByIndex = SearchForPoint(messageInSession, pointCvByIndexRequest.Zone, pointCvByIndexRequest.Index);
                    if (pointCvByIndex != null)
                    {
                        SendContainsPointCv(session, pointCvByIndex, pointCvByIndex.NodeId);
                        Console.WriteLine("ANSWER request_POINT_CV_BY_INDEX {0}, {1}", pointCvByIndex.PointIndex, pointCvByIndex.NodeId);
                    }

                    break;
            }
        }

        /// <summary>
        /// Loads a file on a background worker that reports progress; LoadFileComplete fires when
        /// it finishes.
        /// </summary>
        public void LoadFile(NCFFile ncfFile)
        {
            this.ncfFile = ncfFile;
            AdBackgroundWorker worker = new AdBackgroundWorker
            {
                Culture = Thread.CurrentThread.CurrentUICulture,
                WorkerSupportsCancellation = false
            };
            worker.DoWork += LoadNCFFile;
            worker.ProgressChanged += LoadFileProgressChanged;
            worker.RunWorkerCompleted += LoadFileRunWorkerCompleted;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Success means the worker ended without an exception.
        /// </summary>
        private void LoadFileRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (LoadFileComplete != null)
            {
                FileLoadedEventArgs eventArgs = new FileLoadedEventArgs();
                eventArgs.Cancelled = e.Cancelled;
                eventArgs.Success = e.Error == null;
                eventArgs.FileName = ncfFile.Name;
                LoadFileComplete(this, eventArgs);
            }
        }

        /// <summary>
        /// Replaces the whole site: all current items are deleted and purged, then nodes and zone
        /// names are added. Nodes come first because AddZoneData only updates zone rows created by
        /// AddNodeData.
        /// </summary>
        private void LoadNCFFile(object sender, DoWorkEventArgs e)
        {
            int itemsCompleted = 0;
            AdBackgroundWorker worker = (AdBackgroundWorker) sender;

            //delete all items
            mainSession.Delete(siteItems);
            mainSession.PurgeDeletedObjects();
            AddNodeData(ncfFile, worker, ref itemsCompleted);
            AddZoneData(ncfFile, worker, ref itemsCompleted);
            siteItems.Reload();
        }

        private void LoadFileProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, e);
            }
        }

        /// <summary>
        /// Packs point flags into a 16-bit value, with bit 0 lowest: input, output, analog,
        /// latched, delays, variable threshold, then the two input-trigger kinds in bits 6 and 7.
        /// Example: an analog input device sets bits 0 and 2, giving 5.
        /// </summary>
        private UInt16 SetPointProperties(FileNode node, FilePoint point)
        {
            BitArray pointProperty = new BitArray(16);
            pointProperty.Set(0, Convert.ToBoolean(point.InputDevice));
            pointProperty.Set(1, Convert.ToBoolean(point.OutputDevice));
            pointProperty.Set(2, Convert.ToBoolean(point.AnalogDevice));
            pointProperty.Set(3, Convert.ToBoolean(point.InputLatched));
            pointProperty.Set(4, Convert.ToBoolean(point.AllowDelays));
            pointProperty.Set(5, Convert.ToBoolean(point.AllowVariableThreshold));
            pointProperty.Set(6, Convert.ToBoolean(point.InputTrigger & (Byte) InputTriggerType.ttPercentageExceeded));
            pointProperty.Set(7, Convert.ToBoolean(point.InputTrigger & (Byte) InputTriggerType.ttThresholdExceeded));
            int[] pointDataArray = new int[1];
            // CopyTo places BitArray bit 0 in the lowest bit of the int.
            pointProperty.CopyTo(pointDataArray, 0);
            return Convert.ToUInt16(pointDataArray[0]);
        }

        /// <summary>
        /// Builds and saves one top-level IndexedItem per file node, with loop children holding its
        /// points and zones. Only input devices are kept; points flagged by IsHiddenInput are
        /// treated as non-input and dropped.
        /// </summary>
        private void AddNodeData(NCFFile ncfFile, AdBackgroundWorker worker, ref int itemsCompleted)
        {
            List<int> addedZones = new List<int>();
            foreach (FileNode node in ncfFile.Nodes)
            {
                addedZones.Clear();
                // PointIndex runs from 1 within each node and counts kept points only. loopCounter
                // starts at -1, so the first kept point always opens a loop.
                ushort address = 1;
                int loopCounter = -1;
                IndexedItem item = new IndexedItem();
                IndexedItem loop = null;
                item.Name = node.NodeName;
                item.Number = node.NodeId;
                item.ProductCode = node.ProductCode;
                item.Protocol = node.Protocol;
                item.Sector = node.Sector;
                item.PanelZone = node.PanelZone;
                item.Parent = null;
                foreach (FilePoint point in node.Points)
                {
                    if (Point.IsHiddenInput(item.Protocol, point))
                    {
                        point.InputDevice = 0;
                    }

                    if (point.InputDevice != 0)
                    {
                        point.NodeId = node.NodeId;
                        // A new loop item starts whenever the loop number differs from that of the
                        // previous kept point. Loops 1,1,2 therefore give two loop items, while
                        // 1,2,1 gives three, two of them numbered 1.
                        if (point.Loop != loopCounter)
                        {
                            loopCounter = point.Loop; 
                            
                            loop = new IndexedItem();
                            loop.Number = point.Loop;
                            item.Children.Add(loop);
                        }

                        PointDetail pointDetail = new PointDetail();
                        pointDetail.PointIndex = address;
                        pointDetail.NodeId = point.NodeId;
                        pointDetail.Loop = point.Loop;
                        pointDetail.Zone = point.Zone;
                        pointDetail.Address = point.Address;
                        pointDetail.SubAddress = point.SubAddress;
                        pointDetail.DetectorNumber = point.DetectorNumber;
                        pointDetail.LocationText = point.LocationText;
                        pointDetail.Measurement = point.Measurement;
                        pointDetail.Properties = SetPointProperties(node, point);
                        pointDetail.Action = point.Action;
                        pointDetail.State = (Byte) Point.PointState.Normal;
                        pointDetail.VisibleState = (Byte) Point.VisibleState.Normal;
                        pointDetail.InputDevice = Convert.ToBoolean(point.InputDevice);
                        pointDetail.OutputDevice = Convert.ToBoolean(point.OutputDevice);
                        pointDetail.Enabled = true;

                        pointDetail.SectorId = item.Sector;
                        pointDetail.EquivalentZoneCondition = ConstructEquivalentZoneCondition(pointDetail);

                        //increment point address
                        address++;
                        loop.Points.Add(pointDetail);

                        // Each zone number gets one ZoneDetail per node, attached to the loop of
                        // its first point. addedZones is cleared for every node, so a zone used by
                        // two nodes gets two rows.
                        if (addedZones.Contains(pointDetail.Zone) == false)
                        {
                            addedZones.Add(pointDetail.Zone);
                            ZoneDetail zone = new ZoneDetail();
                            zone.Number = pointDetail.Zone;
                            zone.NodeId = item.Number;
                            zone.State = (UInt32) ZoneDetail.ZoneState.ZoneNormal;
                            zone.Name = "";
                            loop.Zones.Add(zone);
                        }
                    }
                }

                UpdateItemProperties(item);
                item.Save();
                itemsCompleted++;
                if (worker != null)
                {
                    // Progress counts nodes and zones together. Example: 3 nodes and 2 zones
                    // report 20, 40 and 60 after the nodes, then 80 and 100 in AddZoneData.
                    worker.ReportProgress(itemsCompleted * 100 / (ncfFile.Nodes.Count + ncfFile.Zones.Count));
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Copies zone names onto the zone rows made by AddNodeData, using the first row with that
        /// number. File zones with no row are only counted for progress.
        /// </summary>
        private void AddZoneData(NCFFile ncfFile, AdBackgroundWorker worker, ref int itemsCompleted)
        {
            foreach (FileZone zone in ncfFile.Zones)
            {
                CriteriaOperator criteria = CriteriaOperator.Parse("Number = " + zone.Number);

                ZoneDetail zoneDetail = mainSession.FindObject<ZoneDetail>(criteria);

                if (zoneDetail != null)
                {
                    zoneDetail.Name = zone.Name;
                    zoneDetail.Save();
                }

                itemsCompleted++;
                if (worker != null)
                {
                    worker.ReportProgress(itemsCompleted * 100 / (ncfFile.Nodes.Count + ncfFile.Zones.Count));
                    Thread.Sleep(50);
                }
            }
        }
    }
}
