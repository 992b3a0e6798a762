/*
 * Data shapes used by the endpoints and services. Enums cover frame kinds, pixel and preferred
 * video formats, quality and colour space. Mutable classes hold discovered sources, connection
 * stats, WebSocket messages and the JSON bodies of the connect, volume, channel and source
 * requests.
 */
namespace OMTPlayer.Models;

/// <summary>
/// The values are distinct powers of two so they can be combined, e.g. Video | Audio is 3.
/// </summary>
[Flags]
public enum FrameType
{
    Video = 1,
    Audio = 2,
    Metadata = 4,
}

public enum PixelFormat
{
    UYVY = 0,
    UYVA = 1,
    BGRA = 2,
    P216 = 3,
    PA16 = 4,
    YUY2 = 5,
    NV12 = 6,
    YV12 = 7,
}

[Flags]
public enum ReceiveFlags
{
    /// <summary>
    /// The only defined value, and it means an empty flag set.
    /// </summary>
    None = 0
}

public enum Quality
{
    Default = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

/// <summary>
/// Numbered differently from PixelFormat: BGRA is 2 there and 1 here, so casting between the two by
/// number changes the format.
/// </summary>
public enum PreferredVideoFormat
{
    UYVY = 0,
    BGRA = 1,
    P216 = 2,
    PA16 = 3,
}

public enum ColorSpace
{
    BT601 = 0,
    BT709 = 1,
    BT2020 = 2,
}

public class SourceInfo
{
    /// <summary>
    /// String properties default to empty rather than null, so a new source never serializes null
    /// names.
    /// </summary>
    public string Id { get; set; } = "";
    public string FullName { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string SourceName { get; set; } = "";
    public bool IsAvailable { get; set; }
    public DateTime DiscoveredAt { get; set; }
}

public class ConnectionStats
{
    public string SourceId { get; set; } = "";
    public bool Connected { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public long VideoFrames { get; set; }
    public long AudioFrames { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
}

public class ConnectRequest
{
    public string SourceId { get; set; } = "";
}

public class WsMessage
{
    public string Type { get; set; } = "";
    public object? Data { get; set; }
}

public class VolumeRequest
{
    public int Volume { get; set; }
}

public class ChannelRequest
{
    /// <summary>
    /// Nullable so a missing field still binds. The channels route treats null as empty and rejects
    /// it.
    /// </summary>
    public string? Channels { get; set; }
}

public class SourceRequest
{
    public string SourceId { get; set; } = "";
}
