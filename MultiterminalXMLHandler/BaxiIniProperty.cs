/*
 * Names the ini-file keys whose values the service rewrites.
 */
namespace MultiterminalXMLHandler
{
    public enum BaxiIniProperty
    {
        SocketListener,
        SocketListenerPort,
        ComPort,
        BaudRate,
        DelegateCommunication,
        VendorInfoExtended
    }
}
