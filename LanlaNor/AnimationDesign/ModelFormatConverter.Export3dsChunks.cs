/*
 * Writes materials, meshes and keyframe data for a model as nested chunks of the 3DS format, and
 * imports a 3DS file as a stored character with an optional sampled animation. On export, each
 * chunk writer opens a chunk with WriteChunkInfoStart, writes its payload or child chunks, and
 * closes it with WriteChunkInfoEnd on the same info, so children always close before their parent.
 * Keyframe export first numbers the frame tree in preorder with SetFrameHierarchyLevel, and the
 * frame writers then read those numbers. Import parses the file into an Object_3ds, builds a
 * character holder from its frame tree and meshes, saves it, and, if the user asks, samples the
 * 3DS key tracks into a BoneAction on a second character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {
        /// <summary>
        /// Writes one material's subchunks in a fixed order: name, ambient, diffuse and specular
        /// colors, two specular percents, transparency, then the texture map wrapper.
        /// </summary>
        private void WriteMaterialChunk(SkinMaterial mtr, FileStream st, BinaryWriter writer)
        {
            // Every Start/End pair here wraps exactly the bytes written between them, so adding a
            // subchunk means adding another matched pair rather than writing directly.
            ChunkInfo_3ds cin = WriteChunkInfoStart(unchecked((short)0xa000), st, writer);
            WriteStringChunk(mtr.name, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa010), st, writer);
            WriteColorChunk(mtr.material.Ambient, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa020), st, writer);
            WriteColorChunk(mtr.material.Diffuse, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa030), st, writer);
            WriteColorChunk(mtr.material.Specular, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa040), st, writer);
            // Maps sharpness into 0..1 with a fourth root, so sharpness 1000 gives 1.0 and 62.5
            // gives (0.0625)^0.25 = 0.5; anything above 1000 is clamped to 1 on the next line.
            float maxValue = 1000.0f;
            float readingValue = (float)Math.Pow(mtr.material.SpecularSharpness / maxValue, 0.25);
            readingValue = Math.Min(1.0f, readingValue);
            WritePercentChunk(readingValue, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa041), st, writer);
            // Scales the specular color's HSB brightness, so a brightness of 0.5 is written as
            // 4.995.
            float readingValueSpecularBrigtness = mtr.material.Specular.GetBrightness()*9.99f;
            WritePercentChunk(readingValueSpecularBrigtness, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xa050), st, writer);
            // Derives transparency from diffuse alpha: alpha 255 gives 0, alpha 0 gives 1, alpha
            // 128 gives 127/255 ≈ 0.498.
            WritePercentChunk((255 - mtr.material.Diffuse.A)/255.0f, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            // The wrapper chunk is written for every material; when there is no texture file name
            // it closes with no child inside.
            cin = WriteChunkInfoStart(unchecked((short)0xa200), st, writer);
            WriteTextureChunk(mtr, st, writer);
            WriteChunkInfoEnd(cin, st, writer);
        }

        private void WriteTextureChunk(SkinMaterial mtr, FileStream st, BinaryWriter writer)
        {
            // Only a material with a file name gets the child chunk holding that name; otherwise
            // nothing is written.
            if (mtr.fileNameOnObject != null)
            {
                ChunkInfo_3ds cin = WriteChunkInfoStart(unchecked((short)0xa300), st, writer);
                WriteStringChunk(mtr.fileNameOnObject, writer);
                WriteChunkInfoEnd(cin, st, writer);
            }
        }

        /// <summary>
        /// The object name goes straight into the chunk the caller has open, ahead of the mesh
        /// chunk, so the caller must have opened the object chunk first.
        /// </summary>
        private void WriteEditObjectChunk(Mesh_3ds mesh, FileStream st, BinaryWriter writer)
        {
            WriteStringChunk(mesh.name, writer);
            ChunkInfo_3ds cin = WriteChunkInfoStart(0x4100, st, writer);
            WriteMeshChunk(mesh, st, writer);
            WriteChunkInfoEnd(cin, st, writer);
        }

        /// <summary>
        /// Writes vertices, the optional UV list, the faces with their nested subchunks, and
        /// finally the frame's combined transformation matrix, each as its own chunk.
        /// </summary>
        private void WriteMeshChunk(Mesh_3ds mesh, FileStream st, BinaryWriter writer)
        {
            ChunkInfo_3ds cin = WriteChunkInfoStart(0x4110, st, writer);
            WriteVertexChunk(mesh, writer);
            WriteChunkInfoEnd(cin, st, writer);

            // UVs are written only when the mesh has U coordinates; a null or empty array skips
            // the chunk entirely.
            if (mesh.mappingUs != null && mesh.mappingUs.Length > 0)
            {
                cin = WriteChunkInfoStart(0x4140, st, writer);
                WriteUVMapChunk(mesh, writer);
                WriteChunkInfoEnd(cin, st, writer);
            }

            cin = WriteChunkInfoStart(0x4120, st, writer);
            WriteFaceChunk(mesh, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            // Uses the combined matrix of the frame that owns the mesh, so mesh.frame_3ds and its
            // frame must be set before export.
            cin = WriteChunkInfoStart(0x4160, st, writer);
            WriteMatrixChunk(mesh.frame_3ds.frame.CombinedTransformationMatrix, writer);
            WriteChunkInfoEnd(cin, st, writer);
        }

        private void WriteVertexChunk(Mesh_3ds mesh, BinaryWriter writer)
        {
            // The point count is stored as a 16-bit unsigned value ahead of the X, Y, Z floats of
            // each point.
            writer.Write((UInt16)mesh.points.Length);
            foreach (Vector3 point in mesh.points)
            {
                writer.Write(point.X);
                writer.Write(point.Y);
                writer.Write(point.Z);
            }
        }

        /// <summary>
        /// Writes one U and one V per point, using the point count as the entry count, so the U and
        /// V arrays must hold at least as many entries as points.
        /// </summary>
        private void WriteUVMapChunk(Mesh_3ds mesh, BinaryWriter writer)
        {
            writer.Write((UInt16)mesh.points.Length);
            for (int perMaterialCounter = 0; perMaterialCounter < mesh.points.Length; perMaterialCounter++)
            {
                writer.Write(mesh.mappingUs[perMaterialCounter]);
                writer.Write(mesh.mappingVs[perMaterialCounter]);
            }
        }

        /// <summary>
        /// Writes a face count, each face as three 16-bit vertex indices plus a zero 16-bit value,
        /// then the smoothing and material subchunks nested inside this face chunk.
        /// </summary>
        private void WriteFaceChunk(Mesh_3ds mesh, FileStream st, BinaryWriter writer)
        {
            // Indices are taken in triples; leftovers are dropped, so 10 indices give 3 faces.
            int faceCounter = mesh.faceIndices.Length/3;
            writer.Write((UInt16)faceCounter);
            int index;
            for (index = 0; index < faceCounter; index++)
            {
                writer.Write((UInt16)(mesh.faceIndices[3*index]));
                writer.Write((UInt16)(mesh.faceIndices[3*index + 1]));
                writer.Write((UInt16)(mesh.faceIndices[3*index + 2]));
                writer.Write((UInt16)0);
            }

            // These subchunks are opened after the face list and before the caller closes the face
            // chunk, which makes them children of it.
            ChunkInfo_3ds cin = WriteChunkInfoStart(0x4150, st, writer);
            WriteFaceSmoothChunk(mesh, writer);
            WriteChunkInfoEnd(cin, st, writer);

            // One material subchunk per bundle; a mesh with no bundles gets none.
            foreach (MaterialFaceBundle_3ds mtrBundle in mesh.materialFaceBundles)
            {
                cin = WriteChunkInfoStart(0x4130, st, writer);
                WriteFaceMatrialChunk(mtrBundle, writer);
                WriteChunkInfoEnd(cin, st, writer);
            }
        }

        /// <summary>
        /// Writes the material name, the count of faces in the bundle as 16 bits, then each face
        /// index.
        /// </summary>
        private void WriteFaceMatrialChunk(MaterialFaceBundle_3ds mtrBundle, BinaryWriter writer)
        {
            WriteStringChunk(mtrBundle.materialName, writer);
            writer.Write((UInt16)mtrBundle.faceIndcies.Length);
            for (int i = 0; i < mtrBundle.faceIndcies.Length; i++)
            {
                writer.Write(mtrBundle.faceIndcies[i]);
            }
        }

        /// <summary>
        /// Writes one 32-bit int per entry in faceSmooths, with no count ahead of them, so the
        /// entry count must match the face count already written.
        /// </summary>
        private void WriteFaceSmoothChunk(Mesh_3ds mesh, BinaryWriter writer)
        {
            foreach (int value in mesh.faceSmooths)
            {
                writer.Write(value);
            }
        }

        /// <summary>
        /// Prepares the root frame's numbering and stored matrices, numbers the whole frame tree,
        /// then writes one node chunk per numbered frame.
        /// </summary>
        private void WriteKeyFrameChunk(Object_3ds object_3ds, FileStream st, BinaryWriter writer)
        {
            // Despite its name, this flag turns true when some mesh belongs to the root frame,
            // which means the root must be written as a node itself.
            bool rootFrameIsDummy = false;
            foreach (Mesh_3ds mesh_3ds in object_3ds.meshes)
            {
                if (mesh_3ds.frame_3ds.frame == object_3ds.rootFrame)
                {
                    rootFrameIsDummy = true;
                    break;
                }
            }
            if (rootFrameIsDummy)
            {
                // Level -1 marks a node with no parent and sub level 0 makes it node number 0, so
                // the root is written and its children refer to it.
                object_3ds.rootFrame.frameLevel = -1;
                object_3ds.rootFrame.frameSubLevel = 0;
                object_3ds.rootFrame.transformPrev = object_3ds.rootFrame.CombinedTransformationMatrix;
            }
            else
            {
                // Level -2 makes the writer skip the root; sub level -1 makes the root's direct
                // children report -1, the top level, with numbering starting at 0.
                object_3ds.rootFrame.frameLevel = -2;
                object_3ds.rootFrame.frameSubLevel = -1;
                FrameDerived[] childBoneFrames = FrameDerived.FindDirectChildBoneFrames(object_3ds.rootFrame, false);
                if(childBoneFrames != null && childBoneFrames.Length > 0)
                {
                    foreach(FrameDerived childFrame in childBoneFrames)
                    {
                        // When the root is skipped, its direct child bone frames take their
                        // combined matrix as the matrix later written for their tracks.
                        childFrame.transformPrev = childFrame.CombinedTransformationMatrix;
                    }
                }
            }

            // The counter starts at the root's sub level and is advanced by every frame numbered
            // below it.
            int reading = object_3ds.rootFrame.frameSubLevel;
            SetFrameHierarchyLevel(object_3ds.rootFrame, true, ref reading);
            WriteKeyFrameChunk(object_3ds, object_3ds.rootFrame, st, writer);
        }

        /// <summary>
        /// Numbers frames in preorder: frameSubLevel becomes the frame's own node number and
        /// frameLevel becomes its parent's node number.
        /// </summary>
        private void SetFrameHierarchyLevel(FrameDerived frame, bool firstChild, ref int currentHierarchyLevel)
        {
            // A frame without a parent keeps the levels the caller set, which is how the root
            // keeps -1/0 or -2/-1.
            if(frame.parentFrame != null)
            {
                // Example with root -1/0 and counter 0: first child A gets 0/1, A's first child B
                // gets 1/2, and A's next sibling C gets 0/3, because the counter already reached 2
                // while B's subtree was numbered.
                if (firstChild)
                {
                    frame.frameLevel = frame.parentFrame.frameSubLevel;
                    frame.frameSubLevel = 1 + frame.frameLevel;
                }
                else
                {
                    frame.frameLevel = frame.parentFrame.frameSubLevel;
                    frame.frameSubLevel = 1 + currentHierarchyLevel;
                }
                // The counter always holds the last node number handed out, so a sibling's number
                // follows the whole subtree visited before it.
                currentHierarchyLevel = frame.frameSubLevel;
            }

            if (frame.FrameFirstChild != null)
            {
                // The first child is numbered before the sibling, and that order is what makes the
                // numbers preorder and matches the write order below.
                SetFrameHierarchyLevel((FrameDerived) frame.FrameFirstChild, true, ref currentHierarchyLevel);
            }
            if (frame.FrameSibling != null)
            {
                SetFrameHierarchyLevel((FrameDerived) frame.FrameSibling, false, ref currentHierarchyLevel);
            }
        }

        /// <summary>
        /// Walks the tree in the same preorder as SetFrameHierarchyLevel, so node chunks appear in
        /// the order of their numbers.
        /// </summary>
        private void WriteKeyFrameChunk(Object_3ds object_3ds, FrameDerived frame, FileStream st, BinaryWriter writer)
        {
            // A root marked -2 writes nothing itself, but its children and siblings are still
            // visited.
            if (frame.frameLevel > -2)
            {
                // A frame counts as a dummy unless some mesh on it has at least one face index.
                bool dummy = true;
                foreach (Mesh_3ds mesh_3ds in object_3ds.meshes)
                {
                    if (mesh_3ds.frame_3ds.frame == frame && mesh_3ds.faceIndices != null &&
                        mesh_3ds.faceIndices.Length > 0)
                    {
                        dummy = false;
                    }
                }

                ChunkInfo_3ds cin = WriteChunkInfoStart(unchecked((short)0xb002), st, writer);
                WriteKeyFrameDescChunk(frame, dummy, st, writer);
                WriteChunkInfoEnd(cin, st, writer);
            }

            if (frame.FrameFirstChild != null)
            {
                WriteKeyFrameChunk(object_3ds, (FrameDerived) frame.FrameFirstChild, st, writer);
            }
            if (frame.FrameSibling != null)
            {
                WriteKeyFrameChunk(object_3ds, (FrameDerived) frame.FrameSibling, st, writer);
            }
        }

        /// <summary>
        /// Writes the hierarchy entry, the frame name, a zero vector, then position, rotation and
        /// scale tracks, each holding one value taken from transformPrev.
        /// </summary>
        private void WriteKeyFrameDescChunk(FrameDerived frame, bool isDummy, FileStream st, BinaryWriter writer)
        {
            ChunkInfo_3ds cin = WriteChunkInfoStart(unchecked((short)0xb010), st, writer);
            WriteKeyFrameHierarchyChunk(frame, isDummy, st, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xb011), st, writer);
            WriteStringChunk(frame.Name, writer);
            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xb013), st, writer);
            writer.Write(0.0f);
            writer.Write(0.0f);
            writer.Write(0.0f);
            WriteChunkInfoEnd(cin, st, writer);

            // The position track begins with the same fixed header values used by the rotation and
            // scale tracks, then carries the translation row of transformPrev.
            cin = WriteChunkInfoStart(unchecked((short)0xb020), st, writer);
            writer.Write((Int16)0);

            writer.Write(0.0f);
            writer.Write(0.0f);

            writer.Write((Int32)1);
            writer.Write((Int32)0);
            writer.Write((Int16)0);

            writer.Write(frame.transformPrev.M41);
            writer.Write(frame.transformPrev.M42);
            writer.Write(frame.transformPrev.M43);

            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xb021), st, writer);
            writer.Write((Int16)0);
            writer.Write(0.0f);
            writer.Write(0.0f);
            writer.Write((Int32)1);
            writer.Write((Int32)0);
            writer.Write((Int16)0);

            // Rotation is taken from a copy, so the mirroring below never changes
            // frame.transformPrev.
            Matrix tm = frame.transformPrev;
            My3DUtil.IsMatrixLeftHanded(frame.transformPrev);
            // When a frame's handedness differs from its parent's, the first column is negated
            // before extracting rotation.
            if (frame.parentFrame != null && (frame.isRightHanded != frame.parentFrame.isRightHanded))
            {
                tm.M11 = -tm.M11;
                tm.M21 = -tm.M21;
                tm.M31 = -tm.M31;
            }
            // The normalized matrix gives a quaternion that is turned into axis-angle form; the
            // starting axis and angle are overwritten by ToAxisAngle.
            Quaternion quaterion = Quaternion.RotationMatrix(My3DUtil.NormalizeMatrix(tm));
            Vector3 axisVector = new Vector3(1.0f, 0, 0);
            float angle = 0;
            Quaternion.ToAxisAngle(quaterion, ref axisVector, ref angle);
            // Any NaN or infinite result, as can happen for a degenerate matrix, falls back to no
            // rotation about X.
            if(float.IsNaN(angle) || float.IsNaN(axisVector.X) || float.IsNaN(axisVector.Y) || float.IsNaN(axisVector.Z)
                || float.IsInfinity(angle) || float.IsInfinity(axisVector.X) || float.IsInfinity(axisVector.Y) 
                || float.IsInfinity(axisVector.Z))
            {
                axisVector = new Vector3(1.0f, 0, 0);
                angle = 0;
            }
            axisVector.Normalize();

            // The angle is written negated, followed by the unit axis.
            writer.Write(-angle);
            writer.Write(axisVector.X);
            writer.Write(axisVector.Y);
            writer.Write(axisVector.Z);

            WriteChunkInfoEnd(cin, st, writer);

            cin = WriteChunkInfoStart(unchecked((short)0xb022), st, writer);
            writer.Write((Int16)0);
            writer.Write(0.0f);
            writer.Write(0.0f);
            writer.Write((Int32)1);
            writer.Write((Int32)0);
            writer.Write((Int16)0);

            // Each scale value is the length of one of the first three rows, so a row of (2, 0, 0)
            // gives a scale of 2.
            writer.Write((new Vector3(frame.transformPrev.M11, frame.transformPrev.M12, frame.transformPrev.M13)).Length());
            writer.Write((new Vector3(frame.transformPrev.M21, frame.transformPrev.M22, frame.transformPrev.M23)).Length());
            writer.Write((new Vector3(frame.transformPrev.M31, frame.transformPrev.M32, frame.transformPrev.M33)).Length());

            WriteChunkInfoEnd(cin, st, writer);
        }

        /// <summary>
        /// Writes the node name, or the literal "$$$DUMMY" for frames without a faced mesh, then
        /// two zero 16-bit values and the parent node number set by SetFrameHierarchyLevel.
        /// </summary>
        private void WriteKeyFrameHierarchyChunk(FrameDerived frame, bool isDummy, FileStream st, BinaryWriter writer)
        {
            if (isDummy)
            {
                WriteStringChunk("$$$DUMMY", writer);
            }
            else
            {
                WriteStringChunk(frame.Name, writer);
            }

            writer.Write((UInt16)0);
            writer.Write((UInt16)0);
            writer.Write((Int16)frame.frameLevel);
        }

        /// <summary>
        /// Returns true once the converted character is saved, even if the optional animation
        /// import then fails, and false if the user cancels the options dialog.
        /// </summary>
        public bool Import3ds(Form activatingForm, string fileName, string typeName, DataSet dsCharacterList, string studioName,
            string projectName, string groupName, string characterName)
        {
            bool returnValue = false;
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            Object_3ds object_3ds = null;
            
            ChunkInfo_3ds cin;
            // Parsing starts at offset 0 with the main chunk; on any error the file is closed
            // before the exception is passed on.
            try
            {
                fs.Position = 0;
                object_3ds = new Object_3ds();
                object_3ds.filename = fileName;
                cin = ReadChunkInfo(fs);
                ReadMainChunk(cin, fs, object_3ds);
            }
            catch(Exception ex)
            {
                fs.Close();
                throw (ex);
            }
            fs.Close();
            if (object_3ds == null)
            {
                throw (new Exception());
            }

            // Finds the largest key time over the position, rotation and scale tracks of all
            // frames, which sets the animation's time range.
            int maxTimeReading = 0;
            try
            {
                foreach (Frame_3ds frame_3ds in object_3ds.frames)
                {
                    if (frame_3ds.vPositions != null)
                    {
                        foreach (int reading in frame_3ds.positionKeysPositions)
                        {
                            if (reading > maxTimeReading)
                            {
                                maxTimeReading = reading;
                            }
                        }
                    }

                    if (frame_3ds.rotationMatrices != null)
                    {
                        foreach (int reading in frame_3ds.rotationKeysPositions)
                        {
                            if (reading > maxTimeReading)
                            {
                                maxTimeReading = reading;
                            }
                        }
                    }

                    if (frame_3ds.vScales != null)
                    {
                        foreach (int reading in frame_3ds.scaleKeysPositions)
                        {
                            if (reading > maxTimeReading)
                            {
                                maxTimeReading = reading;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if(graphicWindow.Debuging)
                {
                    MessageBox.Show(ex.ToString());
                }
            }

            File3dsImportOptions importOptions = new File3dsImportOptions(maxTimeReading, graphicWindow, null);
            if(importOptions.ShowDialog() == DialogResult.OK)
            {
                activatingForm.Cursor = Cursors.WaitCursor;
                graphicWindow.mainForm.Cursor = Cursors.WaitCursor;

                // The option decides whether each frame starts from its first key or from its
                // original values.
                bool applyAnimation = importOptions.ApplyAnimation;
                BaseCharacterHolder characterHolder =
                    Convert3dsObjectToCharacterHolder(object_3ds, characterName, applyAnimation);

                // Rows 2 and 3 are swapped, so with the row-vector product a point (x, y, z)
                // becomes (x, z, y).
                Matrix additionalMatrix = Matrix.Identity;
                additionalMatrix.M11 = 1.0f;
                additionalMatrix.M12 = 0.0f;
                additionalMatrix.M13 = 0.0f;
                additionalMatrix.M21 = 0.0f;
                additionalMatrix.M22 = 0.0f;
                additionalMatrix.M23 = 1.0f;
                additionalMatrix.M31 = 0.0f;
                additionalMatrix.M32 = 1.0f;
                additionalMatrix.M33 = 0.0f;
                
                // Captures each frame's transformPrev before the common import step so the
                // untouched 3DS matrices can be put back before sampling.
                Hashtable savedFrameMatrices = new Hashtable();
                Hashtable frame3dsHashtable = new Hashtable();
                foreach (Frame_3ds originalFrame3ds in object_3ds.frames)
                {
                    savedFrameMatrices[originalFrame3ds.frame] = originalFrame3ds.frame.transformPrev;
                    frame3dsHashtable[originalFrame3ds.frame] = originalFrame3ds;
                }
                savedFrameMatrices[characterHolder.CharacterObject.frameRoot] =
                    characterHolder.CharacterObject.frameRoot.transformPrev;

                // Every vertex of every component then gets its smoothing group assignment.
                DoCommonImportTask(characterHolder, true, additionalMatrix, true, true);

                foreach (BaseComponent link in characterHolder.components)
                {
                    foreach (BaseVertex vertex in link.vertices)
                    {
                        BaseVertex.AssignAttachingSmoothGroup(vertex);
                    }
                }

                Bitmap icon = null;
                if (AnimationStorer.SaveCharacterHolder(dsCharacterList, characterHolder, icon,
                    studioName, projectName, groupName, characterName, typeName, -1))
                {
                    returnValue = true;

                    // Animation is sampled only when the user asked for it, some key time is above
                    // 0, and a positive length was chosen.
                    if (importOptions.ImportAnimation && maxTimeReading > 0 && importOptions.AnimationLength > 0)
                    {
                        try
                        {
                            string name = characterName + "_x";
                            // Gathers names already used in the same studio, project and group so
                            // the new animation character gets a name distinct from them.
                            ArrayList nameList = new ArrayList();
                            foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
                            {
                                if (
                                    ((string) row["StudioName"] == studioName &&
                                     (string) row["ProjectName"] == projectName) &&
                                    (string) row["GroupName"] == groupName)
                                {
                                    nameList.Add((string) row["Name"]);
                                }
                            }
                            name = My3DUtil.GetUniqueName(nameList, name);


                            Character storingC = CreateAnimationCharacter(graphicWindow, characterHolder, dsCharacterList,
                                studioName, projectName,
                                groupName, name);

                            if (storingC != null)
                            {
                                // Pairs each frame of the imported character with its counterpart
                                // on the new character, and the import matrices are restored
                                // before sampling.
                                Hashtable frameHashtable = BuildFrameLinkTableBTWTwoIdeticalCharacters(characterHolder.CharacterObject, storingC);
                                foreach(FrameDerived frame in savedFrameMatrices.Keys)
                                {
                                    frame.transformPrev = frame.TransformationMatrix = (Matrix) savedFrameMatrices[frame];
                                }

                                BoneAction boneAction = CreateBoneAction(storingC, 0.1f);
                                // Takes AnimationLength + 1 samples; with a maximum key time of
                                // 100 and a length of 10, samples fall at times 0, 10, 20, …, 100.
                                for (int reading = 0; reading < importOptions.AnimationLength + 1; reading++)
                                {
                                    float readingF = reading*maxTimeReading/(float) importOptions.AnimationLength;
                                    foreach (Frame_3ds frame_3ds in object_3ds.frames)
                                    {
                                        // Every 3DS frame is posed at the sample time before any
                                        // matrices are read.
                                        frame_3ds.SetMatrix(readingF);
                                    }

                                    // Snapshots each linked frame's matrix before the conversion
                                    // so the conversion's changes to these frames do not carry
                                    // into the next sample.
                                    Hashtable currentMatrixHashtable = new Hashtable();
                                    foreach (FrameDerived frame in frameHashtable.Keys)
                                    {
                                        currentMatrixHashtable[frame] = frame.transformPrev;
                                    }
                                    ConvertToLeftHandedSystem(characterHolder.CharacterObject, characterHolder, additionalMatrix);

                                    // The converted matrix and scale go to the paired frame on the
                                    // new character; pairs with no counterpart are skipped.
                                    foreach (FrameDerived frame in frameHashtable.Keys)
                                    {
                                        FrameDerived frameT = (FrameDerived) frameHashtable[frame];
                                        if (frameT != null)
                                        {
                                            frameT.transformPrev = frameT.TransformationMatrix = frame.transformPrev;
                                            frameT.vScale = frame.vScale;
                                        }
                                    }
                                    foreach (FrameDerived frame in currentMatrixHashtable.Keys)
                                    {
                                        frame.transformPrev = frame.TransformationMatrix = (Matrix) currentMatrixHashtable[frame];
                                    }
                                    
                                    // Builds one step per linked frame at this sample index, filed
                                    // under that frame's action.
                                    foreach (FrameDerived frame in frameHashtable.Keys)
                                    {
                                        Frame_3ds frame3ds = (Frame_3ds) frame3dsHashtable[frame];
                                        FrameDerived frameOnCharacter = (FrameDerived) frameHashtable[frame];

                                        FrameAction frameAction = (FrameAction) boneAction.frameActionsHashtable[frameOnCharacter];
                                        FrameActionStep frameActionStep = new FrameActionStep();
                                        frameActionStep.timeScaleReading = reading;
                                        frameActionStep.parent = frameAction;

                                        frameActionStep.boneActionSettings = new BoneActionSettings();
                                        frameActionStep.boneActionSettings.parentBoundaryAngle = 0;
                                        if (frame3ds != null)
                                        {
                                            // The parent's scale is folded in before the row
                                            // lengths are measured.
                                            Matrix matrix = frameOnCharacter.TransformationMatrix;
                                            if (frameOnCharacter.parentFrame != null)
                                            {
                                                matrix *= Matrix.Scaling(frameOnCharacter.parentFrame.vScale);
                                            }
                                            Vector3 v0 = new Vector3(matrix.M11, matrix.M12, matrix.M13);
                                            Vector3 v1 = new Vector3(matrix.M21, matrix.M22, matrix.M23);
                                            Vector3 v2 = new Vector3(matrix.M31, matrix.M32, matrix.M33);
                                            // Scale per axis is the row length over the frame's
                                            // original 3DS scale; a row length of 4 with original
                                            // scale 2 gives 2, and dividing the row by 2 leaves a
                                            // row of length 2.
                                            frameOnCharacter.vScale =
                                                new Vector3(
                                                    v0.Length()/frame3ds.originalScale.X,
                                                    v1.Length()/frame3ds.originalScale.Y,
                                                    v2.Length()/frame3ds.originalScale.Z);
                                            frameOnCharacter.transformPrev.M11 = matrix.M11/frameOnCharacter.vScale.X;
                                            frameOnCharacter.transformPrev.M12 = matrix.M12/frameOnCharacter.vScale.X;
                                            frameOnCharacter.transformPrev.M13 = matrix.M13/frameOnCharacter.vScale.X;
                                            frameOnCharacter.transformPrev.M21 = matrix.M21 / frameOnCharacter.vScale.Y;
                                            frameOnCharacter.transformPrev.M22 = matrix.M22 / frameOnCharacter.vScale.Y;
                                            frameOnCharacter.transformPrev.M23 = matrix.M23 / frameOnCharacter.vScale.Y;
                                            frameOnCharacter.transformPrev.M31 = matrix.M31 / frameOnCharacter.vScale.Z;
                                            frameOnCharacter.transformPrev.M32 = matrix.M32 / frameOnCharacter.vScale.Z;
                                            frameOnCharacter.transformPrev.M33 = matrix.M33 / frameOnCharacter.vScale.Z;
                                            frameActionStep.boneActionSettings.matrix = frameOnCharacter.transformPrev;
                                            frameActionStep.boneActionSettings.vScale = frameOnCharacter.vScale;
                                        }
                                        else
                                        {
                                            frameActionStep.boneActionSettings.matrix = frameOnCharacter.transformPrev;
                                            frameActionStep.boneActionSettings.vScale = frameOnCharacter.vScale;
                                        }

                                        frameAction.steps.Add(frameActionStep);

                                        // At the first sample the parentless frame is pinned with
                                        // its combined scale-then-matrix value.
                                        if (reading == 0 && frameOnCharacter.parentFrame == null)
                                        {
                                            frameActionStep.isPinned = true;
                                            frameActionStep.combinedToBaseMatrix =
                                                new ReferenceMatrix(
                                                    Matrix.Scaling(frameActionStep.boneActionSettings.vScale)*
                                                    frameActionStep.boneActionSettings.matrix);

                                            BoneAction.GeneratePinFrameInfo(boneAction, frameOnCharacter, 0);
                                        }
                                    }
                                }
                                
                                // Steps are sorted by time for each action.
                                foreach (FrameAction frameAction in boneAction.frameActionsHashtable.Values)
                                {
                                    frameAction.SortStepsByTime();
                                }

                                DataSet dsAnimation =
                                    AnimationStorer.GetCharacterIndividualDataSet(storingC.characterID);

                                // Imported animations are always filed under these fixed project
                                // and group names.
                                string projectNameInAnimation = "Imported_Animations";
                                string groupNameInAnimation = "imported_animation";

                                storingC.characterName = name;
                                AnimationSaveForm.AddAnimationIntoCharacterAnimationCollection(dsAnimation,
                                    storingC, graphicWindow,
                                    BoneAction.Type.Standard, boneAction.secondsPerTimeScale,
                                    System.Guid.NewGuid().ToString(),
                                    groupNameInAnimation, projectNameInAnimation);
                            }
                        }
                        catch(Exception ex)
                        {
                            // In debug mode the full exception is shown; in every case a short
                            // failure message follows.
                            if (graphicWindow.Debuging)
                            {
                                MessageBox.Show(ex.ToString());
                            }
                            MessageBox.Show("Failed to import animation.");
                        }
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Throws if the file held no meshes, then builds a new character whose root comes from the
        /// file's root frame or, lacking one, a new identity root.
        /// </summary>
        private BaseCharacterHolder Convert3dsObjectToCharacterHolder(Object_3ds object_3ds, string characterName, bool applyAnimation)
        {
            if (object_3ds.meshes == null || object_3ds.meshes.Count == 0)
            {
                throw (new Exception());
            }

            object_3ds.TransformVerticesToLocal();
            
            // The flag is fixed to true, so every mesh with U coordinates gets V flipped as 1 - V;
            // 0.25 becomes 0.75.
            bool flipUV = true;
            if(flipUV)
            {
                foreach (Mesh_3ds mesh_3ds in object_3ds.meshes)
                {
                    if (mesh_3ds.mappingUs != null)
                    {
                        for (int reading = 0; reading < mesh_3ds.mappingUs.Length; reading++)
                        {
                            mesh_3ds.mappingVs[reading] = 1.0f - mesh_3ds.mappingVs[reading];
                        }
                    }
                }
            }

            Character character = new StandardCharacter(-1, -1, null, false, characterName,
                                                        null, null, System.Guid.NewGuid().ToString(), false, null, null,
                                                        graphicWindow,
                                                        false, false);
            BaseCharacterHolder characterHolder = new BaseCharacterHolder();
            characterHolder.CharacterObject = character;
            characterHolder.skinMaterials = object_3ds.skinMaterials;
            character.genericName = null;
            character.isInModeling = true;
            character.boneVisible = true;
            // Without a file root frame, every mesh hangs under a new "Bone_Root" frame, each on
            // its own new child frame.
            if (object_3ds.rootFrame == null)
            {
                character.frameRoot = new FrameDerived();
                character.frameRoot.TransformationMatrix = Matrix.Identity;
                character.frameRoot.TransformMatrixPrev = Matrix.Identity;
                character.frameRoot.Name = "Bone_Root";
                character.frameRoot.character = character;
                foreach (Mesh_3ds mesh_3ds in object_3ds.meshes)
                {
                    FrameDerived frame = null;
                    frame = new FrameDerived();
                    frame.character = character;
                    Frame.AppendChild(character.frameRoot, frame);
                    BuildComponentFrom3dsMesh(characterHolder, frame, mesh_3ds);
                }
            }
            else
            {
                // With a root frame, meshes whose names match frames in the tree are attached to
                // those frames and removed from the list first; the loop below then gives each
                // remaining mesh a new child frame.
                character.frameRoot = object_3ds.rootFrame;
                character.frameRoot.Name = "Bone_Root";
                BuildComponentFrom3dsMesh(characterHolder, object_3ds, character.frameRoot);
                foreach (Mesh_3ds mesh_3ds in object_3ds.meshes)
                {
                    FrameDerived frame = null;
                    frame = new FrameDerived();
                    frame.character = character;
                    Frame.AppendChild(character.frameRoot, frame);
                    BuildComponentFrom3dsMesh(characterHolder, frame, mesh_3ds);
                }
            }

            // Poses each frame from its first position, rotation and scale keys, using its
            // original values for any track with no keys.
            if(applyAnimation)
            {
                foreach (Frame_3ds frame in object_3ds.frames)
                {
                    Vector3 v = frame.originalPos;
                    if (frame.vPositions != null && frame.vPositions.Length > 0)
                    {
                        v = frame.vPositions[0];
                    }

                    Matrix m = frame.originalRotationMatrix;
                    if (frame.rotationMatrices != null && frame.rotationMatrices.Length > 0)
                    {
                        m = frame.rotationMatrices[0];
                    }

                    Vector3 v2 = frame.originalScale;
                    if (frame.vScales != null && frame.vScales.Length > 0)
                    {
                        v2 = frame.vScales[0];
                    }
                    frame.SetMatrix(v, m, v2);
                }
            }

            // Runs for every frame whether or not the animation was applied.
            foreach (Frame_3ds frame in object_3ds.frames)
            {
                frame.RetrieveOriginalData();
            }

            return characterHolder;
        }

        /// <summary>
        /// Visits the whole tree below and beside the given frame in preorder, resetting each
        /// frame's matrices to identity and attaching the mesh named like it.
        /// </summary>
        private void BuildComponentFrom3dsMesh(BaseCharacterHolder characterHolder, Object_3ds object_3ds, FrameDerived frame)
        {
            frame.TransformationMatrix = Matrix.Identity;
            frame.TransformMatrixPrev = Matrix.Identity;
            frame.character = characterHolder.CharacterObject;
            // The root frame never takes a mesh by name.
            if (frame != object_3ds.rootFrame)
            {
                Mesh_3ds mesh_3ds = null;
                // The first mesh with the same name as the frame wins; the loop breaks before the
                // list is changed.
                foreach(Mesh_3ds mesh in object_3ds.meshes)
                {
                    if(mesh.name == frame.Name)
                    {
                        mesh_3ds = mesh;
                        break;
                    }
                }

                if (mesh_3ds != null)
                {
                    // Removing the mesh keeps it from being matched again and from the caller's
                    // loop for unmatched meshes.
                    object_3ds.meshes.Remove(mesh_3ds);
                    BuildComponentFrom3dsMesh(characterHolder, frame, mesh_3ds);
                    // The mesh's vertex, UV, face and smoothing arrays are set to null once the
                    // component has been built from them.
                    mesh_3ds.mappingUs = null;
                    mesh_3ds.mappingVs = null;
                    mesh_3ds.points = null;
                    mesh_3ds.faceIndices = null;
                    mesh_3ds.faceSmooths = null;
                }
            }
            if (frame.FrameFirstChild != null)
            {
                BuildComponentFrom3dsMesh(characterHolder, object_3ds, (FrameDerived) frame.FrameFirstChild);
            }
            if (frame.FrameSibling != null)
            {
                BuildComponentFrom3dsMesh(characterHolder, object_3ds, (FrameDerived) frame.FrameSibling);
            }
        }
    }
}
