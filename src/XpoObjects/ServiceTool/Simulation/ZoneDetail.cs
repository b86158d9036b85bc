/*
 * Stores a zone record through XPO with its number, name, state, node id and MagicNumber, and
 * links it to IndexedItem objects through the ItemZones association.
 */
namespace Advanced.Simulation.Site {
    using DevExpress.Xpo;

    public class ZoneDetail : XPObject {
        public enum ZoneState : uint {
            ZoneNormal = 0
        }

        public ushort Number {
            get;
            set;
        }

        public string Name {
            get;
            set;
        }

        /// <summary>
        /// Kept as a raw uint; ZoneState.ZoneNormal, with value 0, is the only named state.
        /// </summary>
        public uint State {
            get;
            set;
        }

        public byte NodeId {
            get;
            set;
        }

        public ushort MagicNumber {
            get;
            set;
        }

        [Association("ItemZones", typeof(IndexedItem))]
        public XPCollection Items {
            get {
                return GetCollection("Items");
            }
        }

        public ZoneDetail() {
        }

        public ZoneDetail(Session session) : base(session) {
        }
    }
}
