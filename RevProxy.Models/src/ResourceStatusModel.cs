/*
 * Flag enum for a resource's status; Enabled and Disabled are separate bits.
 */
using System;

namespace RevProxy.Models;

[Flags]
public enum ResourceStatusModel : int
{
    /// <summary>
    /// Zero means no bits are set.
    /// </summary>
    Unknown = 0,
    Enabled = 1,
    Disabled = 2,
}
