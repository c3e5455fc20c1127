/*
 * Serializes per-frame scale entries as a binary chunk: after the chunk head comes a row count, -1
 * for a null array, then FrameID, Scale and ScaleLength for each row. Read takes them back in that
 * same order.
 */
using System;
using System.IO;

using LanlaNor.FileManager;
namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable()]
    public class FrameScaleTable : ChunkUnit
    {
        public FrameScaleTableRow[] rows;
        protected override ushort chunkCode { get { return 0x4050; } }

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
                    // Each row is 12 bytes as BinaryWriter stores it, one int and two floats, so 4
                    // rows make 4 + 48 = 52 bytes after the head.
                    writer.Write(rows[i].FrameID);
                    writer.Write(rows[i].Scale);
                    writer.Write(rows[i].ScaleLength);
                }
            }

            FinshChunkWriting(writer);

        }

        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            int length = FileUtil.ReadInt(fs);

            // Negative counts skip the loop and leave rows untouched; a count of 0 gives an empty
            // array.
            if (length > -1)
            {
                rows = new FrameScaleTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    rows[i] = new FrameScaleTableRow();
                    rows[i].FrameID = FileUtil.ReadInt(fs);
                    rows[i].Scale = FileUtil.ReadFloat(fs);
                    rows[i].ScaleLength = FileUtil.ReadFloat(fs);
                }
            }
            FinishChunkReading(fs);
        }
    }
    [Serializable()]
    public class FrameScaleTableRow
    {
        public int FrameID;
        public float Scale;
        public float ScaleLength;
    }
}
