// Stand-in for the GetDocText library (text of Word 97-2003 .doc files), which NuGet does not serve.
// It opens the compound file with the NuGet package OpenMcdf and reads the main document text of the
// Word binary format through its piece table. A file of any other kind throws.
using System;
using System.IO;
using System.Text;
using OpenMcdf;

namespace GetDocText.Doc
{
    public class TextLoader
    {
        private readonly string path;

        public TextLoader(string path)
        {
            this.path = path;
        }

        public void LoadText(out string text)
        {
            using (RootStorage root = RootStorage.OpenRead(path))
            {
                byte[] wordDocument = ReadStream(root, "WordDocument");
                if (BitConverter.ToUInt16(wordDocument, 0) != 0xA5EC)
                {
                    throw new InvalidDataException("The WordDocument stream does not start with a Word file information block");
                }
                // fWhichTblStm picks the table stream that holds the piece table.
                ushort flags = BitConverter.ToUInt16(wordDocument, 0x0A);
                byte[] table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");

                // The file information block: a 32-byte base, then three counted arrays of
                // 16-bit, 32-bit and 64-bit entries.
                int position = 32;
                position += 2 + BitConverter.ToUInt16(wordDocument, position) * 2;
                int longs = position + 2;
                position += 2 + BitConverter.ToUInt16(wordDocument, position) * 4;
                int offsets = position + 2;
                int mainTextLength = BitConverter.ToInt32(wordDocument, longs + 12);
                int clxOffset = BitConverter.ToInt32(wordDocument, offsets + 33 * 8);
                int clxLength = BitConverter.ToInt32(wordDocument, offsets + 33 * 8 + 4);
                text = ReadPieces(wordDocument, table, clxOffset, clxLength, mainTextLength);
            }
        }

        private static byte[] ReadStream(RootStorage root, string name)
        {
            using (CfbStream stream = root.OpenStream(name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Joins the text pieces that the piece table lists, up to the length of the main text.
        /// </summary>
        private static string ReadPieces(byte[] wordDocument, byte[] table, int clxOffset, int clxLength, int mainTextLength)
        {
            int position = clxOffset;
            // Property modifiers (clxt 1) come first and are skipped.
            while (position < clxOffset + clxLength && table[position] == 0x01)
            {
                position += 3 + BitConverter.ToInt16(table, position + 1);
            }
            if (table[position] != 0x02)
            {
                throw new InvalidDataException("No piece table found");
            }
            int pieceTableLength = BitConverter.ToInt32(table, position + 1);
            int characterPositions = position + 5;
            int pieces = (pieceTableLength - 4) / 12;
            Encoding compressedEncoding = Encoding.GetEncoding(1252);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < pieces && text.Length < mainTextLength; i++)
            {
                int length = BitConverter.ToInt32(table, characterPositions + (i + 1) * 4) - BitConverter.ToInt32(table, characterPositions + i * 4);
                uint fileOffset = BitConverter.ToUInt32(table, characterPositions + (pieces + 1) * 4 + i * 8 + 2);
                int offset = (int)(fileOffset & 0x3FFFFFFF);
                if ((fileOffset & 0x40000000) != 0)
                {
                    // Compressed pieces hold one byte a character, at half the stored offset.
                    text.Append(compressedEncoding.GetString(wordDocument, offset / 2, length));
                }
                else
                {
                    text.Append(Encoding.Unicode.GetString(wordDocument, offset, length * 2));
                }
            }
            return text.ToString(0, Math.Min(text.Length, mainTextLength));
        }
    }
}
