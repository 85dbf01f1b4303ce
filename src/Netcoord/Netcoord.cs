/*
 * Runs a LAN chat where each non-empty console line goes over TCP to the addresses baseIp+1
 * through baseIp+255 on one port. A background loop accepts incoming connections and prints the
 * first line from each sender with the sender's IP. Main starts the shared static listener before
 * launching that loop, because the loop uses it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

class Netcoord
{
    /// <summary>
    /// A non-numeric value makes int.Parse throw when the class initializes.
    /// </summary>
    private static int port = int.Parse(Environment.GetEnvironmentVariable("NETCOORD_PORT") ?? "80"); // The port for TCP communication
    private static string baseIp = Environment.GetEnvironmentVariable("NETCOORD_BASE_IP") ?? "192.168.0."; // The base IP address for the local network
    private static TcpListener listener;

    static async Task Main()
    {
        Console.WriteLine("Starting Netcoord Chat...");
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();

        // Receiving runs on the thread pool, so the loop below can block on console input.
        Task receiveMessagesTask = Task.Run(() => ReceiveMessages());

        while (true)
        {
            string message = Console.ReadLine();
            if (!string.IsNullOrEmpty(message))
            {
                await BroadcastMessageAsync(message);
            }
        }
    }

    static async Task BroadcastMessageAsync(string message)
    {
        Task[] tasks = new Task[255];

        for (int i = 1; i <= 255; i++)
        {
            string ip = baseIp + i.ToString();
            tasks[i - 1] = SendMessageAsync(ip, message);
        }

        // The next console line is read only after every send has finished or failed.
        await Task.WhenAll(tasks);
    }

    static async Task SendMessageAsync(string ip, string message)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // Refused or unreachable hosts end in the empty catch, so WhenAll does not fault.
                await client.ConnectAsync(ip, port);
                using (NetworkStream stream = client.GetStream())
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true })
                {
                    await writer.WriteLineAsync(message);
                }
            }
        }
        catch
        {
            // Unreachable hosts are ignored.
        }
    }

    static async Task ReceiveMessages()
    {
        while (true)
        {
            TcpClient tcpClient = null;
            try
            {
                tcpClient = await listener.AcceptTcpClientAsync();
                // This is not awaited, so accepting continues while each client is handled
                // concurrently.
                Task.Run(() => HandleClientAsync(tcpClient));
            }
            catch
            {
                // Failed connections are ignored.
            }
        }
    }

    static async Task HandleClientAsync(TcpClient tcpClient)
    {
        using (tcpClient)
        using (NetworkStream networkStream = tcpClient.GetStream())
        using (StreamReader reader = new StreamReader(networkStream, Encoding.UTF8))
        {
            // Only the first line is read, and it is null if the sender closes without sending
            // anything.
            string message = await reader.ReadLineAsync();
            string ip = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
            Console.WriteLine($"{ip} said: {message}");
        }
    }
}
