/*
 * Stores rows of an int ID and a string MeshGuid as one chunk with code 0x4010. Write emits the
 * row count, or -1 when rows is null, followed by each row's ID and MeshGuid. Read reverses this
 * and rejects a count that a seekable stream cannot hold before building the rows.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable]
    public class MainTextureAnimationTable : LanlaNor.FileManager.ChunkUnit
    {
        public MainTextureAnimationTableRow[] rows;

        protected override ushort chunkCode { get { return 0x4010; } }

        public override void Write(BinaryWriter writer)
        {
            this.WriteChunkHead(writer);

            // -1 marks a null array. An empty array is written as 0 and read back as a zero-length
            // array, so the two stay distinct. Every element must be non-null, since rows[i].ID is
            // dereferenced directly.
            if (rows == null)
            {
                writer.Write(-1);
            }
            else
            {
                writer.Write(rows.Length);

                for (int i = 0; i < rows.Length; i++)
                {
                    writer.Write(rows[i].ID);
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].MeshGuid, writer);
                }
            }

            this.FinshChunkWriting(writer);
        }

        public override void Read(Stream fs)
        {
            this.ReadChunkHead(fs);

            int num = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // A negative count skips the block and leaves rows as it was before Read. On a new
            // instance that is null. The check below multiplies in long, so a count of 600,000,000
            // gives 2,400,000,000 without int overflow.
            if (num > -1)
            {
                // each row holds at least a 4-byte ID
                if (fs.CanSeek && (long)num * 4 > fs.Length - fs.Position)
                {
                    // The check runs only on seekable streams, which need Length and Position. On
                    // other streams the loop uses the count as read.
                    throw new InvalidDataException("Row count exceeds the remaining data.");
                }

                List<MainTextureAnimationTableRow> list = new List<MainTextureAnimationTableRow>();

                for (int i = 0; i < num; i++)
                {
                    MainTextureAnimationTableRow row = new MainTextureAnimationTableRow();

                    row.ID = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    row.MeshGuid = LanlaNor.FileManager.FileUtil.ReadString(fs);

                    list.Add(row);
                }

                rows = list.ToArray();
            }

            this.FinishChunkReading(fs);
        }
    }

    /// <summary>
    /// One row, serialized by the table as ID then MeshGuid.
    /// </summary>
    [Serializable]
    public class MainTextureAnimationTableRow
    {
        public int ID;
        public String MeshGuid;
    }
}
