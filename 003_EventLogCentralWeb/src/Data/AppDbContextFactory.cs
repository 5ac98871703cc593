/*
 * Lets EF Core design-time tools such as migrations build an AppDbContext without starting the web
 * host, using a SQLite file in a data folder under the app's base directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.IO;

namespace EventLogCentral.Web.Data;

public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
  public AppDbContext CreateDbContext(string[] args)
  {
    Console.WriteLine("🔥 DESIGN TIME FACTORY CALLED 🔥");

    // Берём только текущую папку, обрезаем любые конечные слэши
    var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    var dataDir = Path.Combine(baseDir, "data");
    // SQLite does not create missing folders, so the folder must exist before a connection opens.
    Directory.CreateDirectory(dataDir); // создаём, если нет

    // Полный путь к базе
    var dbPath = Path.Combine(dataDir, "eventlogcentral.db");

    var options = new DbContextOptionsBuilder<AppDbContext>()
        .UseSqlite($"Data Source={dbPath}")
        .Options;

    return new AppDbContext(options);
  }
}
