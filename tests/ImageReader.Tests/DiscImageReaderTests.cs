using ImageReader.DiscSectors;
using ImageReader.ImageReader;
using ImageReader.ISO9660.DirectoryRecords;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ImageReader.Tests
{
    public class DiscImageReaderTests
    {
        private static DiscImageReader Open(System.IO.Stream image)
        {
            var reader = new DiscImageReader();
            reader.Open(image, 0, new CookedDiscSector());
            return reader;
        }

        [Fact]
        public void OpenReadsTheTreeAndCountsTheFilesOfEveryDirectory()
        {
            var reader = Open(TestImage.Standard());

            Assert.Equal(DiscImageReaderStatus.OPENED, reader.Status);
            Assert.Equal(2u, reader.NumberOfFiles);
            Assert.Equal(150u, reader.TotalFileSize);
            Assert.Equal(new[] { "DIR", "README.TXT;1" }, reader.RootDirectoryRecord.children.Select(child => child.Name));
        }

        [Fact]
        public void PathsAreTheDirectoryPaths()
        {
            Assert.Equal(new[] { "/", "/DIR" }, Open(TestImage.Standard()).Paths);
        }

        [Fact]
        public void GetDirectoryRecordFindsRecordsByAbsolutePath()
        {
            var reader = Open(TestImage.Standard());

            Assert.Same(reader.RootDirectoryRecord, reader.GetDirectoryRecord("/"));
            Assert.True(reader.GetDirectoryRecord("/DIR").IsDirectory);
            Assert.Equal(DirectoryRecordFlags.NONE, reader.GetDirectoryRecord("/DIR").Flags & DirectoryRecordFlags.OWNER_AND_GROUP_PERMISSIONS);
            Assert.Equal(21u, reader.GetDirectoryRecord("/DIR").Extent);
            Assert.Equal(100u, reader.GetDirectoryRecord("/README.TXT;1").ExtentSize);
            var file = reader.GetDirectoryRecord("/DIR/FILE.TXT;1");
            Assert.Equal(31u, file.Extent);
            Assert.Equal(50u, file.ExtentSize);
            Assert.Equal("/DIR/FILE.TXT;1", file.FullPath);
            Assert.True(reader.PathExist("/DIR/FILE.TXT;1"));

            Assert.Null(reader.GetDirectoryRecord("/DIR/MISSING.TXT;1"));
            Assert.False(reader.PathExist("/MISSING"));
            Assert.Null(reader.GetDirectoryRecord(""));
            Assert.Throws<NotSupportedException>(() => reader.GetDirectoryRecord("DIR"));
        }

        [Fact]
        public void ARawMode2ImageWithAPreGapOpens()
        {
            var image = TestImage.Build(2352, 24, 150, 4096, new byte[0],
                                        TestImage.Directory(170, 170, TestImage.Record("README.TXT;1", 180, 100, false)),
                                        TestImage.Record("LATE.TXT;1", 181, 70, false));
            var reader = new DiscImageReader();
            reader.Open(image, 150, new RawDiscSector(CDROMDataModeType.MODE2_RAW));

            var late = reader.GetDirectoryRecord("/LATE.TXT;1");
            Assert.Equal(181u, late.Extent);
            Assert.Equal(70u, late.ExtentSize);
        }

        [Fact]
        public void AnImageWithFilesOnlyInTheRootHasTheRootPath()
        {
            var reader = Open(TestImage.Build(2048, 0, 0, 2048, new byte[0],
                                              TestImage.Directory(20, 20, TestImage.Record("README.TXT;1", 30, 100, false))));

            Assert.Equal(new[] { "/" }, reader.Paths);
            Assert.Equal(30u, reader.GetDirectoryRecord("/README.TXT;1").Extent);
            Assert.True(reader.PathExist("/README.TXT;1"));
        }

        [Fact]
        public void TheParsedPathTableMapsItsPathsToTheWalkedDirectories()
        {
            var reader = new DiscImageReader { ParsePathTable = true };
            reader.Open(TestImage.Standard(), 0, new CookedDiscSector());

            Assert.Equal(new[] { "/", "/DIR" }, reader.Paths);
            Assert.Equal(21u, reader.GetDirectoryRecord("/DIR").Extent);
            Assert.True(reader.PathExist("/DIR"));
            Assert.Equal(31u, reader.GetDirectoryRecord("/DIR/FILE.TXT;1").Extent);
        }

        [Fact]
        public void CloseDisposesTheImageAndTheGettersThenThrow()
        {
            var image = TestImage.Standard();
            var reader = Open(image);

            Assert.Throws<ObjectDisposedException>(() => reader.Open(TestImage.Standard(), 0, new CookedDiscSector()));
            reader.Dispose();

            Assert.Equal(DiscImageReaderStatus.CLOSED, reader.Status);
            Assert.False(image.CanRead);
            Assert.Throws<ObjectDisposedException>(() => reader.NumberOfFiles);
            Assert.Throws<ObjectDisposedException>(() => reader.Paths);
            Assert.Throws<ObjectDisposedException>(() => reader.GetDirectoryRecord("/"));
        }

        [Fact]
        public void BadImagesAreRefusedAndTheReaderStaysClosed()
        {
            var noCD001 = TestImage.Standard();
            noCD001.Position = 16 * 2048 + 1;
            noCD001.WriteByte((byte) 'X');
            var images = new System.IO.Stream[]
            {
                new DeflateStream(new MemoryStream(), CompressionMode.Decompress),
                new MemoryStream(new byte[16 * 2048]),
                noCD001,
                TestImage.Standard(dirExtent: 1000)
            };

            foreach (var image in images)
            {
                var reader = new DiscImageReader();
                Assert.Throws<DiscImageReaderException>(() => reader.Open(image, 0, new CookedDiscSector()));
                Assert.Equal(DiscImageReaderStatus.CLOSED, reader.Status);
            }

            var rootBelowPreGap = new DiscImageReader();
            Assert.Throws<DiscImageReaderException>(() => rootBelowPreGap.Open(TestImage.Standard(), 21, new CookedDiscSector()));
            Assert.Equal(DiscImageReaderStatus.CLOSED, rootBelowPreGap.Status);

            var loop = TestImage.Build(2048, 0, 0, 2048, new byte[0],
                                       TestImage.Directory(20, 20, TestImage.Record("DIR", 21, 2048, true)),
                                       TestImage.Directory(21, 20, TestImage.Record("BACK", 20, 2048, true), TestImage.Record("FILE.TXT;1", 31, 50, false)));
            Assert.Equal(1u, Open(loop).NumberOfFiles);
        }
    }
}
