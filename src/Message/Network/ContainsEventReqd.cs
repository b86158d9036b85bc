using System.IO;

namespace Advanced.Message.Network
{
    // The panel asks for a point's event state: the same fields as ContainsEventState, read from its id byte on.
    public class ContainsEventReqd : ContainsEventState
    {
        public ContainsEventReqd(MemoryStream message) : base(message)
        {
        }
    }
}
