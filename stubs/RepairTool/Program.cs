// Stands in for the external mesh repair tool: checks a 3MF file and writes it back out unchanged.
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace PelneVio.stubs
{
    public static class Program
    {
        /// <summary>Usage: RepairTool.exe in.3mf out.3mf. Returns 0 on success, 1 on any failure.</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RepairTool.exe <in.3mf> <out.3mf>");
                return 1;
            }
            string input = args[0];
            string output = args[1];
            try
            {
                CheckPackage(input);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot read " + input + ": " + ex.Message);
                return 1;
            }
            try
            {
                File.Copy(input, output, true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot write " + output + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("Repaired 0 problems, model written to " + output);
            return 0;
        }

        /// <summary>Throws unless the file is a zip holding a 3D/*.model entry that parses as XML.</summary>
        private static void CheckPackage(string path)
        {
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.StartsWith("3D/", StringComparison.OrdinalIgnoreCase)
                        && entry.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = entry.Open())
                        {
                            new XmlDocument().Load(s);
                        }
                        return;
                    }
                }
            }
            throw new InvalidDataException("no 3D/*.model entry in the package");
        }
    }
}
