/*
 * Keeps one libomtnet receiver per source id and turns its frames into events. A long-running loop
 * per connection pulls video and audio, encodes BGRA video to JPEG, measures per-channel audio
 * peaks and publishes stats about once a second. The connection table is guarded by locking the
 * dictionary itself, and events are raised outside that lock. Disconnect removes an entry before
 * it cancels and disposes it. A loop that throws, even from an event handler, unregisters its own
 * connection, so a later Connect opens the source again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using libomtnet;
using OMTPlayer.Models;
using SkiaSharp;

namespace OMTPlayer.Services;

public class ReceiverService : IDisposable
{
    /// <summary>
    /// The loop thread writes the stats object, and GetStats and GetAllStats return it by
    /// reference, so readers see live values.
    /// </summary>
    private sealed class Connection(OMTReceive receiver, ConnectionStats stats)
    {
        public OMTReceive Receiver { get; } = receiver;
        public ConnectionStats Stats { get; } = stats;
        public CancellationTokenSource Cts { get; } = new();
        public Task Loop { get; set; } = Task.CompletedTask;
    }

    private const int JpegQuality = 80;

    private readonly ILogger<ReceiverService> _logger;
    private readonly DiscoveryService _discovery;
    private readonly Dictionary<string, Connection> _connections = new();

    /// <summary>
    /// Handlers run on the connection's loop thread, and an exception thrown by one ends that loop.
    /// Timestamps are in microseconds.
    /// </summary>
    public event Action<string, byte[], long>? VideoFrame;
    public event Action<string, byte[], int, int, int, long>? AudioData;
    public event Action<string, float[]>? AudioLevels;
    public event Action<string, ConnectionStats>? StatsUpdated;
    public event Action<string, bool>? ConnectionChanged;
    public event Action<string, object>? AudioDiagnostic;

    public ReceiverService(ILogger<ReceiverService> logger, DiscoveryService discovery)
    {
        _logger = logger;
        _discovery = discovery;
    }

    /// <summary>
    /// Gives true, with no second receiver and no event, when the id is already connected. Gives
    /// false when the address isn't resolved or opening fails. All of this runs under the lock, so
    /// concurrent calls for one id open only one receiver.
    /// </summary>
    public bool Connect(string sourceId, ConnectRequest req)
    {
        lock (_connections)
        {
            if (_connections.ContainsKey(sourceId)) return true;
            var address = _discovery.ResolveAddress(sourceId);
            if (address is null)
            {
                _logger.LogWarning("Cannot connect: source {Id} is not available", sourceId);
                return false;
            }
            Connection conn;
            try { conn = Open(sourceId, address); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open an OMT receiver for {Name} — are libomtnet.dll and libvmx.dll present?", address);
                return false;
            }
            _connections[sourceId] = conn;
            // Set while still under the lock, so a Disconnect that removes this entry waits on the
            // real task. LongRunning gives the loop its own thread, since it blocks for up to 100
            // ms in each Receive.
            conn.Loop = Task.Factory.StartNew(() => ReceiveLoop(sourceId, conn), TaskCreationOptions.LongRunning);
            _logger.LogInformation("Connected to {Name}", address);
        }
        ConnectionChanged?.Invoke(sourceId, true);
        return true;
    }

    /// <summary>
    /// NoInlining keeps Open a separately compiled method. Creating the libomtnet receiver, and any
    /// failure in loading it, then happens within this call, which Connect makes inside its try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Connection Open(string sourceId, string address) => new(
        new OMTReceive(address, OMTFrameType.Video | OMTFrameType.Audio, OMTPreferredVideoFormat.BGRA, OMTReceiveFlags.None),
        new ConnectionStats { SourceId = sourceId, Connected = true });

    private void ReceiveLoop(string sourceId, Connection conn)
    {
        var frame = new OMTMediaFrame();
        var stats = conn.Stats;
        var nextStats = DateTime.UtcNow.AddSeconds(1);
        (int, int, int) audioFormat = default;
        try
        {
            while (!conn.Cts.IsCancellationRequested)
            {
                if (conn.Receiver.Receive(OMTFrameType.Video | OMTFrameType.Audio, 100, ref frame))
                {
                    if (frame.Type == OMTFrameType.Video && frame.Codec == (int)OMTCodec.BGRA)
                    {
                        var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                        // The pixmap points at the frame's buffer without copying it, so the JPEG
                        // is made here while the frame is current.
                        using var pixmap = new SKPixmap(info, frame.Data, frame.Stride);
                        using var jpeg = pixmap.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
                        stats.Width = frame.Width;
                        stats.Height = frame.Height;
                        stats.FrameRate = frame.FrameRateD > 0 ? (double)frame.FrameRateN / frame.FrameRateD : 0;
                        stats.VideoFrames++;
                        // A failed encode gives null, and the frame is then counted but not sent.
                        // Dividing by 10 turns the frame's 100-nanosecond units into microseconds.
                        if (jpeg != null) VideoFrame?.Invoke(sourceId, jpeg.ToArray(), frame.Timestamp / 10);
                    }
                    else if (frame.Type == OMTFrameType.Audio && frame.Codec == (int)OMTCodec.FPA1)
                        OnAudio(sourceId, stats, ref frame, ref audioFormat);
                }
                // Checked after every Receive, which returns within about 100 ms, so stats go out
                // roughly once a second even when no frames arrive.
                if (DateTime.UtcNow >= nextStats)
                {
                    nextStats = DateTime.UtcNow.AddSeconds(1);
                    StatsUpdated?.Invoke(sourceId, stats);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Receive loop for {Id} stopped", sourceId);
            // Unregister the dead connection, so that the next Connect opens the source again
            lock (_connections)
            {
                // If Disconnect already removed this entry, or a newer Connect replaced it, the
                // loop leaves the table alone, and Disconnect disposes what it removed.
                if (!_connections.TryGetValue(sourceId, out var current) || current != conn) return;
                _connections.Remove(sourceId);
            }
            conn.Receiver.Dispose();
            conn.Stats.Connected = false;
            ConnectionChanged?.Invoke(sourceId, false);
        }
    }

    /// <summary>
    /// Copies exactly Channels × SamplesPerChannel floats into a new array, which handlers may
    /// keep. The data is planar: channel c fills floats c·spc to (c+1)·spc − 1. Each level is the
    /// largest absolute value in that range, capped at 1, so a stereo block of 0.5 left and −0.25
    /// right gives [0.5, 0.25].
    /// </summary>
    private void OnAudio(string sourceId, ConnectionStats stats, ref OMTMediaFrame frame, ref (int, int, int) audioFormat)
    {
        int spc = frame.SamplesPerChannel;
        var pcm = new byte[frame.Channels * spc * sizeof(float)];
        Marshal.Copy(frame.Data, pcm, 0, pcm.Length);

        var samples = MemoryMarshal.Cast<byte, float>(pcm);
        var levels = new float[frame.Channels];
        for (int c = 0; c < levels.Length; c++)
        {
            float peak = 0;
            foreach (var s in samples.Slice(c * spc, spc)) peak = Math.Max(peak, Math.Abs(s));
            levels[c] = Math.Min(peak, 1f);
        }

        stats.SampleRate = frame.SampleRate;
        stats.Channels = frame.Channels;
        stats.AudioFrames++;
        var format = (frame.SampleRate, frame.Channels, spc);
        if (format != audioFormat)
        {
            audioFormat = format;
            _logger.LogInformation("Audio from {Id}: {Rate} Hz, {Channels} channels, {Samples} samples per channel",
                sourceId, frame.SampleRate, frame.Channels, spc);
            AudioDiagnostic?.Invoke(sourceId, new { sampleRate = frame.SampleRate, channels = frame.Channels, samplesPerChannel = spc });
        }
        long timestampUs = frame.Timestamp / 10;
        AudioData?.Invoke(sourceId, pcm, frame.SampleRate, frame.Channels, spc, timestampUs);
        AudioLevels?.Invoke(sourceId, levels);
    }

    /// <summary>
    /// Removing under the lock lets exactly one caller go on, and an unknown id does nothing and
    /// raises no event. If the loop hasn't ended within 2 seconds, the receiver is disposed anyway.
    /// </summary>
    public void Disconnect(string sourceId)
    {
        Connection? conn;
        lock (_connections)
        {
            if (!_connections.Remove(sourceId, out conn)) return;
        }
        conn.Cts.Cancel();
        conn.Loop.Wait(TimeSpan.FromSeconds(2));
        conn.Receiver.Dispose();
        conn.Stats.Connected = false;
        _logger.LogInformation("Disconnected from {Id}", sourceId);
        ConnectionChanged?.Invoke(sourceId, false);
    }

    public bool IsConnected(string sourceId)
    {
        lock (_connections) return _connections.ContainsKey(sourceId);
    }

    public ConnectionStats? GetStats(string sourceId)
    {
        lock (_connections) return _connections.TryGetValue(sourceId, out var c) ? c.Stats : null;
    }

    public List<ConnectionStats> GetAllStats()
    {
        lock (_connections) return _connections.Values.Select(c => c.Stats).ToList();
    }

    /// <summary>
    /// Keys are copied first because Disconnect takes the lock and changes the dictionary.
    /// Connections then close one after another, each waiting up to 2 seconds.
    /// </summary>
    public void Dispose()
    {
        List<string> ids;
        lock (_connections) ids = _connections.Keys.ToList();
        foreach (var id in ids) Disconnect(id);
    }
}
