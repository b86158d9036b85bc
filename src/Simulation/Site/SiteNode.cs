/*
 * Persistent XPO record for a site node, holding its name, id, product code, an upload flag and
 * the time of its last change. It is the other end of the point association used by
 * PointDetail.Node. Both constructors set ParentId to zero.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class SiteNode : XPObject
    {
        public int    ParentId { get; set; }
        public string NodeName       { get; set; }
        public byte NodeId     { get; set; }
        public byte ProductCode      { get; set; }

        public byte Uploadrequired   { get; set; }

        /// <summary>
        /// The change time is stored as separate century, year, month, day, hour, minute and second
        /// bytes rather than as one date value.
        /// </summary>
        public byte ChangeCentury    { get; set; }
        public byte ChangeYear       { get; set; }
        public byte ChangeMonth      { get; set; }
        public byte ChangeDay        { get; set; }
        public byte ChangeHour       { get; set; }
        public byte ChangeMinutes    { get; set; }
        public byte ChangeSeconds    { get; set; }
        public byte Changes          { get; set; }

        /// <summary>
        /// Pairs with PointDetail.Node; unlike IndexedItem's collections it is not Aggregated, so
        /// its points are not deleted along with the node.
        /// </summary>
        [Association("NodePoints", typeof(PointDetail))]
        public XPCollection Points
        {
            get {  return GetCollection("Points");  }
        }

        public SiteNode()
        {
            ParentId = 0;
        }

        public SiteNode(Session session) : base(session)
        {
            ParentId = 0;
        }
    }
}
