// Stand-in for 7-Zip's 7z.exe, which 002 (DriverSelectionViewModel.ExtractPackage) starts as
//   7z x "<archive>" -o"<folder>" -aoa
// to unpack a downloaded driver package; 7-Zip is an outside program that cannot be had here.
// It does that one command on zip archives (the DAM serves its packages as zips): the archive is
// extracted into the folder, keeping its folder structure, and -aoa overwrites what is there.
// Exit code 0 on success, 2 on an error (printed to the error output), 7 on a command it does not know.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SevenZipStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var output = args.FirstOrDefault(a => a.StartsWith("-o"));
            if (args.Length < 2 || args[0] != "x" || output == null)
            {
                Console.Error.WriteLine("Usage: 7z x <archive> -o<folder> [-aoa]");
                return 7;
            }

            var archive = args[1];
            var folder = output.Substring(2);
            try
            {
                using (var zip = ZipFile.OpenRead(archive))
                {
                    zip.ExtractToDirectory(folder, args.Contains("-aoa"));
                    Console.WriteLine($"Extracted {zip.Entries.Count} entries of {archive} to {folder}");
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"ERROR: {archive}: {e.Message}");
                return 2;
            }
        }
    }
}
