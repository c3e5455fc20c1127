/*
 * Converts character models and animations between the program's own left-handed data and other
 * axis and handedness conventions. GetConvertMatrix supplies the axis-swap matrix that the matrix
 * and vector conversions and ConvertToRightHandedSpace build on. RetrieveAnimationFromBoneAction
 * samples a bone action into a DirectX KeyframedAnimationSet and removes keys that barely change.
 * CreateExportingData and CreateAnimationCharacter prepare characters for export, the latter by
 * writing a temporary binary .x file and importing it again. Binary stream readers and a
 * float-to-text trimmer support file parsing and writing, and the static settings fields are
 * shared by every caller in the process.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using LanlaNor.FileManagerTwoPointOne;

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {
        /// <summary>
        /// Static, so one settings object of each kind is shared across the whole process rather
        /// than held per converter instance.
        /// </summary>
        public static ColladaUserCustomSettings colladaUserCustomSettings;
        public static MD5UserCustomSettings md5UserCustomSettings;
        public static SMDUserCustomSettings smdUserCustomSettings;
        public static SceneExportUserCustomSettings sceneExportUserCustomSettings;

        /// <summary>
        /// Set only by the constructor; the static methods take their own window argument instead
        /// of using this field.
        /// </summary>
        private BaseGraphicWindow graphicWindow;
        /// <summary>
        /// create convert matrix
        /// </summary>
        /// <param name="upAxisType">up axis type</param>
        /// <returns></returns>
        public static Matrix GetConvertMatrix(UpAxisType upAxisType)
        {
            // Starting from identity means an enum value that matches no case returns identity,
            // and the fourth row and column stay identity for every case.
            Matrix matrix = Matrix.Identity;

            switch (upAxisType)
            {
                // Swaps the X and Y axes: as a DirectX row vector, (1,0,0) times this matrix gives
                // (0,1,0), so source X becomes Y.
                case UpAxisType.X_UP:

                    matrix.M11 = 0.0f;
                    matrix.M12 = 1.0f;
                    matrix.M13 = 0.0f;

                    matrix.M21 = 1.0f;
                    matrix.M22 = 0.0f;
                    matrix.M23 = 0.0f;

                    matrix.M31 = 0.0f;
                    matrix.M32 = 0.0f;
                    matrix.M33 = +1.0f;

                    break;

                // Keeps X and Y and flips Z: (0,0,1) becomes (0,0,-1).
                case UpAxisType.Y_UP:

                    matrix.M11 = 1.0f;
                    matrix.M12 = 0.0f;
                    matrix.M13 = 0.0f;

                    matrix.M21 = 0.0f;
                    matrix.M22 = 1.0f;
                    matrix.M23 = 0.0f;

                    matrix.M31 = 0.0f;
                    matrix.M32 = 0.0f;
                    matrix.M33 = -1.0f;
                    break;

                // Swaps Y and Z: (0,0,1) times this matrix gives (0,1,0), so a source Z-up vector
                // points along Y.
                case UpAxisType.Z_UP:

                    matrix.M11 = 1.0f;
                    matrix.M12 = 0.0f;
                    matrix.M13 = 0.0f;

                    matrix.M21 = 0.0f;
                    matrix.M22 = 0.0f;
                    matrix.M23 = 1.0f;

                    matrix.M31 = 0.0f;
                    matrix.M32 = 1.0f;
                    matrix.M33 = 0.0f;

                    break;
            }

            // Each of the three case matrices is a swap or a single sign flip, so it is its own
            // inverse and Matrix.Invert returns the same values.
            return matrix;
        }

        public static string RegulateNameStringForXExport(string name, ArrayList existingNames)
        {
            // Invalid characters are stripped first, so both the reserved-word check and the
            // uniqueness check see the cleaned name.
            name = My3DUtil.RemoveInvalidTextCharactersInName(name);

            // regulate name
            ArrayList reservedNames = new ArrayList();
            reservedNames.Add("ARRAY");
            reservedNames.Add("BINARY");
            reservedNames.Add("BINARY_RESOURCE");
            reservedNames.Add("CHAR");
            reservedNames.Add("CSTRING");
            reservedNames.Add("DOUBLE");
            reservedNames.Add("DWORD");
            reservedNames.Add("FLOAT");
            reservedNames.Add("SDWORD");
            reservedNames.Add("STRING");
            reservedNames.Add("SWORD");
            reservedNames.Add("TEMPLATE");
            reservedNames.Add("UCHAR");
            reservedNames.Add("ULONGLONG");
            reservedNames.Add("UNICODE");
            reservedNames.Add("WORD");
            // The comparison ignores case, so "Float" becomes "Float_1". After the suffix is added
            // the name matches no later entry, so it is added at most once.
            foreach (string aReservedName in reservedNames)
            {
                if (String.Compare(name, aReservedName, true) == 0)
                {
                    name += "_1";
                }
            }
            // existingNames is changed in place; a caller reusing one list across many calls gets
            // names unique across all of them, in call order.
            name = My3DUtil.GetUniqueName(existingNames, name);
            existingNames.Add(name);
            return name;
        }

        private static Hashtable BuildFrameLinkTableBTWTwoCharacters(string animationName, Character characterA, Character characterB, BaseGraphicWindow graphicWindow)
        {
            // build the default matching data here                 
            ArrayList namesA, namesB;
            // Loads the stored frame name pairs for these two character IDs, used as the dialog's
            // starting match.
            ModelFormatConverter.CharacterNamePareManager.GetCharacterNamePare(characterA.characterID, characterB.characterID, out namesA, out namesB);
            // Character B and its names are passed before A. ShowDialog is modal, so the method
            // waits here until the user closes the form.
            CharacterFrameMatchingForm characterFrameMatchingForm = new CharacterFrameMatchingForm(animationName, characterB, characterA, namesB, namesA, graphicWindow, null);
            characterFrameMatchingForm.ShowDialog();
            // The pairs are saved only when the user changed the pattern and at least one match
            // remains, so an emptied table never replaces the stored pairs.
            if (characterFrameMatchingForm.matchPatternChanged)
            {
                if (characterFrameMatchingForm.frameSource_frame_table.Keys.Count > 0)
                    ModelFormatConverter.CharacterNamePareManager.WriteCharacterNamePareUnit(characterA, characterB, characterFrameMatchingForm.frameNamesSource, characterFrameMatchingForm.frameNames);
            }
            // The form's table is returned whether or not anything changed or was saved.
            return characterFrameMatchingForm.frameSource_frame_table;
        }

        public static Hashtable BuildFrameLinkTableBTWTwoIdeticalCharacters(Character characterA, Character characterB)
        {// build the default matching data here                 
            // Public entry point: creates the table and starts the parallel walk at both root
            // frames.
            Hashtable frameA_frameB_table = new Hashtable();
            BuildFrameLinkTableBTWTwoIdeticalCharacters(characterA.frameRoot, characterB.frameRoot, frameA_frameB_table);
            return frameA_frameB_table;
        }

        private static void BuildFrameLinkTableBTWTwoIdeticalCharacters(FrameDerived frameA, FrameDerived frameB, Hashtable frameA_frameB_table)
        {            
            // Walks both trees together through first-child and sibling links, mapping each frame
            // of A to the frame of B at the same position. Where only one tree has a child or
            // sibling, that branch is skipped in both, so extra frames in the larger tree stay
            // unmapped. Recursion also follows sibling chains, so stack depth grows with the
            // number of siblings.
            frameA_frameB_table[frameA] = frameB;

            if (frameA.FrameFirstChild != null && frameB.FrameFirstChild != null)
            {
                BuildFrameLinkTableBTWTwoIdeticalCharacters((FrameDerived)frameA.FrameFirstChild, (FrameDerived)frameB.FrameFirstChild, frameA_frameB_table);
            }

            if (frameA.FrameSibling != null && frameB.FrameSibling != null)
            {
                BuildFrameLinkTableBTWTwoIdeticalCharacters((FrameDerived)frameA.FrameSibling, (FrameDerived)frameB.FrameSibling, frameA_frameB_table);
            }
        }

        public static KeyframedAnimationSet RetrieveAnimationFromBoneAction(Character character, ref Character animationCharacter,
            string animationSetName, int actionID, string actionTypeName, string actionGroupName, string actionName,
                                                                            int playbackTypeIndex, int keysPerScale,
            bool dynamicPosition, float ticksPerSecond, Hashtable frame_name_table, bool productRegistered, BaseGraphicWindow graphicWindow, ModelFormatConverter.AnimationSampler.AnimationSet modelAniSet)
        {            
            // A default set is built from the character IDs and the given action details only when
            // none is passed; with a passed set, actionID and the name arguments are not used.
            if (modelAniSet == null)
            {
                modelAniSet = new AnimationSampler.AnimationSet(character.characterID, character.meshID, actionID, actionTypeName,
                actionGroupName, actionName, animationSetName, dynamicPosition, keysPerScale,
                playbackTypeIndex);
            }

            // here we have known the capital character and source character
            AnimationSampler animationSampler = new AnimationSampler( productRegistered, graphicWindow, character, modelAniSet, true, Matrix.Identity);

            try
            {
                // SampleData fills framePoseInfoHolderTable and sets animationCharacter through
                // the ref. If it yields no holders, the method falls through and returns null.
                animationSampler.SampleData(ref animationCharacter);
                if (animationSampler.framePoseInfoHolderTable.Keys.Count > 0)
                {
                    // The animation count equals the number of sampled frames, one
                    // RegisterAnimationKeys call per holder below.
                    KeyframedAnimationSet keyframedAnimationSet = new KeyframedAnimationSet(animationSetName, ticksPerSecond, (PlaybackType)playbackTypeIndex, animationSampler.framePoseInfoHolderTable.Keys.Count, null);
                    foreach (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder in animationSampler.framePoseInfoHolderTable.Values)
                    {
                        FrameDerived frame = framePoseInfoHolder.frame;
                        KeyVector3[] scaleKeyArray = new KeyVector3[framePoseInfoHolder.FramePoseInfos.Count];
                        KeyQuaternion[] rotationKeyArray = new KeyQuaternion[framePoseInfoHolder.FramePoseInfos.Count];
                        KeyVector3[] translationKeyArray = new KeyVector3[framePoseInfoHolder.FramePoseInfos.Count];
                        for (int framePoseInfoIndex = 0; framePoseInfoIndex < framePoseInfoHolder.FramePoseInfos.Count; framePoseInfoIndex++)
                        {
                            ModelFormatConverter.AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo = (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder.FramePoseInfo)framePoseInfoHolder.FramePoseInfos[framePoseInfoIndex];
                            // Sample times are turned into ticks: a pose at 0.5 with
                            // ticksPerSecond 4800 gets key time 2400.
                            float time = framePoseInfo.time * ticksPerSecond;
                            scaleKeyArray[framePoseInfoIndex].Time = time;
                            rotationKeyArray[framePoseInfoIndex].Time = time;
                            translationKeyArray[framePoseInfoIndex].Time = time;

                            // Only the X components of the animation scale and the parent scale
                            // form the ratio, which then multiplies vScaleMatrix. For example, 2
                            // over 1 doubles it.
                            scaleKeyArray[framePoseInfoIndex].Value = framePoseInfo.vScaleAnimation.X / framePoseInfo.vScaleAnimationParent.X * framePoseInfo.vScaleMatrix;
                            rotationKeyArray[framePoseInfoIndex].Value = framePoseInfo.quaternion;
                            translationKeyArray[framePoseInfoIndex].Value = framePoseInfo.translate;
                        }
                        // Culling runs after each array is fully filled. The first and last keys
                        // are always kept, so every registered animation keeps at least its end
                        // keys.
                        scaleKeyArray = CullVector3Keys(scaleKeyArray);
                        rotationKeyArray = CullRotationKeys(rotationKeyArray);
                        translationKeyArray = CullVector3Keys(translationKeyArray);
                        // frame_name_table maps each FrameDerived to its export name. A frame
                        // missing from the table is registered with a null name.
                        keyframedAnimationSet.RegisterAnimationKeys((string)frame_name_table[frame], scaleKeyArray, rotationKeyArray, translationKeyArray);
                    }
                    return keyframedAnimationSet;
                }
            }
            catch (Exception exception)
            {
                // Any exception yields a null result. The text is shown only in debug mode.
                if (graphicWindow.Debuging)
                {
                    MessageBox.Show(exception.ToString());
                }
            }
            return null;
        }

        private static KeyVector3[] CullVector3Keys(KeyVector3[] keys)
        {
            // Removes an interior key when it and both neighbours differ by less than 1e-6 on
            // every component, meaning the value is effectively constant there.
            float errorTolerance = 0.000001f;
            ArrayList removeIDArray = new ArrayList();
            // Arrays shorter than three keys run no iterations and are returned unchanged.
            for (int keyIndex = 1; keyIndex < keys.Length - 1; keyIndex++)
            {
                Vector3 previousVector = keys[keyIndex - 1].Value;
                Vector3 currentVector = keys[keyIndex].Value;
                Vector3 nextVector = keys[keyIndex + 1].Value;
                // Neighbours come from the original array, not the culled one. Values 1,1,1,1 mark
                // indexes 1 and 2, leaving two keys; a change of 0.5 per key marks nothing.
                float error = Vector3Difference(previousVector, currentVector, nextVector);
                if (error < errorTolerance)
                {
                    removeIDArray.Add(keyIndex);
                }
            }

            // Rebuilds the array in the original order, skipping the marked indexes; when nothing
            // is marked the same array is returned.
            if (removeIDArray.Count > 0)
            {
                ArrayList remainningKeys = new ArrayList();
                for (int keyIndex = 0; keyIndex < keys.Length; keyIndex++)
                {
                    bool remove = false;
                    foreach (int key in removeIDArray)
                    {
                        if (keyIndex == key)
                        {
                            remove = true;
                            break;
                        }
                    }
                    if (!remove)
                    {
                        remainningKeys.Add(keys[keyIndex]);
                    }
                }

                // Reconstruct the keys
                keys = new KeyVector3[remainningKeys.Count];
                for (int keyIndex = 0; keyIndex < remainningKeys.Count; keyIndex++)
                {
                    keys[keyIndex] = (KeyVector3)remainningKeys[keyIndex];
                }
            }
            return keys;
        }

        private static float Vector3Difference(Vector3 vL, Vector3 vM, Vector3 vR)
        {
            // Returns the largest spread of any one component across the three vectors. For
            // (0,0,0),(0,0.5,0),(0,1,0) the Y spread is 1, so a steady linear ramp is not culled.
            float fDistLX = MaxFloatDifference(vL.X, vM.X, vR.X);
            float fDistLY = MaxFloatDifference(vL.Y, vM.Y, vR.Y);
            float fDistLZ = MaxFloatDifference(vL.Z, vM.Z, vR.Z);

            float fMaxError = System.Math.Max(fDistLX,
                System.Math.Max(fDistLY, fDistLZ));

            return fMaxError;
        }

        private static float MaxFloatDifference(float fL, float fM, float fR)
        {
            // The largest of the three pairwise absolute differences, which equals the maximum
            // minus the minimum of the three values.
            float fLeft2MiddleDiff = System.Math.Abs(fL - fM);
            float fMiddle2RightDiff = System.Math.Abs(fR - fM);
            float fLeft2RightDiff = System.Math.Abs(fL - fR);

            return System.Math.Max(fLeft2MiddleDiff, System.Math.Max(fLeft2RightDiff, fMiddle2RightDiff));
        }
        private static KeyQuaternion[] CullRotationKeys(KeyQuaternion[] keys)
        {
            // Same culling rule as CullVector3Keys, applied to each quaternion's axis and angle
            // instead of to the quaternion's components.
            float errorTolerance = 0.000001f;
            ArrayList removeIDArray = new ArrayList();
            for (int keyIndex = 1; keyIndex < keys.Length - 1; keyIndex++)
            {
                Vector3 previousVector3 = Vector3.Empty;
                float previousfloat = 0;
                // Each interior key is converted up to three times, once for each window it falls
                // in. The conversion writes into the ref axis and angle.
                My3DUtil.QuaternionToAxisAngle(keys[keyIndex - 1].Value, ref previousVector3, ref previousfloat);
                Vector3 currentVector3 = Vector3.Empty;
                float currentfloat = 0;
                My3DUtil.QuaternionToAxisAngle(keys[keyIndex].Value, ref currentVector3, ref currentfloat);

                Vector3 nextVector3 = Vector3.Empty;
                float nextfloat = 0;
                My3DUtil.QuaternionToAxisAngle(keys[keyIndex + 1].Value, ref nextVector3, ref nextfloat);

                // Get the axis error
                float axisError = Vector3Difference(previousVector3, currentVector3, nextVector3);

                // Get the angle error
                float angleError = MaxFloatDifference(previousfloat, currentfloat, nextfloat);

                // A key is dropped only when both the axis spread and the angle spread are under
                // the tolerance.
                if (axisError < errorTolerance && angleError < errorTolerance)
                {
                    removeIDArray.Add(keyIndex);
                }
            }

            if (removeIDArray.Count > 0)
            {
                ArrayList remainningKeys = new ArrayList();
                for (int keyIndex = 0; keyIndex < keys.Length; keyIndex++)
                {
                    bool remove = false;
                    foreach (int key in removeIDArray)
                    {
                        if (keyIndex == key)
                        {
                            remove = true;
                            break;
                        }
                    }
                    if (!remove)
                    {
                        remainningKeys.Add(keys[keyIndex]);
                    }
                }

                // Reconstruct the keys
                keys = new KeyQuaternion[remainningKeys.Count];
                for (int keyIndex = 0; keyIndex < remainningKeys.Count; keyIndex++)
                {
                    keys[keyIndex] = (KeyQuaternion)remainningKeys[keyIndex];
                }
            }

            return keys;
        }



        public static Character CreateAnimationCharacter(BaseGraphicWindow graphicWindow, BaseCharacterHolder character, DataSet dsCharacterList,
            string studioName, string projectName, string groupName, string characterNameTempX)
        {
            try
            {
                // These flags are switched on before the mesh rebuild and the .x save below, and
                // this method does not switch them off again.
                character.exporting = true;
                character.exportingToXNew = true;
                character.exportTexture = true;

                // update normal for frames with smooth groups
                foreach (BaseComponent baseComponent in character.components)
                {
                    // Normals are read before UpdateMesh and written back after it, so
                    // smoothing-group normals survive the rebuild.
                    ArrayList existingNormals = baseComponent.RetrieveNormals();
                    baseComponent.UpdateMesh(graphicWindow);
                    baseComponent.ApplyNormals(existingNormals);

                    // clear all invalid data for export
                    baseComponent.vertices.Clear();
                    baseComponent.edges.Clear();
                    baseComponent.polys.Clear();
                }

                // generate .x file
                string soundTempFolder = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\SoundTemp";
                string xFileName = soundTempFolder + "\\" + character.name + ".x";
                // The whole frame hierarchy is saved as a binary .x file through the window's
                // device.
                AnimationStorer.SaveHierarchyToXFile(graphicWindow.device, xFileName, character.CharacterObject.frameRoot, XFileFormat.Binary, null);

                ArrayList fileNames = new ArrayList();
                fileNames.Add(xFileName);

                // fetch the texture material
                ArrayList textureFileNames, textureBytes, textureIDs;
                // Texture names and bytes come from the stored source data for this character and
                // mesh ID, and each texture is written into the same folder as the .x file.
                AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(character.characterID, character.meshID, out textureFileNames, out textureBytes, out textureIDs);
                for (int i = 0; i < textureFileNames.Count; i++)
                {
                    string textureFile = soundTempFolder + "\\" + ((string)textureFileNames[i]);
                    fileNames.Add(textureFile);
                    // Write failures are ignored. The path is still listed, and the cleanup below
                    // checks Exists before deleting it.
                    try
                    {
                        byte[] textureBytesOrigin = (byte[])textureBytes[i];
                        FileStream fs = new FileStream(textureFile, FileMode.Create);
                        fs.Write(textureBytesOrigin, 0, textureBytesOrigin.Length);
                        fs.Close();
                    }
                    catch { }

                    // Clearing the entry drops the list's reference to that texture's byte array.
                    textureBytes[i] = null;
                }               

                // create an animation character for export
                Bitmap hitTestTexture = null;

                StandardCharacter animationCharacter;
                // Imports the temporary .x file as a new StandardCharacter, filed under the given
                // studio, project, group and name, with no hit-test texture.
                AnimationStorer.ImportCharacterStatic(dsCharacterList, graphicWindow, xFileName, out animationCharacter,
                    hitTestTexture, studioName, projectName, groupName, characterNameTempX, "skin _ A");
                // Save the default ambient color for this character
                AnimationStorer.SaveCharacterAmbientColor(character.CharacterObject);

                // delete all the .x and texture files
                foreach (string fileName in fileNames)
                {
                    // The temporary .x and texture files are removed after the import, and
                    // failures to delete are ignored.
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (fileInfo.Exists)
                    {
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch { }
                    }
                }

                // Dispose the Mesh in case it eats memories
                foreach (FrameDerived frame in animationCharacter.allFrames)
                {
                    // Each mesh is disposed, then its container, and the frame's link is cleared.
                    // The returned character keeps its frames but holds no mesh containers.
                    if (frame.MeshContainer != null)
                    {
                        if (frame.MeshContainer.MeshData.Mesh != null)
                        {                            
                            frame.MeshContainer.MeshData.Mesh.Dispose();
                        }
                        ((MeshContainerDerived)frame.MeshContainer).Dispose();
                        frame.MeshContainer = null;
                    }
                }
                
                return animationCharacter;
            }
            catch (Exception exception)
            {
                // On an exception the message is shown in debug mode and null is returned.
                if (graphicWindow.Debuging)
                {
                    MessageBox.Show(exception.ToString());
                }
            }            
            return null;
        }

        public static BoneAction CreateBoneAction(Character character, float secondsPerScale)
        {
            // Set up an Animation Here
            float repeatTimesPerSecond = 1.0f;
            // A new standard action repeating once per second replaces whatever action
            // character.boneAction held before.
            character.boneAction = character.CreateNewBoneAction(BoneAction.Type.Standard, repeatTimesPerSecond);
            character.boneAction.positionFrame = character.defaultPositionFrame;
            character.boneAction.positionFrameDirectionMain = character.defaultPositionFrameDirectionMain;
            character.boneAction.positionFrameDirectionSecond = character.defaultPositionFrameDirectionSecond;
            character.boneAction.eyeFrame = character.eyeFrame;
            character.boneAction.eyeDirInEyeFrame = character.eyeDirInEyeFrame;
            character.boneAction.eyeUpInEyeFrame = character.eyeUpInEyeFrame;
            character.boneAction.eyePosInEyeFrame = character.eyePosInEyeFrame;
            character.boneAction.secondsPerTimeScale = secondsPerScale;
            // One step at time scale 0 is added to the position action, so the new action starts
            // with a single step.
            BoneActionStep boneActionStep = new BoneActionStep();
            boneActionStep.parent = character.boneAction.positionAction;
            boneActionStep.timeScaleReading = 0;
            character.boneAction.positionAction.steps.Add(boneActionStep);
            return character.boneAction;
        }


        #region static convert function

        /// <summary>
        /// BitConverter reads from index 0 in the machine's byte order, and the array must hold at
        /// least as many bytes as the target type.
        /// </summary>
        private static UInt32 ToUInt(byte[] bytes)
        {
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static Int32 ToInt(byte[] bytes)
        {
            return BitConverter.ToInt32(bytes, 0);
        }

        private static Int64 ToLong(byte[] bytes)
        {
            return BitConverter.ToInt64(bytes, 0);
        }

        private static Int16 ToShort(byte[] bytes)
        {
            return BitConverter.ToInt16(bytes, 0);
        }

        private static UInt16 ToUShort(byte[] bytes)
        {
            return BitConverter.ToUInt16(bytes, 0);
        }

        private static float ToFloat(byte[] bytes)
        {
            // The raw float passes through My3DUtil.CorrectFloatValue before it is returned.
            return My3DUtil.CorrectFloatValue(BitConverter.ToSingle(bytes, 0));
        }

        private static double ToDouble(byte[] bytes)
        {
            return My3DUtil.CorrectDoubleValue(BitConverter.ToDouble(bytes, 0));
        }

        public static UInt32 ReadUInt(Stream stream)
        {
            // Each reader allocates a new zeroed buffer. Bytes the stream does not supply, such as
            // at its end, stay zero and take part in the converted value.
            byte[] b = new byte[4];
            stream.Read(b, 0, 4);
            return ToUInt(b);
        }

        public static Int32 ReadInt(Stream stream)
        {
            byte[] b = new byte[4];
            stream.Read(b, 0, 4);
            return ToInt(b);
        }
        public static Int64 ReadLong(Stream stream)
        {
            byte[] b = new byte[8];
            stream.Read(b, 0, 8);
            return ToLong(b);
        }
        public static Int16 ReadShort(Stream stream)
        {
            byte[] b = new byte[2];
            stream.Read(b, 0, 2);
            return ToShort(b);
        }

        /// <summary>
        /// Returns the single byte read, or 0 when the stream has no more bytes, since the buffer
        /// starts zeroed.
        /// </summary>
        public static byte ReadByte(Stream stream)
        {
            byte[] b = new byte[1];
            stream.Read(b, 0, 1);
            return b[0];
        }

        public static UInt16 ReadUShort(Stream stream)
        {
            byte[] b = new byte[2];
            stream.Read(b, 0, 2);
            return ToUShort(b);
        }

        public static float ReadFloat(Stream stream)
        {
            byte[] b = new byte[4];
            stream.Read(b, 0, 4);
            return ToFloat(b);
        }

        public static double ReadDouble(Stream stream)
        {
            byte[] b = new byte[8];
            stream.Read(b, 0, 8);
            return ToDouble(b);
        }

        private static Boolean ToBoolean(byte[] bytes)
        {
            // Any non-zero byte converts to true.
            return BitConverter.ToBoolean(bytes, 0);
        }

        /// <summary>
        /// read boolean value from direct file which is LS coding
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static Boolean ReadBoolean(Stream stream)
        {
            byte[] b = new byte[1];
            stream.Read(b, 0, 1);
            return ToBoolean(b);
        }

        private static Char ToChar(byte[] bytes)
        {
            // The byte value becomes the character code directly, 0 to 255, with no text encoding
            // applied.
            return (Char)bytes[0];
        }

        /// <summary>
        /// Get char value from direct file which is LS coding
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static Char ReadChar(Stream stream)
        {
            byte[] b = new byte[1];
            stream.Read(b, 0, 1);
            return ToChar(b);
        }

        private static string GetTrimedFloatString(float fValue)
        {
            // Formats with six decimals, then drops trailing zeros, and the point too if nothing
            // is left after it: 1.5 becomes "1.5", 2 becomes "2", 1.05 becomes "1.05".
            string sValue = fValue.ToString("f6", CultureInfo.InvariantCulture);
            int index = -1;
            int removeLength = 0;
            Boolean nonZeroFound = false;
            // Scans from the end and counts zeros only until the first non-zero digit, then stops
            // at the point. Zeros to the left of the point are never reached.
            for (int iStringIndex = sValue.Length - 1; iStringIndex > -1; iStringIndex--)
            {
                if (sValue[iStringIndex] == '0')
                {
                    if (!nonZeroFound)
                    {
                        removeLength++;
                    }
                }
                else
                {
                    if (sValue[iStringIndex] == '.')
                    {
                        index = iStringIndex;
                        break;
                    }
                    nonZeroFound = true;
                }
            }
            // The "f6" format always puts a digit before the point, so index is positive. With no
            // trailing zeros, as in "1.234567", the string is returned unchanged.
            if (index > 0 && removeLength > 0)
            {
                // For "2.000000" the point is at 1 with six zeros, and 1+6+1 equals the length 8,
                // so "2" is returned. For "1.500000", five zeros are cut, giving "1.5".
                if (index + removeLength + 1 == sValue.Length)
                    return sValue.Substring(0, index);
                else
                    return sValue.Substring(0, sValue.Length - removeLength);
            }
            else
            {
                return sValue;
            }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="graphicWindow"></param>
        public ModelFormatConverter(BaseGraphicWindow graphicWindow)
        {
            // Stores the window for this instance; all conversion helpers here are static and do
            // not depend on it.
            this.graphicWindow = graphicWindow;
        }

        #region static common method for both import and export
        #region coordinate convert
        /// <summary>
        /// Convert the source matrix to the right hand system based on conversion done earlier
        /// </summary>
        /// <param name="sourceMatrix"></param>
        /// <returns></returns>
        public static Matrix ConvertToRightHanded(Matrix sourceMatrix, UpAxisType upAxisType)
        {
            // The third row, the local Z axis, is negated to switch handedness before the
            // axis-swap matrix is applied.
            Matrix convertMatrix = GetConvertMatrix(upAxisType);

            // step 1: negate the z axis portion
            sourceMatrix.M31 = -sourceMatrix.M31;
            sourceMatrix.M32 = -sourceMatrix.M32;
            sourceMatrix.M33 = -sourceMatrix.M33;
            // DirectX uses row vectors, so multiplying on the right applies the inverse axis swap
            // after the source transform.
            return sourceMatrix * Matrix.Invert(convertMatrix);
        }

        /// <summary>
        /// Convert the source matrix from the right to the left hand system based on conversion done earlier
        /// </summary>
        /// <param name="sourceMatrix"></param>
        /// <returns></returns>
        public static Matrix ConvertFromRightHanded(Matrix sourceMatrix, UpAxisType upAxisType)
        {
            // The same third-row negation as ConvertToRightHanded, but followed by the axis-swap
            // matrix itself rather than its inverse.
            Matrix convertMatrix = GetConvertMatrix(upAxisType);

            // step 1: negate the z axis portion
            sourceMatrix.M31 = -sourceMatrix.M31;
            sourceMatrix.M32 = -sourceMatrix.M32;
            sourceMatrix.M33 = -sourceMatrix.M33;
            return sourceMatrix * convertMatrix;
        }

        /// <summary>
        /// Convert the source vector to the right hand based on conversion done earlier
        /// </summary>
        /// <param name="sourceVector"></param>
        /// <returns></returns>
        public static Vector3 ConvertToRightHanded(Vector3 sourceVector, UpAxisType upAxisType)
        {
            Matrix convertMatrix = GetConvertMatrix(upAxisType);
            // TransformNormal ignores the translation row, so this converts directions; the
            // axis-swap matrices have no translation in any case.
            return Vector3.TransformNormal(sourceVector, Matrix.Invert(convertMatrix));
        }

        /// <summary>
        /// Convert the source vector from the left hand to the original right hand based on conversion done earlier
        /// </summary>
        /// <param name="sourceVector"></param>
        /// <returns></returns>
        public static Vector3 ConvertFromRightHanded(Vector3 sourceVector, UpAxisType upAxisType)
        {
            Matrix convertMatrix = GetConvertMatrix(upAxisType);
            return Vector3.TransformNormal(sourceVector, convertMatrix);
        }
        #endregion

        private static void CreateExportingData(
            BaseGraphicWindow graphicWindow,
            Boolean fetchDestFileName,
            Form activatingForm,
            int characterID,
            string characterName,
            string format,
            bool exportTexture,
            out BaseCharacterHolder characterHolder,
            out string fileName,
            out Boolean hasPolys,
            out Boolean canceled)
        {
            // The outputs are set first so every return path leaves them defined; canceled stays
            // true unless the main branch runs to its end.
            characterHolder = null;
            fileName = null;
            hasPolys = false;
            canceled = true;

            string exportName = characterName;
            MySaveFileDialog mySaveFileDialog = null;
            // The save dialog is built only when a destination name is wanted.
            if (fetchDestFileName)
            {
                mySaveFileDialog = new MySaveFileDialog(exportName, graphicWindow, null,
                    true, Application.StartupPath + "\\Media\\My Models", format + " files (*" + format + ")|*" + format, MySaveFileDialog.Filter.FILE_INFO, false);
            }

            // Short-circuit evaluation means the dialog is neither shown nor touched when
            // fetchDestFileName is false, and the export still continues.
            if (!fetchDestFileName || mySaveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // Both cursors are set to wait here and are not restored in this method.
                activatingForm.Cursor = Cursors.WaitCursor;
                graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
                graphicWindow.Refresh3DEvironment();

                if (fetchDestFileName)
                {
                    // Without a dialog, fileName stays null.
                    fileName = AnimationStorer.CorrectFileName(mySaveFileDialog.FileName, format);
                }

                try
                {
                    CharacterMediaFile textureMainFileCapital;
                    // Loads a fresh holder for the character ID. The exportTexture flag is passed
                    // on, and the main texture file comes back through the out parameter.
                    characterHolder = AnimationStorer.CreateCharacterHolderFromFile(graphicWindow, characterID, true, false, false, exportTexture, out textureMainFileCapital, false);

                    if (textureMainFileCapital != null)
                    {
                        if (exportTexture)
                        {
                            ArrayList textureFileNames = textureMainFileCapital.arTexturFileNames;
                            ArrayList textureDatas = textureMainFileCapital.arBytes;
                        }
                        else
                        {
                            // When textures are not exported, both texture name and byte lists are
                            // emptied.
                            textureMainFileCapital.arTexturFileNames.Clear();
                            textureMainFileCapital.arBytes.Clear();
                        }
                    }


                    // At least one component with polygons is needed for anything to be exported.
                    foreach (BaseComponent baseComponent in characterHolder.components)
                    {
                        if (baseComponent.polys.Count > 0)
                        {
                            hasPolys = true;
                            break;
                        }
                    }
                    // This early return leaves characterHolder null and canceled true, and it
                    // skips the final refresh.
                    if (!hasPolys)
                    {
                        characterHolder = null;
                        return;
                    }

                    if (!exportTexture)
                    {
                        foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
                        {
                            // The skin materials lose both file references, so no texture paths
                            // are carried into the export.
                            skinMaterial.fileNameOnObject = null;
                            skinMaterial.fileNameOnSource = null;
                        }
                    }

                    // Give a canonical transform to the Character
                    characterHolder.CharacterObject.baseMatrix = Matrix.Identity;
                    // Frame matrices are recomputed after the base matrix is reset to identity, so
                    // combined transforms place the character at the origin.
                    characterHolder.CharacterObject.UpdateFrameMatrices();
                    if (!exportTexture)
                    {
                        // Sort the attached frames to make sure they left to right and top to bottom order
                        foreach (BaseComponent baseComponent in characterHolder.components)
                        {
                            foreach (BaseVertex BaseVertex in baseComponent.vertices)
                            {
                                // Attaching groups are sorted only on the path without textures,
                                // per vertex and component by component.
                                BaseVertex.SortAttachingGroupsForExporting(BaseVertex);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A caught exception still leads to canceled being set to false below, and
                    // characterHolder may then be null.
                    if (AbstractGraphicWindow.DebugingStatic)
                    {
                        MessageBox.Show(exception.ToString());
                    }
                }

                canceled = false;
            }

            // Runs after the dialog is cancelled and after a finished export alike.
            graphicWindow.Refresh3DEvironment();
        }

        private static void DoCommonImportTask(BaseCharacterHolder characterHolder, Boolean rightHandedModel, Matrix convertMat, Boolean adjustRootFrameMatrix, Boolean setComponentName)
        {
            // Order matters here: basic info, handedness conversion, drawing data, renaming, root
            // constraint, matrix update and finally profile data.
            Character subject = characterHolder.CharacterObject;
            subject.InitializeBasicInfo();

            // Convert the right hand system to left hand system
            ConvertToLeftHandedSystem(characterHolder.CharacterObject, characterHolder, convertMat);
            subject.SetupAnimationDrawingData();

            // Rename each frame to make sure it is unique across the character
            foreach (FrameDerived frame in subject.allFrames)
            {
                // The names of all other frames form the taken set. Frames are renamed in place,
                // so later frames are checked against names already changed.
                ArrayList existingNames = new ArrayList();
                foreach (FrameDerived otherFrame in subject.allFrames)
                {
                    if (otherFrame != frame)
                    {
                        existingNames.Add(otherFrame.Name);
                    }
                    frame.Name = My3DUtil.GetUniqueName(existingNames, frame.Name);
                }
            }

            // Also rename all the BaseCharacter components to that frames
            if (setComponentName)
            {
                foreach (BaseComponent component in characterHolder.components)
                {
                    // Runs after renaming, so each component ends up with its frame's final unique
                    // name.
                    component.Name = component.frame.Name;
                }
            }

            // Reset the first child frame's matrix to identity - and offset the entire character off of the ground
            if (adjustRootFrameMatrix)
            {
                // Optional; done before the final UpdateFrameMatrices so the root change reaches
                // every combined matrix.
                BaseCharacterHolder.ConstraintRootFrameMatrix(characterHolder);
            }
            characterHolder.CharacterObject.UpdateFrameMatrices();

            // Profile data is computed last, from the updated frame matrices.
            characterHolder.ComputeProfileData();
        }
        #endregion

        /// <summary>
        /// Convert the character object to the right hand
        /// </summary>        
        public static void ConvertToRightHandedSystem(BaseCharacterHolder characterHolder)
        {
            // Figure out which frames will need to be convert
            foreach (FrameDerived frame in characterHolder.CharacterObject.allFrames)
            {
                // Every frame is classified before any matrix changes, so the flags describe the
                // original combined transforms.
                frame.isRightHanded = !My3DUtil.IsMatrixLeftHanded(frame.CombinedTransformationMatrix);
            }

            // Convert them

            foreach (FrameDerived frame in characterHolder.CharacterObject.allFrames)
            {
                // First any left hand frame will be changed to the right hand
                if (!frame.isRightHanded)
                {
                    frame.isRightHanded = false;
                    // Marks the frame so later code can tell that its handedness was changed here.
                    frame.isRightHandedChanged = true;

                    // Adjust the transformation matrix
                    frame.transformPrev.M31 = -frame.transformPrev.M31;
                    frame.transformPrev.M32 = -frame.transformPrev.M32;
                    frame.transformPrev.M33 = -frame.transformPrev.M33;
                    // Negating the third row of transformPrev mirrors the local Z axis; writing it
                    // to TransformationMatrix makes it the active transform.
                    frame.TransformationMatrix = frame.transformPrev;

                    // then swap the facing direction of all the faces in this frame if it has the mesh
                    foreach (BaseComponent component in characterHolder.components)
                    {
                        // Only the first component bound to this frame is converted, because of
                        // the break further down.
                        if (component.frame == frame)
                        {
                            // Reverse Z all the vertices
                            foreach (BaseVertex vertex in component.vertices)
                            {
                                // Reverse Z
                                vertex.vPos.Z = -vertex.vPos.Z;
                                // Each smoothing-group normal is mirrored on Z along with the
                                // position, so lighting stays consistent.
                                foreach (VertexSmoothGroup smoothGroup in vertex.smoothGroups)
                                {
                                    // Reverse the Z for normal 
                                    smoothGroup.normal.Z = -smoothGroup.normal.Z;
                                }
                            }

                            // Reverse the vertices order
                            foreach (BasePolygon BaseFace in component.polys)
                            {
                                // Mirroring reverses the winding, so the order is reversed while
                                // vertex 0 stays first: [v0,v1,v2,v3] becomes [v0,v3,v2,v1].
                                ArrayList convertedVertexArray = new ArrayList();
                                convertedVertexArray.Add(BaseFace.vertices[0]);
                                for (int vertexIndex = BaseFace.vertices.Length - 1; vertexIndex > 0; vertexIndex--)
                                {
                                    convertedVertexArray.Add(BaseFace.vertices[vertexIndex]);
                                }
                                BaseFace.vertices = BaseVertex.Convert(convertedVertexArray);
                            }
                            break;
                        }
                    }

                    // Convert all its bone frames - Reverse Z                    
                    FrameDerived[] frameArray = FrameDerived.FindDirectChildBoneFrames(frame, false);
                    // Direct child bones get their third column negated, including the translation
                    // Z in M43. With S the Z flip, child C·S under parent S·P gives C·S·S·P = C·P,
                    // so their world transform is unchanged.
                    if (frameArray != null)
                    {
                        foreach (FrameDerived boneFrame in frameArray)
                        {
                            // Adjust the transformation matrix
                            boneFrame.transformPrev.M13 = -boneFrame.transformPrev.M13;
                            boneFrame.transformPrev.M23 = -boneFrame.transformPrev.M23;
                            boneFrame.transformPrev.M33 = -boneFrame.transformPrev.M33;
                            boneFrame.transformPrev.M43 = -boneFrame.transformPrev.M43;
                            boneFrame.TransformationMatrix = boneFrame.transformPrev;
                        }
                    }
                }
            }                  
            // Combined matrices are rebuilt from the changed local matrices.
            characterHolder.CharacterObject.UpdateFrameMatrices();
        }

        /// <summary>
        /// Convert the character object to the right hand space in addition to right hand frames 
        /// </summary>
        /// <param name="convertMat"></param>
        /// <param name="characterHolder"></param>
        private static void ConvertToRightHandedSpace(Matrix convertMat, BaseCharacterHolder characterHolder)
        {
            // Convert all the left hand frames to the right hand frames on the Z axis
            ConvertToRightHandedSystem(characterHolder);

            // Convert all the frames to the right hand space
            Matrix invertConvertMat = Matrix.Invert(convertMat);
            // Relies on the UpdateFrameMatrices call at the end of ConvertToRightHandedSystem, so
            // the combined matrices are current before the inverse swap is applied.
            foreach (FrameDerived frame in characterHolder.CharacterObject.allFrames)
            {
                frame.CombinedTransformationMatrix = frame.CombinedTransformationMatrix * invertConvertMat;
            }

            // Regenerate the transformation matrices of all the frames
            foreach (FrameDerived frame in characterHolder.CharacterObject.allFrames)
            {
                // Only generate the original transform for the root frame
                // because the children frames will achive that natually through parent transform
                if (frame.parentFrame == null)
                {
                    // Only root frames get their local matrices reset; children keep theirs and
                    // pick up the new space through the parent chain.
                    frame.TransformationMatrix = frame.transformPrev = frame.CombinedTransformationMatrix;
                }
            }

            foreach (BaseComponent component in characterHolder.components)
            {
                foreach (BaseVertex vertex in component.vertices)
                {
                    // Re-compute vertexes' world positions
                    vertex.worldPosition = Vector3.TransformCoordinate(vertex.vPos, component.frame.CombinedTransformationMatrix);
                }
            }
        }
    }
}
