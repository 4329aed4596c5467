/*
 * Response base carrying outcome and elapsed processing time.
 */
using obletec.Core.SignalR.Common.Models.Enums.BaseResponse;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace obletec.Core.SignalR.Common.Models;

public class BaseResponse
{
    /// <summary>
    /// Newtonsoft writes the enum name, like "Ok", instead of its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public Result Status { get; set; }
    public long ProcessingTimeInMilliseconds { get; set; }
}
