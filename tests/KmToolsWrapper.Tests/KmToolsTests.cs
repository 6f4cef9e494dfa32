using System;
using System.IO;
using KmToolsWrapper;
using Xunit;

namespace KmToolsWrapper.Tests
{
    /// <summary>
    /// The wrapper's jobs against the stand-in tool (stubs/KmToolsStub), built beside the tests.
    /// </summary>
    public class KmToolsTests
    {
        /// <summary>
        /// The stub is built into the test output folder; only on Windows does it carry .exe.
        /// </summary>
        private static readonly string Stub = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "KmToolsStub.exe" : "KmToolsStub");

        [Fact]
        public void ConstructorRefusesAToolThatDoesNotExist()
        {
            // A fresh GUID makes the path certain not to exist.
            var missing = Path.Combine(Path.GetTempPath(), "no-such-tool-" + System.Guid.NewGuid() + ".exe");

            Assert.Throws<FileNotFoundException>(() => new KmTools(missing));
        }

        [Fact]
        public void ProcessSingleCommandReturnsTheToolsReply()
        {
            var kmTools = new KmTools(Stub);

            Assert.Equal("PLUGINS 0", kmTools.ProcessSingleCommand($"PLUGINS -ENABLE -p \"Dev\" -dll \"{Stub}\""));
            kmTools.Dispose();

            // A working directory set after construction is the one the tool runs in.
            var folder = Directory.CreateTempSubdirectory("kmtools-").FullName;
            File.WriteAllText(Path.Combine(folder, "Plug.dll"), "plugin");
            kmTools = new KmTools(Stub) { WorkingDirectory = folder };
            // Plug.dll is given by relative name, so it only resolves if the tool runs in folder.
            Assert.Equal("PLUGINS 0", kmTools.ProcessSingleCommand("PLUGINS -ENABLE -p \"Dev\" -dll \"Plug.dll\""));
            kmTools.Dispose();
            // Dispose comes first because the tool was running with folder as its working
            // directory.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ProcessCommandReadsRepliesUntilEof()
        {
            var kmTools = new KmTools(Stub);
            kmTools.ProcessSingleCommand("RMVPRN -p \"A\"");
            kmTools.ProcessSingleCommand("REMOVE -i \"a.pnf\" -l 9");

            // ProcessCommand reads until end of stream; here the reply is two lines.
            Assert.Equal(2, kmTools.ProcessCommand("LIST").Count);
            // A single command after it still gets its own reply, so ProcessCommand must not leave
            // lines unread.
            Assert.Equal("RMVWIA 0", kmTools.ProcessSingleCommand("RMVWIA -d \"A\" -p \"B\" -hid \"C\""));
            kmTools.Dispose();
        }

        [Fact]
        public void DisposeEndsTheToolAndTheConnection()
        {
            var kmTools = new KmTools(Stub);
            Assert.True(kmTools.IsConnected());

            kmTools.Dispose();

            // Dispose may return before the process has exited, so this waits up to 10 seconds.
            Assert.True(kmTools.GetProcess().WaitForExit(10000));
            Assert.False(kmTools.IsConnected());
            // After Dispose, commands throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => kmTools.ProcessSingleCommand("RMVPRN -p \"A\""));
        }
    }
}
