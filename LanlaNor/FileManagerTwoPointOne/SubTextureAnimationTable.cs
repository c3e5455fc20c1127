/*
 * Stores rows that mix strings and fixed-size values as one chunk with code 0x4020. Write emits
 * the row count, or -1 for a null array, then each row's MeshContainerName, MainID,
 * TxContainerGuid, two booleans, EffectStrength and Speed. Read follows the same order and rejects
 * an impossible count on seekable streams first.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace LanlaNor.FileManagerTwoPointOne
{
    [Serializable]
    public class SubTextureAnimationTable : LanlaNor.FileManager.ChunkUnit
    {
        public SubTextureAnimationTableRow[] rows;

        protected override ushort chunkCode { get { return 0x4020; } }

        public override void Write(System.IO.BinaryWriter writer)
        {
            this.WriteChunkHead(writer);

            // -1 marks null, while an empty array writes 0 and reads back as a zero-length array.
            // Every element must be non-null.
            if (rows == null)
            {
                writer.Write(-1);
            }
            else
            {
                writer.Write(rows.Length);

                for (int i = 0; i < rows.Length; i++)
                {
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].MeshContainerName, writer);
                    writer.Write(rows[i].MainID);
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].TxContainerGuid, writer);
                    writer.Write(rows[i].Brighten);
                    writer.Write(rows[i].OnMainLightSide);
                    writer.Write(rows[i].EffectStrength);
                    writer.Write(rows[i].Speed);
                }
            }

            this.FinshChunkWriting(writer);
        }

        public override void Read(System.IO.Stream fs)
        {
            this.ReadChunkHead(fs);

            int num = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // A negative count leaves rows untouched. The fixed part of a row is 4 + 1 + 1 + 4 + 4
            // = 14 bytes under BinaryWriter, and the two strings add more, so 2 rows need at least
            // 28 bytes. The long multiplication keeps large counts from overflowing int.
            if (num > -1)
            {
                // each row holds at least an int, two booleans, a float and an int
                if (fs.CanSeek && (long)num * 14 > fs.Length - fs.Position)
                {
                    throw new InvalidDataException("Row count exceeds the remaining data.");
                }

                List<SubTextureAnimationTableRow> list = new List<SubTextureAnimationTableRow>();

                for (int i = 0; i < num; i++)
                {
                    SubTextureAnimationTableRow row = new SubTextureAnimationTableRow();

                    // The strings sit between fixed-size values, so a string's encoded length
                    // moves everything after it in the row. Read must keep Write's exact order.
                    row.MeshContainerName = LanlaNor.FileManager.FileUtil.ReadString(fs);
                    row.MainID = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    row.TxContainerGuid = LanlaNor.FileManager.FileUtil.ReadString(fs);
                    row.Brighten = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    row.OnMainLightSide = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    row.EffectStrength = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    row.Speed = LanlaNor.FileManager.FileUtil.ReadInt(fs);

                    list.Add(row);
                }

                rows = list.ToArray();
            }

            this.FinishChunkReading(fs);
        }
    }

    [Serializable]
    public class SubTextureAnimationTableRow
    {
        public String MeshContainerName;
        public int MainID;
        public String TxContainerGuid;
        public bool Brighten;
        public bool OnMainLightSide;
        public float EffectStrength;
        public int Speed;
    }
}
