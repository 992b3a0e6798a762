/*
 * Writes a temporary folder of sources and runs the real Program in memory over it through
 * WebApplicationFactory, passing the folder as OMT:DiscoveryServer and fixing the analytics key.
 * Its helpers poll the source list, open a WebSocket at /ws, read whole messages and wait for a
 * JSON message of a given type. One instance serves every test of a class that takes it as a class
 * fixture, so sources A and B exist throughout and tests share its state.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using OMTPlayer.Services;

namespace OMTPlayer.Tests;

/// <summary>The real Program over a folder of stand-in sources (one folder for the run: the stand-in's settings are process-wide).</summary>
public sealed class MonitorFixture : IDisposable
{
    /// <summary>
    /// Both follow the "DEVICE (Source)" pattern, which the tests expect to be split into a device
    /// name and a source name.
    /// </summary>
    public const string A = "CAM A (One)", B = "CAM B (Two)";
    public string Folder { get; } = Directory.CreateTempSubdirectory("omt-sources").FullName;
    internal WebApplicationFactory<Program> App { get; }

    public MonitorFixture()
    {
        AddSource(A, 255, 0, 0);
        AddSource(B, 0, 255, 0);
        App = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("OMT:DiscoveryServer", Folder)
            .UseSetting("Analytics:PostHogKey", "phc_test"));
    }

    public void Dispose() => App.Dispose();

    public static string Id(string name) => DiscoveryService.MakeId(name);

    /// <summary>A 16x8 picture of one colour and a stereo WAV whose samples are 0.5 (left) and -0.25 (right).</summary>
    public void AddSource(string name, byte r, byte g, byte b)
    {
        // The "# test" line exercises the PPM reader's comment skipping. After the single newline
        // that follows 255 come 16 × 8 pixels of three bytes each.
        var ppm = new List<byte>(Encoding.ASCII.GetBytes("P6\n# test\n16 8\n255\n"));
        for (int i = 0; i < 16 * 8; i++) ppm.AddRange([r, g, b]);
        File.WriteAllBytes(Path.Combine(Folder, name + ".ppm"), ppm.ToArray());

        const int frames = 4800;
        using var wav = new BinaryWriter(File.Create(Path.Combine(Folder, name + ".wav")));
        // 4800 stereo 16-bit frames make 19,200 data bytes, a tenth of a second at 48 kHz, and the
        // RIFF size is that plus 36.
        wav.Write("RIFF"u8); wav.Write(36 + frames * 4); wav.Write("WAVEfmt "u8);
        // The fmt chunk holds 16 bytes: PCM, 2 channels, 48000 Hz, 192,000 bytes per second and
        // 4-byte frames.
        wav.Write(16); wav.Write((short)1); wav.Write((short)2); wav.Write(48000); wav.Write(48000 * 4);
        wav.Write((short)4); wav.Write((short)16); wav.Write("data"u8); wav.Write(frames * 4);
        // 16384 and −8192 become 0.5 and −0.25 once the receiver divides by 32768.
        for (int i = 0; i < frames; i++) { wav.Write((short)16384); wav.Write((short)-8192); }
    }

    public async Task<List<string>> WaitForSources(HttpClient client, Func<List<string>, bool> until)
    {
        // Returns the last list even after 10 seconds, so the caller's assertion, not this loop,
        // reports the failure.
        for (var stop = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(200))
        {
            var body = await client.GetFromJsonAsync<JsonElement>("/api/sources");
            var names = body.GetProperty("sources").EnumerateArray().Select(s => s.GetProperty("fullName").GetString()!).ToList();
            if (until(names) || DateTime.UtcNow > stop) return names;
        }
    }

    public async Task<WebSocket> OpenSocket()
    {
        var ws = App.Server.CreateWebSocketClient();
        return await ws.ConnectAsync(new Uri(App.Server.BaseAddress, "ws"), CancellationToken.None);
    }

    /// <summary>
    /// Joins frames until EndOfMessage. A message that isn't complete within 10 seconds cancels the
    /// read with an exception.
    /// </summary>
    public static async Task<(WebSocketMessageType Type, byte[] Data)> Receive(WebSocket ws)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new MemoryStream();
        var chunk = new byte[65536];
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(chunk, cts.Token);
            buffer.Write(chunk, 0, r.Count);
        } while (!r.EndOfMessage);
        return (r.MessageType, buffer.ToArray());
    }

    /// <summary>Skips other messages until a JSON message of this type arrives; returns its data.</summary>
    public static async Task<JsonElement> ReceiveJson(WebSocket ws, string type)
    {
        // Skips binary messages and JSON of other types. It ends only on a match, or through
        // Receive's 10-second timeout when no message comes.
        while (true)
        {
            var (kind, data) = await Receive(ws);
            if (kind != WebSocketMessageType.Text) continue;
            var msg = JsonDocument.Parse(data).RootElement;
            if (msg.GetProperty("type").GetString() == type) return msg.GetProperty("data");
        }
    }

    public static Task Send(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
}
