/*
 * Exercises the in-memory program end to end over the shared fixture. It covers source discovery
 * and lookup; REST connect with snapshot, stats and MJPEG stream; recovery after a failed receive
 * loop; the WebSocket's binary video and audio messages and JSON events; its error replies; the
 * remote-control endpoints; and the page, health and config answers. Connections carry over
 * between tests, so the socket tests ignore messages for other sources.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OMTPlayer.Services;
using SkiaSharp;
using static OMTPlayer.Tests.MonitorFixture;

namespace OMTPlayer.Tests;

public class MonitorTests(MonitorFixture factory) : IClassFixture<MonitorFixture>
{
    private readonly HttpClient _client = factory.App.CreateClient();

    [Fact]
    public async Task Sources_AreListedWithParsedNamesAndLookedUpById()
    {
        var names = await factory.WaitForSources(_client, n => n.Contains(A) && n.Contains(B));
        Assert.Contains(A, names);
        Assert.Contains(B, names);

        var source = await _client.GetFromJsonAsync<JsonElement>($"/api/sources/{Id(A)}");
        // 'CAM A (One)' splits into device 'CAM A' and source 'One'.
        Assert.Equal("CAM A", source.GetProperty("deviceName").GetString());
        Assert.Equal("One", source.GetProperty("sourceName").GetString());
        // A well-formed but unknown id gives 404, while a 513-character id is refused as a bad
        // request.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/sources/{Id("NOPE (None)")}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync($"/api/sources/{new string('x', 513)}")).StatusCode);
    }

    [Fact]
    public async Task Sources_WhoseFilesAreRemoved_DropOut()
    {
        const string temp = "CAM Z (Temp)";
        // A source added while the program runs must appear, and must vanish once both of its
        // files are deleted.
        factory.AddSource(temp, 0, 0, 255);
        Assert.Contains(temp, await factory.WaitForSources(_client, n => n.Contains(temp)));
        foreach (var f in Directory.GetFiles(factory.Folder, temp + ".*")) File.Delete(f);
        Assert.DoesNotContain(temp, await factory.WaitForSources(_client, n => !n.Contains(temp)));
    }

    [Fact]
    public async Task Rest_ConnectGivesSnapshotStatsAndStream_UntilDisconnect()
    {
        await factory.WaitForSources(_client, n => n.Contains(A));
        var id = Id(A);
        // Connecting an unknown source is a bad request, not a 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/connect", new { sourceId = Id("NOPE (None)") })).StatusCode);
        (await _client.PostAsJsonAsync("/api/connect", new { sourceId = id })).EnsureSuccessStatusCode();

        // The snapshot is a JPEG of source A's red picture, and because JPEG is lossy the centre
        // pixel is checked within margins.
        using (var bitmap = SKBitmap.Decode(await _client.GetByteArrayAsync($"/api/snapshot/{id}")))
        {
            var pixel = bitmap.GetPixel(8, 4);
            Assert.True(pixel.Red > 200 && pixel.Green < 50 && pixel.Blue < 50, pixel.ToString());
        }

        var stats = await _client.GetFromJsonAsync<JsonElement>($"/api/stats/{id}");
        Assert.Equal(16, stats.GetProperty("width").GetInt32());
        Assert.Equal(8, stats.GetProperty("height").GetInt32());

        // ResponseHeadersRead returns before the body, which never ends while the source is
        // connected, and only the first 200 bytes are read.
        using (var stream = await _client.GetAsync($"/api/stream/{id}", HttpCompletionOption.ResponseHeadersRead))
        {
            Assert.StartsWith("multipart/x-mixed-replace", stream.Content.Headers.ContentType!.ToString());
            var body = await stream.Content.ReadAsStreamAsync();
            var head = new byte[200];
            int read = 0, n;
            while (read < head.Length && (n = await body.ReadAsync(head.AsMemory(read))) > 0) read += n;
            // Latin-1 maps each byte to one character, so the JPEG start bytes FF D8 can be
            // searched as text right after the part headers.
            var text = Encoding.Latin1.GetString(head);
            Assert.Contains("--omtframe\r\nContent-Type: image/jpeg", text);
            Assert.Contains("\r\n\r\n\xFF\xD8", text);
        }

        (await _client.PostAsync($"/api/disconnect/{id}", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/snapshot/{id}")).StatusCode);
    }

    [Fact]
    public async Task Connect_AfterTheReceiveLoopFailed_OpensTheSourceAgain()
    {
        await factory.WaitForSources(_client, n => n.Contains(A));
        var id = Id(A);
        var recv = factory.App.Services.GetRequiredService<ReceiverService>();
        // The handler throws only for source A, on the receive loop thread, which ends that loop.
        // The loop then unregisters the connection, so IsConnected turns false, which is waited
        // for up to 5 seconds.
        void Fail(string sid, byte[] jpeg, long ts) { if (sid == id) throw new IOException("handler failed"); }
        recv.VideoFrame += Fail;
        (await _client.PostAsJsonAsync("/api/connect", new { sourceId = id })).EnsureSuccessStatusCode();
        for (var stop = DateTime.UtcNow.AddSeconds(5); recv.IsConnected(id) && DateTime.UtcNow < stop;) await Task.Delay(50);
        // Removed before reconnecting, so the reopened loop isn't failed the same way.
        recv.VideoFrame -= Fail;
        Assert.False(recv.IsConnected(id));

        (await _client.PostAsJsonAsync("/api/connect", new { sourceId = id })).EnsureSuccessStatusCode();
        // The second connect must open the source anew rather than find a stale entry.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/api/snapshot/{id}")).StatusCode);
        (await _client.PostAsync($"/api/disconnect/{id}", null)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task WebSocket_ConnectBringsVideoAudioLevelsAndStats()
    {
        await factory.WaitForSources(_client, n => n.Contains(B));
        var id = Id(B);
        using var ws = await factory.OpenSocket();
        await Send(ws, JsonSerializer.Serialize(new { type = "connect", data = new { sourceId = id } }));

        bool connected = false, video = false, audio = false, levels = false, stats = false;
        // Loops until all five kinds have been seen for source B, skipping anything that belongs
        // to another source.
        while (!(connected && video && audio && levels && stats))
        {
            var (type, data) = await Receive(ws);
            if (type == WebSocketMessageType.Binary)
            {
                // Binary header: 4 ASCII kind bytes, an int32 id length at byte 4, then the UTF-8
                // id from byte 8, padded to a multiple of 4. An id of 13 bytes gives (13 + 3) & ~3
                // = 16, so the offset is 24.
                int idLength = BitConverter.ToInt32(data, 4), offset = 8 + ((idLength + 3) & ~3);
                if (Encoding.UTF8.GetString(data, 8, idLength) != id) continue;
                var kind = Encoding.ASCII.GetString(data, 0, 4);
                if (kind == "OMTV")
                {
                    // The JPEG, starting with FF D8, begins 8 bytes past the header.
                    Assert.Equal([0xFF, 0xD8], data[(offset + 8)..(offset + 10)]);
                    video = true;
                }
                else if (kind == "OMTA")
                {
                    // After the header come the sample rate, channels and samples per channel as
                    // int32s, with the PCM starting 20 bytes in. Because the data is planar, the
                    // right channel's first sample lies samples × 4 bytes after the left's.
                    Assert.Equal(48000, BitConverter.ToInt32(data, offset));
                    Assert.Equal(2, BitConverter.ToInt32(data, offset + 4));
                    int samples = BitConverter.ToInt32(data, offset + 8), pcm = offset + 20;
                    Assert.Equal(0.5f, BitConverter.ToSingle(data, pcm));
                    Assert.Equal(-0.25f, BitConverter.ToSingle(data, pcm + samples * 4));
                    audio = true;
                }
                continue;
            }
            var msg = JsonDocument.Parse(data).RootElement;
            var payload = msg.GetProperty("data");
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("sourceId", out var sid) || sid.GetString() != id) continue;
            switch (msg.GetProperty("type").GetString())
            {
                case "connected": connected = true; break;
                // A stats message counts only once it reports a video frame.
                case "stats": stats = payload.GetProperty("videoFrames").GetInt64() > 0; break;
                case "audio_levels":
                    // Levels are absolute peaks, so the right channel's −0.25 reads as 0.25.
                    Assert.Equal([0.5f, 0.25f], payload.GetProperty("levels").EnumerateArray().Select(l => l.GetSingle()));
                    levels = true;
                    break;
            }
        }

        await Send(ws, JsonSerializer.Serialize(new { type = "disconnect", data = new { sourceId = id } }));
        Assert.Equal(id, (await ReceiveJson(ws, "disconnected")).GetProperty("sourceId").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/stats/{id}")).StatusCode);
    }

    [Fact]
    public async Task WebSocket_OpensWithSources_AndAnswersBadMessagesWithErrors()
    {
        using var ws = await factory.OpenSocket();
        Assert.Equal(JsonValueKind.Array, (await ReceiveJson(ws, "sources_updated")).ValueKind);

        // Malformed JSON and a message without a type each get their own error text.
        await Send(ws, "{not json");
        Assert.Equal("Invalid JSON message", (await ReceiveJson(ws, "error")).GetProperty("message").GetString());
        await Send(ws, """{"data":{}}""");
        Assert.Equal("Missing 'type' field", (await ReceiveJson(ws, "error")).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Remote_ClampsVolume_ValidatesChannels_AndConnectsSourceByIndex()
    {
        using var ws = await factory.OpenSocket();
        (await _client.PostAsJsonAsync("/api/remote/volume", new { volume = 150 })).EnsureSuccessStatusCode();
        var command = await ReceiveJson(ws, "remote_control");
        Assert.Equal("volume", command.GetProperty("action").GetString());
        // A volume of 150 reaches socket clients clamped to 100.
        Assert.Equal(100, command.GetProperty("data").GetProperty("volume").GetInt32());

        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/remote/channels", new { channels = "9-1" })).StatusCode);
        // A request whose Origin is another site is refused with 403.
        var crossSite = new HttpRequestMessage(HttpMethod.Post, "/api/remote/mute") { Headers = { { "Origin", "http://example.com" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(crossSite)).StatusCode);

        await factory.WaitForSources(_client, n => n.Contains(A) && n.Contains(B));
        (await _client.PostAsJsonAsync("/api/remote/source", new { sourceId = "1" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/api/stats/{Id(A)}")).StatusCode);
    }

    [Fact]
    public async Task Page_IsServedAtRoot()
    {
        Assert.Contains("<title>OMT Monitor</title>", await _client.GetStringAsync("/"));
    }

    [Fact]
    public async Task HealthAndConfig_Answer()
    {
        var health = await _client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        var config = await _client.GetFromJsonAsync<JsonElement>("/api/config");
        Assert.Equal("phc_test", config.GetProperty("analytics").GetProperty("postHogKey").GetString());
    }
}
