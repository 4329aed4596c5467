/*
 * Ping payload stamped with the current UTC time when constructed.
 */
using System;

namespace obletec.Core.SignalR.Common.Models;

public class Heartbeat
{
    public DateTime DateTime { get; set; }

    public Heartbeat()
    {
        DateTime = DateTime.UtcNow;
    }
}
