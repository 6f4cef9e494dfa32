// Stand-in for the install tools that KmTools (006) starts (the uninstaller and the post-install
// tool of 003); the real tools are Windows installers that cannot be had here. Started as
// "<exe> API 0 <pipe>", it serves that pipe and answers every command with one UTF-16 reply:
//   LIST               the commands received so far, one reply each, then "EOF".
//   any other command  "<first word> <code>": 0 when every file it names after -i or -dll exists,
//                      2 when one does not.
// It exits on QUIT or when the pipe closes. With KMTOOLSSTUB_LOG set, it appends its arguments,
// working directory and every command to that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace KmToolsStub
{
    public static class Program
    {
        private static readonly string LogFile = Environment.GetEnvironmentVariable("KMTOOLSSTUB_LOG");

        public static int Main(string[] args)
        {
            Log($"{string.Join(" ", args)} in {Environment.CurrentDirectory}");
            using (var pipe = new NamedPipeServerStream(args[2], PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
            {
                pipe.WaitForConnection();
                var received = new List<string>();
                var buffer = new byte[4096];
                int count;
                while ((count = pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var command = Encoding.Unicode.GetString(buffer, 0, count);
                    Log(command);
                    if (command == "QUIT")
                    {
                        break;
                    }
                    var verb = command.Split(' ')[0];
                    if (verb == "LIST")
                    {
                        foreach (var reply in received.Append("EOF"))
                        {
                            Write(pipe, reply);
                        }
                    }
                    else
                    {
                        // Packages (-i) and plug-ins (-dll) are named by path: 0 when each exists, 2 when one does not.
                        var files = Regex.Matches(command, "-(?:i|dll) \"([^\"]*)\"").Select(m => m.Groups[1].Value);
                        Write(pipe, $"{verb} {(files.All(File.Exists) ? 0 : 2)}");
                    }
                    received.Add(command);
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes one reply and waits until the wrapper has read it, so that replies never run
        /// together in one read (a byte-mode pipe keeps no message bounds).
        /// </summary>
        private static void Write(NamedPipeServerStream pipe, string reply)
        {
            var bytes = Encoding.Unicode.GetBytes(reply);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            if (OperatingSystem.IsWindows())
            {
                pipe.WaitForPipeDrain();
                return;
            }
            // On Linux the pipe is a Unix socket; TIOCOUTQ gives the bytes the reader has not taken yet.
            while (ioctl(pipe.SafePipeHandle.DangerousGetHandle(), 0x5411, out var unread) == 0 && unread > 0)
            {
                Thread.Sleep(1);
            }
        }

        private static void Log(string line)
        {
            if (!string.IsNullOrEmpty(LogFile))
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(IntPtr fd, ulong request, out int count);
    }
}
