/*
 * Opens an ISO 9660 disc image from a seekable stream and indexes its directory tree for path
 * lookups. Open checks the stream, then ReadImageContent reads the primary volume descriptor,
 * walks every directory extent from the root, and builds pathTable either from the on-disc path
 * table or from the walked records. All sector reads go through DiscSectorStream with the given
 * IDiscSector geometry, and each extent is shifted down by preGap before it is read. The lookup
 * members need the OPENED status, which is set only after the whole read succeeds; any failure
 * closes the reader and disposes the stream.
 */
using ImageReader.DiscSectors;
using ImageReader.ISO9660.DirectoryRecords;
using ImageReader.ISO9660.VolumeDescriptors;
using ImageReader.Stream;
using Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ImageReader.ImageReader
{
    public enum DiscImageReaderStatus
    {
        CLOSED,
        OPENED
    }

    public class DiscImageReader : IDisposable
    {
        private static readonly ILog logger = Logger.CreateLog();

        private bool disposed;

        /// <summary>
        /// Sector geometry used for every read; Open stores it before validating the stream because
        /// ValidateImage uses its Size.
        /// </summary>
        private IDiscSector discSector;

        private System.IO.Stream image;

        /// <summary>
        /// Count of file (non-directory) records found by the walk; reset before each read and by
        /// Close.
        /// </summary>
        private uint numberOfFiles;

        /// <summary>
        /// Maps a directory path to its directory record; it holds directories only, so files are
        /// found through the children of their directory's record.
        /// </summary>
        private Dictionary<string, DirectoryRecord> pathTable;

        /// <summary>
        /// Number of sectors subtracted from each extent read from the disc to get the start sector
        /// passed to DiscSectorStream.
        /// </summary>
        private uint preGap;

        private PrimaryVolumeDescriptor primaryVolumeDescriptor;

        private DiscImageReaderStatus status;

        /// <summary>
        /// Sum of the extent sizes of all file records found by the walk.
        /// </summary>
        private ulong totalFileSize;

        public DiscImageReader()
        {
            disposed = false;
            ParsePathTable = false;
            status = DiscImageReaderStatus.CLOSED;
        }

        public uint NumberOfFiles
        {
            get
            {
                ValidateStatus(DiscImageReaderStatus.OPENED);
                return numberOfFiles;
            }
        }

        public List<string> Paths
        {
            get
            {
                ValidateStatus(DiscImageReaderStatus.OPENED);
                // Returns a copy of the keys, so changing the list does not change the path table.
                return new List<string>(pathTable.Keys);
            }
        }

        public ulong TotalFileSize
        {
            get
            {
                ValidateStatus(DiscImageReaderStatus.OPENED);
                return totalFileSize;
            }
        }

        public DiscImageReaderStatus Status
        {
            get { return status; }
        }

        public PrimaryVolumeDescriptor PrimaryVolumeDescriptor
        {
            get
            {
                ValidateStatus(DiscImageReaderStatus.OPENED);
                return primaryVolumeDescriptor;
            }
        }

        public DirectoryRecord RootDirectoryRecord
        {
            get
            {
                ValidateStatus(DiscImageReaderStatus.OPENED);
                return primaryVolumeDescriptor.RootDirectoryRecord;
            }
        }

        /// <summary>
        /// Read by ReadImageContent, so it must be set before Open; true builds the table from the
        /// disc's own path table instead of from the walked directories.
        /// </summary>
        public bool ParsePathTable { get; set; }

        /// <summary>
        /// Needs the CLOSED status. The reader takes ownership of imageStream: Close, Dispose and
        /// any failed read dispose it. discSector is stored first because ValidateImage reads its
        /// Size.
        /// </summary>
        public void Open(System.IO.Stream imageStream, uint imagePreGap, IDiscSector discSector)
        {
            ValidateStatus(DiscImageReaderStatus.CLOSED);
            this.discSector = discSector;
            image = ValidateImage(imageStream);
            preGap = ValidatePreGap(imagePreGap);
            ReadImageContent();
        }

        /// <summary>
        /// Returns the reader to CLOSED and drops all read state; the null check lets it run more
        /// than once without disposing the stream twice.
        /// </summary>
        public void Close()
        {
            if (image != null)
            {
                image.Dispose();
                image = null;
            }

            discSector = null;
            pathTable = null;
            primaryVolumeDescriptor = null;
            numberOfFiles = 0;
            totalFileSize = 0;
            status = DiscImageReaderStatus.CLOSED;
        }

        /// <summary>
        /// True when GetDirectoryRecord resolves the path; a relative path still throws from there.
        /// </summary>
        public bool PathExist(string Path)
        {
            ValidateStatus(DiscImageReaderStatus.OPENED);
            return GetDirectoryRecord(Path) != null;
        }

        /// <summary>
        /// Resolves an absolute path in three steps: the root name, an exact key in the path table,
        /// then the last segment matched by Name among the children of its directory's record. Null
        /// or empty input returns null and a relative path throws; a path whose directory is not a
        /// key, or whose name matches no child, also returns null.
        /// </summary>
        public DirectoryRecord GetDirectoryRecord(string Path)
        {
            ValidateStatus(DiscImageReaderStatus.OPENED);

            if (string.IsNullOrEmpty(Path))
            {
                return null;
            }

            if (!System.IO.Path.IsPathRooted(Path))
            {
                throw new NotSupportedException("relative path are not supported");
            }

            if (DirectoryRecord.ROOT_DIRECTORY_NAME.Equals(Path))
            {
                return primaryVolumeDescriptor.RootDirectoryRecord;
            }

            if (pathTable.ContainsKey(Path))
            {
                return pathTable[Path];
            }

            var directory = System.IO.Path.GetDirectoryName(Path);
            if (pathTable.ContainsKey(directory))
            {
                var FileName = System.IO.Path.GetFileName(Path);
                return pathTable[directory].children.Find(directoryRecord => directoryRecord.Name.Equals(FileName));
            }

            return null;
        }

        private System.IO.Stream ValidateImage(System.IO.Stream imageStream)
        {
            if (imageStream == null || !imageStream.CanRead || !imageStream.CanSeek)
            {
                throw new DiscImageReaderException(string.Format("invalid image stream: {0}", imageStream));
            }

            // The stream must at least reach the end of the first volume descriptor: the start
            // sector times the sector size, plus the descriptor size.
            if (imageStream.Length < (VolumeDescriptor.VolumeDescriptorStartLba * discSector.Size +
                                      VolumeDescriptor.VolumeDescriptorSize))
            {
                throw new DiscImageReaderException(string.Format("image stream too small: {0}", imageStream));
            }

            return imageStream;
        }

        private uint ValidatePreGap(uint preGap)
        {
            if (preGap < 0)
            {
                throw new ArgumentOutOfRangeException("preGap", "must be positive");
            }

            return preGap;
        }

        /// <summary>
        /// Any status mismatch throws ObjectDisposedException, both for use before Open and for a
        /// second Open on an opened reader.
        /// </summary>
        private void ValidateStatus(DiscImageReaderStatus expectedStatus)
        {
            if (status != expectedStatus)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// The order matters: the descriptor gives the root record, the walk fills the counters and
        /// the parent/child links, and the path table is built from the walked records. Any
        /// exception closes the reader and is rethrown wrapped in DiscImageReaderException.
        /// </summary>
        private void ReadImageContent()
        {
            try
            {
                primaryVolumeDescriptor = ReadPrimaryVolumeDescriptor();

                // Reset here because the walk only adds to them.
                numberOfFiles = 0;
                totalFileSize = 0;

                var directories = ReadDirectories(primaryVolumeDescriptor, pathTable);
                logger.DebugFormat("{0} {1} found in the file table", numberOfFiles, numberOfFiles > 1 ? "files" : "file");

                // Either table maps each path to its walked directory record.
                if (ParsePathTable)
                {
                    pathTable = ReadPathTable(primaryVolumeDescriptor, directories);
                }
                else
                {
                    pathTable = ComputePathTable(directories);
                }

                logger.DebugFormat("{0} {1} found in the path table", pathTable.Count, pathTable.Count > 1 ? "paths" : "path");

                // Set only after every step succeeded, so a partial read leaves all lookups
                // throwing.
                status = DiscImageReaderStatus.OPENED;
                logger.Debug("Image content successfully read");
            }
            catch (Exception exception)
            {
                logger.DebugFormat("Unable to read the image content: {0}", exception);
                Close();
                throw new DiscImageReaderException("the image content is not valid", exception);
            }
        }

        /// <summary>
        /// Reads one descriptor from the fixed start sector, without the preGap shift used for
        /// extents, and rejects it unless the identifier is CD001, the version matches and the type
        /// is primary.
        /// </summary>
        private PrimaryVolumeDescriptor ReadPrimaryVolumeDescriptor()
        {
            var volumeDescriptorStart = new byte[VolumeDescriptor.VolumeDescriptorSize];

            using (var stream = new DiscSectorStream(image,
                                                     discSector,
                                                     VolumeDescriptor.VolumeDescriptorStartLba,
                                                     VolumeDescriptor.VolumeDescriptorSize,
                                                     false))
            {
                stream.Read(volumeDescriptorStart, 0, volumeDescriptorStart.Length);

                // The buffer is pinned so its address stays fixed while Marshal copies it into the
                // VolumeDescriptor struct; the handle is freed right after.
                var gcHandle = GCHandle.Alloc(volumeDescriptorStart, GCHandleType.Pinned);

                var volumeDescriptor =
                    (VolumeDescriptor)
                    Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(),
                                           typeof(VolumeDescriptor));

                gcHandle.Free();

                string standardIdentifier;

                try
                {
                    standardIdentifier = Encoding.ASCII.GetString(volumeDescriptor.StandardIdentifier);
                }
                catch (DecoderFallbackException)
                {
                    throw new DiscImageReaderException("wrong standard identifer");
                }

                if (!"CD001".Equals(standardIdentifier) ||
                    VolumeDescriptor.VolumeDescriptorVersion != volumeDescriptor.Version ||
                    volumeDescriptor.Type != VolumeDescriptorType.PRIMARY_VOLUME_DESCRIPTOR)
                {
                    throw new DiscImageReaderException("primary volume descriptor not found");
                }
            }

            // The full descriptor is converted from the same buffer; the marshalled struct above
            // only serves the checks.
            var primaryVolumeDescriptor = VolumeDescriptorConverter.ToPrimaryVolumeDescriptor(
                volumeDescriptorStart,
                0);

            // The root extent must be at least preGap, so that the extent minus preGap used by
            // later reads is a sector index inside the image.
            if (primaryVolumeDescriptor.RootDirectoryRecord.Extent < preGap)
            {
                throw new DiscImageReaderException("the root directory record extent must be positive");
            }

            return primaryVolumeDescriptor;
        }

        /// <summary>
        /// Decodes the path table: each record holds a name length byte, an extended attribute
        /// length byte, a 4-byte extent, a 2-byte parent record number, then the name. Each entry
        /// is mapped to the walked directory record with the same extent, or the root record for
        /// the root's extent.
        /// </summary>
        private Dictionary<string, DirectoryRecord> ReadPathTable(PrimaryVolumeDescriptor PrimVolDesc, Dictionary<string, List<DirectoryRecord>> directories)
        {
            var offsetPathTable = 0;
            var pathLength = 0;
            ushort pindex;
            uint location;
            var directoryName = string.Empty;
            var pathTable = new Dictionary<string, DirectoryRecord>();
            var pathList = new List<string>();

            ValidateExtent(PrimVolDesc.PathTableLocation, PrimVolDesc.PathTableSize);

            var pathTableByte = new byte[PrimVolDesc.PathTableSize];

            //Read path table on the cd image
            var cdstream = new DiscSectorStream(
                image,
                discSector,
                PrimVolDesc.PathTableLocation - preGap,
                PrimVolDesc.PathTableSize,
                false);

            cdstream.Read(pathTableByte, 0, pathTableByte.Length);

            while (offsetPathTable < PrimVolDesc.PathTableSize)
            {
                pathLength = pathTableByte[offsetPathTable];

                pindex = 0;
                if (pathLength > 0)
                {
                    // BitConverter reads the extent and parent number in the machine's byte order.
                    location = BitConverter.ToUInt32(pathTableByte, offsetPathTable + 2);
                    pindex = BitConverter.ToUInt16(pathTableByte, offsetPathTable + 6);
                    directoryName = Encoding.Default.GetString(pathTableByte, offsetPathTable + 8, pathLength);

                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        // A name starting with the root/self identifier byte is the root entry and
                        // is keyed by the root name.
                        if (DirectoryRecord.ROOT_OR_SELF_DIRECTORY_FILE_IDENTIFIER == (byte)directoryName[0])
                        {
                            directoryName = DirectoryRecord.ROOT_DIRECTORY_NAME;
                        }
                        string parent;

                        // Parent numbers count records from 1 in table order, and pathList holds
                        // the added paths in that order, so number n maps to pathList[n - 1]; 1
                        // and 0 map to the root name.
                        if (pindex > 1) {
                            parent = pathList[pindex - 1];
                        }
                        else {
                            parent = DirectoryRecord.ROOT_DIRECTORY_NAME;
                        }

                        var fullpath = Path.Combine(parent, directoryName);
                        
                        // Dictionary.Add throws on a duplicate path, and the whole open then
                        // fails.
                        // The entry's location is the extent of the directory it names.
                        pathTable.Add(fullpath, location == PrimVolDesc.RootDirectoryRecord.Extent
                            ? PrimVolDesc.RootDirectoryRecord
                            : directories.Values.SelectMany(records => records).FirstOrDefault(record => record.IsDirectory && record.Extent == location));
                        pathList.Add(fullpath);

                        logger.DebugFormat("Path {0} located at LBA {1}", fullpath, location);
                    }
                }

                // Skips the 8 fixed bytes and the name; with a 1-byte name this gives 9, and the
                // odd-length pad below makes it 10, the start of the next record.
                offsetPathTable += pathLength + 8;

                if (pathLength % 2 > 0)
                {
                    offsetPathTable++;
                }

                if (pathLength == 0)
                {
                    offsetPathTable++;
                }

                if (pindex == 0)
                {
                    offsetPathTable++;
                }
            }

            // A table with no usable entries still yields the root.
            if (pathTable.Count == 0) {
                pathTable.Add(DirectoryRecord.ROOT_DIRECTORY_NAME, PrimVolDesc.RootDirectoryRecord);
            }

            return pathTable;
        }

        private Dictionary<string, List<DirectoryRecord>> ReadDirectories(PrimaryVolumeDescriptor pvd, Dictionary<string, DirectoryRecord> pathTable)
        {
            var directories = new Dictionary<string, List<DirectoryRecord>>();

            ReadDirectoriesRec(primaryVolumeDescriptor, primaryVolumeDescriptor.RootDirectoryRecord.Name, pvd.RootDirectoryRecord, directories);

            return directories;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, so deep trees do not grow the call
        /// stack. Each directory's extent is read whole and scanned record by record; every child
        /// except the self and parent entries is linked to its parent, listed in directories under
        /// the parent's path, and counted if it is a file.
        /// </summary>
        private void ReadDirectoriesRec(
            PrimaryVolumeDescriptor Pvd, 
            string parentPath, 
            DirectoryRecord directoryRecord, 
            Dictionary<string, List<DirectoryRecord>> directories)
        {
            var visitedExtents = new HashSet<long>();
            var pending = new Stack<KeyValuePair<string, DirectoryRecord>>();
            pending.Push(new KeyValuePair<string, DirectoryRecord>(parentPath, directoryRecord));

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                parentPath = current.Key;
                directoryRecord = current.Value;

                // An extent already walked is skipped, which stops loops when two directory
                // records point at the same extent.
                if (!visitedExtents.Add(directoryRecord.Extent))
                {
                    continue;
                }

                ValidateExtent(directoryRecord.Extent, directoryRecord.ExtentSize);

                var extent = new byte[directoryRecord.ExtentSize];
                var directoryList = new List<DirectoryRecord>();

                //Read the directory record location on the iso file
                var directoryStream = new DiscSectorStream(
                    image, 
                    discSector,
                    directoryRecord.Extent - preGap,
                    directoryRecord.ExtentSize,
                    false);

                // The whole extent is read at once; its size comes from the directory's own record
                // and was checked by ValidateExtent.
                directoryStream.Read(extent, 0, (int) directoryRecord.ExtentSize);

                var offset = 0;
                ushort length;

                // Records do not cross sector boundaries, so the rest of a sector is zero-filled;
                // a zero length byte makes the scan step one byte at a time until the next record.
                while (offset < directoryRecord.ExtentSize) {

                    length = extent[offset];

                    if (length > 0)
                    {
                        var child = DirectoryRecordConverter.ToDirectoryRecord(extent, offset);

                        if (!DirectoryRecord.SELF_DIRECTORY_NAME.Equals(child.Name) &&
                            !DirectoryRecord.PARENT_DIRECTORY_NAME.Equals(child.Name))
                        {
                            if (child.IsDirectory)
                            {
                                var path = Path.Combine(parentPath, child.Name);

                                directoryList.Add(child);

                                // Creating the key here gives empty subdirectories an entry as
                                // well.
                                if (!directories.ContainsKey(path))
                                {
                                    directories.Add(path, new List<DirectoryRecord>());
                                }
                            }
                            else
                            {
                                // The total is a ulong sum of file sizes, so it does not wrap.
                                totalFileSize += child.ExtentSize;
                                numberOfFiles++;
                            }

                            if (!directories.ContainsKey(parentPath))
                            {
                                directories.Add(parentPath, new List<DirectoryRecord>());
                            }

                            directories[parentPath].Add(child);

                            // These links are what GetDirectoryRecord and ComputePathTable later
                            // follow.
                            child.parent = directoryRecord;
                            directoryRecord.children.Add(child);
                        }

                        offset += length;
                    }
                    else
                    {
                        offset++;
                    }
                }

                // Subdirectories are pushed in reverse so they are popped, and walked, in the
                // order they appear on disc.
                for (var i = directoryList.Count - 1; i >= 0; i--)
                {
                    var dir = directoryList[i];
                    var path = Path.Combine(parentPath, dir.Name);

                    pending.Push(new KeyValuePair<string, DirectoryRecord>(path, dir));
                }
            }
        }

        /// <summary>
        /// Rejects an extent below preGap or one that ends past the stream; e.g. with preGap 0,
        /// 2048-byte sectors, extent 20 and size 4096, the end is 20 * 2048 + 4096 = 45056, which
        /// must not exceed image.Length.
        /// </summary>
        private void ValidateExtent(long extent, long extentSize)
        {
            if (extent < preGap ||
                (extent - preGap) * discSector.Size + extentSize > image.Length)
            {
                throw new DiscImageReaderException("extent lies outside of the image");
            }
        }

        /// <summary>
        /// Builds the table from the walked records, keying each directory child and its parent by
        /// FullPath; the Contains checks skip paths already added by an earlier list.
        /// </summary>
        private Dictionary<string, DirectoryRecord> ComputePathTable(Dictionary<string, List<DirectoryRecord>> directories)
        {
            var pathTable = new Dictionary<string, DirectoryRecord>
            {
                { DirectoryRecord.ROOT_DIRECTORY_NAME, primaryVolumeDescriptor.RootDirectoryRecord }
            };

            foreach (var entry in directories)
            {
				// Only directories are added, keyed by FullPath. The root is always there, and each
				// parent is added before its child.
				foreach (var child in entry.Value.FindAll(( DirectoryRecord dr )=>dr.IsDirectory))
                {
                        if (!pathTable.Keys.Contains(child.ParentDirectory.FullPath))
                        {
                            pathTable.Add(child.ParentDirectory.FullPath, child.ParentDirectory);
                        }

						if (!pathTable.Keys.Contains(child.FullPath))
                        {
                            pathTable.Add(child.FullPath, child);
                        }
                }
            }

            return pathTable;
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the reader once; the disposed flag makes later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Close();
                }

                disposed = true;
            }
        }

        #endregion
    }
}
