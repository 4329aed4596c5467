/*
 * Method name strings used over the socket for keep-alive pings, their replies and ordered
 * disconnects.
 */
namespace obletec.Core.SignalR.Common.Models.Consts;

public static class WebSocketMethods
{
    public static string HeartbeatRequest => "KeepAlivePing";
    public static string HeartbeatResponse => "KeepAlivePingResponse";
    public static string OrderedDisconnect => "OrderedDisconnect";
}
