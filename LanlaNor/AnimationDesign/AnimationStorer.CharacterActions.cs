/*
 * Turns character skeletons and actions held in ADO.NET DataSets into runtime objects, and back
 * again. FillFrameTable flattens a frame hierarchy into rows. The delete methods remove action
 * rows and their dependent rows, plus sound and .ani files. The lookup helpers map frame IDs,
 * frame names and character IDs onto one another. The CreateCharacter overloads chain down to a
 * single fuller overload, and InitializeEngagedCharacters uses them to build every character in an
 * engaged group action. It then resolves each step's attach frame by character name, and the
 * cascade helpers walk those attachment links in either direction.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using LanlaNor.FileManagerTwoPointOne;

namespace LanlaNor.AnimationDesign
{
	public partial class AnimationStorer
	{
        /// <summary>
        /// Recursive function used to buildup the table based on data in current frame and its decendants
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="frameID"></param>
        /// <param name="parentFrameID"></param>
        /// <param name="table"></param>
        /// <param name="frameNames"></param>
        public static void FillFrameTable(FrameDerived frame, ref int frameID, int parentFrameID, DataTable table, ArrayList frameNames)
		{			
			// A null name is allowed and is stored as an empty string further down. A name that is
			// present but empty is rejected before any row is built, so nothing is added to the
			// table or to frameNames for it.
			if(frame.Name != null)
			{
				if(string.Compare(string.Empty, frame.Name, true) == 0)
				{
					throw new Exception("There are invalid empty bone names");
				}
			}
			
			// The raw name goes into frameNames, so a null name is collected as null here even
			// though the table row gets an empty string.
			frameNames.Add(frame.Name);

			DataRow frameRow = table.NewRow();
			// frameID is a counter shared by reference across the whole recursion, so each frame
			// gets the next number in visiting order.
			frameRow["ID"] = frameID;
			frameRow["ParentFrameID"] = parentFrameID;
			frameRow["Name"] = frame.Name;
			// The table keeps handedness inverted: a right-handed frame is stored with LeftHanded
			// false.
			frameRow["LeftHanded"] = !frame.isRightHanded;			
			frameRow["IsIKEndBone"] = frame.isIKEndBone;
			frameRow["Scale"] = frame.freshScale;
            frameRow["ScaleLength"] = frame.freshScaleLength;
			
			if(frame.Name != null)
			{
				frameRow["Name"] = frame.Name;
			}
			else
			{
				frameRow["Name"] = string.Empty;
			}

			// The follow-parent rotate and move rates come from the design properties when they
			// exist. Otherwise they default to 1 on every axis for a StandardCharacter and to 0
			// for any other character.
			if(frame.designPurposeProperies != null)
			{
                frameRow["FPRRX"] = frame.designPurposeProperies.followParentRotateRate.X;
                frameRow["FPRRY"] = frame.designPurposeProperies.followParentRotateRate.Y;
                frameRow["FPRRZ"] = frame.designPurposeProperies.followParentRotateRate.Z;
                frameRow["FPMRX"] = frame.designPurposeProperies.followParentMoveRate.X;
                frameRow["FPMRY"] = frame.designPurposeProperies.followParentMoveRate.Y;
                frameRow["FPMRZ"] = frame.designPurposeProperies.followParentMoveRate.Z;
			}
			else
			{
				if(frame.character is StandardCharacter)
				{
                    frameRow["FPRRX"] = 1;
                    frameRow["FPRRY"] = 1;
                    frameRow["FPRRZ"] = 1;
                    frameRow["FPMRX"] = 1;
                    frameRow["FPMRY"] = 1;
                    frameRow["FPMRZ"] = 1;
				}
				else
				{
                    frameRow["FPRRX"] = 0;
                    frameRow["FPRRY"] = 0;
                    frameRow["FPRRZ"] = 0;
                    frameRow["FPMRX"] = 0;
                    frameRow["FPMRY"] = 0;
                    frameRow["FPMRZ"] = 0;
				}
			}
			
			// The 4x4 transformation matrix is flattened into sixteen columns named by row and
			// column, MatM11 through MatM44.
			frameRow["MatM11"] = frame.TransformationMatrix.M11;
			frameRow["MatM12"] = frame.TransformationMatrix.M12;
			frameRow["MatM13"] = frame.TransformationMatrix.M13;
			frameRow["MatM14"] = frame.TransformationMatrix.M14;

			frameRow["MatM21"] = frame.TransformationMatrix.M21;
			frameRow["MatM22"] = frame.TransformationMatrix.M22;
			frameRow["MatM23"] = frame.TransformationMatrix.M23;
			frameRow["MatM24"] = frame.TransformationMatrix.M24;

			frameRow["MatM31"] = frame.TransformationMatrix.M31;
			frameRow["MatM32"] = frame.TransformationMatrix.M32;
			frameRow["MatM33"] = frame.TransformationMatrix.M33;
			frameRow["MatM34"] = frame.TransformationMatrix.M34;

			frameRow["MatM41"] = frame.TransformationMatrix.M41;
			frameRow["MatM42"] = frame.TransformationMatrix.M42;
			frameRow["MatM43"] = frame.TransformationMatrix.M43;
			frameRow["MatM44"] = frame.TransformationMatrix.M44;

			if(frame.designPurposeProperies != null)
			{
				frameRow["IsSymmetryCenterFrame"] = frame.designPurposeProperies.isSymmetryCenterFrame;
				frameRow["MirrorAxisIsZ"] = frame.designPurposeProperies.mirrorAxisIsZ;
				frameRow["IsLeftSide"] = frame.designPurposeProperies.isLeftSide;

				// SymmetryCounterPartFrameName is only written when a counterpart exists, so in
				// that branch the column otherwise keeps the table's default value.
				if(frame.designPurposeProperies.symmetryCounterPartFrame != null)
				{
					frameRow["SymmetryCounterPartFrameName"] = frame.designPurposeProperies.symmetryCounterPartFrame.Name;
				}
			}
			else
			{
				frameRow["IsSymmetryCenterFrame"] = false;
				frameRow["MirrorAxisIsZ"] = false;
				frameRow["IsLeftSide"] = false;
				frameRow["SymmetryCounterPartFrameName"] = string.Empty;

			}

			// The counter is advanced before recursing, so later siblings and all descendants
			// receive higher IDs than this frame.
			frameID++;

			table.Rows.Add(frameRow);

			// Siblings are visited before children and keep the same parent ID. For example, take
			// root R with first child A, A's sibling C and A's child B, starting at 0: R=0, A=1
			// (parent 0), C=2 (parent 0), B=3 (parent 1).
			if(frame.FrameSibling != null)
			{
				AnimationStorer.FillFrameTable((FrameDerived)frame.FrameSibling, ref frameID, parentFrameID, table, frameNames);
			}

			if(frame.FrameFirstChild != null)
			{
				// Children take this row's ID as their parent, which is read back from the row
				// because frameID has already moved on.
				AnimationStorer.FillFrameTable((FrameDerived)frame.FrameFirstChild, ref frameID, (int)frameRow["ID"], table, frameNames);
			}
		}

        /// <summary>
        /// Selects actions of the given type name, either by name and group when engageID is -1, or
        /// by engage ID otherwise. For each one it marks the action row and its rows in the sound
        /// mark, sound effect, frame scale, step, frame setting and free-fall tables as deleted.
        /// AcceptChanges is not called, so the deletions stay pending in the DataSet.
        /// </summary>
        public static void DeleteActionEntryInIndividualDataSet_1(DataSet ds, int characterID, string groupName, string actionName, int engageID
            , string actionTypeName)
        {
            // Matches are collected first and deleted afterwards, because deleting rows while
            // enumerating the same Rows collection would change it mid-loop.
            ArrayList deletedActionEntries = new ArrayList();

            foreach (DataRow row in ds.Tables["ActionTable"].Rows)
            {
                if ((string)row["TypeName"] == actionTypeName)
                {
                    if (engageID == -1)
                    {
                        if ((string)row["Name"] == actionName && (string)row["GroupName"] == groupName)
                        {
                            deletedActionEntries.Add(row);
                        }
                    }
                    else
                    {
                        if ((int)row["EngageID"] == engageID)
                        {
                            deletedActionEntries.Add(row);                            
                        }
                    }
                }
            }

            foreach (DataRow row in deletedActionEntries)
            {
                int actionID = (int)row["ID"];
                row.Delete();

                // Sound files for the action are removed from disk right away, while the row
                // deletions remain pending.
                SoundManager.DeleteSoundFilesInSoundFolder(characterID, actionID, -1);

                ArrayList deletedRows = new ArrayList();
                foreach (DataRow r in ds.Tables["SoundTimeMarkTable"].Rows)
                {
                    // Rows already marked deleted are skipped, because reading a field of a
                    // deleted row throws DeletedRowInaccessibleException.
                    if (r.RowState != DataRowState.Deleted && (int)r["ActionID"] == actionID)
                    {
                        deletedRows.Add(r);
                    }
                }
                foreach (DataRow r in deletedRows)
                {
                    r.Delete();
                }

                
                ArrayList deletedSoundEffectRows = new ArrayList();
                foreach (DataRow r in ds.Tables["SoundEffectTable"].Rows)
                {
                    // Sound effects are linked to the action through ParentID rather than
                    // ActionID.
                    if (r.RowState != DataRowState.Deleted && (int)r["ParentID"] == actionID)
                    {
                        deletedSoundEffectRows.Add(r);
                    }
                }
                foreach (DataRow r in deletedSoundEffectRows)
                {
                    r.Delete();
                }


                ArrayList deletedFrameScaleRows = new ArrayList();
                foreach (DataRow r in ds.Tables["FrameScaleTable"].Rows)
                {
                    if (r.RowState != DataRowState.Deleted && (int)r["ActionID"] == actionID)
                    {
                        deletedFrameScaleRows.Add(r);
                    }
                }
                foreach (DataRow r in deletedFrameScaleRows)
                {
                    r.Delete();
                }


                // EmbedStartingFrame Table ////////////////////////////////                                
                if (actionTypeName == BoneAction.Type.Embeded.ToString())
                {
                    DataTable embedStartingFrameTable = ds.Tables["EmbedStartingFrameTable"];
                    ArrayList deletedEbededStartingFrames = new ArrayList();
                    foreach (DataRow r in embedStartingFrameTable.Rows)
                    {
                        if (r.RowState != DataRowState.Deleted && (int)r["ActionID"] == actionID)
                        {
                            deletedEbededStartingFrames.Add(r);
                        }
                    }
                    foreach (DataRow r in deletedEbededStartingFrames)
                    {
                        r.Delete();
                    }
                }
                //////////////////////////////////////////////////////////////////////

                ArrayList deletedPositionActionSteps = new ArrayList();
                foreach (DataRow r in ds.Tables["ActionStepTable"].Rows)
                {
                    if (r.RowState != DataRowState.Deleted && (int)r["ActionID"] == actionID)
                    {
                        deletedPositionActionSteps.Add(r);

                        ArrayList deletedBoneActionStepRecordSettings = new ArrayList();
                        // Each step owns frame setting rows keyed by StepID. These are deleted as
                        // soon as the step is found, while the step row itself is only listed and
                        // deleted after the scan.
                        foreach (DataRow r1 in ds.Tables["FrameSettingTable"].Rows)
                        {
                            if (r1.RowState != DataRowState.Deleted && (int)r1["StepID"] == (int)r["ID"])
                            {
                                deletedBoneActionStepRecordSettings.Add(r1);                                 
                            }
                        }
                        foreach (DataRow r1 in deletedBoneActionStepRecordSettings)
                        {
                            r1.Delete();
                        }
                    }
                }
                foreach (DataRow r in deletedPositionActionSteps)
                {
                    r.Delete();
                }

                ArrayList deletedRows1 = new ArrayList();
                foreach (DataRow r in ds.Tables["FreeFallGroupTable"].Rows)
                {
                    if (r.RowState != DataRowState.Deleted && (int)r["ActionID"] == actionID)
                    {
                        deletedRows1.Add(r);
                    }
                }
                foreach (DataRow r in deletedRows1)
                {
                    r.Delete();
                }
            }            
        }

        /// <summary>
        /// Finds the actions to remove using the same rules as the variant above. It then hands
        /// each one to the ID overload, which deletes the row, the sound files and the .ani file
        /// and commits. A null DataSet does nothing.
        /// </summary>
        public static void DeleteActionEntryInIndividualDataSet(DataSet dsCharacter, int characterID, string groupName, string actionName, int engageID,
            string actionTypeName)
        {
            if (dsCharacter != null)
            {
                ArrayList deletedActionEntries = new ArrayList();

                foreach (DataRow row in dsCharacter.Tables["ActionTable"].Rows)
                {
                    if ((string)row["TypeName"] == actionTypeName)
                    {
                        if (engageID == -1)
                        {
                            if ((string)row["Name"] == actionName && (string)row["GroupName"] == groupName)
                            {
                                deletedActionEntries.Add(row);
                            }
                        }
                        else
                        {
                            if ((int)row["EngageID"] == engageID)
                            {
                                deletedActionEntries.Add(row);
                            }
                        }
                    }
                }

                foreach (DataRow row in deletedActionEntries)
                {
                    // The ID is read before the call, because that call deletes the row and
                    // accepts the changes.
                    int actionID = (int)row["ID"];                    
                    DeleteActionEntryInIndividualDataSet(dsCharacter, actionID);
                }
            }
        }

        /// <summary>
        /// Deletes only the ActionTable row and the action's files. It does not touch rows in other
        /// tables, and it finishes by accepting every pending change in the whole DataSet.
        /// </summary>
        public static void DeleteActionEntryInIndividualDataSet(DataSet dsCharacter, int actionID)
        {            
            foreach (DataRow row in dsCharacter.Tables["ActionTable"].Rows)
            {
                if ((int)row["ID"] == actionID)
                {
                    row.Delete();
                    // Stopping at the first match also ends the enumeration right after the
                    // collection has changed.
                    break;
                }
            }

            string characterID;
            // The character ID is the text after the last underscore of the DataSet name. For
            // example, "Character_12" gives "12" and then 12. int.Parse throws if that suffix is
            // not a number.
            characterID = dsCharacter.DataSetName.Substring(
                dsCharacter.DataSetName.LastIndexOf('_') + 1,
                dsCharacter.DataSetName.Length - dsCharacter.DataSetName.LastIndexOf('_') - 1);
            int charID;
            charID = int.Parse(characterID);
            
            SoundManager.DeleteSoundFilesInSoundFolder(charID, actionID, -1);
            string actionFilePath;
            // The animation file is StartupPath\Media\Animation Data\Characters Data
            // Sets\Character_<id>\Animation\<actionID>.ani. It is deleted only if it exists.
            actionFilePath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" +
                     charID + "\\Animation\\"
                    + actionID
                    + ".ani";
            FileInfo actionFile = new FileInfo(actionFilePath);
            if (actionFile.Exists)
            {
                actionFile.Delete();
            }

            dsCharacter.AcceptChanges();

        }

		public static void Export(BoneAction action, TweeningCharacter tweeningCharacter, string groupName, string actionName)
		{
		}

		/// <summary>
		/// Writes the root's own data and the total node count, then visits the tree breadth-first.
		/// Each visited node writes its data followed by its child count, and the root is the first
		/// node visited. A reader therefore sees the root once before the count and again as the
		/// first traversal entry, and must rebuild children in the same queue order.
		/// </summary>
		private static void ExportIKBoneSettingsTree(IKBoneSettingsTree settingsTree, BinaryWriter binaryWriter)
		{
			settingsTree.Export(binaryWriter);

			binaryWriter.Write(settingsTree.CountOfNodes);
			// The ArrayList is used as a FIFO queue: items are taken from index 0 and appended at
			// the end.
			ArrayList queue = new ArrayList();
			queue.Add(settingsTree);

			while(queue.Count > 0)
			{
				IKBoneSettingsTree setting = (IKBoneSettingsTree)queue[0];
				queue.RemoveAt(0);

				setting.Export(binaryWriter);
				binaryWriter.Write(setting.ChildCount);
				foreach(IKBoneSettingsTree child in setting.Children)
				{
					queue.Add(child);
				}
			}
		}

		private static void ExportActionStep(BoneActionStep actionStep, BinaryWriter writer)
		{
			actionStep.Export(writer);			
		}
		
		/// <summary>
		/// Returns the ID of the first FrameTable row with the frame's name, or -1 when none
		/// matches. A frame with a null name matches a row whose name is empty, which mirrors how
		/// FillFrameTable stores null names.
		/// </summary>
		public static int GetFrameIDByFrame(FrameDerived frame, DataSet characterDataSet)
		{
			int frameID = -1;

			foreach(DataRow row in characterDataSet.Tables["FrameTable"].Rows)
			{
				if(frame.Name == (string)row["Name"] || (frame.Name == null && (string)row["Name"] == string.Empty))
				{
					frameID = (int)row["ID"];

					break;
				}
			}

			return frameID;
		}

		public static FrameDerived GetFrameByID(int frameID, DataSet characterDataSet, Character character)
		{
			string frameName = string.Empty;

            // If the row at index frameID carries that same ID, the name is read directly, as
            // happens when rows were added in ID order starting from zero. Otherwise every row is
            // scanned. If no row matches, the lookup runs with the empty name.
            if (frameID < characterDataSet.Tables["FrameTable"].Rows.Count && 
                frameID == (int)characterDataSet.Tables["FrameTable"].Rows[frameID]["ID"])
			{
                //for boosting performance
                frameName = (string)characterDataSet.Tables["FrameTable"].Rows[frameID]["Name"];
			}
			else
			{
                foreach (DataRow row in characterDataSet.Tables["FrameTable"].Rows)
                {
                    if ((int)row["ID"] == frameID)
                    {
                        frameName = (string)row["Name"];

                        break;
                    }
                }
			}

			return character.GetFrame(frameName);
		}

		/// <summary>
		/// Looks up the CharacterTable row with the given ID in the character list DataSet. It
		/// returns the row's name and passes back its other columns through out parameters. When no
		/// row matches, every string stays empty and every flag stays false.
		/// </summary>
		private static string GetCharacterName(int characterID, out string characterType, out string studioName, out string projectName,
			out string groupName, out string characterGuid, out bool isCopyrighted, out bool isCharacterIntrinsic, out bool isMeshObject,
            out bool isInModifying)
		{
			DataSet characterDataSet = GetCharacterListDataSet();
			string charName = string.Empty;
			characterGuid = string.Empty;
			characterType = string.Empty;
			studioName = string.Empty;
			projectName = string.Empty;
			groupName = string.Empty;
			isCopyrighted = false;
			isCharacterIntrinsic = false;
			isMeshObject = false;
            isInModifying = false;

			foreach(DataRow row in characterDataSet.Tables["CharacterTable"].Rows)
			{
				if((int)row["ID"] == characterID)
				{
					charName = (string)row["Name"];
					characterType = (string)row["CharacterType"];
					studioName = (string)row["StudioName"];
					projectName = (string)row["ProjectName"];
					groupName = (string)row["GroupName"];
					characterGuid = (string)row["GUID"];
					isCopyrighted = (bool)row["IsCopyrighted"];
					isCharacterIntrinsic = (bool)row["IsIntrinsic"];
					isMeshObject = (bool)row["IsMeshObject"];
                    isInModifying = (bool)row["IsInModifying"];

					break;
				}
			}

			return charName;
		}

		/// <summary>
		/// Collects what is needed to rebuild a model: the character's FrameTable, its name and
		/// GUID from the character list, and its source and media file records, each fetched with
		/// maxNameLength.
		/// </summary>
		public static void RetrieveModelCreationInfo(int characterID, bool retrieveMF, out string characterName, out
			CharacterSourceFile sf, out CharacterMediaFile mf, out DataTable frameTable, out string characterGuid)
		{
			DataSet characterDataSet = AnimationStorer.GetCharacterListDataSet();

			DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
			frameTable = dsCharacter.Tables["FrameTable"];
			string characterType; string studioName; string projectName; string groupName;
			bool isCopyrighted, isCharacterIntrinsic, isMeshObject, isInModifying;
			characterName = AnimationStorer.GetCharacterName(characterID, out characterType, out studioName, out projectName,
				out groupName, out characterGuid, out isCopyrighted, out isCharacterIntrinsic, out isMeshObject, out isInModifying);
			sf = AnimationStorer.CharacterSourceClerk.GetSourceFile(characterID, AnimationStorer.maxNameLength);
			mf = AnimationStorer.CharacterSourceClerk.GetMediaFile(characterID, AnimationStorer.maxNameLength);
		}

        /// <summary>
        /// Resolves the character ID from the four names, and the mesh ID from its description in
        /// that character's own DataSet. If nothing matches, -1 is passed on. The individual
        /// DataSet is returned through the out parameter as well.
        /// </summary>
        public static Character CreateCharacter(DataSet dsCharacterList, string studioName, string projectName, string groupName,
            string genericName, string meshDescription, BaseGraphicWindow graphicWindow, out DataSet dsCharacterIndividual)
        {
            int characterID = -1;
            int meshID = -1;

            // A null list DataSet is replaced by a freshly loaded one.
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }
            foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
            {
                if (genericName == (string)row["Name"] && groupName == (string)row["GroupName"] &&
                    projectName == (string)row["ProjectName"] && studioName == (string)row["StudioName"])
                {
                    characterID = (int)row["ID"];

                    break;
                }
            }

            dsCharacterIndividual = GetCharacterIndividualDataSet(characterID);
            foreach (DataRow row in dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
            {
                if (meshDescription == (string)row["Description"])
                {
                    meshID = (int)row["ID"];
                    break;
                }
            }

            return CreateCharacter(dsCharacterList, characterID, meshID, graphicWindow, dsCharacterIndividual);
        }

        /// <summary>
        /// This overload and the two below only fill in defaults: no source character, design mode
        /// off, mesh-modify off, and finally false for the leading flag of the fullest overload.
        /// </summary>
        public static Character CreateCharacter(DataSet dsCharacterList, int characterID, int meshID, BaseGraphicWindow graphicWindow, DataSet dsCharacter)
        {
            return CreateCharacter(dsCharacterList, null, characterID, meshID, graphicWindow, dsCharacter);
        }

        public static Character CreateCharacter(DataSet dsCharacterList, Character sourceCharacter, 
            int characterID, int meshID, BaseGraphicWindow graphicWindow, DataSet dsCharacter)
        {
            return CreateCharacter(dsCharacterList, sourceCharacter, false, false,
                characterID, meshID, graphicWindow, dsCharacter);
        }

        public static Character CreateCharacter(DataSet dsCharacterList, Character sourceCharacter, bool isInDesignMode, 
            bool isForMeshModify, int characterID, int meshID, BaseGraphicWindow graphicWindow, DataSet dsCharacter)
        {
            return CreateCharacter(false, dsCharacterList, sourceCharacter, isInDesignMode, isForMeshModify, characterID,
                meshID, graphicWindow, dsCharacter); 
        }

        /// <summary>
        /// Builds two parallel lists on the character. meshNames holds the distinct
        /// MeshContainerName values for the character's mesh, in first-seen order. arAmbients
        /// holds, at the same index, the colors of that container in table order. For example, rows
        /// (Body c1), (Head c2), (Body c3) give [Body, Head] and [[c1, c3], [c2]].
        /// </summary>
        private static void RetreaveAmbienColorInfoFromDB(Character character, DataSet dsCharacter)
        {
            ArrayList retreavedMeshNames = new ArrayList();
            ArrayList retreavedArrayOfArrayOfAmbientColors = new ArrayList();

            for (int i = 0; i < dsCharacter.Tables["AmbientColorTable"].Rows.Count; i++)
            {
                DataRow ambientRow = dsCharacter.Tables["AmbientColorTable"].Rows[i];

                if ((int)ambientRow["MeshID"] == character.meshID)
                {
                    bool hasThisMeshNameAdded = false;
                    foreach (string meshName in retreavedMeshNames)
                    {
                        if ((string)ambientRow["MeshContainerName"] == meshName)
                        {
                            hasThisMeshNameAdded = true;
                            break;
                        }
                    }

                    if (!hasThisMeshNameAdded)
                    {
                        retreavedMeshNames.Add((string)ambientRow["MeshContainerName"]);
                    }
                }
            }

            foreach (string meshName in retreavedMeshNames)
            {
                ArrayList ambients = new ArrayList();
                for (int i = 0; i < dsCharacter.Tables["AmbientColorTable"].Rows.Count; i++)
                {
                    DataRow ambientRow = dsCharacter.Tables["AmbientColorTable"].Rows[i];

                    if ((int)ambientRow["MeshID"] == character.meshID &&
                        (string)ambientRow["MeshContainerName"] == meshName)
                    {
                        // Color.FromArgb with three arguments gives an opaque color. It throws if
                        // a stored component lies outside 0–255.
                        Color ambientColor = Color.FromArgb((int)ambientRow["R"], (int)ambientRow["G"],
                            (int)ambientRow["B"]);
                        ambients.Add(ambientColor);
                    }
                }
                retreavedArrayOfArrayOfAmbientColors.Add(ambients);
            }

            character.meshNames = retreavedMeshNames;
            character.arAmbients = retreavedArrayOfArrayOfAmbientColors;
        }

        

        /// <summary>
        /// Loads every character taking part in an engaged action and adds each one to characters.
        /// With an initialCharacter, the engage ID comes from its action and that character is
        /// loaded by the caller. Without one, the ID is found from the group and action names.
        /// Afterwards, each step's attach character and frame names are turned into frame
        /// references.
        /// </summary>
        public static void InitializeEngagedCharacters(DataSet dsCharacterList, Character initialCharacter, 
            string engageGroupName, string engageActionName, int engageID, ArrayList characters, BaseGraphicWindow graphicWindow
            , bool isForAnimationDesign)
		{
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }
            DataSet engageDataSet = GetEngageActionDataSet();
            //////////
            //Engage name will be null while exporting an engaged group action, 
            //then need retrieve its engageID at first.                        
            if (initialCharacter == null && engageID == -1)
            {
                foreach (DataRow row in engageDataSet.Tables["EngageIDTable"].Rows)
                {
                    if (engageGroupName == (string)row["GroupName"] && engageActionName == (string)row["Name"])
                    {
                        engageID = (int)row["ID"];
                        break;
                    }
                }
                if (engageID == -1)
                {
                    // Without a matching engage entry there is nothing to load, so the method
                    // throws.
                    throw new Exception();
                }
            }
            ////////////

            bool hasInitialCharacter = false;
            // The initial character is added only if it is not already in the list, so it is not
            // counted twice.
            if (initialCharacter != null)
            {
                hasInitialCharacter = false;
                foreach (Character ch in characters)
                {
                    if (ch == initialCharacter)
                    {
                        hasInitialCharacter = true;
                        break;
                    }
                }
                if (!hasInitialCharacter)
                {
                    characters.Add(initialCharacter);
                }
            }

            if (initialCharacter != null)
            {
                // When an initial character is given, its action's engage ID replaces whatever
                // engageID was passed in.
                engageID = initialCharacter.boneAction.engageID;
            }

            foreach (DataRow row in engageDataSet.Tables["EngageIDTable"].Rows)
            {
                if (engageID == (int)row["ID"])
                {
                    engageGroupName = (string)row["GroupName"];
                    engageActionName = (string)row["Name"];
                    break;
                }
            }

            if (initialCharacter != null)
            {
                initialCharacter.boneAction.name = engageActionName;
                initialCharacter.boneAction.groupName = engageGroupName;
            }

            foreach (DataRow row in engageDataSet.Tables["SetTable"].Rows)
            {
                if (engageID == (int)row["EngageID"])
                {
                    int chaID = (int)row["CharacterID"];
                    int actionID = (int)row["ActionID"];

                    // The initial character is recognised by name and skipped, since it already
                    // holds its own action.
                    if (initialCharacter == null || (string)row["CharacterName"] != initialCharacter.characterName)
                    {
                        DataSet dsTheCharacterIndiv = GetCharacterIndividualDataSet(chaID);
                        if (dsTheCharacterIndiv == null)
                        {
                            throw new Exception();
                        }

                        int meshID = -1;
                        // The mesh a character uses in this engaged action is taken from its
                        // action row. It stays -1 if the action ID is not found.
                        foreach (DataRow chaRow in dsTheCharacterIndiv.Tables["ActionTable"].Rows)
                        {
                            if ((int)chaRow["ID"] == actionID)
                            {
                                meshID = (int)chaRow["MeshID"];
                                break;
                            }
                        }

                        Character engageChar = null;
                        // An already loaded character with the same ID and mesh is passed as the
                        // source for the new one. With several matches, the last one in the list
                        // is used.
                        foreach (Character ch in characters)
                        {
                            if (ch.characterID == chaID && ch.meshID == meshID)
                            {
                                engageChar = ch;
                            }
                        }

                        Character engageCharacter = AnimationStorer.CreateCharacter(dsCharacterList, engageChar, isForAnimationDesign, false, chaID,
                            meshID, graphicWindow, dsTheCharacterIndiv);
                        if (initialCharacter != null)
                        {
                            engageCharacter.isInModifying = initialCharacter.isInModifying;
                            engageCharacter.isForExtractingAnimation = initialCharacter.isForExtractingAnimation;
                            engageCharacter.skeletonObjectOnly = initialCharacter.skeletonObjectOnly;
                        }
                        
                        // When a source character exists, InitializeCharacter is skipped by
                        // short-circuit evaluation. Otherwise a failed initialisation throws.
                        if (engageChar != null || engageCharacter.InitializeCharacter(graphicWindow.device))
                        {
                            if (isForAnimationDesign)
                            {
                                engageCharacter.SetupAnimationDrawingData();
                                engageCharacter.IsInDesignMode = true;
                                if (engageCharacter != initialCharacter)
                                {
                                    // The final argument tells SetCharacterStartupPose whether
                                    // this character was built without a source character.
                                    SetCharacterStartupPose(engageCharacter, dsTheCharacterIndiv, engageChar == null);
                                }
                            }
                            
                            AnimationStorer.InitializeCharacterActionFromDataSet(dsCharacterList, dsTheCharacterIndiv, engageCharacter, actionID,
                                graphicWindow, graphicWindow.soundManager, characters, isForAnimationDesign, false);
                            engageCharacter.boneAction.name = engageActionName;
                            engageCharacter.boneAction.groupName = engageGroupName;

                            characters.Add(engageCharacter);
                        }
                        else
                        {
                            throw new Exception();
                        }
                    }
                }
            }

            //Initialize the attach frames of step actions.
            foreach (Character ch in characters)
            {
                foreach (BoneActionStep step in ch.boneAction.positionAction.steps)
                {
                    // A non-empty attach name means the step still refers to its target by name.
                    // The names are cleared once resolved, so a later pass does not resolve them
                    // again.
                    if (step.attachCharacterName != null && step.attachCharacterName != string.Empty)
                    {
                        foreach (Character ch1 in characters)
                        {
                            if (ch1.characterName == step.attachCharacterName)
                            {
                                step.frameAttachTo = ch1.GetFrame(step.attachFrameName);
                                step.attachCharacterName = null;
                                step.attachFrameName = null;

                                #region Attach bones of string constraint actions
                                // Steps without both string constraint frame names stop after the
                                // attach frame is set, and so do steps whose frames cannot be
                                // found.
                                if (step.stringConstraintStartFrameName == null || step.stringConstraintEndFrameName == null)
                                {
                                    break;
                                }

                                FrameDerived startFrame = ch1.GetFrame(step.stringConstraintStartFrameName);
                                FrameDerived endFrame = ch1.GetFrame(step.stringConstraintEndFrameName);
                                step.stringConstraintStartFrameName = null;
                                step.stringConstraintEndFrameName = null;

                                if (startFrame == null || endFrame == null)
                                {
                                    break;
                                }

                                // The chain is collected from the end frame upward until the start
                                // frame is reached. If the start frame is not an ancestor, the
                                // walk continues up to the root.
                                ArrayList theFrameArray = new ArrayList();
                                theFrameArray.Add(endFrame);
                                if(endFrame != startFrame)
                                {
                                    for (FrameDerived f1 = endFrame; f1.parentFrame != null; f1 = f1.parentFrame)
                                    {
                                        theFrameArray.Add(f1.parentFrame);
                                        if (f1.parentFrame == startFrame)
                                        {
                                            break;
                                        }
                                    }
                                }
                                
                                // The collected chain is reversed so that the array runs from
                                // start to end. For example, start S and end E with E's parent M
                                // and M's parent S collect [E, M, S], which is stored as [S, M,
                                // E].
                                step.stringConstraintFrames = new FrameDerived[theFrameArray.Count];
                                for (int i = 0; i < theFrameArray.Count; i++)
                                {
                                    step.stringConstraintFrames[i] = (FrameDerived)theFrameArray[theFrameArray.Count - 1 - i];
                                }

                                break;

                                #endregion
                            }
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Read a BoneAcion from character's dataset with full IK bone initialed
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="character">Reference of a character</param>
		/// <param name="actionType"></param>
		/// <param name="actionGroupName"></param>
		/// <param name="actionName"></param>
		/// <param name="graphicWindow"></param>
		/// <param name="soundManager"></param>
		public static void InitializeCharacterActionFromDataSet(DataSet dsCharacterList, Character character, string actionType,
			string actionGroupName, string actionName, BaseGraphicWindow graphicWindow, BaseSoundManager soundManager)
		{			
			DataSet characterDataSet = GetCharacterIndividualDataSet(character.characterID);
			int actionID = -1;
			foreach(DataRow row in characterDataSet.Tables["ActionTable"].Rows)
			{
				if(actionType == (string)row["TypeName"] && actionGroupName == (string)row["GroupName"] &&
					actionName == (string)row["Name"])
				{
					actionID = (int)row["ID"];
				}
			}
			
			BoneAction action = AnimationStorer.CreacteBoneActionFromDataSet(dsCharacterList, characterDataSet, character, actionID, graphicWindow,
				soundManager, null, false, true);

			if(action != null)
			{
				character.ApplyBoneAction(action);
				return;	
			}
			
			throw new Exception();
		}
		/// <summary>
		/// Read a BoneAcion from character's dataset with full IK bone initialed
		/// </summary>
		/// <param name="graphicWindow"></param>
		/// <param name="character">Reference of a character</param>
		/// <param name="actionID">ID of the action in the character's dataset</param>

		public static void InitializeCharacterActionFromDataSet(DataSet dsCharacterList, DataSet dsCharacter, Character character, int 
			actionID, BaseGraphicWindow graphicWindow, BaseSoundManager soundManager, ArrayList characters, bool isAnimationDesigning,
            bool createSoundStream)
		{			
			BoneAction action = AnimationStorer.CreacteBoneActionFromDataSet(dsCharacterList, dsCharacter, character, actionID, graphicWindow,
				soundManager, characters, isAnimationDesigning, createSoundStream);

			if(action != null)
			{
				character.ApplyBoneAction(action);
				return;	
			}
			
			throw new Exception();			
		}

		/// <summary>
		/// Read all of Character's BoneActions from dataset with full IK bone initialed
		/// If actionType == Engage, some other character's boneAction also be read into that hashtable
		/// </summary>
		/// <param name="characterHashTable"></param>
		/// <param name="character">Reference of a character</param>
		/// <param name="actionType"></param>
		/// <param name="actionGroupName"></param>
		/// <param name="actionName"></param>
		/// <param name="graphicWindow"></param>
		/// <param name="soundManager"></param>
		public static ArrayList CreacteCharacterBoneActionsFromDataSet(Hashtable characterHashTable, Character character,
			string actionType, string actionGroupName, string actionName, BaseGraphicWindow graphicWindow, BaseSoundManager soundManager)
		{
			DataSet listDataset = AnimationStorer.GetCharacterListDataSet();
            ArrayList characterBoneActions = new ArrayList();

			if(BoneAction.Type.Engaged.ToString() == actionType)
			{
				DataSet engageDataset = AnimationStorer.GetEngageActionDataSet();

				int engageID = -1;
				foreach(DataRow row in engageDataset.Tables["EngageIDTable"].Rows)
				{
					if((string)row["GroupName"] == actionGroupName && (string)row["Name"] == actionName)
					{
						engageID = (int)row["ID"];
					}
				}

				foreach(DataRow row in engageDataset.Tables["SetTable"].Rows)
				{
					if((int)row["EngageID"] == engageID)
					{
						foreach(Character chs in characterHashTable.Values)
						{
							if(chs.characterID == (int)row["CharacterID"])
							{
								int actionID = (int)row["ActionID"];

								DataSet characterDataset = AnimationStorer.GetCharacterIndividualDataSet(chs.characterID);
								characterBoneActions.Add(AnimationStorer.CreacteBoneActionFromDataSet(listDataset, characterDataset, chs, actionID, graphicWindow,
									soundManager, null, false, true));
							}
						}
					}
				}
			}
			else
			{
                characterBoneActions.Add(AnimationStorer.CreacteBoneActionFromDataSet(listDataset, character, actionType, actionGroupName, actionName, graphicWindow,
                    soundManager));
			}

            return characterBoneActions;
		}

		/// <summary>
		/// Read a BoneAcion from character's dataset with partial IK bone initialed
		/// Is missing the information such as parentFrame, childrenFrames
		/// </summary>
		private static BoneAction CreacteBoneActionFromDataSet(DataSet dsCharacterList, Character character, string actionType,
			string actionGroupName, string actionName, BaseGraphicWindow graphicWindow, BaseSoundManager soundManager)
		{
			DataSet characterDataSet = GetCharacterIndividualDataSet(character.characterID);
			int actionID = -1;
			foreach(DataRow row in characterDataSet.Tables["ActionTable"].Rows)
			{
				if(actionType == (string)row["TypeName"] && actionGroupName == (string)row["GroupName"] &&
					actionName == (string)row["Name"])
				{
					actionID = (int)row["ID"];
				}
			}
			return AnimationStorer.CreacteBoneActionFromDataSet(dsCharacterList, characterDataSet, character, actionID, graphicWindow,
				soundManager, null, false, true);
		}

        /// <summary>
        /// Mesh descriptions are listed in CharacterMeshTable order. An export DataSet is built
        /// from the action's SpecialData bytes and SecondsPerTimeScale, or null is returned when
        /// there are no such bytes.
        /// </summary>
        public static DataSet GetMorphSettingExportDataSet(DataSet dsCharacter, int characterID, int actionID)
        {
            ArrayList meshNames = new ArrayList();
            DataTable meshTable = dsCharacter.Tables["CharacterMeshTable"];
            foreach (DataRow row in meshTable.Rows)
            {
                meshNames.Add((string)row["Description"]);
            }
            ActionDataSet actionDataSet = GetCharacterActionDataSetPrimitive(characterID, actionID);
            if (actionDataSet.miscInfo.SpecialData != null && actionDataSet.miscInfo.SpecialData.Length > 0)
            {
                MemoryStream ms = new MemoryStream(actionDataSet.miscInfo.SpecialData);                
                return BaseTweeningCharacter.GetExportDataSet(ms, actionDataSet.miscInfo.SecondsPerTimeScale, meshNames);                
            }
            return null;
            
        }

        /// <summary>
        /// Adds the character, then recursively adds every character that has a step attached to a
        /// frame of one already added. For example, if B attaches to A and C attaches to B,
        /// starting from A gives [A, B, C]. The Contains check stops the recursion on cycles.
        /// </summary>
        private static void FindAllAttachingCharactersCascade(Character character, ArrayList allAttachingCharacters, ArrayList characters)
        {
            if (!allAttachingCharacters.Contains(character))
            {
                allAttachingCharacters.Add(character);
                foreach (Character ch in characters)
                {
                    if (!allAttachingCharacters.Contains(ch))
                    {
                        foreach (BoneActionStep stp in ch.boneAction.positionAction.steps)
                        {
                            if (stp.frameAttachTo != null && stp.frameAttachTo.character == character)
                            {
                                FindAllAttachingCharactersCascade(ch, allAttachingCharacters, characters);
                            }
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Walks the opposite direction, collecting the character each step is attached to and then
        /// that character's own attach targets. Each target is added once, and the starting
        /// character is not added unless a cycle leads back to it.
        /// </summary>
        private static void FindParentCharactersCascade(Character character, ArrayList parentCharacters)
        {
            foreach (BoneActionStep stp in character.boneAction.positionAction.steps)
            {
                if (stp.frameAttachTo != null)
                {
                    if (!parentCharacters.Contains(stp.frameAttachTo.character) && !parentCharacters.Contains(stp.frameAttachTo.character))
                    {
                        parentCharacters.Add(stp.frameAttachTo.character);
                        FindParentCharactersCascade(stp.frameAttachTo.character, parentCharacters);
                    }
                }                
            }
        }
	}
}
