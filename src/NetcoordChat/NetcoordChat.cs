using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class NetcoordChat
{
    static TcpClient client; // TCP client to connect to the server
    static NetworkStream stream; // Network stream for reading and writing data
    static StreamReader reader; // Stream reader for receiving messages
    static StreamWriter writer; // Stream writer for sending messages

    // The port number that will be used for connecting.
    static int port = int.Parse(Environment.GetEnvironmentVariable("NETCOORD_PORT") ?? "80"); // Common port for web traffic

    // The base IP address to scan. This example assumes a common private network range.
    static string baseIp = Environment.GetEnvironmentVariable("NETCOORD_BASE_IP") ?? "192.168.0."; // The base of your private network you want to scan

    static void Main()
    {
        Console.WriteLine("Starting Netcoord Chat...");
        Console.WriteLine("Enter the IP to connect to (or press Enter to scan for a device on the local network):");
        
        string userInput = Console.ReadLine();

        // If no IP is entered, scan the network
        if (string.IsNullOrEmpty(userInput))
        {
            Console.WriteLine("Scanning for available devices...");
            userInput = ScanNetwork();

            if (userInput == null) // If no devices are found
            {
                Console.WriteLine("No devices found.");
                return; // Exit the application if no devices are found
            }
        }

        // Attempt to establish a connection with the specified IP address
        ConnectToServer(userInput);
        // ConnectToServer reports failures only by printing, so a null writer is the one sign that
        // no connection was made.
        if (writer == null)
        {
            return; // Exit the application if the connection failed
        }

        // Start a new thread to listen for incoming messages from the connected device
        Thread thread = new Thread(() => ReceiveMessages());
        // Receiving runs on its own thread because ReadLine blocks; the loop below blocks on
        // console input at the same time.
        thread.Start();

        // Main loop to continuously prompt for user input to send messages
        while (true)
        {
            // ReadLine returns null at the end of console input, and the null check below then
            // skips it, so the loop keeps spinning without sending anything.
            string message = Console.ReadLine(); // Read user input for messages
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    writer.WriteLine(message); // Write the message to the network stream
                }
                catch (IOException ex)
                {
                    Console.WriteLine("Error sending message: " + ex.Message); // Handle sending errors
                    break; // Exit loop once the connection is gone
                }
            }
        }
    }

    // Function to scan the local network for available devices
    static string ScanNetwork()
    {
        // Hosts are probed one at a time in ascending order, so the first host that accepts a
        // connection wins and later hosts are never tried; with no reachable host, each address
        // waits out the full connect failure before the next is tried.
        for (int i = 1; i <= 255; i++)
        {
            string ip = baseIp + i.ToString(); // Construct the full IP address to scan
            if (CheckConnection(ip)) // Check if the device is reachable
            {
                Console.WriteLine($"Found device at {ip}");
                return ip; // Return the IP address of the found device
            }
        }
        return null; // Return null if no devices are found
    }

    // Function to check if a TCP connection can be established with a given IP address
    static bool CheckConnection(string ip)
    {
        try
        {
            // The probe connection is disposed as soon as it succeeds, so the chat then opens a
            // second, separate connection to the same host.
            using (TcpClient client = new TcpClient())
            {
                client.Connect(ip, port); // Attempt to connect to the specified IP address and port
                return true; // Connection successful
            }
        }
        catch
        {
            // Connection failed, meaning the device may not be available
            return false;
        }
    }

    // Function to establish a TCP connection to a specified IP address
    static void ConnectToServer(string ip)
    {
        try
        {
            // Create a new TCP client and connect to the specified IP and port
            client = new TcpClient(ip, port);
            stream = client.GetStream(); // Obtain the network stream for data transmission
            reader = new StreamReader(stream, Encoding.UTF8); // Initialize stream reader for reading messages
            // AutoFlush pushes each line out as soon as it is written; without it, typed lines
            // could sit in the writer's buffer and never reach the other side.
            writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true }; // Initialize stream writer for sending messages
            Console.WriteLine($"Connected to {ip}. You can now start chatting."); // Notify user of successful connection
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error connecting: " + ex.Message); // Handle connection errors
        }
    }

    // Function to continuously receive messages from the connected server
    static void ReceiveMessages()
    {
        while (true)
        {
            try
            {
                string message = reader.ReadLine(); // Read messages from the stream
                // A null line means the stream has ended, so the receiver stops, while the sending
                // loop keeps running.
                if (message != null)
                {
                    Console.WriteLine("Received: " + message); // Display received message
                }
                else
                {
                    break; // The remote side closed the connection
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error receiving message: " + ex.Message); // Handle reception errors
                break; // Exit loop on error
            }
        }
    }
}
