/*
 * xUnit tests that drive a separately started program over its COMMAND and MONITOR ports with XML
 * requests. They check the WELCOME reply of each channel, SAVEXML updates to the settings file,
 * and the framing of requests that arrive split or joined. RunningProgram is given an unused port
 * as its gateway port, so nothing answers there. xUnit builds a new instance per test, so each
 * test gets its own program, which Dispose stops.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

namespace Nit.OpenConnector3.Tests
{
    public class ChannelTests : IDisposable
    {
        RunningProgram program = new RunningProgram(FrontEnd.FreePort());

        [Fact]
        public void Start_BothChannelsListenAndWelcome()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            using (FrontEnd monitor = this.program.Connect(this.program.MonitorPort))
            {
                // The sk attribute names the channel that answered, so each port is shown to be
                // bound to its own BridgeType.
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK' />", command.Send("<root op='WELCOME'/>"));
                Assert.Equal("<root op='WELCOME' sk='MONITOR' status='OK' />", monitor.Send("<root op='WELCOME'/>"));
            }
        }

        [Fact]
        public void SaveXml_SetsParamsAndRefusesUnknownNameOrMissingFile()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                // SAVEXML answers with an empty sk, unlike WELCOME. The new values are then read
                // back from the settings file on disk, not from the reply.
                Assert.Equal("<root op='SAVEXML' sk='' status='OK' />",
                    command.Send("<root op='SAVEXML'><param name='serverPortPollFrequency'>20</param><param name='webServerPort'>20005</param></root>"));
                XmlDocument xd = new XmlDocument();
                xd.Load(this.program.SettingsPath);
                Assert.Equal("20", xd.SelectSingleNode("//param[@name='serverPortPollFrequency']").InnerText);
                Assert.Equal("20005", xd.SelectSingleNode("//param[@name='webServerPort']").InnerText);

                // Un nome assente: nessun parametro viene cambiato
                Assert.Equal("<root op='SAVEXML' sk='' status='KO'>Elemento da aggiornare non trovato (foo).</root>",
                    command.Send("<root op='SAVEXML'><param name='serverPortPollFrequency'>10</param><param name='foo'>1</param></root>"));
                xd.Load(this.program.SettingsPath);
                // The value stays 20, not 10: the valid param sent alongside foo in the rejected
                // request was not written either.
                Assert.Equal("20", xd.SelectSingleNode("//param[@name='serverPortPollFrequency']").InnerText);

                // With the settings file deleted, the next SAVEXML must report the missing path in
                // its KO text.
                File.Delete(this.program.SettingsPath);
                Assert.Equal(string.Format("<root op='SAVEXML' sk='' status='KO'>Il file specificato ({0}) non esiste.</root>", this.program.SettingsPath),
                    command.Send("<root op='SAVEXML'><param name='serverPortPollFrequency'>10</param></root>"));
            }
        }

        [Fact]
        public void Command_InTwoPiecesOrTwoInOneRead_IsEachAnsweredWhenWhole()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                // The first half of the element is sent alone, and the 500 ms pause lets it be
                // read on its own. The reply to the next Send only comes once the rest completes
                // the element.
                command.Write("<root ");
                Thread.Sleep(500);
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK' />", command.Send("op='WELCOME'/>"));

                // Due comandi nella stessa lettura: una risposta per ciascuno
                command.Write("<root op='WELCOME'/><root op='WELCOME'/>");
                // Both requests go out in one write. Two separate replies, read one at a time,
                // show that the receiver splits the buffer per element.
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK' />", command.Read());
                Assert.Equal("<root op='WELCOME' sk='COMMAND' status='OK' />", command.Read());
            }
        }

        public void Dispose()
        {
            this.program.Dispose();
        }
    }
}
