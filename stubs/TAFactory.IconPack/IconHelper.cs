// Stand-in for the TAFactory.IconPack icon library: the shell's file-type icons and the icons of a
// native DLL's resources do not exist here, so every lookup yields a blank (transparent) icon.
// Only the members that the item list, the preview and the controller's tree images use.
using System;
using System.Drawing;
using System.IO;

namespace TAFactory.IconPack
{
    /// <summary>
    /// What kind of icon is asked for.
    /// </summary>
    [Flags]
    public enum IconFlags
    {
        Icon = 0x100
    }

    /// <summary>
    /// Icons associated with file names.
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// The icon for a file name's type. The file need not exist; there is no shell here to
        /// ask, so the icon is blank.
        /// </summary>
        public static Icon GetAssociatedFileIcon(string fileName, IconFlags flags, bool byExtensionOnly)
        {
            return BlankIcon.Create();
        }

        /// <summary>
        /// Frees an icon handle. The icons given out here are managed and freed when disposed, so
        /// there is nothing to free.
        /// </summary>
        public static bool DestroyIcon(IntPtr handle)
        {
            return true;
        }
    }

    /// <summary>
    /// Reads icons from a native DLL's resources.
    /// </summary>
    public class IconExtractor
    {
        /// <summary>
        /// A missing file is tolerated: its icons are blank.
        /// </summary>
        public IconExtractor(string fileName)
        {
        }

        /// <summary>
        /// The icon with a resource id. Native resources cannot be read here, so each id yields a
        /// blank icon and image lists keep one entry per id.
        /// </summary>
        public Icon GetIconById(int id)
        {
            return BlankIcon.Create();
        }
    }

    /// <summary>
    /// Builds a transparent 16x16 icon in memory (an .ico file with one 32-bit image).
    /// </summary>
    internal static class BlankIcon
    {
        private const int Side = 16;

        internal static Icon Create()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            var pixelBytes = Side * Side * 4;
            var maskBytes = Side * 4;
            // ICONDIR and one ICONDIRENTRY.
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)Side);
            writer.Write((byte)Side);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(40 + pixelBytes + maskBytes);
            writer.Write(6 + 16);
            // BITMAPINFOHEADER: the height counts the colour image and the mask.
            writer.Write(40);
            writer.Write(Side);
            writer.Write(Side * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(pixelBytes + maskBytes);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            // Zero alpha everywhere, then a mask that marks every pixel transparent.
            writer.Write(new byte[pixelBytes]);
            for (var i = 0; i < maskBytes; i++)
            {
                writer.Write(i % 4 < 2 ? (byte)0xFF : (byte)0);
            }
            writer.Flush();
            stream.Position = 0;
            return new Icon(stream);
        }
    }
}
