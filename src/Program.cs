using OMTPlayer.Api;
using OMTPlayer.Hubs;
using OMTPlayer.Models;
using OMTPlayer.Services;
using Serilog;
using System.Diagnostics;
#if WINDOWS
using System.Drawing;
#endif
using System.Net.WebSockets;
#if WINDOWS
using System.Windows.Forms;
#endif

internal class Program
{
    private static void Main(string[] args)
    {
        // Check for native libraries before anything else
        var dllDir = AppContext.BaseDirectory;
        var omtnetPath = Path.Combine(dllDir, "libomtnet.dll");
        var vmxPath = Path.Combine(dllDir, "libvmx.dll");

        if (!File.Exists(omtnetPath) || !File.Exists(vmxPath))
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine();
            Console.WriteLine("  ⚠  WARNING: OMT libraries not found!");
            Console.WriteLine();
            Console.WriteLine("  Expected files in output directory:");
            Console.WriteLine("    " + omtnetPath);
            Console.WriteLine("    " + vmxPath);
            Console.WriteLine();
            Console.WriteLine("  Download from: https://github.com/openmediatransport/libomtnet/releases");
            Console.WriteLine("  Place them in the libs\\ folder and rebuild, or copy them next to the exe.");
            Console.WriteLine();
            Console.WriteLine("  The server will start in OFFLINE MODE (no OMT source discovery).");
            Console.WriteLine();
            Console.ResetColor();
        }
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile("appsettings.json", optional: true);

        // File logging path: %LOCALAPPDATA%\OMTMonitor\logs\omt-.log
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OMTMonitor", "logs", "omt-.log");

        builder.Host.UseSerilog((ctx, cfg) => cfg
            .ReadFrom.Configuration(ctx.Configuration)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: logPath,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

        builder.WebHost.UseUrls("http://0.0.0.0:5280");

        // Services
        builder.Services.AddSingleton<DiscoveryService>();
        builder.Services.AddSingleton<ReceiverService>();
        builder.Services.AddSingleton<WebSocketHub>();
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            p.SetIsOriginAllowed(_ => true).AllowAnyMethod().AllowAnyHeader()));

        var app = builder.Build();

        app.UseSerilogRequestLogging();

        // Catch any unhandled exception in the pipeline
        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled exception in request pipeline");
                ctx.Response.StatusCode = 500;
                await ctx.Response.WriteAsync("Internal server error");
            }
        });

        // The control API and /ws have no sign-in: refuse calls that other sites' pages make
        app.Use(async (ctx, next) =>
        {
            var origin = ctx.Request.Headers.Origin.ToString();
            if (origin != "" && !IsLocalOrigin(origin, ctx.Request.Host.Value))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            await next();
        });

        // Serve static web files
        app.UseCors();
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                ctx.Context.Response.Headers["Pragma"] = "no-cache";
            }
        });

        // WebSocket
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        app.Map("/ws", async (HttpContext ctx, WebSocketHub hub) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("WebSocket connection required");
                return;
            }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.HandleAsync(ctx, ws);
        });

        app.MapAllEndpoints();

        var logger = app.Services.GetRequiredService<ILogger<Program>>();
        logger.LogInformation("");
        logger.LogInformation("  ╔═══════════════════════════════════╗");
        logger.LogInformation("  ║     OMT Monitor for Windows       ║");
        logger.LogInformation("  ╚═══════════════════════════════════╝");
        logger.LogInformation("");
        logger.LogInformation("  Web UI:    http://localhost:5280");
        logger.LogInformation("  WebSocket: ws://localhost:5280/ws");
        logger.LogInformation("  REST API:  http://localhost:5280/api/");
        logger.LogInformation("  MJPEG:     http://localhost:5280/api/stream/{{sourceId}}");
        logger.LogInformation("");
        logger.LogInformation("  OMT Protocol: TCP 6400-6600");
        logger.LogInformation("  Discovery:    DNS-SD (UDP 5353)");
        logger.LogInformation("  Codec:        VMX via libvmx.dll");
        logger.LogInformation("  Audio:        WASAPI playback via NAudio");
        logger.LogInformation("");

#if WINDOWS
        // ── System tray icon (WinForms STA thread) ────────────────────────────
        var trayThread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();

                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                var trayIcon = new NotifyIcon
                {
                    Icon = exePath is not null ? Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application : SystemIcons.Application,
                    Text = "OMT Monitor — http://localhost:5280",
                    ContextMenuStrip = new ContextMenuStrip(),
                    Visible = true
                };

                trayIcon.ContextMenuStrip.Items.Add("Open OMT Monitor", null, (_, _) => OpenBrowser());
                trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
                trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) =>
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                    Environment.Exit(0);
                });
                trayIcon.DoubleClick += (_, _) => OpenBrowser();

                // WinForms message pump — required to keep the tray icon alive
                Application.Run(new ApplicationContext());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "System tray thread error");
            }
        })
        {
            IsBackground = true,
            Name = "TrayThread"
        };
        trayThread.SetApartmentState(ApartmentState.STA);
        trayThread.Start();
#endif

        // Open browser on launch
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            OpenBrowser();
        });

        app.Run();
    }

    internal static void OpenBrowser()
    {
        try { Process.Start(new ProcessStartInfo("http://localhost:5280") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Debug(ex, "Failed to open browser"); }
    }

    // A page on this machine, or the monitor's own page under whatever address it was opened
    private static bool IsLocalOrigin(string origin, string? host) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && (uri.IsLoopback || uri.Authority == host);

}
