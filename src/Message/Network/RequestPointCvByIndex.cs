/*
 * Holds the zone and index of a point-CV-by-index request, passing its stream and 1 to the base
 * constructor.
 */
using System.IO;

namespace Advanced.Message.Network
{
    public class RequestPointCvByIndex : NetworkMessageItem
    {
        public ushort Zone { get; set; }
        public ushort Index { get; set; }

        public RequestPointCvByIndex(MemoryStream request) : base(request, 1)
        {
        }
    }
}
