/*
 * Startup for the central web console: Serilog with console output and a daily rolling file under
 * logs, an SQLite AppDbContext that also holds the Identity stores, Razor Pages, controllers and a
 * scoped GroupConfigBuilder. Before serving requests it applies migrations, then seeds default
 * groups, Windows event logs and security audit policies in that order.
 */
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using EventLogCentral.Web.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseSerilog((context, config) => config
    .ReadFrom.Configuration(context.Configuration)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(context.HostingEnvironment.ContentRootPath, "logs", "Web-.log"),
        rollingInterval: RollingInterval.Day, shared: true));

// A relative database path is taken from the content root; SQLite does not create folders.
var connection = new SqliteConnectionStringBuilder(builder.Configuration.GetConnectionString("DefaultConnection"));
// Path.Combine returns a rooted second part unchanged, so absolute paths pass through and
// "Data/app.db" lands under the content root.
connection.DataSource = Path.Combine(builder.Environment.ContentRootPath, connection.DataSource);
Directory.CreateDirectory(Path.GetDirectoryName(connection.DataSource)!);

builder.Services.AddDbContext<AppDbContext>(options => options.UseSqlite(connection.ToString()));
builder.Services.AddDefaultIdentity<ApplicationUser>(options => options.SignIn.RequireConfirmedAccount = false)
    .AddEntityFrameworkStores<AppDbContext>();
builder.Services.AddRazorPages();
builder.Services.AddControllers();
builder.Services.AddScoped<GroupConfigBuilder>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // Migrate runs before the seeders so they find the current schema.
    db.Database.Migrate();
    await DbSeeder.SeedDefaultGroupsAsync(db);
    await DbSeeder.SeedDefaultWindowsEventLogsAsync(db, scope.ServiceProvider);
    await DbSeeder.SeedSecurityAuditPoliciesAsync(db, scope.ServiceProvider);
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}

app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.MapRazorPages();
app.MapControllers();

app.Run();

public partial class Program { }
