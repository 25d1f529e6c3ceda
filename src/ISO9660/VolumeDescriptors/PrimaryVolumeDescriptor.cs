using ImageReader.ISO9660.DirectoryRecords;

namespace ImageReader.ISO9660.VolumeDescriptors
{
    /// <summary>
    /// The primary volume descriptor: where the root directory and the type-L path table lie.
    /// </summary>
    public class PrimaryVolumeDescriptor
    {
        public DirectoryRecord RootDirectoryRecord { get; set; }

        public uint PathTableLocation { get; set; }

        public uint PathTableSize { get; set; }
    }
}
