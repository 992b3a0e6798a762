// Stand-in for the Open Media Transport library (libomtnet): the receiver of one source.
// It reads the source's files when it is created: "<address>.ppm" (binary PPM, P6, maxval 255)
// is sent as BGRA video at 30 fps, "<address>.wav" (16-bit PCM) as 32-bit float planar audio
// (FPA1) in 20 ms blocks, looping. Timestamps count from the receiver's creation.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace libomtnet;

public class OMTReceive : IDisposable
{
    private const long TicksPerSecond = 10_000_000;
    private const int FrameRate = 30;
    private const int BlocksPerSecond = 50;

    private readonly OMTFrameType _frameTypes;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly byte[]? _video;
    private readonly int _width, _height;
    private readonly short[] _wav = [];
    private readonly int _sampleRate, _channels, _blockSamples;
    private readonly float[] _audio = [];
    private long _videoFrames, _audioBlocks;

    /// <summary>
    /// The format and flags arguments are ignored in this stub and video is always BGRA, whereas
    /// the real libomtnet receiver passes them on to choose the video format and receive options.
    /// </summary>
    public OMTReceive(string address, OMTFrameType frameTypes, OMTPreferredVideoFormat format, OMTReceiveFlags flags)
    {
        _frameTypes = frameTypes;
        var ppm = OMTDiscovery.PathOf(address, ".ppm");
        if (File.Exists(ppm)) _video = ReadPpm(File.ReadAllBytes(ppm), out _width, out _height);
        var wav = OMTDiscovery.PathOf(address, ".wav");
        if (File.Exists(wav))
        {
            _wav = ReadWav(File.ReadAllBytes(wav), out _sampleRate, out _channels);
            _blockSamples = _sampleRate / BlocksPerSecond;
            if (_wav.Length >= _channels) _audio = GC.AllocateArray<float>(_blockSamples * _channels, pinned: true);
        }
    }

    /// <summary>Waits up to the timeout for the next frame that is due; false when none is.</summary>
    public bool Receive(OMTFrameType frameTypes, int millisecondsTimeout, ref OMTMediaFrame frame)
    {
        frameTypes &= _frameTypes;
        long videoDue = (frameTypes & OMTFrameType.Video) != 0 && _video != null
            ? _videoFrames * TicksPerSecond / FrameRate : long.MaxValue;
        long audioDue = (frameTypes & OMTFrameType.Audio) != 0 && _audio.Length > 0
            ? _audioBlocks * TicksPerSecond / BlocksPerSecond : long.MaxValue;
        long due = Math.Min(videoDue, audioDue);
        long now = _clock.Elapsed.Ticks;
        if (due > now + millisecondsTimeout * TimeSpan.TicksPerMillisecond)
        {
            Thread.Sleep(millisecondsTimeout);
            return false;
        }
        if (due > now) Thread.Sleep(TimeSpan.FromTicks(due - now));

        frame = new OMTMediaFrame { Timestamp = due };
        if (videoDue <= audioDue)
        {
            _videoFrames++;
            frame.Type = OMTFrameType.Video;
            frame.Codec = (int)OMTCodec.BGRA;
            frame.Width = _width;
            frame.Height = _height;
            frame.Stride = _width * 4;
            frame.FrameRateN = FrameRate;
            frame.FrameRateD = 1;
            frame.Data = Marshal.UnsafeAddrOfPinnedArrayElement(_video!, 0);
            frame.DataLength = _video!.Length;
        }
        else
        {
            int frames = _wav.Length / _channels;
            long start = _audioBlocks++ * _blockSamples;
            for (int i = 0; i < _blockSamples; i++)
            {
                int src = (int)((start + i) % frames) * _channels;
                for (int c = 0; c < _channels; c++)
                    _audio[c * _blockSamples + i] = _wav[src + c] / 32768f;
            }
            frame.Type = OMTFrameType.Audio;
            frame.Codec = (int)OMTCodec.FPA1;
            frame.SampleRate = _sampleRate;
            frame.Channels = _channels;
            frame.SamplesPerChannel = _blockSamples;
            frame.Data = Marshal.UnsafeAddrOfPinnedArrayElement(_audio, 0);
            frame.DataLength = _audio.Length * sizeof(float);
        }
        return true;
    }

    // The frame buffers are pinned managed arrays: nothing to free.
    public void Dispose() { }

    private static byte[] ReadPpm(byte[] ppm, out int width, out int height)
    {
        int pos = 0;
        string Token()
        {
            while (true)
            {
                while (char.IsWhiteSpace((char)ppm[pos])) pos++;
                if (ppm[pos] != '#') break;
                while (ppm[pos] != '\n') pos++; // comment
            }
            int start = pos;
            while (!char.IsWhiteSpace((char)ppm[pos])) pos++;
            return Encoding.ASCII.GetString(ppm, start, pos - start);
        }
        if (Token() != "P6") throw new InvalidDataException("Not a binary PPM (P6)");
        width = int.Parse(Token());
        height = int.Parse(Token());
        if (Token() != "255") throw new InvalidDataException("PPM maxval must be 255");
        pos++; // the single whitespace before the pixels

        var bgra = GC.AllocateArray<byte>(width * height * 4, pinned: true);
        for (int i = 0, p = pos; i < bgra.Length; i += 4, p += 3)
        {
            bgra[i] = ppm[p + 2];
            bgra[i + 1] = ppm[p + 1];
            bgra[i + 2] = ppm[p];
            bgra[i + 3] = 255;
        }
        return bgra;
    }

    private static short[] ReadWav(byte[] wav, out int sampleRate, out int channels)
    {
        sampleRate = channels = 0;
        for (int pos = 12; pos + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, pos, 4);
            int size = Math.Min(BitConverter.ToInt32(wav, pos + 4), wav.Length - pos - 8);
            pos += 8;
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(wav, pos + 2);
                sampleRate = BitConverter.ToInt32(wav, pos + 4);
                if (BitConverter.ToInt16(wav, pos + 14) != 16) throw new InvalidDataException("WAV must be 16-bit PCM");
            }
            else if (id == "data" && channels > 0)
                return MemoryMarshal.Cast<byte, short>(wav.AsSpan(pos, size)).ToArray();
            pos += size + (size & 1);
        }
        throw new InvalidDataException("WAV has no fmt and data chunks");
    }
}
