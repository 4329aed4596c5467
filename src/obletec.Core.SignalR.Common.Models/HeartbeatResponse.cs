/*
 * Reply to a ping, adding a text message to status and timing.
 */
namespace obletec.Core.SignalR.Common.Models;

public class HeartbeatResponse : BaseResponse
{
    public string Message { get; set; }
}
