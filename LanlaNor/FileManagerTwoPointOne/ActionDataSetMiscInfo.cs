/*
 * Stores one chunk of per-action settings as a flat, fixed sequence of values: a byte array, four
 * strings, 85 floats, 9 ints and 10 booleans. Write places the payload between WriteChunkHead and
 * FinshChunkWriting on a BinaryWriter. Read rebuilds it between ReadChunkHead and
 * FinishChunkReading on a raw Stream, through FileUtil helpers. The two methods share nothing
 * except the public fields, and the payload carries no tags or field count, so the write order and
 * the read order must match field for field. Each 4x4 matrix is flattened into sixteen separately
 * named floats instead of a matrix type.
 */
using System;
using System.IO;


namespace LanlaNor.FileManagerTwoPointOne
{
    /// <summary>
    /// [Serializable] also exposes the public fields to .NET runtime serialization. That path is
    /// separate from the hand-written byte layout in Write and Read. Reordering the Write or Read
    /// calls changes the chunk bytes but not that path, and renaming a field does the reverse.
    /// </summary>
    [Serializable]
    public class ActionDataSetMiscInfo : LanlaNor.FileManager.ChunkUnit
    {
        /// <summary>
        /// Opaque byte payload, stored first in the chunk. It goes out through FileUtil.WriteBytes
        /// and comes back through FileUtil.ReadBytes, so those helpers decide how a null or empty
        /// array round-trips.
        /// </summary>
        public byte[] SpecialData;

        /// <summary>
        /// First of the four strings in the chunk. Its encoded length comes from FileUtil and is
        /// not part of the fixed 386 bytes taken by the numeric fields.
        /// </summary>
        public String PositionFrameName;

        /// <summary>
        /// Two direction triples, Main then Second, each stored as X, Y, Z floats. Nothing here
        /// normalizes them or rejects a zero vector, so they round-trip exactly as assigned.
        /// </summary>
        public float PositionFrameDirMainX;
        public float PositionFrameDirMainY;
        public float PositionFrameDirMainZ;
        public float PositionFrameDirSecondX;
        public float PositionFrameDirSecondY;
        public float PositionFrameDirSecondZ;

        /// <summary>
        /// First of four 4x4 matrices, each flattened into sixteen floats named row by row, M11
        /// through M44. Write and Read both walk M11, M12, M13, M14, M21 and so on, so the bytes
        /// follow that row order. Any conversion to or from a matrix type must map elements by the
        /// same names. BinaryWriter stores each float in 4 bytes, so one matrix takes 64 bytes.
        /// </summary>
        public float PosFrameFirstStepCombineMatrixM11;
        public float PosFrameFirstStepCombineMatrixM12;
        public float PosFrameFirstStepCombineMatrixM13;
        public float PosFrameFirstStepCombineMatrixM14;
        public float PosFrameFirstStepCombineMatrixM21;
        public float PosFrameFirstStepCombineMatrixM22;
        public float PosFrameFirstStepCombineMatrixM23;
        public float PosFrameFirstStepCombineMatrixM24;
        public float PosFrameFirstStepCombineMatrixM31;
        public float PosFrameFirstStepCombineMatrixM32;
        public float PosFrameFirstStepCombineMatrixM33;
        public float PosFrameFirstStepCombineMatrixM34;
        public float PosFrameFirstStepCombineMatrixM41;
        public float PosFrameFirstStepCombineMatrixM42;
        public float PosFrameFirstStepCombineMatrixM43;
        public float PosFrameFirstStepCombineMatrixM44;

        /// <summary>
        /// Second matrix of the first-step pair. It is serialized directly after the first-step
        /// combine matrix, in the same M11 to M44 row order.
        /// </summary>
        public float PosFrameFirstStepCombineToBaseMatrixM11;
        public float PosFrameFirstStepCombineToBaseMatrixM12;
        public float PosFrameFirstStepCombineToBaseMatrixM13;
        public float PosFrameFirstStepCombineToBaseMatrixM14;
        public float PosFrameFirstStepCombineToBaseMatrixM21;
        public float PosFrameFirstStepCombineToBaseMatrixM22;
        public float PosFrameFirstStepCombineToBaseMatrixM23;
        public float PosFrameFirstStepCombineToBaseMatrixM24;
        public float PosFrameFirstStepCombineToBaseMatrixM31;
        public float PosFrameFirstStepCombineToBaseMatrixM32;
        public float PosFrameFirstStepCombineToBaseMatrixM33;
        public float PosFrameFirstStepCombineToBaseMatrixM34;
        public float PosFrameFirstStepCombineToBaseMatrixM41;
        public float PosFrameFirstStepCombineToBaseMatrixM42;
        public float PosFrameFirstStepCombineToBaseMatrixM43;
        public float PosFrameFirstStepCombineToBaseMatrixM44;

        /// <summary>
        /// Single float that closes the first-step group. It sits between the first-step and
        /// last-step matrix pairs, so moving it in Write or Read would shift all 32 last-step
        /// matrix values.
        /// </summary>
        public float PositionFrameFirstStepToGroundHeight;

        /// <summary>
        /// The last-step fields mirror the first-step ones field for field: combine matrix, to-base
        /// matrix, then a ground height. Each step therefore forms a block of 16 + 16 + 1 = 33
        /// floats.
        /// </summary>
        public float PosFrameLastStepCombineMatrixM11;
        public float PosFrameLastStepCombineMatrixM12;
        public float PosFrameLastStepCombineMatrixM13;
        public float PosFrameLastStepCombineMatrixM14;
        public float PosFrameLastStepCombineMatrixM21;
        public float PosFrameLastStepCombineMatrixM22;
        public float PosFrameLastStepCombineMatrixM23;
        public float PosFrameLastStepCombineMatrixM24;
        public float PosFrameLastStepCombineMatrixM31;
        public float PosFrameLastStepCombineMatrixM32;
        public float PosFrameLastStepCombineMatrixM33;
        public float PosFrameLastStepCombineMatrixM34;
        public float PosFrameLastStepCombineMatrixM41;
        public float PosFrameLastStepCombineMatrixM42;
        public float PosFrameLastStepCombineMatrixM43;
        public float PosFrameLastStepCombineMatrixM44;

        public float PosFrameLastStepCombineToBaseMatrixM11;
        public float PosFrameLastStepCombineToBaseMatrixM12;
        public float PosFrameLastStepCombineToBaseMatrixM13;
        public float PosFrameLastStepCombineToBaseMatrixM14;
        public float PosFrameLastStepCombineToBaseMatrixM21;
        public float PosFrameLastStepCombineToBaseMatrixM22;
        public float PosFrameLastStepCombineToBaseMatrixM23;
        public float PosFrameLastStepCombineToBaseMatrixM24;
        public float PosFrameLastStepCombineToBaseMatrixM31;
        public float PosFrameLastStepCombineToBaseMatrixM32;
        public float PosFrameLastStepCombineToBaseMatrixM33;
        public float PosFrameLastStepCombineToBaseMatrixM34;
        public float PosFrameLastStepCombineToBaseMatrixM41;
        public float PosFrameLastStepCombineToBaseMatrixM42;
        public float PosFrameLastStepCombineToBaseMatrixM43;
        public float PosFrameLastStepCombineToBaseMatrixM44;

        public float PositionFrameLastStepToGroundHeight;

        /// <summary>
        /// Eye data: a name string, then nine floats in direction, up, position order, each as X,
        /// Y, Z.
        /// </summary>
        public String EyeFrameName;
        public float EyeDirX;
        public float EyeDirY;
        public float EyeDirZ;
        public float EyeUpX;
        public float EyeUpY;
        public float EyeUpZ;
        public float EyePosX;
        public float EyePosY;
        public float EyePosZ;
        public bool HasBindingSteps;

        /// <summary>
        /// The timing and sound values form a foreground group (this float, then bool, float, int)
        /// and a BackGround group (bool, float, int). The two groups share the same type sequence,
        /// so edits to one usually need the matching edit to the other.
        /// </summary>
        public float SecondsPerTimeScale;
        public bool RecordedFromFile;
        public float SecondsPerTimeScaleOnSoundRecording;
        /// <summary>
        /// Volumes are plain ints with no range check on either side, so any value, including a
        /// negative one, is written and read back unchanged.
        /// </summary>
        public int SoundVolume;

        public bool RecordedFromFileBackGround;
        public float SecondsPerTimeScaleOnSoundRecordingBackGround;
        public int SoundVolumeBackGround;

        /// <summary>
        /// Shadow group: two strings, a float scale, a boolean and an int transparency, in that
        /// stream order. The transparency int is not range-checked.
        /// </summary>
        public String ShadowTxCharacterGuid;
        public String ShadowTxMeshGuid;
        public float ShadowScale;
        public bool IsBrightenShadow;
        public int ShadowTransparency;

        /// <summary>
        /// Specular colour is four separate ints in A, R, G, B order, not a packed colour. Each
        /// channel takes 4 bytes, and nothing clamps it to a channel range such as 0 to 255, so any
        /// clamping has to happen where the values are used.
        /// </summary>
        public int SpecularColorA;
        public int SpecularColorR;
        public int SpecularColorG;
        public int SpecularColorB;
        public int SpecularPower;

        public bool LightingEnabled;

        /// <summary>
        /// Stored as a raw int. The chunk does not check it against any set of modes, so every int
        /// value round-trips.
        /// </summary>
        public int FaceCullMode;

        /// <summary>
        /// The five booleans from here to HasFrameHavingNailingConstraint take one byte each and
        /// end the payload. A new field appended after them in both Write and Read leaves every
        /// earlier byte offset unchanged.
        /// </summary>
        public bool ReverseAttachingToCurve;

        public bool AttachingToCurveUpVectorFixedOnCurveCharacter;

        public bool NailingConstraintAppliedBeforeBindingConstriant;

        public bool HasFrameHavingConstraint;
        public bool HasFrameHavingNailingConstraint;

        /// <summary>
        /// Chunk code handed to the ChunkUnit base for this record. It differs from 0x4010, 0x4020
        /// and 0x4030, which the other chunk types in this namespace use.
        /// </summary>
        protected override ushort chunkCode { get { return 0x40F0; } }



        /// <summary>
        /// The payload calls sit between WriteChunkHead and FinshChunkWriting and must stay there,
        /// because Read expects the head before the first field and finishes only after the last.
        /// BinaryWriter writes 85 floats at 4 bytes, 9 ints at 4 bytes and 10 booleans at 1 byte.
        /// That makes 340 + 36 + 10 = 386 fixed bytes, plus the FileUtil-encoded sizes of
        /// SpecialData and the four strings.
        /// </summary>
        public override void Write(BinaryWriter writer)
        {
            this.WriteChunkHead(writer);



            // Routed through FileUtil so Read can recover it with FileUtil.ReadBytes.
            // BinaryWriter.Write(byte[]) on its own writes the raw bytes with no length.
            LanlaNor.FileManager.FileUtil.WriteBytes(this.SpecialData, writer);

            // Strings go through FileUtil.WriteString and are paired with FileUtil.ReadString in
            // Read. Their variable length shifts the position of every value after them.
            LanlaNor.FileManager.FileUtil.WriteString(this.PositionFrameName, writer);

            // Main X, Y, Z then Second X, Y, Z: six floats, 24 bytes.
            writer.Write(this.PositionFrameDirMainX);
            writer.Write(this.PositionFrameDirMainY);
            writer.Write(this.PositionFrameDirMainZ);
            writer.Write(this.PositionFrameDirSecondX);
            writer.Write(this.PositionFrameDirSecondY);
            writer.Write(this.PositionFrameDirSecondZ);

            // First-step combine matrix in row order. For example, M14 lands 12 bytes into this
            // 64-byte block and M41 lands 48 bytes in.
            writer.Write(this.PosFrameFirstStepCombineMatrixM11);
            writer.Write(this.PosFrameFirstStepCombineMatrixM12);
            writer.Write(this.PosFrameFirstStepCombineMatrixM13);
            writer.Write(this.PosFrameFirstStepCombineMatrixM14);
            writer.Write(this.PosFrameFirstStepCombineMatrixM21);
            writer.Write(this.PosFrameFirstStepCombineMatrixM22);
            writer.Write(this.PosFrameFirstStepCombineMatrixM23);
            writer.Write(this.PosFrameFirstStepCombineMatrixM24);
            writer.Write(this.PosFrameFirstStepCombineMatrixM31);
            writer.Write(this.PosFrameFirstStepCombineMatrixM32);
            writer.Write(this.PosFrameFirstStepCombineMatrixM33);
            writer.Write(this.PosFrameFirstStepCombineMatrixM34);
            writer.Write(this.PosFrameFirstStepCombineMatrixM41);
            writer.Write(this.PosFrameFirstStepCombineMatrixM42);
            writer.Write(this.PosFrameFirstStepCombineMatrixM43);
            writer.Write(this.PosFrameFirstStepCombineMatrixM44);

            // First-step to-base matrix, written directly after the previous 64 bytes in the same
            // row order.
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM11);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM12);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM13);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM14);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM21);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM22);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM23);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM24);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM31);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM32);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM33);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM34);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM41);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM42);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM43);
            writer.Write(this.PosFrameFirstStepCombineToBaseMatrixM44);

            // Closes the first-step block of 33 floats, 132 bytes in all.
            writer.Write(this.PositionFrameFirstStepToGroundHeight);

            // The last-step block repeats the first-step layout exactly.
            writer.Write(this.PosFrameLastStepCombineMatrixM11);
            writer.Write(this.PosFrameLastStepCombineMatrixM12);
            writer.Write(this.PosFrameLastStepCombineMatrixM13);
            writer.Write(this.PosFrameLastStepCombineMatrixM14);
            writer.Write(this.PosFrameLastStepCombineMatrixM21);
            writer.Write(this.PosFrameLastStepCombineMatrixM22);
            writer.Write(this.PosFrameLastStepCombineMatrixM23);
            writer.Write(this.PosFrameLastStepCombineMatrixM24);
            writer.Write(this.PosFrameLastStepCombineMatrixM31);
            writer.Write(this.PosFrameLastStepCombineMatrixM32);
            writer.Write(this.PosFrameLastStepCombineMatrixM33);
            writer.Write(this.PosFrameLastStepCombineMatrixM34);
            writer.Write(this.PosFrameLastStepCombineMatrixM41);
            writer.Write(this.PosFrameLastStepCombineMatrixM42);
            writer.Write(this.PosFrameLastStepCombineMatrixM43);
            writer.Write(this.PosFrameLastStepCombineMatrixM44);

            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM11);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM12);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM13);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM14);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM21);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM22);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM23);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM24);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM31);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM32);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM33);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM34);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM41);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM42);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM43);
            writer.Write(this.PosFrameLastStepCombineToBaseMatrixM44);

            // Closes the last-step block, again the 33rd float.
            writer.Write(this.PositionFrameLastStepToGroundHeight);

            // Eye frame name, followed by the nine eye floats and HasBindingSteps.
            LanlaNor.FileManager.FileUtil.WriteString(this.EyeFrameName, writer);

            writer.Write(this.EyeDirX);
            writer.Write(this.EyeDirY);
            writer.Write(this.EyeDirZ);
            writer.Write(this.EyeUpX);
            writer.Write(this.EyeUpY);
            writer.Write(this.EyeUpZ);
            writer.Write(this.EyePosX);
            writer.Write(this.EyePosY);
            writer.Write(this.EyePosZ);
            // BinaryWriter.Write(bool) stores one byte: 1 for true, 0 for false.
            writer.Write(this.HasBindingSteps);

            // Foreground group in float, bool, float, int order. Read uses ReadFloat, ReadBoolean,
            // ReadFloat, ReadInt to match.
            writer.Write(this.SecondsPerTimeScale);
            writer.Write(this.RecordedFromFile);
            writer.Write(this.SecondsPerTimeScaleOnSoundRecording);
            writer.Write(this.SoundVolume);

            // Background group, with the same bool, float, int sequence as the last three
            // foreground values.
            writer.Write(this.RecordedFromFileBackGround);
            writer.Write(this.SecondsPerTimeScaleOnSoundRecordingBackGround);
            writer.Write(this.SoundVolumeBackGround);

            // The two shadow strings come before the scale, boolean and transparency.
            LanlaNor.FileManager.FileUtil.WriteString(this.ShadowTxCharacterGuid, writer);
            LanlaNor.FileManager.FileUtil.WriteString(this.ShadowTxMeshGuid, writer);
            writer.Write(this.ShadowScale);
            writer.Write(this.IsBrightenShadow);
            writer.Write(this.ShadowTransparency);

            // Four channel ints in A, R, G, B order, then SpecularPower as a fifth int: 20 bytes.
            writer.Write(this.SpecularColorA); 
            writer.Write(this.SpecularColorR);
            writer.Write(this.SpecularColorG);
            writer.Write(this.SpecularColorB);
            writer.Write(this.SpecularPower);

            writer.Write(this.LightingEnabled);

            // Written as a 4-byte int between two one-byte booleans.
            writer.Write(this.FaceCullMode);

            writer.Write(this.ReverseAttachingToCurve);

            writer.Write(this.AttachingToCurveUpVectorFixedOnCurveCharacter);

            writer.Write(this.NailingConstraintAppliedBeforeBindingConstriant);

            writer.Write(this.HasFrameHavingConstraint);
            writer.Write(this.HasFrameHavingNailingConstraint);




            // Must stay the last call, matching FinishChunkReading at the end of Read. Read stops
            // after HasFrameHavingNailingConstraint, so a field written after this call would
            // never be read back.
            this.FinshChunkWriting(writer);
        }

        /// <summary>
        /// Reads the fields in exactly the order Write produced them, from a raw Stream through
        /// FileUtil helpers rather than a BinaryReader. Each helper must consume the bytes its
        /// BinaryWriter counterpart wrote: ReadFloat for Write(float), ReadInt for Write(int),
        /// ReadBoolean for Write(bool). Fields are assigned as they are read. If a helper throws
        /// partway, earlier fields already hold new values and later ones keep their old values.
        /// </summary>
        public override void Read(System.IO.Stream fs)
        {
            // Must run before the first field read, because Write puts the chunk head ahead of
            // SpecialData.
            this.ReadChunkHead(fs);


            // SpecialData and PositionFrameName come first, matching the first two payload calls
            // in Write.
            this.SpecialData = LanlaNor.FileManager.FileUtil.ReadBytes(fs);

            this.PositionFrameName = LanlaNor.FileManager.FileUtil.ReadString(fs);

            // Direction floats in Main X, Y, Z, then Second X, Y, Z order.
            this.PositionFrameDirMainX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PositionFrameDirMainY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PositionFrameDirMainZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PositionFrameDirSecondX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PositionFrameDirSecondY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PositionFrameDirSecondZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            // Read in the same M11 to M44 row order that Write used. Swapping two of these lines
            // would scramble the matrix without any error, since every element is just a float.
            this.PosFrameFirstStepCombineMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            // First-step to-base matrix, the second 64-byte block.
            this.PosFrameFirstStepCombineToBaseMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameFirstStepCombineToBaseMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            // 33rd float of the first-step block.
            this.PositionFrameFirstStepToGroundHeight = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            // Last-step block, with the same layout and order as the first-step block.
            this.PosFrameLastStepCombineMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            this.PosFrameLastStepCombineToBaseMatrixM11 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM12 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM13 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM14 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM21 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM22 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM23 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM24 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM31 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM32 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM33 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM34 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM41 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM42 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM43 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.PosFrameLastStepCombineToBaseMatrixM44 = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            this.PositionFrameLastStepToGroundHeight = LanlaNor.FileManager.FileUtil.ReadFloat(fs);

            // Eye frame name, then direction, up and position triples.
            this.EyeFrameName = LanlaNor.FileManager.FileUtil.ReadString(fs);
            this.EyeDirX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyeDirY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyeDirZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyeUpX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyeUpY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyeUpZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyePosX = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyePosY = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.EyePosZ = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            // Ends the eye block, as in Write.
            this.HasBindingSteps = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

            // Matches Write's float, bool, float, int order for the foreground group.
            this.SecondsPerTimeScale = LanlaNor.FileManager.FileUtil.ReadFloat(fs); ;
            this.RecordedFromFile = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
            this.SecondsPerTimeScaleOnSoundRecording = LanlaNor.FileManager.FileUtil.ReadFloat(fs); ;
            this.SoundVolume = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // Background group, read with the same bool, float, int sequence.
            this.RecordedFromFileBackGround = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
            this.SecondsPerTimeScaleOnSoundRecordingBackGround =
LanlaNor.FileManager.FileUtil.ReadFloat(fs); ;
            this.SoundVolumeBackGround = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // Shadow strings first, then scale, boolean and transparency.
            this.ShadowTxCharacterGuid = LanlaNor.FileManager.FileUtil.ReadString(fs);
            this.ShadowTxMeshGuid = LanlaNor.FileManager.FileUtil.ReadString(fs);
            this.ShadowScale = LanlaNor.FileManager.FileUtil.ReadFloat(fs);
            this.IsBrightenShadow = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
            this.ShadowTransparency = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // Channels are read in A, R, G, B order. Reading them in any other order would
            // silently swap colour channels.
            this.SpecularColorA =LanlaNor.FileManager.FileUtil.ReadInt(fs); 
            this.SpecularColorR = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            this.SpecularColorG = LanlaNor.FileManager.FileUtil.ReadInt(fs);
            this.SpecularColorB =LanlaNor.FileManager.FileUtil.ReadInt(fs);
            this.SpecularPower = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            // The remaining flags and FaceCullMode follow Write's order exactly, each boolean one
            // byte and the int four.
            this.LightingEnabled = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

            this.FaceCullMode = LanlaNor.FileManager.FileUtil.ReadInt(fs);

            this.ReverseAttachingToCurve = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

            this.AttachingToCurveUpVectorFixedOnCurveCharacter = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

            this.NailingConstraintAppliedBeforeBindingConstriant = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);

            this.HasFrameHavingConstraint = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);
            this.HasFrameHavingNailingConstraint = LanlaNor.FileManager.FileUtil.ReadBoolean(fs);



            // Last call, after HasFrameHavingNailingConstraint, mirroring FinshChunkWriting at the
            // end of Write.
            this.FinishChunkReading(fs);
        }
    }
}
