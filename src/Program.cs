/*
 * Starts the program by reading integer parameters from an XML configuration file and building a
 * COMMAND Bridge and a MONITOR Bridge. Both share the web server port, poll frequency, idle sleep
 * time and file path, and differ only in their own port and type. Each Bridge's CloseServer event
 * closes the other Bridge and ends the message loop. Both are then started, and a Windows Forms
 * message loop with no main form keeps the process alive until Application.Exit is called.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Nit.OpenConnector3
{
    static class Program
    {
        // ---------------------------------------------------------------
        #region Methods

        /// <summary>
        /// Avvia i canali COMMAND e MONITOR con i parametri del file di configurazione
        /// (OpenConnector3.xml accanto all'eseguibile, o il percorso passato come primo argomento).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string xmlConfigurationFilePath = (args.Length > 0) ? args[0] : Path.Combine(Application.StartupPath, "OpenConnector3.xml");
            XmlDocument xd = new XmlDocument();
            xd.Load(xmlConfigurationFilePath);

            Bridge commandBridge = new Bridge(
                readParam(xd, "webServerPort"),
                readParam(xd, "commandPort"),
                BridgeType.COMMAND,
                readParam(xd, "serverPortPollFrequency"),
                readParam(xd, "serverPortSleepTimeOnIdle"),
                xmlConfigurationFilePath);
            Bridge monitorBridge = new Bridge(
                readParam(xd, "webServerPort"),
                readParam(xd, "monitorPort"),
                BridgeType.MONITOR,
                readParam(xd, "serverPortPollFrequency"),
                readParam(xd, "serverPortSleepTimeOnIdle"),
                xmlConfigurationFilePath);

            // Alla chiusura di un canale chiude anche l'altro e termina il programma
            commandBridge.CloseServer += delegate
            {
                monitorBridge.Close(false);
                Application.Exit();
            };
            monitorBridge.CloseServer += delegate
            {
                commandBridge.Close(false);
                Application.Exit();
            };

            // DoWork is called on both Bridges before Application.Run, which blocks here until one
            // of the CloseServer handlers above calls Application.Exit.
            commandBridge.DoWork();
            monitorBridge.DoWork();
            Application.Run();
        }

        private static int readParam(XmlDocument xd, string name)
        {
            // Looks up the //root/param element with the given name attribute and parses its text
            // as an int. A missing param makes SelectSingleNode return null, so InnerText throws
            // NullReferenceException, and non-numeric text makes int.Parse throw FormatException;
            // either one escapes Main before any Bridge exists.
            return int.Parse(xd.SelectSingleNode(string.Format("//root/param[@name='{0}']", name)).InnerText);
        }
        #endregion
    }
}
