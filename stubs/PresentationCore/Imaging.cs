// Stand-in for WPF's PresentationCore imaging, which has no runtime off Windows: BitmapDecoder, BitmapFrame,
// BitmapSource, FormatConvertedBitmap and PixelFormat as PribeVo.App's OCR service and the ZXing.Windows.Compatibility
// stand-in call them, decoding PNG, JPEG, BMP, GIF and WebP through SkiaSharp (TIFF is not decoded here).
using System.Collections.ObjectModel;
using SkiaSharp;

namespace System.Windows.Media
{
    /// <summary>A pixel layout; this stand-in decodes every image to 32-bit BGRA.</summary>
    public readonly struct PixelFormat : IEquatable<PixelFormat>
    {
        internal PixelFormat(int bitsPerPixel) => BitsPerPixel = bitsPerPixel;

        internal int BitsPerPixel { get; }

        public bool Equals(PixelFormat other) => BitsPerPixel == other.BitsPerPixel;

        public override bool Equals(object? obj) => obj is PixelFormat other && Equals(other);

        public override int GetHashCode() => BitsPerPixel;

        public static bool operator ==(PixelFormat left, PixelFormat right) => left.Equals(right);

        public static bool operator !=(PixelFormat left, PixelFormat right) => !left.Equals(right);
    }

    public static class PixelFormats
    {
        public static PixelFormat Bgra32 { get; } = new(32);
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        PreservePixelFormat = 1,
        DelayCreation = 2,
        IgnoreColorProfile = 4,
    }

    public enum BitmapCacheOption
    {
        OnLoad = 1,
        None = 2,
    }

    /// <summary>Palette argument of <see cref="FormatConvertedBitmap"/>; unused for BGRA.</summary>
    public sealed class BitmapPalette
    {
    }

    /// <summary>Reads the frames of an encoded image.</summary>
    public sealed class BitmapDecoder
    {
        private BitmapDecoder(ReadOnlyCollection<BitmapFrame> frames) => Frames = frames;

        public ReadOnlyCollection<BitmapFrame> Frames { get; }

        /// <summary>
        /// Reads the stream's header; pixels are decoded when first copied. Throws, as WPF does,
        /// NotSupportedException when no codec knows the data, and a FormatException (WPF's
        /// FileFormatException) when a codec knows it but cannot read its header.
        /// </summary>
        public static BitmapDecoder Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            ArgumentNullException.ThrowIfNull(bitmapStream);
            var data = SKData.Create(bitmapStream);
            var result = SKCodecResult.Unimplemented;
            using var codec = data is null ? null : SKCodec.Create(new SKMemoryStream(data), out result);
            if (data is null || codec is null)
                throw result == SKCodecResult.Unimplemented
                    ? new NotSupportedException("No imaging component suitable to complete this operation was found.")
                    : new FormatException("The image cannot be decoded.");

            var count = Math.Max(1, codec.FrameCount);
            var frames = Enumerable.Range(0, count)
                .Select(index => new BitmapFrame(data, index, codec.Info.Width, codec.Info.Height))
                .ToList();
            return new BitmapDecoder(frames.AsReadOnly());
        }
    }

    /// <summary>A bitmap whose pixels can be copied out as BGRA.</summary>
    public abstract class BitmapSource
    {
        public abstract int PixelWidth { get; }

        public abstract int PixelHeight { get; }

        public PixelFormat Format => PixelFormats.Bgra32;

        /// <summary>Copies all rows, <paramref name="stride"/> bytes apart, into a byte array from <paramref name="offset"/>.</summary>
        public void CopyPixels(Array pixels, int stride, int offset)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            if (pixels is not byte[] target)
                throw new ArgumentException("Only byte arrays are supported.", nameof(pixels));

            using var bitmap = Decode();
            var rowBytes = bitmap.Info.RowBytes;
            if (stride < rowBytes || offset < 0 || (long)offset + (long)stride * (bitmap.Height - 1) + rowBytes > target.Length)
                throw new ArgumentException("The buffer is too small for the pixels.", nameof(pixels));

            var source = bitmap.GetPixelSpan();
            for (var row = 0; row < bitmap.Height; row++)
                source.Slice(row * rowBytes, rowBytes).CopyTo(target.AsSpan(offset + row * stride));
        }

        internal abstract SKBitmap Decode();
    }

    /// <summary>One frame of a decoded file.</summary>
    public sealed class BitmapFrame : BitmapSource
    {
        private readonly SKData _data;
        private readonly int _index;

        internal BitmapFrame(SKData data, int index, int width, int height)
        {
            _data = data;
            _index = index;
            PixelWidth = width;
            PixelHeight = height;
        }

        public override int PixelWidth { get; }

        public override int PixelHeight { get; }

        internal override SKBitmap Decode()
        {
            using var codec = SKCodec.Create(_data)
                ?? throw new NotSupportedException("No imaging component suitable to complete this operation was found.");
            var bitmap = new SKBitmap(new SKImageInfo(PixelWidth, PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            var result = codec.GetPixels(bitmap.Info, bitmap.GetPixels(), new SKCodecOptions(_index));
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
            {
                bitmap.Dispose();
                throw new FormatException($"The image could not be decoded ({result}).");
            }

            return bitmap;
        }
    }

    /// <summary>A source seen in another pixel format; every format here is BGRA already.</summary>
    public sealed class FormatConvertedBitmap : BitmapSource
    {
        private readonly BitmapSource _source;

        public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, BitmapPalette? destinationPalette, double alphaThreshold)
        {
            ArgumentNullException.ThrowIfNull(source);
            _source = source;
        }

        public override int PixelWidth => _source.PixelWidth;

        public override int PixelHeight => _source.PixelHeight;

        internal override SKBitmap Decode() => _source.Decode();
    }
}
