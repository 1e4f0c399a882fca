/*
 * Creates the controller's whole relational schema in one step and can remove it again. Up creates
 * tables with no foreign keys first, then Organizations and Regions, and then each dependent table
 * after every table it references: Sites before Clusters, Routes and upstream authorities,
 * Clusters before Destinations, and Certificates before CertificateVersions. Once all tables
 * exist, it seeds one Organizations row whose Id is the column default for OrganizationId in eight
 * tables, and only then adds the indexes. Down drops each table before any table it references, so
 * no foreign key is left pointing at a dropped table. Throughout, Guid and DateTimeOffset values
 * are stored as TEXT and booleans as INTEGER.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RevProxy.Controller.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Audit rows carry no foreign key, so they stay after the organization, site or other
            // resource they describe is deleted. ResourceId is free text of up to 100 characters
            // rather than a Guid, so the column is not tied to any one table's key type.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    AuditEventId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Actor = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Operation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ResourceType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ResourceId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // AuditEventId is the only indexed column of this table, so a query by Actor,
                    // ResourceId or OccurredAt has no index to use.
                    table.PrimaryKey("PK_AuditEvents", x => x.AuditEventId);
                });

            // Organizations has no foreign keys of its own and is created before every table that
            // references it. MaxSites and MaxBandwidthBytesPerMonth are nullable, and the seeded
            // row leaves both null; Status is a plain integer.
            migrationBuilder.CreateTable(
                name: "Organizations",
                columns: table => new
                {
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    MaxSites = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxBandwidthBytesPerMonth = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Organizations", x => x.OrganizationId);
                });

            // Regions is the second root table. JoinTokens, Sites and Workers reference it with
            // Restrict, while RegionPublicIpAddresses references it with Cascade; IX_Regions_Code
            // below makes Code unique.
            migrationBuilder.CreateTable(
                name: "Regions",
                columns: table => new
                {
                    RegionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Regions", x => x.RegionId);
                });

            // IX_RevokedWorkerCertificates_Thumbprint makes Thumbprint unique, so inserting a
            // second revocation for the same thumbprint fails. WorkerId is nullable and has no
            // foreign key, so a revocation row outlives the worker and the WorkerCertificates row
            // it refers to, and it may also name no worker at all.
            migrationBuilder.CreateTable(
                name: "RevokedWorkerCertificates",
                columns: table => new
                {
                    RevokedWorkerCertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Thumbprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RevokedBy = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RevokedWorkerCertificates", x => x.RevokedWorkerCertificateId);
                });

            // SiteId, CertificateId and CertificateVersionId are plain columns with no foreign
            // keys. The database therefore does not check them against Sites, Certificates or
            // CertificateVersions, and deleting those rows leaves the bindings in place. The
            // unique (SiteId, HostName) index allows only one binding per host name within a site.
            migrationBuilder.CreateTable(
                name: "SiteCertificateBindings",
                columns: table => new
                {
                    SiteCertificateBindingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CertificateVersionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    HostName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiteCertificateBindings", x => x.SiteCertificateBindingId);
                });

            // The key is the triple OrganizationId, Category, Key, so the same Key may appear
            // under different categories or organizations but only once for each pair.
            // OrganizationId has a column default but, unlike every other OrganizationId column
            // here, no foreign key, so its values need not match an Organizations row.
            migrationBuilder.CreateTable(
                name: "SystemSettings",
                columns: table => new
                {
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000000")),
                    Category = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ValueJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    // Column order matters for the key's index. A lookup that gives
                    // OrganizationId, or OrganizationId and Category, can use it as a prefix. A
                    // lookup by Category or Key alone cannot.
                    table.PrimaryKey("PK_SystemSettings", x => new { x.OrganizationId, x.Category, x.Key });
                });

            // OrganizationId defaults to the Id of the Organizations row seeded below, so an
            // insert that omits it still satisfies the foreign key. The unique index on
            // (DirectoryUrl, ContactEmail) leaves OrganizationId out, so two organizations cannot
            // register the same contact email against the same directory.
            migrationBuilder.CreateTable(
                name: "AcmeAccounts",
                columns: table => new
                {
                    AcmeAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    DirectoryUrl = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ContactEmail = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    AccountKeyPem = table.Column<string>(type: "TEXT", nullable: false),
                    AccountUrl = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AcmeAccounts", x => x.AcmeAccountId);
                    // Restrict means deleting an organization fails while any of its ACME accounts
                    // remain. Every foreign key on OrganizationId in this migration uses the same
                    // rule.
                    table.ForeignKey(
                        name: "FK_AcmeAccounts_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // SubjectAlternativeNames and ChainMetadataJson are single TEXT columns, so any list
            // or structure they hold is encoded by the application. Deleting a certificate also
            // deletes its CertificateVersions through their cascading key. It leaves
            // SiteCertificateBindings and NotificationOutbox rows that name it untouched, since
            // those tables have no key to this one.
            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    CertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    CommonName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    SubjectAlternativeNames = table.Column<string>(type: "TEXT", nullable: false),
                    SecretReference = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CertificateGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    ChainMetadataJson = table.Column<string>(type: "TEXT", nullable: false),
                    AcquisitionProvider = table.Column<string>(type: "TEXT", nullable: true),
                    AcquisitionDirectoryUrl = table.Column<string>(type: "TEXT", nullable: true),
                    AcquisitionEmail = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificates", x => x.CertificateId);
                    table.ForeignKey(
                        name: "FK_Certificates_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each outbox row tracks its own delivery state: when it was published, how many
            // attempts were made, when the next attempt is due, the last error, and whether it
            // failed for good. SiteId and CertificateId are nullable and have no foreign keys, so
            // a row may name neither, and it keeps its values after the site or certificate is
            // deleted.
            migrationBuilder.CreateTable(
                name: "NotificationOutbox",
                columns: table => new
                {
                    NotificationOutboxId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CertificateId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Generation = table.Column<long>(type: "INTEGER", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    PublishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LastAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    FailedPermanentlyAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationOutbox", x => x.NotificationOutboxId);
                    table.ForeignKey(
                        name: "FK_NotificationOutbox_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // OrganizationId is nullable here, and a foreign key is only checked on non-null
            // values, so a service account may belong to no organization. ClientId is unique
            // across all organizations through IX_ServiceAccounts_ClientId.
            migrationBuilder.CreateTable(
                name: "ServiceAccounts",
                columns: table => new
                {
                    ServiceAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Roles = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUsedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceAccounts", x => x.ServiceAccountId);
                    // Because the column is nullable, only service accounts that name an
                    // organization block its deletion. Accounts with a null OrganizationId do not
                    // count.
                    table.ForeignKey(
                        name: "FK_ServiceAccounts_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Like ServiceAccounts, Users has a nullable OrganizationId. Neither Email nor
            // ExternalSub is unique, because their indexes below are plain. Two rows may therefore
            // share an email address, and many rows may have a null ExternalSub.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalSub = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Roles = table.Column<int>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    InvitedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ActivatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.UserId);
                    table.ForeignKey(
                        name: "FK_Users_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // WorkerId, IssuedFromJoinTokenId and SupersededByCertificateId have no foreign keys,
            // so the database does not tie these rows to Workers, JoinTokens or any other table.
            // Deleting a worker leaves its certificates in place. Thumbprint is unique across all
            // workers, not per worker.
            migrationBuilder.CreateTable(
                name: "WorkerCertificates",
                columns: table => new
                {
                    WorkerCertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Thumbprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    LeafCertificatePem = table.Column<string>(type: "TEXT", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    NotAfter = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IssuedFromJoinTokenId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SupersededByCertificateId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkerCertificates", x => x.WorkerCertificateId);
                    table.ForeignKey(
                        name: "FK_WorkerCertificates_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // TokenHash is unique across all organizations, so a lookup by hash finds at most one
            // row. ConsumedAt, ConsumedByWorkerId and RevokedAt are nullable, and no constraint
            // relates them to each other. ConsumedByWorkerId has no foreign key to Workers.
            migrationBuilder.CreateTable(
                name: "JoinTokens",
                columns: table => new
                {
                    JoinTokenId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    TokenHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RegionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Pool = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    WorkerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IssuedBy = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ConsumedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ConsumedByWorkerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RevokedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JoinTokens", x => x.JoinTokenId);
                    table.ForeignKey(
                        name: "FK_JoinTokens_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                    // A region cannot be deleted while any join token still names it. This
                    // includes expired, consumed or revoked tokens, because those rows stay in the
                    // table.
                    table.ForeignKey(
                        name: "FK_JoinTokens_Regions_RegionId",
                        column: x => x.RegionId,
                        principalTable: "Regions",
                        principalColumn: "RegionId",
                        onDelete: ReferentialAction.Restrict);
                });

            // The unique (RegionId, IpAddress) index allows the same address in two regions but
            // only once within a region. Its leading RegionId column also serves lookups by
            // region, and no separate RegionId index is created.
            migrationBuilder.CreateTable(
                name: "RegionPublicIpAddresses",
                columns: table => new
                {
                    RegionPublicIpAddressId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RegionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IpAddress = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegionPublicIpAddresses", x => x.RegionPublicIpAddressId);
                    // Cascade means deleting a region deletes its public addresses. However, any
                    // Site, Worker or JoinToken that still references the region makes that delete
                    // fail under their Restrict keys.
                    table.ForeignKey(
                        name: "FK_RegionPublicIpAddresses_Regions_RegionId",
                        column: x => x.RegionId,
                        principalTable: "Regions",
                        principalColumn: "RegionId",
                        onDelete: ReferentialAction.Cascade);
                });

            // RegionId is nullable, so a site may have no region. HostNames and WafRules are
            // single TEXT columns whose format is set by the application. ConfigGeneration is a
            // 64-bit INTEGER.
            migrationBuilder.CreateTable(
                name: "Sites",
                columns: table => new
                {
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RegionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    HostNames = table.Column<string>(type: "TEXT", nullable: false),
                    AcmeDirectoryUrl = table.Column<string>(type: "TEXT", nullable: true),
                    AcmeAccountEmail = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfigGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    Features = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivityTimeoutSeconds = table.Column<int>(type: "INTEGER", nullable: true),
                    WafRules = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sites", x => x.SiteId);
                    table.ForeignKey(
                        name: "FK_Sites_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                    // A null RegionId is not checked, so only sites that name a region block
                    // deleting that region.
                    table.ForeignKey(
                        name: "FK_Sites_Regions_RegionId",
                        column: x => x.RegionId,
                        principalTable: "Regions",
                        principalColumn: "RegionId",
                        onDelete: ReferentialAction.Restrict);
                });

            // RegionId is required here, unlike on Sites, so every worker names an existing
            // region. AppliedConfigGeneration and AppliedCertificateGeneration are 64-bit, like
            // Sites.ConfigGeneration and Certificates.CertificateGeneration, but no key links a
            // worker to any site or certificate.
            migrationBuilder.CreateTable(
                name: "Workers",
                columns: table => new
                {
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    WorkerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RegionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Roles = table.Column<int>(type: "INTEGER", nullable: false),
                    Pool = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    AppliedConfigGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    AppliedCertificateGeneration = table.Column<long>(type: "INTEGER", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    DecommissionedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Workers", x => x.WorkerId);
                    table.ForeignKey(
                        name: "FK_Workers_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                    // A region with any worker row cannot be deleted. Setting DecommissionedAt
                    // leaves the row, and with it the reference to the region, in place.
                    table.ForeignKey(
                        name: "FK_Workers_Regions_RegionId",
                        column: x => x.RegionId,
                        principalTable: "Regions",
                        principalColumn: "RegionId",
                        onDelete: ReferentialAction.Restrict);
                });

            // This table is created after Certificates because of the foreign key on
            // CertificateId. It carries its own OrganizationId with a foreign key to
            // Organizations, and no constraint requires it to equal the parent certificate's
            // OrganizationId.
            migrationBuilder.CreateTable(
                name: "CertificateVersions",
                columns: table => new
                {
                    CertificateVersionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000001")),
                    CertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VersionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    SecretReference = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ActivatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CertificateVersions", x => x.CertificateVersionId);
                    // Cascade means deleting a certificate deletes all its versions. The Restrict
                    // key to Organizations below does not block this, because it only guards
                    // deletion of the organization.
                    table.ForeignKey(
                        name: "FK_CertificateVersions_Certificates_CertificateId",
                        column: x => x.CertificateId,
                        principalTable: "Certificates",
                        principalColumn: "CertificateId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CertificateVersions_Organizations_OrganizationId",
                        column: x => x.OrganizationId,
                        principalTable: "Organizations",
                        principalColumn: "OrganizationId",
                        onDelete: ReferentialAction.Restrict);
                });

            // Clusters, Routes and UpstreamCertificateAuthorities depend on Sites through Cascade
            // keys, and Destinations depend on Clusters through Cascade. Deleting one site
            // therefore removes its clusters, their destinations, its routes and its upstream
            // authorities together.
            migrationBuilder.CreateTable(
                name: "Clusters",
                columns: table => new
                {
                    ClusterId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    LoadBalancingPolicy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clusters", x => x.ClusterId);
                    table.ForeignKey(
                        name: "FK_Clusters_Sites_SiteId",
                        column: x => x.SiteId,
                        principalTable: "Sites",
                        principalColumn: "SiteId",
                        onDelete: ReferentialAction.Cascade);
                });

            // ClusterId is required but has no foreign key, so the database checks neither that it
            // names a cluster nor that the cluster belongs to the same site. Deleting a cluster
            // leaves the routes that name it. Order has no unique index, so two routes of one site
            // may share an Order value.
            migrationBuilder.CreateTable(
                name: "Routes",
                columns: table => new
                {
                    RouteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MatchPath = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ClusterId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    Hosts = table.Column<string>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Routes", x => x.RouteId);
                    table.ForeignKey(
                        name: "FK_Routes_Sites_SiteId",
                        column: x => x.SiteId,
                        principalTable: "Sites",
                        principalColumn: "SiteId",
                        onDelete: ReferentialAction.Cascade);
                });

            // ThumbprintSha256 has room for 64 characters, the length of a SHA-256 digest written
            // as hex. The unique (SiteId, ThumbprintSha256) index lets a site hold each authority
            // only once, while different sites may hold the same one.
            migrationBuilder.CreateTable(
                name: "UpstreamCertificateAuthorities",
                columns: table => new
                {
                    UpstreamCaId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SiteId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Pem = table.Column<string>(type: "TEXT", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ThumbprintSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    NotBefore = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    NotAfter = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UpstreamCertificateAuthorities", x => x.UpstreamCaId);
                    table.ForeignKey(
                        name: "FK_UpstreamCertificateAuthorities_Sites_SiteId",
                        column: x => x.SiteId,
                        principalTable: "Sites",
                        principalColumn: "SiteId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Destinations is created last because it references Clusters, which in turn
            // references Sites. IsEnabled and Weight are non-null with no column default, so every
            // insert must supply them.
            migrationBuilder.CreateTable(
                name: "Destinations",
                columns: table => new
                {
                    DestinationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClusterId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Weight = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Destinations", x => x.DestinationId);
                    table.ForeignKey(
                        name: "FK_Destinations_Clusters_ClusterId",
                        column: x => x.ClusterId,
                        principalTable: "Clusters",
                        principalColumn: "ClusterId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The seed runs after every table exists and before any index is created. With only
            // this one row present, the unique index on Organizations.Name builds without
            // conflict. The row's quota columns are null and its Status is 0.
            migrationBuilder.InsertData(
                table: "Organizations",
                columns: new[] { "OrganizationId", "CreatedAt", "MaxBandwidthBytesPerMonth", "MaxSites", "Name", "Status" },
                columnTypes: new[] { "TEXT", "TEXT", "INTEGER", "INTEGER", "TEXT", "INTEGER" },
                values: new object[] { new Guid("00000000-0000-0000-0000-000000000001"), new DateTimeOffset(new DateTime(2026, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), new TimeSpan(0, 0, 0, 0, 0)), null, null, "Platform", 0 });

            // Uniqueness covers the pair, so each directory and contact email combination appears
            // once, whichever organization owns it. The same email may still be registered against
            // a different directory.
            migrationBuilder.CreateIndex(
                name: "IX_AcmeAccounts_DirectoryUrl_ContactEmail",
                table: "AcmeAccounts",
                columns: new[] { "DirectoryUrl", "ContactEmail" },
                unique: true);

            // Index on a foreign-key column. Every foreign-key column in this migration is the
            // leading column of at least one index, which helps the Restrict and Cascade checks
            // find dependent rows when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_AcmeAccounts_OrganizationId",
                table: "AcmeAccounts",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Certificates_OrganizationId",
                table: "Certificates",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_CertificateVersions_CertificateId",
                table: "CertificateVersions",
                column: "CertificateId");

            migrationBuilder.CreateIndex(
                name: "IX_CertificateVersions_OrganizationId",
                table: "CertificateVersions",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Clusters_SiteId",
                table: "Clusters",
                column: "SiteId");

            migrationBuilder.CreateIndex(
                name: "IX_Destinations_ClusterId",
                table: "Destinations",
                column: "ClusterId");

            // A plain index on ExpiresAt that can serve range queries, such as finding tokens that
            // expire before a given time.
            migrationBuilder.CreateIndex(
                name: "IX_JoinTokens_ExpiresAt",
                table: "JoinTokens",
                column: "ExpiresAt");

            migrationBuilder.CreateIndex(
                name: "IX_JoinTokens_OrganizationId",
                table: "JoinTokens",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_JoinTokens_RegionId",
                table: "JoinTokens",
                column: "RegionId");

            // Inserting a second token with a hash that is already stored fails, even if the
            // earlier token is expired, consumed or revoked.
            migrationBuilder.CreateIndex(
                name: "IX_JoinTokens_TokenHash",
                table: "JoinTokens",
                column: "TokenHash",
                unique: true);

            // This index is not unique, since many rows share a null FailedPermanentlyAt. It can
            // serve queries that select rows by whether the column is null.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationOutbox_FailedPermanentlyAt",
                table: "NotificationOutbox",
                column: "FailedPermanentlyAt");

            migrationBuilder.CreateIndex(
                name: "IX_NotificationOutbox_OrganizationId",
                table: "NotificationOutbox",
                column: "OrganizationId");

            // Many rows may share a null PublishedAt, so this index is also plain. It can serve
            // queries that pick rows not yet published.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationOutbox_PublishedAt",
                table: "NotificationOutbox",
                column: "PublishedAt");

            // Organization names are unique across the whole table, so creating an organization
            // under a name already in use, including the seeded row's name, fails.
            migrationBuilder.CreateIndex(
                name: "IX_Organizations_Name",
                table: "Organizations",
                column: "Name",
                unique: true);

            // RegionId leads this index, so it serves lookups by region as well as by region and
            // address. It also enforces the per-region uniqueness of addresses.
            migrationBuilder.CreateIndex(
                name: "IX_RegionPublicIpAddresses_RegionId_IpAddress",
                table: "RegionPublicIpAddresses",
                columns: new[] { "RegionId", "IpAddress" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Regions_Code",
                table: "Regions",
                column: "Code",
                unique: true);

            // Enforces the one-revocation-per-thumbprint rule. A repeat revocation must be handled
            // as a failed insert or checked for beforehand.
            migrationBuilder.CreateIndex(
                name: "IX_RevokedWorkerCertificates_Thumbprint",
                table: "RevokedWorkerCertificates",
                column: "Thumbprint",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Routes_SiteId",
                table: "Routes",
                column: "SiteId");

            migrationBuilder.CreateIndex(
                name: "IX_ServiceAccounts_ClientId",
                table: "ServiceAccounts",
                column: "ClientId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ServiceAccounts_OrganizationId",
                table: "ServiceAccounts",
                column: "OrganizationId");

            // With this index, adding a second binding for the same site and host name fails.
            // Replacing a binding means updating or deleting the existing row first.
            migrationBuilder.CreateIndex(
                name: "IX_SiteCertificateBindings_SiteId_HostName",
                table: "SiteCertificateBindings",
                columns: new[] { "SiteId", "HostName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Sites_OrganizationId",
                table: "Sites",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Sites_RegionId",
                table: "Sites",
                column: "RegionId");

            // SiteId leads this index, so it also serves the cascade from Sites and lookups of one
            // site's authorities.
            migrationBuilder.CreateIndex(
                name: "IX_UpstreamCertificateAuthorities_SiteId_ThumbprintSha256",
                table: "UpstreamCertificateAuthorities",
                columns: new[] { "SiteId", "ThumbprintSha256" },
                unique: true);

            // The index is not unique, so it speeds lookups by email but does not stop two users
            // from sharing an address.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                table: "Users",
                column: "Email");

            // The index is also not unique. A lookup by ExternalSub may return several rows,
            // including many with null.
            migrationBuilder.CreateIndex(
                name: "IX_Users_ExternalSub",
                table: "Users",
                column: "ExternalSub");

            migrationBuilder.CreateIndex(
                name: "IX_Users_OrganizationId",
                table: "Users",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkerCertificates_OrganizationId",
                table: "WorkerCertificates",
                column: "OrganizationId");

            // Thumbprint is unique across all worker certificates in every organization, so
            // issuing a certificate with a thumbprint already stored fails.
            migrationBuilder.CreateIndex(
                name: "IX_WorkerCertificates_Thumbprint",
                table: "WorkerCertificates",
                column: "Thumbprint",
                unique: true);

            // WorkerId comes first, so the index serves lookups of one worker's certificates and
            // can return them ordered by NotAfter. A lookup by NotAfter alone cannot use it as a
            // prefix.
            migrationBuilder.CreateIndex(
                name: "IX_WorkerCertificates_WorkerId_NotAfter",
                table: "WorkerCertificates",
                columns: new[] { "WorkerId", "NotAfter" });

            migrationBuilder.CreateIndex(
                name: "IX_Workers_OrganizationId",
                table: "Workers",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_Workers_RegionId",
                table: "Workers",
                column: "RegionId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are not dropped separately, because dropping a table removes its indexes
            // with it. The tables dropped first are referenced by no other table.
            migrationBuilder.DropTable(
                name: "AcmeAccounts");

            migrationBuilder.DropTable(
                name: "AuditEvents");

            // CertificateVersions is dropped before Certificates, which it references.
            migrationBuilder.DropTable(
                name: "CertificateVersions");

            // Destinations must go before Clusters, which it references.
            migrationBuilder.DropTable(
                name: "Destinations");

            // JoinTokens goes early because it references both Organizations and Regions.
            migrationBuilder.DropTable(
                name: "JoinTokens");

            migrationBuilder.DropTable(
                name: "NotificationOutbox");

            migrationBuilder.DropTable(
                name: "RevokedWorkerCertificates");

            migrationBuilder.DropTable(
                name: "Routes");

            migrationBuilder.DropTable(
                name: "SiteCertificateBindings");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            migrationBuilder.DropTable(
                name: "WorkerCertificates");

            // Workers references Organizations and Regions, so it must be gone before those two
            // are dropped.
            migrationBuilder.DropTable(
                name: "Workers");

            // UpstreamCertificateAuthorities must go before Sites.
            migrationBuilder.DropTable(
                name: "UpstreamCertificateAuthorities");

            // RegionPublicIpAddresses must go before Regions.
            migrationBuilder.DropTable(
                name: "RegionPublicIpAddresses");

            migrationBuilder.DropTable(
                name: "ServiceAccounts");

            migrationBuilder.DropTable(
                name: "Users");

            // Certificates can only go once CertificateVersions, its one referencing table, is
            // gone.
            migrationBuilder.DropTable(
                name: "Certificates");

            // Clusters can only go once Destinations is gone.
            migrationBuilder.DropTable(
                name: "Clusters");

            // Sites can only go once Clusters, Routes and UpstreamCertificateAuthorities, the
            // three tables that reference it, are gone.
            migrationBuilder.DropTable(
                name: "Sites");

            // Organizations is dropped only after all ten tables with a foreign key to it.
            // Dropping it also removes the seeded row.
            migrationBuilder.DropTable(
                name: "Organizations");

            // Regions goes last, after JoinTokens, RegionPublicIpAddresses, Sites and Workers, the
            // four tables that reference it.
            migrationBuilder.DropTable(
                name: "Regions");
        }
    }
}
