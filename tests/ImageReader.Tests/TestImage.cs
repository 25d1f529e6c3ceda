using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ImageReader.Tests
{
    /// <summary>
    /// Builds ISO 9660 images in memory: the primary volume descriptor at the image's sector 16,
    /// the type-L path table at sector 18, and the given sectors from sector 20 on, the root
    /// directory first. Every 2048 bytes of data are wrapped into one sectorSize-byte sector at
    /// dataOffset, whose other bytes are 0xFF. Extents are absolute: image sector i is LBA preGap + i.
    /// </summary>
    internal static class TestImage
    {
        public static MemoryStream Build(int sectorSize, int dataOffset, uint preGap, uint rootSize, byte[] pathTable, params byte[][] sectors)
        {
            var data = new byte[(20 + sectors.Length) * 2048];
            Encoding.ASCII.GetBytes("\u0001CD001\u0001").CopyTo(data, 16 * 2048);
            BitConverter.GetBytes(pathTable.Length).CopyTo(data, 16 * 2048 + 132);
            BitConverter.GetBytes(preGap + 18).CopyTo(data, 16 * 2048 + 140);
            Record("\0", preGap + 20, rootSize, true).CopyTo(data, 16 * 2048 + 156);
            pathTable.CopyTo(data, 18 * 2048);
            for (var i = 0; i < sectors.Length; i++)
            {
                sectors[i].CopyTo(data, (20 + i) * 2048);
            }

            var image = Enumerable.Repeat((byte) 0xFF, data.Length / 2048 * sectorSize).ToArray();
            for (var sector = 0; sector < data.Length / 2048; sector++)
            {
                Array.Copy(data, sector * 2048, image, sector * sectorSize + dataOffset, 2048);
            }

            return new MemoryStream(image);
        }

        /// <summary>
        /// "/" holds DIR and README.TXT;1 (100 bytes); "/DIR" holds FILE.TXT;1 (50 bytes).
        /// </summary>
        public static MemoryStream Standard(uint dirExtent = 21)
        {
            var pathTable = PathTableEntry("\0", 20, 1).Concat(PathTableEntry("DIR", 21, 1)).ToArray();
            return Build(2048, 0, 0, 2048, pathTable,
                         Directory(20, 20, Record("DIR", dirExtent, 2048, true), Record("README.TXT;1", 30, 100, false)),
                         Directory(21, 20, Record("FILE.TXT;1", 31, 50, false)));
        }

        /// <summary>
        /// One directory sector: its "." and ".." records, then the entries.
        /// </summary>
        public static byte[] Directory(uint self, uint parent, params byte[][] entries)
        {
            var records = new[] { Record("\0", self, 2048, true), Record("\u0001", parent, 2048, true) }.Concat(entries);
            return records.SelectMany(record => record).ToArray();
        }

        public static byte[] Record(string name, uint extent, uint size, bool directory)
        {
            var record = new byte[33 + name.Length + (name.Length + 1) % 2];
            record[0] = (byte) record.Length;
            BitConverter.GetBytes(extent).CopyTo(record, 2);
            BitConverter.GetBytes(size).CopyTo(record, 10);
            record[25] = directory ? (byte) 0x02 : (byte) 0x00;
            record[32] = (byte) name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(record, 33);
            return record;
        }

        private static byte[] PathTableEntry(string name, uint extent, ushort parent)
        {
            var entry = new byte[8 + name.Length + name.Length % 2];
            entry[0] = (byte) name.Length;
            BitConverter.GetBytes(extent).CopyTo(entry, 2);
            BitConverter.GetBytes(parent).CopyTo(entry, 6);
            Encoding.ASCII.GetBytes(name).CopyTo(entry, 8);
            return entry;
        }
    }
}
