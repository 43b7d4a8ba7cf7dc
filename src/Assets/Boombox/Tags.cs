using System;
using System.IO;
using System.Text;

namespace Boombox;

// The title off a song's own data, so a pack's songs can name themselves on the boombox
internal static class Tags
{
    /// <summary>
    /// Files smaller than this are read whole.
    /// </summary>
    private const int ReadLimit = 256 * 1024; // the tags are at the start of a file

    // The artist and the title, or null when the file has no title
    public static string? Title(string file)
    {
        // Any read or parse error gives null, and the song is named for its file.
        try
        {
            var head = Head(file);
            var (artist, title) = Path.GetExtension(file).Equals(".ogg", StringComparison.OrdinalIgnoreCase)
                ? Vorbis(head) : Id3(head);
            if (string.IsNullOrWhiteSpace(title)) return null;
            // An artist and a title become "Artist - Title". A title alone stays as it is.
            return string.IsNullOrWhiteSpace(artist) ? title.Trim() : $"{artist.Trim()} - {title.Trim()}";
        }
        catch (Exception) { return null; }
    }

    private static byte[] Head(string file)
    {
        using var stream = File.OpenRead(file);
        // The loop carries on because Read can return fewer bytes than asked. If the file ends
        // early the rest stays zero.
        var bytes = new byte[Math.Min(stream.Length, ReadLimit)];
        var read = 0;
        while (read < bytes.Length)
        {
            var more = stream.Read(bytes, read, bytes.Length - read);
            if (more == 0) break;
            read += more;
        }
        return bytes;
    }

    // ID3v2, on an mp3. The title and the artist, null when there is none
    private static (string? Artist, string? Title) Id3(byte[] b)
    {
        if (b.Length < 10 || b[0] != 'I' || b[1] != 'D' || b[2] != '3') return (null, null);

        var version = b[3];
        // The tag size, in bytes 6 to 9, leaves out the 10 byte header. The end is held to the
        // bytes read.
        var end = Math.Min(b.Length, 10 + Syncsafe(b, 6));
        // Version 2 has 3 letter frame names and 3 byte sizes. Later versions have 4 of each and
        // two flag bytes.
        var head = version == 2 ? 3 : 4;        // the size of a frame name
        var header = version == 2 ? 6 : 10;     // a frame name, its size and its flags

        string? artist = null, title = null;
        var at = 10;
        while (at + header <= end)
        {
            var name = Encoding.ASCII.GetString(b, at, head);
            // A zero byte is padding after the last frame.
            if (name[0] == '\0') break;
            
            int size;
            switch (version)
            {
                case 2: // the sizes are plain
                    size = b[at + 3] << 16 | b[at + 4] << 8 | b[at + 5];
                    break;
                case 4: // syncsafe numbers, seven bits of every byte
                    size = Syncsafe(b, at + 4);
                    break;
                default:
                    // Version 3 sizes are plain 32 bit numbers.
                    size = b[at + 4] << 24 | b[at + 5] << 16 | b[at + 6] << 8 | b[at + 7];
                    break;
            }
            
            var from = at + header;
            // A size that is zero, negative or past the tag ends the search. Titles found before
            // it are kept.
            if (size <= 0 || from + size > end) break;

            if (name is "TIT2" or "TT2") title = Text(b, from, size);
            else if (name is "TPE1" or "TP1") artist = Text(b, from, size);

            at = from + size;
        }
        return (artist, title);
    }

    /// <summary>
    /// Seven bits from each byte. Bytes 0, 0, 2, 1 give 2 × 128 + 1 = 257.
    /// </summary>
    private static int Syncsafe(byte[] b, int at) =>
        (b[at] << 21) | (b[at + 1] << 14) | (b[at + 2] << 7) | b[at + 3];

    // A text frame, its first byte is the encoding of the rest
    private static string Text(byte[] b, int at, int size)
    {
        Encoding encoding = b[at] switch
        {
            1 => Encoding.Unicode,
            2 => Encoding.BigEndianUnicode,
            3 => Encoding.UTF8,
            _ => Encoding.GetEncoding("ISO-8859-1")
        };
        var start = at + 1;
        var length = size - 1;
        // FE first means big endian, anything else little endian. The two mark bytes are not part
        // of the text.
        if (b[at] == 1 && length >= 2) // a byte order mark names the byte order in a unicode frame
        {
            encoding = b[start] == 0xFE ? Encoding.BigEndianUnicode : Encoding.Unicode;
            start += 2;
            length -= 2;
        }
        // Frames may end in a zero terminator, which is trimmed.
        return encoding.GetString(b, start, length).TrimEnd('\0');
    }

    // Vorbis comments, on an ogg. The title and the artist, null when there is none
    private static (string? Artist, string? Title) Vorbis(byte[] b)
    {
        // A vorbis comments block opens with the marker vorbis next to the type, 3
        byte[] marker = [3, (byte)'v', (byte)'o', (byte)'r', (byte)'b', (byte)'i', (byte)'s'];
        var at = IndexOf(b, marker);
        if (at < 0) return (null, null);

        at += marker.Length;
        // The writer's name has a 4 byte length in front of it, and the count of comments follows
        // it. An offset past the end throws, and Title gives null.
        at += 4 + BitConverter.ToInt32(b, at); // the writer's name
        var count = BitConverter.ToInt32(b, at);
        at += 4;

        string? artist = null, title = null;
        // Stops at the count or at the end of the bytes read, whichever comes first.
        for (var i = 0; i < count && at + 4 <= b.Length; i++)
        {
            var length = BitConverter.ToInt32(b, at);
            at += 4;
            if (length < 0 || at + length > b.Length) break;

            var comment = Encoding.UTF8.GetString(b, at, length);
            at += length;
            var split = comment.IndexOf('=');
            // A comment with no name before the = is skipped.
            if (split <= 0) continue;

            var value = comment[(split + 1)..];
            // Names match in any case, so "title=Song" gives Song. A later TITLE replaces an
            // earlier one.
            switch (comment[..split].ToUpperInvariant())
            {
                case "TITLE": title = value; break;
                case "ARTIST": artist = value; break;
            }
        }
        return (artist, title);
    }

    private static int IndexOf(byte[] b, byte[] marker)
    {
        // The first match wins.
        for (var at = 0; at + marker.Length <= b.Length; at++)
        {
            var match = 0;
            while (match < marker.Length && b[at + match] == marker[match]) match++;
            if (match == marker.Length) return at;
        }
        return -1;
    }
}
