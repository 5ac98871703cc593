using EventLogCentral.Web.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace EventLogCentral.Web.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260801000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
