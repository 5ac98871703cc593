using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace EventLogCentral.Web.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverts InitialCreate by dropping every table it made. The order matters:
            // tables holding foreign keys are dropped before the tables they reference, so no drop
            // fails on a live constraint.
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

            // Identity's roles and users go only after the claim, login, role and token tables
            // that point to them are gone.
            migrationBuilder.DropTable("AspNetRoles");

            migrationBuilder.DropTable("AspNetUsers");

            migrationBuilder.DropTable("WindowsEventLogs");

            // Rule sets outlive the audit tables above; Groups and Targets, referenced most
            // widely, are dropped last.
            migrationBuilder.DropTable("GroupAuditRuleSets");

            migrationBuilder.DropTable("Clients");

            migrationBuilder.DropTable("GroupAuditPolicies");

            migrationBuilder.DropTable("Groups");

            migrationBuilder.DropTable("Targets");
        }
    }
}
