// Stand-in for the moddingSuite library (see README.md): reads a texture (.tgv): "TGV0", uint32
// width, uint32 height, then width*height*4 bytes RGBA.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using moddingSuite.Model.Textures;

namespace moddingSuite.BL.TGV
{
    public class TgvReader
    {
        public TgvFile Read(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "TGV0")
                throw new InvalidDataException("Not a texture: the TGV0 magic is missing");
            var file = new TgvFile
            {
                Width = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)),
                Height = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8))
            };
            if ((ulong)data.Length - 12 != (ulong)file.Width * file.Height * 4)
                throw new InvalidDataException("Texture size does not match its pixel data");
            file.Pixels = data[12..];
            return file;
        }
    }
}
