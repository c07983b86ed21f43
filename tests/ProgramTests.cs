/*
 * Tests the program's lifetime. A QUIT on the monitor channel must end the whole process and free
 * the command port. A second start on ports already held by a running program must show one
 * socket-in-use message per channel. That second start runs the program's entry point inside the
 * test process, so its message boxes can be found among Application.OpenForms, read by reflection
 * and closed.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nit.OpenConnector3.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Quit_AnswersOkClosesBothChannelsAndEndsTheProgram()
        {
            using (RunningProgram program = new RunningProgram(FrontEnd.FreePort()))
            {
                using (FrontEnd monitor = program.Connect(program.MonitorPort))
                {
                    // QUIT is sent on the monitor channel, yet the command port is checked below:
                    // closing one channel must also close the other.
                    Assert.Equal("<root op='QUIT' sk='MONITOR' status='OK'/>", monitor.Send("<root op='QUIT'/>"));
                }

                Assert.True(program.Process.WaitForExit(30000));
                // The test expects a refused connection when a FrontEnd is constructed, which
                // shows up as SocketException.
                Assert.Throws<SocketException>(() => new FrontEnd(program.CommandPort));
            }
        }

        [Fact]
        public void SecondStart_ShowsSocketInUseForEachChannel()
        {
            using (RunningProgram first = new RunningProgram(FrontEnd.FreePort()))
            {
                // One connect and disconnect confirms the first instance is listening before the
                // second start.
                first.Connect(first.MonitorPort).Dispose();

                // Il secondo avvio, nel processo del test per leggere i suoi MessageBox
                Thread second = new Thread(delegate ()
                {
                    // Invokes Main with the first instance's settings file, so both Bridges of the
                    // second start try the same ports.
                    typeof(Bridge).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { first.SettingsPath } });
                });
                second.IsBackground = true;
                second.Start();

                // Uno alla volta, in un ordine qualsiasi
                string messages = closeMessageBox() + closeMessageBox();
                Assert.Contains("Impossibile creare un'istanza del server COMMAND: socket già in uso.", messages);
                Assert.Contains("Impossibile creare un'istanza del server MONITOR: socket già in uso.", messages);
            }
        }

        /// <summary>
        /// Attende il MessageBox del programma, ne legge il testo e lo chiude.
        /// </summary>
        static string closeMessageBox()
        {
            // Polls up to 100 times at 100 ms, about 10 s in all, before giving up with an empty
            // string, which then fails the Contains checks.
            for (int i = 0; i < 100; i++)
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Text == "OpenConnector3" && form.Visible)
                    {
                        // GetField returns null if the form type has no msgbox_text field, and
                        // GetValue would then throw.
                        string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        // Invoke runs Close on the thread that owns the form, not on this test
                        // thread.
                        form.Invoke(new MethodInvoker(form.Close));
                        Thread.Sleep(500);
                        return text;
                    }
                }
                Thread.Sleep(100);
            }
            return string.Empty;
        }
    }
}
