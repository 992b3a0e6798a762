/*
 * Keeps a live list of OMT network sources by polling the libomtnet discovery singleton on a timer
 * and notifying subscribers when the list changes. The constructor sets up the native library and
 * always starts the timer; if loading fails, the service runs in offline mode. Each tick compares
 * the discovered addresses against a dictionary keyed by a URL-safe Base64 id. Sources that vanish
 * are marked unavailable rather than removed, so their ids stay resolvable and a return counts as
 * a change. Lookups by id, by 1-based index or for an address all read the same dictionary, and
 * listings keep only available entries, sorted by full name.
 */
using System.Collections.Concurrent;
using libomtnet;
using OMTPlayer.Models;
using System.Runtime.CompilerServices;

namespace OMTPlayer.Services;

public class DiscoveryService : IDisposable
{
    private readonly ILogger<DiscoveryService> _logger;
    /// <summary>
    /// Entries are never removed, so the dictionary grows with every distinct address seen while
    /// the service lives.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceInfo> _sources = new();
    private readonly System.Threading.Timer _timer;
    private readonly bool _initialized;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked in Poll, which is why it is an int rather than a
    /// bool.
    /// </summary>
    private int _polling;

    public event Action<List<SourceInfo>>? SourcesChanged;

    public DiscoveryService(ILogger<DiscoveryService> logger, IConfiguration config)
    {
        _logger = logger;
        try
        {
            InitializeOmt(config);
            _initialized = true;
        }
        catch (DllNotFoundException)
        {
            _logger.LogWarning("libomtnet.dll not found — place libomtnet.dll + libvmx.dll in the libs\\ folder. Running in offline mode (no source discovery).");
        }
        catch (TypeLoadException)
        {
            _logger.LogWarning("libomtnet types could not be loaded — is libvmx.dll present alongside the exe? Running in offline mode.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OMT Discovery init failed. Running in offline mode.");
        }

        // The first poll runs after one second and then every two seconds. The timer is created
        // even after a failed init, but Poll then returns at once.
        _timer = new System.Threading.Timer(Poll, null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// NoInlining keeps the libomtnet type references inside this method, so a missing library
    /// shows up as an exception that the constructor's catch blocks can handle.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeOmt(IConfiguration config)
    {
        var discoveryServer = config.GetValue<string>("OMT:DiscoveryServer");
        if (!string.IsNullOrEmpty(discoveryServer))
        {
            _logger.LogInformation("Configuring OMT Discovery Server: {Url}", discoveryServer);
            OMTSettings.GetInstance().SetString("DiscoveryServer", discoveryServer);
        }
        // Initialize singleton discovery
        OMTDiscovery.GetInstance();
        _logger.LogInformation("OMT Discovery initialized (DNS-SD, UDP 5353)");
    }

    public List<SourceInfo> GetSources()
    {
        return _sources.Values
            .Where(s => s.IsAvailable)
            .OrderBy(s => s.FullName)
            .ToList();
    }

    public SourceInfo? GetSource(string id) =>
        _sources.TryGetValue(id, out var s) ? s : null;

    /// <summary>Get source by 1-based index from sorted source list.</summary>
    public SourceInfo? GetSourceByIndex(int oneBasedIndex)
    {
        var sources = GetSources();
        // The index counts only available sources, so the same number can point at a different
        // source after a poll changes the list.
        if (oneBasedIndex < 1 || oneBasedIndex > sources.Count) return null;
        return sources[oneBasedIndex - 1];
    }

    /// <summary>Resolve by ID (base64) or by 1-based index number.</summary>
    public SourceInfo? ResolveSourceIdOrIndex(string sourceId)
    {
        if (string.IsNullOrEmpty(sourceId)) return null;
        // Try as index first
        if (int.TryParse(sourceId, out var index))
        {
            var byIndex = GetSourceByIndex(index);
            if (byIndex != null) return byIndex;
        }
        return GetSource(sourceId);
    }

    public virtual string? ResolveAddress(string sourceId)
    {
        // Unavailable entries give null here, although GetSource still returns them.
        if (!_sources.TryGetValue(sourceId, out var src) || !src.IsAvailable) return null;
        return src.FullName;
    }

    public virtual bool IsAvailable => _initialized;

    private void Poll(object? _)
    {
        if (!_initialized) return;
        // Guard against overlapping timer callbacks when a poll outlasts the timer period.
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0) return;
        try { PollOmt(); }
        catch (Exception ex) { _logger.LogError(ex, "Discovery poll error"); }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PollOmt()
    {
        var addresses = OMTDiscovery.GetInstance().GetAddresses();
        var current = new HashSet<string>();
        bool changed = false;

        foreach (var address in addresses)
        {
            if (string.IsNullOrWhiteSpace(address)) continue;
            var id = MakeId(address);
            current.Add(id);

            if (!_sources.ContainsKey(id))
            {
                _sources.TryAdd(id, ParseAddress(address));
                changed = true;
                _logger.LogInformation("Source found: {Name}", address);
            }
            else
            {
                // A source that was marked lost and has now reappeared counts as a change.
                if (!_sources[id].IsAvailable) changed = true;
                _sources[id].IsAvailable = true;
            }
        }

        foreach (var kv in _sources)
        {
            if (!current.Contains(kv.Key) && kv.Value.IsAvailable)
            {
                kv.Value.IsAvailable = false;
                changed = true;
                _logger.LogInformation("Source lost: {Name}", kv.Value.FullName);
            }
        }

        // Handlers run on the timer thread and receive a freshly built, filtered and sorted list.
        if (changed) SourcesChanged?.Invoke(GetSources());
    }

    // OMT address format: "DeviceName (SourceName)" e.g. "OBS (Scene 1)"
    internal static SourceInfo ParseAddress(string address)
    {
        var clean = address.Trim();
        var deviceName = clean;
        var sourceName = "";

        var openParen = clean.IndexOf('(');
        var closeParen = clean.LastIndexOf(')');
        // The prefix must be non-empty, so "(Scene 1)" stays whole as the device name with an
        // empty source name. Because the closing bracket is the last one, "A (B (C))" gives the
        // source name "B (C)".
        if (openParen > 0 && closeParen > openParen)
        {
            deviceName = clean[..openParen].Trim();
            sourceName = clean[(openParen + 1)..closeParen].Trim();
        }

        return new SourceInfo
        {
            Id = MakeId(clean),
            FullName = clean,
            DeviceName = deviceName,
            SourceName = sourceName,
            IsAvailable = true,
            DiscoveredAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Trimming gives "OBS" and "OBS " the same id. Padding is stripped and '+' and '/' are
    /// swapped, so "ab" becomes "YWI=" and then "YWI".
    /// </summary>
    internal static string MakeId(string address) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(address.Trim()))
               .Replace("=", "").Replace("+", "-").Replace("/", "_");

    /// <summary>
    /// Disposing the timer stops new ticks, but a poll already in progress may still finish.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
