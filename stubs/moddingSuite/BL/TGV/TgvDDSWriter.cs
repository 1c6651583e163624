// Stand-in for the moddingSuite library (see README.md): writes a texture as an uncompressed
// 32-bit DDS file.
using System.IO;
using System.Text;
using moddingSuite.Model.Textures;

namespace moddingSuite.BL.TGV
{
    public class TgvDDSWriter
    {
        private const uint HeaderFlags = 0x1 | 0x2 | 0x4 | 0x8 | 0x1000;  // caps, height, width, pitch, pixel format
        private const uint PixelFormatFlags = 0x1 | 0x40;                  // alpha pixels, RGB

        public byte[] CreateDDSFile(TgvFile file)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Encoding.ASCII.GetBytes("DDS "));
                w.Write(124u);
                w.Write(HeaderFlags);
                w.Write(file.Height);
                w.Write(file.Width);
                w.Write(file.Width * 4);        // pitch
                w.Write(0u);                    // depth
                w.Write(0u);                    // mipmap count
                for (int i = 0; i < 11; i++)
                    w.Write(0u);                // reserved
                w.Write(32u);                   // pixel format size
                w.Write(PixelFormatFlags);
                w.Write(0u);                    // no FourCC
                w.Write(32u);                   // bits per pixel
                w.Write(0x00FF0000u);           // R, G, B and A masks: bytes in BGRA order, as image tools expect
                w.Write(0x0000FF00u);
                w.Write(0x000000FFu);
                w.Write(0xFF000000u);
                w.Write(0x1000u);               // caps: texture
                for (int i = 0; i < 4; i++)
                    w.Write(0u);                // caps2, caps3, caps4, reserved
                for (int i = 0; i + 3 < file.Pixels.Length; i += 4)
                    w.Write(new[] { file.Pixels[i + 2], file.Pixels[i + 1], file.Pixels[i], file.Pixels[i + 3] });
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}
