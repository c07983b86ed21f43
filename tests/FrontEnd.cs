/*
 * Test helpers that start the connector program and a gateway process under mono on loopback
 * ports, then talk to the program's channels. RunningProgram writes a settings XML with free
 * command and monitor ports to a temp file and starts the program, and Connect retries until a
 * channel accepts a FrontEnd. FrontEnd sends UTF-8 text and reads each reply up to a zero byte.
 * RunningGateway starts Gateway.exe with its port and the password 12345. Disposing a runner kills
 * its process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nit.OpenConnector3.Tests
{
    /// <summary>
    /// Il front end: una connessione a un canale, comandi XML in uscita e risposte chiuse da NUL in entrata.
    /// </summary>
    class FrontEnd : IDisposable
    {
        TcpClient tcpClient;
        NetworkStream ns;

        public FrontEnd(int port)
        {
            this.tcpClient = new TcpClient("127.0.0.1", port);
            this.ns = this.tcpClient.GetStream();
            // With no byte arriving for 20 seconds, ReadByte throws IOException instead of
            // blocking the test forever.
            this.ns.ReadTimeout = 20000;
        }

        public void Write(string data)
        {
            byte[] buff = Encoding.UTF8.GetBytes(data);
            this.Write(buff, 0, buff.Length);
        }

        public void Write(byte[] buff, int offset, int count)
        {
            this.ns.Write(buff, offset, count);
        }

        public string Read()
        {
            MemoryStream ms = new MemoryStream();
            int i;
            // Stops at the NUL terminator (0) or end of stream (-1); the NUL is consumed but not
            // kept, and a closed connection returns whatever arrived.
            while ((i = this.ns.ReadByte()) > 0)
            {
                ms.WriteByte((byte)i);
            }
            // Decoding the whole buffer at once keeps multi-byte UTF-8 characters intact.
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public string Send(string xml)
        {
            this.Write(xml);
            return this.Read();
        }

        public void Dispose()
        {
            this.tcpClient.Close();
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is released by Stop so the started
            // process can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// Il programma avviato con mono come da README, con un file di configurazione su porte libere.
    /// </summary>
    class RunningProgram : IDisposable
    {
        /// <summary>
        /// Each field calls FreePort separately, so the two ports come from two bind-and-release
        /// cycles.
        /// </summary>
        public readonly int CommandPort = FrontEnd.FreePort();
        public readonly int MonitorPort = FrontEnd.FreePort();
        public readonly string SettingsPath = Path.GetTempFileName();
        public readonly Process Process;

        public RunningProgram(int webServerPort)
        {
            File.WriteAllText(this.SettingsPath, string.Format(
                "<root><param name='webServerPort'>{0}</param><param name='commandPort'>{1}</param><param name='monitorPort'>{2}</param>"
                + "<param name='serverPortPollFrequency'>30</param><param name='serverPortSleepTimeOnIdle'>1</param></root>",
                webServerPort, this.CommandPort, this.MonitorPort));
            this.Process = StartMono("OpenConnector3.exe", string.Format("\"{0}\"", this.SettingsPath));
        }

        /// <summary>
        /// Avvia con mono un eseguibile copiato accanto ai test.
        /// </summary>
        public static Process StartMono(string exe, string arguments)
        {
            // The executable path is quoted so a base directory with spaces stays one argument;
            // arguments go in unquoted, so callers quote their own.
            ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments));
            psi.UseShellExecute = false;
            // Redirected so RunningGateway can read the gateway's first output line.
            psi.RedirectStandardOutput = true;
            return Process.Start(psi);
        }

        /// <summary>
        /// Apre il front end sul canale, attendendo che sia in ascolto.
        /// </summary>
        public FrontEnd Connect(int port)
        {
            // Up to 101 attempts 100 ms apart, about ten seconds, while the program opens its
            // listener; after that the SocketException propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new FrontEnd(port);
                }
                catch (SocketException)
                {
                    if (i == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            if (!this.Process.HasExited)
            {
                this.Process.Kill();
            }
        }
    }

    /// <summary>
    /// Lo stand-in del gateway (stubs/Gateway) su una porta libera, con la password 12345.
    /// </summary>
    class RunningGateway : IDisposable
    {
        public readonly int Port = FrontEnd.FreePort();
        Process process;

        public RunningGateway()
        {
            this.process = RunningProgram.StartMono("Gateway.exe", this.Port + " 12345");
            // Blocks until the gateway prints its first line, so its port is listening before the
            // constructor returns.
            this.process.StandardOutput.ReadLine();     // "Gateway in ascolto su ..."
        }

        public void Dispose()
        {
            this.process.Kill();
        }
    }
}
