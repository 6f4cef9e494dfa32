using System;
using System.IO;

namespace KmToolsWrapper.Example
{
    /// <summary>
    /// Starts the install tool through KmTools, sends one single command and one list command,
    /// prints the replies and disposes. Usage: KmToolsWrapper.Example [tool path]; without a path
    /// it starts the stand-in tool built beside it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var tool = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "KmToolsStub.exe" : "KmToolsStub");
            var kmTools = new KmTools(tool);

            var command = "RMVPRN -p \"Example#\\Printer\"";
            Console.WriteLine($"{command} -> {kmTools.ProcessSingleCommand(command)}");
            Console.WriteLine("LIST ->");
            foreach (var reply in kmTools.ProcessCommand("LIST"))
            {
                Console.WriteLine($"  {reply}");
            }

            kmTools.Dispose();
            Console.WriteLine($"Tool exited: {kmTools.GetProcess().WaitForExit(5000)}");
        }
    }
}
