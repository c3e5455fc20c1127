/*
 * Serializes a table of per-step action settings to and from a binary chunk. Write emits the chunk
 * head, a row count and then every field of each ActionStepTableRow in a fixed order, and Read
 * consumes the same sequence back into new row objects. The field order in Write and Read is the
 * whole format, so both lists must change together and at the same position. Otherwise every later
 * field of the row, and every later row, is read from the wrong offset. A null rows array is
 * stored as a count of -1 and an empty one as 0. The ChunkUnit head and finish calls bracket all
 * table data.
 */
using System;
using System.IO;

using LanlaNor.FileManager;

namespace LanlaNor.FileManagerTwoPointOne
{
    /// <summary>
    /// Marked serializable so the table can also go through .NET runtime serialization; that path
    /// is separate from the hand-written Write and Read below and needs ActionStepTableRow to be
    /// marked serializable as well, which it is.
    /// </summary>
    [Serializable()]
    public class ActionStepTable : ChunkUnit
    {
        /// <summary>
        /// One entry per step, in array order; on a freshly constructed table Read leaves this null
        /// when the stored count is -1, so null and empty survive a round trip as different states.
        /// </summary>
        public ActionStepTableRow[] rows;
        /// <summary>
        /// Identifier handed to the ChunkUnit base through this override; each of the six tables in
        /// these files returns a different value, so a new or changed code should not reuse one of
        /// them.
        /// </summary>
        protected override ushort chunkCode { get { return 0x4080; } }

        /// <summary>
        /// Emits head, count, rows and finish in that order on the caller's writer; the method does
        /// not close or flush the writer itself.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            // Must come before any table data and is paired with FinshChunkWriting at the end, so
            // no early return may be added between them.
            WriteChunkHead(writer);

            if (rows == null)
            {
                // The literal -1 selects BinaryWriter's Int32 overload, so the null marker takes
                // the same four bytes as a real count and Read tells them apart only by sign.
                writer.Write(-1);
            }
            else
            {
                // Row count as an Int32; with 2 rows the table data after the head is 4 bytes plus
                // two row records.
                writer.Write(rows.Length);
                for (int i = 0; i < rows.Length; i++)
                {
                    // Each row's fixed-size fields total 153 bytes as BinaryWriter stores them: 5
                    // ints (20), 9 bools at one byte each (9) and 31 floats (124), plus seven
                    // strings whose size depends on FileUtil.WriteString. Every element of rows
                    // must be non-null, since rows[i] is dereferenced here without a check.
                    writer.Write(rows[i].ID);
                    writer.Write(rows[i].TimeScaleReading);
                    writer.Write(rows[i].SoftingStart);
                    writer.Write(rows[i].SoftingFinish);
                    writer.Write(rows[i].SmothStart);
                    writer.Write(rows[i].SmothFinish);

                    writer.Write(rows[i].SoftTf);
                    writer.Write(rows[i].SoftTfm);
                    writer.Write(rows[i].SoftTr);
                    writer.Write(rows[i].SoftTrm);

                    writer.Write(rows[i].BodyScale);

                    // Strings go through FileUtil.WriteString rather than writer.Write, and Read
                    // uses FileUtil.ReadString for the same seven fields, so those two helpers
                    // must stay a matching pair.
                    FileUtil.WriteString(rows[i].Style,writer);
                    writer.Write(rows[i].Visible);

                    FileUtil.WriteString(rows[i].AttachCharacterName, writer);
                    FileUtil.WriteString(rows[i].AttachFrameName, writer);

                    writer.Write(rows[i].CanInheritParentScale);

                    FileUtil.WriteString(rows[i].AttachingToCurveStartFrameName,writer);
                    FileUtil.WriteString(rows[i].AttachingToCurveEndFrameName, writer);

                    writer.Write(rows[i].CurveAttachingPos);
                    writer.Write(rows[i].CurveAttachingPosLeadFrameCurrentStep);
                    writer.Write(rows[i].CurveAttachingPosLeadFramePrevStep);
                    writer.Write(rows[i].CurveAttachingWeight);

                    FileUtil.WriteString(rows[i].StringConstraintStartFrameName,writer);
                    FileUtil.WriteString(rows[i].StringConstraintEndFrameName , writer);

                    // The 4x4 base matrix is stored row by row, M11 to M14 first and M44 last, 64
                    // bytes in all; Read fills it in the same order.
                    writer.Write(rows[i].BaseMatM11);
                    writer.Write(rows[i].BaseMatM12);
                    writer.Write(rows[i].BaseMatM13);
                    writer.Write(rows[i].BaseMatM14);
                    writer.Write(rows[i].BaseMatM21);
                    writer.Write(rows[i].BaseMatM22);
                    writer.Write(rows[i].BaseMatM23);
                    writer.Write(rows[i].BaseMatM24);
                    writer.Write(rows[i].BaseMatM31);
                    writer.Write(rows[i].BaseMatM32);
                    writer.Write(rows[i].BaseMatM33);
                    writer.Write(rows[i].BaseMatM34);
                    writer.Write(rows[i].BaseMatM41);
                    writer.Write(rows[i].BaseMatM42);
                    writer.Write(rows[i].BaseMatM43);
                    writer.Write(rows[i].BaseMatM44);

                    writer.Write(rows[i].CanChangeStepInAir);
                    writer.Write(rows[i].CanBindToGroundNormal);
                    writer.Write(rows[i].SpeedHX);
                    writer.Write(rows[i].SpeedHZ);
                    writer.Write(rows[i].SpeedVY);
                    writer.Write(rows[i].Gravity);


                    // Read expects three ints here, then a float, a bool and a float; because ints
                    // and floats are both four bytes, swapping them would not shift later offsets
                    // but would silently give wrong values.
                    writer.Write(rows[i].FirstBindingStartFrameID);
                    writer.Write(rows[i].SecondBindingStartFrameID);
                    writer.Write(rows[i].ThirdBindingStartFrameID);

                    writer.Write(rows[i].ExplosionSize);
                    writer.Write(rows[i].IsSwirling);
                    writer.Write(rows[i].ExplosionGravity);
                }
            }


            // Runs after the row data in both branches, including when rows is null.
            FinshChunkWriting(writer);

        }

        /// <summary>
        /// Reads from the raw stream through FileUtil rather than a BinaryReader, so FileUtil's
        /// ReadInt, ReadFloat and ReadBoolean must match the byte layout BinaryWriter produced in
        /// Write.
        /// </summary>
        public override void Read(System.IO.Stream fs)
        {
            ReadChunkHead(fs);

            int length = FileUtil.ReadInt(fs);

            // Any negative count, not only -1, skips the loop and leaves rows as it was before the
            // call; 0 gives an empty array, and a count of 3 allocates three rows read one after
            // another.
            if (length > -1)
            {
                // The array is sized from the stored count before any row is read, so a large
                // count allocates that many slots up front.
                rows = new ActionStepTableRow[length];
                for (int i = 0; i < length; i++)
                {
                    // A fresh row object for each slot; its fields are then read in exactly the
                    // sequence Write used.
                    rows[i] = new ActionStepTableRow();
                    rows[i].ID = FileUtil.ReadInt(fs);
                    rows[i].TimeScaleReading = FileUtil.ReadInt(fs);
                    rows[i].SoftingStart = FileUtil.ReadBoolean(fs);
                    rows[i].SoftingFinish = FileUtil.ReadBoolean(fs);
                    rows[i].SmothStart = FileUtil.ReadBoolean(fs);
                    rows[i].SmothFinish = FileUtil.ReadBoolean(fs);

                    rows[i].SoftTf = FileUtil.ReadFloat(fs);
                    rows[i].SoftTfm = FileUtil.ReadFloat(fs);
                    rows[i].SoftTr = FileUtil.ReadFloat(fs);
                    rows[i].SoftTrm = FileUtil.ReadFloat(fs);

                    rows[i].BodyScale = FileUtil.ReadFloat(fs);

                    rows[i].Style = FileUtil.ReadString(fs);
                    rows[i].Visible = FileUtil.ReadBoolean(fs);

                    rows[i].AttachCharacterName = FileUtil.ReadString(fs);
                    rows[i].AttachFrameName = FileUtil.ReadString(fs);

                    rows[i].CanInheritParentScale = FileUtil.ReadBoolean(fs);

                    rows[i].AttachingToCurveStartFrameName = FileUtil.ReadString(fs);
                    rows[i].AttachingToCurveEndFrameName = FileUtil.ReadString(fs);

                    rows[i].CurveAttachingPos = FileUtil.ReadFloat(fs);
                    rows[i].CurveAttachingPosLeadFrameCurrentStep = FileUtil.ReadFloat(fs);
                    rows[i].CurveAttachingPosLeadFramePrevStep = FileUtil.ReadFloat(fs);
                    rows[i].CurveAttachingWeight = FileUtil.ReadFloat(fs);

                    rows[i].StringConstraintStartFrameName = FileUtil.ReadString(fs);
                    rows[i].StringConstraintEndFrameName = FileUtil.ReadString(fs);


                    rows[i].BaseMatM11 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM12 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM13 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM14 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM21 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM22 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM23 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM24 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM31 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM32 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM33 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM34 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM41 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM42 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM43 = FileUtil.ReadFloat(fs);
                    rows[i].BaseMatM44 = FileUtil.ReadFloat(fs);

                    rows[i].CanChangeStepInAir = FileUtil.ReadBoolean(fs);
                    rows[i].CanBindToGroundNormal = FileUtil.ReadBoolean(fs);
                    rows[i].SpeedHX = FileUtil.ReadFloat(fs);
                    rows[i].SpeedHZ = FileUtil.ReadFloat(fs);
                    rows[i].SpeedVY = FileUtil.ReadFloat(fs);
                    rows[i].Gravity = FileUtil.ReadFloat(fs);


                    rows[i].FirstBindingStartFrameID = FileUtil.ReadInt(fs);
                    rows[i].SecondBindingStartFrameID = FileUtil.ReadInt(fs);
                    rows[i].ThirdBindingStartFrameID = FileUtil.ReadInt(fs);

                    rows[i].ExplosionSize = FileUtil.ReadFloat(fs);
                    rows[i].IsSwirling = FileUtil.ReadBoolean(fs);
                    rows[i].ExplosionGravity = FileUtil.ReadFloat(fs);
                }
            }
            // Called whether or not rows were read, matching FinshChunkWriting at the end of
            // Write.
            FinishChunkReading(fs);
        }
    }
    /// <summary>
    /// Plain data holder for one step with no logic of its own; the order of fields here does not
    /// affect the file, which is fixed only by the explicit sequences in Write and Read.
    /// </summary>
    [Serializable()]
    public class ActionStepTableRow
    {
        public int ID;
        public int TimeScaleReading;
        public bool SoftingStart; //on开始，off结束
        public bool SoftingFinish; //on开始，off结束
        public bool SmothStart;//启动动作平滑过渡
        public bool SmothFinish;//结束动作平滑过渡

        public float SoftTf;//启动动作时平滑过渡时间 
        public float SoftTfm;//启动启动动作时平滑过渡乘数，简单的理解，是soft relate to motion velocity的缩写
        public float SoftTr;//结束动作时平滑过渡时间 意思是 结束此动作，而将要给所有肌肉重新赋值时，用到的“动作速度相关过渡公式”的时间，是soft relate to delta time的缩写
        public float SoftTrm;//结束动作时平滑过渡乘数简单的理解，是soft relate to motion velocity的缩写


        public float BodyScale;//在tisuue、sword、gun中忽略


        public string Style;
        public bool Visible;
        public string AttachCharacterName;
        public string AttachFrameName;

        public bool CanInheritParentScale;
        public string AttachingToCurveStartFrameName;//曲线的起点frame
        public string AttachingToCurveEndFrameName;//曲线的终点frame
        public float CurveAttachingPos;//挂在第一人称beizer曲线上的具体位置

        public float CurveAttachingPosLeadFrameCurrentStep;//当前步，挂点领先父轴几帧，6代表6帧的速度距离
        public float CurveAttachingPosLeadFramePrevStep;//其上一步，挂点领先父轴几帧，6代表6帧的速度距离

        public float CurveAttachingWeight;
        public string StringConstraintStartFrameName;//线约束的起点frame
        public string StringConstraintEndFrameName;//线约束的终点frame

        /// <summary>
        /// Sixteen elements of a 4x4 matrix, named by row and then column, M11 to M44.
        /// </summary>
        public float BaseMatM11;
        public float BaseMatM12;
        public float BaseMatM13;
        public float BaseMatM14;
        public float BaseMatM21;
        public float BaseMatM22;
        public float BaseMatM23;
        public float BaseMatM24;
        public float BaseMatM31;
        public float BaseMatM32;
        public float BaseMatM33;
        public float BaseMatM34;
        public float BaseMatM41;
        public float BaseMatM42;
        public float BaseMatM43;
        public float BaseMatM44;

        public bool CanChangeStepInAir;//踩空时可以修改步
        public bool CanBindToGroundNormal;
        public float SpeedHX;
        public float SpeedHZ;
        public float SpeedVY;
        public float Gravity;

        public int FirstBindingStartFrameID;
        public int SecondBindingStartFrameID;
        public int ThirdBindingStartFrameID;

        public float ExplosionSize;

        public bool IsSwirling;
        public float ExplosionGravity;
    }
}
