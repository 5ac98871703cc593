#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EventLogCentral.Web.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
