/*
 * Starts the built program as its own dotnet process and waits for its health endpoint on port
 * 5280. It then asks the program to shut down, expects it to exit within 15 seconds, and kills it
 * at the end if it hasn't.
 */
using System.Diagnostics;

namespace OMTPlayer.Tests;

public class ShutdownTests
{
    [Fact]
    public async Task Shutdown_EndsTheProgram()
    {
        var start = new ProcessStartInfo("dotnet", "OMTPlayer.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        using var client = new HttpClient { BaseAddress = new Uri("http://localhost:5280") };
        try
        {
            for (var stop = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(250))
            {
                // Refused connections are retried every 250 ms until 30 seconds pass or the
                // process exits, after which the exception fails the test.
                try { (await client.GetAsync("/api/health")).EnsureSuccessStatusCode(); break; }
                catch (HttpRequestException) when (DateTime.UtcNow < stop && !process.HasExited) { }
            }
            (await client.PostAsync("/api/shutdown", null)).EnsureSuccessStatusCode();
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
        }
    }
}
