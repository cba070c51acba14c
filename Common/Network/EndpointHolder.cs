/*
 * A mutable box for one endpoint, so anyone sharing the holder sees later replacements.
 */
using Common.Network.Interfaces;

namespace Common.Network
{
    public class EndpointHolder
    {
        public ILocalCommunicationEndpoint Endpoint { get; set; }

        public EndpointHolder()
        {

        }
    }
}
