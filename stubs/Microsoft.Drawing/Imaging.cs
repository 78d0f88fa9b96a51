// Stand-in for the Windows CE Imaging API interfaces that ThumbnailResponse calls. The imaging COM
// server that implements them is the device's own: this machine has none, so no class implements them.
using System;

namespace Microsoft.Drawing
{
    public struct ImageInfo
    {
        public uint Width;
        public uint Height;
        public uint TileWidth;
    }

    public interface IImage
    {
        void GetImageInfo(out ImageInfo info);
        void GetThumbnail(uint thumbWidth, uint thumbHeight, ref IImage thumbImage);
        void Draw(IntPtr hdc, ref System.Drawing.Rectangle dstRect, IntPtr srcRect);
    }

    public interface IImagingFactory
    {
        void CreateImageFromFile(string filename, out IImage image);
    }
}
