// Stand-in for the moddingSuite library (see README.md): reads a dictionary (.dic): "TRAD", a
// uint32 count, then per entry an 8-byte hash, a uint32 length in UTF-16 units and the UTF-16LE text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace moddingSuite.BL
{
    public class TradEntry
    {
        /// <summary>
        /// The hash as 16 upper-case hex digits.
        /// </summary>
        public string HashView { get; private set; }
        public string Content { get; private set; }

        public TradEntry(byte[] hash, string content)
        {
            HashView = Convert.ToHexString(hash);
            Content = content;
        }
    }

    public class TradManager
    {
        public List<TradEntry> Entries { get; } = new List<TradEntry>();

        public TradManager(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            try
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "TRAD")
                    throw new InvalidDataException("Not a dictionary: the TRAD magic is missing");
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    byte[] hash = reader.ReadBytes(8);
                    uint length = reader.ReadUInt32();
                    byte[] text = reader.ReadBytes((int)length * 2);
                    if (hash.Length != 8 || text.Length != length * 2)
                        throw new InvalidDataException("Dictionary entry " + i + " is cut short");
                    Entries.Add(new TradEntry(hash, Encoding.Unicode.GetString(text)));
                }
            }
            catch (EndOfStreamException e)
            {
                throw new InvalidDataException("Dictionary is cut short", e);
            }
        }
    }
}
