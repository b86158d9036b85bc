/*
 * Persistent XPO record of a sector id, a keys byte and two accept bytes; it declares no
 * constructors.
 */
using DevExpress.Xpo;

namespace Advanced.Simulation.Site
{
    public class SectorDetail : XPObject
    {
        public int SectorId { get; set; }
        public byte Keys { get; set; }
        public byte AcceptLSB { get; set; }
        public byte AcceptMSB { get; set; }
    }
}
