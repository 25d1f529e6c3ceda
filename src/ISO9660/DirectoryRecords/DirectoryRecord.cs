using System.Collections.Generic;
using System.IO;

namespace ImageReader.ISO9660.DirectoryRecords
{
    /// <summary>
    /// An ISO 9660 directory record: a file or a directory, with its place in the tree.
    /// </summary>
    public class DirectoryRecord
    {
        public static readonly string ROOT_DIRECTORY_NAME = Path.DirectorySeparatorChar.ToString();

        public const string SELF_DIRECTORY_NAME = ".";

        public const string PARENT_DIRECTORY_NAME = "..";

        public const byte ROOT_OR_SELF_DIRECTORY_FILE_IDENTIFIER = 0x00;

        public List<DirectoryRecord> children = new List<DirectoryRecord>();

        public DirectoryRecord parent;

        public string Name { get; set; }

        public uint Extent { get; set; }

        public uint ExtentSize { get; set; }

        public DirectoryRecordFlags Flags { get; set; }

        public bool IsDirectory
        {
            get { return (Flags & DirectoryRecordFlags.DIRECTORY) != 0; }
        }

        public DirectoryRecord ParentDirectory
        {
            get { return parent; }
        }

        public string FullPath
        {
            get { return parent == null ? ROOT_DIRECTORY_NAME : Path.Combine(parent.FullPath, Name); }
        }
    }
}
