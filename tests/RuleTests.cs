/*
 * Checks the simulation's rules without a panel connection. They cover loading a site file into
 * SiteItems, mapping actions to visible states and state categories, zone state bits, control keys
 * and hidden inputs, the bytes and sums of frames in both protocols, reading a request, and how
 * Node takes the panel's replies. The assembly attribute makes tests run one at a time, which also
 * covers the Panel-based tests.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Advanced.Communication.Protocol.Advanced;
using Advanced.Domain;
using Advanced.FileProcessing.NCF;
using Advanced.Message;
using Advanced.Message.Network;
using Advanced.Simulation.Site;
using ServiceTool.DataAccess;
using ServiceTool.Domain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Advanced.Simulation.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LoadFileBringsTheSiteUnderSiteItems()
        {
            SiteSimulation simulation = new SiteSimulation(new Repository("load.sdf"), ".");
            FileLoadedEventArgs loaded = null;
            simulation.LoadFileComplete += (sender, e) => loaded = e;
            simulation.LoadFile(NCFFile.Load("site.ncf"));
            // LoadFile completes on another thread and reports through LoadFileComplete, so the
            // test spins for up to ten seconds waiting for the event.
            Assert.True(SpinWait.SpinUntil(() => loaded != null, 10000));

            Assert.Equal("site.ncf", loaded.FileName);
            Assert.True(loaded.Success);
            IndexedItem[] nodes = simulation.SiteItems.Cast<IndexedItem>().Where(item => item.Parent == null).ToArray();
            Assert.Equal(new[] { "Main Panel", "East Wing", "West Wing" }, nodes.Select(node => node.Name));
            Assert.Equal(new byte[] { 1, 2 }, nodes[1].Children.Select(loop => loop.Number));
            // Each string is PointIndex, Zone and Address: the East Wing's two loops give indexes
            // 1 to 3 and 4 to 5, and the West Wing's loop starts again at index 1.
            Assert.Equal(new[] { "1 2 1", "2 2 2", "3 3 3", "4 4 1", "5 4 2", "1 5 1", "2 5 3" },
                nodes.Skip(1).SelectMany(node => node.Children).SelectMany(loop => loop.Points.Cast<PointDetail>())
                    .Select(point => point.PointIndex + " " + point.Zone + " " + point.Address));
            Assert.Equal(new[] { "East corridor", "East plant room", "East stairs" },
                nodes[1].Children.SelectMany(loop => loop.Zones.Cast<ZoneDetail>()).Select(zone => zone.Name));

            loaded = null;
            // A file with no nodes still raises LoadFileComplete, but with Success false.
            simulation.LoadFile(new NCFFile { Nodes = null });
            Assert.True(SpinWait.SpinUntil(() => loaded != null, 10000));
            Assert.False(loaded.Success);
        }

        [Theory]
        [InlineData(Point.PointAction.Fire, Point.VisibleState.Fire, Point.PointState.FireKnockdown)]
        [InlineData(Point.PointAction.Supervisory, Point.VisibleState.Supervisory, Point.PointState.SupervisoryAlarm)]
        [InlineData(Point.PointAction.Maintenance, Point.VisibleState.Maintenance, Point.PointState.Maintenance)]
        [InlineData(Point.PointAction.Entry, Point.VisibleState.Entry, Point.PointState.Control)]
        public void AnActionShowsItsVisibleStateInItsStateCategory(Point.PointAction action, Point.VisibleState visibleState, Point.PointState pointState)
        {
            Assert.Equal(visibleState, Point.GetVisibleState((byte) action));
            Assert.Equal(pointState, Point.GetPointState((byte) visibleState));
        }

        [Fact]
        public void ZoneStateFlagsSetAndClearTheirOwnBits()
        {
            Zone zone = new Zone { InFire = true, AnyInputsDisabled = true, InFault = true };
            zone.InFault = false;
            // Clearing InFault leaves the bits of the other two flags in State; IsInFire reads its
            // argument rather than the zone, and 0x00010000 alone does not read as in fire.
            Assert.Equal(0x00010001u, zone.State);
            Assert.True(zone.IsInFire(zone.State));
            Assert.False(zone.IsInFire(0x00010000));
        }

        [Fact]
        public void OnlyControlInputsPressAKeyAndOnlyFeedbackInputsAreHidden()
        {
            Assert.Equal(0x01, ControlKey.GetKey(Point.VisibleState.Control1));
            Assert.Equal(0x08, ControlKey.GetKey(Point.VisibleState.Entry));
            Assert.Equal(0, ControlKey.GetKey(Point.VisibleState.Fire));
            FilePoint inputOutput = new FilePoint { InputDevice = 1, OutputDevice = 1 };
            // A device that is both input and output is a hidden input on a ReportsOutputFeedback
            // loop but not on a Standard one, and an input-only device is not hidden.
            Assert.True(Point.IsHiddenInput((byte) LoopProtocol.ReportsOutputFeedback, inputOutput));
            Assert.False(Point.IsHiddenInput((byte) LoopProtocol.Standard, inputOutput));
            Assert.False(Point.IsHiddenInput((byte) LoopProtocol.ReportsOutputFeedback, new FilePoint { InputDevice = 1 }));
        }

        [Fact]
        public void ANetworkFrameCarriesItsHeaderMessagesAndSum()
        {
            ContainsZoneState zoneState = new ContainsZoneState { Zone = 0x0102, State = 0x00040001, Options = 3, MagicNumber = 7 };
            NetworkFrame frame = new NetworkFrame
            {
                FrameType = frameType.DtNoE, DestinationAddress = 1, ThisStation = 2, SectorId = 1, NodeId = 2, TransmitSequenceNumber = 250,
                Items = new[] { new NetworkMessages { Items = new[] { new NetworkMessage { Item = zoneState }, new NetworkMessage { Item = new ContainsNoMoreMessages() } } } }
            };
            AdvancedNetworkProtocol protocol = new AdvancedNetworkProtocol();
            byte[] bytes = protocol.GetFrame(frame);

            // The 8 header bytes end with 0D, the 13 message bytes: the 11 of the zone state, then
            // E1 02. The 21 bytes sum to 270 for the header plus 464 for the messages, 734 =
            // 0x02DE, sent high byte first as 02 DE.
            Assert.Equal("01 01 02 00 01 02 FA 0D D0 0B 01 02 00 04 00 01 03 00 07 E1 02 02 DE",
                string.Join(" ", bytes.Select(value => value.ToString("X2"))));
            Assert.True(protocol.IsValid(bytes));
            // Flipping a bit of the zone state's length byte changes the sum, so the frame no
            // longer checks.
            bytes[9] ^= 1;
            Assert.False(protocol.IsValid(bytes));
            // In the PC protocol the body 01 00 sums to 1, so a checksum byte of 02 fails.
            Assert.False(new AdvancedPcProtocol().IsValid(new byte[] { 0x01, 0x00, 0x02 }));
        }

        [Fact]
        public void ARequestIsReadFromItsBytes()
        {
            // After the leading byte, the zone (00 04) and the start index (01 02) are high byte
            // first, and the condition (01 00 04 00) is low byte first. The direction byte 01 and
            // the supplemental byte 05 follow.
            RequestSearchForIndex request = new RequestSearchForIndex(new MemoryStream(new byte[] { 0x02, 0x00, 0x04, 0x01, 0x02, 0x01, 0x00, 0x04, 0x00, 0x01, 0x05 }));
            Assert.Equal(4, request.Zone);
            Assert.Equal(0x0102, request.StartIndex);
            Assert.Equal(0x00040001u, request.Condition);
            Assert.Equal(SearchDirection.aptBACKWARD, request.SearchDirection);
            Assert.Equal(5, request.RequestSupplemental);
        }

        [Theory]
        [InlineData(0, 1, Node.MessageStatus.OK, true)]
        [InlineData(0, 0, Node.MessageStatus.OK, false)]
        [InlineData(1, 1, Node.MessageStatus.UserLevelError, false)]
        public void NodeReadsThePanelsCapability(byte status, byte value, Node.MessageStatus expected, bool canSimulate)
        {
            Node node = new Node { IsProcessingCapability = true };
            // The bytes are a PC reply [command 01][length 3][status][user level
            // 2][value][checksum]; Node reads the status, user level and value that follow the
            // length.
            Assert.Equal(expected, node.ProcessMessage(new AdvancedMessage(new MemoryStream(new byte[] { 0x01, 3, status, 2, value, 0 }))));
            Assert.Equal(canSimulate, node.CanSimulate);
            // The user level is kept even when the status refuses, as in the third case.
            Assert.Equal(2, node.UserLevel);
        }
    }
}
