/*
 * Stores sound effect rows in a binary chunk: the chunk head, a row count (-1 for a null array),
 * then ParentID, BackGround, EfftectType and the seven ints Value0 to Value6 for each row. Read
 * takes them back in that order. Each row is 37 bytes as BinaryWriter writes it: nine 4-byte ints
 * and a 1-byte bool, so 2 rows take 4 + 74 = 78 bytes after the head.
 */
using System;
using System.IO;

using LanlaNor.FileManager;
namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable()]
    public class SoundEffectTable : ChunkUnit
    {
        public SoundEffectTableRow[] rows;
        protected override ushort chunkCode { get { return 0x4040; } }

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
                    writer.Write(rows[i].ParentID);
                    // The only bool in the row, one byte from BinaryWriter; it sits between two
                    // ints, so Read must use ReadBoolean at the same spot or every later field
                    // shifts.
                    writer.Write(rows[i].BackGround);
                    writer.Write(rows[i].EfftectType);
                    // Value0 to Value6 are plain ints to this code, which writes all seven
                    // whatever EfftectType holds.
                    writer.Write(rows[i].Value0);
                    writer.Write(rows[i].Value1);
                    writer.Write(rows[i].Value2);
                    writer.Write(rows[i].Value3);
                    writer.Write(rows[i].Value4);
                    writer.Write(rows[i].Value5);
                    writer.Write(rows[i].Value6);
                }
            }

            FinshChunkWriting(writer);

        }

        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            int length = FileUtil.ReadInt(fs);

            // Any negative count skips the loop and leaves rows unchanged; 0 gives an empty array.
            if (length > -1)
            {
                rows = new SoundEffectTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    rows[i] = new SoundEffectTableRow();
                    rows[i].ParentID = FileUtil.ReadInt(fs);
                    rows[i].BackGround = FileUtil.ReadBoolean(fs);
                    rows[i].EfftectType = FileUtil.ReadInt(fs);
                    rows[i].Value0 = FileUtil.ReadInt(fs);
                    rows[i].Value1 = FileUtil.ReadInt(fs);
                    rows[i].Value2 = FileUtil.ReadInt(fs);
                    rows[i].Value3 = FileUtil.ReadInt(fs);
                    rows[i].Value4 = FileUtil.ReadInt(fs);
                    rows[i].Value5 = FileUtil.ReadInt(fs);
                    rows[i].Value6 = FileUtil.ReadInt(fs);
                }
            }
            FinishChunkReading(fs);
        }
    }
    [Serializable()]
    public class SoundEffectTableRow
    {
        /// <summary>
        /// Written first in each row; nothing in this code links it to another table.
        /// </summary>
        public int ParentID;
        public bool BackGround;
        public int EfftectType;
        public int Value0;
        public int Value1;
        public int Value2;
        public int Value3;
        public int Value4;
        public int Value5;
        public int Value6;
    } 
}
