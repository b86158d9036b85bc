using System.IO;

namespace Advanced.Message.Network
{
    // Requests are read from the request id byte on: [request id][fields].
    public class RequestZoneText : NetworkMessageItem
    {
        public ushort Zone { get; set; }

        public RequestZoneText(MemoryStream request) : base(request, 1)
        {
        }
    }
}
