/*
 * Bridges discovery and receiver events to every connected WebSocket client and accepts JSON
 * commands from those clients. HandleAsync registers each socket in a shared dictionary and sends
 * an initial snapshot. It then loops reading text messages, which HandleMessage turns into
 * receiver calls or replies. Events subscribed in the constructor become either camelCase JSON
 * envelopes or binary video/audio packets, and BroadcastRaw pushes them to every registered
 * client. Each client's writes go through its own ClientEntry, which serializes sends and bounds
 * how long one may wait or run.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using OMTPlayer.Api;
using OMTPlayer.Models;
using OMTPlayer.Services;

namespace OMTPlayer.Hubs;

/// <summary>
/// WebSocket hub. Video frames: throttled to 30 FPS via Interlocked-guarded broadcast.
/// Dead clients are removed during broadcast.
/// </summary>
public sealed class WebSocketHub : IDisposable
{
    /// <summary>
    /// Wraps one socket with a one-slot semaphore, since a WebSocket allows only one send in flight
    /// while broadcasts, replies and snapshots can all target the same client at once.
    /// </summary>
    private sealed class ClientEntry : IDisposable
    {
        public WebSocket Socket { get; }
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public ClientEntry(WebSocket socket) => Socket = socket;

        public async Task SendAsync(byte[] data, WebSocketMessageType type)
        {
            if (Socket.State != WebSocketState.Open) return;
            // If another send holds the lock for more than 500 ms, the message is dropped rather
            // than queued.
            if (!await _sendLock.WaitAsync(500)) return;
            try
            {
                // The state is checked again because the socket can close while waiting for the
                // lock. Each send is cancelled after 2 seconds and that cancellation is swallowed,
                // while other send exceptions reach the caller, where BroadcastRaw treats them as
                // a dead client.
                if (Socket.State == WebSocketState.Open)
                    using (var cts = new CancellationTokenSource(2000))
                        await Socket.SendAsync(new ArraySegment<byte>(data), type, endOfMessage: true, cts.Token);
            }
            catch (OperationCanceledException) { }
            finally { _sendLock.Release(); }
        }

        public void Dispose() => _sendLock.Dispose();
    }

    private readonly ConcurrentDictionary<string, ClientEntry> _clients = new();
    private readonly ILogger<WebSocketHub> _logger;
    private readonly DiscoveryService _discovery;
    private readonly ReceiverService _receiver;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    /// <summary>
    /// The handlers are kept in fields so Dispose can unsubscribe the exact same delegate
    /// instances; a fresh lambda would not match and would stay attached.
    /// </summary>
    private readonly Action<List<SourceInfo>> _onSourcesChanged;
    private readonly Action<string, byte[], long> _onVideoFrame;
    private readonly Action<string, byte[], int, int, int, long> _onAudioData;
    private readonly Action<string, float[]> _onAudioLevels;
    private readonly Action<string, ConnectionStats> _onStatsUpdated;
    private readonly Action<string, bool> _onConnectionChanged;
    private readonly Action<string, object> _onAudioDiagnostic;

    public WebSocketHub(ILogger<WebSocketHub> logger, DiscoveryService discovery, ReceiverService receiver)
    {
        _logger = logger;
        _discovery = discovery;
        _receiver = receiver;

        // BroadcastJson returns a Task that these handlers do not await, so the event raiser
        // returns before any client has been written to.
        _onSourcesChanged = (src) => BroadcastJson("sources_updated", src);
        _onVideoFrame = (id, jpeg, ts) => SendVideoFrame(id, jpeg, ts);
        _onAudioData = (id, pcm, sr, ch, spc, ts) => SendAudioData(id, pcm, sr, ch, spc, ts);
        _onAudioLevels = (id, lvl) => BroadcastJson("audio_levels", new { sourceId = id, levels = lvl });
        _onStatsUpdated = (id, s) => BroadcastJson("stats", s);
        _onConnectionChanged = (id, c) => BroadcastJson(c ? "connected" : "disconnected", new { sourceId = id });
        _onAudioDiagnostic = (id, diag) => BroadcastJson("audio_diagnostic", new { sourceId = id, diag });

        _discovery.SourcesChanged += _onSourcesChanged;
        _receiver.VideoFrame += _onVideoFrame;
        _receiver.AudioData += _onAudioData;
        _receiver.AudioLevels += _onAudioLevels;
        _receiver.StatsUpdated += _onStatsUpdated;
        _receiver.ConnectionChanged += _onConnectionChanged;
        _receiver.AudioDiagnostic += _onAudioDiagnostic;
    }

    // --- Frame throttle ---
    private static readonly long FrameIntervalTicks = TimeSpan.FromMilliseconds(33).Ticks; // 30 fps
    /// <summary>
    /// Last accepted frame time per source id, in DateTime ticks, shared across all clients.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastFrameTick = new();
    /// <summary>
    /// A single flag shared by all sources: while one video broadcast runs, frames from every
    /// source are dropped.
    /// </summary>
    private int _broadcastBusy; // 0 = idle, 1 = in progress (Interlocked)

    public async Task HandleAsync(HttpContext ctx, WebSocket ws)
    {
        // Short client ID (first 8 hex chars of a GUID)
        var cid = Guid.NewGuid().ToString("N")[..8];
        var entry = new ClientEntry(ws);
        // The client becomes visible to broadcasts before the snapshot below is sent, so event
        // traffic may interleave with it.
        _clients.TryAdd(cid, entry);
        _logger.LogInformation("WS client {Id} connected", cid);

        var ct = ctx.RequestAborted;
        try
        {
            // Snapshot order: the source list first, then a connected message followed by stats
            // for each source the receiver reports as connected.
            await SendJson(entry, "sources_updated", _discovery.GetSources());
            foreach (var s in _receiver.GetAllStats())
                if (s.Connected)
                {
                    await SendJson(entry, "connected", new { sourceId = s.SourceId });
                    await SendJson(entry, "stats", s);
                }
            var buf = new byte[4096];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                // Only text messages reach HandleMessage; binary messages are read and ignored.
                if (r.MessageType == WebSocketMessageType.Text)
                {
                    var raw = Encoding.UTF8.GetString(buf, 0, r.Count);
                    await HandleMessage(entry, cid, raw);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WS error {Id}", cid);
        }
        finally
        {
            // Removing the entry before disposing means later broadcasts no longer pick up an
            // entry whose semaphore is gone.
            _clients.TryRemove(cid, out _);
            entry.Dispose();
            _logger.LogInformation("WS client {Id} disconnected", cid);
            // Only sockets the peer has not already closed or aborted are closed here; close
            // failures are logged at trace level and otherwise ignored.
            if (ws.State is not WebSocketState.Closed and not WebSocketState.Aborted)
            {
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                catch (Exception ex) { _logger.LogTrace(ex, "WS close error for {Id}", cid); }
            }
        }
    }

    /// <summary>
    /// Expects {"type": ..., "data": {...}}; a type outside the four cases is ignored with no
    /// reply, and parse failures are answered with an error envelope.
    /// </summary>
    private async Task HandleMessage(ClientEntry client, string cid, string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl))
            { await SendJson(client, "error", new { message = "Missing 'type' field" }); return; }
            var msgType = typeEl.GetString() ?? "";
            switch (msgType)
            {
                case "connect":
                    if (!root.TryGetProperty("data", out var d1))
                    { await SendJson(client, "error", new { message = "Missing 'data' field" }); break; }
                    // A JSON null in data deserializes to null and falls back to an empty request,
                    // which then fails the sourceId check below.
                    var req = JsonSerializer.Deserialize<ConnectRequest>(d1.GetRawText(), JsonOpts) ?? new();
                    if (string.IsNullOrEmpty(req.SourceId) || req.SourceId.Length > Endpoints.MaxSourceIdLength)
                    { await SendJson(client, "error", new { message = "Invalid sourceId" }); break; }
                    if (!_receiver.Connect(req.SourceId, req))
                        await SendJson(client, "error", new { message = "Failed to connect to source" });
                    break;
                case "disconnect":
                    if (!root.TryGetProperty("data", out var d2) || !d2.TryGetProperty("sourceId", out var sid2))
                    { await SendJson(client, "error", new { message = "Missing sourceId" }); break; }
                    // GetString throws InvalidOperationException when sourceId is neither a string
                    // nor null, and the general catch reports that as an internal error.
                    var sid2Str = sid2.GetString() ?? "";
                    // An overlong id is dropped here without a reply, unlike connect, which
                    // answers with an error.
                    if (sid2Str.Length > Endpoints.MaxSourceIdLength) break;
                    _receiver.Disconnect(sid2Str);
                    break;
                case "get_sources":
                    await SendJson(client, "sources_updated", _discovery.GetSources());
                    break;
                case "get_stats":
                    if (!root.TryGetProperty("data", out var d3) || !d3.TryGetProperty("sourceId", out var sid3))
                    { await SendJson(client, "error", new { message = "Missing sourceId" }); break; }
                    var sid3Str = sid3.GetString() ?? "";
                    if (sid3Str.Length > Endpoints.MaxSourceIdLength) break;
                    var st = _receiver.GetStats(sid3Str);
                    if (st != null) await SendJson(client, "stats", st);
                    break;
            }
        }
        catch (JsonException) { _logger.LogWarning("Invalid JSON from WS client {Id}", cid); await SendJson(client, "error", new { message = "Invalid JSON message" }); }
        catch (Exception ex) { _logger.LogError(ex, "Message handling error from {Id}", cid); await SendJson(client, "error", new { message = "Internal error processing message" }); }
    }

    /// <summary>
    /// FrameIntervalTicks is 330,000 ticks. A frame arriving 20 ms (200,000 ticks) after the last
    /// accepted one is skipped, while one at 40 ms passes.
    /// </summary>
    private void SendVideoFrame(string sourceId, byte[] jpeg, long timestampUs)
    {
        // Throttle: skip if too soon since last frame for this source
        long now = DateTime.UtcNow.Ticks;
        long last = _lastFrameTick.GetOrAdd(sourceId, 0L);
        if (now - last < FrameIntervalTicks) return;
        // The time is recorded before the busy check, so a frame dropped there still restarts this
        // source's interval.
        _lastFrameTick[sourceId] = now;

        // Skip if another broadcast is already in progress (Interlocked — lock-free)
        if (Interlocked.CompareExchange(ref _broadcastBusy, 1, 0) != 0) return;

        var sidBytes = Encoding.UTF8.GetBytes(sourceId);
        // Rounds the id length up to a multiple of 4: 5 bytes become 8, and 4 stays 4. The padding
        // bytes stay zero because the array is freshly allocated.
        int paddedLen = (sidBytes.Length + 3) & ~3;
        // Layout is "OMTV", a uint32 id length, the padded id, an int64 timestamp, then the JPEG;
        // a 4-byte id gives a 20-byte header. BitConverter writes in the machine's byte order.
        int fixedSz = 4 + 4 + paddedLen + 8;
        var packet = new byte[fixedSz + jpeg.Length];
        packet[0] = (byte)'O'; packet[1] = (byte)'M'; packet[2] = (byte)'T'; packet[3] = (byte)'V';
        BitConverter.GetBytes((uint)sidBytes.Length).CopyTo(packet, 4);
        sidBytes.CopyTo(packet, 8);
        BitConverter.GetBytes(timestampUs).CopyTo(packet, 8 + paddedLen);
        jpeg.CopyTo(packet, fixedSz);

        // ContinueWith clears the flag whether the broadcast completes or faults, so one failure
        // does not block later frames.
        _ = BroadcastRaw(packet, WebSocketMessageType.Binary)
            .ContinueWith(_ => Interlocked.Exchange(ref _broadcastBusy, 0));
    }

    /// <summary>
    /// Audio is neither throttled nor guarded by the busy flag, so every chunk is broadcast.
    /// </summary>
    private void SendAudioData(string sourceId, byte[] pcmBytes, int sampleRate, int channels, int samplesPerChannel, long timestampUs)
    {
        var sidBytes = Encoding.UTF8.GetBytes(sourceId);
        int paddedLen = (sidBytes.Length + 3) & ~3;
        // Layout is "OMTA", a uint32 id length, the padded id, uint32 sample rate, channels and
        // samples per channel, an int64 timestamp, then the PCM; a 4-byte id gives a 32-byte
        // header.
        int fixedSz = 4 + 4 + paddedLen + 4 + 4 + 4 + 8;
        var packet = new byte[fixedSz + pcmBytes.Length];
        packet[0] = (byte)'O'; packet[1] = (byte)'M'; packet[2] = (byte)'T'; packet[3] = (byte)'A';
        BitConverter.GetBytes((uint)sidBytes.Length).CopyTo(packet, 4);
        sidBytes.CopyTo(packet, 8);
        int off = 8 + paddedLen;
        BitConverter.GetBytes((uint)sampleRate).CopyTo(packet, off);
        BitConverter.GetBytes((uint)channels).CopyTo(packet, off + 4);
        BitConverter.GetBytes((uint)samplesPerChannel).CopyTo(packet, off + 8);
        BitConverter.GetBytes(timestampUs).CopyTo(packet, off + 12);
        pcmBytes.CopyTo(packet, fixedSz);
        _ = BroadcastRaw(packet, WebSocketMessageType.Binary);
    }

    private async Task SendJson(ClientEntry client, string type, object data)
    {
        // Skips serialization entirely for a socket that is no longer open.
        if (client.Socket.State != WebSocketState.Open) return;
        var msg = new WsMessage { Type = type, Data = data };
        var json = JsonSerializer.Serialize(msg, JsonOpts);
        var b = Encoding.UTF8.GetBytes(json);
        await client.SendAsync(b, WebSocketMessageType.Text);
    }

    /// <summary>
    /// Produces the same WsMessage envelope as SendJson but sends it as one text message to every
    /// client.
    /// </summary>
    private async Task BroadcastJson(string type, object data)
    {
        var msg = new WsMessage { Type = type, Data = data };
        var json = JsonSerializer.Serialize(msg, JsonOpts);
        var b = Encoding.UTF8.GetBytes(json);
        await BroadcastRaw(b, WebSocketMessageType.Text);
    }

    /// <summary>
    /// Clients are written one after another, so a slow client can delay the rest by up to a 500 ms
    /// lock wait plus the 2 s send timeout.
    /// </summary>
    private async Task BroadcastRaw(byte[] data, WebSocketMessageType msgType)
    {
        var dead = new List<string>();
        foreach (var (id, c) in _clients)
        {
            if (c.Socket.State != WebSocketState.Open) { dead.Add(id); continue; }
            try { await c.SendAsync(data, msgType); }
            catch { dead.Add(id); }
        }
        // Removal happens after the loop; TryRemove succeeds for only one caller, so an entry is
        // disposed here once even if two broadcasts marked it dead.
        foreach (var id in dead) if (_clients.TryRemove(id, out var dc)) dc.Dispose();
    }

    /// <summary>
    /// Sends a remote_control envelope carrying the action and optional data to all connected
    /// clients.
    /// </summary>
    public Task SendRemoteCommand(string action, object? data = null)
        => BroadcastJson("remote_control", new { action, data });

    /// <summary>
    /// Unsubscribes first so no new events reach entries being torn down; the sockets themselves
    /// are not closed here.
    /// </summary>
    public void Dispose()
    {
        _discovery.SourcesChanged -= _onSourcesChanged;
        _receiver.VideoFrame -= _onVideoFrame;
        _receiver.AudioData -= _onAudioData;
        _receiver.AudioLevels -= _onAudioLevels;
        _receiver.StatsUpdated -= _onStatsUpdated;
        _receiver.ConnectionChanged -= _onConnectionChanged;
        _receiver.AudioDiagnostic -= _onAudioDiagnostic;
        foreach (var (_, c) in _clients) c.Dispose();
        _clients.Clear();
    }
}
