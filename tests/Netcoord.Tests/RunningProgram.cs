using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// One of the built programs, started as a user starts it with both settings pointed at this
// machine; it collects every line the program prints.
class RunningProgram : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly Process process;
    private readonly List<string> lines = new List<string>();

    public RunningProgram(string name, int port)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, name + ".dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.Environment["NETCOORD_BASE_IP"] = "127.0.0.";
        start.Environment["NETCOORD_PORT"] = port.ToString();
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null)
            {
                lock (lines)
                {
                    lines.Add(e.Data);
                }
            }
        };
        process.BeginOutputReadLine();
    }

    public List<string> Lines
    {
        get
        {
            lock (lines)
            {
                return new List<string>(lines);
            }
        }
    }

    // A port that nothing on this machine listens on at the moment.
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    // Polls the printed lines until the condition holds, or gives up after the timeout.
    public bool WaitFor(Func<List<string>, bool> condition)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (!condition(Lines))
        {
            if (waited.Elapsed > Timeout)
            {
                return false;
            }
            Thread.Sleep(50);
        }
        return true;
    }

    // True once the program has ended by itself and all it printed has been read.
    public bool Exits()
    {
        if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
        {
            return false;
        }
        process.WaitForExit();
        return true;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
    }
}
