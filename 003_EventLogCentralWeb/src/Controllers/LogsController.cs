/*
 * Serves GET logs/latest by finding the newest W*.log file in the content root's logs folder and
 * returning its last 5000 lines as plain text, or 404 when the folder or any matching file is
 * missing.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace EventLogCentral.Web.Controllers;

[Route("logs")]
public class LogsController : Controller
{
    private readonly IWebHostEnvironment _env;

    public LogsController(IWebHostEnvironment env)
    {
        _env = env;
    }

    [HttpGet("latest")]
    public IActionResult Latest()
    {
        var logsDir = Path.Combine(_env.ContentRootPath, "logs");
        if (!Directory.Exists(logsDir))
            return NotFound("Logs directory not found.");

        // Newest means latest LastWriteTime, and on a tie the sort keeps the order GetFiles
        // returned.
        var latestLog = new DirectoryInfo(logsDir)
            .GetFiles("W*.log")
            .OrderByDescending(f => f.LastWriteTime)
            .FirstOrDefault();

        if (latestLog == null)
            return NotFound("No log files found.");

        // Open with FileShare.ReadWrite to avoid lock conflicts with Serilog
        using var stream = new FileStream(latestLog.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);

        // Read last 5000 lines
        var lines = new List<string>();
        // Every line is read into memory first, and the tail is taken afterwards.
        while (!reader.EndOfStream)
        {
            lines.Add(reader.ReadLine() ?? "");
        }

        // A file with fewer than 5000 lines is returned whole.
        var lastLines = lines.TakeLast(5000);
        return Content(string.Join(Environment.NewLine, lastLines), "text/plain");
    }
}
