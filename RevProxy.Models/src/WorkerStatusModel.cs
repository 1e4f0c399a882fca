using System;

namespace RevProxy.Models;

/// <summary>
/// Health status reported for a proxy node.
/// </summary>
[Flags]
public enum WorkerStatusModel : int
{
    /// <summary>
    /// Flags values are powers of two; Unknown as zero matches no set flag.
    /// </summary>
    Unknown   = 0,
    Connected = 1,
    Starting  = 2,
    Healthy   = 4,
    Degraded  = 8,
    Offline   = 16
}

public static class WorkerStatusModelExtensions
{
    public static bool IsConnected(this WorkerStatusModel status) =>
        status.HasFlag(WorkerStatusModel.Connected);
}
