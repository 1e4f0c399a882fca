/*
 * Holds seven boolean permission flags, each false until set; nothing here checks or combines
 * them.
 */
namespace RevProxy.Models;

public sealed class UserPermissionsModel
{
    /// <summary>
    /// Setting this flag leaves the other six unchanged.
    /// </summary>
    public bool IsPlatformAdmin       { get; set; }
    public bool CanManageSites        { get; set; }
    public bool CanManageCertificates { get; set; }
    public bool CanReplayOutbox       { get; set; }
    public bool CanReadAudit          { get; set; }
    public bool CanManageJoinTokens   { get; set; }
    public bool CanManageRegions      { get; set; }
}
