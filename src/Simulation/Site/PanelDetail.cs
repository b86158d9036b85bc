/*
 * Persistent XPO record of a panel's network id, type, loop count, protocol and zone, stored as
 * plain values with no associations to other objects.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class PanelDetail : XPObject
    {
        public int NetworkId { get; set; }
        public int PanelType { get; set; }
        public int NumberOfLoops { get; set; }
        public int Protocol { get; set; }
        public ushort PanelZone { get; set; }

        public PanelDetail()
        { }

        public PanelDetail(Session session) : base(session)
        { }
    }
}
