using System;
using Xunit;

namespace Nit.OpenConnector3.Tests
{
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// {0} is the OPEN password and {1} the channel type; the gateway address is fixed at
        /// loopback.
        /// </summary>
        const string LOGIN = "<root op='LOGIN'><param name='IP'>127.0.0.1</param><param name='pwdOpen'>{0}</param><param name='tipo'>{1}</param></root>";
        RunningGateway gateway = new RunningGateway();
        RunningProgram program;

        public GatewayTests()
        {
            // The program needs the gateway's port, so it is built here, after the gateway field
            // initializer has already run.
            this.program = new RunningProgram(this.gateway.Port);
        }

        [Fact]
        public void SendOpen_AfterLogin_BringsBackTheGatewaysAnswer()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                Assert.Equal("<root op='LOGIN' sk='COMMAND' status='OK' />", command.Send(string.Format(LOGIN, "12345", "COMMAND")));
                // SENDOPEN is answered with op LOADOPEN, and the body *#*1## is the gateway's ACK
                // to the command frame, passed back as received.
                Assert.Equal("<root op='LOADOPEN' sk='COMMAND' status='OK'>*#*1##</root>", command.Send("<root op='SENDOPEN'>*1*1*11##</root>"));
            }
        }

        [Fact]
        public void MonitorLogin_RelaysTheGatewaysFrames()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            using (FrontEnd monitor = this.program.Connect(this.program.MonitorPort))
            {
                // The monitor logs in first, so its gateway session exists before the command is
                // sent; the command replies are awaited but not checked.
                Assert.Equal("<root op='LOGIN' sk='MONITOR' status='OK' />", monitor.Send(string.Format(LOGIN, "12345", "MONITOR")));
                command.Send(string.Format(LOGIN, "12345", "COMMAND"));
                command.Send("<root op='SENDOPEN'>*1*1*11##</root>");
                // The monitor channel forwards the gateway's copy of the command frame, wrapped as
                // LOADOPEN with sk MONITOR.
                Assert.Equal("<root op='LOADOPEN' sk='MONITOR' status='OK'>*1*1*11##</root>", monitor.Read());
            }
        }

        [Fact]
        public void Logout_EndsTheSession()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                command.Send(string.Format(LOGIN, "12345", "COMMAND"));
                // After LOGOUT, the same SENDOPEN gets the same no-connection KO as a channel that
                // never logged in.
                Assert.Equal("<root op='LOGOUT' sk='COMMAND' status='OK' />", command.Send("<root op='LOGOUT'/>"));
                Assert.Equal("<root op='LOADOPEN' sk='COMMAND' status='KO'>Connessione con il server web non attiva</root>",
                    command.Send("<root op='SENDOPEN'>*1*1*11##</root>"));
            }
        }

        [Fact]
        public void WithoutSession_WrongPasswordOrNoServer_AnswersKO()
        {
            using (FrontEnd command = this.program.Connect(this.program.CommandPort))
            {
                // Without LOGIN, SENDOPEN and LOGOUT are both refused, and the wrong password then
                // gets its own KO.
                Assert.Equal("<root op='LOADOPEN' sk='COMMAND' status='KO'>Connessione con il server web non attiva</root>",
                    command.Send("<root op='SENDOPEN'>*1*1*11##</root>"));
                Assert.Equal("<root op='LOGOUT' sk='COMMAND' status='KO'>Impossibile effettuare logout senza una connessione attiva.</root>",
                    command.Send("<root op='LOGOUT'/>"));
                Assert.Equal("<root op='LOGIN' sk='COMMAND' status='KO'>Password di connessione non riconosciuta</root>",
                    command.Send(string.Format(LOGIN, "54321", "COMMAND")));
            }

            // A second program pointed at an unused port reports the connection failure instead of
            // a password error.
            using (RunningProgram noServer = new RunningProgram(FrontEnd.FreePort()))
            using (FrontEnd command = noServer.Connect(noServer.CommandPort))
            {
                Assert.Equal("<root op='LOGIN' sk='COMMAND' status='KO'>Impossibile connettersi al server</root>",
                    command.Send(string.Format(LOGIN, "12345", "COMMAND")));
            }
        }

        public void Dispose()
        {
            this.program.Dispose();
            this.gateway.Dispose();
        }
    }
}
