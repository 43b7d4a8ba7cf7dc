// Stands in for Unity's web requests (UnityEngine.Networking) as Boombox reads a song: the file that a
// file:/// URL names becomes an AudioClip, its length from the WAV header, NLayer (mp3) or NVorbis (ogg)
using System;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking;

public sealed class DownloadHandlerAudioClip
{
    internal AudioClip? clip;
    public bool streamAudio { get; set; }

    public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler.clip!;
}

public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

public sealed class UnityWebRequest(string url, AudioType type) : IDisposable
{
    public enum Result { Success = 1, ConnectionError, DataProcessingError }

    public DownloadHandlerAudioClip downloadHandler { get; } = new();
    public Result result { get; private set; }
    public string? error { get; private set; }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        try
        {
            downloadHandler.clip = new AudioClip { length = Length(File.ReadAllBytes(Uri.UnescapeDataString(url["file:///".Length..]))) };
            result = Result.Success;
        }
        catch (Exception e)
        {
            (result, error) = (e is IOException ? Result.ConnectionError : Result.DataProcessingError, $"{type}: {e.Message}");
        }
        // The operation is already done when it is returned, while Unity's finishes on a later
        // frame.
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    // The song's length in seconds
    private float Length(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        switch (type)
        {
            case AudioType.MPEG:
                using (var mpeg = new MpegFile(stream))
                    return mpeg.ReadSamples(new float[1], 0, 1) == 0 ? throw new InvalidDataException("no mp3 frames")
                        : (float)mpeg.Duration.TotalSeconds;
            case AudioType.OGGVORBIS:
                using (var vorbis = new VorbisReader(stream, false))
                    return (float)vorbis.TotalTime.TotalSeconds;
            default:
                if (Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 12)) is not ['R', 'I', 'F', 'F', _, _, _, _, 'W', 'A', 'V', 'E'])
                    throw new InvalidDataException("not a WAV file");
                int rate = 0, at = 12;
                while (at + 8 <= bytes.Length)
                {
                    var chunk = Encoding.ASCII.GetString(bytes, at, 4);
                    var size = BitConverter.ToInt32(bytes, at + 4);
                    if (chunk == "fmt ") rate = BitConverter.ToInt32(bytes, at + 16); // bytes a second
                    if (chunk == "data" && rate > 0) return (float)size / rate;
                    at += 8 + size + size % 2;
                }
                throw new InvalidDataException("no WAV data");
        }
    }

    /// <summary>
    /// Releases nothing, unlike Unity's request, which frees its native resources.
    /// </summary>
    public void Dispose() { }
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
}
