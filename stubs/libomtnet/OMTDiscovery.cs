// Stand-in for the Open Media Transport library (libomtnet): discovery of the senders on the network.
// The network is the folder named by the setting "DiscoveryServer": each base name there
// ("DEVICE (Source)" with a .ppm picture and/or a .wav sound) is one source.
namespace libomtnet;

public class OMTDiscovery
{
    private static readonly OMTDiscovery Instance = new();

    public static OMTDiscovery GetInstance() => Instance;

    public string[] GetAddresses()
    {
        var folder = OMTSettings.GetInstance().Get("DiscoveryServer");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder)
            .Where(f => Path.GetExtension(f) is ".ppm" or ".wav")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .Distinct()
            .ToArray();
    }

    internal static string PathOf(string address, string extension) =>
        Path.Combine(OMTSettings.GetInstance().Get("DiscoveryServer") ?? "", address + extension);
}
