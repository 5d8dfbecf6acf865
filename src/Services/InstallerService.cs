/*
 * Runs a background named-pipe server that takes text commands from another process and turns them
 * into events for the rest of the library. Init starts ThreadFunction, which creates a
 * single-instance pipe, waits for a client and reads messages split on ",," into a command and an
 * optional argument. It writes a newline-terminated reply to each. The "status-executed" query is
 * answered from the singleton's ExecutedCommand. Every other command goes to ExecuteCommand, which
 * parses it on another thread and raises the static OnCommand event.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using InstInterface;
using InstUniPacker;
using System.Security.Cryptography;

namespace SupportLib.Services
{
    public class InstallerService
    {
        /// <summary>
        /// Shared by Init, Close and the pipe thread; volatile so the thread sees changes without
        /// locking. The loop checks it only before waiting for a new client, so Close does not
        /// interrupt a connect or read already in progress.
        /// </summary>
        static volatile bool shouldStop = false;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateNamedPipe(
            string lpName,
            uint dwOpenMode,
            uint dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            IntPtr lpSecurityAttributes
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ConnectNamedPipe(IntPtr hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            ref uint lpNumberOfBytesRead,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            ref uint lpNumberOfBytesWritten,
            IntPtr lpOverlapped
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FlushFileBuffers(IntPtr hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DisconnectNamedPipe(IntPtr hNamedPipe);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetLastError();

        /// <summary>
        /// Static, so handlers subscribe without an instance. It is raised on a worker thread
        /// created for each command.
        /// </summary>
        public static event EventHandler<ServiceCommandArgs> OnCommand;

        private void OnCommandReceived(ServiceCommandArgs args)
        {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot lead to invoking null.
            EventHandler<ServiceCommandArgs> handler = OnCommand;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        static InstallerService _instance;
        InstallerServiceCommand _executedCommand;
        bool _licenseReceived;


        private InstallerService()
        {
            // Starts as None, so "status-executed" gets an empty reply until something sets
            // ExecutedCommand.
            ExecutedCommand = InstallerServiceCommand.None;
            LicenseReceived = false;
        }

        public static InstallerService Instance
        {
            get
            {
                // Created on first access.
                return _instance ?? (_instance = new InstallerService());
            }
        }

        public InstallerServiceCommand ExecutedCommand
        {
            get { return _executedCommand; }
            set { _executedCommand = value; }
        }

        public bool LicenseReceived
        {
            get { return _licenseReceived; }
            set { _licenseReceived = value; }
        }

        public void Init()
        {
            // Resets the stop flag first, so a service stopped with Close can be started again;
            // each call starts its own pipe thread.
            shouldStop = false;
            new Thread(new ThreadStart(ThreadFunction)).Start();
        }

        public void Close()
        {
            shouldStop = true;
        }

        public void ExecuteCommand(string command, string argument = null)
        {
            try
            {
                ThreadStart thread = () =>
                {
                    InstallerServiceCommand parsedCommand;
                    // Parsed case-insensitively. An unknown name is logged inside getCommand and
                    // dropped without raising OnCommand.
                    if (getCommand(command, true, out parsedCommand))
                        OnCommandReceived(new ServiceCommandArgs(parsedCommand, argument));
                };

                // Each command runs on its own thread, so the pipe thread replies without waiting
                // for handlers. Two commands may be handled at the same time and in either order.
                new Thread(thread).Start();
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("Failed to ExecuteCommand \"{0}\" {1}", command, ex), ex);
            }
        }

        bool getCommand(string str, bool ignoreCase, out InstallerServiceCommand res)
        {
            // Assigned first because an out parameter needs a value on every path; callers ignore
            // it when false is returned. Example: "NEXT" with ignoreCase true parses to
            // InstallerServiceCommand.Next.
            res = InstallerServiceCommand.Next;

            try
            {
                res = (InstallerServiceCommand)Enum.Parse(typeof(InstallerServiceCommand), str, ignoreCase);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(string.Empty, ex);
                return false;
            }
        }

        static void ThreadFunction()
        {
            try
            {
                String pipeName = @"\\.\pipe\InstallerServicePipe";
                IntPtr thePipe;
                uint bytesRead = 0;
                // Each read takes at most 1024 bytes, so a longer message arrives over several
                // reads and each piece is parsed as a separate message.
                byte[] bytesIn = new byte[1024];
                String line;
                string[] records;
                string command;

                // Requests one instance with 16384-byte out and in buffers. If creation fails, the
                // handle is -1 and the loop below never runs.
                thePipe = CreateNamedPipe(pipeName, 3u, 0, 1, 16384u, 16384u, 0, IntPtr.Zero);

                while (thePipe != new IntPtr(-1) && !shouldStop)
                {
                    // A failed connect is still accepted when the last error is 535; any other
                    // failure disconnects and tries again.
                    if (!ConnectNamedPipe(thePipe, IntPtr.Zero) && GetLastError() != 535)
                    {
                        DisconnectNamedPipe(thePipe);
                        continue;
                    }

                    // When ReadFile fails, for example after the client closes its end, control
                    // goes back to the outer loop to wait for the next client.
                    while (ReadFile(thePipe, bytesIn, (uint)bytesIn.Length, ref bytesRead, IntPtr.Zero))
                    {
                        // Only the bytesRead bytes are decoded, so leftover data from an earlier,
                        // longer read is ignored.
                        line = Encoding.Default.GetString(bytesIn, 0, (int)bytesRead);
                        // Example: "Next,,abc" gives ["Next", "abc"]. Empty pieces are dropped, so
                        // ",,Next" still yields one record, and three or more parts leave the
                        // argument null.
                        records = line.Split(new string[] { ",," }, StringSplitOptions.RemoveEmptyEntries);

                        if (records.Length > 0)
                        {
                            command = records[0];
                            string argument = records.Length == 2 ? records[1] : null;
                            Logger.Write(string.Format("Command '{0}' received", command), Logger.MessageStatus.Info);

                            // Handled directly on the pipe thread. The reply is "executing" when
                            // ExecutedCommand is anything but None, otherwise an empty line.
                            if (command == "status-executed")
                            {
                                string response = string.Empty;
                                if (Instance.ExecutedCommand != InstallerServiceCommand.None)
                                {
                                    response = "executing";
                                    Logger.Write(string.Format("Executed command '{0}'", Instance.ExecutedCommand), Logger.MessageStatus.Info);
                                }
                                WriteToPipe(thePipe, response);
                            }
                            else
                            {
                                // The reply goes out as soon as the worker thread starts, so an
                                // empty reply means the command was received, not that it
                                // finished.
                                Instance.ExecuteCommand(command, argument);
                                Logger.Write(string.Format("Command '{0}' executed", command), Logger.MessageStatus.Info);
                                WriteToPipe(thePipe, string.Empty);
                            }
                        }
                        else
                        {
                            // Reached when the message is empty or consists only of ",,"
                            // separators.
                            Logger.WriteW(string.Format("Command not recognized '{0}'", line));
                        }
                    }
                }

                // Runs after shouldStop ends the loop and only when the pipe was created.
                if (thePipe != new IntPtr(-1))
                {
                    DisconnectNamedPipe(thePipe);
                    CloseHandle(thePipe);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("Exception in ThreadFunction '{0}'", ex), ex);
            }
        }

        static void WriteToPipe(IntPtr thePipe, string str)
        {
            uint bytesWritten = 0;
            // Every reply ends with "\n", so an empty response still reaches the client as one
            // line.
            byte[] bytesOut = Encoding.Default.GetBytes(str + "\n");

            if (!WriteFile(thePipe, bytesOut, (uint)bytesOut.Length, ref bytesWritten, IntPtr.Zero))
            {
                uint lastError = GetLastError();
                // Write failures are logged unless the last error is 997; the flush below is
                // attempted either way.
                if (lastError != 997u)
                {
                    Logger.WriteW(string.Format("Failed to write pipe, LastError={0}", lastError));
                }
            }

            // On a pipe, FlushFileBuffers waits until the client has read the written bytes before
            // the thread goes back to reading.
            if (!FlushFileBuffers(thePipe))
            {
                uint lastError2 = GetLastError();
                if (lastError2 != 997u)
                {
                    Logger.WriteW(string.Format("Failed FlushFileBuffers, LastError={0}", lastError2));
                }
            }
        }
    }

    /// <summary>
    /// Carries a parsed command and its argument, which is null when the message had no second
    /// part, to OnCommand handlers. Both are set only in the constructor.
    /// </summary>
    public class ServiceCommandArgs : EventArgs
    {
        InstallerServiceCommand _command;
        string _argument;

        public ServiceCommandArgs(InstallerServiceCommand command, string argument)
        {
            Command = command;
            Argument = argument;
        }

        public InstallerServiceCommand Command
        {
            get { return _command; }
            private set { _command = value; }
        }

        public string Argument
        {
            get { return _argument; }
            private set { _argument = value; }
        }
    }
}
