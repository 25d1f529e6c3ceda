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

	/// <summary>
	/// The geometry of a plain image: 2048-byte sectors that hold nothing but user data.
	/// </summary>
	public class CookedDiscSector : IDiscSector
	{
		public int Size
		{
			get { return 2048; }
		}

		public int DataOffset
		{
			get { return 0; }
		}

		public int DataLength
		{
			get { return 2048; }
		}
	}

	/// <summary>
	/// The geometry of a raw image: 2352-byte sectors whose 2048 bytes of user data follow the 12
	/// sync bytes and the 4-byte header, and in Mode 2 (Form 1) the 8-byte subheader too.
	/// </summary>
	public class RawDiscSector : IDiscSector
	{
		private readonly CDROMDataModeType mode;

		public RawDiscSector(CDROMDataModeType mode)
		{
			this.mode = mode;
		}

		public int Size
		{
			get { return 2352; }
		}

		public int DataOffset
		{
			get { return mode == CDROMDataModeType.MODE1_RAW ? 16 : 24; }
		}

		public int DataLength
		{
			get { return 2048; }
		}
	}
}
