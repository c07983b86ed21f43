using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Nit.OpenConnector3
{
    /// <summary>
    /// Connessione TCP con il gateway.
    /// </summary>
    public class Client
    {
        // ---------------------------------------------------------------
        #region Constants
        const int WRITE_TIMEOUT = 30000;    // millisecondi
        #endregion

        // ---------------------------------------------------------------
        #region Members
        TcpClient tcpClient = null;
        NetworkStream ns = null;
        #endregion

        // ---------------------------------------------------------------
        #region Properties

        /// <summary>
        /// Get: lo stream della connessione aperta.
        /// </summary>
        public NetworkStream NS
        {
            get { return ns; }
        }
        #endregion

        // ---------------------------------------------------------------
        #region Methods

        /// <summary>
        /// Apre la connessione con il gateway.
        /// </summary>
        /// <returns>false se la connessione non riesce.</returns>
        public bool Connect(string ip, int port)
        {
            try
            {
                this.tcpClient = new TcpClient(ip, port);
                this.ns = this.tcpClient.GetStream();
                this.ns.WriteTimeout = WRITE_TIMEOUT;
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Legge un frame fino al terminatore '##' compreso.
        /// </summary>
        /// <param name="timeout">millisecondi di attesa.</param>
        /// <returns>il frame, o stringa vuota se non arriva entro il timeout.</returns>
        public string Read(int timeout)
        {
            StringBuilder sb = new StringBuilder();
            int i;

            this.ns.ReadTimeout = timeout;
            try
            {
                while (!sb.ToString().EndsWith("##") && (i = this.ns.ReadByte()) >= 0)
                {
                    sb.Append((char)i);
                }
            }
            catch (IOException)
            {
                sb.Length = 0;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Legge quanto è arrivato dal gateway (anche più frames).
        /// </summary>
        public string Read()
        {
            StringBuilder sb = new StringBuilder();
            byte[] buffer = new byte[1024];

            while (this.ns.DataAvailable)
            {
                int bytesRead = this.ns.Read(buffer, 0, buffer.Length);
                sb.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Scrive un frame verso il gateway.
        /// </summary>
        public void Write(string frame)
        {
            byte[] buff = Encoding.ASCII.GetBytes(frame);
            this.ns.Write(buff, 0, buff.Length);
        }

        /// <summary>
        /// Scrive un frame verso il gateway e svuota lo stream.
        /// </summary>
        /// <returns>false se il timeout scade o la connessione è persa.</returns>
        public bool WriteAndFlush(string frame)
        {
            try
            {
                this.Write(frame);
                this.ns.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Chiude la connessione.
        /// </summary>
        public void Close()
        {
            if (this.tcpClient != null)
            {
                this.tcpClient.Close();
            }
        }
        #endregion
    }
}
