/*
 * Saves and loads, per step number, two 4x4 float matrices as a binary chunk. Write puts the chunk
 * head and a row count (-1 when rows is null). Then, for each row, it writes StepNo, the 16
 * elements of AttachFrameCombinedMatrix and the 16 of AttachFrameCombinedToBaseMatrix. Read takes
 * the same sequence back into new row objects. Each row is 132 bytes as BinaryWriter stores it
 * (one int and 32 floats), so the table body is 4 + 132 × n bytes; 3 rows make 400. Write and Read
 * must keep the identical field order.
 */
using System;
using System.IO;

using LanlaNor.FileManager;
namespace LanlaNor.FileManagerTwoPointOne
{
    /// <summary>
    /// Marked serializable for .NET runtime serialization, which is independent of the Write and
    /// Read format below.
    /// </summary>
    [Serializable()]
    public class AttachFrameCombineMatrixTable : ChunkUnit
    {
        /// <summary>
        /// Rows are neither sorted nor checked for duplicate StepNo on either side; they are
        /// written and read back in array order.
        /// </summary>
        public AttachFrameCombineMatrixTableRow[] rows;
        /// <summary>
        /// Identifier returned to the ChunkUnit base; it differs from the codes of the other tables
        /// in these files.
        /// </summary>
        protected override ushort chunkCode { get { return 0x4090; } }

        /// <summary>
        /// Writes head, count, rows and finish in that order, leaving the writer open for the
        /// caller.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            // Paired with FinshChunkWriting at the end; all table data must fall between the two
            // calls.
            WriteChunkHead(writer);

            if (rows == null)
            {
                // The literal -1 goes through BinaryWriter's Int32 overload, so the null marker
                // has the same four-byte width as a real count.
                writer.Write(-1);
            }
            else
            {
                // Int32 row count; every element must be non-null, as each is dereferenced in the
                // loop without a check.
                writer.Write(rows.Length);
                for (int i = 0; i < rows.Length; i++)
                {
                    // StepNo comes first in each row as an int, and Read takes it with ReadInt
                    // before any float.
                    writer.Write(rows[i].StepNo);

                    // First matrix, row by row from M11 to M44, 64 bytes.
                    writer.Write(rows[i].AttachFrameCombinedMatrixM11);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM12);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM13);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM14);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM21);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM22);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM23);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM24);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM31);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM32);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM33);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM34);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM41);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM42);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM43);
                    writer.Write(rows[i].AttachFrameCombinedMatrixM44);

                    // Second matrix follows at once in the same row-major order; nothing separates
                    // the two, so the reader tells them apart only by position.
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM11);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM12);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM13);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM14);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM21);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM22);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM23);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM24);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM31);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM32);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM33);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM34);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM41);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM42);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM43);
                    writer.Write(rows[i].AttachFrameCombinedToBaseMatrixM44);
                }
            }

            // Reached in both branches, so even a null table is closed the same way.
            FinshChunkWriting(writer);

        }

        /// <summary>
        /// Reads through FileUtil on the raw stream, so its integer and float reads must match the
        /// layout BinaryWriter produced in Write.
        /// </summary>
        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            // Row count; -1 here means Write saw a null array.
            int length = FileUtil.ReadInt(fs);

            // Any negative count skips the loop and leaves rows unchanged; 0 gives an empty array.
            if (length > -1)
            {
                // Sized from the stored count before reading, so a count of 3 allocates three
                // slots that are then filled in turn.
                rows = new AttachFrameCombineMatrixTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    rows[i] = new AttachFrameCombineMatrixTableRow();
                    // StepNo must be read before the 32 floats, because Write put it first.
                    rows[i].StepNo = FileUtil.ReadInt(fs);

                    rows[i].AttachFrameCombinedMatrixM11 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM12 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM13 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM14 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM21 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM22 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM23 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM24 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM31 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM32 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM33 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM34 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM41 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM42 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM43 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedMatrixM44 = FileUtil.ReadFloat(fs);

                    // Floats 17 to 32 of the row belong to the second matrix, in the same element
                    // order.
                    rows[i].AttachFrameCombinedToBaseMatrixM11 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM12 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM13 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM14 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM21 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM22 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM23 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM24 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM31 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM32 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM33 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM34 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM41 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM42 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM43 = FileUtil.ReadFloat(fs);
                    rows[i].AttachFrameCombinedToBaseMatrixM44 = FileUtil.ReadFloat(fs);
                }
            }
            // Runs whether or not rows were read, matching the finish call in Write.
            FinishChunkReading(fs);
        }
    }
    /// <summary>
    /// Plain data for one step; its field order does not affect the file, which is set only by
    /// Write and Read.
    /// </summary>
    [Serializable()]
    public class AttachFrameCombineMatrixTableRow
    {
        /// <summary>
        /// Written as the first field of each row; nothing in this code ties it to the row's array
        /// index.
        /// </summary>
        public int StepNo;
        /// <summary>
        /// First matrix, with element names giving row then column, M11 to M44.
        /// </summary>
        public float AttachFrameCombinedMatrixM11;
        public float AttachFrameCombinedMatrixM12;
        public float AttachFrameCombinedMatrixM13;
        public float AttachFrameCombinedMatrixM14;
        public float AttachFrameCombinedMatrixM21;
        public float AttachFrameCombinedMatrixM22;
        public float AttachFrameCombinedMatrixM23;
        public float AttachFrameCombinedMatrixM24;
        public float AttachFrameCombinedMatrixM31;
        public float AttachFrameCombinedMatrixM32;
        public float AttachFrameCombinedMatrixM33;
        public float AttachFrameCombinedMatrixM34;
        public float AttachFrameCombinedMatrixM41;
        public float AttachFrameCombinedMatrixM42;
        public float AttachFrameCombinedMatrixM43;
        public float AttachFrameCombinedMatrixM44;

        /// <summary>
        /// Second matrix, with the same row-then-column naming.
        /// </summary>
        public float AttachFrameCombinedToBaseMatrixM11;
        public float AttachFrameCombinedToBaseMatrixM12;
        public float AttachFrameCombinedToBaseMatrixM13;
        public float AttachFrameCombinedToBaseMatrixM14;
        public float AttachFrameCombinedToBaseMatrixM21;
        public float AttachFrameCombinedToBaseMatrixM22;
        public float AttachFrameCombinedToBaseMatrixM23;
        public float AttachFrameCombinedToBaseMatrixM24;
        public float AttachFrameCombinedToBaseMatrixM31;
        public float AttachFrameCombinedToBaseMatrixM32;
        public float AttachFrameCombinedToBaseMatrixM33;
        public float AttachFrameCombinedToBaseMatrixM34;
        public float AttachFrameCombinedToBaseMatrixM41;
        public float AttachFrameCombinedToBaseMatrixM42;
        public float AttachFrameCombinedToBaseMatrixM43;
        public float AttachFrameCombinedToBaseMatrixM44;
    }
}
