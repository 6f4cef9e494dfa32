/*
 * Starts an external tool in API mode and exchanges text with it over a named pipe whose name is
 * unique to each instance. The first send, or the first IsConnected call, launches the process
 * (under another account if UserName is set) and then connects as the pipe client. Commands go out
 * as UTF-16 bytes, and each reply is read in chunks of at most 4096 bytes. ProcessCommand keeps
 * reading until a chunk reads "EOF", while Dispose sends QUIT before closing the pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Text;

namespace KmToolsWrapper
{
    public class KmTools
    {
        /// <summary>
        /// Stays null until SendMessage or IsConnected first triggers ConnectToAPILib.
        /// </summary>
        private NamedPipeClientStream pipeClient;

        private readonly Process process = new Process();

        /// <summary>
        /// A new GUID per instance gives each wrapper its own pipe, and the same name is passed to
        /// the tool on its command line.
        /// </summary>
        private readonly string pipeName = $"kmtools-pipe-{Guid.NewGuid()}";

        public KmTools(string toolsLocation)
        {
            // Only checks that the file exists; the tool is not launched here.
            if (!File.Exists(toolsLocation))
            {
                throw new FileNotFoundException("KmTools location not found: " + toolsLocation);
            }

            ToolsLocation     = toolsLocation;
            // The tool starts on first use, so WorkingDirectory, DomainName, UserName and Password
            // set after construction apply to this process.
        }

        public string ToolsLocation
        {
            get;
            set;
        }

        public string WorkingDirectory
        {
            get;
            set;
        }

        public string DomainName
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }
  
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// The EOF marker is consumed but not returned, so chunks "a", "b" and "EOF" yield ["a",
        /// "b"].
        /// </summary>
        public List<string> ProcessCommand(string message)
        {
            SendMessage(message);
            return ReadMessage();
        }

        /// <summary>
        /// Returns exactly one read's worth of text without waiting for an EOF marker.
        /// </summary>
        public string ProcessSingleCommand(string message)
        {
            SendMessage(message);
            return ReadSingleMessage();
        }

        public Process GetProcess()
        {
            return process;
        }

        /// <summary>
        /// May launch the tool and connect as a side effect, so it does more than report the
        /// current state.
        /// </summary>
        public bool IsConnected()
        {
            if (pipeClient == null)
            {
                ConnectToAPILib();
            }
            return pipeClient.IsConnected;
        }

        /// <summary>
        /// If the pipe was never connected, nothing is sent or closed.
        /// </summary>
        public void Dispose()
        {
            if (pipeClient != null && pipeClient.IsConnected)
            {
                SendMessage("QUIT");
                pipeClient.Close();
            }
        }

        private bool ConnectToAPILib()
        {
            if (pipeClient != null && pipeClient.IsConnected)
            {
                return true;
            }
            CreateProcess();
            if (process == null)
            {
                return false;
            }

            Console.WriteLine($"Connecting to named pipe: {pipeName}");
            pipeClient = new NamedPipeClientStream(".", pipeName);
            // Waits up to 10000 ms for the tool to open its end of the pipe; Connect throws a
            // TimeoutException if it does not.
            pipeClient.Connect(10000);
            return pipeClient.IsConnected;
        }

        private bool CreateProcess()
        {
            // The tool receives "API 0 " followed by the pipe name.
            process.StartInfo.Arguments        = $"API 0 {pipeName}";
            // Running under another account's credentials requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute  = false;
            process.StartInfo.WorkingDirectory = WorkingDirectory;
            process.StartInfo.FileName         = ToolsLocation;
            // Password is read only when UserName is non-empty, and it must then be non-null or
            // the loop throws.
            if (!string.IsNullOrEmpty(UserName))
            {
                var password = new SecureString();

                foreach (var c in Password)
                {
                    password.AppendChar(c);
                }

                process.StartInfo.Domain   = DomainName;
                process.StartInfo.UserName = UserName;
                process.StartInfo.Password = password;
            }
            process.Start();
            return true;
        }

        private bool SendMessage(string message)
        {
            if (pipeClient == null)
            {
                ConnectToAPILib();
            }
            if (!pipeClient.IsConnected)
            {
                throw new FileNotFoundException("Pipe is not connected");
            }
            // UTF-16 little-endian, so "QUIT" is written as 8 bytes; no length prefix or
            // terminator is added.
            var messageBytes = Encoding.Unicode.GetBytes(message);
            pipeClient.Write(messageBytes, 0, messageBytes.Length);
            return true;
        }

        private List<string> ReadMessage()
        {
            var allResults = new List<string>();
            var isEof = false;
            while (!isEof)
            {
                var readMessage = ReadSingleMessage();
                // The loop ends only when a chunk's trimmed text is exactly "EOF".
                isEof = readMessage != null && readMessage.Equals("EOF");
                if (isEof)
                {
                    break;
                }
                allResults.Add(readMessage);
            }
            return allResults;
        }

        private string ReadSingleMessage()
        {
            if (!pipeClient.IsConnected)
            {
                throw new FileNotFoundException("Pipe is not connected");
            }
            // A reply longer than 4096 bytes (2048 UTF-16 characters) is split across several
            // reads.
            var buf = new byte[4096];
            var count = pipeClient.Read(buf, 0, buf.Length);
            // Only the bytes read are decoded; trailing '\0' chars are trimmed off.
            return Encoding.Unicode.GetString(buf, 0, count).TrimEnd('\0');
        }
    }
}
