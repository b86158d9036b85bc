/*
 * Persistent XPO record for one point, tied to both an indexed item and a site node through two
 * separate associations. It holds directory values such as loop, address and zone, plus view state
 * such as device kind, measurement and state. A 32-bit equivalent zone condition is also kept as
 * two 16-bit halves, which are recomputed whenever the whole value is assigned.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class PointDetail : XPObject
    {
        /// <summary>
        /// Public field rather than property; it is the single end of IndexedItem.Points.
        /// </summary>
        [Association("ItemPoints")]
        public IndexedItem Item;    // Item to which this point belongs to

        /// <summary>
        /// Single end of SiteNode.Points, independent of the Item link.
        /// </summary>
        [Association("NodePoints")]
        public SiteNode Node;       // Site node to which this point belongs to

        // Properties for directory item
        public ushort PointIndex       { get; set; }
        public byte NodeId             { get; set; }
        public byte SectorId           { get; set; }
        public byte Loop               { get; set; }
        public byte Address            { get; set; }
        public byte SubAddress         { get; set; }
        public byte DetectorNumber     { get; set; }
        public string LocationText     { get; set; }
        public ushort Zone             { get; set; }

        // Point view item properties
        public bool InputDevice        { get; set; }
        public bool OutputDevice       { get; set; }
        public bool AnalogDevice       { get; set; }
        public byte Action             { get; set; }
        public byte Measurement        { get; set; }
        public byte State              { get; set; }
        public byte VisibleState       { get; set; }
        public bool Enabled            { get; set; }
        public byte BaseMeasurement    { get; set; }
        public ushort Properties       { get; set; }

        /// <summary>
        /// Backing value, written only through SetEquivalentZoneCondition so the two word
        /// properties match it.
        /// </summary>
        private uint equivalentZoneCondition = 0;

        public uint EquivalentZoneCondition
        {
            get { return equivalentZoneCondition; }
            set { SetEquivalentZoneCondition(value); }
        }

        /// <summary>
        /// Assigning either word directly does not change EquivalentZoneCondition, so the three
        /// values can drift apart.
        /// </summary>
        public int EquivalentZoneConditionLowerWord { get; set; }
        public int EquivalentZoneConditionUpperWord { get; set; }

        public PointDetail()
        { }

        public PointDetail(Session session) : base(session)
        { }

        /// <summary>
        /// Splits the value into halves, e.g. 0x12345678 gives a lower word of 0x5678 (22136) and
        /// an upper word of 0x1234 (4660); each half is at most 65535, so the int casts cannot
        /// overflow.
        /// </summary>
        private void SetEquivalentZoneCondition(uint value)
        {
            equivalentZoneCondition = value;

            EquivalentZoneConditionLowerWord = (int)(value & 0x0000FFFF);
            EquivalentZoneConditionUpperWord = (int)((value & 0xFFFF0000) >> 16);
        }
    }
}
