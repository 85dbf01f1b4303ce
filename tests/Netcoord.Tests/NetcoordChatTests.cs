/*
 * Runs the NetcoordChat program against a loopback listener or an unused port and checks what it
 * prints and sends. Each NetcoordChatTests test gets a fresh listener and program from the
 * constructor, and Dispose ends both. NetcoordChatErrorTests use a port nothing listens on, so
 * connecting and scanning both fail and the program must exit by itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Each test plays the other side with a listener of its own on 127.0.0.1.
public class NetcoordChatTests : IDisposable
{
    private const string Connected = "Connected to 127.0.0.1. You can now start chatting.";

    /// <summary>
    /// Port 0 lets the system choose a free port, which can only be read from LocalEndpoint after
    /// Start, so the constructor starts the listener before launching the program with that port.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly RunningProgram chat;

    public NetcoordChatTests()
    {
        listener.Start();
        chat = new RunningProgram("NetcoordChat", ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    public void Dispose()
    {
        chat.Dispose();
        listener.Stop();
    }

    [Fact]
    public async Task ChatsWithTheTypedAddress()
    {
        chat.Type("127.0.0.1");
        using TcpClient other = await listener.AcceptTcpClientAsync().WaitAsync(RunningProgram.Timeout);
        Assert.True(chat.WaitFor(lines => lines.Contains(Connected)));

        chat.Type("hello");
        // This empty line is not sent: the reader below gets "again" straight after "hello".
        chat.Type("");
        chat.Type("again");
        StreamReader reader = new StreamReader(other.GetStream());
        Assert.Equal("hello", await reader.ReadLineAsync().WaitAsync(RunningProgram.Timeout));
        Assert.Equal("again", await reader.ReadLineAsync().WaitAsync(RunningProgram.Timeout));

        // Both lines go out in one write, yet the program prints each as its own Received line, in
        // order.
        await other.GetStream().WriteAsync(Encoding.UTF8.GetBytes("one\ntwo\n"));
        Assert.True(chat.WaitFor(lines => lines.Contains("Received: two")));
        Assert.Equal(new[] { "Received: one", "Received: two" }, chat.Lines.Where(line => line.StartsWith("Received: ")));

        // Once the other side has closed, the first typed line only brings back its reset and the
        // second fails to go out, which ends the chat.
        other.Close();
        chat.Type("bye");
        chat.Type("bye");
        Assert.True(chat.Exits());
        Assert.Contains(chat.Lines, line => line.StartsWith("Error sending message: "));
    }

    [Fact]
    public async Task ScansForTheFirstListeningAddressOnAnEmptyLine()
    {
        chat.Type("");
        using TcpClient probe = await listener.AcceptTcpClientAsync().WaitAsync(RunningProgram.Timeout);
        // The scan's first connection is a probe that the program closes without sending anything,
        // so ReadLine sees the end of the stream (null) before the real chat connection is
        // accepted.
        Assert.Null(await new StreamReader(probe.GetStream()).ReadLineAsync().WaitAsync(RunningProgram.Timeout));
        using TcpClient other = await listener.AcceptTcpClientAsync().WaitAsync(RunningProgram.Timeout);
        Assert.True(chat.WaitFor(lines => lines.Contains(Connected)));
        // Skip(2) passes over the first two printed lines, which come before the scan message.
        Assert.Equal(new[] { "Scanning for available devices...", "Found device at 127.0.0.1", Connected }, chat.Lines.Skip(2));

        chat.Type("hello");
        Assert.Equal("hello", await new StreamReader(other.GetStream()).ReadLineAsync().WaitAsync(RunningProgram.Timeout));
    }
}

public class NetcoordChatErrorTests
{
    [Fact]
    public void ReportsATypedAddressThatRefusesAndExits()
    {
        using RunningProgram chat = new RunningProgram("NetcoordChat", RunningProgram.FreePort());

        // FreePort gives a port nothing listens on, so connecting to the typed address is refused.
        chat.Type("127.0.0.1");
        Assert.True(chat.Exits());
        Assert.Contains(chat.Lines, line => line.StartsWith("Error connecting: "));
    }

    [Fact]
    public void ReportsAScanThatFindsNoDeviceAndExits()
    {
        using RunningProgram chat = new RunningProgram("NetcoordChat", RunningProgram.FreePort());

        chat.Type("");
        Assert.True(chat.Exits());
        Assert.Contains("No devices found.", chat.Lines);
    }
}
