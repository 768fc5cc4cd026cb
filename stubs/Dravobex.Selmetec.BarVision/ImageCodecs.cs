// Stands in for Dravobex.Selmetec.BarVision (the maker's barcode library): the codec contract and
// the process-wide codec list a page image is decoded through.
using System.IO;

namespace Dravobex.Selmetec.BarVision
{
    /// <summary>Turns an image file's bytes into grey pages.</summary>
    public interface IImageCodec
    {
        string Name { get; }

        /// <summary>Whether this codec claims the stream; a seekable stream is left where it was.</summary>
        bool CanDecode(Stream stream, string fileNameHint);

        IEnumerable<GrayImage> Decode(Stream stream, string fileNameHint);
    }

    /// <summary>A page image no codec could turn into grey pages.</summary>
    public sealed class ImageDecodeException : Exception
    {
        public ImageDecodeException(string message) : base(message)
        {
        }

        public ImageDecodeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The codecs of this process, in the order they were registered.</summary>
    public static class ImageCodecs
    {
        private static readonly object Gate = new();
        private static IImageCodec[] _codecs = [];

        public static void Register(IImageCodec codec)
        {
            ArgumentNullException.ThrowIfNull(codec);
            lock (Gate)
            {
                _codecs = [.. _codecs, codec];
            }
        }

        /// <summary>Decodes the file through the first codec that claims it.</summary>
        public static IReadOnlyList<GrayImage> Decode(string path)
        {
            using var stream = File.OpenRead(path);
            foreach (var codec in Volatile.Read(ref _codecs))
            {
                if (codec.CanDecode(stream, path))
                {
                    return codec.Decode(stream, path).ToList();
                }
            }
            throw new ImageDecodeException("No registered image codec reads " + Path.GetFileName(path) + ".");
        }
    }
}
