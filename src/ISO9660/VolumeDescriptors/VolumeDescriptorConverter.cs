using ImageReader.ISO9660.DirectoryRecords;
using System;

namespace ImageReader.ISO9660.VolumeDescriptors
{
    /// <summary>
    /// Converts the bytes of a primary volume descriptor.
    /// </summary>
    public static class VolumeDescriptorConverter
    {
        public static PrimaryVolumeDescriptor ToPrimaryVolumeDescriptor(byte[] buffer, int offset)
        {
            var rootDirectoryRecord = DirectoryRecordConverter.ToDirectoryRecord(buffer, offset + 156);
            rootDirectoryRecord.Name = DirectoryRecord.ROOT_DIRECTORY_NAME;

            return new PrimaryVolumeDescriptor
            {
                RootDirectoryRecord = rootDirectoryRecord,
                PathTableSize = BitConverter.ToUInt32(buffer, offset + 132),
                PathTableLocation = BitConverter.ToUInt32(buffer, offset + 140)
            };
        }
    }
}
