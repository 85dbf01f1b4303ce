/*
 * Runs the Netcoord program with every address of its base on loopback and checks that typed lines
 * are broadcast and incoming lines are printed as "address said: text". One test reads the
 * program's own broadcast back from its output; the other connects to it directly through
 * ConnectAsync.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class NetcoordTests
{
    [Fact]
    public void BroadcastsEachTypedLineToEveryAddressOfTheBase()
    {
        using RunningProgram netcoord = new RunningProgram("Netcoord", RunningProgram.FreePort());

        netcoord.Type("hello");
        Assert.True(netcoord.WaitFor(lines => lines.Count(line => line == "127.0.0.1 said: hello") == 255));
        netcoord.Type("");
        netcoord.Type("world");
        Assert.True(netcoord.WaitFor(lines => lines.Count(line => line == "127.0.0.1 said: world") == 255));

        // The empty line, typed before the last broadcast, reached no one.
        Assert.Equal(510, netcoord.Lines.Count(line => line.Contains(" said: ")));
    }

    [Fact]
    public async Task ReadsEachConnectionWithoutWaitingForEarlierOnes()
    {
        int port = RunningProgram.FreePort();
        using RunningProgram netcoord = new RunningProgram("Netcoord", port);
        using TcpClient first = await ConnectAsync(port);
        using TcpClient second = await ConnectAsync(port);

        // Both clients are connected before either writes, so the second client's line being
        // printed while the first connection is still silent shows that reads do not wait on
        // earlier connections.
        await second.GetStream().WriteAsync(Encoding.UTF8.GetBytes("second\n"));
        Assert.True(netcoord.WaitFor(lines => lines.Contains("127.0.0.1 said: second")));
        await first.GetStream().WriteAsync(Encoding.UTF8.GetBytes("first\n"));
        Assert.True(netcoord.WaitFor(lines => lines.Contains("127.0.0.1 said: first")));
    }

    // Retries while the program is still starting its listener.
    private static async Task<TcpClient> ConnectAsync(int port)
    {
        // Up to 100 tries, 100 ms apart, about ten seconds; after the hundredth failure the when
        // filter is false and the SocketException reaches the test.
        for (int attempt = 1; ; attempt++)
        {
            TcpClient client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (attempt < 100)
            {
                client.Dispose();
                await Task.Delay(100);
            }
        }
    }
}
