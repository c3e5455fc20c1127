/*
 * Stores a list of frame IDs as a binary chunk: Write emits the chunk head, a count (-1 when rows
 * is null) and one int per row, and Read reads them back in the same order. As BinaryWriter stores
 * them, 5 IDs take 4 + 20 = 24 bytes after the head.
 */
using System;
using System.IO;

using LanlaNor.FileManager;

namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable()]
    public class EmbededFrameTable : ChunkUnit
    {
        public EmbededFrameTableRow[] rows;
        protected override ushort chunkCode { get { return 0x4060; } }

        public override void Write(BinaryWriter writer)
        {
            WriteChunkHead(writer);

            if (rows == null)
            {
                writer.Write(-1);
            }
            else
            {
                writer.Write(rows.Length);
                for (int i = 0; i < rows.Length; i++)
                {
                    writer.Write(rows[i].FrameID);
                }
            }


            FinshChunkWriting(writer);

        }

        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            int length = FileUtil.ReadInt(fs);

            // A negative count leaves rows as it was before the call; 0 yields an empty array.
            if (length > -1)
            {
                rows = new EmbededFrameTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    rows[i] = new EmbededFrameTableRow();
                    rows[i].FrameID = FileUtil.ReadInt(fs);
                }
            }
            FinishChunkReading(fs);
        }
    }
    [Serializable()]
    public class EmbededFrameTableRow
    {
        public int FrameID;
    }
}
