/*
 * Manages the disk folders and the per-character DataSet rows for characters and their meshes.
 * Folder paths are built under the application startup directory as Character_<id>, with Mesh_<id>
 * subfolders. Some path getters create the folder as a side effect, while the delete helpers
 * remove folders recursively and ignore failures. PopulateCharacterIndividualDataSet and its model
 * variant add a mesh row, write the mesh's source data into the folder named by the same mesh ID,
 * fill the frame and ambient tables, and hand the DataSet to WriteCharacterIndividualDataSet.
 * Thumbnails are stored as a PNG inside the mesh folder.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using LanlaNor.FileManagerTwoPointOne;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{

    public partial class AnimationStorer
    {
        /// <summary>
        /// Returns the Description of the first CharacterMeshTable row whose ID equals meshID, or
        /// null when no row matches. A null dsCharacter is replaced by the DataSet loaded through
        /// GetCharacterIndividualDataSet for characterID. A DataSet that is passed in is used as
        /// is, and characterID is then ignored.
        /// </summary>
        public static string FindMeshName(DataSet dsCharacter, int characterID, int meshID)
        {
            string meshName = null;

            if (dsCharacter == null)
            {
                dsCharacter = GetCharacterIndividualDataSet(characterID);
            }

            foreach (DataRow row in dsCharacter.Tables["CharacterMeshTable"].Rows)
            {
                // The cast unboxes the ID column as int, so a row holding DBNull or another type
                // throws instead of being skipped.
                if ((int)row["ID"] == meshID)
                {
                    meshName = (string)row["Description"];
                    break;
                }
            }
            return meshName;
        }

        /// <summary>
        /// Builds &lt;StartupPath&gt;\Media\Animation Data\Characters Data
        /// Sets\Character_&lt;id&gt; and creates that folder when it is missing, so callers can
        /// write into the returned path at once. For example, characterID 7 gives a path ending in
        /// Character_7. The path is returned whether or not a directory was created.
        /// </summary>
        public static string GetCharacterIndividualFolderPath(int characterID)
        {


            string characterPath =
            Application.StartupPath + @"\Media\Animation Data\Characters Data Sets\Character_" + characterID.ToString();

            DirectoryInfo dir =
            new System.IO.DirectoryInfo(characterPath);

            // An ID of -1 never creates a folder, but a path ending in Character_-1 is still
            // returned.
            if (!dir.Exists && characterID != -1)
            {
                dir.Create();
            }

            return characterPath;
        }

        /// <summary>
        /// Builds the Mesh_&lt;id&gt; subfolder path without creating the mesh folder, unlike
        /// GetCharacterIndividualMeshFolderPath. The call to GetCharacterIndividualFolderPath still
        /// creates the character folder when it is missing and the ID is not -1.
        /// </summary>
        public static string GetCharacterMeshFolderPath(int characterID, int meshID)
        {
            string path = GetCharacterIndividualFolderPath(characterID);
            return path + "\\" + "Mesh_" + meshID.ToString();
        }

        /// <summary>
        /// Removes the character folder and everything in it, using the same path rule as
        /// GetCharacterIndividualFolderPath but creating nothing. Any exception from the recursive
        /// delete is swallowed, for example one caused by a file in use. The folder may then
        /// remain, possibly only partly emptied, and the caller gets no signal.
        /// </summary>
        public static void DeleteCharacterIndividualFolder(int characterID)
        {
            string characterPath =
          Application.StartupPath + @"\Media\Animation Data\Characters Data Sets\Character_" + characterID.ToString();

            DirectoryInfo dir =
            new System.IO.DirectoryInfo(characterPath);

            if (dir.Exists)
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Works like GetCharacterMeshFolderPath but also creates the Mesh_&lt;id&gt; folder when
        /// it is missing and meshID is not -1. The character folder is created first by
        /// GetCharacterIndividualFolderPath, so for valid IDs both levels exist on return.
        /// </summary>
        public static string GetCharacterIndividualMeshFolderPath(int characterID, int meshID)
        {

            string characterPath =
            GetCharacterIndividualFolderPath(characterID) + "\\" + "Mesh_" + meshID.ToString();

            DirectoryInfo dir =
            new System.IO.DirectoryInfo(characterPath);

            if (!dir.Exists && meshID != -1)
            {
                dir.Create();
            }


            return characterPath;
        }

        /// <summary>
        /// Removes the matching mesh row from the DataSet, deletes the mesh folder, and then writes
        /// the DataSet. Returns true only if none of these steps threw.
        /// </summary>
        public static bool DeleteMesh(DataSet dsCharacterIndividual, int characterID, int meshID)
        {
            bool result;

            try
            {
                // Committing earlier edits first puts every row in the Unchanged state. Delete
                // then marks the target row as Deleted instead of dropping it outright, which is
                // what happens to a row still in the Added state, so the delete is the change that
                // gets written.
                dsCharacterIndividual.AcceptChanges();

                foreach (DataRow row in dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
                {
                    if ((int)row["ID"] == meshID)
                    {
                        row.Delete();
                        // Only the first row with this ID is marked. Breaking right away also
                        // means the loop never reads fields from the row just deleted.
                        break;
                    }
                }

                // The folder is deleted even when no row matched meshID. Folder failures are
                // swallowed inside the helper, so they never turn the result into false.
                DeleteCharacterIndividualMeshFolderPath(characterID, meshID);
                WriteCharacterIndividualDataSet(dsCharacterIndividual);
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Recursively deletes the mesh folder if it exists and ignores any error. Because the path
        /// comes from GetCharacterMeshFolderPath, this call can create an empty character folder
        /// when that folder was missing.
        /// </summary>
        public static void DeleteCharacterIndividualMeshFolderPath(int characterID, int meshID)
        {

            string path = GetCharacterMeshFolderPath(characterID, meshID);

            DirectoryInfo dir =
            new System.IO.DirectoryInfo(path);

            if (dir.Exists)
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Deletes each subfolder of the characters data folder whose full path does not match the
        /// Character_&lt;id&gt; path of a row in CharacterTable. Failures, including failure to
        /// load the list, are swallowed, so the method never throws.
        /// </summary>
        public static void DeleteAlientCharacterFolders()
        {
            try
            {
                DataSet dataSet = GetCharacterListDataSet();
                if (dataSet != null)
                {
                    ArrayList characterIDs = new ArrayList();
                    foreach (DataRow row in dataSet.Tables["CharacterTable"].Rows)
                    {
                        // IDs are stored boxed. The foreach over int below unboxes them, and a
                        // non-int ID throws into the outer catch, which ends the whole cleanup.
                        characterIDs.Add(row["ID"]);
                    }
                    bool keep;
                    ArrayList characterDirs = new ArrayList();
                    foreach (int id in characterIDs)
                    {
                        // Expected paths use the same literal as GetCharacterIndividualFolderPath.
                        // The match below is an exact, case-sensitive comparison with
                        // DirectoryInfo.FullName, so a folder survives only when both strings
                        // agree character for character.
                        characterDirs.Add(Application.StartupPath + @"\Media\Animation Data\Characters Data Sets\Character_" + id.ToString());
                    }
                    // The folders scanned come from AnimationDataCharactersFolderPath under the
                    // startup path, while the kept names come from the literal above. The two must
                    // name the same directory for any folder to be kept.
                    DirectoryInfo dirAnimDataCharacters =
                        new System.IO.DirectoryInfo(Application.StartupPath + AnimationDataCharactersFolderPath);
                    if (dirAnimDataCharacters.Exists)
                    {
                        DirectoryInfo[] dirs = dirAnimDataCharacters.GetDirectories();
                        if (dirs != null)
                        {
                            foreach (DirectoryInfo dir in dirs)
                            {
                                keep = false;
                                foreach (string idDir in characterDirs)
                                {

                                    if (dir.FullName == idDir)
                                    {
                                        // Removing the matched path shortens the later scans.
                                        // Removing from the list inside its own foreach is only
                                        // safe because the loop breaks right after.
                                        characterDirs.Remove(idDir);
                                        keep = true;
                                        break;
                                    }

                                }
                                // A folder with no matching character row is deleted with its
                                // contents. A failure on one folder is ignored and the scan goes
                                // on with the next.
                                if (!keep)
                                {
                                    try
                                    {
                                        dir.Delete(true);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Refreshes the frame matrices. When setPositionDirInfo is true, it also makes the root
        /// frame the default position frame and derives its main and second reference directions
        /// from the root's transformation.
        /// </summary>
        private static void SetRootFrameMatrixOnInitialStart(Character character, bool setPositionDirInfo)
        {

            character.UpdateFrameMatrices();
            Matrix m = character.frameRoot.TransformationMatrix;
            if (setPositionDirInfo)
            {

                character.DefaultPositionFrame = character.frameRoot;
                // The forward axis (0,0,-1) and right axis (1,0,0) are carried into the root
                // frame's local space by the inverse root matrix. TransformNormal ignores
                // translation, and Normalize removes any scale. With an identity root matrix, the
                // two directions stay (0,0,-1) and (1,0,0).
                character.defaultPositionFrameDirectionMain = Vector3.TransformNormal(new Vector3(0, 0, -1.0f), Matrix.Invert(m));
                character.defaultPositionFrameDirectionMain.Normalize();

                character.defaultPositionFrameDirectionSecond = Vector3.TransformNormal(new Vector3(1.0f, 0, 0), Matrix.Invert(m));
                character.defaultPositionFrameDirectionSecond.Normalize();

            }
        }

        /// <summary>
        /// Adds one mesh row for the character to the character DataSet and writes its data into a
        /// new Mesh_&lt;id&gt; folder. It then optionally fills FrameTable, rebuilds the ambient
        /// colour rows for the mesh, writes the DataSet, and disposes the character. meshID returns
        /// the ID given to the new row, which is also the folder name.
        /// </summary>
        public static void PopulateCharacterIndividualDataSet(DataSet dataSet, Character character, string meshDescription, bool hasExternalFiles, bool isFillFrameTableToo, out int meshID)
        {


            // Only these two character kinds have their root frame recorded as the default
            // position frame before the row is built.
            if ((character is StandardCharacter || character is StandardSingleMeshCharacter))
            {
                SetRootFrameMatrixOnInitialStart(character, true);
            }
            // The character ID is the text after the first underscore of DataSetName. For a name
            // ending in _12 this gives "12". int.Parse throws when that text is not an integer.
            string DS_ID_String = dataSet.DataSetName.Substring(dataSet.DataSetName.IndexOf('_') + 1, dataSet.DataSetName.Length - dataSet.DataSetName.IndexOf('_') - 1);
            int characterID = int.Parse(DS_ID_String);

            // The name is spelled characterMeshTable here. DataTableCollection falls back to a
            // case-insensitive match when no table has that exact case, which reaches the table
            // the other methods call CharacterMeshTable.
            DataTable meshTable = dataSet.Tables["characterMeshTable"];

            // choose a meshid that is greater than any meshID in list
            // choose the max  meshid and add 1
            meshID = maxNameLength;
            // An empty table keeps the starting value as the ID. Otherwise the ID is one above the
            // larger of the starting value and the highest existing ID. For example, existing IDs
            // 3 and 5 with a lower starting value give 6.
            if ((meshTable.Rows).Count > 0)
            {
                foreach (DataRow row in meshTable.Rows)
                {
                    if ((int)row["ID"] > meshID)
                        meshID = (int)(row["ID"]);
                }
                meshID += 1;
            }

            DataRow newRow = meshTable.NewRow();
            newRow["ID"] = meshID;

            newRow["IsIntrinsic"] = false;
            // OriginalGUID is copied from this value further down, so a new mesh starts out as its
            // own original.
            newRow["GUID"] = System.Guid.NewGuid().ToString();

            int numVertices;

            int numFaces;

            if (character != null)
            {

                character.GetProperties(out numVertices, out numFaces);
                newRow["NumVertices"] = numVertices;
                newRow["NumFaces"] = numFaces;
            }
            else
            {
                newRow["NumVertices"] = 0;
                newRow["NumFaces"] = 0;
            }


            newRow["IsModelFormat"] = false;
            newRow["OriginalGUID"] = newRow["GUID"];
            newRow["CopyRightProtectionEnabled"] = true;
            newRow["CopyRightProtected"] = false;
            newRow["ShareProtectionEnabled"] = true;
            newRow["ShareProtected"] = false;
            newRow["Description"] = (meshDescription != null) ? meshDescription : string.Empty;
            newRow["ExportToXFileDisabled"] = character.exportToXFileDisabled;

            // object radius
            float radiusObject = character.objectRadius;
            // The stored radius is the larger of the character's own radius and the radius
            // computed from its frame hierarchy. When both are below 1e-10, including negative
            // values, 50 is used, so the stored radius is never below 1e-10.
            float radiusObject2 = Character.ComputeObjectRadiusFromHierarchy(character);
            if (radiusObject < radiusObject2)
            {
                radiusObject = radiusObject2;
            }

            if (radiusObject < 0.0000000001f)
            {	// very small so just use something reasonable
		        
                radiusObject = 50.0f; // 50 mm is just 2 in
            }
      
                newRow["ObjectRadiusStatic"] = radiusObject;

       
            

            // scale
            newRow["Scale"] = 1.0f;

            //MeshPalette Modifier
            newRow["MeshPaletteEntriesModifier"] = character.meshPaletteEntriesModifier;

            // The position frame name falls back to the root frame's name when no default position
            // frame was set. Effect characters override it with the root's first child, or with
            // the root when it has no child.
            newRow["PosFN"] = character.defaultPositionFrame != null ? character.defaultPositionFrame.Name : character.frameRoot.Name;

            if (character is EffectCharacter)
            {
                newRow["PosFN"] = ((character.frameRoot.FrameFirstChild != null) ? character.frameRoot.FrameFirstChild.Name : character.frameRoot.Name);
            }
            newRow["PosFDMX"] = character.defaultPositionFrameDirectionMain.X;
            newRow["PosFDMY"] = character.defaultPositionFrameDirectionMain.Y;
            newRow["PosFDMZ"] = character.defaultPositionFrameDirectionMain.Z;
            newRow["PosFDSX"] = character.defaultPositionFrameDirectionSecond.X;
            newRow["PosFDSY"] = character.defaultPositionFrameDirectionSecond.Y;
            newRow["PosFDSZ"] = character.defaultPositionFrameDirectionSecond.Z;

            // use has alpha, color reflectivity for just one texture
            newRow["HasAlpha"] = false;
            // Only the first texture's alpha state is recorded. The entry is unboxed as bool, so a
            // non-bool entry throws.
            if (character.textureAlphaStates != null && character.textureAlphaStates.Count > 0)
            {

                newRow["HasAlpha"] = (bool)character.textureAlphaStates[0];

            }
            else
            {

                newRow["HasAlpha"] = false;

            }
            // specular no longer used
            newRow["SpecClrA"] = -1;
            newRow["SpecClrR"] = -1;
            newRow["SpecClrG"] = -1;
            newRow["SpecClrB"] = -1;
            newRow["SpecularPower"] = -1;

            newRow["LightingEnabled"] = character.LightingEnabled;

            // face cull mode
            newRow["FaceCullMode"] = ((int)(character.FaceCullMode));

            // default is zero and zero
            newRow["Num_rows"] = 0;
            newRow["Num_columns"] = 0;

            // Terrain stores its grid dimensions here. Every other kind keeps 0 rows by 0 columns.
            if (character is TerrainCharacter)
            {
                newRow["Num_rows"] = ((TerrainCharacter)character).numRows;
                newRow["Num_columns"] = ((TerrainCharacter)character).numColumns;
            }


            // combinedStream starts as the character's own skin data. It is replaced only when an
            // inheriting row with SpecificData exists below.
            MemoryStream skinDataStream = character.GetSkinSpecificData();
            MemoryStream combinedStream = skinDataStream;

            // check for copy inherit skin and use it if it exists
            // and if it was created with this tool for the same character
            // NOTE: For skin copies, the undo skin is just left with default parameters.
            // Subsequent changes to settings are not put into the undo because the skin
            // is updated after the fact after the save has completed in the tool
            if (meshTable.Rows.Count > 0)
            {
                // newRow is not yet in the table, so Rows[0] is the first row that existed before
                // this call. When that row carries SpecificData, its radius, position-frame, eye
                // and shadow columns replace the values set above, and its specific data is merged
                // with this character's skin data.
                if (meshTable.Rows[0]["SpecificData"] != System.DBNull.Value)
                {
                    DataRow inheritRow = meshTable.Rows[0];
                    // Unboxing with (float) requires the stored radius to be a float. DBNull or a
                    // double would throw here.
                    newRow["ObjectRadiusStatic"] = (float)inheritRow["ObjectRadiusStatic"];
                    newRow["PosFN"] = inheritRow["PosFN"];
                    newRow["PosFDMX"] = inheritRow["PosFDMX"];
                    newRow["PosFDMY"] = inheritRow["PosFDMY"];
                    newRow["PosFDMZ"] = inheritRow["PosFDMZ"];
                    newRow["PosFDSX"] = inheritRow["PosFDSX"];
                    newRow["PosFDSY"] = inheritRow["PosFDSY"];
                    newRow["PosFDSZ"] = inheritRow["PosFDSZ"];
                    newRow["EyeFN"] = inheritRow["EyeFN"];
                    newRow["EyeDirX"] = inheritRow["EyeDirX"];
                    newRow["EyeDirY"] = inheritRow["EyeDirY"];
                    newRow["EyeDirZ"] = inheritRow["EyeDirZ"];
                    newRow["EyeUpX"] = inheritRow["EyeUpX"];
                    newRow["EyeUpY"] = inheritRow["EyeUpY"];
                    newRow["EyeUpZ"] = inheritRow["EyeUpZ"];
                    newRow["EyePosX"] = inheritRow["EyePosX"];
                    newRow["EyePosY"] = inheritRow["EyePosY"];
                    newRow["EyePosZ"] = inheritRow["EyePosZ"];
	
                    newRow["ShadowTxCharacterGuid"] = inheritRow["ShadowTxCharacterGuid"];
                    newRow["ShadowTxMeshGuid"] = inheritRow["ShadowTxMeshGuid"];
                    newRow["ShadowScale"] = inheritRow["ShadowScale"];
                    newRow["IsBrightenShadow"] = inheritRow["IsBrightenShadow"];
                    newRow["ShadowTransparency"] = inheritRow["ShadowTransparency"];
          


                    MemoryStream inheritDataStream = new MemoryStream((byte[])(meshTable.Rows[0]["SpecificData"]));
                    combinedStream = character.SetSkinCopyInheritanceData(skinDataStream, inheritDataStream);
                    inheritDataStream.Close();
                }
            }

            // The merged stream is read from position 0 into a byte array for the SpecificData
            // column. A null stream leaves that column unset.
            if (combinedStream != null)
            {
                byte[] btSpecificData = new byte[combinedStream.Length];
                combinedStream.Position = 0;
                combinedStream.Read(btSpecificData, 0, (int)combinedStream.Length);
                newRow["SpecificData"] = btSpecificData;
                combinedStream.Close();
            }

            // The skin stream is closed separately because the merge may have returned a different
            // stream. When both names refer to the same MemoryStream, closing it twice is
            // harmless.
            if (skinDataStream != null)
                skinDataStream.Close();

            // The row joins the in-memory table before any files are written. The file-writing
            // failure paths below remove the mesh folder and rethrow.
            meshTable.Rows.Add(newRow);

            // With external files, the character, its body mesh path and file name, and its
            // texture names are handed to CharacterSourceClerk.Write along with the mesh folder.
            // If that throws, the new folder is deleted before the exception propagates.
            if (hasExternalFiles)
            {
                string[] fileNames = new string[character.textureFileNames.Count];

                string[] alphaFileNames = new string[character.textureFileNames.Count];

                try
                {
                    string path = GetCharacterIndividualMeshFolderPath(characterID, meshID);
                    CharacterSourceClerk.Write(character, character.bodyMeshPath, character.bodyMeshFileName, character.textureFileNames, path);
                }
                catch (Exception e)
                {
                    DeleteCharacterIndividualMeshFolderPath(characterID, meshID);
                    throw e;
                }
            }
            else
            {
                // Without external files, the character's in-memory bytes are written by the Write
                // overload matching its concrete type, tested in this order with is. A type
                // deriving from an earlier tested type therefore takes that earlier branch. Each
                // branch then clears the byte field it wrote.
                string path = GetCharacterIndividualMeshFolderPath(characterID, meshID);

                if (character is SoundContainerCharacter)
                {
                    CharacterSourceClerk.Write(((SoundContainerCharacter)character).soundFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                    ((SoundContainerCharacter)character).soundFileBytes = null;
                }
                else
                    if (character is TextureContainerCharacter)
                    {
                        CharacterSourceClerk.Write(((TextureContainerCharacter)character).textureFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                        ((TextureContainerCharacter)character).textureFileBytes = null;
                    }
                    else
                        if (character is BillBoardCharacter)
                        {
                            CharacterSourceClerk.Write(((BillBoardCharacter)character).textureFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                            ((BillBoardCharacter)character).textureFileBytes = null;
                        }
                        else
                            if (character is WaterCharacter)
                            {
                                // Water writes two texture buffers together, the surface texture
                                // at index 0 and the sky texture at index 1.
                                byte[][] bytes = new byte[2][];
                                bytes[0] = ((WaterCharacter)character).textureFileBytes;
                                bytes[1] = ((WaterCharacter)character).textureFileBytesSky;
                                CharacterSourceClerk.Write(bytes, path, character.textureAlphaStates, character.textureFileNames);
                                ((WaterCharacter)character).textureFileBytes = null;
                            }
                            else
                                if (character is FlagCharacter)
                                {
                                    CharacterSourceClerk.Write(((FlagCharacter)character).textureFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                                    ((FlagCharacter)character).textureFileBytes = null;
                                }
                                else
                                    if (character is SkyBoxCharacter)
                                    {
                                        CharacterSourceClerk.Write(((SkyBoxCharacter)character).arTextureFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                                        ((SkyBoxCharacter)character).arTextureFileBytes = null;
                                    }
                                    else
                                        if (character is SkyDomeCharacter)
                                        {
                                            CharacterSourceClerk.Write(((SkyDomeCharacter)character).textureFileBytes, path, character.textureAlphaStates, character.textureFileNames);
                                            ((SkyDomeCharacter)character).textureFileBytes = null;
                                        }
                                        else
                                            if (character is TerrainCharacter)
                                            {
                                                // Terrain passes its single texture name and texture
                                                // bytes as one-element lists, together with its X
                                                // file bytes, and then clears all three fields.
                                                TerrainCharacter tc = ((TerrainCharacter)character);
                                                ArrayList fileNames = new ArrayList();
                                                fileNames.Add(tc.textureFileName);
                                                ArrayList alphaFileName = new ArrayList();
                                                alphaFileName.Add(tc.textureFileBytes);
                                                CharacterSourceClerk.Write(character, tc.xFileBytes, alphaFileName, fileNames, path);
                                                tc.xFileBytes = null;
                                                tc.textureFileName = null;
                                                tc.textureFileBytes = null;
                                            }
                                            else
                                                if (character is StandardCharacter || character is BaseTweeningCharacter)
                                                {
                                                    // each uses the next one if one isn't provided
                                                    CharacterSourceClerk.Write(character, character.xFileBytes, character.textureFileBytesCollection, character.textureFileNames, path);

                                                }
                                                else

                                                    CharacterSourceClerk.Write(character, path);

                // After any in-memory write, the shared byte, stream and texture-name fields on
                // the base character are cleared as well.
                character.xFileBytes = null;
                character.xFileStream = null;
                character.textureFileBytesCollection = null;
                character.textureFileNames = null;
            }

            DataTable frameTable;
            int count;
            ArrayList duplicateFrameCheck;

            // Frames are recorded for every non-tweening character. A tweening character records
            // them only when the row just added is the table's only row, which means only its
            // first mesh fills FrameTable.
            if (!(character is BaseTweeningCharacter) ||
                (character is BaseTweeningCharacter &&
                    meshTable.Rows.Count == 1))
            {

                if (isFillFrameTableToo)
                {
                    frameTable = dataSet.Tables["FrameTable"];
                    count = 0;
                    duplicateFrameCheck = new ArrayList();
                    // reset parent chain
                    if (character.allFrames != null)
                    {
                        foreach (FrameDerived frame in character.allFrames)
                        {
                            if (frame.designPurposeProperies != null)
                            {
                                frame.designPurposeProperies.followParentRotateRate.X = 1.0f;
                                frame.designPurposeProperies.followParentRotateRate.Y = 1.0f;
                                frame.designPurposeProperies.followParentRotateRate.Z = 1.0f;

                                frame.designPurposeProperies.followParentMoveRate.X = 1.0f;
                                frame.designPurposeProperies.followParentMoveRate.Y = 1.0f;
                                frame.designPurposeProperies.followParentMoveRate.Z = 1.0f;
                            }
                        }
                    }

                    // The walk starts at the root with count 0 and parent index -1. FillFrameTable
                    // fills duplicateFrameCheck, whose entries are compared as strings below.
                    FillFrameTable(character.frameRoot, ref count, -1, frameTable, duplicateFrameCheck);

                    // check for duplicate frame names
                    int checkIndex1;
                    int checkIndex2;
                    // Every ordered pair of distinct indices is compared, so n names take n*(n-1)
                    // comparisons. The first repeated name deletes the mesh folder and throws with
                    // that name. By then the mesh row has already been added to the in-memory
                    // table, and the DataSet has not been written.
                    for (checkIndex1 = 0; checkIndex1 < duplicateFrameCheck.Count; checkIndex1++)
                    {
                        for (checkIndex2 = 0; checkIndex2 < duplicateFrameCheck.Count; checkIndex2++)
                        {
                            if (checkIndex1 != checkIndex2)
                            {
                                if ((string)(duplicateFrameCheck[checkIndex1]) == (string)(duplicateFrameCheck[checkIndex2]))
                                {
                                    DeleteCharacterIndividualMeshFolderPath(characterID, meshID);
                                    throw (new Exception("Duplicate bone name \"" + (string)(duplicateFrameCheck[checkIndex1]) + "\""));
                                }
                            }
                        }
                    }
                }
            }

            // ambient lighting
            PopulateAmbientColorTable(character, dataSet, meshID);

            // for new saves
            WriteCharacterIndividualDataSet(dataSet);
            // Disposal comes last because the frame and ambient walks above still read the
            // character's frame tree and mesh containers.
            character.Dispose(false);
        }

        /// <summary>
        /// Reloads the DataSet by the character's ID and replaces the ambient rows for its meshID
        /// with the current material colours. It then writes the DataSet back.
        /// </summary>
        public static void SaveCharacterAmbientColor(Character character)
        {
            DataSet dataSet = GetCharacterIndividualDataSet(character.characterID);
            PopulateAmbientColorTable(character, dataSet, character.meshID);
            WriteCharacterIndividualDataSet(dataSet);
        }
        /// <summary>
        /// Removes every ambient row for meshID and commits the removal, then adds fresh rows by
        /// walking the frame tree from the root.
        /// </summary>
        private static void PopulateAmbientColorTable(Character character, DataSet dsCharacter, int meshID)
        {

            DataTable ambientTable = dsCharacter.Tables["AmbientColorTable"];

            ArrayList rowsToDelete = new ArrayList();
            // Rows are gathered first and deleted in a second pass. Delete drops rows still in the
            // Added state from the collection at once, which would break this enumeration.
            foreach (DataRow row in ambientTable.Rows)
            {
                // Old rows are matched on the meshID parameter, the same ID the new rows are
                // written with.
                if ((int)row["MeshID"] == meshID)
                {
                    rowsToDelete.Add(row);
                }
            }
            foreach (DataRow row in rowsToDelete)
            {
                row.Delete();
            }
            // AcceptChanges removes the Deleted rows from the table for good, so only the rows
            // added next remain for meshID. It also marks any other pending change in this table
            // as unchanged.
            ambientTable.AcceptChanges();

            PopulateAmbientColorTable(character.frameRoot, ambientTable, meshID);

        }
        /// <summary>
        /// Adds one row for each material of each mesh container on this frame. It then recurses
        /// into the first child and after that into the next sibling, so the whole subtree and the
        /// following siblings are visited depth first. Attribute is the material's index within its
        /// container, so a container with three materials gives rows with 0, 1 and 2.
        /// </summary>
        private static void PopulateAmbientColorTable(Frame frame, DataTable ambientTable, int meshID)
        {
            for (MeshContainer container = frame.MeshContainer; container != null; container = container.NextContainer)
            {
                ExtendedMaterial[] materials = container.GetMaterials();
                if (materials != null)
                {
                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                    {
                        Material material = materials[materialIndex].Material3D;
                        DataRow newRow = ambientTable.NewRow();
                        // The row is added before its columns are set, so each assignment below
                        // edits a row that is already in the table.
                        ambientTable.Rows.Add(newRow);
                        newRow["MeshID"] = meshID;
                        // Containers without a name are stored with an empty string.
                        newRow["MeshContainerName"] = (container.Name != null) ? container.Name : string.Empty;
                        newRow["Attribute"] = materialIndex;
                        newRow["R"] = material.Ambient.R;
                        newRow["G"] = material.Ambient.G;
                        newRow["B"] = material.Ambient.B;
                    }
                }
            }
            if (frame.FrameFirstChild != null)
            {
                PopulateAmbientColorTable(frame.FrameFirstChild, ambientTable, meshID);
            }
            if (frame.FrameSibling != null)
            {
                PopulateAmbientColorTable(frame.FrameSibling, ambientTable, meshID);
            }
        }
        /// <summary>
        /// Adds a model-format mesh row with fixed defaults and the given vertex and face counts.
        /// It fills FrameTable from frameRoot, writes the source and media files into the mesh
        /// folder, and writes the DataSet.
        /// </summary>
        private static void PopulateCharacterIndividualDataSetForModel(
            BaseCharacterHolder characterHolder,
            DataSet dataSet,
            int totalVertices, int totalFaces,
            CharacterSourceFile sf,
            CharacterMediaFile mf,
            FrameDerived frameRoot,
            string meshGuid)
        {

            string DS_ID_String = dataSet.DataSetName.Substring(dataSet.DataSetName.IndexOf('_') + 1, dataSet.DataSetName.Length - dataSet.DataSetName.IndexOf('_') - 1);
            int characterID = int.Parse(DS_ID_String);
            DataTable meshTable = dataSet.Tables["characterMeshTable"];

            // Unlike the non-model path, no existing IDs are scanned. The row ID and folder name
            // are always the starting value.
            int meshID = maxNameLength;



            DataRow newRow = meshTable.NewRow();
            // Here the row joins the table before its columns are set, the reverse of the order in
            // the non-model path.
            meshTable.Rows.Add(newRow);
            newRow["ID"] = meshID;

            newRow["IsIntrinsic"] = false;

            // A null or empty meshGuid gets a fresh GUID, otherwise the given one is kept.
            // OriginalGUID copies whichever was chosen.
            if (meshGuid == null || meshGuid == string.Empty)
                newRow["GUID"] = System.Guid.NewGuid().ToString();
            else
                newRow["GUID"] = meshGuid;
            newRow["NumVertices"] = totalVertices;
            newRow["NumFaces"] = totalFaces;

            newRow["IsModelFormat"] = true;
            newRow["OriginalGUID"] = newRow["GUID"];
            newRow["CopyRightProtectionEnabled"] = true;
            newRow["CopyRightProtected"] = false;
            newRow["ShareProtectionEnabled"] = true;
            newRow["ShareProtected"] = false;
            newRow["Description"] = string.Empty;
            newRow["ExportToXFileDisabled"] = false;

            // object radius
            float radiusObject = characterHolder.CharacterObject.objectRadiusStatic;
            float radiusObject2 = Character.ComputeObjectRadiusFromHierarchy(characterHolder.CharacterObject);
            if (radiusObject < radiusObject2)
            {
                radiusObject = radiusObject2;
            }

            if (radiusObject < 0.0000000001f)
            {	// very small so just use something reasonable

                radiusObject = 50.0f; // 50 mm is just 2 in
            }

            newRow["ObjectRadiusStatic"] = radiusObject;



            // scale
            newRow["Scale"] = 1.0f;

            //MeshPalette Modifier
            newRow["MeshPaletteEntriesModifier"] = 1.0f;

            // The position-frame fields are stored empty and zero, with nothing inherited from an
            // earlier row.
            newRow["PosFN"] = string.Empty;
            newRow["PosFDMX"] = 0;
            newRow["PosFDMY"] = 0;
            newRow["PosFDMZ"] = 0;
            newRow["PosFDSX"] = 0;
            newRow["PosFDSY"] = 0;
            newRow["PosFDSZ"] = 0;

            // use has alpha, color reflectivity for just one texture
            newRow["HasAlpha"] = false;


            // specular no longer used
            newRow["SpecClrA"] = -1;
            newRow["SpecClrR"] = -1;
            newRow["SpecClrG"] = -1;
            newRow["SpecClrB"] = -1;
            newRow["SpecularPower"] = -1;

            newRow["LightingEnabled"] = true;

            // face cull mode
            newRow["FaceCullMode"] = 0;

            // default is zero and zero
            newRow["Num_rows"] = 0;
            newRow["Num_columns"] = 0;



            // Frames are always recorded here, and the collected names are not checked for
            // duplicates.
            DataTable frameTable = dataSet.Tables["FrameTable"];
            int count = 0;
            ArrayList duplicateFrameCheck = new ArrayList();
            FillFrameTable(frameRoot, ref count, -1, frameTable, duplicateFrameCheck);


            // The mesh folder is created just before the source and media files are written, and
            // the DataSet is written after them.
            string folderPath = GetCharacterIndividualMeshFolderPath(characterID, meshID);
            CharacterSourceClerk.Write(sf, mf, folderPath);
            WriteCharacterIndividualDataSet(dataSet);

        }
        /// <summary>
        /// Saves the bitmap as ThumbNeil.png in the mesh folder and creates the folder when it is
        /// missing. A null bitmap does nothing, and any exception is swallowed, so a failed save
        /// gives no signal.
        /// </summary>
        public static void SaveCharacterThumbneilImage(Bitmap bitmap, int characterID, int meshID)
        {
            if (bitmap != null)
            {
                try
                {
                    // The path is built by hand, so the folder is created even for meshID -1,
                    // which GetCharacterIndividualMeshFolderPath would not create.
                    string path = GetCharacterIndividualFolderPath(characterID);
                    path = path + "\\" + "Mesh_" + meshID.ToString();
                    DirectoryInfo dir =
                    new System.IO.DirectoryInfo(path);

                    if (!dir.Exists)
                    {
                        dir.Create();
                    }

                    bitmap.Save(path + "\\ThumbNeil.png", System.Drawing.Imaging.ImageFormat.Png);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Loads ThumbNeil.png from the mesh folder and returns a pixel-by-pixel copy of it.
        /// Returns null on any failure, such as a missing file.
        /// </summary>
        public static Bitmap GetCharacterThumbneilImage(int characterID, int meshID)
        {
            try
            {
                // The path getter can create an empty mesh folder just before a load that then
                // fails for lack of a file.
                Bitmap bitmap1 = new Bitmap(GetCharacterIndividualMeshFolderPath(characterID, meshID) + "\\ThumbNeil.png");
                // A Bitmap loaded from a file keeps that file locked while it lives. Copying into
                // a new bitmap and disposing the loaded one lets the returned image exist without
                // holding the PNG open, so a later save can overwrite it.
                Bitmap bitmap2 = new Bitmap(bitmap1.Width, bitmap1.Height);

                for (int i = 0; i < bitmap1.Width; i++)

                    for (int j = 0; j < bitmap1.Height; j++)

                        bitmap2.SetPixel(i, j, bitmap1.GetPixel(i, j));

                bitmap1.Dispose();

                return bitmap2;
            }
            catch
            {
                return null;
            }
        }
    }
}
