/*
 * Persistent XPO object that forms a tree of items through a self-referencing parent/child
 * association. Each item also owns collections of point and zone records, and carries byte-sized
 * directory values. Both constructors start the item with OffNormal cleared.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class IndexedItem : XPObject
    {
        public byte Number { get; set; }
        public string Name { get; set; }
        public bool OffNormal { get; set; }

        /// <summary>
        /// Parent and Children are the two ends of the same ParentChild association, so setting
        /// Parent on an item places it in that parent's Children collection.
        /// </summary>
        [Association("ParentChild")]
        public IndexedItem Parent
        {
            get { return GetPropertyValue<IndexedItem>("Parent"); }
            set { SetPropertyValue("Parent", value); }
        }

        /// <summary>
        /// Aggregated makes the children owned by this item, so deleting an item also deletes its
        /// whole subtree.
        /// </summary>
        [Association("ParentChild"), Aggregated]
        public XPCollection<IndexedItem> Children
        {
            get { return GetCollection<IndexedItem>("Children"); }
        }

        /// <summary>
        /// The collection is untyped, but its members are PointDetail objects, linked back through
        /// PointDetail.Item.
        /// </summary>
        [Association("ItemPoints", typeof(PointDetail)), Aggregated]
        public XPCollection Points
        {
            get { return GetCollection("Points"); }
        }

        [Association("ItemZones", typeof(ZoneDetail)), Aggregated]
        public XPCollection Zones
        {
            get { return GetCollection("Zones"); }
        }

        // Directory properties
        public byte ProductCode    { get; set; }
        public byte Protocol       { get; set; }
        public byte Sector         { get; set; }
        public ushort PanelZone    { get; set; }

        public IndexedItem()
        {
            OffNormal      = false;
        }

        public IndexedItem(Session session) : base(session)
        {
            OffNormal      = false; 
        }
    }
}
