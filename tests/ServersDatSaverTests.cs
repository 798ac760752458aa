/*
 * Checks the byte layout ServersDatSaver writes for each header id, using one server that has both
 * plain and extended records. Each test saves to a temporary file, reads the bytes back and checks
 * counts and names at fixed offsets.
 */
using System;
using System.IO;
using System.Text;
using norvitia.mt5;
using norvitia.mt5.Struct;
using Xunit;

public class ServersDatSaverTests
{
    /// <summary>
    /// Both record sets are filled so the output shows which set each header id picks: "Demo" for
    /// 503, "Demo Ex" and "Backup" for 505.
    /// </summary>
    private static readonly Server[] Servers =
    {
        new Server
        {
            ServerInfo = new ServerInfo { ServerName = "Demo" },
            ServerInfoEx = new ServerInfoEx { ServerName = "Demo Ex" },
            Accesses = new[] { new Access { AccessRec = new AccessRec { Name = "Main" }, Addresses = new[] { new AddressRec { Address = "host:443" } } } },
            AccessesEx = new[] { new AccessEx { AccessRec = new AccessRecEx { Name = "Backup" }, Addresses = new AddressRecEx[0] } }
        }
    };

    private static byte[] Save(uint id)
    {
        var file = Path.GetTempFileName();
        new ServersDatSaver().Save(file, Servers, new DatHeader { Id = id });
        return File.ReadAllBytes(file);
    }

    /// <summary>
    /// Names are fixed-width UTF-16 fields, so 128 bytes hold 64 characters, and the trailing NUL
    /// padding is trimmed before comparing.
    /// </summary>
    private static string Text(byte[] data, int at, int size) => Encoding.Unicode.GetString(data, at, size).TrimEnd('\0');

    [Fact]
    public void Header503WritesServerInfoAndAccesses()
    {
        var data = Save(503);
        // Layout is a 4-byte id, a 128-byte name, an access count at 132, a 64-byte name at 136,
        // an address count at 200 and the address at 204, ending at 268.
        Assert.Equal(4 + 128 + 4 + 64 + 4 + 64, data.Length);
        Assert.Equal(503, BitConverter.ToInt32(data, 0));
        Assert.Equal("Demo", Text(data, 4, 128));
        Assert.Equal(1, BitConverter.ToInt32(data, 132));
        Assert.Equal("Main", Text(data, 136, 64));
        Assert.Equal(1, BitConverter.ToInt32(data, 200));
        Assert.Equal("host:443", Text(data, 204, 64));
    }

    [Fact]
    public void Header505AddsTheExtendedAccesses()
    {
        var data = Save(505);
        // A 256-byte name moves the access name to 264, the extended count to 396 and its name to
        // 400, and the empty address list adds only a zero count at 528.
        Assert.Equal(4 + 256 + 4 + 64 + 4 + 64 + 4 + 128 + 4, data.Length);
        Assert.Equal("Demo Ex", Text(data, 4, 256));
        Assert.Equal("Main", Text(data, 264, 64));
        Assert.Equal(1, BitConverter.ToInt32(data, 396));
        Assert.Equal("Backup", Text(data, 400, 128));
        Assert.Equal(0, BitConverter.ToInt32(data, 528));
    }

    [Fact]
    public void OtherHeaderIdsThrow()
    {
        Assert.Throws<NotImplementedException>(() => Save(507));
    }
}
