/*
 * Persistent XPO record holding a node id, a zone and a loop; both constructors leave every value
 * at its default.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class OffNormalDetail : XPObject
    {
        public byte NodeId   { get; set; }
        public ushort Zone   { get; set; }
        public byte Loop     { get; set; }

        public OffNormalDetail()
        { }

        public OffNormalDetail(Session session) : base(session)
        { }
    }
}
