// STAND-IN: non è il gateway domotico (un dispositivo di rete) ma un suo sostituto minimo per provare
// OpenConnector3 su questa macchina. Ascolta solo su 127.0.0.1 e parla la parte del protocollo OPEN
// che Bridge e Client usano: ACK, scelta della sessione, password, comandi, richieste di stato, monitor.
// Uso: mono Gateway.exe porta [password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Nit.OpenConnector3.Stubs
{
    static class Gateway
    {
        // ---------------------------------------------------------------
        #region Constants
        const string NACK = "*#*0##";
        #endregion

        // ---------------------------------------------------------------
        #region Members
        static string password = null;
        static Random random = new Random();
        static List<NetworkStream> monitors = new List<NetworkStream>();
        static Dictionary<string, string> states = new Dictionary<string, string>();   // WHO*WHERE -> ultimo comando
        static Regex regexCommand = new Regex("^\\*(?<Who>\\d+)\\*[0-9#]+\\*(?<Where>[0-9#]+)##$");
        static Regex regexStatus = new Regex("^\\*#(?<Who>\\d+)\\*(?<Where>[0-9#]+)##$");
        #endregion

        // ---------------------------------------------------------------
        #region Methods
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            if (args.Length > 1)
            {
                password = args[1];
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Gateway in ascolto su 127.0.0.1:{0}", port);
            while (true)
            {
                Thread t = new Thread(session);
                t.IsBackground = true;
                t.Start(listener.AcceptTcpClient());
            }
        }

        /// <summary>
        /// Una connessione: ACK, scelta della sessione, password, poi comandi o monitor.
        /// </summary>
        static void session(object tcpClient)
        {
            TcpClient client = (TcpClient)tcpClient;
            NetworkStream ns = client.GetStream();
            string frame;

            try
            {
                write(ns, OpenCmd.ACK);
                string sessionType = read(ns);
                if (sessionType != OpenCmd.ID_SEQ_START_SESSION_CMD && sessionType != OpenCmd.ID_SEQ_START_SESSION_MON)
                {
                    write(ns, NACK);
                    return;
                }

                if (password != null)
                {
                    string nonce = random.Next(100000000, 999999999).ToString();
                    write(ns, OpenCmd.ID_SEQ2(nonce));
                    if (read(ns) != OpenCmd.ID_SEQ2(Crypt.ApplicaAlgoritmo(long.Parse(password), nonce).ToString()))
                    {
                        write(ns, NACK);
                        return;
                    }
                }
                write(ns, OpenCmd.ACK);

                if (sessionType == OpenCmd.ID_SEQ_START_SESSION_MON)
                {
                    // Il monitor riceve soltanto: quanto invia (keep-alive) è ignorato
                    lock (monitors)
                    {
                        monitors.Add(ns);
                    }
                    while (read(ns) != null) { }
                    return;
                }

                while ((frame = read(ns)) != null)
                {
                    Match m;
                    if ((m = regexCommand.Match(frame)).Success)
                    {
                        lock (states)
                        {
                            states[m.Groups["Who"].Value + "*" + m.Groups["Where"].Value] = frame;
                        }
                        write(ns, OpenCmd.ACK);
                        lock (monitors)
                        {
                            // Monitors here receive only command frames sent through this stub by
                            // a command session, whereas a real gateway's monitor session also
                            // reports bus events that no client sent.
                            foreach (NetworkStream monitor in monitors)
                            {
                                try
                                {
                                    write(monitor, frame);
                                }
                                catch (IOException) { }
                            }
                        }
                    }
                    else if ((m = regexStatus.Match(frame)).Success)
                    {
                        lock (states)
                        {
                            // A status request replays the last command frame stored for that
                            // WHO*WHERE, or gets the ACK alone if none is stored, whereas a real
                            // gateway answers with the device's actual state.
                            if (states.TryGetValue(m.Groups["Who"].Value + "*" + m.Groups["Where"].Value, out frame))
                            {
                                write(ns, frame);
                            }
                        }
                        write(ns, OpenCmd.ACK);
                    }
                    else
                    {
                        write(ns, NACK);
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                lock (monitors)
                {
                    monitors.Remove(ns);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Legge un frame fino a '##'; null a connessione chiusa.
        /// </summary>
        static string read(NetworkStream ns)
        {
            StringBuilder sb = new StringBuilder();
            int i;

            while (!sb.ToString().EndsWith("##"))
            {
                if ((i = ns.ReadByte()) < 0)
                {
                    return null;
                }
                sb.Append((char)i);
            }
            return sb.ToString();
        }

        static void write(NetworkStream ns, string frame)
        {
            byte[] buff = Encoding.ASCII.GetBytes(frame);
            ns.Write(buff, 0, buff.Length);
        }
        #endregion
    }
}
