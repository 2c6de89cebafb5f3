/*
 * Checks how Packet cuts byte streams into packets by start flag, end flag and allowed lengths,
 * and how incomplete bytes are held until the next Parse or Flush.
 */
using System.Text;
using Common.Net.Utility;

namespace Common.Tests.Net;

public class PacketTests
{
    private static byte[] B(string text) => Encoding.ASCII.GetBytes(text);

    private static string[] S(List<byte[]> packets) => packets.Select(Encoding.ASCII.GetString).ToArray();

    [Fact]
    public void StartAndEndFlagsSplitPacketsAndSkipBytesBeforeTheStart()
    {
        var packet = new Packet(B("<"), B(">"));

        // The leading "xx" comes before any start flag and is dropped; "<d" has no end yet and is
        // kept.
        Assert.Equal(["<a>", "<bc>"], S(packet.Parse(B("xx<a><bc><d"))));
        Assert.Equal("<d", Encoding.ASCII.GetString(packet.Flush()));
        Assert.Empty(packet.Flush());
    }

    [Fact]
    public void PacketSplitAcrossTwoParseCallsIsJoined()
    {
        var packet = new Packet(B("<"), B(">"));

        Assert.Empty(packet.Parse(B("<ab")));
        Assert.Equal(["<abcd>"], S(packet.Parse(B("cd>"))));
    }

    [Fact]
    public void FixedLengthsWithoutEndFlag()
    {
        var packet = new Packet(B("#"), validLengths: [4]);

        Assert.Equal(["#abc", "#def"], S(packet.Parse(B("#abc#def#g"))));
        Assert.Equal("#g", Encoding.ASCII.GetString(packet.Flush()));
    }

    [Fact]
    public void FixedLengthsWithEndFlagCheckTheEndPosition()
    {
        var packet = new Packet(B("#"), B(";"), [4, 5]);

        Assert.Equal(["#abc;", "#ab;"], S(packet.Parse(B("#abc;#ab;"))));
        // At the first # neither length fits: byte 4 is c and byte 5 is d, not ;, so the scan
        // moves on and only #ok; is returned.
        Assert.Equal(["#ok;"], S(packet.Parse(B("#abcd#ok;"))));
    }

    [Fact]
    public void ConstructorRejectsMissingRules()
    {
        Assert.Throws<ArgumentException>(() => new Packet());
        Assert.Throws<ArgumentException>(() => new Packet(B("#"), validLengths: [0]));
    }
}
