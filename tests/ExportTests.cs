/*
 * Tests the EXPORTCSV and EXPORTTXT requests on the COMMAND channel. Each test sends a small
 * MYHOME_PROJECT document, an output path and a language, then reads back the file the program
 * wrote. The CSV checks compare exact tab-separated lines read as UTF-16 (Encoding.Unicode), and
 * the text check looks for German section fragments. One test splits a UTF-8 character across two
 * writes, and one sends a document that is not a project. Each test gets its own program and
 * temporary file, both removed in Dispose.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Nit.OpenConnector3.Tests
{
    public class ExportTests : IDisposable
    {
        // Un progetto con un elemento per sezione: interfaccia, montante privato, bus locale, comandi
        const string PROJECT = "<MYHOME_PROJECT PROJECT_NAME='Casa'><XML_DATA><DATE>2026-12-14</DATE></XML_DATA><APARTMENT_PHY><COLLECTION_ITEMS><ITEM><ID_ITEM>1</ID_ITEM><ITEM_CODE>F422</ITEM_CODE><ITEM_DEFAULT_DESC>Interfaccia</ITEM_DEFAULT_DESC><ITEM_USER_DESC>If1</ITEM_USER_DESC><CONF_OBJECT><KEY_CONF>I3</KEY_CONF><KEY_VALUE>2</KEY_VALUE></CONF_OBJECT></ITEM><ITEM><ID_ITEM>2</ID_ITEM><ITEM_CODE>H4672</ITEM_CODE><ITEM_DEFAULT_DESC>Attuatore</ITEM_DEFAULT_DESC><ITEM_USER_DESC>Luce</ITEM_USER_DESC><BUS_LEVEL>3</BUS_LEVEL><CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>1</KEY_VALUE></CONF_OBJECT><CONF_OBJECT><KEY_CONF>PL</KEY_CONF><KEY_VALUE>5</KEY_VALUE></CONF_OBJECT></ITEM><ITEM><ID_ITEM>3</ID_ITEM><ITEM_CODE>H4671</ITEM_CODE><ITEM_DEFAULT_DESC>Attuatore</ITEM_DEFAULT_DESC><ITEM_USER_DESC>Tapparella</ITEM_USER_DESC><BUS_LEVEL>4</BUS_LEVEL><INTERFACE_ADDRESS>2</INTERFACE_ADDRESS><CONF_OBJECT><KEY_CONF>A1</KEY_CONF><KEY_VALUE>3</KEY_VALUE></CONF_OBJECT></ITEM><ITEM><ID_ITEM>4</ID_ITEM><ITEM_CODE>L/H4652/2</ITEM_CODE><ITEM_DEFAULT_DESC>Comando</ITEM_DEFAULT_DESC><ITEM_USER_DESC>Pulsante</ITEM_USER_DESC><BUS_LEVEL>3</BUS_LEVEL><CONF_OBJECT><KEY_CONF>A</KEY_CONF><KEY_VALUE>1</KEY_VALUE></CONF_OBJECT></ITEM></COLLECTION_ITEMS></APARTMENT_PHY></MYHOME_PROJECT>";
        /// <summary>
        /// Placeholders: {0} is the op, {1} the output path, {2} the language name, and {3} the
        /// project XML, inserted as raw child markup of the content param.
        /// </summary>
        const string EXPORT = "<root op='{0}'><param name='pathName'>{1}</param><param name='language'>{2}</param><param name='content'>{3}</param></root>";
        RunningProgram program = new RunningProgram(FrontEnd.FreePort());
        /// <summary>
        /// Path.GetTempFileName creates an empty file, so every export here writes over a file that
        /// already exists.
        /// </summary>
        string path = Path.GetTempFileName();

        [Fact]
        public void ExportCsv_WritesEachSectionHeadedInTheLanguage()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                Assert.Equal("<root op='EXPORTCSV' sk='COMMAND' status='OK'></root>",
                    command.Send(string.Format(EXPORT, "EXPORTCSV", this.path, "English", PROJECT)));
            }
            // One line per ITEM follows the header. Item 2 (BUS_LEVEL 3) sits under Private riser
            // with Room 1, matching its A=1. Item 3 (BUS_LEVEL 4, INTERFACE_ADDRESS 2) sits under
            // Local bus with Level 4, Address 2 and Room 3, matching A1=3. Each CONF_OBJECT is
            // appended as KEY=VALUE, so item 2's row has 12 fields against the header's ten.
            Assert.Equal(new string[] {
                "Installation\tDate\tSystem\tPosition\tLevel\tAddress\tRoom\tDevice\tDescription 1\tDescription 2",
                "Casa\t2026-12-14\tAutomation\tInterfaces\t\t\t\tF422\tInterfaccia\tIf1\tI3=2",
                "Casa\t2026-12-14\tAutomation\tPrivate riser\t\t\t1\tH4672\tAttuatore\tLuce\tA=1\tPL=5",
                "Casa\t2026-12-14\tAutomation\tLocal bus\t4\t2\t3\tH4671\tAttuatore\tTapparella\tA1=3",
                "Casa\t2026-12-14\tAutomation\tCommands\t\t\t\tL/H4652/2\tComando\tPulsante\tA=1" },
                File.ReadAllLines(this.path, Encoding.Unicode));
        }

        [Fact]
        public void ExportTxt_WritesTheIndentedReportInTheLanguage()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                Assert.Equal("<root op='EXPORTTXT' sk='COMMAND' status='OK'></root>",
                    command.Send(string.Format(EXPORT, "EXPORTTXT", this.path, "Deutsch", PROJECT)));
            }
            string report = File.ReadAllText(this.path);
            // Carriage returns are stripped only for this StartsWith check. The Contains checks
            // below search the raw text, so those fragments must be written with bare \n.
            Assert.StartsWith("Casa\n2026-12-14\n", report.Replace("\r", string.Empty));
            Assert.Contains("Schnittstellen\n\n\tSchnittstelle 1\n\t\tF422, Interfaccia, If1\n\t\tI3: 2\n", report);
            Assert.Contains("Private Steigleitung\n\n\n\tRaum 1\n\t\tH4672, Attuatore, Luce\n\t\tA: 1, PL: 5\n", report);
            // The Local bus heading carries item 3's BUS_LEVEL 4 and INTERFACE_ADDRESS 2.
            // Schnittstelle 1 and Gerät 4 carry the same numbers as ID_ITEM 1 and 4 in PROJECT.
            Assert.Contains("Lokaler Bus: Ebene 4, Adresse 2\n\n\tRaum 3\n\t\tGerät 3\n\t\t\tH4671, Attuatore, Tapparella\n\t\t\tA1: 3\n", report);
            Assert.Contains("Befehle\n\tGerät 4\n\t\tL/H4652/2, Comando, Pulsante\n\t\tA: 1\n", report);
        }

        [Fact]
        public void ExportCsv_InPiecesThatSplitAnAccentedLetter_KeepsTheLetter()
        {
            // 'Città' becomes the installation name; in UTF-8 its 'à' is two bytes, the first of
            // which is 0xC3.
            byte[] request = Encoding.UTF8.GetBytes(string.Format(EXPORT, "EXPORTCSV", this.path, "English", PROJECT.Replace("'Casa'", "'Città'")));
            int split = Array.IndexOf(request, (byte)0xC3) + 1;     // tra i due byte della 'à'
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                command.Write(request, 0, split);
                // The pause lets the first part be read alone, so the program has to keep the
                // dangling first byte of 'à' until the rest arrives.
                Thread.Sleep(500);
                command.Write(request, split, request.Length - split);
                Assert.Equal("<root op='EXPORTCSV' sk='COMMAND' status='OK'></root>", command.Read());
            }
            // Index 1 is the first data row after the header. Reading it back as UTF-16 shows that
            // the name was rebuilt whole.
            Assert.StartsWith("Città\t", File.ReadAllLines(this.path, Encoding.Unicode)[1]);
        }

        [Fact]
        public void Export_OfWhatIsNoProject_AnswersKO()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                // Only the start of the KO text is fixed; the error detail after the path is left
                // open.
                Assert.StartsWith(string.Format("<root op='EXPORTCSV' sk='COMMAND' status='KO'>Errore nel salvataggio del file {0}: ", this.path),
                    command.Send(string.Format(EXPORT, "EXPORTCSV", this.path, "English", "<CASA/>")));
            }
        }

        public void Dispose()
        {
            this.program.Dispose();
            File.Delete(this.path);
        }
    }
}
