using System;

namespace ImageReader.ImageReader
{
    /// <summary>
    /// The error that DiscImageReader raises for an image it cannot read.
    /// </summary>
    public class DiscImageReaderException : Exception
    {
        public DiscImageReaderException(string message)
            : base(message)
        {
        }

        public DiscImageReaderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
