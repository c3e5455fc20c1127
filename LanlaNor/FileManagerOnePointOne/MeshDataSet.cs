/*
 * Plain serializable containers for a character's mesh, frame and animation data, plus the
 * per-action data that drives steps, sound, glow and attachment. Each table class wraps a single
 * rows array of its row class. MeshDataSet groups five such tables and ActionDataSet groups
 * thirteen, and both allocate every table object in field initializers. Matrices are stored in two
 * forms: as sixteen flattened float fields named M11 to M44, or as ReferenceMatrix objects. The
 * one piece of behaviour is FrameStepTableRowSortClass, which orders frame steps by FrameID for
 * non-generic sorting.
 */
using System;

namespace LanlaNor.FileManagerOnePointOne
{
    /// <summary>
    /// Container for one character: characterID plus five tables. The field initializers make every
    /// table object non-null on a new instance, but each table's rows array is still null until it
    /// is assigned.
    /// </summary>
    [Serializable]
    public class MeshDataSet
    {
        public int characterID;
        public MeshTable meshTable = new MeshTable();
        public AmbientTable ambientTable = new AmbientTable();
        public FrameTable frameTable = new FrameTable();
        public AnimationGroupTable animationGroupTable = new AnimationGroupTable();
        public AnimationTable animationTable = new AnimationTable();
    }

    /// <summary>
    /// Like every table class in this file, this holds nothing but a rows array, which starts null.
    /// Code reading a freshly built table must treat null as "no rows" rather than expect an empty
    /// array.
    /// </summary>
    [Serializable]
    public class MeshTable
    {
        public MeshTableRow[] rows;
    }
    /// <summary>
    /// One mesh record, kept entirely as flat primitive and string fields with no nested objects.
    /// Formatter-based serialization records fields by name and type, so renaming or retyping any
    /// field here changes the stored shape.
    /// </summary>
    [Serializable]
    public class MeshTableRow
    {
        public int ID;
        public string GUID;
        public string OriginalGUID;
        /// <summary>
        /// These are stored counts only; nothing in this class computes them or checks them against
        /// any vertex or face data.
        /// </summary>
        public int NumVertices;
        public int NumFaces; //the number of faces
        /// <summary>
        /// The protection flags come in pairs, and all four are independent bools. This class does
        /// not stop a Protected flag from being true while its matching Enabled flag is false.
        /// </summary>
        public bool CopyRightProtectionEnabled;
        public bool CopyRightProtected;
        public bool ShareProtectionEnabled;
        public bool ShareProtected;
        public bool IsIntrinsic;
        public bool IsExportFree;
        public string Description;
        public bool ExportToXFileDisabled;

        public float ObjectRadiusStatic;
        public float Scale;
        public float MeshPaletteEntriesModifier;

        #region Position Frame Info
        /// <summary>
        /// Frame name plus two direction triples, main and second, stored as separate floats rather
        /// than a vector type so the row stays flat.
        /// </summary>
        public string PosFN;
        public float PosFDMX;//Position frame direction main x
        public float PosFDMY;//Position frame direction main y
        public float PosFDMZ;//Position frame direction main z
        public float PosFDSX;//Position frame direction second x
        public float PosFDSY;//Position frame direction second y
        public float PosFDSZ;//Position frame direction second z
        #endregion

        #region Eye Frame Info
        /// <summary>
        /// The eye frame is stored as a name plus three float triples (direction, up and position),
        /// and nothing here normalises them.
        /// </summary>
        public string EyeFN;
        public float EyeDirX;
        public float EyeDirY;
        public float EyeDirZ;
        public float EyeUpX;
        public float EyeUpY;
        public float EyeUpZ;
        public float EyePosX;
        public float EyePosY;
        public float EyePosZ;
        #endregion

        #region lighting info
        public bool HasAlpha;
        /// <summary>
        /// Specular colour channels are ints with no clamping, so values outside 0 to 255 survive
        /// serialization unchanged.
        /// </summary>
        public int SpecClrA;
        public int SpecClrR;
        public int SpecClrG;
        public int SpecClrB;
        public int SpecularPower;
        public bool LightingEnabled;
        public int FaceCullMode;
        #endregion

        #region etc info
        /// <summary>
        /// Opaque byte payload that is null by default; Num_rows and Num_columns sit beside it, but
        /// nothing here relates them to its length.
        /// </summary>
        public byte[] SpecificData;
        public int Num_rows;
        public int Num_columns;
        #endregion

        #region shadow related
        /// <summary>
        /// The same five shadow fields, with identical names and types, also appear on
        /// ActionDataSet, so a value can be copied straight across field by field.
        /// </summary>
        public string ShadowTxCharacterGuid;
        public string ShadowTxMeshGuid;
        public float ShadowScale;
        public bool IsBrightenShadow;
        public int ShadowTransparency;
        #endregion
    }

    [Serializable]
    public class AmbientTable
    {
        public AmbientTableRow[] rows;
    }

    /// <summary>
    /// Per-mesh-container ambient entry; R, G and B are plain ints with no range check, alongside
    /// an integer Attribute.
    /// </summary>
    [Serializable]
    public class AmbientTableRow
    {
        public int MeshID;
        public string MeshContainerName;
        public int Attribute;
        public int R; //Ro value
        public int G; //Go value
        public int B; //Bo value
    }

    [Serializable]
    public class FrameTable
    {
        public FrameTableRow[] rows;
    }

    /// <summary>
    /// One frame record with an integer ID and ParentFrameID, handedness, scale, two float triples
    /// and a flattened 4x4 matrix.
    /// </summary>
    [Serializable]
    public class FrameTableRow
    {
        public int ID;
        public int ParentFrameID;
        public string Name;

        public bool LeftHanded;
        public float Scale;
        public float ScaleLength;

        public float FPRRX; //DirectionToRotateX
        public float FPRRY; //DirectionToRotateY
        public float FPRRZ; //DirectionToRotateZ

        public float FPMRX; // Frame Point for Mirroring X
        public float FPMRY; // Frame Point for Mirroring Y
        public float FPMRZ; // Frame Point for Mirroring Z

        /// <summary>
        /// The flattened matrix is named MatM{row}{column}, the same layout as ReferenceMatrix's
        /// M11 to M44, so a conversion maps each field to its same-indexed counterpart.
        /// </summary>
        public float MatM11;
        public float MatM12;
        public float MatM13;
        public float MatM14;

        public float MatM21;
        public float MatM22;
        public float MatM23;
        public float MatM24;

        public float MatM31;
        public float MatM32;
        public float MatM33;
        public float MatM34;

        public float MatM41;
        public float MatM42;
        public float MatM43;
        public float MatM44;

        /// <summary>
        /// The symmetry counterpart is referenced by frame name, not by ID, so renaming a frame
        /// leaves this string pointing at the old name.
        /// </summary>
        public bool IsSymmetryCenterFrame;
        public bool MirrorAxisIsZ; // by y otherwise

        public string SymmetryCounterPartFrameName;
        public bool IsLeftSide;
    }

    [Serializable]
    public class AnimationGroupTable
    {
        public AnimationGroupTableRow[] rows;
    }

    /// <summary>
    /// Animation group record: a name, a GUID string, a type name and an intrinsic flag, with no
    /// numeric ID.
    /// </summary>
    [Serializable]
    public class AnimationGroupTableRow
    {
        public string Name;
        public string GUID;
        public string TypeName;
        public bool IsIntrinsic;
    }

    [Serializable]
    public class AnimationTable
    {
        public AnimationTableRow[] rows;
    }

    /// <summary>
    /// Animation record that refers to its group and character by name strings and to a mesh by the
    /// integer MeshID.
    /// </summary>
    [Serializable]
    public class AnimationTableRow
    {
        public int ID;
        public string GUID;

        public bool IsIntrinsic;

        #region Names
        public string Name;
        public string GroupName;
        public string TypeName;
        public string CharacterName;
        #endregion

        #region scale info
        public float Scale;
        #endregion

        public int MeshID;
        public int EngageID;

        #region animation option
        /// <summary>
        /// These options are independent bools; for example, TotalAttaching and TotalAttachingFree
        /// can both be true, and nothing here resolves that.
        /// </summary>
        public bool IsStartAndEndFramesPositionTheSame;
        public bool TotalAttachingFree;
        public bool TotalAttaching;
        public bool FirstStepAttachingFree;
        public bool LastStepAttachingFree;
        #endregion

        #region time and 프레임 관련
        public int MaxTimeScaleReading;
        public float SecondsPerTimeScale;
        #endregion
    }

    /// <summary>
    /// Per-action data: scalar groups for the position frame, eye frame, sound, shadow, lighting
    /// and constraint options, followed by thirteen tables allocated by field initializers.
    /// </summary>
    [Serializable]
    public class ActionDataSet
    {
        public byte[] SpecialData;

        #region Position Frame Info
        public string PositionFrameName;
        public float PositionFrameDirMainX;
        public float PositionFrameDirMainY;
        public float PositionFrameDirMainZ;
        public float PositionFrameDirSecondX;
        public float PositionFrameDirSecondY;
        public float PositionFrameDirSecondZ;

        /// <summary>
        /// Four flattened matrices follow: Combine and CombineToBase for the first step, then the
        /// same pair for the last step. A ground-height float comes after each pair.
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

        public float PositionFrameFirstStepToGroundHeight;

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
        #endregion

        #region Eye Frame Info
        public string EyeFrameName;
        public float EyeDirX;
        public float EyeDirY;
        public float EyeDirZ;
        public float EyeUpX;
        public float EyeUpY;
        public float EyeUpZ;
        public float EyePosX;
        public float EyePosY;
        public float EyePosZ;
        #endregion

        #region animation option
        public bool HasBindingSteps;
        #endregion

        #region time and 프레임 관련
        public float SecondsPerTimeScale;
        #endregion

        #region sound info
        /// <summary>
        /// Sound settings come as two parallel groups of three fields, where the BackGround suffix
        /// marks the second group; keep both groups in step when adding a field.
        /// </summary>
        public bool RecordedFromFile;
        public float SecondsPerTimeScaleOnSoundRecording;
        public int SoundVolume;

        public bool RecordedFromFileBackGround;
        public float SecondsPerTimeScaleOnSoundRecordingBackGround;
        public int SoundVolumeBackGround;
        #endregion

        #region shadow related
        public string ShadowTxCharacterGuid;
        public string ShadowTxMeshGuid;
        public float ShadowScale;
        public bool IsBrightenShadow;
        public int ShadowTransparency;
        #endregion

        #region lighting
        public int SpecularColorA;
        public int SpecularColorR;
        public int SpecularColorG;
        public int SpecularColorB;
        public int SpecularPower;
        public bool LightingEnabled;
        public int FaceCullMode;
        #endregion

        #region advanced skills
        /// <summary>
        /// Constraint and curve options stored as independent bools; the misspelling in
        /// NailingConstraintAppliedBeforeBindingConstriant is the serialized field name.
        /// </summary>
        public bool ReverseAttachingToCurve;
        public bool AttachingToCurveUpVectorFixedOnCurveCharacter;
        public bool NailingConstraintAppliedBeforeBindingConstriant;
        public bool HasFrameHavingConstraint;
        public bool HasFrameHavingNailingConstraint;
        #endregion

        /// <summary>
        /// All thirteen tables start as empty wrappers with null rows, so serializing a new
        /// ActionDataSet writes thirteen table objects and no rows.
        /// </summary>
        public MainTextureAnimationTable mainTextureAnimationTable = new MainTextureAnimationTable();
        public SubTextureAnimationTable subTextureAnimationTable = new SubTextureAnimationTable();
        public SoundTimeMarkTable soundTimeMarkTable = new SoundTimeMarkTable();
        public SoundEffectTable soundEffectTable = new SoundEffectTable();
        public FrameScaleTable frameScaleTable = new FrameScaleTable();
        public EmbededFrameTable embededFrameTable = new EmbededFrameTable();
        public FreeFallGroupTable freeFallGroupTable = new FreeFallGroupTable();
        public ActionStepTable actionStepTable = new ActionStepTable();
        public AttachFrameCombineMatrixTable attachFrameCombineMatrixTable = new AttachFrameCombineMatrixTable();
        public PinFrameStepTable pinFrameStepTable = new PinFrameStepTable();
        public FrameActionTable frameActionTable = new FrameActionTable();
        public FrameStepTable frameStepTable = new FrameStepTable();
        public GlowStepTable glowStepTable = new GlowStepTable();
    }

    /// <summary>
    /// Main texture animation entry: an integer ID and a mesh GUID string.
    /// </summary>
    [Serializable]
    public class MainTextureAnimationTable
    {
        public MainTextureAnimationTableRow[] rows;
    }

    [Serializable]
    public class MainTextureAnimationTableRow
    {
        public int ID;
        public string MeshGuid;
    }

    [Serializable]
    public class SubTextureAnimationTable
    {
        public SubTextureAnimationTableRow[] rows;
    }

    /// <summary>
    /// MainID is an int field with the same type as MainTextureAnimationTableRow.ID; nothing here
    /// checks that a matching entry exists.
    /// </summary>
    [Serializable]
    public class SubTextureAnimationTableRow
    {
        public string MeshContainerName;
        public int MainID;
        public string TxContainerGuid;
        public bool Brighten;
        public bool OnMainLightSide;
        public float EffectStrength;
        public int Speed;
    }

    [Serializable]
    public class SoundTimeMarkTable
    {
        public SoundTimeMarkTableRow[] rows;
    }

    /// <summary>
    /// TimeScaleReading is a float here, while the action, frame, glow and pin step rows store it
    /// as an int.
    /// </summary>
    [Serializable]
    public class SoundTimeMarkTableRow
    {
        public int ParentID;
        public bool BackGround;
        public float TimeScaleReading;
        public bool On;
    }

    [Serializable]
    public class SoundEffectTable
    {
        public SoundEffectTableRow[] rows;
    }

    /// <summary>
    /// Seven unnamed int slots follow the type field. EfftectType is spelled as it is serialized,
    /// so correcting the spelling changes the stored field name.
    /// </summary>
    [Serializable]
    public class SoundEffectTableRow
    {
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

    [Serializable]
    public class FrameScaleTable
    {
        public FrameScaleTableRow[] rows;
    }

    /// <summary>
    /// The same Scale and ScaleLength pair as on FrameTableRow, here keyed by FrameID for one
    /// action.
    /// </summary>
    [Serializable]
    public class FrameScaleTableRow
    {
        public int FrameID;
        public float Scale;
        public float ScaleLength;
    }

    [Serializable]
    public class EmbededFrameTable
    {
        public EmbededFrameTableRow[] rows;
    }

    /// <summary>
    /// Holds only a frame ID; the row carries no other data.
    /// </summary>
    [Serializable]
    public class EmbededFrameTableRow
    {
        public int FrameID;
    }

    [Serializable]
    public class FreeFallGroupTable
    {
        public FreeFallGroupTableRow[] rows;
    }

    /// <summary>
    /// Three step numbers kept as plain ints; nothing here checks their order or that the steps
    /// exist.
    /// </summary>
    [Serializable]
    public class FreeFallGroupTableRow
    {
        public int StartStepNo;
        public int EndStepNo;
        public int HighestStepNo;
    }

    [Serializable]
    public class ActionStepTable
    {
        public ActionStepTableRow[] rows;
    }

    /// <summary>
    /// One action step. Its easing fields (SoftingStart, SoftingFinish, SmothStart, SmothFinish and
    /// the four Soft floats) repeat with the same names on FrameStepTableRow and GlowStepTableRow.
    /// </summary>
    [Serializable]
    public class ActionStepTableRow
    {
        public int ID;
        public int TimeScaleReading;
        public bool SoftingStart;
        public bool SoftingFinish;
        public bool SmothStart;
        public bool SmothFinish;

        public float SoftTf;
        public float SoftTfm;
        public float SoftTr;
        public float SoftTrm;

        #region Action Page Info
        public float BodyScale;
        public string Style;
        public bool Visible;
        public string AttachCharacterName;
        public string AttachFrameName;
        public bool CanInheritParentScale;
        #endregion

        public string AttachingToCurveStartFrameName;
        public string AttachingToCurveEndFrameName;
        public float CurveAttachingPos;
        public float CurveAttachingPosLeadFrameCurrentStep;
        public float CurveAttachingPosLeadFramePrevStep;
        public float CurveAttachingWeight;
        public string StringConstraintStartFrameName;
        public string StringConstraintEndFrameName;

        #region Attaching Frame Info
        public float BaseMatM11;// combine to base matrix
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
        #endregion

        /// <summary>
        /// Two per-step bools, serialized independently of the flags in the advanced-skill region.
        /// </summary>
        public bool CanChangeStepInAir;
        public bool CanBindToGroundNormal;

        #region Speed, Gravity
        public float SpeedHX;
        public float SpeedHZ;
        public float SpeedVY;
        public float Gravity;
        #endregion

        #region bindable step start
        /// <summary>
        /// Exactly three fixed binding-start slots as separate ints; a fourth would need a new
        /// field, not an array entry.
        /// </summary>
        public int FirstBindingStartFrameID;
        public int SecondBindingStartFrameID;
        public int ThirdBindingStartFrameID;
        #endregion

        #region Effect
        public float ExplosionSize;
        public bool IsSwirling;
        public float ExplosionGravity;
        #endregion
        
    }

    [Serializable]
    public class AttachFrameCombineMatrixTable
    {
        public AttachFrameCombineMatrixTableRow[] rows;
    }

    /// <summary>
    /// Per-step attach data keyed by StepNo, holding two flattened 4x4 matrices: a combined matrix
    /// and a combined-to-base matrix.
    /// </summary>
    [Serializable]
    public class AttachFrameCombineMatrixTableRow
    {
        public int StepNo;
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

    [Serializable]
    public class PinFrameStepTable
    {
        public PinFrameStepTableRow[] rows;
    }

    /// <summary>
    /// Keyed by the pair of a frame name string and an integer TimeScaleReading; it stores a
    /// current and a previous combined-to-base matrix, each flattened.
    /// </summary>
    [Serializable]
    public class PinFrameStepTableRow
    {
        public string FrameName;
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

    [Serializable]
    public class FrameActionTable
    {
        public FrameActionTableRow[] rows;
    }
    /// <summary>
    /// Per-frame flag for an action, keyed by an integer FrameID.
    /// </summary>
    [Serializable]
    public class FrameActionTableRow
    {
        public int FrameID;
        public bool IsStartAndEndMatrixTheSame;
    }

    [Serializable]
    public class FrameStepTable
    {
        public FrameStepTableRow[] rows;
    }

    /// <summary>
    /// Non-generic IComparer for sorting FrameStepTableRow objects by FrameID with Array.Sort or
    /// ArrayList.Sort. Unlike the other classes here, it is not marked [Serializable].
    /// </summary>
    public class FrameStepTableRowSortClass : System.Collections.IComparer
    { //parameter 2 of Sort() function requiring
        //compare function and return int value
        public int Compare(Object L, Object R)
        {   //act as sorting condition with any variables

            // The casts throw InvalidCastException if an element is not a FrameStepTableRow; a
            // null element casts fine but then throws NullReferenceException when FrameID is read.
            FrameStepTableRow xInfoL = (FrameStepTableRow)L;
            FrameStepTableRow xInfoR =(FrameStepTableRow) R;

            // Example: FrameID 3 against 7 returns -1, so 3 sorts first. Comparing with < and >
            // rather than subtracting keeps the sign right even for int.MinValue against
            // int.MaxValue, where subtraction would overflow.
            if (xInfoL.FrameID < xInfoR.FrameID)
            {
                return -1;
            }
            else if (xInfoL.FrameID > xInfoR.FrameID)
            {
                return 1;
            }
            else
            {
                // Rows with equal FrameID compare equal, and Array.Sort is not stable, so their
                // TimeScaleReading order is not kept; a caller that needs that order must also
                // compare on it.
                return 0;
            }
        }
    }

    /// <summary>
    /// One frame key in an action. Besides flat fields it holds three reference-typed members,
    /// attachingInfo, CombinedToBaseMatrix and ConstraintAxis, which all start null.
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

        public AttachingInfo attachingInfo;
        public string Style;
        public bool IsParentRightHanded;
        public bool IsRightHanded;
        public bool IsPinned;
        public bool IsNailed;
        /// <summary>
        /// The ScaleX, ScaleY and ScaleZ fields default to 1, so a new row has unit scale, while
        /// MatScaleX, MatScaleY and MatScaleZ default to 0.
        /// </summary>
        public float ScaleX = 1f;
        public float ScaleY = 1f;
        public float ScaleZ = 1f;
        public float MatScaleX;
        public float MatScaleY;
        public float MatScaleZ;
        /// <summary>
        /// The quaternion fields default to all zeros, not the identity (W = 1), so a row that
        /// never sets them holds a zero quaternion.
        /// </summary>
        public float QuaternionW;
        public float QuaternionX;
        public float QuaternionY;
        public float QuaternionZ;
        public float MatrixPosX;
        public float MatrixPosY;
        public float MatrixPosZ;

        public ReferenceMatrix CombinedToBaseMatrix;
        public string FocusingFrameName;
        public string FocusingCharacterName;
        public ReferenceVector3 ConstraintAxis;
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
        /// Attachment target for a frame step; attchingFrameName keeps its spelling as the
        /// serialized name, and attachingMatrix starts null.
        /// </summary>
        [Serializable]
        public class AttachingInfo
        {
            public string attachingCharacterName;
            public string attchingFrameName;
            public ReferenceMatrix attachingMatrix;
            public string attachingCurveCharacterName;
            public float attachingCurvePos;
        }

    }

    [Serializable]
    public class GlowStepTable
    {
        public GlowStepTableRow[] rows;
    }

    /// <summary>
    /// Glow keyframe: the shared easing fields, ARGB glow colour as unclamped ints, a size and a
    /// brightness flag.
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
    /// A 4x4 matrix as sixteen floats named M{row}{column}, the same layout as the flattened matrix
    /// fields elsewhere in this file.
    /// </summary>
    [Serializable]
    public class ReferenceMatrix
    {
        public float M11;
        public float M12;
        public float M13;
        public float M14;

        public float M21;
        public float M22;
        public float M23;
        public float M24;

        public float M31;
        public float M32;
        public float M33;
        public float M34;

        public float M41;
        public float M42;
        public float M43;
        public float M44;
    }

    [Serializable]
    public class ReferenceVector3
    {
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// This is the only constructor, so there is no parameterless one and every instance needs
        /// all three components. Without this. the parameters would be assigned to themselves and
        /// the fields would stay 0.
        /// </summary>
        public ReferenceVector3(float X,float Y,float Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }
    }

    /// <summary>
    /// Two GUID string arrays, both null by default, with no check for duplicates.
    /// </summary>
    [Serializable]
    public class PaidMeshGuidContainer
    {
        public string[] paidShareProtectedMeshGuids;
        public string[] paidCopyRightProtectedMeshGuids;
    }

    /// <summary>
    /// Source bundle for a character. The ArrayList fields are untyped, so readers must cast each
    /// element, and a wrong element type only fails at that cast.
    /// </summary>
    [Serializable]
    public class CharacterSourceFile
    {
        public System.Collections.ArrayList arBytes = new System.Collections.ArrayList();
        public System.Collections.ArrayList arTexturFileNames = new System.Collections.ArrayList();
        public byte[] xFileBytes;
        /// <summary>
        /// Bounds on X and Z only; nothing here checks that each min is at or below its max.
        /// </summary>
        public float minX;
        public float maxX;
        public float minZ;
        public float maxZ;


        public System.Collections.ArrayList arTextureAlphaState = new System.Collections.ArrayList();

        /// <summary>
        /// These two ints are kept apart from heigtArray; the jagged array carries its own lengths,
        /// and nothing here keeps the two in agreement.
        /// </summary>
        public int heigtshArrayDimension0;
        public int heigtshArrayDimension1;
        public float[][] heigtArray;
        /// <summary>
        /// Both arrays are null by default, and nothing in this class checks their lengths against
        /// each other.
        /// </summary>
        public int[] morphIndices;
        public float[] morphWeights;
    }

}
