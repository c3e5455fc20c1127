/*
 * Reads and writes a binary chunk of groups, each made of three int step numbers, after the chunk
 * head and a row count that is -1 for a null array. Read follows Write's order field by field.
 */
using System;
using System.IO;

using LanlaNor.FileManager;

namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable()]
    public class FreeFallGroupTable : ChunkUnit
    {
        public FreeFallGroupTableRow[] rows;
        protected override ushort chunkCode { get { return 0x4070; } }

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
                    // The three step numbers are stored exactly as given, with no ordering
                    // enforced between them; each row is 12 bytes, so 2 groups take 4 + 24 = 28
                    // bytes after the head.
                    writer.Write(rows[i].StartStepNo);
                    writer.Write(rows[i].EndStepNo);
                    writer.Write(rows[i].HighestStepNo);
                }
            }

            FinshChunkWriting(writer);

        }

        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            int length = FileUtil.ReadInt(fs);

            // Any negative count leaves rows as it was; 0 yields an empty array.
            if (length > -1)
            {
                rows = new FreeFallGroupTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    rows[i] = new FreeFallGroupTableRow();
                    rows[i].StartStepNo = FileUtil.ReadInt(fs);
                    rows[i].EndStepNo = FileUtil.ReadInt(fs);
                    rows[i].HighestStepNo = FileUtil.ReadInt(fs);
                }
            }
            FinishChunkReading(fs);
        }
    }
    [Serializable()]
    public class FreeFallGroupTableRow
    {
        public int StartStepNo;
        public int EndStepNo;
        public int HighestStepNo;
    }
}
