using ImageReader.DiscSectors;
using ImageReader.ImageReader;
using System;
using System.IO;

namespace ImageReader.Example
{
    /// <summary>
    /// The example: opens the image file named by the first argument and prints what the reader
    /// finds in it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example IMAGE [mode1|mode2 [PREGAP]]");
                return 2;
            }

            IDiscSector discSector = new CookedDiscSector();
            if (args.Length > 1)
            {
                discSector = new RawDiscSector("mode1".Equals(args[1]) ? CDROMDataModeType.MODE1_RAW : CDROMDataModeType.MODE2_RAW);
            }

            var preGap = args.Length > 2 ? uint.Parse(args[2]) : 0;

            using (var reader = new DiscImageReader())
            {
                try
                {
                    reader.Open(File.OpenRead(args[0]), preGap, discSector);
                }
                catch (Exception exception) when (exception is IOException || exception is DiscImageReaderException)
                {
                    Console.Error.WriteLine(exception.InnerException == null ? exception.Message : exception.Message + ": " + exception.InnerException.Message);
                    return 1;
                }

                Console.WriteLine("{0} files, {1} bytes", reader.NumberOfFiles, reader.TotalFileSize);
                foreach (var path in reader.Paths)
                {
                    Console.WriteLine(path);
                    foreach (var child in reader.GetDirectoryRecord(path).children)
                    {
                        Console.WriteLine("  {0} {1}", child.Name, child.ExtentSize);
                    }
                }
            }

            return 0;
        }
    }
}
