// Stand-in for the Open Media Transport library (libomtnet): process-wide settings.
// "DiscoveryServer" names the folder that holds the stand-in's sources (see OMTDiscovery).
namespace libomtnet;

public class OMTSettings
{
    private static readonly OMTSettings Instance = new();
    private readonly Dictionary<string, string> _values = new();

    public static OMTSettings GetInstance() => Instance;

    public void SetString(string key, string value)
    {
        lock (_values) _values[key] = value;
    }

    internal string? Get(string key)
    {
        lock (_values) return _values.GetValueOrDefault(key);
    }
}
