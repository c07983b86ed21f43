/*
 * Relays between a front end on a loopback TCP port and a remote server reached through Client,
 * one instance per channel (COMMAND or MONITOR). DoWork starts the listener thread, which accepts
 * front-end connections and starts an asynchronous read chain. Each read is decoded into rxBuffer,
 * cut into complete <root ...> messages by getMessage and dispatched by parse on the op attribute.
 * A successful LOGIN opens the Client and starts serverBridgeThread, which sends server data back
 * to the front end as LOADOPEN replies; SAVEXML, EXPORTCSV and EXPORTTXT work on local files
 * without the server. Every reply goes through writeResponseString over the shared ns stream, and
 * Close stops both threads, closes the sockets and raises CloseServer.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using System.Globalization;
using System.IO;

namespace Nit.OpenConnector3
{
    /// <summary>
    /// Holds the state of one channel: the front-end socket and stream, the Client for the remote
    /// server, the two worker threads and the parse buffer; Dispose simply calls Close.
    /// </summary>
    public class Bridge : IDisposable
    {
        // ---------------------------------------------------------------
        #region Constants
        const int SOCKET_ERROR = -1;
        #endregion

        // ---------------------------------------------------------------
        #region Members
        ResourceManager resourceManager = new ResourceManager("Nit.OpenConnector3.Resources.Export", Assembly.GetExecutingAssembly());
        // Attenzione, il comando LOGIN del webserver e' pesantuccio e congestiona i canali di comunicazione (~400ms)
        // con la rete wireless...aumento il polling frequency da 5 a 30 sec.
        int serverPortPollFrequency = 30;    // secondi - Server port polling frequency 
        /// <summary>
        /// Seconds the bridge loop sleeps after each pass, multiplied by 1000 for Thread.Sleep (1
        /// gives 1000 ms); the public constructor overwrites this default and the polling one.
        /// </summary>
        int serverPortSleepTimeOnIdle = 1;   // secondi - Server port sleep time on idle
        /// <summary>
        /// Serializes doLogin, doSendOPEN and doLogout, so the client field is not replaced or
        /// nulled by one of them while another is writing to it.
        /// </summary>
        object syncLoginObject = new object();
        /// <summary>
        /// Taken by the BridgeIsActive setter and for the whole of abortBridgeThread, including its
        /// join of up to 5000 ms, so the setter waits while an abort is in progress.
        /// </summary>
        object syncBridgeActive = new object();
        /// <summary>
        /// Same role as syncBridgeActive, for ListenerIsActive and abortListenerThread.
        /// </summary>
        object syncListenerActive = new object();
        /// <summary>
        /// Held by asyncHandleConnection while it decodes and parses, because rxDecoder and
        /// rxBuffer carry state from one read to the next.
        /// </summary>
        object syncParse = new object();
        /// <summary>
        /// Static, so it is shared by the COMMAND and MONITOR instances and only one message box
        /// from any channel is open at a time.
        /// </summary>
        static object syncMessageBox = new object();

        /// <summary>
        /// Backing delegate for the CloseServer event; Close(true) invokes it with this bridge as
        /// sender.
        /// </summary>
        CloseServerEventHandler closeServer;
        /// <summary>
        /// Remote port passed to client.Connect in doLogin, together with the IP sent by the front
        /// end.
        /// </summary>
        int webServerPort = 0;
        /// <summary>
        /// Local port that listenerWorkThread binds on the loopback address.
        /// </summary>
        int serverPort = 0;
        /// <summary>
        /// Created in doLogin only after a successful login; stopped and set to null by
        /// abortBridgeThread.
        /// </summary>
        Thread bridgeThread = null;
        Thread listenerThread = null;
        /// <summary>
        /// Loop flags polled by serverBridgeThread and listenerWorkThread; the abort methods clear
        /// them to make the loops end.
        /// </summary>
        bool bridgeIsActive;
        bool listenerIsActive;
        BridgeType bridgeType;
        string channelName;
        string xmlConfigurationFilePath;
        /// <summary>
        /// Stream over the current front-end socket, replaced on each Accept and set to null by
        /// Close; writeResponseString drops replies while it is null.
        /// </summary>
        NetworkStream ns = null;
        /// <summary>
        /// Latest accepted front-end socket; the stream built on it owns it, so closing ns closes
        /// this socket too.
        /// </summary>
        Socket sck = null;
        Socket sckListner = null;
        /// <summary>
        /// Connection to the remote server: created by doLogin, closed and nulled by doLogout and
        /// by serverBridgeThread when its loop ends.
        /// </summary>
        Client client = null;
        /// <summary>
        /// Reused by every BeginRead; only one read is outstanding at a time because the next
        /// BeginRead is issued only after the previous bytes are processed.
        /// </summary>
        byte[] readBuffer = new byte[1024];
        AsyncCallback readCallBack = null;
        /// <summary>
        /// Decoded text not yet consumed as a complete message; getMessage appends to it and keeps
        /// the unconsumed tail for the next read.
        /// </summary>
        string rxBuffer = string.Empty;
        Decoder rxDecoder = Encoding.UTF8.GetDecoder();     // tiene un carattere diviso tra due letture
        Regex regexRxBuffer = new Regex(
            "(?<Message>(<root.*?>.*?</root>)|(<root.*?/>))",
            RegexOptions.Compiled |
            RegexOptions.Singleline |
            RegexOptions.Multiline |
            RegexOptions.IgnoreCase |
            RegexOptions.IgnorePatternWhitespace);
        #endregion

        
        // ---------------------------------------------------------------
        #region Properties
        
        /// <summary>
        /// Get: COMMAND | MONITOR
        /// </summary>
        public string ChannelName
        {
            get { return channelName; }
        }
        /// <summary>
        /// Reads are not locked; the setter takes the same lock as abortBridgeThread.
        /// </summary>
        public bool BridgeIsActive
        {
            get { return bridgeIsActive; }
            set { lock (syncBridgeActive) { bridgeIsActive = value; } }
        }
        public bool ListenerIsActive
        {
            get { return listenerIsActive; }
            set { lock (syncListenerActive) { listenerIsActive = value; } }
        }
        #endregion

        // ---------------------------------------------------------------
        #region Events
        public event CloseServerEventHandler CloseServer
        {
            // Handlers are combined into closeServer, which Close(true) invokes synchronously on
            // whatever thread calls Close.
            add
            {
                lock (this)
                {
                    this.closeServer += value;
                }
            }
            remove
            {
                lock (this)
                {
                    this.closeServer -= value;
                }
            }
        }
        #endregion

        #region DllImport
        /// <summary>
        /// Native setsockopt used by SetSocketOption, which passes optionValue by reference with a
        /// length of Marshal.SizeOf of an int, that is 4 bytes; SetLastError lets
        /// Marshal.GetLastWin32Error read the error after a failure.
        /// </summary>
        [DllImport("Winsock", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int setsockopt(
            IntPtr _sock,
            System.Net.Sockets.SocketOptionLevel level,
            System.Net.Sockets.SocketOptionName name,
            ref int optionValue,
            int int_val);
        #endregion

        // ---------------------------------------------------------------
        #region Construction
        public Bridge(
            int webServerPort,
            int serverPort,
            BridgeType bridgeType,
            int serverPortPollFrequency,
            int serverPortSleepTimeOnIdle,
            string xmlConfigurationFilePath)
            : this(bridgeType)
        {
            // The chained constructor has already set bridgeType and channelName; the relay stays
            // off until a LOGIN succeeds.
            BridgeIsActive = false;
            this.webServerPort = webServerPort;
            this.serverPort = serverPort;
            // Both values are in seconds: serverBridgeThread turns the poll frequency into a
            // TimeSpan and multiplies the sleep time by 1000.
            this.serverPortPollFrequency = serverPortPollFrequency;
            this.serverPortSleepTimeOnIdle = serverPortSleepTimeOnIdle;
            this.xmlConfigurationFilePath = xmlConfigurationFilePath;
        }

        /// <summary>
        /// Any bridgeType other than COMMAND gets the name MONITOR; channelName goes into the sk
        /// attribute of almost every reply.
        /// </summary>
        Bridge(BridgeType bridgeType)
        {
            this.bridgeType = bridgeType;
            if (bridgeType == BridgeType.COMMAND)
            {
                channelName = "COMMAND";
            }
            else
            {
                channelName = "MONITOR";
            }
        }
        #endregion

        // ---------------------------------------------------------------
        #region Methods
        public void DoWork()
        {
            // Starts only the listener and returns at once; the relay thread is started later by
            // doLogin.
            listenerThread = new Thread(listenerWorkThread);
            listenerThread.Start();
        }
        
        /// <summary>
        /// Processing loop (bridge with remote web server).
        /// </summary>
        private void serverBridgeThread()
        {
            // The doubled braces survive this Format as a literal {0}, so each fragment can be
            // placed later: for COMMAND the template is "<root op='LOADOPEN' sk='COMMAND'
            // status='OK'>{0}##</root>", and fragment "abc" is sent as
            // "...status='OK'>abc##</root>", with the delimiter restored.
            string okResponse = string.Format("<root op='LOADOPEN' sk='{0}' status='OK'>{{0}}##</root>", channelName);
            // Sent when a polling write fails, or when an unexpected error occurs while polling is
            // enabled.
            string badResponse = string.Format("<root op='ISDOWN' sk='{0}' status='KO' />", channelName);
            Regex reg = null;
            string[] arr;
            string s;
            DateTime lastCheckLink = DateTime.Now;
            // Built from seconds: the default 30 gives 00:00:30 between polling writes.
            TimeSpan pollingFreq = new TimeSpan(0, 0, this.serverPortPollFrequency);
            // Anche se il S.O. è superiore alla seconda versione non uso il polling.
            // Infatti se uso il polling con il canale comandi monopolizzo costantemente
            // il canale di comunicazione sul quale posso ricevere i feedback del sistema
            // domotico. Nella prima versione sul pocket avevo preso questa scelta
            // perchè nel sistema pocket senza il polling "AVVISI" non mi arrivava.
            bool skipPolling = (Environment.OSVersion.Version.Major >= 5);

            // The inner catch swallows a failed regex build; reg then stays null, the finally
            // block skips the whole loop and the thread ends without touching client.
            try
            {
                // ======================================================
                // Inizializza decoder per capire quando il messaggio XML
                // inviato dal server finisce in modo che possa inviarlo
                // in un messaggio tutto unico.
                // Nota: ho individuato il limite nel '##'.
                try
                {
                    // Matches the literal "##" used to split server text: "A##B##" splits into
                    // "A", "B" and "", and the empty piece is dropped by the Trim check below.
                    reg = new Regex(
                        "\\#\\#",
                        RegexOptions.Compiled |
                        RegexOptions.Multiline |
                        RegexOptions.IgnoreCase |
                        RegexOptions.IgnorePatternWhitespace);
                }
                catch { }

                //======================================================
            }
            finally
            {
                if (reg != null)
                {
                    // Runs until abortBridgeThread clears the flag or a NullReferenceException
                    // (client set to null by doLogout on another thread) clears it in the catch
                    // below.
                    while (BridgeIsActive)
                    {
                        try
                        {
                            // DataAvailable does not block, so each pass ends after at most one
                            // sleep and a cleared flag is seen within about
                            // serverPortSleepTimeOnIdle seconds.
                            if (client.NS.DataAvailable)
                            {
                                s = client.Read();

                                // Lo strumento invia per ogni comando all'applicativo
                                // tanti frammenti del messaggio xml di risposta uno
                                // per ogni parte conosciuta.
                                if (s != string.Empty)
                                {
                                    // Each non-blank fragment becomes its own LOADOPEN message to
                                    // the front end, so one server read can produce several
                                    // replies.
                                    arr = reg.Split(s);
                                    for (int i = 0; i < arr.Length; i++)
                                    {
                                        if (arr[i].Trim().Length > 0)
                                        {
                                            writeResponseString(string.Format(okResponse, arr[i]));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Polls only when skipPolling is false and a full period has
                                // passed: with 30 s, a check at 29 s does nothing and one at 30 s
                                // writes.
                                if (!skipPolling &&				// skipPolling == false -> Do polling 
                                    (DateTime.Now - lastCheckLink) >= pollingFreq)
                                {
                                    try
                                    {
                                        // Writes OpenCmd.ACK to the server; a false result or an
                                        // exception both produce the ISDOWN reply.
                                        if (!client.WriteAndFlush(OpenCmd.ACK))
                                        {
                                            writeResponseString(badResponse);
                                        }
                                    }
                                    catch // Client reported disconnection
                                    {
                                        writeResponseString(badResponse);
                                    }
                                    // Reset whether the write worked or not, so at most one
                                    // polling write goes out per period.
                                    lastCheckLink = DateTime.Now;
                                }
                            }

                            // Skips the sleep once the flag is cleared, so an abort's join is not
                            // held up by a full idle sleep.
                            if (BridgeIsActive)
                            {
                                Thread.Sleep(this.serverPortSleepTimeOnIdle * 1000);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A null reference here means client was set to null on another
                            // thread, and the session is treated as ended; the loop exits on its
                            // next check.
                            if (ex is NullReferenceException)
                            {
                                BridgeIsActive = false;
                            }
                            else
                            {
                                // With polling disabled other errors are not reported; the loop
                                // sleeps and tries again.
                                if (!skipPolling)
                                {
                                    writeResponseString(badResponse);
                                }

                                if (BridgeIsActive)
                                {
                                    Thread.Sleep(this.serverPortSleepTimeOnIdle * 1000);
                                }
                            }
                        }
                    }

                    // Closed and cleared on the way out, so no later operation reuses a Client
                    // whose relay loop has stopped.
                    if (client != null)
                    {
                        client.Close();
                    }
                    client = null;
                }
            }
        }

        /// <summary>
        /// Processing loop (bridge with local /API) [1].
        /// </summary>
        private void listenerWorkThread()
        {

            // Bound on the loopback address, so only processes on this machine can connect.
            IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, this.serverPort);

            sckListner = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp);

            // Set before Bind so the accept loop runs; abortListenerThread clears it.
            ListenerIsActive = true;
            try
            {
                sckListner.Bind(ep);
                // Backlog of one pending connection; the program serves a single front end at a
                // time.
                sckListner.Listen(1);
                while (listenerIsActive)
                {
                    try
                    {
                        // Blocks until a front end connects. When Close shuts sckListner, Accept
                        // throws; the inner catch swallows it and the loop ends because
                        // ListenerIsActive was already cleared.
                        sck = sckListner.Accept();
                        if (ns != null)
                        {
                            ns.Close();     // un nuovo front end prende il posto del precedente
                        }
                        // ownsSocket is true, so closing this stream also closes sck.
                        // setupListeningChannel then starts the read chain and the loop goes
                        // straight back to Accept.
                        ns = new NetworkStream(sck, FileAccess.ReadWrite, true);
                        this.setupListeningChannel();
                    }
                    catch (Exception ex)
                    {
                        // A null reference (for example sckListner set to null by Close) ends the
                        // loop; any other exception is swallowed and Accept is retried while the
                        // flag is still set.
                        if (ex is NullReferenceException)
                        {
                            break;
                        }
                    }
                }
            }
            catch (SocketException ex) // In una sessione di dialer successiva alla prima..
            {
                // Sotto Mono due MessageBox aperti insieme da thread diversi fanno cadere il programma: uno alla volta.
                lock (syncMessageBox)
                {
                    // Reached when Bind or Listen fails, typically because another instance holds
                    // the port; the finally block still runs Close afterwards.
                    MessageBox.Show(string.Format("Impossibile creare un'istanza del server {0}: socket già in uso. ({1})", channelName, ex.Message), "OpenConnector3");
                }
            }
            finally
            {
                // Runs on every exit path, bind failure included, so sockets are released and
                // CloseServer subscribers are told; abortListenerThread skips its join and abort
                // because it is running on this same thread.
                this.Close();
            }
        }

        /// <summary>
        /// Imposta il socket per l'ascolto e la ricezione dei frames.
        /// </summary>
        private bool setupListeningChannel()
        {
            // Returns false when there is no readable stream or BeginRead throws; the only call,
            // in listenerWorkThread, ignores the result.
            bool r = false;

            if ((ns != null) && ns.CanRead)
            {
                readCallBack = new AsyncCallback(this.asyncHandleConnection);
                try
                {
                    // Starts the first read; from then on asyncHandleConnection issues each
                    // following BeginRead after it has processed the bytes.
                    ns.BeginRead(
                        readBuffer, 0, readBuffer.Length,
                        readCallBack,
                        ns);
                    r = true;
                }
                catch { }
            }
            return r;
        }

        /// <summary>
        /// Runs on a thread-pool thread for each completed read, and keeps the read chain going by
        /// issuing the next BeginRead itself.
        /// </summary>
        private void asyncHandleConnection(IAsyncResult ar)
        {
            try
            {
                int bytesRead = ns.EndRead(ar);

                // Zero bytes means the front end closed its side. Only this stream and socket are
                // closed and the chain stops; the listener keeps accepting and any relay thread
                // keeps running.
                if (bytesRead == 0)
                {
                    ns.Close();
                    sck.Close();
                }
                else
                {
                    string request;
                    lock (syncParse)
                    {
                        // The decoder holds back an incomplete UTF-8 sequence: if a read ends
                        // after the first of the two bytes of "è", GetCharCount leaves it out and
                        // the character is produced at the start of the next read.
                        char[] chars = new char[rxDecoder.GetCharCount(readBuffer, 0, bytesRead)];
                        rxDecoder.GetChars(readBuffer, 0, bytesRead, chars, 0);
                        // NUL characters are removed, so zero-terminated frames become plain XML
                        // text before they are buffered.
                        request = new string(chars).Replace("\0", string.Empty);
                        // parse consumes at most one message per call: it returns its op, an error
                        // text, or an empty string when rxBuffer holds no complete message.
                        string opt = this.parse(request);
                        // Una lettura può portare più comandi: interpreta anche quelli rimasti nel buffer
                        while (opt != string.Empty && opt != "QUIT")
                        {
                            opt = this.parse(string.Empty);
                        }
                        // QUIT tears down the whole channel, listener included; any other outcome
                        // re-arms the read, still inside the lock.
                        if (opt == "QUIT")
                        {
                            this.Close();
                        }
                        else
                        {
                            ns.BeginRead(readBuffer, 0, readBuffer.Length, readCallBack, ns);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, for example EndRead on a stream already closed, are only printed,
                // and the read chain ends there.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Chiude il canale corrente.
        /// </summary>
        public void Close()
        {
            this.Close(true);
        }

        /// <summary>
        /// Chiude il canale corrente.
        /// </summary>
        /// <param name="notifyOtherChannels">if true notifica eventuali listeners degli eventi.</param>
        public void Close(bool notifyOtherChannels)
        {
            // The relay is stopped first (join, abort, client closed), then the listener; ns is
            // closed last so the QUIT reply below can still be written.
            this.abortBridgeThread();
            this.abortListenerThread();

            if (this.sckListner != null)
            {
                try
                {
                    // The QUIT reply is sent only while the listener socket exists, so a second
                    // Close sends nothing to the front end.
                    this.writeResponseString(string.Format("<root op='QUIT' sk='{0}' status='OK'/>", channelName));
                    this.sckListner.Close();
                    this.sckListner = null;
                }
                catch { }
            }

            if (this.sck != null)
            {
                try
                {
                    this.sck.Close();
                    this.sck = null;
                }
                catch { }
            }

            if (this.ns != null)
            {
                try
                {
                    this.ns.Close();
                    this.ns = null;
                }
                catch { }
            }

            // Raised on every call with notifyOtherChannels true, even when everything was already
            // closed, with this bridge as both sender and argument.
            if (notifyOtherChannels && this.closeServer != null)
            {
                this.closeServer(this, new CloseServerEventArgs(this));
            }
        }

        /// <summary>
        /// Legge byte per byte lo stream del socket corrente e
        /// traduce il contenuto dello stream in stringa;
        /// leggendo byte per byte lo stream di comunicazione la lettura
        /// è bloccante solo fino al prossimo ntoEnd che significa che
        /// la comunicazione si è interrotta temporaneamente.
        /// </summary>
        /// <returns>stringa corrente.</returns>
        private string readString()
        {
            int i = 0;
            StringBuilder sb = new StringBuilder();

            try
            {
                while ((i = ns.ReadByte()) > 0)
                {
                    sb.Append((char)i);
                }
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Scrive una stringa in uscita dal bridge gestore del channel.
        /// </summary>
        /// <param name="data">Dati da scrivere sul canale di streaming in uscita.</param>
        public void writeResponseString(string data)
        {
            // Encoded before the lock is taken, so time under the lock is spent only on the write.
            byte[] buff = Encoding.UTF8.GetBytes(data);
            // Local copy, so the null check and the lock work on the same object even if another
            // thread replaces or clears ns meanwhile.
            NetworkStream stream = ns;

            if (stream == null)
            {
                return;
            }

            // Serializes replies from the relay thread and from the read callbacks, so two
            // messages never interleave on the wire.
            lock (stream)
            {
                if (ns != null)
                {
                    try
                    {
                        ns.Write(buff, 0, buff.Length);
                        // Each message ends with a single zero byte: a 20-byte reply goes out as
                        // 21 bytes. Write errors are swallowed and that reply is lost.
                        ns.WriteByte(0);
                    }
                    catch { }
                }
            }
        }

        private void doLogout()
        {
            // Under the login lock, so logout cannot run in the middle of a login or a SENDOPEN.
            lock (syncLoginObject)
            {
                // With no front-end stream nothing is done at all, not even closing client.
                if (ns != null)
                {
                    try
                    {
                        if (client != null)
                        {
                            // The status reflects only the local network check, not whether
                            // client.Close worked.
                            if (isNetworkConnected())
                            {
                                writeResponseString(string.Format("<root op='LOGOUT' sk='{0}' status='OK' />", channelName));
                            }
                            else
                            {
                                writeResponseString(string.Format("<root op='LOGOUT' sk='{0}' status='KO'>Connessione non presente.</root>", channelName));
                            }
                            try
                            {
                                client.Close();
                            }
                            catch { }
                            finally
                            {
                                // Set to null even when Close throws; a running relay loop then
                                // fails on client.NS and stops through its NullReferenceException
                                // branch.
                                client = null;
                            }
                        }
                        else
                        {
                            writeResponseString(string.Format("<root op='LOGOUT' sk='{0}' status='KO'>Impossibile effettuare logout senza una connessione attiva.</root>", channelName));
                        }
                    }
                    catch { }
                    try
                    {
                        // Waits up to 5000 ms for the relay thread to see the cleared flag or the
                        // null client, then aborts it if still alive.
                        this.abortBridgeThread();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Updates the configuration file all-or-nothing. The first pass checks that every
        /// requested name exists as a root param, and the second copies each request's text into
        /// the matching direct child and saves once. Requesting A and B when the file holds only A
        /// sends a KO naming B and leaves the file unchanged. Unlike the other replies, sk is empty
        /// here.
        /// </summary>
        private void doSaveXML(XmlNodeList openCmdChildNodes)
        {
            string errResponse = "<root op='SAVEXML' sk='' status='KO'>{0}</root>";
            string name = string.Empty;

            if (File.Exists(this.xmlConfigurationFilePath))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(this.xmlConfigurationFilePath);
                bool ret = true;
                XmlNode rootNode = xd.DocumentElement;

                foreach (XmlNode paramNode in openCmdChildNodes)
                {
                    // A request param without a name attribute throws here; the exception reaches
                    // parse, which sends a KO reply with op SAVEXML.
                    name = paramNode.SelectSingleNode("@name").Value;
                    if (null == rootNode.SelectSingleNode(string.Format("//root/param[@name='{0}']", name)))
                    {
                        ret = false;
                        break;
                    }
                }

                if (!ret)
                {
                    this.writeResponseString(string.Format(errResponse, string.Format("Elemento da aggiornare non trovato ({0}).", name)));
                    return;
                }

                try
                {
                    // Updates only the first direct child param with a matching name, then moves
                    // on to the next request.
                    foreach (XmlNode paramNode in openCmdChildNodes)
                    {
                        name = paramNode.SelectSingleNode("@name").Value;
                        foreach (XmlNode paramChildNode in rootNode.ChildNodes)
                        {
                            if ((paramChildNode.LocalName == "param") && (paramChildNode.Attributes["name"].Value == name))
                            {
                                paramChildNode.InnerText = paramNode.InnerText;
                                break;
                            }
                        }
                    }
                    // Saved once, after every update; a save failure goes to the catch below and
                    // is reported with the file path.
                    xd.Save(this.xmlConfigurationFilePath);
                    this.writeResponseString("<root op='SAVEXML' sk='' status='OK' />");
                }
                catch (Exception ex)
                {
                    this.writeResponseString(string.Format(errResponse, string.Format("Errore nell'aggiornamento del file {0}: {1}.", xmlConfigurationFilePath, ex.Message)));
                }
            }
            else
            {
                this.writeResponseString(string.Format(errResponse, string.Format("Il file specificato ({0}) non esiste.", xmlConfigurationFilePath)));
            }
        }

        /// <summary>
        /// Forwards the message text to the server without waiting for an answer; a successful
        /// write sends no reply, and the server's data comes back through the relay thread as
        /// LOADOPEN messages.
        /// </summary>
        private void doSendOPEN(string openCmd)
        {
            string errResponse = "<root op='LOADOPEN' sk='{0}' status='KO'>{1}</root>";

            lock (syncLoginObject)
            {
                if (isNetworkConnected())
                {
                    if (client != null)
                    {
                        try
                        {
                            // A false result and an exception get separate KO texts: a failed
                            // write versus a missing connection.
                            if (!client.WriteAndFlush(openCmd))
                            {
                                this.writeResponseString(string.Format(errResponse, channelName, "Errore di scrittura OPEN. Timeout scaduto o connessione persa"));
                            }
                        }
                        catch
                        {
                            this.writeResponseString(string.Format(errResponse, channelName, "Connessione non presente"));
                        }
                    }
                    else
                    {
                        this.writeResponseString(string.Format(errResponse, channelName, "Connessione con il server web non attiva"));
                    }
                }
                else
                {
                    this.writeResponseString(string.Format(errResponse, channelName, "Connessione non presente"));
                }
            }
        }

        /// <summary>
        /// Answers only from the local network check and never touches client or the remote server.
        /// </summary>
        private void doWelcome()
        {
            if (isNetworkConnected())
            {
                writeResponseString(string.Format("<root op='WELCOME' sk='{0}' status='OK' />", channelName));
            }
            else
            {
                writeResponseString(string.Format("<root op='WELCOME' sk='{0}' status='KO'>Connessione non presente.</root>", channelName));
            }
        }

        /// <summary>
        /// Runs the whole handshake under the login lock, after stopping any running relay and
        /// closing the previous client. Only when the final server answer equals OpenCmd.ACK are
        /// LOGIN OK sent and the relay thread started. Every failure, including a password that
        /// long.Parse rejects (for example "abc"), ends in a KO reply carrying the reason.
        /// </summary>
        private void doLogin(string IP, string password, string tipo)
        {
            string pwdOpen = string.Empty;
            string response = string.Empty;
            bool connected = false;
            string errResponse = "<root op='LOGIN' sk='{0}' status='KO'>{1}</root>";
            string strDATA = string.Empty;

            lock (syncLoginObject)
            {
                if (isNetworkConnected())
                {
                    try
                    {
                        // Login iniziale
                        this.abortBridgeThread();
                        // The old connection is closed before a new Client replaces it, so a
                        // repeated LOGIN does not leave the earlier server session open.
                        if (client != null)
                        {
                            client.Close();
                        }
                        client = new Client();
                        // The start string depends on the channel type: MONITOR and COMMAND send
                        // different session-start strings.
                        if (bridgeType == BridgeType.MONITOR)
                        {
                            strDATA = OpenCmd.ID_SEQ_START_SESSION_MON;
                        }
                        else
                        {
                            strDATA = OpenCmd.ID_SEQ_START_SESSION_CMD;
                        }

                        if (client.Connect(IP, webServerPort))
                        {
                            response = client.Read(30000);
                            // The server's first answer must equal OpenCmd.ACK before anything is
                            // sent; anything else gives the timeout/unrecognized KO.
                            if (response == OpenCmd.ACK)
                            {
                                client.Write(strDATA);
                                response = client.Read(30000);
                                // The password step runs only if the answer is recognized by
                                // OpenCmd.IsID_SEQ1; otherwise that answer itself is compared with
                                // ACK below, so a server that accepts the session at once logs in
                                // without it.
                                if (OpenCmd.IsID_SEQ1(response))
                                {
                                    // Login con password di connessione e new_password
                                    pwdOpen = string.Format("{0}", Crypt.ApplicaAlgoritmo(long.Parse(password), OpenCmd.ExtractDigitsFromSeq1(response)));
                                    client.Write(OpenCmd.ID_SEQ2(pwdOpen));// Send new_password
                                    response = client.Read(30000);
                                }

                                if (response == OpenCmd.ACK)
                                {
                                    writeResponseString(string.Format("<root op='LOGIN' sk='{0}' status='OK' />", channelName));
                                    connected = true;
                                }
                                else
                                {
                                    writeResponseString(string.Format(errResponse, channelName, "Password di connessione non riconosciuta"));
                                }
                            }
                            else
                            {
                                writeResponseString(string.Format(errResponse, channelName, "Timeout sulla connessione al server o connessione non riconosciuta"));
                            }
                        }
                        else
                        {
                            writeResponseString(string.Format(errResponse, channelName, "Impossibile connettersi al server"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from connect, reads, writes or parsing the password become a
                        // KO reply with the exception text, and the relay is not started.
                        writeResponseString(string.Format(errResponse, channelName, ex.Message));
                    }

                    // BridgeIsActive is set before Start so the loop's first check passes, and all
                    // of this still runs under the login lock.
                    if (connected == true)
                    {
                        // Configura thread di bridging
                        bridgeThread = new Thread(serverBridgeThread);
                        BridgeIsActive = true;
                        bridgeThread.Start();
                    }
                }
                else
                {
                    writeResponseString(string.Format(errResponse, channelName, "Connessione non presente"));
                }
            }
        }

        /// <summary>
        /// Writes an indented text report of the project XML the front end sends: header,
        /// interfaces, level-3 items grouped by area, level-4 items grouped by interface address
        /// and then by area, and finally the command devices. If no file name is given, a save
        /// dialog asks for one. Every item's details are written by emitItemNodeTXT.
        /// </summary>
        private void doExportTXT(string fileName, string xmlContent, string language)
        {
            string errResponse = "<root op='EXPORTTXT' sk='{0}' status='KO'>{1}</root>";
            XmlDocument xd = new XmlDocument();
            XmlNodeList list;
            // Numbering starts at 1 and goes up by one per interface, so two matching items print
            // as numbers 1 and 2 after the localized label.
            int nInterface = 1;
            // Both lists act as sorted sets of distinct values: key equals value and the
            // ContainsKey check stops Add from throwing on repeats. With the default string
            // comparer, values "2", "10", "2" give keys "10", "2".
            SortedList<string, string> addresses = new SortedList<string, string>();
            SortedList<string, string> areas = new SortedList<string, string>();
            // Only returns a CultureInfo; the thread's culture is not changed, and the value is
            // passed to each GetString call.
            CultureInfo culture = selectThreadLanguage(language);
            
            try
            {
                xd.LoadXml(xmlContent);

                if (string.IsNullOrEmpty(fileName))
                {
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.Filter = "TXT files (*.txt)|*.txt|All files (*.*)|*.*";
                    saveFileDialog1.FilterIndex = 1;
                    saveFileDialog1.FileName = string.Empty;
                    // La finestra di dialogo vuole un thread STA: la lettura dal socket arriva su un thread del pool.
                    Thread dialogThread = new Thread(delegate()
                    {
                        if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            fileName = saveFileDialog1.FileName;
                        }
                    });
                    dialogThread.SetApartmentState(ApartmentState.STA);
                    dialogThread.Start();
                    // Join blocks the pool thread that is running the read callback, which still
                    // holds syncParse, so no further front-end input is processed until the dialog
                    // closes.
                    dialogThread.Join();
                }

                // Empty when the dialog was cancelled, or when no path was given and the dialog
                // returned nothing.
                if (string.IsNullOrEmpty(fileName))
                {
                    writeResponseString(string.Format(errResponse, channelName, "Operazione annullata dall'utente"));
                    return;
                }

                // StreamWriter(path) overwrites any existing file and writes UTF-8.
                using (TextWriter tw = new StreamWriter(fileName))
                {
                    // A missing element makes SelectSingleNode return null and this throws; the
                    // catch reports it with the file name, and whatever was already written stays
                    // in the file.
                    tw.WriteLine(xd.SelectSingleNode("//MYHOME_PROJECT/@PROJECT_NAME").Value);
                    tw.WriteLine(xd.SelectSingleNode("//MYHOME_PROJECT/XML_DATA/DATE").InnerText);
                    tw.WriteLine();
                    tw.WriteLine();

                    #region Automazione
                    tw.WriteLine(resourceManager.GetString("Automazione", culture));
                    tw.WriteLine();
                    tw.WriteLine();
                    #endregion
                    // Interfacce
                    tw.WriteLine(resourceManager.GetString("Interfacce", culture));
                    tw.WriteLine();

                    // Ricerca interfacce
                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[ITEM_CODE='F422']");
                    // Items whose ITEM_CODE is F422 are listed as numbered interfaces, each with
                    // its details.
                    foreach (XmlNode n0 in list)
                    {
                        tw.WriteLine("\t{0} {1}", resourceManager.GetString("Interfaccia", culture), nInterface++);
                        emitItemNodeTXT(tw, n0, "\t\t");
                    }
                    tw.WriteLine();

                    // Montante
                    tw.WriteLine(resourceManager.GetString("MontantePrivato", culture));
                    tw.WriteLine();

                    tw.WriteLine();
                    // Collects the distinct values of configuration keys A and A1 of level-3
                    // items; each value becomes one area heading.
                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE");
                    foreach (XmlNode n0 in list)
                    {
                        if (!addresses.ContainsKey(n0.InnerText))
                        {
                            addresses.Add(n0.InnerText, n0.InnerText);
                        }
                    }

                    // For each area, selects level-3 items that are not one of the eight command
                    // codes and whose A or A1 equals it; "/.." steps from CONF_OBJECT back to its
                    // ITEM. An item with A=1 and A1=2 is listed under both areas.
                    foreach (string area in addresses.Keys)
                    {
                        list = xd.SelectNodes(
                            string.Format(
                            "//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3'][ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/1' and ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H44653' and ITEM_CODE != 'L/H4651/2']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{0}']/..",
                            area.Trim()));
                        // The heading appears only if something matched, so an area whose items
                        // are all command devices gets no heading.
                        if (list.Count > 0)
                        {
                            tw.WriteLine("\t{0} {1}", resourceManager.GetString("Ambiente", culture), area.Trim());
                            foreach (XmlNode n0 in list)
                            {
                                emitItemNodeTXT(tw, n0, "\t\t");
                                tw.WriteLine();
                            }
                        }
                    }

                    // Distinct interface addresses of level-4 items, sorted, each starting its own
                    // section.
                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']/INTERFACE_ADDRESS");
                    foreach (XmlNode n0 in list)
                    {
                        if (!areas.ContainsKey(n0.InnerText))
                        {
                            areas.Add(n0.InnerText, n0.InnerText);
                        }
                    }
                    tw.WriteLine();
                    tw.WriteLine();

                    // Section header made of localized words, level 4 and the address, then that
                    // interface's items grouped by area.
                    foreach (string afferh4 in areas.Keys)
                    {
                        tw.WriteLine("{0}: {1} 4, {2} {3}",
                            resourceManager.GetString("BusLocale", culture),
                            resourceManager.GetString("Livello", culture),
                            resourceManager.GetString("Indirizzo", culture),
                            afferh4.Trim());
                        tw.WriteLine();
                        // Cleared per interface, so the areas listed are only those used by this
                        // interface's items.
                        addresses.Clear();
                        list = xd.SelectNodes(
                            string.Format("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']"
                            + "[INTERFACE_ADDRESS='{0}']"
                            + "/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE", afferh4.Trim())
                            );
                        foreach (XmlNode n0 in list)
                        {
                            if (!addresses.ContainsKey(n0.InnerText))
                            {
                                addresses.Add(n0.InnerText, n0.InnerText);
                            }
                        }
                        foreach (string area in addresses.Keys)
                        {
                            list = xd.SelectNodes(
                                string.Format("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']"
                                + "[INTERFACE_ADDRESS='{0}']"
                                + "[ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/1' and ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H44653' and ITEM_CODE != 'L/H4651/2']"
                                    // Controllo inserito perchè h4 di un tipo e poi di un'altro tipo causava 
                                    // incongruenze inserendo sia i dispositivi di comando che quelli dell'h4
                                    // ma il determinatore del dispositivo è l'indirizzo dell'interfaccia h4.
                                + "/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{1}']"
                                + "/..", afferh4.Trim(), area.Trim()));
                            // Unlike the level-3 section, the two blank lines below are written
                            // for every area, even one with no matching items.
                            if (list.Count > 0)
                            {
                                tw.WriteLine("\t{0} {1}",
                                    resourceManager.GetString("Ambiente", culture),
                                    area.Trim());
                                foreach (XmlNode n0 in list)
                                {
                                    tw.WriteLine("\t\t{0} {1}",
                                        resourceManager.GetString("Dispositivo", culture),
                                        n0.SelectSingleNode("ID_ITEM").InnerText);
                                    emitItemNodeTXT(tw, n0, "\t\t\t");
                                }
                            }
                            tw.WriteLine();
                            tw.WriteLine();
                        }
                    }
                    tw.WriteLine(resourceManager.GetString("Comandi", culture));
                    // Command devices are listed last, by item code alone, at any bus level.
                    list = xd.SelectNodes(
                        "//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[(ITEM_CODE = 'L/H4652/3' or ITEM_CODE = 'L/H4652/2' or ITEM_CODE = 'L/H4651/1' or ITEM_CODE = 'HC/HS4680' or ITEM_CODE = 'L/H4656' or ITEM_CODE = 'L/H4655' or ITEM_CODE = 'L/H44653' or ITEM_CODE = 'L/H4651/2')]");
                    foreach (XmlNode n0 in list)
                    {
                        tw.WriteLine("\t{0} {1}",
                            resourceManager.GetString("Dispositivo", culture),
                            n0.SelectSingleNode("ID_ITEM").InnerText);
                        emitItemNodeTXT(tw, n0, "\t\t");
                    }
                    tw.Close();     // il file è completo prima della risposta
                    writeResponseString(string.Format(
                        "<root op='EXPORTTXT' sk='{0}' status='OK'></root>", channelName));
                }
            }
            catch (Exception ex)
            {
                // Any failure, XML parse errors included, becomes a KO reply with the file name,
                // which may still be empty if the failure came before the dialog.
                this.writeResponseString(
                    string.Format(errResponse, channelName,
                    string.Format("Errore nel salvataggio del file {0}: {1}",
                    fileName, ex.Message)));
            }
        }

        /// <summary>
        /// Esporta il testo del nodo corrente.
        /// </summary>
        void emitItemNodeTXT(TextWriter tw, XmlNode item, string indent)
        {
            // First line: indent, item code, default description and user description,
            // comma-separated.
            tw.WriteLine("{0}{1}, {2}, {3}",
                indent,
                item.SelectSingleNode("ITEM_CODE").InnerText,
                item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText,
                item.SelectSingleNode("ITEM_USER_DESC").InnerText);

            // Second line: every configuration key and value, so keys A=1 and B=2 give "A: 1, B:
            // 2"; an item with none gives a line holding only the indent.
            tw.Write(indent);
            XmlNodeList conf_objects = item.SelectNodes("CONF_OBJECT");
            XmlNode data;
            for (int i = 0; i < conf_objects.Count; i++)
            {
                data = conf_objects[i];
                tw.Write("{0}: {1}",
                data.SelectSingleNode("KEY_CONF").InnerText,
                data.SelectSingleNode("KEY_VALUE").InnerText);
                // The separator goes only between pairs, never after the last.
                if (i < (conf_objects.Count - 1))
                {
                    tw.Write(", ");
                }
            }
            tw.WriteLine();
            tw.WriteLine();
        }

        /// <summary>
        /// Same selection as doExportTXT, but one tab-separated row per item under a header row,
        /// written as UTF-16. Each row is a fixed prefix of project, date, system, position, level,
        /// address and area, then item code, two descriptions and one KEY=VALUE cell per
        /// configuration object. Cancelled dialogs and errors get KO replies as in the text export.
        /// </summary>
        private void doExportCSV(string fileName, string xmlContent, string language)
        {
            string errResponse = "<root op='EXPORTCSV' sk='{0}' status='KO'>{1}</root>";
            XmlDocument xd = new XmlDocument();
            XmlNodeList list;

            SortedList<string, string> addresses = new SortedList<string, string>();
            SortedList<string, string> areas = new SortedList<string, string>();

            CultureInfo culture = selectThreadLanguage(language);
            // Fetched once; it fills the system column of every row.
            string strAutomazione = resourceManager.GetString("Automazione", culture);
            try
            {
                xd.LoadXml(xmlContent);

                if (string.IsNullOrEmpty(fileName))
                {
                    SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                    saveFileDialog1.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    saveFileDialog1.FilterIndex = 1;
                    saveFileDialog1.FileName = string.Empty;
                    // La finestra di dialogo vuole un thread STA: la lettura dal socket arriva su un thread del pool.
                    Thread dialogThread = new Thread(delegate()
                    {
                        if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            fileName = saveFileDialog1.FileName;
                        }
                    });
                    dialogThread.SetApartmentState(ApartmentState.STA);
                    dialogThread.Start();
                    dialogThread.Join();
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    writeResponseString(string.Format(errResponse, channelName, "Operazione annullata dall'utente"));
                    return;
                }

                // Read before the file is opened, so a missing name or date fails without creating
                // the file.
                string strAutomationPrjName = xd.SelectSingleNode("//MYHOME_PROJECT/@PROJECT_NAME").Value;
                string strAutomationDate = xd.SelectSingleNode("//MYHOME_PROJECT/XML_DATA/DATE").InnerText;
                // Encoding.Unicode writes UTF-16 with a byte-order mark; false overwrites any
                // existing file.
                using (TextWriter tw = new StreamWriter(fileName, false, Encoding.Unicode))
                {
                    string strTmp;

                    strTmp = resourceManager.GetString("Automazione", culture);
                    // Ten header columns, with the description header repeated and suffixed 1 and
                    // 2 to label the item's default and user descriptions.
                    tw.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8} 1\t{9} 2",
                        resourceManager.GetString("Impianto", culture),
                        resourceManager.GetString("Data", culture),
                        resourceManager.GetString("Sistema", culture),
                        resourceManager.GetString("Posizione", culture),
                        resourceManager.GetString("Livello", culture),
                        resourceManager.GetString("Indirizzo", culture),
                        resourceManager.GetString("Ambiente", culture),
                        resourceManager.GetString("Dispositivo", culture),
                        resourceManager.GetString("Descrizione", culture),
                        resourceManager.GetString("Descrizione", culture));
                    // Interfacce
                    strTmp = resourceManager.GetString("Interfacce", culture);
                    // Ricerca interfacce
                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[ITEM_CODE='F422']");
                    // Interface rows leave level, address and area empty: the three extra tabs
                    // keep ITEM_CODE under the device column.
                    foreach (XmlNode n0 in list)
                    {
                        emitItemNodeCSV(tw, n0,
                            string.Format("{0}\t{1}\t{2}\t{3}\t\t\t\t",
                            strAutomationPrjName,
                            strAutomationDate,
                            strAutomazione,
                            strTmp));
                    }

                    // Montante
                    strTmp = resourceManager.GetString("MontantePrivato", culture);
                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE");
                    foreach (XmlNode n0 in list)
                    {
                        if (!addresses.ContainsKey(n0.InnerText))
                        {
                            addresses.Add(n0.InnerText, n0.InnerText);
                        }
                    }

                    foreach (string area in addresses.Keys)
                    {
                        list = xd.SelectNodes(
                            string.Format(
                            "//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='3'][ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/1' and ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H44653' and ITEM_CODE != 'L/H4651/2']/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{0}']/..",
                            area.Trim()));
                        // Level-3 rows fill the area column and leave level and address empty;
                        // there are no heading rows.
                        foreach (XmlNode n0 in list)
                        {
                            emitItemNodeCSV(tw, n0,
                                string.Format("{0}\t{1}\t{2}\t{3}\t\t\t{4}\t", strAutomationPrjName, strAutomationDate,
                                strAutomazione, strTmp, area.Trim()));
                        }
                    }
                    strTmp = resourceManager.GetString("BusLocale", culture);

                    list = xd.SelectNodes("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']/INTERFACE_ADDRESS");
                    foreach (XmlNode n0 in list)
                    {
                        if (!areas.ContainsKey(n0.InnerText))
                        {
                            areas.Add(n0.InnerText, n0.InnerText);
                        }
                    }

                    foreach (string afferh4 in areas.Keys)
                    {
                        addresses.Clear();
                        list = xd.SelectNodes(
                            string.Format("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']"
                            + "[INTERFACE_ADDRESS='{0}']"
                            + "/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1')]/KEY_VALUE", afferh4.Trim())
                            );
                        foreach (XmlNode n0 in list)
                        {
                            if (!addresses.ContainsKey(n0.InnerText))
                            {
                                addresses.Add(n0.InnerText, n0.InnerText);
                            }
                        }
                        foreach (string area in addresses.Keys)
                        {
                            list = xd.SelectNodes(
                                string.Format("//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[BUS_LEVEL='4']"
                                + "[INTERFACE_ADDRESS='{0}']"
                                + "[ITEM_CODE != 'L/H4652/3' and ITEM_CODE != 'L/H4652/2' and ITEM_CODE != 'L/H4651/1' and ITEM_CODE != 'HC/HS4680' and ITEM_CODE != 'L/H4656' and ITEM_CODE != 'L/H4655' and ITEM_CODE != 'L/H44653' and ITEM_CODE != 'L/H4651/2']"
                                // Controllo inserito perchè h4 di un tipo e poi di un'altro tipo causava 
                                // incongruenze inserendo sia i dispositivi di comando che quelli dell'h4
                                // ma il determinatore del dispositivo è l'indirizzo dell'interfaccia h4.
                                + "/CONF_OBJECT[(KEY_CONF='A' or KEY_CONF='A1') and KEY_VALUE='{1}']"
                                + "/..", afferh4.Trim(), area.Trim()));
                            foreach (XmlNode n0 in list)
                            {
                                // Level-4 rows carry "4" in the level column, the interface
                                // address and the area.
                                emitItemNodeCSV(tw, n0,
                                    string.Format("{0}\t{1}\t{2}\t{3}\t4\t{4}\t{5}\t",
                                    strAutomationPrjName, strAutomationDate,
                                    strAutomazione, strTmp, afferh4.Trim(), area.Trim()));
                            }
                        }
                    }
                    strTmp = resourceManager.GetString("Comandi", culture);
                    list = xd.SelectNodes(
                        "//MYHOME_PROJECT/APARTMENT_PHY/COLLECTION_ITEMS/ITEM[(ITEM_CODE = 'L/H4652/3' or ITEM_CODE = 'L/H4652/2' or ITEM_CODE = 'L/H4651/1' or ITEM_CODE = 'HC/HS4680' or ITEM_CODE = 'L/H4656' or ITEM_CODE = 'L/H4655' or ITEM_CODE = 'L/H44653' or ITEM_CODE = 'L/H4651/2')]");
                    foreach (XmlNode n0 in list)
                    {
                        // Command device rows leave level, address and area empty, like the
                        // interface rows.
                        emitItemNodeCSV(tw, n0,
                            string.Format("{0}\t{1}\t{2}\t{3}\t\t\t\t",
                            strAutomationPrjName, strAutomationDate,
                            strAutomazione, strTmp));
                    }
                    tw.Close();     // il file è completo prima della risposta
                    writeResponseString(string.Format(
                        "<root op='EXPORTCSV' sk='{0}' status='OK'></root>", channelName));
                }
            }
            catch (Exception ex)
            {
                this.writeResponseString(
                    string.Format(errResponse, channelName,
                    string.Format("Errore nel salvataggio del file {0}: {1}",
                    fileName, ex.Message)));
            }
        }

        /// <summary>
        /// Esporta il testo del nodo corrente.
        /// </summary>
        void emitItemNodeCSV(TextWriter tw, XmlNode item, string header)
        {
            // The header already ends with a tab, so ITEM_CODE lands in the device column; the two
            // descriptions follow in their own columns.
            tw.Write("{0}{1}\t{2}\t{3}\t",
                header,
                item.SelectSingleNode("ITEM_CODE").InnerText,
                item.SelectSingleNode("ITEM_DEFAULT_DESC").InnerText,
                item.SelectSingleNode("ITEM_USER_DESC").InnerText);

            XmlNodeList conf_objects = item.SelectNodes("CONF_OBJECT");
            XmlNode data;
            for (int i = 0; i < conf_objects.Count; i++)
            {
                data = conf_objects[i];
                tw.Write("{0}={1}",
                data.SelectSingleNode("KEY_CONF").InnerText,
                data.SelectSingleNode("KEY_VALUE").InnerText);
                // Cells are joined by tabs with none after the last, so keys A=1 and B=2 give
                // "A=1\tB=2".
                if (i < (conf_objects.Count - 1))
                {
                    tw.Write("\t");
                }
            }
            tw.WriteLine();
        }

        /// <summary>
        /// Returns one complete message from rxBuffer and removes it, or returns empty and leaves
        /// the buffer for the next read. It scans from just after "&lt;root" while counting open
        /// elements in c, which starts at 1 for root itself. "&lt;root op='WELCOME'/&gt;" is 20
        /// characters: at index 18 it finds "/&gt;" with c still 1 and returns all 20, leaving
        /// rxBuffer empty.
        /// </summary>
        private string getMessage(string toParse)
        {
            bool completed = false;
            int c = 0;
            int i = 0;
            string result = string.Empty;

            // Leading characters are dropped one by one until the buffer starts with "<root "; a
            // buffer holding no such start ends up empty.
            rxBuffer += toParse;
            while (rxBuffer.Length > 0 && !rxBuffer.StartsWith("<root ")) rxBuffer = rxBuffer.Substring(1);
            c += 1;

            // Index 5 is the space after "<root", the first place a terminator or nested tag can
            // start.
            i = 5;
            while ((!completed) & (i <= rxBuffer.Length))
            {
                // A self-closing "/>" ends the message only at depth 1; inside "<root op='X'><p
                // a='1'/></root>" the "/>" of p is met at depth 2 and only lowers the count.
                if ((i <= (rxBuffer.Length - 2)) && (c == 1) && (rxBuffer.Substring(i, 2) == "/>"))
                {
                    result = rxBuffer.Substring(0, i + 2);
                    rxBuffer = rxBuffer.Substring(i + 2);
                    completed = true;
                }
                // A "</root>" ends the message whatever the depth; result includes the seven
                // closing characters.
                if ((i <= rxBuffer.Length - 7) && (rxBuffer.Substring(i, 7) == "</root>"))
                {
                    result = rxBuffer.Substring(0, i + 7);
                    rxBuffer = rxBuffer.Substring(i + 7);
                    completed = true;
                }
                // A '<' not followed by '/' opens an element and raises c; "/>" or "</" lowers it.
                if ((!completed) & (i <= (rxBuffer.Length - 2)))
                {
                    if (((rxBuffer.Substring(i, 1) == "<") &
                        (rxBuffer.Substring(i, 2) != "</")))
                    {
                        c += 1;
                    }
                    else if (((rxBuffer.Substring(i, 2) == "/>") |
                            (rxBuffer.Substring(i, 2) == "</")))
                    {
                        c -= 1;
                    }
                }
                i += 1;
            }
            // Empty when the scan reached the end of the buffer without a terminator.
            return result;
        }

        /// <summary>
        /// Interpreta i comandi inviati dal client.
        /// </summary>
        private string parse(string toParse)
        {
            // Handles at most one message per call. Returns its op in upper case, the exception
            // text if handling failed, or an empty string when no complete message was available;
            // asyncHandleConnection loops on this value.
            string opt = string.Empty;
            string export_path = string.Empty;
            XmlNode nodePathName;

            XmlDocument xd = new XmlDocument();

            // An empty argument still lets getMessage extract another message already sitting in
            // rxBuffer.
            toParse = this.getMessage(toParse);
            if (toParse != string.Empty)
            {
                try
                {
                    xd.LoadXml(toParse);

                    // Upper-cased, so "login" and "LOGIN" are the same. The four session ops need
                    // a front-end stream; SAVEXML and the exports are checked next, whatever the
                    // stream state. A missing op attribute throws here and gives a KO reply with
                    // an empty op.
                    opt = xd.SelectSingleNode("//root/@op").Value.ToUpper();

                    //Channel agnostic Opt
                    if (this.ns != null)
                    {
                        #region Channel independent Opt
                        if (opt == "WELCOME")
                        {
                            doWelcome();
                        }
                        else if (opt == "LOGIN")
                        {
                            doLogin(
                                xd.SelectSingleNode("//root/param[@name='IP']").InnerText,
                                xd.SelectSingleNode("//root/param[@name='pwdOpen']").InnerText,
                                xd.SelectSingleNode("//root/param[@name='tipo']").InnerText);
                        }
                        else if (opt == "SENDOPEN")
                        {
                            // InnerText joins all text in the message, so "<root
                            // op='SENDOPEN'>abc</root>" forwards "abc".
                            doSendOPEN(xd.SelectSingleNode("//root").InnerText);
                        }
                        else if (opt == "LOGOUT")
                        {
                            doLogout();
                        }
                        #endregion
                    }

                    // Canale indipendente
                    if (opt == "SAVEXML")
                    {
                        // Every param child goes to doSaveXML, and each must carry a name
                        // attribute.
                        doSaveXML(xd.SelectNodes("//root/param"));
                    }
                    else if (opt == "EXPORTCSV")
                    {
                        // pathName is optional and an empty path leads to the save dialog; content
                        // and language are required, and a missing one throws and gives a KO
                        // reply.
                        if ((nodePathName = xd.SelectSingleNode("//root/param[@name='pathName']")) == null)
                        {
                            export_path = string.Empty;
                        }
                        else
                        {
                            export_path = nodePathName.InnerText;
                        }

                        doExportCSV(
                            export_path,
                            xd.SelectSingleNode("//root/param[@name='content']").InnerXml,
                            xd.SelectSingleNode("//root/param[@name='language']").InnerXml);
                    }
                    else if (opt == "EXPORTTXT")
                    {
                        if ((nodePathName = xd.SelectSingleNode("//root/param[@name='pathName']")) == null)
                        {
                            export_path = string.Empty;
                        }
                        else
                        {
                            export_path = nodePathName.InnerText;
                        }

                        doExportTXT(
                            export_path,
                            xd.SelectSingleNode("//root/param[@name='content']").InnerXml,
                            xd.SelectSingleNode("//root/param[@name='language']").InnerXml);
                    }
                }
                catch (Exception ex)
                {
                    // The KO reply echoes the op (empty if it could not be read) and the exception
                    // text.
                    writeResponseString(string.Format("<root op='{0}' sk='{1}' status='KO'>{2}</root>", opt, channelName, ex.Message));
                    // Returning the message, which is non-empty, keeps the caller's loop looking
                    // for further messages in rxBuffer.
                    opt = ex.Message;
                }
            }
            return opt;
        }

        /// <summary>
        /// Dato il nome della lingua da usare corrente imposta la CultureInfo corrente.
        /// </summary>
        /// <param name="language">stringa con il nome della lingua.</param>
        /// <returns>Ritorna la cultura selezionata.</returns>
        private CultureInfo selectThreadLanguage(string language)
        {
            // Exact, case-sensitive names only: "English" gives en-US, while "english", null or
            // any unknown name falls to the default it-IT.
            CultureInfo ret;
            switch (language)
            {
                case "Francais":
                    ret = new CultureInfo("fr-FR");
                    break;
                case "Italiano":
                    ret = new CultureInfo("it-IT");
                    break;
                case "English":
                    ret = new CultureInfo("en-US");
                    break;
                case "Espanol":
                    ret = new CultureInfo("es-ES");
                    break;
                case "Deutsch":
                    ret = new CultureInfo("de-DE");
                    break;
                case "Nederlands":
                    ret = new CultureInfo("nl-NL");
                    break;
                case "Portugues":
                    ret = new CultureInfo("pt-PT");
                    break;
                default:
                    ret = new CultureInfo("it-IT");
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Imposta un'opzione del socket tramite la funzione nativa setsockopt.
        /// </summary>
        /// <param name="m_Handle">The socket handle</param>
        /// <param name="optionLevel">The socket option level to send to SetSockOpt</param>
        /// <param name="optionName">The socket option name to send to SetSockOpt</param>
        /// <param name="optionValue">The value to send to SetSockOpt</param>
        public int SetSocketOption(IntPtr m_Handle, SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            //Set the socket option using the Windows specific version
            return setsockopt(m_Handle, optionLevel, optionName, ref optionValue, Marshal.SizeOf(optionValue));
        }

        private static void abortThread(Thread t)
        {
            // A null thread is ignored and exceptions from Abort are swallowed, so callers
            // continue their cleanup either way.
            if (t != null)
            {
                try
                {
                    t.Abort();
                }
                catch
                {
                }
            }
        }

        #region Network test
        /// <summary>
        /// Controlla per la presenza di una connessione internet attiva.
        /// </summary>
        private static bool isNetworkConnected()
        {
            bool returnRes;
            string strHostName = System.Net.Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            string IP = ipEntry.AddressList[0].ToString();
            returnRes = IP != IPAddress.Loopback.ToString() && IP != IPAddress.IPv6Loopback.ToString();
            return returnRes;
        }
        #endregion

        private void abortBridgeThread()
        {
            // The lock is held for the whole stop, join included, so the BridgeIsActive setter
            // blocks until it ends.
            lock (syncBridgeActive)
            {
                // Cleared first so the loop ends after its current sleep; with a 1 s idle sleep
                // the thread normally exits well inside the 5000 ms join, and the abort finds it
                // already finished.
                this.bridgeIsActive = false;

                // Abort webServer connection listener thread
                if (this.bridgeThread != null)
                {
                    try
                    {   // prova a fermarlo
                        this.bridgeThread.Join(5000);
                    }
                    catch { }
                }
                if (this.bridgeThread != null)
                {
                    try  // abortalo
                    {
                        abortThread(this.bridgeThread);
                    }
                    catch { }
                }
                // Closed but not set to null here; doLogin replaces it with a new Client straight
                // after.
                if (this.client != null)
                {
                    try  // chiudi la connessione se e' ancora viva
                    {
                        this.client.Close();
                    }
                    catch { }
                }
                this.bridgeThread = null;
            }
        }
        private void abortListenerThread()
        {
            lock (syncListenerActive)
            {
                // Join and abort are skipped when running on the listener thread itself, which
                // happens when listenerWorkThread's finally calls Close; joining itself would wait
                // out the whole timeout, then abort itself in the middle of Close.
                this.listenerIsActive = false;

                // Abort webServer connection listener thread
                if (this.listenerThread != null && this.listenerThread != Thread.CurrentThread)
                {
                    try
                    {   // prova a fermarlo
                        this.listenerThread.Join(5000);
                    }
                    catch { }
                }
                if (this.listenerThread != null && this.listenerThread != Thread.CurrentThread)
                {
                    try  // abortalo
                    {
                        abortThread(this.listenerThread);
                    }
                    catch { }
                }
                this.listenerThread = null;
            }
        }
        #endregion

        /// <summary>
        /// Same as Close(), so disposing also sends QUIT to the front end and raises CloseServer.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }
}
