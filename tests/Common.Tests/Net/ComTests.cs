/*
 * Each test instance gets its own temp folder holding the two link names, which the constructor
 * waits for and Dispose removes after stopping socat. In the test, the device end answers "ask"
 * with "answer" from its Readed event, while the peer end reads with a five-second timeout.
 */
using System.Diagnostics;
using System.Text;
using Common.Net.Com;

namespace Common.Tests.Net;

/// <summary>A pseudo-terminal pair made by socat stands in for a serial device and its peer.</summary>
public sealed class ComTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("com").FullName;
    private readonly Process _socat;

    public ComTests()
    {
        // raw and echo=0 pass bytes through unchanged and keep the terminal from echoing them
        // back.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={_folder}/a pty,raw,echo=0,link={_folder}/b");
        TcpTests.Until(() => File.Exists($"{_folder}/a") && File.Exists($"{_folder}/b"));
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task PortsReadAndWriteThroughThePair()
    {
        var readed = new List<string>();
        var closed = false;
        using var device = new ComClient { PortName = $"{_folder}/a" };
        device.Readed += (c, data) =>
        {
            var text = Encoding.ASCII.GetString(data);
            // The list is locked because Until reads it from the test thread.
            lock (readed) readed.Add(text);
            if (text == "ask")
            {
                c.Write(Encoding.ASCII.GetBytes("answer"));
            }
        };
        device.Closed += _ => closed = true;
        device.OpenAndRead();
        using var peer = new ComClient { PortName = $"{_folder}/b", ReadTimeout = 5000 };

        Assert.True(peer.Write(Encoding.ASCII.GetBytes("hello")));
        TcpTests.Until(() => { lock (readed) return readed.Contains("hello"); });
        Assert.Equal("answer", Encoding.ASCII.GetString(peer.WriteAndRead(Encoding.ASCII.GetBytes("ask"))));
        device.Write(Encoding.ASCII.GetBytes("12345"));
        // The five bytes are read as 3 and then 2, so the test expects each read to return exactly
        // the count asked for.
        Assert.Equal("123", Encoding.ASCII.GetString(peer.Read(3)));
        Assert.Equal("45", Encoding.ASCII.GetString(await peer.ReadAsync(2)));

        device.Close();
        Assert.True(closed);
        Assert.False(device.IsOpen);
        Assert.Throws<ArgumentOutOfRangeException>(() => peer.Read(-1));
    }
}
