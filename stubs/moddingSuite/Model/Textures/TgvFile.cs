// Stand-in for the moddingSuite library (see README.md): a texture's size and its RGBA pixels,
// rows top to bottom.
namespace moddingSuite.Model.Textures
{
    public class TgvFile
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public byte[] Pixels { get; set; }
    }
}
