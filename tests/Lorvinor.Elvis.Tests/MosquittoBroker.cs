/*
 * Starts a mosquitto broker process for a test on a loopback port that was free a moment earlier,
 * and blocks until the broker accepts TCP connections. The constructor picks the port, builds the
 * command line and starts the broker unless start is false. Stop needs Start to have run first,
 * while Dispose stops only a started, still running process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lorvinor.Elvis.Tests
{
    /// <summary>
    /// Debian's mosquitto on a free loopback port: "-p port" (loopback only), or the listener of a config file
    /// </summary>
    public sealed class MosquittoBroker : IDisposable
    {
        private readonly string _arguments;
        private Process _process;

        public MosquittoBroker() : this(null)
        {
        }

        internal MosquittoBroker(Func<int, string> config, bool start = true)
        {
            // Binding port 0 lets the system choose a free port; the listener is stopped again so
            // mosquitto can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _arguments = "-p " + Port;
            if (config != null)
            {
                string configFile = Path.GetTempFileName();
                File.WriteAllText(configFile, config(Port));
                // The config file replaces "-p", so the config text must declare its own listener
                // on the port it is given.
                _arguments = "-c " + configFile;
            }
            if (start)
            {
                Start();
            }
        }

        public int Port { get; }

        public void Start()
        {
            var startInfo = new ProcessStartInfo(File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto", _arguments) { RedirectStandardError = true, RedirectStandardOutput = true };
            _process = Process.Start(startInfo);
            // Reading both redirected streams keeps their pipes drained so the broker does not
            // stall on full output buffers.
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Retries every 50 ms until a connection succeeds; after 5 seconds, or once the
                // process has exited, the filter is false and the SocketException reaches the
                // caller.
                try
                {
                    using (new TcpClient("localhost", Port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 5000 && !_process.HasExited)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            if (_process?.HasExited == false)
            {
                Stop();
            }
        }
    }
}
