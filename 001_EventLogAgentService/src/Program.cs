using EventLogAgent.Service.Models;
using Serilog;

namespace EventLogAgent.Service;

public static class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        // Runs as a Windows service there and as a console program elsewhere.
        builder.Services.AddWindowsService(options => options.ServiceName = "EventLogAgent");

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(builder.Environment.ContentRootPath, "logs", "Agent-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        builder.Services.AddSerilog();

        builder.Services.Configure<AgentSettings>(builder.Configuration.GetSection("Agent"));
        builder.Services.AddSingleton(_ => new HttpClient());
        builder.Services.AddHostedService<Worker>();

        builder.Build().Run();
    }
}
