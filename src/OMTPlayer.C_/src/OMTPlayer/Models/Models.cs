namespace OMTPlayer.Models;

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
    None = 0
}

public enum Quality
{
    Default = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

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
