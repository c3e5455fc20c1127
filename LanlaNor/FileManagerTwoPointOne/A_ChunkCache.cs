/*
 * Defines table records that are saved as binary chunks, plus a few serializable containers for
 * character, media and model data. Each table class derives from ChunkUnit and supplies its own
 * chunk code. Its Write emits the chunk head, a row count (or -1 when the array is null), each
 * row's fields in a fixed order, and then the chunk finish. Its Read walks the same sequence back
 * from a Stream using FileUtil readers, so the two methods must change together.
 * FrameStepTableRowSortClass orders frame step rows by FrameID, and CharacterSourceFile moves its
 * ModelInfo between object form and a byte array through an in-memory stream.
 */
using System;
using System.IO;
using System.Collections;

namespace LanlaNor.FileManagerTwoPointOne
{
    /// <summary>
    /// Chunk holding one row per pinned frame: a name, a time reading, and two 4x4 float matrices
    /// stored as separate scalar fields rather than matrix objects.
    /// </summary>
    [Serializable]
    public class PinFrameStepTable : LanlaNor.FileManager.ChunkUnit
    {
        /// <summary>
        /// Constant chunk code for this table. The four table classes in this file each return a
        /// different value, and it is not stored on the instance.
        /// </summary>
        protected override ushort chunkCode
        {
            get
            {
                return 16544;
                 
            }
        }
        /// <summary>
        /// Null and empty are kept apart on disk: null is written as a count of -1, and an empty
        /// array as a count of 0.
        /// </summary>
        public PinFrameStepTableRow[] rows;

        /// <summary>
        /// Payload layout: an Int32 count, then for each row the name string, the Int32 time
        /// reading, 16 floats of the current matrix, and 16 floats of the previous matrix.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            // The head goes out before any payload and FinshChunkWriting comes after the last row,
            // matching the ReadChunkHead and FinishChunkReading pair in Read.
            WriteChunkHead(writer);
            if (rows == null)
            {
                // The literal -1 picks the Write(int) overload, so the sentinel takes the same
                // four bytes as a real count and Read can take either with one ReadInt.
                writer.Write(-1);
            }
            else
            {
                writer.Write(rows.Length);
                // Rows go out in array order and are not sorted here. A null element in rows
                // throws on its first field access, part way through the chunk.
                for (int i = 0; i < rows.Length; i++)
                {
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].FrameName, writer);
                    // Through BinaryWriter each row's fixed part is 4 bytes for this int plus 2 x
                    // 16 x 4 = 128 bytes of matrix floats, so 132 bytes besides the name string.
                    writer.Write(rows[i].TimeScaleReading);
                    
                    // Matrix cells go out row by row, M11 to M14 and on to M44. Read assigns them
                    // in this same order, so reordering one side alone shifts every later value in
                    // the chunk.
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM11);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM12);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM13);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM14);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM21);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM22);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM23);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM24);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM31);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM32);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM33);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM34);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM41);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM42);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM43);
                    writer.Write(rows[i].CurrentPinFrameCombineToBaseMatrixM44);
                    
                    // The previous matrix follows the current one in the same row-major order.
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM11);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM12);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM13);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM14);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM21);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM22);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM23);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM24);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM31);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM32);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM33);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM34);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM41);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM42);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM43);
                    writer.Write(rows[i].PrevPinFrameCombineToBaseMatrixM44);
                }
            }
            FinshChunkWriting(writer);
        }

        /// <summary>
        /// Mirror of Write: the head, the count, each row's fields in Write's order, then the
        /// finish.
        /// </summary>
        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);
            int count = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            // A count of 0 yields an empty array. A count of -1, or any other negative, skips
            // allocation and leaves rows as it was, so on an instance that already holds rows the
            // old array is kept rather than set to null.
            if (count > -1)
            {
                rows = new PinFrameStepTableRow[count];
                for (int i = 0; i < count; i++)
                {
                    // Each slot gets a new row object before its fields are filled, because a new
                    // array holds only null references.
                    rows[i] = new PinFrameStepTableRow();
                    rows[i].FrameName = LanlaNor.FileManager.FileUtil.ReadString(fs);
                    rows[i].TimeScaleReading = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    
                    // The 32 floats fill the current matrix first, then the previous one, in the
                    // order Write emitted them.
                    rows[i].CurrentPinFrameCombineToBaseMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].CurrentPinFrameCombineToBaseMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    
                    rows[i].PrevPinFrameCombineToBaseMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].PrevPinFrameCombineToBaseMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                }

            }
            // Runs even when no rows were read, so the chunk is closed the same way for null,
            // empty and filled tables.
            FinishChunkReading(fs);
        }
    }

    /// <summary>
    /// Plain field holder. The file layout comes from the Write and Read order in
    /// PinFrameStepTable, not from the order of these declarations.
    /// </summary>
    [Serializable]
    public class PinFrameStepTableRow
    {
        public String FrameName;
        public int TimeScaleReading;
        
        public float CurrentPinFrameCombineToBaseMatrixM11;
        public float CurrentPinFrameCombineToBaseMatrixM12;
        public float CurrentPinFrameCombineToBaseMatrixM13;
        public float CurrentPinFrameCombineToBaseMatrixM14;
        public float CurrentPinFrameCombineToBaseMatrixM21;
        public float CurrentPinFrameCombineToBaseMatrixM22;
        public float CurrentPinFrameCombineToBaseMatrixM23;
        public float CurrentPinFrameCombineToBaseMatrixM24;
        public float CurrentPinFrameCombineToBaseMatrixM31;
        public float CurrentPinFrameCombineToBaseMatrixM32;
        public float CurrentPinFrameCombineToBaseMatrixM33;
        public float CurrentPinFrameCombineToBaseMatrixM34;
        public float CurrentPinFrameCombineToBaseMatrixM41;
        public float CurrentPinFrameCombineToBaseMatrixM42;
        public float CurrentPinFrameCombineToBaseMatrixM43;
        public float CurrentPinFrameCombineToBaseMatrixM44; 
        
        public float PrevPinFrameCombineToBaseMatrixM11;
        public float PrevPinFrameCombineToBaseMatrixM12;
        public float PrevPinFrameCombineToBaseMatrixM13;
        public float PrevPinFrameCombineToBaseMatrixM14;
        public float PrevPinFrameCombineToBaseMatrixM21;
        public float PrevPinFrameCombineToBaseMatrixM22;
        public float PrevPinFrameCombineToBaseMatrixM23;
        public float PrevPinFrameCombineToBaseMatrixM24;
        public float PrevPinFrameCombineToBaseMatrixM31;
        public float PrevPinFrameCombineToBaseMatrixM32;
        public float PrevPinFrameCombineToBaseMatrixM33;
        public float PrevPinFrameCombineToBaseMatrixM34;
        public float PrevPinFrameCombineToBaseMatrixM41;
        public float PrevPinFrameCombineToBaseMatrixM42;
        public float PrevPinFrameCombineToBaseMatrixM43;
        public float PrevPinFrameCombineToBaseMatrixM44; 
    }

    /// <summary>
    /// Chunk holding, per row, an Int32 frame ID and one boolean flag, using the same -1 count
    /// convention for a null array.
    /// </summary>
    [Serializable]
    public class FrameActionTable : LanlaNor.FileManager.ChunkUnit
    {
        /// <summary>
        /// Constant chunk code for this table, different from the other three tables here.
        /// </summary>
        protected override ushort chunkCode
        {
            get
            {
                return 16560;
                
            }
        }
        public FrameActionTableRow[] rows;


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
                    // BinaryWriter writes a bool as one byte, so each row takes 5 bytes: 4 for the
                    // ID and 1 for the flag.
                    writer.Write(rows[i].IsStartAndEndMatrixTheSame);
                }
            }

            FinshChunkWriting(writer); 
        }

        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);
            int count = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            // Only a non-negative count builds a new array; otherwise rows keeps its current
            // value.
            if (count > -1)
            {
                rows = new FrameActionTableRow[count];
                for (int i = 0; i < count; i++)
                {
                    rows[i] = new FrameActionTableRow();
                    rows[i].FrameID = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].IsStartAndEndMatrixTheSame = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                }

            }
            FinishChunkReading(fs);
        }
    }

    /// <summary>
    /// One action record. It carries the frame ID only, and nothing in this file links it to a
    /// FrameStepTableRow.
    /// </summary>
    [Serializable]
    public class FrameActionTableRow
    {
        public int FrameID;
        public bool IsStartAndEndMatrixTheSame; 
    }


    /// <summary>
    /// Chunk of per-frame keyframe data: flags, softing values, a reference matrix and vector,
    /// names, scale, quaternion, position, swing values, and an optional attachment block marked by
    /// a presence flag.
    /// </summary>
    [Serializable]
    public class FrameStepTable : LanlaNor.FileManager.ChunkUnit
    {
        /// <summary>
        /// Constant chunk code for this table, different from the other three tables here.
        /// </summary>
        protected override ushort chunkCode
        {
            get
            {
                return 16576;
                 
            }
        }
        public FrameStepTableRow[] rows;


        /// <summary>
        /// Each row is written field by field in a fixed sequence that differs from the declaration
        /// order in FrameStepTableRow. Read follows this sequence, not the class layout.
        /// </summary>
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
                    writer.Write(rows[i].TimeScaleReading);
                    writer.Write(rows[i].SoftingStart);
                    writer.Write(rows[i].SoftingFinish);
                    writer.Write(rows[i].SmothStart);
                    writer.Write(rows[i].SmothFinish);
                    writer.Write(rows[i].SoftTf);
                    writer.Write(rows[i].SoftTfm);
                    writer.Write(rows[i].SoftTr);
                    writer.Write(rows[i].SoftTrm);
                    writer.Write(rows[i].IsPinned);
                    writer.Write(rows[i].IsNailed);
                    // The matrix and the vector below are encoded by FileUtil helpers rather than
                    // BinaryWriter, so their byte form is whatever those helpers produce.
                    LanlaNor.FileManager.FileUtil.WriteReferenceMatrix(rows[i].CombinedToBaseMatrix, writer);
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].FocusingFrameName, writer);
                    LanlaNor.FileManager.FileUtil.WriteString(rows[i].FocusingCharacterName, writer);
                    LanlaNor.FileManager.FileUtil.WriteReferenceVector3(rows[i].ConstraintAxis, writer);
					// Style is written after ConstraintAxis even though the row class declares it
					// after attachingInfo. The wire order here is the one that counts.
					LanlaNor.FileManager.FileUtil.WriteString(rows[i].Style, writer);
					writer.Write(rows[i].IsParentRightHanded);
					writer.Write(rows[i].IsRightHanded);

					// Matrix scale, quaternion (W first) and position are ten floats, written
					// apart from CombinedToBaseMatrix.
					writer.Write(rows[i].MatScaleX);
					writer.Write(rows[i].MatScaleY);
					writer.Write(rows[i].MatScaleZ);
					writer.Write(rows[i].QuaternionW);
					writer.Write(rows[i].QuaternionX);
					writer.Write(rows[i].QuaternionY);
					writer.Write(rows[i].QuaternionZ);
					writer.Write(rows[i].MatrixPosX);
					writer.Write(rows[i].MatrixPosY);
					writer.Write(rows[i].MatrixPosZ);

					writer.Write(rows[i].ScaleX);
					writer.Write(rows[i].ScaleY);
					writer.Write(rows[i].ScaleZ);
					writer.Write(rows[i].SwingX);
					writer.Write(rows[i].SwingY);
					writer.Write(rows[i].SwingZ);
					writer.Write(rows[i].SwingSpeed);
					writer.Write(rows[i].SpinSpeed);
					writer.Write(rows[i].IsSwingToSuitNextKey);
					writer.Write(rows[i].IsSpinToSuitNextKey);
					// ParentBoundaryAngle is an int and goes out as four bytes, unlike the float
					// fields around it.
					writer.Write(rows[i].ParentBoundaryAngle);
					writer.Write(rows[i].OppositeParentBoundary);

					// One boolean marks whether an attachment block follows. False means the row
					// ends here, so a null attachingInfo costs one byte.
					if (rows[i].attachingInfo == null)
					{
						writer.Write(false);
					}
					else
					{
						writer.Write(true);
						// The block is five fields in fixed order: two strings, a matrix, a string
						// and a float. Read rebuilds them in this order.
						LanlaNor.FileManager.FileUtil.WriteString(rows[i].attachingInfo.attachingCharacterName, writer);
						LanlaNor.FileManager.FileUtil.WriteString(rows[i].attachingInfo.attchingFrameName, writer);
						LanlaNor.FileManager.FileUtil.WriteReferenceMatrix(rows[i].attachingInfo.attachingMatrix, writer);
						LanlaNor.FileManager.FileUtil.WriteString(rows[i].attachingInfo.attachingCurveCharacterName, writer);
						writer.Write(rows[i].attachingInfo.attachingCurvePos);
					}
                }
            }

            FinshChunkWriting(writer);
        }

        /// <summary>
        /// Reads each row in the exact order Write uses. Adding a field means placing it at the
        /// same position in both methods.
        /// </summary>
        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);
            int count = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            // A non-negative count allocates a new array; -1 leaves rows as it was.
            if (count > -1)
            {
                rows = new FrameStepTableRow[count];
                for (int i = 0; i < count; i++)
                {
                    rows[i] = new FrameStepTableRow();
                    rows[i].FrameID = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].TimeScaleReading = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].SoftingStart = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SoftingFinish = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SmothStart = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SmothFinish = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SoftTf = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTfm = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTr = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTrm = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].IsPinned = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].IsNailed = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].CombinedToBaseMatrix = LanlaNor.FileManager.FileUtil.ReadReferenceMatrix(fs);
                    rows[i].FocusingFrameName = LanlaNor.FileManager.FileUtil.ReadString(fs);
                    rows[i].FocusingCharacterName = LanlaNor.FileManager.FileUtil.ReadString(fs);
                    // ReadReferenceVecto3 is the reader paired with WriteReferenceVector3 in
                    // Write.
                    rows[i].ConstraintAxis = LanlaNor.FileManager.FileUtil.ReadReferenceVecto3(fs);
					rows[i].Style = LanlaNor.FileManager.FileUtil.ReadString(fs);
					rows[i].IsParentRightHanded = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
					rows[i].IsRightHanded = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
					rows[i].MatScaleX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].MatScaleY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].MatScaleZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].QuaternionW = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].QuaternionX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].QuaternionY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].QuaternionZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].MatrixPosX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].MatrixPosY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].MatrixPosZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

					// Always overwrites the 1f defaults from FrameStepTableRow with the stored
					// values, so the defaults only matter for rows built in code.
					rows[i].ScaleX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].ScaleY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].ScaleZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].SwingX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].SwingY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].SwingZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].SwingSpeed = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].SpinSpeed = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					rows[i].IsSwingToSuitNextKey = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
					rows[i].IsSpinToSuitNextKey = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
					rows[i].ParentBoundaryAngle = LanlaNor.FileManager.FileUtil.ReadInt(fs);
					rows[i].OppositeParentBoundary = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

					// Read the presence flag before the block so the stream stays aligned whether
					// or not an attachment was written.
					bool haveAttaching = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
					if (haveAttaching)
					{
						// Built only when the flag is true. Otherwise attachingInfo keeps its null
						// initializer, so a null attachment reads back as null.
						rows[i].attachingInfo = new LanlaNor.FileManagerTwoPointOne.FrameStepTableRow.AttachingInfo();
						rows[i].attachingInfo.attachingCharacterName = LanlaNor.FileManager.FileUtil.ReadString(fs);
						rows[i].attachingInfo.attchingFrameName = LanlaNor.FileManager.FileUtil.ReadString(fs);
						rows[i].attachingInfo.attachingMatrix = LanlaNor.FileManager.FileUtil.ReadReferenceMatrix(fs);
						rows[i].attachingInfo.attachingCurveCharacterName = LanlaNor.FileManager.FileUtil.ReadString(fs);
						rows[i].attachingInfo.attachingCurvePos = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
					}

                }
            }
            FinishChunkReading(fs);
        }
    }

    /// <summary>
    /// Keyframe record for FrameStepTable. Declaration order does not set the file layout;
    /// FrameStepTable.Write and Read do.
    /// </summary>
    [Serializable]
    public class FrameStepTableRow
    {
        public int FrameID;
        public int TimeScaleReading;
        public bool SoftingStart;
        public bool SoftingFinish;
        public bool SmothStart;
        public bool SmothFinish;
        public float SoftTf;
        public float SoftTfm;
        public float SoftTr;
        public float SoftTrm;
        public bool IsPinned;
        public bool IsNailed;
        public LanlaNor.FileManager.ReferenceMatrix CombinedToBaseMatrix;
        public String FocusingFrameName;
        public String FocusingCharacterName;
        public LanlaNor.FileManager.ReferenceVector3 ConstraintAxis;
		/// <summary>
		/// Starts null, which Write encodes as a single false flag.
		/// </summary>
		public AttachingInfo attachingInfo = null;
		public String Style;

		public bool IsParentRightHanded;
		public bool IsRightHanded;
		public float MatScaleX;
		public float MatScaleY;
		public float MatScaleZ;
		public float QuaternionW;
		public float QuaternionX;
		public float QuaternionY;
		public float QuaternionZ;
		public float MatrixPosX;
		public float MatrixPosY;
		public float MatrixPosZ;

		/// <summary>
		/// Scale starts at 1 on each axis for rows created in code. Rows loaded by Read take the
		/// stored values instead.
		/// </summary>
		public float ScaleX = 1f;
		public float ScaleY = 1f;
		public float ScaleZ = 1f;
		public float SwingX;
		public float SwingY;
		public float SwingZ;
		public float SwingSpeed;
		public float SpinSpeed;
		public bool IsSwingToSuitNextKey;
		public bool IsSpinToSuitNextKey;
		public int ParentBoundaryAngle;
		public bool OppositeParentBoundary;

		/// <summary>
		/// Optional attachment data. It is serialized only when set, as a block after the presence
		/// flag.
		/// </summary>
		[Serializable]
		public class AttachingInfo
		{
			public string attachingCharacterName;
			public string attchingFrameName;
			public LanlaNor.FileManager.ReferenceMatrix attachingMatrix;
			public string attachingCurveCharacterName;
			public float attachingCurvePos;
		}
    }
    /// <summary>
    /// Chunk of glow keyframes with the same null and count handling as the other tables. Its rows
    /// have no frame ID.
    /// </summary>
    [Serializable]
    public class GlowStepTable : LanlaNor.FileManager.ChunkUnit
    {

        /// <summary>
        /// Constant chunk code for this table, different from the other three tables here.
        /// </summary>
        protected override ushort chunkCode
        {
            get
            {
                return 16592;
            }
        }
        public GlowStepTableRow[] rows;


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
                    // Each row is 4 + 4x1 + 4x4 + 4x4 + 4 + 1 = 45 bytes through BinaryWriter: the
                    // int reading, four bools, four floats, four color ints, the size float and
                    // the final bool.
                    writer.Write(rows[i].TimeScaleReading);
                    writer.Write(rows[i].SoftingStart);
                    writer.Write(rows[i].SoftingFinish);
                    writer.Write(rows[i].SmothStart);
                    writer.Write(rows[i].SmothFinish);
                    writer.Write(rows[i].SoftTf);
                    writer.Write(rows[i].SoftTfm);
                    writer.Write(rows[i].SoftTr);
                    writer.Write(rows[i].SoftTrm);
                    // Color channels are separate ints in A, R, G, B order. Read fills them in
                    // that order.
                    writer.Write(rows[i].GlowColorA);
                    writer.Write(rows[i].GlowColorR);
                    writer.Write(rows[i].GlowColorG);
                    writer.Write(rows[i].GlowColorB);
                    writer.Write(rows[i].GlowSize);
                    writer.Write(rows[i].IsGlowEffectBright);
                }
            }

            FinshChunkWriting(writer);
        }


        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);
            int count = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            // A non-negative count allocates a new array; otherwise rows is left untouched.
            if (count > -1)
            {
                rows = new GlowStepTableRow[count];
                for (int i = 0; i < count; i++)
                {
                    rows[i] = new GlowStepTableRow();
                    rows[i].TimeScaleReading = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].SoftingStart = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SoftingFinish = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SmothStart = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SmothFinish = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                    rows[i].SoftTf = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTfm = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTr = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].SoftTrm = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].GlowColorA = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].GlowColorR = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].GlowColorG = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].GlowColorB = LanlaNor.FileManager.FileUtil.ReadInt(fs);
                    rows[i].GlowSize = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
                    rows[i].IsGlowEffectBright = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
                }

            }
            FinishChunkReading(fs);
        }
    }

    /// <summary>
    /// Glow keyframe record; its layout on disk is set by GlowStepTable.
    /// </summary>
    [Serializable]
    public class GlowStepTableRow
    {
        public int TimeScaleReading;
        public bool SoftingStart;
        public bool SoftingFinish;
        public bool SmothStart;
        public bool SmothFinish;
        public float SoftTf;
        public float SoftTfm;
        public float SoftTr;
        public float SoftTrm;
        public int GlowColorA;
        public int GlowColorR;
        public int GlowColorG;
        public int GlowColorB;
        public float GlowSize;
        public bool IsGlowEffectBright;
    }

    /// <summary>
    /// Non-generic IComparer for sorting FrameStepTableRow objects by FrameID, for use with sorts
    /// that take an IComparer, such as Array.Sort or ArrayList.Sort.
    /// </summary>
    public class FrameStepTableRowSortClass:IComparer
    {
        #region IComparer 成員

        /// <summary>
        /// Orders rows by ascending FrameID. For example, IDs 3 and 7 give -1, 7 and 3 give 1, and
        /// 5 and 5 give 0.
        /// </summary>
        public int Compare(object L, object R)
        {
            // Casting a non-row object throws InvalidCastException. A null argument passes the
            // cast, then throws when FrameID is read.
            FrameStepTableRow leftElement = (FrameStepTableRow)L;
            FrameStepTableRow rightElement = (FrameStepTableRow)R;
            // Uses comparisons instead of subtracting the IDs, which could overflow at the int
            // range ends and return a wrong sign.
            if (leftElement.FrameID < rightElement.FrameID)
            {
                return -1;
            }
            else if (leftElement.FrameID > rightElement.FrameID)
            {
                return 1;
            }
            else
            {
                // Equal IDs compare as 0, so the relative order of rows with the same FrameID is
                // up to the sort algorithm.
                return 0;
            }
        }

        #endregion
    }


    #region New

    /// <summary>
    /// Two separate GUID string arrays with no behavior. Either may be null, and their lengths are
    /// not tied together here.
    /// </summary>
    [Serializable]
    public class PaidMeshGuidContainer
    {
        public string[] paidShareProtectedMeshGuids;
        public string[] paidCopyRightProtectedMeshGuids;
    }


    /// <summary>
    /// Media data kept in untyped ArrayLists, so element types are not checked, and list lengths
    /// are not kept in step by anything in this class.
    /// </summary>
    [Serializable]
    public class CharacterMediaFile
    {
        public ArrayList arBytes = new ArrayList();
        public ArrayList arTexturFileNames = new ArrayList();
        public ArrayList arTextureAlphaState = new ArrayList();
        /// <summary>
        /// Starts at -1, which is not a valid index into any of these lists.
        /// </summary>
        public int selectedBackgroundImageIndex = -1;
        public ArrayList arBackgroundImageNames = new ArrayList();
        public ArrayList arBackgroundImageVisibles = new ArrayList();
        public ArrayList arBackgroundImageColors = new ArrayList();
        public ArrayList arBackgroundImageScalesX = new ArrayList();
        public ArrayList arBackgroundImageScalesY = new ArrayList();
        public ArrayList arBackgroundImageScalesZ = new ArrayList();
        public ArrayList arBackgroundImagePosesX = new ArrayList();
        public ArrayList arBackgroundImagePosesY = new ArrayList();
        public ArrayList arBackgroundImagePosesZ = new ArrayList();
        public ArrayList arBackgroundImageBytes = new ArrayList();
    }

    /// <summary>
    /// Character source data, including a model description that CharacterSourceFile keeps either
    /// as a ModelInfo object or as the byte array modelInfoFile, switched by the two methods below.
    /// </summary>
    [Serializable]
    public class CharacterSourceFile
    {
        public byte[] xFileBytes;
        public float minX;
        public float maxX;
        public float minZ;
        public float maxZ;
        /// <summary>
        /// These dimension values are stored on their own and are not checked against the lengths
        /// of heigtArray anywhere in this class.
        /// </summary>
        public int heigtshArrayDimension0;
        public int heigtshArrayDimension1;
        /// <summary>
        /// Jagged array, so each inner row can have its own length.
        /// </summary>
        public float[][] heigtArray;
        public int[] morphIndices;
        public float[] morphWeights;
        /// <summary>
        /// After ConvertModelInfoToFile this field is null; after ConvertFileToModelInfo it holds
        /// the rebuilt object.
        /// </summary>
        public ModelInfo modelInfo;
        /// <summary>
        /// After ConvertFileToModelInfo this field is null; after ConvertModelInfoToFile it holds
        /// the bytes that ModelInfo.Write produced.
        /// </summary>
        public byte[] modelInfoFile;


        /// <summary>
        /// Serializes modelInfo into a MemoryStream, copies the bytes into modelInfoFile, and then
        /// drops the object. modelInfo must be non-null, or the Write call throws
        /// NullReferenceException.
        /// </summary>
        public void ConvertModelInfoToFile()
        {
            System.IO.MemoryStream fs = new System.IO.MemoryStream();
            // The encoding only affects chars and strings written by this BinaryWriter itself. The
            // UTF-16 setting must match whatever reads the bytes back.
            BinaryWriter writer = new BinaryWriter(fs, System.Text.UnicodeEncoding.Unicode);
            this.modelInfo.Write(writer);
            // The buffer is sized to the stream's full length, cast to int, so it holds everything
            // ModelInfo.Write produced.
            this.modelInfoFile = new byte[(int)fs.Length];
            // Writing leaves the position at the end, so it is rewound before the copy; without
            // this, Read would return zero bytes.
            fs.Position = 0;
            fs.Read(this.modelInfoFile, 0, this.modelInfoFile.Length);
            fs.Close();
            writer.Close();
            // Cleared only after the copy succeeds. If Write throws earlier, modelInfo is kept and
            // modelInfoFile keeps its previous value.
            modelInfo = null;
        }

        /// <summary>
        /// Rebuilds modelInfo from modelInfoFile and clears the byte array. modelInfoFile must be
        /// non-null, since the MemoryStream constructor throws ArgumentNullException on a null
        /// buffer.
        /// </summary>
        public void ConvertFileToModelInfo()
        {
            this.modelInfo = new ModelInfo();
            // modelMiscInfo is created before Read runs, so it is already non-null when Read
            // starts.
            this.modelInfo.modelMiscInfo = new ModelMiscInfo(); 
            // Read-only stream over the stored bytes, wrapped rather than copied.
            System.IO.MemoryStream fs = new System.IO.MemoryStream(this.modelInfoFile,false);
            // The field is cleared before parsing, and the stream still holds the array. If Read
            // then throws, the bytes are gone from this object and modelInfo holds a partly filled
            // instance.
            this.modelInfoFile = null;
            fs.Position = 0;
            // ModelInfo reads from the same byte layout that ModelInfo.Write produced in
            // ConvertModelInfoToFile.
            this.modelInfo.Read(fs);
            fs.Close(); 
        }
    }
    #endregion
}
