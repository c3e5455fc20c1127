/*
 * Rebuilds stored library data as live objects and goes both ways between a character holder and
 * its stored files. CreateCharacter finds a character row and a mesh row in two data sets, then
 * either clones a given source character or builds the Character subclass whose attribute matches
 * the row's type name, loading it from the mesh folder and copying the mesh settings onto it.
 * SetCharacterStartupPose writes stored frame matrices onto such a character.
 * CreacteBoneActionFromDataSet reads an action row and its ActionDataSet into a BoneAction,
 * finding frames by ID or by name on that character. InitializeCharacterHolder splits a loaded
 * body into components and skin materials, and CreateCharacterHolderSourceFile packs a holder back
 * into an .x source file and a media file. When a caller passes a null data set, it is fetched
 * from the library.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor.FileManagerTwoPointOne;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Building characters and their actions out of the library: the reading side of what
    /// AddModelToDataSet, SetCharacterDefaultSetting and AnimationSaveForm write.
    /// </summary>
    public partial class AnimationStorer
    {
        /// <summary>
        /// The Character class whose CharacterAttribute carries typeName (the CharacterType
        /// column); Character itself when none does.
        /// </summary>
        private static Type FindCharacterClass(string typeName)
        {
            // Scans every type in the assembly that defines Character. The first non-abstract
            // Character type whose CharacterAttribute TypeName equals typeName is returned, so two
            // classes with the same TypeName resolve to whichever one GetTypes happens to list
            // first.
            foreach (Type t in typeof(Character).Assembly.GetTypes())
            {
                // IsAssignableFrom is also true for Character itself, so a matching attribute on
                // Character would make it the result here rather than through the fallback below.
                if (typeof(Character).IsAssignableFrom(t) && !t.IsAbstract)
                {
                    // With inherit set to false, an attribute on a base class does not count for a
                    // derived class. Only the first attribute in the array is compared.
                    object[] atts = t.GetCustomAttributes(typeof(CharacterAttribute), false);
                    if (atts.Length > 0 && ((CharacterAttribute)atts[0]).TypeName == typeName)
                    {
                        return t;
                    }
                }
            }
            // Unknown or empty type names fall back to Character. CreateCharacter then calls
            // Activator with fourteen arguments, so Character also needs a constructor that takes
            // exactly those.
            return typeof(Character);
        }

        /// <summary>
        /// Makes the character characterID with skin meshID (the first skin when meshID is not
        /// found). With a sourceCharacter of the same kind the new one is its copy and needs no
        /// InitializeCharacter; otherwise it gets its body and textures from the mesh folder and
        /// its settings from the mesh row. skeletonObjectOnly leaves the textures out.
        /// </summary>
        public static Character CreateCharacter(bool skeletonObjectOnly, DataSet dsCharacterList, Character sourceCharacter,
            bool isInDesignMode, bool isForMeshModify, int characterID, int meshID, BaseGraphicWindow graphicWindow, DataSet dsCharacter)
        {
            // Either data set may be null. The list is then loaded in full, but the individual
            // data set is loaded only for characterID, which is enough because only that
            // character's mesh rows are read.
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }
            if (dsCharacter == null)
            {
                dsCharacter = GetCharacterIndividualDataSet(characterID);
            }
            DataRow characterRow = null;
            // Linear search by ID. The (int) cast throws InvalidCastException for a row whose ID
            // is DBNull or is not an int.
            foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
            {
                if ((int)row["ID"] == characterID)
                {
                    characterRow = row;
                    break;
                }
            }
            // A missing character row, a missing individual data set and an empty mesh table all
            // end here. The empty table must be rejected because the mesh fallback just below
            // reads Rows[0].
            if (characterRow == null || dsCharacter == null || dsCharacter.Tables["CharacterMeshTable"].Rows.Count == 0)
            {
                throw new Exception("Character " + characterID + " is not in the library.");
            }
            // Starts from the first mesh row so that an unknown meshID still gives a character.
            // For example, asking for mesh 7 when only meshes 3 and 5 exist (in that order) uses
            // mesh 3.
            DataRow meshRow = dsCharacter.Tables["CharacterMeshTable"].Rows[0];
            foreach (DataRow row in dsCharacter.Tables["CharacterMeshTable"].Rows)
            {
                if ((int)row["ID"] == meshID)
                {
                    meshRow = row;
                    break;
                }
            }
            // meshID is overwritten with the row actually used. The constructor, the mesh folder
            // path and character.meshID below therefore all agree, even after the fallback.
            meshID = (int)meshRow["ID"];

            Character character;
            // Cloning path: only the design-mode and modifying flags come from the arguments here.
            // skeletonObjectOnly and the mesh-row settings are not applied to a clone, so it keeps
            // whatever the source had.
            if (sourceCharacter != null)
            {
                character = sourceCharacter.Clone();
                character.IsInDesignMode = isInDesignMode;
                character.isInModifying = isForMeshModify;
            }
            else
            {
                // The same CharacterType string selects the class and is passed to its constructor
                // as the type name.
                string typeName = (string)characterRow["CharacterType"];
                // The arguments are positional: character ID, mesh ID, mesh GUID, mesh intrinsic
                // flag, name, type, group, character GUID, character intrinsic flag, two nulls,
                // window, design mode, modifying flag. Every class FindCharacterClass can return
                // must take them in this order, or Activator fails at run time with
                // MissingMethodException instead of at compile time.
                character = (Character)Activator.CreateInstance(FindCharacterClass(typeName), new object[] {
                    characterID, meshID, (string)meshRow["GUID"], (bool)meshRow["IsIntrinsic"],
                    (string)characterRow["Name"], typeName, (string)characterRow["GroupName"], (string)characterRow["GUID"],
                    (bool)characterRow["IsIntrinsic"], null, null, graphicWindow, isInDesignMode, isForMeshModify });
                // Set before the initial loading so that loading already runs with this flag in
                // place.
                character.skeletonObjectOnly = skeletonObjectOnly;
                // The folder is derived from characterID and the final meshID, so a fallback mesh
                // loads from its own folder.
                CharacterSourceClerk.InitialCharacter(character, GetCharacterIndividualMeshFolderPath(characterID, meshID));

                // Mesh-row settings are copied after loading. These float casts require the
                // columns to be non-null and stored as float, or they throw InvalidCastException.
                character.objectRadiusStatic = (float)meshRow["ObjectRadiusStatic"];
                character.meshPaletteEntriesModifier = (float)meshRow["MeshPaletteEntriesModifier"];
                // Unlike the casts around it, 'as string' turns a DBNull frame name into null
                // instead of throwing.
                character.defaultPositionFrameName = meshRow["PosFN"] as string;
                character.defaultPositionFrameDirectionMain = new Vector3((float)meshRow["PosFDMX"], (float)meshRow["PosFDMY"], (float)meshRow["PosFDMZ"]);
                character.defaultPositionFrameDirectionSecond = new Vector3((float)meshRow["PosFDSX"], (float)meshRow["PosFDSY"], (float)meshRow["PosFDSZ"]);
                // the eye values are kept only for a character with an eye frame
                string eyeFrameName = meshRow["EyeFN"] as string;
                // A DBNull or empty eye frame name skips all three eye vectors. They then keep the
                // values the constructor or the loading gave them.
                if (eyeFrameName != null && eyeFrameName != string.Empty)
                {
                    character.eyeFrameName = eyeFrameName;
                    character.eyeDirInEyeFrame = new Vector3((float)meshRow["EyeDirX"], (float)meshRow["EyeDirY"], (float)meshRow["EyeDirZ"]);
                    character.eyeUpInEyeFrame = new Vector3((float)meshRow["EyeUpX"], (float)meshRow["EyeUpY"], (float)meshRow["EyeUpZ"]);
                    character.eyePosInEyeFrame = new Vector3((float)meshRow["EyePosX"], (float)meshRow["EyePosY"], (float)meshRow["EyePosZ"]);
                }
            }
            character.characterID = characterID;
            character.meshID = meshID;
            character.studioName = (string)characterRow["StudioName"];
            character.projectName = (string)characterRow["ProjectName"];
            character.groupName = (string)characterRow["GroupName"];
            character.isCopyrighted = (bool)characterRow["IsCopyrighted"];
            // Ambient color is read from dsCharacter, which by now is either the caller's data set
            // or the one loaded above.
            RetreaveAmbienColorInfoFromDB(character, dsCharacter);
            return character;
        }

        /// <summary>
        /// Puts the character's frames into the start-up pose kept in the FrameTable (what
        /// SetCharacterStartUpPose stores), when fromDataSet; a reused character keeps its pose.
        /// </summary>
        public static void SetCharacterStartupPose(Character character, DataSet dsCharacter, bool fromDataSet)
        {
            // Returns with no change when the character or data set is missing, or when
            // fromDataSet is false. In those cases UpdateFrameMatrices is not called either.
            if (character == null || dsCharacter == null || !fromDataSet)
            {
                return;
            }
            // Frames are matched by Name, and rows for frames this character does not have are
            // skipped. Only MatM11 is tested for DBNull and the other fifteen columns are cast
            // directly, so a row with MatM11 set must have all sixteen.
            foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
            {
                FrameDerived frame = character.GetFrame((string)dr["Name"]);
                if (frame != null && dr["MatM11"] != DBNull.Value)
                {
                    // Every element is assigned below, so the zero matrix from new Matrix() never
                    // survives into the frame.
                    Matrix m = new Matrix();
                    m.M11 = (float)dr["MatM11"]; m.M12 = (float)dr["MatM12"]; m.M13 = (float)dr["MatM13"]; m.M14 = (float)dr["MatM14"];
                    m.M21 = (float)dr["MatM21"]; m.M22 = (float)dr["MatM22"]; m.M23 = (float)dr["MatM23"]; m.M24 = (float)dr["MatM24"];
                    m.M31 = (float)dr["MatM31"]; m.M32 = (float)dr["MatM32"]; m.M33 = (float)dr["MatM33"]; m.M34 = (float)dr["MatM34"];
                    m.M41 = (float)dr["MatM41"]; m.M42 = (float)dr["MatM42"]; m.M43 = (float)dr["MatM43"]; m.M44 = (float)dr["MatM44"];
                    frame.TransformationMatrix = m;
                    // The previous matrix gets the same value, so right after the pose is applied
                    // the current and previous transforms agree.
                    frame.TransformMatrixPrev = m;
                }
            }
            // Called once after every frame of the pose is set, so the matrices it updates are
            // computed from the complete pose.
            character.UpdateFrameMatrices();
        }

        /// <summary>
        /// Copies the sixteen elements of a FileManager ReferenceMatrix into a Direct3D Matrix one
        /// by one. It serves matrices read from the action file, which the callers then wrap in a
        /// LanlaNor.ReferenceMatrix.
        /// </summary>
        private static Matrix ToMatrix(LanlaNor.FileManager.ReferenceMatrix r)
        {
            Matrix m = new Matrix();
            m.M11 = r.M11; m.M12 = r.M12; m.M13 = r.M13; m.M14 = r.M14;
            m.M21 = r.M21; m.M22 = r.M22; m.M23 = r.M23; m.M24 = r.M24;
            m.M31 = r.M31; m.M32 = r.M32; m.M33 = r.M33; m.M34 = r.M34;
            m.M41 = r.M41; m.M42 = r.M42; m.M43 = r.M43; m.M44 = r.M44;
            return m;
        }

        /// <summary>
        /// Reads action actionID of the character out of its ActionTable row and its .ani file
        /// (the reverse of AnimationSaveForm.CreateNewActionDataSet_New): misc data, position
        /// steps, frame steps, pin steps, free fall groups, glow steps and, with createSoundStream,
        /// its sound. Frames of other characters (attaching, focusing) are found in characters.
        /// Null when the row or the file is missing.
        /// </summary>
        public static BoneAction CreacteBoneActionFromDataSet(DataSet dsCharacterList, DataSet dsCharacter, Character character, int actionID,
            BaseGraphicWindow graphicWindow, BaseSoundManager soundManager, ArrayList characters, bool isAnimationDesigning, bool createSoundStream)
        {
            // Only dsCharacter is fetched when missing. dsCharacterList is used only by the
            // texture container lookup further down.
            if (dsCharacter == null)
            {
                dsCharacter = GetCharacterIndividualDataSet(character.characterID);
            }
            DataRow actionRow = null;
            // Linear search for the action row by ID. With no match the method returns null before
            // reading the action file.
            foreach (DataRow row in dsCharacter.Tables["ActionTable"].Rows)
            {
                if ((int)row["ID"] == actionID)
                {
                    actionRow = row;
                    break;
                }
            }
            if (actionRow == null)
            {
                return null;
            }
            // The action's stored content. A null result is treated as a missing file, and nothing
            // is built.
            ActionDataSet ads = GetCharacterActionDataSetPrimitive(character.characterID, actionID);
            if (ads == null)
            {
                return null;
            }

            // An unknown TypeName falls back to Standard instead of throwing. Enum.IsDefined with
            // a string is case-sensitive, so a stored name differing only in case also ends up as
            // Standard.
            BoneAction.Type type = BoneAction.Type.Standard;
            string typeName = (string)actionRow["TypeName"];
            if (Enum.IsDefined(typeof(BoneAction.Type), typeName))
            {
                type = (BoneAction.Type)Enum.Parse(typeof(BoneAction.Type), typeName);
            }
            // The character creates the action for the chosen type and Scale. positionAction,
            // pinFrameObject, effectObject and frameActionsHashtable on the result are used below
            // without null checks, so CreateNewBoneAction must provide them.
            BoneAction boneAction = character.CreateNewBoneAction(type, (float)actionRow["Scale"]);
            boneAction.name = (string)actionRow["Name"];
            boneAction.groupName = (string)actionRow["GroupName"];
            boneAction.engageID = (int)actionRow["EngageID"];
            // The action's time span in the same time-scale units as the step readings below.
            boneAction.maxActionKeyTime = (int)actionRow["MaxTimeScaleReading"];

            #region misc data
            // Without misc data, every field in this region keeps the value CreateNewBoneAction
            // gave it, and the special data at the end is skipped.
            ActionDataSetMiscInfo misc = ads.miscInfo;
            if (misc != null)
            {
                // A missing or unknown position frame name falls back to the root frame, so
                // positionFrame is never null once misc data exists.
                FrameDerived positionFrame = misc.PositionFrameName != null ? character.GetFrame(misc.PositionFrameName) : null;
                boneAction.positionFrame = positionFrame != null ? positionFrame : character.frameRoot;
                // The eye frame is looked up only for a non-empty name. Otherwise eyeFrame keeps
                // its value from CreateNewBoneAction.
                if (misc.EyeFrameName != null && misc.EyeFrameName != string.Empty)
                {
                    boneAction.eyeFrame = character.GetFrame(misc.EyeFrameName);
                }
                // Setting .X in place compiles only because positionFrameDirectionMain is a field
                // holding a Vector3 struct. If it were a property, the compiler would reject the
                // assignment to a member of the returned copy; the same holds for the matrices
                // below.
                boneAction.positionFrameDirectionMain.X = misc.PositionFrameDirMainX;
                boneAction.positionFrameDirectionMain.Y = misc.PositionFrameDirMainY;
                boneAction.positionFrameDirectionMain.Z = misc.PositionFrameDirMainZ;
                boneAction.positionFrameDirectionSecond.X = misc.PositionFrameDirSecondX;
                boneAction.positionFrameDirectionSecond.Y = misc.PositionFrameDirSecondY;
                boneAction.positionFrameDirectionSecond.Z = misc.PositionFrameDirSecondZ;
                // The first step's combine matrix is restored element by element from sixteen
                // separate misc values.
                boneAction.positionFrameFirstStepCombineMatrix.M11 = misc.PosFrameFirstStepCombineMatrixM11;
                boneAction.positionFrameFirstStepCombineMatrix.M12 = misc.PosFrameFirstStepCombineMatrixM12;
                boneAction.positionFrameFirstStepCombineMatrix.M13 = misc.PosFrameFirstStepCombineMatrixM13;
                boneAction.positionFrameFirstStepCombineMatrix.M14 = misc.PosFrameFirstStepCombineMatrixM14;
                boneAction.positionFrameFirstStepCombineMatrix.M21 = misc.PosFrameFirstStepCombineMatrixM21;
                boneAction.positionFrameFirstStepCombineMatrix.M22 = misc.PosFrameFirstStepCombineMatrixM22;
                boneAction.positionFrameFirstStepCombineMatrix.M23 = misc.PosFrameFirstStepCombineMatrixM23;
                boneAction.positionFrameFirstStepCombineMatrix.M24 = misc.PosFrameFirstStepCombineMatrixM24;
                boneAction.positionFrameFirstStepCombineMatrix.M31 = misc.PosFrameFirstStepCombineMatrixM31;
                boneAction.positionFrameFirstStepCombineMatrix.M32 = misc.PosFrameFirstStepCombineMatrixM32;
                boneAction.positionFrameFirstStepCombineMatrix.M33 = misc.PosFrameFirstStepCombineMatrixM33;
                boneAction.positionFrameFirstStepCombineMatrix.M34 = misc.PosFrameFirstStepCombineMatrixM34;
                boneAction.positionFrameFirstStepCombineMatrix.M41 = misc.PosFrameFirstStepCombineMatrixM41;
                boneAction.positionFrameFirstStepCombineMatrix.M42 = misc.PosFrameFirstStepCombineMatrixM42;
                boneAction.positionFrameFirstStepCombineMatrix.M43 = misc.PosFrameFirstStepCombineMatrixM43;
                boneAction.positionFrameFirstStepCombineMatrix.M44 = misc.PosFrameFirstStepCombineMatrixM44;
                // The first step's combine-to-base matrix, likewise from sixteen misc values.
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M11 = misc.PosFrameFirstStepCombineToBaseMatrixM11;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M12 = misc.PosFrameFirstStepCombineToBaseMatrixM12;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M13 = misc.PosFrameFirstStepCombineToBaseMatrixM13;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M14 = misc.PosFrameFirstStepCombineToBaseMatrixM14;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M21 = misc.PosFrameFirstStepCombineToBaseMatrixM21;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M22 = misc.PosFrameFirstStepCombineToBaseMatrixM22;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M23 = misc.PosFrameFirstStepCombineToBaseMatrixM23;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M24 = misc.PosFrameFirstStepCombineToBaseMatrixM24;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M31 = misc.PosFrameFirstStepCombineToBaseMatrixM31;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M32 = misc.PosFrameFirstStepCombineToBaseMatrixM32;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M33 = misc.PosFrameFirstStepCombineToBaseMatrixM33;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M34 = misc.PosFrameFirstStepCombineToBaseMatrixM34;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M41 = misc.PosFrameFirstStepCombineToBaseMatrixM41;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M42 = misc.PosFrameFirstStepCombineToBaseMatrixM42;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M43 = misc.PosFrameFirstStepCombineToBaseMatrixM43;
                boneAction.positionFrameFirstStepCombineToBaseMatrix.M44 = misc.PosFrameFirstStepCombineToBaseMatrixM44;
                // Ground height of the position frame at the first step, stored beside its
                // matrices.
                boneAction.positionFrameFirstStepToGroundHeight = misc.PositionFrameFirstStepToGroundHeight;
                // The last step's combine matrix, element by element, mirroring the first-step
                // block.
                boneAction.positionFrameLastStepCombineMatrix.M11 = misc.PosFrameLastStepCombineMatrixM11;
                boneAction.positionFrameLastStepCombineMatrix.M12 = misc.PosFrameLastStepCombineMatrixM12;
                boneAction.positionFrameLastStepCombineMatrix.M13 = misc.PosFrameLastStepCombineMatrixM13;
                boneAction.positionFrameLastStepCombineMatrix.M14 = misc.PosFrameLastStepCombineMatrixM14;
                boneAction.positionFrameLastStepCombineMatrix.M21 = misc.PosFrameLastStepCombineMatrixM21;
                boneAction.positionFrameLastStepCombineMatrix.M22 = misc.PosFrameLastStepCombineMatrixM22;
                boneAction.positionFrameLastStepCombineMatrix.M23 = misc.PosFrameLastStepCombineMatrixM23;
                boneAction.positionFrameLastStepCombineMatrix.M24 = misc.PosFrameLastStepCombineMatrixM24;
                boneAction.positionFrameLastStepCombineMatrix.M31 = misc.PosFrameLastStepCombineMatrixM31;
                boneAction.positionFrameLastStepCombineMatrix.M32 = misc.PosFrameLastStepCombineMatrixM32;
                boneAction.positionFrameLastStepCombineMatrix.M33 = misc.PosFrameLastStepCombineMatrixM33;
                boneAction.positionFrameLastStepCombineMatrix.M34 = misc.PosFrameLastStepCombineMatrixM34;
                boneAction.positionFrameLastStepCombineMatrix.M41 = misc.PosFrameLastStepCombineMatrixM41;
                boneAction.positionFrameLastStepCombineMatrix.M42 = misc.PosFrameLastStepCombineMatrixM42;
                boneAction.positionFrameLastStepCombineMatrix.M43 = misc.PosFrameLastStepCombineMatrixM43;
                boneAction.positionFrameLastStepCombineMatrix.M44 = misc.PosFrameLastStepCombineMatrixM44;
                // The last step's combine-to-base matrix.
                boneAction.positionFrameLastStepCombineToBaseMatrix.M11 = misc.PosFrameLastStepCombineToBaseMatrixM11;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M12 = misc.PosFrameLastStepCombineToBaseMatrixM12;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M13 = misc.PosFrameLastStepCombineToBaseMatrixM13;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M14 = misc.PosFrameLastStepCombineToBaseMatrixM14;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M21 = misc.PosFrameLastStepCombineToBaseMatrixM21;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M22 = misc.PosFrameLastStepCombineToBaseMatrixM22;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M23 = misc.PosFrameLastStepCombineToBaseMatrixM23;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M24 = misc.PosFrameLastStepCombineToBaseMatrixM24;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M31 = misc.PosFrameLastStepCombineToBaseMatrixM31;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M32 = misc.PosFrameLastStepCombineToBaseMatrixM32;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M33 = misc.PosFrameLastStepCombineToBaseMatrixM33;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M34 = misc.PosFrameLastStepCombineToBaseMatrixM34;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M41 = misc.PosFrameLastStepCombineToBaseMatrixM41;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M42 = misc.PosFrameLastStepCombineToBaseMatrixM42;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M43 = misc.PosFrameLastStepCombineToBaseMatrixM43;
                boneAction.positionFrameLastStepCombineToBaseMatrix.M44 = misc.PosFrameLastStepCombineToBaseMatrixM44;
                boneAction.positionFrameLastStepToGroundHeight = misc.PositionFrameLastStepToGroundHeight;
                // These eye vectors belong to the action and are kept apart from the character's
                // own eye vectors read from the mesh row in CreateCharacter.
                boneAction.eyeDirInEyeFrame.X = misc.EyeDirX;
                boneAction.eyeDirInEyeFrame.Y = misc.EyeDirY;
                boneAction.eyeDirInEyeFrame.Z = misc.EyeDirZ;
                boneAction.eyeUpInEyeFrame.X = misc.EyeUpX;
                boneAction.eyeUpInEyeFrame.Y = misc.EyeUpY;
                boneAction.eyeUpInEyeFrame.Z = misc.EyeUpZ;
                boneAction.eyePosInEyeFrame.X = misc.EyePosX;
                boneAction.eyePosInEyeFrame.Y = misc.EyePosY;
                boneAction.eyePosInEyeFrame.Z = misc.EyePosZ;
                boneAction.hasBindingSteps = misc.HasBindingSteps;
                boneAction.secondsPerTimeScale = misc.SecondsPerTimeScale;
                boneAction.recordedFromFile = misc.RecordedFromFile;
                // The names differ between file and object here,
                // SecondsPerTimeScaleOnSoundRecording to secondsPerTimeScaleOnRecording, and just
                // below SoundVolume to normalVolume.
                boneAction.secondsPerTimeScaleOnRecording = misc.SecondsPerTimeScaleOnSoundRecording;
                boneAction.normalVolume = misc.SoundVolume;
                boneAction.shadowScale = misc.ShadowScale;
                boneAction.isBrightenShadow = misc.IsBrightenShadow;
                boneAction.shadowTransparency = misc.ShadowTransparency;
                boneAction.reverseAttachingToCurve = misc.ReverseAttachingToCurve;
                boneAction.attachingToCurveUpVectorFixedOnCurveCharacter = misc.AttachingToCurveUpVectorFixedOnCurveCharacter;
                boneAction.nailingConstraintAppliedBeforeBindingConstriant = misc.NailingConstraintAppliedBeforeBindingConstriant;
                boneAction.hasFrameHavingConstraint = misc.HasFrameHavingConstraint;
                boneAction.hasFrameHavingNailingConstraint = misc.HasFrameHavingNailingConstraint;
            }
            #endregion

            #region frame steps
            // Each row is one key of one frame. Rows are grouped per frame into a FrameAction held
            // in frameActionsHashtable, keyed by the FrameDerived object itself.
            if (ads.frameStepTable != null && ads.frameStepTable.rows != null)
            {
                foreach (FrameStepTableRow row in ads.frameStepTable.rows)
                {
                    // The frame is resolved from its stored ID through dsCharacter. Rows whose
                    // frame is not found are dropped without error.
                    FrameDerived frame = GetFrameByID(row.FrameID, dsCharacter, character);
                    if (frame == null)
                    {
                        continue;
                    }
                    // The first row for a frame creates its FrameAction, and later rows for the
                    // same frame add to it.
                    FrameAction fa = (FrameAction)boneAction.frameActionsHashtable[frame];
                    if (fa == null)
                    {
                        fa = new FrameAction(boneAction, frame);
                        boneAction.frameActionsHashtable[frame] = fa;
                    }
                    // Each step gets its own BoneActionSettings, so two steps never share
                    // settings.
                    FrameActionStep step = new FrameActionStep();
                    step.parent = fa;
                    step.boneActionSettings = new BoneActionSettings();
                        step.timeScaleReading = row.TimeScaleReading;
                        step.softingStart = row.SoftingStart;
                        step.softingFinish = row.SoftingFinish;
                        step.smothStart = row.SmothStart;
                        step.smothFinish = row.SmothFinish;
                        step.softTf = row.SoftTf;
                        step.softTfm = row.SoftTfm;
                        step.softTr = row.SoftTr;
                        step.softTrm = row.SoftTrm;
                        step.isPinned = row.IsPinned;
                        step.isNailed = row.IsNailed;
                    // Without a stored matrix, combinedToBaseMatrix keeps the step's default
                    // value.
                    if (row.CombinedToBaseMatrix != null)
                    {
                        step.combinedToBaseMatrix = new LanlaNor.ReferenceMatrix(ToMatrix(row.CombinedToBaseMatrix));
                    }
                    // Focusing data is read only when a non-empty frame name is stored. In that
                    // case the character name is copied as is, and the axis only if present.
                    if (row.FocusingFrameName != null && row.FocusingFrameName != string.Empty)
                    {
                        step.focusingFrameName = row.FocusingFrameName;
                        step.focusingCharacterName = row.FocusingCharacterName;
                        if (row.ConstraintAxis != null)
                        {
                            step.constraintAxis = new ReferenceVector3(new Vector3(row.ConstraintAxis.X, row.ConstraintAxis.Y, row.ConstraintAxis.Z));
                        }
                    }
                    // the attached frame or curve is found by name once all characters are made
                    if (row.attachingInfo != null)
                    {
                        // Only names, a matrix and a curve position are kept here, and no frame or
                        // curve reference is resolved.
                        FrameActionStep.AttachingInfo attachingInfo = new FrameActionStep.AttachingInfo();
                        attachingInfo.attachingCharacterName = row.attachingInfo.attachingCharacterName;
                        attachingInfo.attchingFrameName = row.attachingInfo.attchingFrameName;
                        if (row.attachingInfo.attachingMatrix != null)
                        {
                            attachingInfo.attachingMatrix = new LanlaNor.ReferenceMatrix(ToMatrix(row.attachingInfo.attachingMatrix));
                        }
                        attachingInfo.attachingCurveCharacterName = row.attachingInfo.attachingCurveCharacterName;
                        attachingInfo.attachingCurvePos = row.attachingInfo.attachingCurvePos;
                        step.attachingInfo = attachingInfo;
                    }
                    BoneActionSettings setting = step.boneActionSettings;
                    // A missing or unknown style name keeps the style the new settings object
                    // started with.
                    if (row.Style != null && Enum.IsDefined(typeof(BoneActionSettings.BoneActionStyle), row.Style))
                    {
                        setting.style = (BoneActionSettings.BoneActionStyle)Enum.Parse(typeof(BoneActionSettings.BoneActionStyle), row.Style);
                    }
                    // the matrix was stored as scale, rotation and position
                    Quaternion q = new Quaternion(row.QuaternionX, row.QuaternionY, row.QuaternionZ, row.QuaternionW);
                    // Rebuilt as Scaling times (rotation with translation), which with Direct3D's
                    // row vectors scales first, then rotates, then moves. For example, scale
                    // (2,2,2), the identity quaternion and position (1,0,0) map the point (1,0,0)
                    // to (3,0,0).
                    Matrix m = Matrix.RotationQuaternion(q);
                    m.M41 = row.MatrixPosX;
                    m.M42 = row.MatrixPosY;
                    m.M43 = row.MatrixPosZ;
                    setting.matrix = Matrix.Scaling(row.MatScaleX, row.MatScaleY, row.MatScaleZ) * m;
                    setting.vScale = new Vector3(row.ScaleX, row.ScaleY, row.ScaleZ);
                    setting.vSwing = new Vector3(row.SwingX, row.SwingY, row.SwingZ);
                    setting.swingSpeed = row.SwingSpeed;
                    setting.spinSpeed = row.SpinSpeed;
                    setting.isSwingToSuitNextKey = row.IsSwingToSuitNextKey;
                    setting.isSpinToSuitNextKey = row.IsSpinToSuitNextKey;
                    setting.parentBoundaryAngle = row.ParentBoundaryAngle;
                    setting.oppositeParentBoundary = row.OppositeParentBoundary;
                    // Steps are appended in file order. SortStepsByTime runs once all frame tables
                    // are read.
                    fa.steps.Add(step);
                }
            }
            // This table only sets isStartAndEndMatrixTheSame, and only for frames that already
            // got steps above. A row for a frame with no steps is ignored.
            if (ads.frameActionTable != null && ads.frameActionTable.rows != null)
            {
                foreach (FrameActionTableRow row in ads.frameActionTable.rows)
                {
                    FrameDerived frame = GetFrameByID(row.FrameID, dsCharacter, character);
                    if (frame != null && boneAction.frameActionsHashtable[frame] != null)
                    {
                        ((FrameAction)boneAction.frameActionsHashtable[frame]).isStartAndEndMatrixTheSame = row.IsStartAndEndMatrixTheSame;
                    }
                }
            }
            // Sorting runs after all rows are in, so the order of the file does not matter. Pin
            // steps below match these steps by time reading, not by index.
            foreach (FrameAction fa in boneAction.frameActionsHashtable.Values)
            {
                fa.SortStepsByTime();
            }
            #endregion

            #region embedded frames and texture animation
            // The frames of this table, with unknown IDs dropped. framesInAnimation is replaced
            // only when the table exists.
            if (ads.embededFrameTable != null && ads.embededFrameTable.rows != null)
            {
                ArrayList framesInAnimation = new ArrayList();
                foreach (EmbededFrameTableRow row in ads.embededFrameTable.rows)
                {
                    FrameDerived frame = GetFrameByID(row.FrameID, dsCharacter, character);
                    if (frame != null)
                    {
                        framesInAnimation.Add(frame);
                    }
                }
                boneAction.framesInAnimation = (FrameDerived[])framesInAnimation.ToArray(typeof(FrameDerived));
            }
            // Both tables must be present. Each sub row joins its main row through MainID, a
            // nested scan whose cost is the number of main rows times the number of sub rows.
            if (ads.mainTextureAnimationTable != null && ads.mainTextureAnimationTable.rows != null
                && ads.subTextureAnimationTable != null && ads.subTextureAnimationTable.rows != null)
            {
                // An existing texture animation object is reused, and the settings below are added
                // to it.
                if (boneAction.textureAnimationObject == null)
                {
                    boneAction.textureAnimationObject = new TextureAnimationObject(boneAction);
                }
                foreach (MainTextureAnimationTableRow mainRow in ads.mainTextureAnimationTable.rows)
                {
                    foreach (SubTextureAnimationTableRow subRow in ads.subTextureAnimationTable.rows)
                    {
                        if (subRow.MainID == mainRow.ID)
                        {
                            // The texture container is looked up by its GUID through the graphic
                            // window and the character list.
                            TextureContainerCharacter txContainer = FindTextureContainer(graphicWindow, subRow.TxContainerGuid, dsCharacterList);
                            boneAction.textureAnimationObject.SetTextureAnimation(mainRow.MeshGuid, subRow.MeshContainerName, txContainer,
                                subRow.Brighten, subRow.OnMainLightSide, subRow.EffectStrength, subRow.Speed);
                        }
                    }
                }
            }
            #endregion

            #region pin frame steps
            // Pin steps name their frame instead of giving its ID. A row is skipped when the frame
            // is unknown or has no FrameAction, that is, when no frame steps were read for it.
            if (ads.pinFrameStepTable != null && ads.pinFrameStepTable.rows != null)
            {
                foreach (PinFrameStepTableRow row in ads.pinFrameStepTable.rows)
                {
                    FrameDerived frame = character.GetFrame(row.FrameName);
                    FrameAction fa = frame != null ? (FrameAction)boneAction.frameActionsHashtable[frame] : null;
                    if (fa == null)
                    {
                        continue;
                    }
                    PinFrameStep pinStep = new PinFrameStep();
                    // The pin step belongs to the action's single pin frame object, not to the
                    // frame's FrameAction.
                    pinStep.parent = boneAction.pinFrameObject;
                    pinStep.timeScaleReading = row.TimeScaleReading;
                    // Links to the frame step with an equal time reading. The loop does not break,
                    // so when two steps share a time, the last one in sorted order wins; with no
                    // match, frameActionStep keeps its default.
                    foreach (FrameActionStep fas in fa.steps)
                    {
                        if (fas.timeScaleReading == row.TimeScaleReading)
                        {
                            pinStep.frameActionStep = fas;
                        }
                    }
                    // Current pin frame combine-to-base matrix, element by element.
                    pinStep.currentPinFrameCombineToBaseMatrix.M11 = row.CurrentPinFrameCombineToBaseMatrixM11;
                    pinStep.currentPinFrameCombineToBaseMatrix.M12 = row.CurrentPinFrameCombineToBaseMatrixM12;
                    pinStep.currentPinFrameCombineToBaseMatrix.M13 = row.CurrentPinFrameCombineToBaseMatrixM13;
                    pinStep.currentPinFrameCombineToBaseMatrix.M14 = row.CurrentPinFrameCombineToBaseMatrixM14;
                    pinStep.currentPinFrameCombineToBaseMatrix.M21 = row.CurrentPinFrameCombineToBaseMatrixM21;
                    pinStep.currentPinFrameCombineToBaseMatrix.M22 = row.CurrentPinFrameCombineToBaseMatrixM22;
                    pinStep.currentPinFrameCombineToBaseMatrix.M23 = row.CurrentPinFrameCombineToBaseMatrixM23;
                    pinStep.currentPinFrameCombineToBaseMatrix.M24 = row.CurrentPinFrameCombineToBaseMatrixM24;
                    pinStep.currentPinFrameCombineToBaseMatrix.M31 = row.CurrentPinFrameCombineToBaseMatrixM31;
                    pinStep.currentPinFrameCombineToBaseMatrix.M32 = row.CurrentPinFrameCombineToBaseMatrixM32;
                    pinStep.currentPinFrameCombineToBaseMatrix.M33 = row.CurrentPinFrameCombineToBaseMatrixM33;
                    pinStep.currentPinFrameCombineToBaseMatrix.M34 = row.CurrentPinFrameCombineToBaseMatrixM34;
                    pinStep.currentPinFrameCombineToBaseMatrix.M41 = row.CurrentPinFrameCombineToBaseMatrixM41;
                    pinStep.currentPinFrameCombineToBaseMatrix.M42 = row.CurrentPinFrameCombineToBaseMatrixM42;
                    pinStep.currentPinFrameCombineToBaseMatrix.M43 = row.CurrentPinFrameCombineToBaseMatrixM43;
                    pinStep.currentPinFrameCombineToBaseMatrix.M44 = row.CurrentPinFrameCombineToBaseMatrixM44;
                    // Matrix of the previous pin step, restored the same way.
                    pinStep.prevPinFrameCombineToBaseMatrix.M11 = row.PrevPinFrameCombineToBaseMatrixM11;
                    pinStep.prevPinFrameCombineToBaseMatrix.M12 = row.PrevPinFrameCombineToBaseMatrixM12;
                    pinStep.prevPinFrameCombineToBaseMatrix.M13 = row.PrevPinFrameCombineToBaseMatrixM13;
                    pinStep.prevPinFrameCombineToBaseMatrix.M14 = row.PrevPinFrameCombineToBaseMatrixM14;
                    pinStep.prevPinFrameCombineToBaseMatrix.M21 = row.PrevPinFrameCombineToBaseMatrixM21;
                    pinStep.prevPinFrameCombineToBaseMatrix.M22 = row.PrevPinFrameCombineToBaseMatrixM22;
                    pinStep.prevPinFrameCombineToBaseMatrix.M23 = row.PrevPinFrameCombineToBaseMatrixM23;
                    pinStep.prevPinFrameCombineToBaseMatrix.M24 = row.PrevPinFrameCombineToBaseMatrixM24;
                    pinStep.prevPinFrameCombineToBaseMatrix.M31 = row.PrevPinFrameCombineToBaseMatrixM31;
                    pinStep.prevPinFrameCombineToBaseMatrix.M32 = row.PrevPinFrameCombineToBaseMatrixM32;
                    pinStep.prevPinFrameCombineToBaseMatrix.M33 = row.PrevPinFrameCombineToBaseMatrixM33;
                    pinStep.prevPinFrameCombineToBaseMatrix.M34 = row.PrevPinFrameCombineToBaseMatrixM34;
                    pinStep.prevPinFrameCombineToBaseMatrix.M41 = row.PrevPinFrameCombineToBaseMatrixM41;
                    pinStep.prevPinFrameCombineToBaseMatrix.M42 = row.PrevPinFrameCombineToBaseMatrixM42;
                    pinStep.prevPinFrameCombineToBaseMatrix.M43 = row.PrevPinFrameCombineToBaseMatrixM43;
                    pinStep.prevPinFrameCombineToBaseMatrix.M44 = row.PrevPinFrameCombineToBaseMatrixM44;
                    // Pin steps are appended in file order and not sorted here.
                    boneAction.pinFrameObject.steps.Add(pinStep);
                }
            }
            #endregion

            #region position steps
            // One BoneActionStep per row for the action's positionAction, appended in file order.
            if (ads.actionStepTable != null && ads.actionStepTable.rows != null)
            {
                foreach (ActionStepTableRow row in ads.actionStepTable.rows)
                {
                    BoneActionStep step = new BoneActionStep();
                    step.parent = boneAction.positionAction;
                    step.timeScaleReading = row.TimeScaleReading;
                    step.softingStart = row.SoftingStart;
                    step.softingFinish = row.SoftingFinish;
                    step.smothStart = row.SmothStart;
                    step.smothFinish = row.SmothFinish;
                    step.softTf = row.SoftTf;
                    step.softTfm = row.SoftTfm;
                    step.softTr = row.SoftTr;
                    step.softTrm = row.SoftTrm;
                    step.bodyScale = row.BodyScale;
                    step.visible = row.Visible;
                    step.canInheritParentScale = row.CanInheritParentScale;
                    step.curveAttachingPos = row.CurveAttachingPos;
                    step.curveAttachingPosLeadFrameCurrentStep = row.CurveAttachingPosLeadFrameCurrentStep;
                    step.curveAttachingPosLeadFramePrevStep = row.CurveAttachingPosLeadFramePrevStep;
                    step.curveAttachingWeight = row.CurveAttachingWeight;
                    // The step's static base matrix, element by element.
                    step.baseMatrixStatic.M11 = row.BaseMatM11;
                    step.baseMatrixStatic.M12 = row.BaseMatM12;
                    step.baseMatrixStatic.M13 = row.BaseMatM13;
                    step.baseMatrixStatic.M14 = row.BaseMatM14;
                    step.baseMatrixStatic.M21 = row.BaseMatM21;
                    step.baseMatrixStatic.M22 = row.BaseMatM22;
                    step.baseMatrixStatic.M23 = row.BaseMatM23;
                    step.baseMatrixStatic.M24 = row.BaseMatM24;
                    step.baseMatrixStatic.M31 = row.BaseMatM31;
                    step.baseMatrixStatic.M32 = row.BaseMatM32;
                    step.baseMatrixStatic.M33 = row.BaseMatM33;
                    step.baseMatrixStatic.M34 = row.BaseMatM34;
                    step.baseMatrixStatic.M41 = row.BaseMatM41;
                    step.baseMatrixStatic.M42 = row.BaseMatM42;
                    step.baseMatrixStatic.M43 = row.BaseMatM43;
                    step.baseMatrixStatic.M44 = row.BaseMatM44;
                    step.canChangeStepInAir = row.CanChangeStepInAir;
                    step.canBindToGroundNormal = row.CanBindToGroundNormal;
                    // Only the X and Z parts of the horizontal speed and the Y part of the
                    // vertical speed are stored. The other components keep their defaults.
                    step.speedH.X = row.SpeedHX;
                    step.speedH.Z = row.SpeedHZ;
                    step.speedV.Y = row.SpeedVY;
                    step.gravity = row.Gravity;
                    // An unknown or missing style keeps the step's initial style, as for frame
                    // settings.
                    if (row.Style != null && Enum.IsDefined(typeof(BoneActionStep.Style), row.Style))
                    {
                        step.style = (BoneActionStep.Style)Enum.Parse(typeof(BoneActionStep.Style), row.Style);
                    }
                    // attached frames are found by InitializeEngagedCharacters once all characters are made
                    if (row.AttachCharacterName != null && row.AttachCharacterName != string.Empty)
                    {
                        step.attachCharacterName = row.AttachCharacterName;
                        step.attachFrameName = row.AttachFrameName;
                    }
                    // Both string-constraint names must be non-null to be copied. An empty string
                    // still counts as given.
                    if (row.StringConstraintStartFrameName != null && row.StringConstraintEndFrameName != null)
                    {
                        step.stringConstraintStartFrameName = row.StringConstraintStartFrameName;
                        step.stringConstraintEndFrameName = row.StringConstraintEndFrameName;
                    }
                    // -1 means no binding frame. Any other ID that is not found also yields null
                    // through GetFrameByID.
                    step.firstBindingStartFrame = row.FirstBindingStartFrameID != -1 ? GetFrameByID(row.FirstBindingStartFrameID, dsCharacter, character) : null;
                    step.secondBindingStartFrame = row.SecondBindingStartFrameID != -1 ? GetFrameByID(row.SecondBindingStartFrameID, dsCharacter, character) : null;
                    step.thirdBindingStartFrame = row.ThirdBindingStartFrameID != -1 ? GetFrameByID(row.ThirdBindingStartFrameID, dsCharacter, character) : null;
                    boneAction.positionAction.steps.Add(step);
                }
            }
            // StepNo indexes positionAction.steps in file order, because the position steps are
            // sorted only after this table. For example, StepNo 2 refers to the third row of
            // actionStepTable, and an out-of-range StepNo is skipped.
            if (ads.attachFrameCombineMatrixTable != null && ads.attachFrameCombineMatrixTable.rows != null)
            {
                foreach (AttachFrameCombineMatrixTableRow row in ads.attachFrameCombineMatrixTable.rows)
                {
                    if (row.StepNo >= 0 && row.StepNo < boneAction.positionAction.steps.Count)
                    {
                        BoneActionStep step = (BoneActionStep)boneAction.positionAction.steps[row.StepNo];
                        // Both wrappers are created as identity and then overwritten in place
                        // through their matrix field. A step with no row here keeps its previous
                        // values.
                        step.attachFrameCombinedMatrix = new LanlaNor.ReferenceMatrix(Matrix.Identity);
                        step.attachFrameCombinedToBaseMatrix = new LanlaNor.ReferenceMatrix(Matrix.Identity);
                        step.attachFrameCombinedMatrix.matrix.M11 = row.AttachFrameCombinedMatrixM11;
                        step.attachFrameCombinedMatrix.matrix.M12 = row.AttachFrameCombinedMatrixM12;
                        step.attachFrameCombinedMatrix.matrix.M13 = row.AttachFrameCombinedMatrixM13;
                        step.attachFrameCombinedMatrix.matrix.M14 = row.AttachFrameCombinedMatrixM14;
                        step.attachFrameCombinedMatrix.matrix.M21 = row.AttachFrameCombinedMatrixM21;
                        step.attachFrameCombinedMatrix.matrix.M22 = row.AttachFrameCombinedMatrixM22;
                        step.attachFrameCombinedMatrix.matrix.M23 = row.AttachFrameCombinedMatrixM23;
                        step.attachFrameCombinedMatrix.matrix.M24 = row.AttachFrameCombinedMatrixM24;
                        step.attachFrameCombinedMatrix.matrix.M31 = row.AttachFrameCombinedMatrixM31;
                        step.attachFrameCombinedMatrix.matrix.M32 = row.AttachFrameCombinedMatrixM32;
                        step.attachFrameCombinedMatrix.matrix.M33 = row.AttachFrameCombinedMatrixM33;
                        step.attachFrameCombinedMatrix.matrix.M34 = row.AttachFrameCombinedMatrixM34;
                        step.attachFrameCombinedMatrix.matrix.M41 = row.AttachFrameCombinedMatrixM41;
                        step.attachFrameCombinedMatrix.matrix.M42 = row.AttachFrameCombinedMatrixM42;
                        step.attachFrameCombinedMatrix.matrix.M43 = row.AttachFrameCombinedMatrixM43;
                        step.attachFrameCombinedMatrix.matrix.M44 = row.AttachFrameCombinedMatrixM44;
                        step.attachFrameCombinedToBaseMatrix.matrix.M11 = row.AttachFrameCombinedToBaseMatrixM11;
                        step.attachFrameCombinedToBaseMatrix.matrix.M12 = row.AttachFrameCombinedToBaseMatrixM12;
                        step.attachFrameCombinedToBaseMatrix.matrix.M13 = row.AttachFrameCombinedToBaseMatrixM13;
                        step.attachFrameCombinedToBaseMatrix.matrix.M14 = row.AttachFrameCombinedToBaseMatrixM14;
                        step.attachFrameCombinedToBaseMatrix.matrix.M21 = row.AttachFrameCombinedToBaseMatrixM21;
                        step.attachFrameCombinedToBaseMatrix.matrix.M22 = row.AttachFrameCombinedToBaseMatrixM22;
                        step.attachFrameCombinedToBaseMatrix.matrix.M23 = row.AttachFrameCombinedToBaseMatrixM23;
                        step.attachFrameCombinedToBaseMatrix.matrix.M24 = row.AttachFrameCombinedToBaseMatrixM24;
                        step.attachFrameCombinedToBaseMatrix.matrix.M31 = row.AttachFrameCombinedToBaseMatrixM31;
                        step.attachFrameCombinedToBaseMatrix.matrix.M32 = row.AttachFrameCombinedToBaseMatrixM32;
                        step.attachFrameCombinedToBaseMatrix.matrix.M33 = row.AttachFrameCombinedToBaseMatrixM33;
                        step.attachFrameCombinedToBaseMatrix.matrix.M34 = row.AttachFrameCombinedToBaseMatrixM34;
                        step.attachFrameCombinedToBaseMatrix.matrix.M41 = row.AttachFrameCombinedToBaseMatrixM41;
                        step.attachFrameCombinedToBaseMatrix.matrix.M42 = row.AttachFrameCombinedToBaseMatrixM42;
                        step.attachFrameCombinedToBaseMatrix.matrix.M43 = row.AttachFrameCombinedToBaseMatrixM43;
                        step.attachFrameCombinedToBaseMatrix.matrix.M44 = row.AttachFrameCombinedToBaseMatrixM44;
                    }
                }
            }
            // Free fall groups store step numbers as they are read, with start, end and highest
            // step each kept as given.
            if (ads.freeFallGroupTable != null && ads.freeFallGroupTable.rows != null)
            {
                foreach (FreeFallGroupTableRow row in ads.freeFallGroupTable.rows)
                {
                    FreeFallGroup freeFallGroup = new FreeFallGroup();
                    freeFallGroup.startStepNo = row.StartStepNo;
                    freeFallGroup.endStepNo = row.EndStepNo;
                    freeFallGroup.highestStepNo = row.HighestStepNo;
                    boneAction.positionAction.freeFallGroups.Add(freeFallGroup);
                }
            }
            // Sorted once every position table has been read, so the step numbers above were
            // applied to the unsorted list.
            boneAction.positionAction.SortStepsByTime();
            #endregion

            #region glow steps
            // An EffectCharacter gets no glow steps, even when the table holds rows.
            if (ads.glowStepTable != null && ads.glowStepTable.rows != null && !(character is EffectCharacter))
            {
                foreach (GlowStepTableRow row in ads.glowStepTable.rows)
                {
                    // A GlowColorA of -1 means no color, giving Color.Empty. Any other alpha, and
                    // each of R, G and B, must lie in 0 to 255, or Color.FromArgb throws
                    // ArgumentException.
                    GlowEffectStep glowEffectStep = new GlowEffectStep(boneAction.effectObject, row.TimeScaleReading,
                        row.GlowColorA != -1 ? Color.FromArgb(row.GlowColorA, row.GlowColorR, row.GlowColorG, row.GlowColorB) : Color.Empty,
                        row.GlowSize, row.IsGlowEffectBright);
                    glowEffectStep.timeScaleReading = row.TimeScaleReading;
                    glowEffectStep.softingStart = row.SoftingStart;
                    glowEffectStep.softingFinish = row.SoftingFinish;
                    glowEffectStep.smothStart = row.SmothStart;
                    glowEffectStep.smothFinish = row.SmothFinish;
                    glowEffectStep.softTf = row.SoftTf;
                    glowEffectStep.softTfm = row.SoftTfm;
                    glowEffectStep.softTr = row.SoftTr;
                    glowEffectStep.softTrm = row.SoftTrm;
                    glowEffectStep.glowSize = row.GlowSize;
                    glowEffectStep.isGlowEffectBright = row.IsGlowEffectBright;
                    boneAction.effectObject.steps.Add(glowEffectStep);
                }
            }
            #endregion

            #region sound
            // timeMarks is always a new, non-null list, even when the file has no time marks.
            boneAction.timeMarks = new ArrayList();
            if (ads.soundTimeMarkTable != null && ads.soundTimeMarkTable.rows != null)
            {
                foreach (SoundTimeMarkTableRow row in ads.soundTimeMarkTable.rows)
                {
                    // Background marks are left out of timeMarks. Only the remaining ones count
                    // toward the sound check below.
                    if (!row.BackGround)
                    {
                        boneAction.timeMarks.Add(new TimeMark(row.TimeScaleReading, row.On));
                    }
                }
            }
            // After the next check, effectInfos is never null. A missing table or a null result
            // becomes an empty list.
            boneAction.effectInfos = ads.soundEffectTable != null ? GetSoundEffectInfosFromDataSet(ads.soundEffectTable, false) : null;
            if (boneAction.effectInfos == null)
            {
                boneAction.effectInfos = new ArrayList();
            }
            // The sound is loaded only when requested, when a manager is given and when at least
            // one non-background time mark exists.
            if (createSoundStream && soundManager != null && boneAction.timeMarks.Count > 0)
            {
                // For example, character 12 with action 5 reads
                // soundFilePath\Character_12\Sound\5.wav.
                string soundFile = SoundManager.soundFilePath + "\\Character_" + character.characterID + "\\Sound\\" + actionID + ".wav";
                if (File.Exists(soundFile))
                {
                    // The whole file is read into memory. The stream stays on the action next to
                    // the buffer made from it, and a missing file leaves both unset.
                    boneAction.soundStream = new MemoryStream(File.ReadAllBytes(soundFile));
                    boneAction.secondaryBuffer = soundManager.CreateSoundBufferFromMemoryStream(boneAction.soundStream, boneAction.effectInfos);
                }
            }
            #endregion

            // The character's special data is applied last, after every table above has filled
            // boneAction. The three out values are not used here.
            if (misc != null && misc.SpecialData != null && misc.SpecialData.Length > 0)
            {
                IUseTexcturePack txUser;
                string txCharacterGuid;
                string txMeshGuid;
                character.SetSpecialAnimationData(new MemoryStream(misc.SpecialData), boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
            }
            return boneAction;
        }

        /// <summary>
        /// Gives the holder its character: the body out of the source file and the textures out
        /// of the media file, loaded on the window's device; one skin material per texture.
        /// </summary>
        private static void InitializeCharacterHolder(BaseGraphicWindow graphicWindow, BaseCharacterHolder characterHolder, string characterName,
            CharacterSourceFile sourceFile, CharacterMediaFile mediaFile, DataTable frameTable, int characterID)
        {
            // Built directly as a StandardCharacter with type "StandardObject", not through
            // FindCharacterClass. Its design-mode argument is false and its modifying argument is
            // true.
            Character character = new StandardCharacter(characterID, maxNameLength, null, false, characterName, "StandardObject", null, null,
                false, null, null, graphicWindow, false, true);
            // With no stored bytes, xFileStream is null.
            character.xFileStream = sourceFile.xFileBytes != null ? new MemoryStream(sourceFile.xFileBytes) : null;
            if (mediaFile != null)
            {
                // One entry per texture. Null bytes stay as null entries, so indexes stay aligned
                // with the file names and alpha states assigned next.
                ArrayList textureStreams = new ArrayList();
                foreach (byte[] bytes in mediaFile.arBytes)
                {
                    textureStreams.Add(bytes != null ? new MemoryStream(bytes) : null);
                }
                character.textureStreams = textureStreams;
                character.textureFileNames_FromSourceFile = mediaFile.arTexturFileNames;
                character.textureAlphaStates = mediaFile.arTextureAlphaState;
            }
            // A failed load throws before the holder is touched, so the holder keeps its old
            // character.
            if (!character.InitializeCharacter(graphicWindow.device))
            {
                throw new Exception("The model of " + characterName + " cannot be loaded.");
            }
            // The holder's character, ID and name are set only after a successful load.
            characterHolder.CharacterObject = character;
            characterHolder.characterID = characterID;
            characterHolder.genericName = characterName;

            // one component per mesh, its polygons carrying the skin material of their attribute
            Hashtable skinMaterials = new Hashtable();
            // Walks every frame and every mesh container chained on it, so a frame with several
            // meshes yields several components.
            foreach (FrameDerived frame in character.allFrames)
            {
                for (MeshContainer meshContainer = frame.MeshContainer; meshContainer != null; meshContainer = meshContainer.NextContainer)
                {
                    Mesh mesh = meshContainer.MeshData.Mesh;
                    // Null or faceless meshes produce no component.
                    if (mesh == null || mesh.NumberFaces == 0)
                    {
                        continue;
                    }
                    // The clone is converted to PositionNormalTextured so its vertices can be read
                    // as that struct. The clone is disposed after reading, and the original mesh
                    // is not locked.
                    Mesh tempMesh = mesh.Clone(mesh.Options.Value, CustomVertex.PositionNormalTextured.Format, graphicWindow.device);
                    // Unlocked right after reading. From here on, the positions, normals and
                    // texture coordinates come from verts.
                    CustomVertex.PositionNormalTextured[] verts = (CustomVertex.PositionNormalTextured[])tempMesh.LockVertexBuffer(
                        typeof(CustomVertex.PositionNormalTextured), LockFlags.None, tempMesh.NumberVertices);
                    tempMesh.UnlockVertexBuffer();
                    // Three indices per face, read as a triangle list.
                    int[] indices = new int[tempMesh.NumberFaces * 3];
                    // The index format follows the mesh's Use32Bit flag.
                    if ((tempMesh.Options.Value & MeshFlags.Use32Bit) != 0)
                    {
                        Array.Copy((int[])tempMesh.LockIndexBuffer(typeof(int), LockFlags.None, indices.Length), indices, indices.Length);
                    }
                    else
                    {
                        short[] source = (short[])tempMesh.LockIndexBuffer(typeof(short), LockFlags.None, indices.Length);
                        for (int i = 0; i < indices.Length; i++)
                        {
                            // The ushort cast keeps 16-bit indices above 32767 positive. For
                            // example, a stored short of -1 becomes 65535, not -1.
                            indices[i] = (ushort)source[i];
                        }
                    }
                    tempMesh.UnlockIndexBuffer();
                    // One attribute per face, used below to choose that face's material.
                    int[] attributes = tempMesh.LockAttributeBuffer(LockFlags.None);
                    tempMesh.UnlockAttributeBuffer(attributes);
                    tempMesh.Dispose();

                    Vector3[] points = new Vector3[verts.Length];
                    Vector3[] normals = new Vector3[verts.Length];
                    float[] us = new float[verts.Length];
                    float[] vs = new float[verts.Length];
                    // Splits each vertex into the separate arrays the component builder takes.
                    for (int i = 0; i < verts.Length; i++)
                    {
                        points[i] = verts[i].GetPosition();
                        normals[i] = verts[i].GetNormal();
                        us[i] = verts[i].Tu;
                        vs[i] = verts[i].Tv;
                    }
                    BaseComponent component = new BaseComponent();
                    int[] polyIndices;
                    // polyIndices maps each face to a polygon of the component. A negative entry
                    // means the face got no polygon and is skipped below.
                    BaseComponent.ConstructComponentGeometryContent(component, points, normals, us, vs, indices, out polyIndices);

                    ExtendedMaterial[] materials = meshContainer.GetMaterials();
                    for (int face = 0; face < polyIndices.Length; face++)
                    {
                        // Missing attribute data makes every face use attribute 0.
                        int attribute = attributes != null && face < attributes.Length ? attributes[face] : 0;
                        // Faces without a polygon, or whose attribute has no material, get no skin
                        // material.
                        if (polyIndices[face] < 0 || attribute >= materials.Length)
                        {
                            continue;
                        }
                        string textureFileName = materials[attribute].TextureFilename;
                        // One SkinMaterial per pair of mesh container and attribute. For example,
                        // a container hashing to 41 with attribute 2 uses key "41_2", shared by
                        // all its faces with that attribute.
                        string key = meshContainer.GetHashCode() + "_" + attribute;
                        SkinMaterial skinMaterial = (SkinMaterial)skinMaterials[key];
                        if (skinMaterial == null)
                        {
                            // Names run mtr_0, mtr_1 and so on in creation order across the whole
                            // character, since the table spans all frames.
                            skinMaterial = new SkinMaterial("mtr_" + skinMaterials.Count);
                            skinMaterial.material = materials[attribute].Material3D;
                            skinMaterial.fileNameOnSource = textureFileName;
                            skinMaterial.fileNameOnObject = textureFileName;
                            skinMaterials[key] = skinMaterial;
                            characterHolder.skinMaterials.Add(skinMaterial);
                        }
                        ((BasePolygon)component.polys[polyIndices[face]]).skinMaterial = skinMaterial;
                    }
                    // Smoothing groups are assigned only after every polygon of the component
                    // exists.
                    foreach (BaseVertex vertex in component.vertices)
                    {
                        BaseVertex.AssignAttachingSmoothGroup(vertex);
                    }

                    // the skin's bone offsets, which a character loaded for modifying is not given,
                    // and each mesh vertex's bones and weights on the vertices of its corners
                    if (meshContainer.SkinInformation != null)
                    {
                        // One offset matrix per bone of the skin.
                        Matrix[] offsetMatrices = new Matrix[meshContainer.SkinInformation.NumberBones];
                        ArrayList[] boneIndices = new ArrayList[verts.Length];
                        ArrayList[] weights = new ArrayList[verts.Length];
                        for (int i = 0; i < verts.Length; i++)
                        {
                            boneIndices[i] = new ArrayList();
                            weights[i] = new ArrayList();
                        }
                        // Inverts per-bone influences into per-vertex lists. For example, bone 3
                        // touching vertices 10 and 12 with weights 0.4 and 1.0 adds 3 to both
                        // vertices' bone lists and the matching weight to each weight list.
                        for (int i = 0; i < offsetMatrices.Length; i++)
                        {
                            offsetMatrices[i] = meshContainer.SkinInformation.GetBoneOffsetMatrix(i);
                            BoneInfluences influences = meshContainer.SkinInformation.GetBoneInfluence(i);
                            int[] vertexIndices = influences.GetVertices();
                            float[] vertexWeights = influences.GetWeights();
                            for (int j = 0; j < vertexIndices.Length; j++)
                            {
                                // Vertex indices from the influences must be below verts.Length,
                                // since the lists were sized from the vertex count.
                                boneIndices[vertexIndices[j]].Add(i);
                                weights[vertexIndices[j]].Add(vertexWeights[j]);
                            }
                        }
                        ((MeshContainerDerived)meshContainer).SetOffsetMatrices(offsetMatrices);
                        // Each corner of each kept triangle takes the bones and weights of its
                        // mesh vertex. For example, face 4, corner 1 reads indices[13].
                        for (int face = 0; face < polyIndices.Length; face++)
                        {
                            for (int corner = 0; polyIndices[face] >= 0 && corner < 3; corner++)
                            {
                                BaseVertex.ApplySkinWeight(((BasePolygon)component.polys[polyIndices[face]]).vertices[corner],
                                    boneIndices[indices[3 * face + corner]], weights[indices[3 * face + corner]]);
                            }
                        }
                    }
                    // The component is linked to its holder and frame and named after the frame,
                    // so components from one frame share a name.
                    characterHolder.components.Add(component);
                    component.characterHolder = characterHolder;
                    component.frame = frame;
                    component.Name = frame.Name;
                }
            }
        }

        /// <summary>
        /// The files a holder is stored in: its frame hierarchy written as an .x file (source file)
        /// and the textures of its skin materials (media file).
        /// </summary>
        private static void CreateCharacterHolderSourceFile(BaseCharacterHolder characterHolder, out CharacterSourceFile sourceFile, out CharacterMediaFile mediaFile)
        {
            // The model info objects are created empty here, and only xFileBytes is filled below.
            sourceFile = new CharacterSourceFile();
            sourceFile.modelInfo = new ModelInfo();
            sourceFile.modelInfo.modelMiscInfo = new ModelMiscInfo();
            Character character = characterHolder.CharacterObject;
            // the meshes are built from the components with their materials, as for an .x export
            characterHolder.exporting = true;
            characterHolder.exportingToXNew = true;
            characterHolder.exportTexture = true;
            foreach (BaseComponent component in characterHolder.components)
            {
                // Normals are taken before UpdateMesh and put back after it, so the rebuilt meshes
                // keep the components' existing normals.
                ArrayList existingNormals = component.RetrieveNormals();
                component.UpdateMesh(character.graphicWindow);
                component.ApplyNormals(existingNormals);
            }
            // The hierarchy is written to a temporary file and read back as bytes.
            string tempFileName = CreateTemperaryTextureFileName();
            try
            {
                // Written in the text .x format, starting from the character's root frame.
                SaveHierarchyToXFile(character.graphicWindow.device, tempFileName, character.frameRoot, XFileFormat.Text, null);
                sourceFile.xFileBytes = File.ReadAllBytes(tempFileName);
            }
            finally
            {
                // A failed delete is ignored, so it neither fails a save that worked nor replaces
                // an exception thrown by the save.
                try
                {
                    File.Delete(tempFileName);
                }
                catch
                {
                }
            }

            // Only materials that produce bytes are stored. The three lists grow together, so
            // equal indexes describe one texture.
            mediaFile = new CharacterMediaFile();
            foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
            {
                // alphaState starts false for each material and is passed by ref, so the value
                // stored is whatever GetSkinMaterialFileBytes leaves in it.
                bool alphaState = false;
                byte[] bytes;
                bool useTexture;
                GetSkinMaterialFileBytes(skinMaterial, characterHolder.characterID, characterHolder.meshID, ref alphaState, out bytes, out useTexture);
                if (bytes != null)
                {
                    // Stored under fileNameOnObject, which InitializeCharacterHolder sets to the
                    // material's texture file name.
                    mediaFile.arTexturFileNames.Add(skinMaterial.fileNameOnObject);
                    mediaFile.arBytes.Add(bytes);
                    mediaFile.arTextureAlphaState.Add(alphaState);
                }
            }
        }
    }
}
