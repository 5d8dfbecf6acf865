/*
 * Drives the installer service over its Unix-domain socket in the temp folder. A client sends
 * "Name,,Argument" text and reads one reply line, and OnCommand handlers receive the parsed
 * command. The test also checks four more things: a second Init must not keep the CPU busy; the
 * status query follows ExecutedCommand; unknown names raise no event; ExecuteCommand raises
 * OnCommand without the socket. Last, after Close and one more client, the socket refuses
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Unix;
using SupportLib.Services;
using Xunit;

namespace SupportLib.Tests
{
    public class InstallerServiceTests
    {
        private static Socket Connect()
        {
            // With a three-second receive timeout, a server that never answers makes Receive throw
            // SocketException instead of hanging.
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 3000 };
            socket.Connect(new UnixEndPoint(Path.Combine(Path.GetTempPath(), "InstallerServicePipe")));
            return socket;
        }

        private static string Ask(Socket socket, string command)
        {
            socket.Send(Encoding.UTF8.GetBytes(command));
            var reply = new StringBuilder();
            var buffer = new byte[1];
            // Reads one byte at a time until a newline or a closed connection. The newline is
            // dropped, so a bare "\n" reply comes back as an empty string.
            while (socket.Receive(buffer) == 1 && buffer[0] != '\n')
            {
                reply.Append((char)buffer[0]);
            }
            return reply.ToString();
        }

        [Fact]
        public void PipeCommandsReachTheHostUntilClosed()
        {
            var received = new List<ServiceCommandArgs>();
            var gotCommand = new AutoResetEvent(false);
            EventHandler<ServiceCommandArgs> handler = (sender, args) => { lock (received) received.Add(args); gotCommand.Set(); };
            InstallerService.OnCommand += handler;
            try
            {
                InstallerService.Instance.Init();
                // Gives the first server time to create the socket before the second Init tries
                // the same name.
                Thread.Sleep(500);
                // A second server finds the pipe name taken; it must end, not spin on the failed handle.
                InstallerService.Instance.Init();
                TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                // Over a one-second sleep, the process may use less than half a second of CPU. A
                // second server spinning on its failed handle would use more.
                Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));
                using (Socket client = Connect())
                {
                    // The server replies with an empty line. The handler then gets the enum value
                    // and the text after the double comma.
                    Assert.Equal(string.Empty, Ask(client, "InsertEmail,,user@example.com"));
                    Assert.True(gotCommand.WaitOne(3000));
                    Assert.Equal(InstallerServiceCommand.InsertEmail, received[0].Command);
                    Assert.Equal("user@example.com", received[0].Argument);

                    Assert.Equal(string.Empty, Ask(client, "status-executed"));
                    InstallerService.Instance.ExecutedCommand = InstallerServiceCommand.InsertEmail;
                    // The status query answers empty while ExecutedCommand is None, and
                    // "executing" once it is set.
                    Assert.Equal("executing", Ask(client, "status-executed"));
                    InstallerService.Instance.ExecutedCommand = InstallerServiceCommand.None;

                    Assert.Equal(string.Empty, Ask(client, "NoSuchCommand,,x"));
                    // An unknown name still gets the empty reply, but raises no OnCommand event
                    // within a second.
                    Assert.False(gotCommand.WaitOne(1000));
                }

                // The lower-case "finish" still arrives as InstallerServiceCommand.Finish.
                InstallerService.Instance.ExecuteCommand("finish");
                Assert.True(gotCommand.WaitOne(3000));
                Assert.Equal(InstallerServiceCommand.Finish, received[1].Command);

                // The server stops after the client it is serving when Close is called, and the pipe is gone.
                InstallerService.Instance.Close();
                // This last client is served, then the server exits. Half a second later, a new
                // connection must fail.
                Connect().Close();
                Thread.Sleep(500);
                Assert.Throws<SocketException>(() => Connect());
            }
            finally
            {
                // OnCommand is static and outlives this test, so the handler is removed even on
                // failure.
                InstallerService.OnCommand -= handler;
            }
        }
    }
}
