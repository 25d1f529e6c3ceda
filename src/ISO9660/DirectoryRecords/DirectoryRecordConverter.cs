using System;
using System.Text;

namespace ImageReader.ISO9660.DirectoryRecords
{
    /// <summary>
    /// Converts the bytes of an ISO 9660 directory record.
    /// </summary>
    public static class DirectoryRecordConverter
    {
        public static DirectoryRecord ToDirectoryRecord(byte[] buffer, int offset)
        {
            int identifierLength = buffer[offset + 32];
            var identifier = buffer[offset + 33];
            string name;

            // The one-byte identifiers 0x00 and 0x01 stand for the directory itself and its parent.
            if (identifierLength == 1 && identifier == DirectoryRecord.ROOT_OR_SELF_DIRECTORY_FILE_IDENTIFIER)
            {
                name = DirectoryRecord.SELF_DIRECTORY_NAME;
            }
            else if (identifierLength == 1 && identifier == 0x01)
            {
                name = DirectoryRecord.PARENT_DIRECTORY_NAME;
            }
            else
            {
                name = Encoding.Default.GetString(buffer, offset + 33, identifierLength);
            }

            return new DirectoryRecord
            {
                Name = name,
                Extent = BitConverter.ToUInt32(buffer, offset + 2),
                ExtentSize = BitConverter.ToUInt32(buffer, offset + 10),
                Flags = (DirectoryRecordFlags) buffer[offset + 25]
            };
        }
    }
}
