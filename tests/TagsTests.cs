/*
 * Tests Tags.Title on files built byte by byte: ID3 tags of versions 2.2 to 2.4 in each text
 * encoding, and Vorbis comments. A name reads as "artist - title", or as the title alone, and with
 * no title it is null.
 */
using System.Text;
using Boombox;

public class TagsTests
{
    private static string? Title(string extension, byte[] bytes)
    {
        var file = Path.Combine(Game.Root, Guid.NewGuid() + extension);
        File.WriteAllBytes(file, bytes);
        return Tags.Title(file);
    }

    [Fact]
    public void Id3FramesOfEachVersionAndTextEncoding()
    {
        var latin1 = Encoding.Latin1;
        Assert.Equal("Café - Été", Title(".mp3", Game.Id3(2, ("TP1", Game.Text(0, latin1, "Café")), ("TT2", Game.Text(0, latin1, "Été")))));
        // Encoding 1 is UTF-16 after a byte order mark of either byte order, and the artist's
        // trailing null is dropped.
        Assert.Equal("Ärtist - Song", Title(".mp3", Game.Id3(3,
            ("TPE1", Game.Text(1, Encoding.Unicode, "Ärtist\0", true)), ("TIT2", Game.Text(1, Encoding.BigEndianUnicode, "Song", true)))));
        Assert.Equal("Big", Title(".mp3", Game.Id3(4, ("TIT2", Game.Text(2, Encoding.BigEndianUnicode, "Big")))));

        // Over 127 bytes a 2.4 frame's size is syncsafe, a 2.3 frame's is not
        var name = "é" + new string('x', 200);
        // The UTF-8 "é" takes two bytes, so the frame holds 1 + 202 = 203 bytes. For 2.4,
        // Game.Size writes that syncsafe as 0, 0, 1, 75, and for 2.3 the Latin-1 frame's 202 is
        // written plain.
        Assert.Equal("Band - " + name, Title(".mp3", Game.Id3(4, ("TIT2", Game.Text(3, Encoding.UTF8, name)), ("TPE1", Game.Text(3, Encoding.UTF8, "Band")))));
        Assert.Equal("Band - " + name, Title(".mp3", Game.Id3(3, ("TIT2", Game.Text(0, latin1, name)), ("TPE1", Game.Text(0, latin1, "Band")))));

        Assert.Null(Title(".mp3", Game.Id3(3, ("TPE1", Game.Text(0, latin1, "Band")))));
    }

    [Fact]
    public void VorbisComments()
    {
        // Lays out the "OggS" mark, packet type 3 and "vorbis", the vendor "me" after its length,
        // then the comment count and each comment after its length.
        static byte[] Vorbis(params string[] comments) =>
        [
            .. "OggS"u8, 3, .. "vorbis"u8, .. BitConverter.GetBytes(2), .. "me"u8, .. BitConverter.GetBytes(comments.Length),
            .. comments.SelectMany(c => BitConverter.GetBytes(c.Length).Concat(Encoding.UTF8.GetBytes(c)))
        ];

        // Keys match in either case.
        Assert.Equal("Band - Tune", Title(".ogg", Vorbis("ARTIST=Band", "title=Tune")));
        Assert.Equal("Tune", Title(".ogg", Vorbis("TITLE=Tune")));
        Assert.Null(Title(".ogg", Vorbis("ARTIST=Band")));
    }
}
