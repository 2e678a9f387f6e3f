/*
 * Starts child processes for the tests and merges their standard output and error into one queue
 * of lines, which WaitFor consumes in order. Parallel test runs are switched off because the
 * update tests change the process-wide current directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A process the tests run as a host, with its output read line by line.
    class Host : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        Process process;
        /// <summary>
        /// Filled from the output event threads and drained by WaitFor, so stdout and stderr lines
        /// interleave in arrival order.
        /// </summary>
        BlockingCollection<string> lines = new BlockingCollection<string>();

        public Host(string file, string args, string pathFirst = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (pathFirst != null)
            {
                // Puts pathFirst ahead of the rest of PATH, using the Unix ':' separator, so
                // executables there win over others of the same name.
                info.Environment["PATH"] = pathFirst + ":" + info.Environment["PATH"];
            }
            process = Process.Start(info);
            // Handlers are attached before the asynchronous reads begin, so no early line is
            // raised with nobody listening.
            process.OutputDataReceived += Read;
            process.ErrorDataReceived += Read;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Read(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of a stream and is not queued.
            if (e.Data != null)
            {
                lines.Add(e.Data);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free port, but the port is only known to be free while
            // this listener holds it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        // Returns the lines before the first one that holds text; fails when 20 s pass with no line.
        public List<string> WaitFor(string text)
        {
            List<string> before = new List<string>();
            string line;
            // The 20 s limit restarts with each line taken, so steady output can stretch the whole
            // wait well beyond 20 s.
            while (lines.TryTake(out line, TimeSpan.FromSeconds(20)))
            {
                if (line.Contains(text))
                {
                    return before;
                }
                before.Add(line);
            }
            throw new TimeoutException(text + " not seen; output: " + string.Join("\n", before));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the started process.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
