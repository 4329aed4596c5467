/*
 * Outcome for BaseResponse.Status; Ok is 0, so an unset Status reports Ok.
 */
namespace obletec.Core.SignalR.Common.Models.Enums.BaseResponse;

public enum Result
{
    Ok = 0,
    Error = 1
}
