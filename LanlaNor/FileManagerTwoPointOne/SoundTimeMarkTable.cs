/*
 * Stores rows of four fixed-size values (ParentID, BackGround, TimeScaleReading, On) as one chunk
 * with code 0x4030. Write emits the row count, or -1 for a null array, then each row's fields in
 * that order. Read mirrors the order and builds a new array.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable]
    public class SoundTimeMarkTable : LanlaNor.FileManager.ChunkUnit
    {
        public SoundTimeMarkTableRow[] rows;

        protected override ushort chunkCode { get { return 0x4030; } }

        public override void Write(System.IO.BinaryWriter writer)
        {
            this.WriteChunkHead(writer);

            // -1 lets Read tell null from empty: an empty array writes 0 and comes back as a
            // zero-length array. Every element must be non-null.
            if (rows == null)
            {
                writer.Write(-1);
            }
            else
            {
                writer.Write(rows.Length);
            
                for (int i = 0; i < rows.Length; i++)
                {
                    writer.Write(rows[i].ParentID);
                    writer.Write(rows[i].BackGround);
                    writer.Write(rows[i].TimeScaleReading);
                    writer.Write(rows[i].On);
                }
            }

            this.FinshChunkWriting(writer);
        }

        public override void Read(System.IO.Stream fs)
        {
            this.ReadChunkHead(fs);

            int num = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // Any negative count leaves rows untouched. BinaryWriter writes 4 + 1 + 4 + 1 = 10
            // bytes per row, so 3 rows need 30 bytes after the count. The product is taken in
            // long, so a count of 300,000,000 yields 3,000,000,000 instead of overflowing int.
            if (num > -1)
            {
                // each row holds an int, a boolean, a float and a boolean
                if (fs.CanSeek && (long)num * 10 > fs.Length - fs.Position)
                {
                    throw new InvalidDataException("Row count exceeds the remaining data.");
                }

                List<SoundTimeMarkTableRow> list = new List<SoundTimeMarkTableRow>();

                for (int i = 0; i < num; i++)
                {
                    SoundTimeMarkTableRow row = new SoundTimeMarkTableRow();

                    // The read order must match Write exactly, because the int, boolean, float,
                    // boolean layout has no separators.
                    row.ParentID = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    row.BackGround = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    row.TimeScaleReading = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    row.On = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

                    list.Add(row);
                }

                rows = list.ToArray();
            }

            this.FinishChunkReading(fs);
        }
    }

    [Serializable]
    public class SoundTimeMarkTableRow
    {
        public int ParentID;
        public bool BackGround;
        public float TimeScaleReading;
        public bool On;
    }
}
