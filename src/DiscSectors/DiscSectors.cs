namespace ImageReader.DiscSectors
{
	public enum CDROMDataModeType : byte
	{
		MODE1_RAW = 0x01,
		MODE2_RAW = 0x02
	}

	/// <summary>
	/// The sector geometry of the image. Size is the byte stride used to turn an LBA into a stream
	/// offset.
	/// </summary>
	public interface IDiscSector
	{
		int Size { get; }

		int DataOffset { get; }

		int DataLength { get; }
	}
}
