/*
 * Builds the whole SQLite schema for the web application in one step and removes it again. Up
 * creates every table with its primary key and foreign keys, then adds all secondary indexes once
 * the tables exist. Each table that others point at is created before the tables that reference
 * it, so every foreign key names a table that is already there. Down drops the same tables in the
 * reverse direction, removing each referencing table before the table it refers to. Guids,
 * DateTimes and DateTimeOffsets are stored as TEXT and bools and ints as INTEGER, which is how the
 * SQLite provider maps them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace EventLogCentral.Web.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Holds only an autoincrementing key. The Sqlite:Autoincrement annotation, used on
            // every int key in this migration, makes the column INTEGER PRIMARY KEY AUTOINCREMENT,
            // so SQLite never reuses the id of a deleted row: after rows 1 to 5 exist and row 5 is
            // deleted, the next insert still gets 6.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Id);
                });

            // Role rows in the ASP.NET Core Identity layout. Id is TEXT with no default or
            // generator, so the application must set each key before inserting. The maxLength of
            // 256 is kept in the model, but a SQLite TEXT column does not limit length.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Account rows in the ASP.NET Core Identity layout, with password hash, lockout and
            // two-factor state. The boolean flags and AccessFailedCount are non-null INTEGER
            // columns, so every insert must give them a value. LockoutEnd is a nullable
            // DateTimeOffset stored as TEXT, where null means no lockout end is recorded.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Like AppSettings, this table has nothing but its autoincrementing key.
            migrationBuilder.CreateTable(
                name: "ClientConfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientConfigs", x => x.Id);
                });

            // Versioned JSON payloads, one per group and component, because of the unique index on
            // GroupId and Component created further down. GroupId has no foreign key here, so the
            // database does not tie these rows to Groups, and deleting a group leaves them in
            // place.
            migrationBuilder.CreateTable(
                name: "GroupConfigPayloads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Component = table.Column<string>(type: "TEXT", nullable: false),
                    JsonPayload = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadHash = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false),
                    LastUpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupConfigPayloads", x => x.Id);
                });

            // File audit rules for a group. The operation list and the include and exclude
            // patterns are each kept as nullable JSON text rather than as child tables. Like the
            // payload table above, GroupId carries no foreign key.
            migrationBuilder.CreateTable(
                name: "GroupFileAuditRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Recursive = table.Column<bool>(type: "INTEGER", nullable: false),
                    OperationsJson = table.Column<string>(type: "TEXT", nullable: true),
                    IncludePatternsJson = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludePatternsJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupFileAuditRules", x => x.Id);
                });

            // An autoincrementing key paired with an instance Guid and the time it was created.
            migrationBuilder.CreateTable(
                name: "ServerState",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InstanceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerState", x => x.Id);
                });

            // Connection settings for a destination: host, port and protocol, plus TLS material.
            // CaCert, ClientCert, ClientKey and ServerName are nullable text, while the MutualTls
            // and VerifyServerCert flags are required. Groups.SenderId points at rows here, so
            // this table must exist before Groups.
            migrationBuilder.CreateTable(
                name: "Targets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastUpdated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Protocol = table.Column<string>(type: "TEXT", nullable: false),
                    CaCert = table.Column<string>(type: "TEXT", nullable: true),
                    MutualTls = table.Column<bool>(type: "INTEGER", nullable: false),
                    ClientCert = table.Column<string>(type: "TEXT", nullable: true),
                    ClientKey = table.Column<string>(type: "TEXT", nullable: true),
                    VerifyServerCert = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServerName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Targets", x => x.Id);
                });

            // Parent table for EventLogFields. LogName is required but has no unique index, so the
            // same name can appear in several rows.
            migrationBuilder.CreateTable(
                name: "WindowsEventLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LogName = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WindowsEventLogs", x => x.Id);
                });

            // Claims attached to a role. The int key autoincrements, and RoleId links each claim
            // to its role.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // ON DELETE CASCADE means deleting a role also deletes all of its claims.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Claims attached to a user, built the same way as the role claims above.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Deleting a user also deletes all of that user's claims.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderKey = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the provider and provider key pair, not UserId. One external
                    // identity can therefore be linked to at most one account, while one account
                    // can hold several logins from different providers.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // Deleting a user removes every external login linked to it.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles that has no column of its own beyond the two ids.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key rejects a second row for the same user and role, so a role
                    // cannot be assigned twice to the same user.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Both foreign keys cascade, so deleting either the role or the user removes
                    // the link row. No manual cleanup is needed before either delete.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stored token values for a user, with a nullable Value column.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "TEXT", nullable: false),
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The three-column key allows one value per user, provider and token name.
                    // Storing a token again under the same triple must update the existing row,
                    // because a second insert violates the key.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Groups have a Guid key supplied by the application. Name is limited to 200 in the
            // model and is unique through IX_Groups_Name. SenderId is nullable, so a group may
            // have no target.
            migrationBuilder.CreateTable(
                name: "Groups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EventConfigJson = table.Column<string>(type: "TEXT", nullable: true),
                    SenderId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.Id);
                    // No onDelete is given, so the action is NO ACTION. A Targets row that a
                    // group's SenderId still names cannot be deleted while foreign keys are
                    // enforced, so the group must be cleared or repointed first.
                    table.ForeignKey(
                        name: "FK_Groups_Targets_SenderId",
                        column: x => x.SenderId,
                        principalTable: "Targets",
                        principalColumn: "Id");
                });

            // Field definitions that belong to a WindowsEventLogs row through a required
            // WindowsEventLogId.
            migrationBuilder.CreateTable(
                name: "EventLogFields",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    WindowsEventLogId = table.Column<int>(type: "INTEGER", nullable: false),
                    FieldName = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    DataType = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventLogFields", x => x.Id);
                    // With NO ACTION, a WindowsEventLogs row that still has fields cannot be
                    // deleted until those fields are removed.
                    table.ForeignKey(
                        name: "FK_EventLogFields_WindowsEventLogs_WindowsEventLogId",
                        column: x => x.WindowsEventLogId,
                        principalTable: "WindowsEventLogs",
                        principalColumn: "Id");
                });

            // Each registered client has a machine name, an ApiKey, the group it belongs to, and
            // its registration and last-seen times. LastPolicyUpdateUtc is nullable, so a client
            // may have no recorded policy update. MachineName is unique through
            // IX_Clients_MachineName.
            migrationBuilder.CreateTable(
                name: "Clients",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    MachineName = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    IP = table.Column<string>(type: "TEXT", nullable: true),
                    ApiKey = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RegisteredAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastPolicyUpdateUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clients", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Clients_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Audit policies for a group. LogSource and RuleType have model lengths of 64 and 16,
            // and EventIds is optional free text. This table heads the chain policy, then rule
            // set, then condition built by the next tables.
            migrationBuilder.CreateTable(
                name: "GroupAuditPolicies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    LogSource = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RuleType = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    EventIds = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupAuditPolicies", x => x.Id);
                    // NO ACTION means a group cannot be deleted while any policy still refers to
                    // it.
                    table.ForeignKey(
                        name: "FK_GroupAuditPolicies_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id");
                });

            // Event log settings per group, with optional include and exclude id lists and exclude
            // descriptions stored as text. The GroupId index is not unique, so a group can hold
            // several rows, even for the same LogName.
            migrationBuilder.CreateTable(
                name: "GroupEventLogConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LogName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeEventIds = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludeEventIds = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludeDescriptions = table.Column<string>(type: "TEXT", nullable: true),
                    LastUpdated = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupEventLogConfigs", x => x.Id);
                    // Like the policies, these rows block deletion of their group until they are
                    // removed.
                    table.ForeignKey(
                        name: "FK_GroupEventLogConfigs_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id");
                });

            // Log entries stamped with a time and a required message. ClientId and GroupId are
            // both nullable, so an entry can belong to a client, a group, both or neither.
            migrationBuilder.CreateTable(
                name: "GroupAuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupAuditLogs", x => x.Id);
                    // A client that entries still refer to cannot be deleted. Entries whose
                    // ClientId is null are not checked against Clients.
                    table.ForeignKey(
                        name: "FK_GroupAuditLogs_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id");
                    // The same rule holds for groups. This table therefore has to be cleaned up
                    // before a referenced client or group can be deleted.
                    table.ForeignKey(
                        name: "FK_GroupAuditLogs_Groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "Groups",
                        principalColumn: "Id");
                });

            // Middle level between a policy and its conditions. Each row holds only its own Guid
            // and the PolicyId it belongs to.
            migrationBuilder.CreateTable(
                name: "GroupAuditRuleSets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PolicyId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupAuditRuleSets", x => x.Id);
                    // A policy cannot be deleted while rule sets still refer to it.
                    table.ForeignKey(
                        name: "FK_GroupAuditRuleSets_GroupAuditPolicies_PolicyId",
                        column: x => x.PolicyId,
                        principalTable: "GroupAuditPolicies",
                        principalColumn: "Id");
                });

            // One comparison in a rule set, made of a field name, an operator and a required
            // value, with model lengths of 128 and 32 on the first two.
            migrationBuilder.CreateTable(
                name: "GroupAuditConditions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RuleSetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Field = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Operator = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GroupAuditConditions", x => x.Id);
                    // Because none of the links in this chain cascade, removing a group's audit
                    // setup must go bottom-up. Conditions are deleted first, then rule sets, then
                    // policies, and only then the group.
                    table.ForeignKey(
                        name: "FK_GroupAuditConditions_GroupAuditRuleSets_RuleSetId",
                        column: x => x.RuleSetId,
                        principalTable: "GroupAuditRuleSets",
                        principalColumn: "Id");
                });

            // Indexes are added only after all tables exist. Most of them cover a foreign key
            // column, so lookups of a parent's children, and the key checks SQLite runs when a
            // parent row is deleted, do not scan the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName, so two roles cannot share a normalized name. SQLite treats
            // NULLs as distinct in a unique index, so several roles with a null NormalizedName are
            // still accepted.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // EmailIndex is not unique, so the schema lets two accounts share the same normalized
            // email.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique on NormalizedUserName, so a second account with the same normalized user name
            // fails on insert. As with role names, multiple NULLs are allowed.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Clients_GroupId",
                table: "Clients",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Clients_Id",
                table: "Clients",
                column: "Id");

            // Covers Id and ApiKey together, so a query that filters on both can be answered from
            // this index.
            migrationBuilder.CreateIndex(
                name: "IX_Clients_Id_ApiKey",
                table: "Clients",
                columns: new[] { "Id", "ApiKey" });

            // Unique on MachineName, so registering a second client with the same name fails with
            // a constraint error. No collation is given, so SQLite compares with BINARY, and names
            // that differ only in letter case, such as "PC1" and "pc1", count as different.
            migrationBuilder.CreateIndex(
                name: "IX_Clients_MachineName",
                table: "Clients",
                column: "MachineName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EventLogFields_WindowsEventLogId",
                table: "EventLogFields",
                column: "WindowsEventLogId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupAuditConditions_RuleSetId",
                table: "GroupAuditConditions",
                column: "RuleSetId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupAuditLogs_ClientId",
                table: "GroupAuditLogs",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupAuditLogs_GroupId",
                table: "GroupAuditLogs",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupAuditPolicies_GroupId",
                table: "GroupAuditPolicies",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_GroupAuditRuleSets_PolicyId",
                table: "GroupAuditRuleSets",
                column: "PolicyId");

            // Unique over the pair, so for one group the rows (G, "A") and (G, "B") can coexist,
            // but a second (G, "A") is rejected. Storing a new version of a component must
            // therefore update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_GroupConfigPayloads_GroupId_Component",
                table: "GroupConfigPayloads",
                columns: new[] { "GroupId", "Component" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GroupEventLogConfigs_GroupId",
                table: "GroupEventLogConfigs",
                column: "GroupId");

            // Group names are unique with the same case-sensitive BINARY comparison as machine
            // names.
            migrationBuilder.CreateIndex(
                name: "IX_Groups_Name",
                table: "Groups",
                column: "Name",
                unique: true);

            // Index on SenderId, used both to find the groups that use a target and to check
            // references when a target is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Groups_SenderId",
                table: "Groups",
                column: "SenderId");
        }


        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references, and tables that only reference others, are dropped
            // first. Each principal table is dropped only after every table pointing at it is
            // gone, so the drops follow the foreign keys in reverse.
            migrationBuilder.DropTable("AppSettings");

            migrationBuilder.DropTable("AspNetRoleClaims");

            migrationBuilder.DropTable("AspNetUserClaims");

            migrationBuilder.DropTable("AspNetUserLogins");

            migrationBuilder.DropTable("AspNetUserRoles");

            migrationBuilder.DropTable("AspNetUserTokens");

            migrationBuilder.DropTable("ClientConfigs");

            migrationBuilder.DropTable("EventLogFields");

            migrationBuilder.DropTable("GroupAuditConditions");

            migrationBuilder.DropTable("GroupAuditLogs");

            migrationBuilder.DropTable("GroupConfigPayloads");

            migrationBuilder.DropTable("GroupEventLogConfigs");

            migrationBuilder.DropTable("GroupFileAuditRules");

            migrationBuilder.DropTable("ServerState");

            // The two Identity principal tables are dropped only after all five tables that hold
            // role or user keys have been dropped above.
            migrationBuilder.DropTable("AspNetRoles");

            migrationBuilder.DropTable("AspNetUsers");

            // EventLogFields was dropped earlier, so nothing refers to this table any more.
            migrationBuilder.DropTable("WindowsEventLogs");

            // The conditions that referenced rule sets are already gone, so rule sets can be
            // dropped now.
            migrationBuilder.DropTable("GroupAuditRuleSets");

            // Clients must wait until GroupAuditLogs is dropped, because that table refers to it.
            migrationBuilder.DropTable("Clients");

            // Policies are dropped only after the rule sets that pointed at them.
            migrationBuilder.DropTable("GroupAuditPolicies");

            // Groups goes after Clients, policies, event log configs and audit logs, since all of
            // them referred to it.
            migrationBuilder.DropTable("Groups");

            // Targets is dropped last, because Groups.SenderId referred to it until Groups was
            // dropped.
            migrationBuilder.DropTable("Targets");
        }
    }
}
