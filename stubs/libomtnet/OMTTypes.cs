// Stand-in for the Open Media Transport library (libomtnet): its enums and media frame,
// named and valued as in the real library, holding only what OMT Monitor uses.
namespace libomtnet;

[Flags]
public enum OMTFrameType
{
    None = 0,
    Metadata = 1,
    Video = 2,
    Audio = 4,
}

public enum OMTPreferredVideoFormat
{
    BGRA = 2,
}

[Flags]
public enum OMTReceiveFlags
{
    None = 0,
}

public enum OMTCodec
{
    BGRA = 0x41524742,
    FPA1 = 0x31415046,
}

public struct OMTMediaFrame
{
    public OMTFrameType Type;
    /// <summary>Time since the start of the stream, 1 second = 10,000,000.</summary>
    public long Timestamp;
    public int Codec;
    public int Width;
    public int Height;
    public int Stride;
    public int FrameRateN;
    public int FrameRateD;
    public int SampleRate;
    public int Channels;
    public int SamplesPerChannel;
    public IntPtr Data;
    public int DataLength;
}
