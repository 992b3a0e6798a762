/*
 * Registers the player's HTTP routes under /api. Source listing and lookup go to discovery.
 * Connect, disconnect and stats go to the receiver. An MJPEG stream and a single-frame snapshot
 * subscribe to the receiver's VideoFrame event. There is also a config and health report, a
 * /api/remote group that forwards named commands through the WebSocket hub, and a shutdown
 * trigger. Routes taking a source ID check it with ValidateSourceId before calling a service. The
 * stream and snapshot handlers detach their frame handler in finally, so an ended request leaves
 * nothing attached to the event.
 */
using System.Net.WebSockets;
using OMTPlayer.Hubs;
using OMTPlayer.Models;
using OMTPlayer.Services;

namespace OMTPlayer.Api;

public static class Endpoints
{
    /// <summary>
    /// Upper bound on a source ID's length in characters. Longer IDs get a 400 before any service
    /// is called.
    /// </summary>
    internal const int MaxSourceIdLength = 512;

    /// <summary>
    /// True only for a non-null, non-empty string of at most MaxSourceIdLength characters: 512
    /// characters pass and 513 fail. It does not check that the source exists.
    /// </summary>
    internal static bool ValidateSourceId(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= MaxSourceIdLength;

    /// <summary>
    /// Extension method called on the built app. Every route below hangs off this /api group or its
    /// /remote subgroup, so paths are relative to it.
    /// </summary>
    public static void MapAllEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // GET /api/sources
        api.MapGet("/sources", (DiscoveryService disc) =>
        {
            var sources = disc.GetSources();
            // Wraps the list with its count, e.g. three sources give { count: 3, sources: [...] }.
            return Results.Ok(new { count = sources.Count, sources });
        });

        // GET /api/sources/{id}
        api.MapGet("/sources/{id}", (string id, DiscoveryService disc) =>
        {
            if (!ValidateSourceId(id)) return Results.BadRequest(new { error = "Invalid source ID" });
            var source = disc.GetSource(id);
            // A null lookup becomes a 404 with an empty body. Otherwise the SourceInfo is
            // serialized as is.
            return source is null ? Results.NotFound() : Results.Ok(source);
        });

        // POST /api/connect
        api.MapPost("/connect", (ConnectRequest req, ReceiverService recv) =>
        {
            if (!ValidateSourceId(req.SourceId))
                return Results.BadRequest(new { success = false, error = "Invalid source ID" });
            // The whole request is passed along with its ID. A false result is reported as a 400,
            // not a server error.
            var success = recv.Connect(req.SourceId, req);
            return success
                ? Results.Ok(new { connected = true, req.SourceId })
                : Results.BadRequest(new { success = false, error = "Failed to connect" });
        });

        // POST /api/disconnect/{id}
        api.MapPost("/disconnect/{id}", (string id, ReceiverService recv) =>
        {
            if (!ValidateSourceId(id)) return Results.BadRequest(new { error = "Invalid source ID" });
            // Disconnect returns nothing that is checked, so this replies 200 for any
            // valid-looking ID.
            recv.Disconnect(id);
            return Results.Ok(new { disconnected = true, sourceId = id });
        });

        // GET /api/stats - all connections
        api.MapGet("/stats", (ReceiverService recv) =>
        {
            return Results.Ok(recv.GetAllStats());
        });

        // GET /api/stats/{id}
        api.MapGet("/stats/{id}", (string id, ReceiverService recv) =>
        {
            if (!ValidateSourceId(id)) return Results.BadRequest(new { error = "Invalid source ID" });
            var stats = recv.GetStats(id);
            return stats is null ? Results.NotFound() : Results.Ok(stats);
        });

        // GET /api/stream/{id} - MJPEG multipart stream
        api.MapGet("/stream/{id}", async (string id, HttpContext ctx, ReceiverService recv) =>
        {
            if (!ValidateSourceId(id))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("Invalid source ID");
                return;
            }
            // Only a source already connected through the receiver can be streamed. This route
            // never connects on its own.
            if (!recv.IsConnected(id))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync("Source not connected");
                return;
            }

            // With multipart/x-mixed-replace, the browser replaces each part with the next one.
            // The boundary name must match the --omtframe marker written before every frame below.
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=omtframe";
            ctx.Response.Headers.CacheControl = "no-cache, no-store";
            ctx.Response.Headers.Connection = "keep-alive";

            var ct = ctx.RequestAborted;
            // Bounded to three frames, so a slow client holds at most three JPEGs. The handler
            // drops older ones instead of blocking the receiver.
            var queue = new System.Collections.Concurrent.BlockingCollection<byte[]>(boundedCapacity: 3);

            // Called for every source's frames and keeps only those for this route's id. When the
            // queue is full, it takes out the oldest entries before adding, so the client always
            // gets the newest frames.
            void OnFrame(string sid, byte[] jpeg, long _ts)
            {
                if (sid != id || queue.IsAddingCompleted) return;
                while (queue.Count >= queue.BoundedCapacity) queue.TryTake(out _);
                // TryAdd with no timeout returns false at once if the queue refilled in between.
                // In that case this frame is simply lost.
                try { queue.TryAdd(jpeg); }
                catch (InvalidOperationException) { } // the stream ended since the check above
            }

            // Attached only after the queue exists and the headers are set. The finally block
            // detaches it on every exit path.
            recv.VideoFrame += OnFrame;
            try
            {
                var lastFrame = DateTime.UtcNow;
                while (!ct.IsCancellationRequested)
                {
                    byte[]? jpeg;
                    // Waits up to 200 ms per try so the idle check can run. Cancelling ct throws
                    // OperationCanceledException, which is caught below as a normal client
                    // disconnect.
                    if (!queue.TryTake(out jpeg, 200, ct))
                    {
                        // lastFrame starts when the loop begins. A source that never sends a frame
                        // ends the response after just over 30 s, which is about 150 empty 200 ms
                        // waits.
                        if ((DateTime.UtcNow - lastFrame).TotalSeconds > 30)
                            break; // No frames for 30s, disconnect
                        continue;
                    }
                    lastFrame = DateTime.UtcNow;
                    // Each part is a CRLF, the boundary, its own Content-Type and Content-Length,
                    // then a blank line. A 45000-byte frame gets "Content-Length: 45000".
                    var header = $"\r\n--omtframe\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n";
                    await ctx.Response.WriteAsync(header, ct);
                    await ctx.Response.Body.WriteAsync(jpeg, ct);
                    // Flushing after each frame sends it right away instead of waiting for the
                    // response buffer to fill.
                    await ctx.Response.Body.FlushAsync(ct);
                    jpeg = null; // Encourage GC reclaim
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                recv.VideoFrame -= OnFrame;
                // After this, a late OnFrame call returns at its IsAddingCompleted check or hits
                // the caught exception, so nothing more is queued.
                queue.CompleteAdding();
            }
        });

        // GET /api/snapshot/{id} - single JPEG frame
        api.MapGet("/snapshot/{id}", async (string id, HttpContext ctx, ReceiverService recv) =>
        {
            if (!ValidateSourceId(id))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("Invalid source ID");
                return;
            }
            if (!recv.IsConnected(id))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync("Source not connected");
                return;
            }

            // The first matching frame completes this task. TrySetResult keeps frames arriving
            // before unsubscription from throwing.
            var tcs = new TaskCompletionSource<byte[]>();
            // After 5000 ms the token fires and the registration cancels the task. The await then
            // throws TaskCanceledException, which becomes a 504.
            using var cts = new CancellationTokenSource(5000); // 5s timeout

            // TrySetCanceled does nothing if a frame already completed the task, so a late timeout
            // cannot replace the result.
            cts.Token.Register(() => tcs.TrySetCanceled());

            void OnFrame(string sid, byte[] jpeg, long _ts)
            {
                if (sid == id) tcs.TrySetResult(jpeg);
            }

            recv.VideoFrame += OnFrame;
            try
            {
                // The frame is written whole as a plain image/jpeg body, with no multipart
                // boundary.
                var jpeg = await tcs.Task;
                ctx.Response.ContentType = "image/jpeg";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.Body.WriteAsync(jpeg);
            }
            catch (TaskCanceledException)
            {
                ctx.Response.StatusCode = 504;
                await ctx.Response.WriteAsync("Timeout");
            }
            finally
            {
                recv.VideoFrame -= OnFrame;
            }
        });

        // GET /api/config - get analytics/config for frontend
        api.MapGet("/config", (Microsoft.Extensions.Configuration.IConfiguration config) =>
        {
            // Missing configuration keys are sent as empty strings rather than null, so the
            // frontend always receives both fields.
            return Results.Ok(new
            {
                analytics = new
                {
                    postHogKey = config["Analytics:PostHogKey"] ?? "",
                    postHogHost = config["Analytics:PostHogHost"] ?? ""
                }
            });
        });

        // GET /api/health - server status
        api.MapGet("/health", (DiscoveryService disc, ReceiverService recv) =>
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "0.0.0";

            // sourcesConnected is the number of sources discovery currently lists. connections is
            // the number of receiver stats entries, so the two can differ. The info block is fixed
            // text.
            return Results.Ok(new
            {
                status = "ok",
                version,
                os = "Windows",
                runtime = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                uptime = DateTime.UtcNow,
                sourcesConnected = disc.GetSources().Count,
                connections = recv.GetAllStats().Count,
                info = new
                {
                    protocol = "Open Media Transport",
                    streaming = "TCP",
                    ports = "6400-6600",
                    discovery = "DNS-SD (UDP 5353) / Discovery Server (TCP 6399)",
                    codec = "VMX",
                    audio = "32-bit float PCM, up to 32 channels @ 48kHz",
                    license = "MIT"
                }
            });
        });

        // === Remote Control endpoints ===
        var remote = api.MapGroup("/remote");

        // POST /api/remote/mute
        remote.MapPost("/mute", async (WebSocketHub hub) =>
        {
            // Remote routes don't act on the player directly. Each awaits the hub sending a named
            // command, sometimes with a payload, then replies with the action name.
            await hub.SendRemoteCommand("mute");
            return Results.Ok(new { success = true, action = "mute" });
        });

        // POST /api/remote/unmute
        remote.MapPost("/unmute", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("unmute");
            return Results.Ok(new { success = true, action = "unmute" });
        });

        // POST /api/remote/volume { "volume": 0-100 }
        remote.MapPost("/volume", async (VolumeRequest req, WebSocketHub hub) =>
        {
            // Out-of-range values are clamped, not rejected: 150 becomes 100 and -5 becomes 0. The
            // clamped value is both sent and echoed back.
            var vol = Math.Clamp(req.Volume, 0, 100);
            await hub.SendRemoteCommand("volume", new { volume = vol });
            return Results.Ok(new { success = true, action = "volume", volume = vol });
        });

        // POST /api/remote/fullscreen - toggle fullscreen
        remote.MapPost("/fullscreen", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("fullscreen");
            return Results.Ok(new { success = true, action = "fullscreen" });
        });

        // POST /api/remote/channels { "channels": "1-2|3-4|1-1|3-3" }
        remote.MapPost("/channels", async (ChannelRequest req, WebSocketHub hub) =>
        {
            // A null value counts as empty and fails. The value must be exactly two integers from
            // 1 to 8 joined by one hyphen: "1-2" and "3-3" pass, while "0-1", "9-9", "1-2-3" and
            // "abc" get a 400. The original string, not the parsed numbers, is forwarded.
            var parts = (req.Channels ?? "").Split('-');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var p) || !int.TryParse(parts[1], out var s) || p < 1 || p > 8 || s < 1 || s > 8)
                return Results.BadRequest(new { error = "Invalid channels. Pair: '1-2', '3-4'. Solo: '1-1', '3-3'. Range 1-8." });
            await hub.SendRemoteCommand("channels", new { channels = req.Channels });
            return Results.Ok(new { success = true, action = "channels", channels = req.Channels });
        });

        // POST /api/remote/source { "sourceId": "<source id or index>" }
        remote.MapPost("/source", async (SourceRequest req, DiscoveryService disc, ReceiverService recv, WebSocketHub hub) =>
        {
            if (!ValidateSourceId(req.SourceId)) return Results.BadRequest(new { error = "Invalid source ID" });
            // Discovery resolves the value as an ID or an index. From here on the resolved
            // source's own Id is used, so a request by index connects and announces the real ID.
            var source = disc.ResolveSourceIdOrIndex(req.SourceId);
            if (source is null)
                return Results.NotFound(new { error = $"Source '{req.SourceId}' not found" });

            // Connects only if not yet connected and ignores Connect's result. The switch command
            // is sent either way.
            if (!recv.IsConnected(source.Id))
                recv.Connect(source.Id, new ConnectRequest { SourceId = source.Id });

            await hub.SendRemoteCommand("source", new { sourceId = source.Id });
            return Results.Ok(new { success = true, action = "source", source.Id, source.FullName });
        });

        // POST /api/remote/disconnect - disconnect current source
        remote.MapPost("/disconnect", async (ReceiverService recv, WebSocketHub hub) =>
        {
            // The command goes out before the receiver drops its connections. ToArray snapshots
            // the IDs, so Disconnect never runs while the live stats are being enumerated.
            await hub.SendRemoteCommand("disconnect");
            foreach (var connId in recv.GetAllStats().Select(s => s.SourceId).ToArray())
                recv.Disconnect(connId);
            return Results.Ok(new { success = true, action = "disconnect" });
        });

        // POST /api/remote/audioOn - enable audio
        remote.MapPost("/audioOn", async (WebSocketHub hub) =>
        {
            // audioOn and audioOff send the same unmute and mute commands as /unmute and /mute.
            // Only the action name in the reply differs.
            await hub.SendRemoteCommand("unmute");
            return Results.Ok(new { success = true, action = "audioOn" });
        });

        // POST /api/remote/audioOff - disable audio
        remote.MapPost("/audioOff", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("mute");
            return Results.Ok(new { success = true, action = "audioOff" });
        });

        // POST /api/remote/audio - toggle audio
        remote.MapPost("/audio", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("audio_toggle");
            return Results.Ok(new { success = true, action = "audio" });
        });

        // POST /api/remote/fullscreenOn - enter fullscreen
        remote.MapPost("/fullscreenOn", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("fullscreen_on");
            return Results.Ok(new { success = true, action = "fullscreenOn" });
        });

        // POST /api/remote/fullscreenOff - exit fullscreen
        remote.MapPost("/fullscreenOff", async (WebSocketHub hub) =>
        {
            await hub.SendRemoteCommand("fullscreen_off");
            return Results.Ok(new { success = true, action = "fullscreenOff" });
        });

        // === Utility endpoints ===

        // POST /api/shutdown - gracefully shut down the server
        api.MapPost("/shutdown", (ReceiverService recv, Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) =>
        {
            // Runs in the background so the 200 reply returns first. The receiver is disposed, the
            // host is asked to stop 300 ms later, and if the process is still running 3 s after
            // that it exits with code 0.
            Task.Run(async () =>
            {
                recv.Dispose();
                await Task.Delay(300);
                lifetime.StopApplication();
                await Task.Delay(3000);
                Environment.Exit(0);
            });
            return Results.Ok(new { status = "shutting_down" });
        });
    }
}
