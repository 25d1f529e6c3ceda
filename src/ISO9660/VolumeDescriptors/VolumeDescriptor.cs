using System.Runtime.InteropServices;

namespace ImageReader.ISO9660.VolumeDescriptors
{
    /// <summary>
    /// The header shared by every ISO 9660 volume descriptor: its type, the standard identifier
    /// "CD001" and the version. Marshal.PtrToStructure maps it over the descriptor's first bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VolumeDescriptor
    {
        public const int VolumeDescriptorStartLba = 16;

        public const int VolumeDescriptorSize = 2048;

        public const byte VolumeDescriptorVersion = 1;

        public VolumeDescriptorType Type;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] StandardIdentifier;

        public byte Version;
    }
}
