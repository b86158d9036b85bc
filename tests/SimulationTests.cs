/*
 * Runs SiteSimulation on the loaded site file against the Panel class and checks the network
 * messages that reach it. Start builds both sides and waits until the simulation runs or fails.
 * Each test then drives the simulation through SimulateActivate, SimulateFault and the like, or
 * types requests at the panel, and waits with Next for the matching message in the panel's
 * Received list. Next removes what it returns, so each later wait sees only newer messages of that
 * id. Messages are read by byte offset, with Number joining bytes high byte first, and Dispose
 * stops the simulation after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Advanced.Communication.Service;
using Advanced.Domain;
using Advanced.FileProcessing.NCF;
using Advanced.Message;
using Advanced.Message.Network;
using Advanced.Simulation.Site;
using ServiceTool.DataAccess;
using Xunit;

namespace Advanced.Simulation.Tests
{
    // The simulation's jobs, joined as the example joins them, against the panel stand-in on a loopback port.
    public class SimulationTests : IDisposable
    {
        private Panel.Panel panel;
        private SiteSimulation simulation;
        private readonly List<AdvancedErrorEventArgs> failures = new List<AdvancedErrorEventArgs>();
        /// <summary>
        /// Set from SimulationStarted; the refusal tests check that it stays false.
        /// </summary>
        private bool started;

        private void Start(params string[] panelArgs)
        {
            // As in the example: no synchronization context, or xunit would wait on the simulation's worker.
            SynchronizationContext.SetSynchronizationContext(null);
            // Port 0 lets the system pick a free port, which the simulation then reads back
            // through panel.Port.
            panel = new Panel.Panel(new[] { "--port", "0" }.Concat(panelArgs).ToArray());
            // A new database name for each test.
            simulation = new SiteSimulation(new Repository(Guid.NewGuid() + ".sdf"), ".");
            bool loaded = false;
            simulation.LoadFileComplete += (sender, e) => loaded = true;
            simulation.SimulationStarted += (sender, e) => started = true;
            simulation.SimulationFailed += (sender, e) => failures.Add(e);
            simulation.LoadFile(NCFFile.Load("site.ncf"));
            Assert.True(SpinWait.SpinUntil(() => loaded, 10000));
            CommunicationService communication = new CommunicationService();
            communication.Connect("127.0.0.1", panel.Port);
            simulation.Start(communication);
            // There is no assert here because the refusal tests expect a failure rather than a
            // running simulation, and they check that themselves.
            SpinWait.SpinUntil(() => simulation.IsRunning || failures.Count > 0, 10000);
        }

        public void Dispose()
        {
            simulation.Stop();
        }

        private List<int> Oid(byte node, byte address, byte loop = 1)
        {
            return new List<int> { PointAt(node, address, loop).Oid };
        }

        private PointDetail PointAt(byte node, byte address, byte loop = 1)
        {
            // Single throws unless exactly one point has this node, loop and address.
            return simulation.SiteItems.Cast<IndexedItem>().SelectMany(item => item.Points.Cast<PointDetail>())
                .Single(point => point.NodeId == node && point.Loop == loop && point.Address == address);
        }

        private static int Number(byte[] message, int offset, int size)
        {
            // Joins size bytes from offset, high byte first: the bytes 01 02 at offset 2 with size
            // 2 give 0x0102, which is 258.
            return message.Skip(offset).Take(size).Aggregate(0, (number, value) => number << 8 | value);
        }

        private List<(byte Node, byte[] Message)> Received(networkMessageId id)
        {
            lock (panel.Received)
            {
                // Copies under the list's lock, because the panel's listening thread adds to
                // Received.
                return panel.Received.Where(received => received.Message[0] == (byte) id).ToList();
            }
        }

        // Waits for a message of this id that matches, taking it so that a later wait sees only newer ones.
        private (byte Node, byte[] Message) Next(networkMessageId id, Func<byte[], bool> match)
        {
            (byte Node, byte[] Message) found = default;
            // The lambda stores each candidate in found, and a default tuple has a null Message,
            // so the spin ends only when a match is seen. After five seconds it fails, with the id
            // as the message.
            Assert.True(SpinWait.SpinUntil(() => (found = Received(id).FirstOrDefault(received => match(received.Message))).Message != null, 5000), id.ToString());
            lock (panel.Received)
            {
                // Removes that exact entry, because the tuple compares its array by reference.
                panel.Received.Remove(found);
            }

            return found;
        }

        private void AwaitZone(int zone, Func<Zone, bool> condition)
        {
            // Bytes 2-3 of a zone state are the zone and bytes 4-7 its state; wrapping the state
            // in a Zone lets the condition use Zone's flag properties.
            Next(networkMessageId.RmcZONE_STATE, message => Number(message, 2, 2) == zone && condition(new Zone { State = (uint) Number(message, 4, 4) }));
        }

        private int MessagesOtherThanNoMoreMessages()
        {
            lock (panel.Received)
            {
                // Used as a before-and-after count to show that an action produced no message.
                return panel.Received.Count(received => received.Message[0] != (byte) networkMessageId.RmcNO_MORE_MESSAGES);
            }
        }

        [Fact]
        public void StartSendsTheOtherNodesZoneStatesInTheNetworkProtocol()
        {
            Start();
            Assert.True(started && simulation.IsRunning);
            Assert.Empty(failures);
            foreach ((int zone, byte node) in new (int, byte)[] { (2, 2), (3, 2), (4, 2), (5, 3) })
            {
                // Each expected zone state is matched with the node whose frame carried it: zones
                // 2 to 4 from node 2, and zone 5 from node 3.
                Assert.Equal(node, Next(networkMessageId.RmcZONE_STATE, message => Number(message, 2, 2) == zone).Node);
            }

            Assert.DoesNotContain(Received(networkMessageId.RmcZONE_STATE), received => Number(received.Message, 2, 2) == 1);
        }

        [Theory]
        [InlineData("--no-simulate", AdvancedErrorReason.TPSInvalid, 0)]
        [InlineData("--refuse", AdvancedErrorReason.UserLevelError, 2)]
        [InlineData("--refuse-start", AdvancedErrorReason.UserLevelError, 2)]
        public void ARefusingPanelFailsTheSimulation(string refusal, AdvancedErrorReason reason, int userLevel)
        {
            // The panel answers with user level 2. A panel that cannot simulate fails with
            // TPSInvalid and user level 0, and a refusal of either PanelCapability or
            // StartSimulation fails with UserLevelError and the panel's level.
            Start(refusal, "--user-level", "2");
            Assert.False(simulation.IsRunning || started);
            Assert.Equal(reason, Assert.Single(failures).Reason);
            Assert.Equal(userLevel, failures[0].UserLevel);
        }

        [Fact]
        public void ActivateSendsTheZoneInFireANewAlarmAndControlKeys()
        {
            Start();
            simulation.SimulateActivate(Oid(2, 1));
            // The point at node 2, loop 1, address 1 is point index 1 of zone 2; one active point
            // puts the zone in fire, but not in double-knock fire.
            AwaitZone(2, zone => zone.InFire && !zone.InDoubleKnockFire);
            byte[] alarm = Next(networkMessageId.RmcNEW_POINT_ALARM, message => Number(message, 2, 2) == 1).Message;
            // Byte 16 of the new alarm holds the visible state.
            Assert.Equal((byte) Point.VisibleState.Fire, alarm[16]);
            simulation.SimulateNormal(Oid(2, 2));
            // Returning another point of zone 2 to normal still leaves the zone in fire.
            AwaitZone(2, zone => zone.InFire && !zone.InDoubleKnockFire);
            simulation.SimulateActivate(Oid(2, 2));
            // A second active point in zone 2 raises double-knock fire.
            AwaitZone(2, zone => zone.InDoubleKnockFire);

            simulation.SimulateActivate(Oid(2, 1, 2));
            byte[] keys = Next(networkMessageId.RmcCONTROL_KEYS, message => true).Message;
            // Activating the point on loop 2 at address 1 sends a control-keys message with
            // Control1's bit, 0x01, in byte 3.
            Assert.Equal(ControlKey.GetKey(Point.VisibleState.Control1), keys[3]);
            Assert.Equal(2, Number(keys, 4, 2));

            // An alarm too long to share a frame goes alone, behind the frames already queued.
            simulation.SimulateActivate(new List<int> { PointAt(3, 1).Oid, PointAt(3, 3).Oid });
            Next(networkMessageId.RmcNEW_POINT_ALARM, message => message[4] == 3 && Number(message, 2, 2) == 2);

            // The pause lets pending messages arrive before the count is taken; 999 matches no
            // point, so the count must not change during the next second.
            Thread.Sleep(500);
            int before = MessagesOtherThanNoMoreMessages();
            simulation.SimulateActivate(new List<int> { 999 });
            Thread.Sleep(1000);
            Assert.Equal(before, MessagesOtherThanNoMoreMessages());
        }

        [Fact]
        public void FaultAndNormalSendTheZoneState()
        {
            Start();
            simulation.SimulateFault(Oid(2, 3));
            AwaitZone(3, zone => zone.InFault);
            // The stored point's state changes as well as the message sent.
            Assert.Equal((byte) Point.PointState.Fault, PointAt(2, 3).State);
            simulation.SimulateNormal(Oid(2, 3));
            // Clearing the fault also reports the zone's inputs as not disabled.
            AwaitZone(3, zone => !zone.InFault && zone.AnyInputsNotDisabled);
        }

        [Fact]
        public void DisableAndEnableSendThePointCvAndZoneState()
        {
            Start();
            simulation.SimulateDisable(Oid(2, 2, 2));
            // Loop 2, address 2 of node 2 is point index 5 of zone 4; byte 19 of its point CV is 1
            // while it is disabled and 0 once it is enabled.
            Next(networkMessageId.RmcPOINT_CV, message => Number(message, 2, 2) == 5 && message[19] == 1);
            AwaitZone(4, zone => zone.AnyInputsDisabled);
            simulation.SimulateEnable(Oid(2, 2, 2));
            Next(networkMessageId.RmcPOINT_CV, message => Number(message, 2, 2) == 5 && message[19] == 0);
            AwaitZone(4, zone => !zone.AnyInputsDisabled);
        }

        [Fact]
        public void EachClearLeavesTheOtherKindsAlone()
        {
            Start();
            simulation.SimulateActivate(Oid(2, 1));
            simulation.SimulateFault(Oid(2, 3));
            simulation.SimulateDisable(Oid(2, 2, 2));
            // Each Clear call resets only its own kind; States lists the active point, then the
            // faulty one, then the disabled one.
            simulation.ClearFault();
            Assert.Equal(new[] { Point.PointState.FireKnockdown, Point.PointState.Normal, Point.PointState.Disabled }, States());
            simulation.ClearActive();
            Assert.Equal(new[] { Point.PointState.Normal, Point.PointState.Normal, Point.PointState.Disabled }, States());
            simulation.ClearDisabled();
            Assert.Equal(new[] { Point.PointState.Normal, Point.PointState.Normal, Point.PointState.Normal }, States());
            // ClearDisabled also sets the point's Enabled flag back.
            Assert.True(PointAt(2, 2, 2).Enabled);

            simulation.SimulateActivate(Oid(1, 1));
            simulation.SimulateActivate(Oid(2, 1));
            simulation.SimulateFault(Oid(2, 3));
            simulation.SimulateDisable(Oid(2, 2, 2));
            simulation.ClearAll();
            Assert.Equal(new[] { Point.PointState.Normal, Point.PointState.Normal, Point.PointState.Normal }, States());
            Assert.True(PointAt(2, 2, 2).Enabled);
            // The point on node 1, the Panel's default node number, keeps FireKnockdown through
            // ClearAll, as this test expects.
            Assert.Equal((byte) Point.PointState.FireKnockdown, PointAt(1, 1).State);
            // ClearAll also sends zone 2's state out of fire.
            AwaitZone(2, zone => !zone.InFire && zone.AnyInputsNotDisabled);
        }

        private Point.PointState[] States()
        {
            return new[] { PointAt(2, 1), PointAt(2, 3), PointAt(2, 2, 2) }.Select(point => (Point.PointState) point.State).ToArray();
        }

        [Fact]
        public void ThePanelsRequestsAreAnswered()
        {
            Start();
            simulation.SimulateActivate(Oid(2, 1));
            AwaitZone(2, zone => zone.InFire);
            panel.Type("zonetext 2");
            byte[] text = Next(networkMessageId.RmcZONE_TEXT, message => Number(message, 2, 2) == 2).Message;
            // Byte 4 of a zone text holds the text's length, and the ASCII text follows it.
            Assert.Equal("East corridor", System.Text.Encoding.ASCII.GetString(text, 5, text[4]));

            panel.Type("search 2 1 1 forward");
            // Searching zone 2 forward from index 1 for condition 1 finds index 1 at bytes 11-12,
            // with byte 13 zero.
            Next(networkMessageId.RmcANSWER_TO_SEARCH_INDEX, message => Number(message, 2, 2) == 2 && Number(message, 11, 2) == 1 && message[13] == 0);
            panel.Type("search 2 2 1 backward");
            // Searching backward from index 2 also finds index 1.
            Next(networkMessageId.RmcANSWER_TO_SEARCH_INDEX, message => Number(message, 4, 2) == 2 && Number(message, 11, 2) == 1);
            panel.Type("search 3 1 1 forward");
            // In zone 3 the search answers with index 0 and 0x80 in byte 13.
            Next(networkMessageId.RmcANSWER_TO_SEARCH_INDEX, message => Number(message, 2, 2) == 3 && Number(message, 11, 2) == 0 && message[13] == 0x80);

            panel.Type("pointcv 4 5");
            // pointcv ZONE INDEX asks for index 5 of zone 4; the answer has the index at bytes 2-3
            // and the zone at bytes 10-11.
            Next(networkMessageId.RmcPOINT_CV, message => Number(message, 2, 2) == 5 && Number(message, 10, 2) == 4);

            panel.Type("event 2 1 2 0 0");
            panel.Type("event 2 1 1 0 0");
            // Only the request naming the activated point at node 2, loop 1, address 1 is
            // answered. The answer echoes node, loop, address and sub-address, with state 1. The
            // request for the normal point at address 2 draws no answer, as the check below shows.
            Assert.Equal(new byte[] { 2, 1, 1, 0, 1 }, Next(networkMessageId.RmcEVENT_STATE, message => true).Message.Skip(2));
            Thread.Sleep(1000);
            Assert.Empty(Received(networkMessageId.RmcEVENT_STATE));
        }

        [Fact]
        public void APanelThatGoesQuietStopsTheSimulation()
        {
            Start();
            panel.Type("quiet");
            // quiet stops the panel's once-a-second frames, and the simulation is expected to
            // notice the silence and stop within 40 seconds.
            Assert.True(SpinWait.SpinUntil(() => !simulation.IsRunning, 40000));
        }
    }
}
