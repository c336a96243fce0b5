/*
 * Declares two enums: a transport protocol choice and a networking integration mode.
 */
namespace Ixvomex
{
    public enum NetworkingProtocol
    {
        UDP,
        WebSockets
    }

    public enum StreamlinedNetworkingMode
    {
        Standalone,
        Netcode,
        NetcodePlus,
        Mirror,
        Fusion,
        PUN2,
        Custom
    }
}
