/*
 * Builds, fills, saves and reloads the per-character store of mesh, skeleton and action settings
 * for the animation designer. A character's DataSet is converted to a MeshDataSet,
 * binary-serialized into Character.xml inside a Character_<id> folder, and each action is written
 * as <actionID>.ani in that folder's Animation subfolder. Editing methods follow a load, modify,
 * write order: they read the DataSet with GetCharacterIndividualDataSet, change rows in place,
 * then save it with WriteCharacterIndividualDataSet. Frame renaming also rewrites every action
 * file listed in ActionTable, remapping names and IDs through caller-supplied hash tables and
 * adding start keys for frames the ID table does not cover.
 */
using System;
using System.IO;

using System.Collections;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using System.Data;
using System.Xml.Serialization;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using System.Windows.Forms;
using System.Drawing;

using Microsoft.DirectX.AudioVideoPlayback;

using LanlaNor.FileManagerTwoPointOne;


namespace LanlaNor.AnimationDesign
{
	public partial class AnimationStorer
	{
		#region dataset creation

		/// <summary>
		/// Create a dataset that can hold stuff for a single character, in a table called "CharacterMeshTable" and stuff for all the actions that are to be stored for a character will go in a table called "ActionTable".
		/// </summary>
		/// <returns></returns>
		public static DataSet CreateCharacterIndividualDataSet(int characterID)
		{
			// The DataSet name "Character_" plus the ID becomes the folder name when
			// WriteCharacterIndividualDataSet saves it, so the data for ID 7 lands in a folder
			// named Character_7.
			DataSet ds = new DataSet("Character_" + characterID.ToString());

			#region define meshTable
			// Tables get columns only: no primary keys, relations or defaults are declared, so
			// every field starts as DBNull and nothing enforces that IDs or names agree across
			// tables.
			System.Data.DataTable meshTable = new System.Data.DataTable("CharacterMeshTable");
			meshTable.Columns.Add(new DataColumn("ID", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("GUID", typeof(System.String)));
			meshTable.Columns.Add(new DataColumn("OriginalGUID", typeof(System.String)));
			meshTable.Columns.Add(new DataColumn("NumVertices", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("NumFaces", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("IsModelFormat", typeof(System.Boolean)));

			///new features, 2003/10/7
			meshTable.Columns.Add(new DataColumn("CopyRightProtectionEnabled", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("CopyRightProtected", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("ShareProtectionEnabled", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("ShareProtected", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("IsExportFree", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("ExportToXFileDisabled", typeof(System.Boolean)));

			///new properties, 2003/12/22
			meshTable.Columns.Add(new DataColumn("Description", typeof(System.String)));
			meshTable.Columns.Add(new DataColumn("ObjectRadiusStatic", typeof(System.Single)));

			// Scale receives the character's ActionLevelScale in SetCharacterDefaultSetting, while
			// MeshPaletteEntriesModifier is written there only when the character's TypeName is
			// "StandardObject".
			meshTable.Columns.Add(new DataColumn("Scale", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("MeshPaletteEntriesModifier", typeof(System.Single)));

			//new features, 2006/9/7
			meshTable.Columns.Add(new DataColumn("PosFN", typeof(System.String)));
			// PosFDMX to PosFDMZ and PosFDSX to PosFDSZ take the X, Y and Z of
			// defaultPositionFrameDirectionMain and defaultPositionFrameDirectionSecond, next to
			// PosFN, which holds the position frame's name.
			meshTable.Columns.Add(new DataColumn("PosFDMX", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("PosFDMY", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("PosFDMZ", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("PosFDSX", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("PosFDSY", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("PosFDSZ", typeof(System.Single)));

			// EyeFN holds the eye frame's name, or an empty string when the character has no eye
			// frame; the nine columns after it store the eye direction, up vector and position
			// given in that frame.
			meshTable.Columns.Add(new DataColumn("EyeFN", typeof(System.String)));
			meshTable.Columns.Add(new DataColumn("EyeDirX", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyeDirY", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyeDirZ", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyeUpX", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyeUpY", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyeUpZ", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyePosX", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyePosY", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("EyePosZ", typeof(System.Single)));

			//new features, 2002/8/21
			meshTable.Columns.Add(new DataColumn("HasAlpha", typeof(System.Boolean)));
			// The colour channels are separate integers so that -1 in each can mark a character
			// with no specular colour set.
			meshTable.Columns.Add(new DataColumn("SpecClrA", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("SpecClrR", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("SpecClrG", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("SpecClrB", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("SpecularPower", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("LightingEnabled", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("FaceCullMode", typeof(System.Int32)));
			// SpecificData holds the raw bytes copied out of the stream returned by
			// GetSkinSpecificData.
			meshTable.Columns.Add(new DataColumn("SpecificData", typeof(byte[])));

			///new feature, 2002/12/4
			meshTable.Columns.Add(new DataColumn("Num_rows", typeof(System.Int32)));
			meshTable.Columns.Add(new DataColumn("Num_columns", typeof(System.Int32)));

			///new feature, 2004/1/10
			meshTable.Columns.Add(new DataColumn("ShadowTxCharacterGuid", typeof(System.String)));
			meshTable.Columns.Add(new DataColumn("ShadowTxMeshGuid", typeof(System.String)));

			meshTable.Columns.Add(new DataColumn("ShadowScale", typeof(System.Single)));
			meshTable.Columns.Add(new DataColumn("IsBrightenShadow", typeof(System.Boolean)));
			meshTable.Columns.Add(new DataColumn("ShadowTransparency", typeof(System.Int32)));
			#endregion
			//an entry for each attribute of individual mesh
			System.Data.DataTable meshAttributeAmbientColorTable = new System.Data.DataTable("AmbientColorTable");
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("MeshID", typeof(System.Int32)));
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("MeshContainerName", typeof(System.String)));
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("Attribute", typeof(System.Int32)));
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("R", typeof(System.Int32)));
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("G", typeof(System.Int32)));
			meshAttributeAmbientColorTable.Columns.Add(new DataColumn("B", typeof(System.Int32)));

			//an entry for each frame of skeleton
			System.Data.DataTable frameTable = new System.Data.DataTable("FrameTable");
			// Frame rows are matched by Name in SetCharacterDefaultSetting, and their ID values
			// are compared with a frame ID table in CorrectCharacterDataInfo; ParentFrameID refers
			// to another frame by value only and is not checked.
			frameTable.Columns.Add(new DataColumn("ID", typeof(System.Int32)));
			frameTable.Columns.Add(new DataColumn("ParentFrameID", typeof(System.Int32)));
			frameTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
			frameTable.Columns.Add(new DataColumn("LeftHanded", typeof(System.Boolean)));

#region new fields in version 1.7
			frameTable.Columns.Add(new DataColumn("IsIKEndBone", typeof(System.Boolean)));

			frameTable.Columns.Add(new DataColumn("Scale",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("ScaleLength",  typeof(System.Single)));
			// FPRRX to FPRRZ and FPMRX to FPMRZ receive the X, Y and Z of a frame's
			// followParentRotateRate and followParentMoveRate.
			frameTable.Columns.Add(new DataColumn("FPRRX",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("FPRRY",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("FPRRZ",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("FPMRX",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("FPMRY",  typeof(System.Single)));
			frameTable.Columns.Add(new DataColumn("FPMRZ",  typeof(System.Single)));
#endregion new fields in version 1.7

#region new fields in version 1.8
// The sixteen MatM columns mirror the fields M11 to M44 of a Direct3D Matrix, named by row and
// then column.
frameTable.Columns.Add(new DataColumn("MatM11",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM12",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM13",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM14",  typeof(System.Single)));
				
frameTable.Columns.Add(new DataColumn("MatM21",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM22",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM23",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM24",  typeof(System.Single)));

frameTable.Columns.Add(new DataColumn("MatM31",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM32",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM33",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM34",  typeof(System.Single)));

frameTable.Columns.Add(new DataColumn("MatM41",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM42",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM43",  typeof(System.Single)));
frameTable.Columns.Add(new DataColumn("MatM44",  typeof(System.Single)));

#endregion new fields in version 1.8


#region new fields in version 1.9

			frameTable.Columns.Add(new DataColumn("IsSymmetryCenterFrame",  typeof(System.Boolean)));
			frameTable.Columns.Add(new DataColumn("MirrorAxisIsZ",  typeof(System.Boolean)));
			// SymmetryCounterPartFrameName stores another frame's name, so
			// CorrectCharacterDataInfo remaps it when frames are renamed.
			frameTable.Columns.Add(new DataColumn("SymmetryCounterPartFrameName",  typeof(System.String)));
			frameTable.Columns.Add(new DataColumn("IsLeftSide",  typeof(System.Boolean)));
#endregion

			//an entry for each action group
			System.Data.DataTable actionGroupTable = new System.Data.DataTable("ActionGroupTable");
			actionGroupTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
			actionGroupTable.Columns.Add(new DataColumn("GUID", typeof(System.String)));
			actionGroupTable.Columns.Add(new DataColumn("TypeName", typeof(System.String)));
			actionGroupTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(System.Boolean)));


			//an entry for each action
			System.Data.DataTable actionTable = new System.Data.DataTable("ActionTable");
			// An action's ID names its file: action ID 3 is stored as Animation\3.ani under the
			// character's folder.
			actionTable.Columns.Add(new DataColumn("ID", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("GUID", typeof(System.String)));
			actionTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(System.Boolean)));

			actionTable.Columns.Add(new DataColumn("Name", typeof(System.String)));
			actionTable.Columns.Add(new DataColumn("GroupName", typeof(System.String)));
			actionTable.Columns.Add(new DataColumn("TypeName", typeof(System.String)));			
			actionTable.Columns.Add(new DataColumn("CharacterName", typeof(System.String)));
			actionTable.Columns.Add(new DataColumn("Scale", typeof(System.Single)));
			actionTable.Columns.Add(new DataColumn("MeshID", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("EngageID", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("IsStartAndEndFramesPositionTheSame", typeof(System.Boolean)));
			actionTable.Columns.Add(new DataColumn("TotalAttachingFree", typeof(System.Boolean)));//记录是否是游离物（这与体具有不同的权重数组），如果是游离物，attaching应该是true，

			actionTable.Columns.Add(new DataColumn("TotalAttaching", typeof(System.Boolean)));//记录是否粘连
			actionTable.Columns.Add(new DataColumn("FirstStepAttachingFree", typeof(System.Boolean)));//记录第一关键帧是否是粘连的
			actionTable.Columns.Add(new DataColumn("LastStepAttachingFree", typeof(System.Boolean)));//记录最后一关键帧是否是粘连的

			actionTable.Columns.Add(new DataColumn("MaxTimeScaleReading", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("SecondsPerTimeScale", typeof(System.Single)));
			actionTable.Columns.Add(new DataColumn("PlayBackType", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("KeysPerScale", typeof(System.Int32)));
			actionTable.Columns.Add(new DataColumn("DynamicPosition", typeof(System.Boolean)));

			//add all the tables to dataset
			ds.Tables.Add(meshTable);
			ds.Tables.Add(meshAttributeAmbientColorTable);
			ds.Tables.Add(frameTable);
			ds.Tables.Add(actionGroupTable);
			ds.Tables.Add(actionTable);

			return ds;
		}

		#endregion dataset creation


		/// <summary>
		/// set ActionLevelScale!!!, position frame, eye info, in both mesh info table ( and specific data). load in character mesh dataset at first, then modift it, and write into disk again.
		/// write character mesh dataset into hard disk
		/// </summary>
		/// <param name="character"></param>
		public static void SetCharacterDefaultSetting(Character character)
		{
			if (character != null)
			{
				// GetCharacterIndividualDataSet returns null when the file is missing or cannot be
				// read; the guard below then skips all work and nothing is written.
				DataSet ds = AnimationStorer.GetCharacterIndividualDataSet(character.characterID);

				if (ds != null)
				{
					// These values are the same for every mesh row, so each row in
					// CharacterMeshTable gets them, not just the row for character.meshID.
					foreach (DataRow dr in ds.Tables["CharacterMeshTable"].Rows)
					{
						dr["Scale"] = character.ActionLevelScale;

						// With no default position frame the root frame's name is stored instead.
						dr["PosFN"] = (character.defaultPositionFrame != null) ? character.defaultPositionFrame.Name : character.frameRoot.Name;
						dr["PosFDMX"] = character.defaultPositionFrameDirectionMain.X;
						dr["PosFDMY"] = character.defaultPositionFrameDirectionMain.Y;
						dr["PosFDMZ"] = character.defaultPositionFrameDirectionMain.Z;
						dr["PosFDSX"] = character.defaultPositionFrameDirectionSecond.X;
						dr["PosFDSY"] = character.defaultPositionFrameDirectionSecond.Y;
						dr["PosFDSZ"] = character.defaultPositionFrameDirectionSecond.Z;

						dr["EyeFN"] = character.eyeFrame != null ? character.eyeFrame.Name : string.Empty;
						dr["EyeDirX"] = character.eyeDirInEyeFrame.X;
						dr["EyeDirY"] = character.eyeDirInEyeFrame.Y;
						dr["EyeDirZ"] = character.eyeDirInEyeFrame.Z;
						dr["EyeUpX"] = character.eyeUpInEyeFrame.X;
						dr["EyeUpY"] = character.eyeUpInEyeFrame.Y;
						dr["EyeUpZ"] = character.eyeUpInEyeFrame.Z;
						dr["EyePosX"] = character.eyePosInEyeFrame.X;
						dr["EyePosY"] = character.eyePosInEyeFrame.Y;
						dr["EyePosZ"] = character.eyePosInEyeFrame.Z;

						// The pack's container must be a Character, since the cast throws
						// otherwise; with no pack both GUID columns become empty strings.
						dr["ShadowTxCharacterGuid"] = character.boneAction.shadowTexturePack != null ? ((Character)character.boneAction.shadowTexturePack.container).characterGuid : string.Empty;
						dr["ShadowTxMeshGuid"] = character.boneAction.shadowTexturePack != null ? character.boneAction.shadowTexturePack.meshGuid : string.Empty;

						dr["ShadowScale"] = character.boneAction.shadowScale;
						dr["IsBrightenShadow"] = character.boneAction.isBrightenShadow;
						dr["ShadowTransparency"] = character.boneAction.shadowTransparency;
					}

					string frameName;

					foreach (FrameDerived frame in character.allFrames)
					{
						// A frame with no name is matched against rows whose Name is the empty
						// string; every scanned row must hold a string Name, because casting a
						// DBNull cell throws.
						if (frame.Name != null)
							frameName = frame.Name;
						else
							frameName = string.Empty;

						foreach (DataRow dr in ds.Tables["FrameTable"].Rows)
						{
							// Only the first row with a matching name is updated; the break ends
							// the scan, so duplicate names in FrameTable leave later rows
							// untouched. The work grows as frames times rows.
							if (frameName == (string)dr["Name"])
							{
								dr["IsIKEndBone"] = frame.isIKEndBone;
								dr["Scale"] = frame.freshScale;
								dr["ScaleLength"] = frame.freshScaleLength;
								dr["FPRRX"] = frame.designPurposeProperies.followParentRotateRate.X;
								dr["FPRRY"] = frame.designPurposeProperies.followParentRotateRate.Y;
								dr["FPRRZ"] = frame.designPurposeProperies.followParentRotateRate.Z;
								dr["FPMRX"] = frame.designPurposeProperies.followParentMoveRate.X;
								dr["FPMRY"] = frame.designPurposeProperies.followParentMoveRate.Y;
								dr["FPMRZ"] = frame.designPurposeProperies.followParentMoveRate.Z;

								break;
							}
						}
					}

					///modify the specific data in "CharacterMeshTable"
					foreach (DataRow dr in ds.Tables["CharacterMeshTable"].Rows)
					{
						// Specular, lighting, cull mode and specific data are written only to the
						// row whose ID equals character.meshID; if no row matches, none of these
						// fields change.
						if ((int)dr["ID"] == character.meshID)
						{
							if (character.TypeName == "StandardObject")
								dr["MeshPaletteEntriesModifier"] = character.meshPaletteEntriesModifier;

							// Color.Empty marks "no specular colour" and is stored as -1 in all
							// four channels, which a reader can tell apart from real channel
							// values 0 to 255.
							if (character.SpecularColor != System.Drawing.Color.Empty)
							{
								dr["SpecClrA"] = character.SpecularColor.A;
								dr["SpecClrR"] = character.SpecularColor.R;
								dr["SpecClrG"] = character.SpecularColor.G;
								dr["SpecClrB"] = character.SpecularColor.B;
							}
							else
							{
								dr["SpecClrA"] = -1;
								dr["SpecClrR"] = -1;
								dr["SpecClrB"] = -1;
								dr["SpecClrG"] = -1;
							}

							dr["SpecularPower"] = character.SpecularPower;
							dr["LightingEnabled"] = character.LightingEnabled;

							// The cull mode enum is stored as its integer value.
							dr["FaceCullMode"] = (int)character.FaceCullMode;

							MemoryStream memory = character.GetSkinSpecificData();

							if (memory != null)
							{
								// Position is reset to 0 before reading, so a stream left at its
								// end still yields all its bytes; the stream is closed once
								// copied.
								byte[] bData = new byte[memory.Length]; 
								memory.Position = 0;

								memory.Read(bData, 0, (int)memory.Length);

								dr["SpecificData"] = bData;

								memory.Close();
							}
						}
					}

					// Write failures are dropped here; WriteCharacterIndividualDataSet has already
					// shown an error box before throwing, so the user sees the failure but the
					// caller does not.
					try
					{
						AnimationStorer.WriteCharacterIndividualDataSet(ds);
					}
					catch
					{
					}
				}
			}
		}

		#region following methods are added together to solve the problem of frame name changing and action dataset renaming problem
		/// <summary>
		/// 与rename frame相对应
		/// 关于新skeleton与scene的兼容，文件夹用于存放所有与character相关的animation文件的目录下，还有一个叫Character.xml文件，用于存放mesh和skeleton的信息，把这个文件替换掉原来的，就可以完成了
		/// example of frameIDTable: old frame id with new frame id
		/// </summary>
		/// <param name="characterID"></param>
		/// <param name="frameNameTable"></param>
		/// <param name="frameIDTable"></param>
		/// <returns></returns>
		public static void CorrectCharacterDataInfo(int characterID, Hashtable frameNameTable, Hashtable frameIDTable, Character character)
		{
			// frameNameTable maps old frame names to new ones and frameIDTable old IDs to new IDs;
			// a name or ID missing from its table is treated as a frame that no longer exists.
			DataSet dataSet = AnimationStorer.GetCharacterIndividualDataSet(characterID);

			if (dataSet != null)
			{
				string pos;
				string eye;

				#region 把mesh表里的所有frame name更改
				foreach (DataRow dr in dataSet.Tables["CharacterMeshTable"].Rows)
				{
					// The Hashtable indexer returns null for a missing key, so an unmapped name
					// becomes DBNull. Example: PosFN "Bone01" with the table {"Bone01": "Spine"}
					// becomes "Spine"; with an empty table it becomes DBNull.
					if (dr["PosFN"] != DBNull.Value)
					{
						pos = (string)frameNameTable[(string)dr["PosFN"]];
						if (pos != null)
						{
							dr["PosFN"] = pos;
						}
						else
						{
							dr["PosFN"] = DBNull.Value;
						}
					}

					if (dr["EyeFN"] != DBNull.Value)
					{
						eye = (string)frameNameTable[(string)dr["EyeFN"]];
						if (eye != null)
						{
							dr["EyeFN"] = eye;
						}
						else
						{
							dr["EyeFN"] = DBNull.Value;
						}
					}
				}
				#endregion

				#region change frame names in skeleton data table
				// Only the counterpart name is remapped; the rows' own Name and ID cells are left
				// as they are.
				for (int i = 0; i < dataSet.Tables["FrameTable"].Rows.Count; i++)
				{
					DataRow frameDr = dataSet.Tables["FrameTable"].Rows[i];

					if (frameDr["SymmetryCounterPartFrameName"] != DBNull.Value)
					{
						string al = (string)frameNameTable[(string)frameDr["SymmetryCounterPartFrameName"]];
						if (al != null)
						{
							frameDr["SymmetryCounterPartFrameName"] = al;
						}
						else
						{
							frameDr["SymmetryCounterPartFrameName"] = DBNull.Value;
						}
					}
				}
				#endregion

				#region store of the ids of the new frames, after the updation
				ArrayList newFrameIDs = new ArrayList();
				// A frame row counts as new when its ID is not among frameIDTable's values,
				// meaning no old frame was mapped onto it. Example: values {0, 1, 2} with row IDs
				// 0 to 4 give newFrameIDs [3, 4]. The check costs rows times table size.
				for (int i = 0; i < dataSet.Tables["FrameTable"].Rows.Count; i++)
				{
					bool isNew = true;

					// Every value in frameIDTable must be a boxed int, since the foreach casts
					// each one.
					foreach (int newFrameID in frameIDTable.Values)
					{
						if (newFrameID == (int)dataSet.Tables["FrameTable"].Rows[i]["ID"])
						{
							isNew = false;
						}
					}

					if (isNew)
					{
						newFrameIDs.Add((int)dataSet.Tables["FrameTable"].Rows[i]["ID"]);
					}
				}
				#endregion

				///rename frame name in every action file of the character
				for (int i = 0; i < dataSet.Tables["ActionTable"].Rows.Count; i++)
				{
					// Each listed action file is loaded, remapped and rewritten on its own before
					// the character DataSet is saved, so a failure partway leaves earlier action
					// files already converted; character must be non-null whenever ActionTable has
					// rows.
					DataRow actionDataSetDataRow = dataSet.Tables["ActionTable"].Rows[i];

					int actionID = (int)actionDataSetDataRow["ID"];

					RenameFrameInActionDataSet(characterID, actionID, dataSet, frameNameTable, frameIDTable, newFrameIDs, character.allFrames);
				}

				// Unlike SetCharacterDefaultSetting, write errors are not caught here and reach
				// the caller.
				AnimationStorer.WriteCharacterIndividualDataSet(dataSet);
			}
		}

		/// <summary>
		/// fillin the new frame's ID in the continuous group, and correct the old frameIDs in the continuous group
		/// </summary>
		/// <param name="characterID"></param>
		/// <param name="actionID"></param>
		/// <param name="dsCharacter"></param>
		/// <param name="frameIDTable"></param>
		/// <param name="newFrameIDs"></param>
		private static void RenameFrameInActionDataSet(int characterID, int actionID, DataSet dsCharacter, Hashtable oldFrameName_newFrameName_table, Hashtable oldFrameID_newFrameID_table, ArrayList newFrameIDs, FrameDerived[] characterAllFrames)
		{
			// The action file is read, edited in memory and written back to the same path by
			// WriteCharacterActionDataSet at the end.
			ActionDataSet actionDataSet = GetCharacterActionDataSetPrimitive(characterID, actionID);

			///rename the misc info ising the hash table returned from anlysizing
			if (actionDataSet.miscInfo.PositionFrameName != null)
				actionDataSet.miscInfo.PositionFrameName = (string)oldFrameName_newFrameName_table[actionDataSet.miscInfo.PositionFrameName];
			// As with the position frame name, an eye frame name with no entry in the name table
			// becomes null.
			if (actionDataSet.miscInfo.EyeFrameName != null)
				actionDataSet.miscInfo.EyeFrameName = (string)oldFrameName_newFrameName_table[actionDataSet.miscInfo.EyeFrameName];
			
			// Pin rows whose frame name has no new name are dropped; the survivors are renamed and
			// copied into a new array sized to their count.
			ArrayList pinFrameStepRows = new ArrayList();

			///rename the pin rows in continues action 
			foreach (PinFrameStepTableRow pinRw in actionDataSet.pinFrameStepTable.rows)
			{
				if (oldFrameName_newFrameName_table[pinRw.FrameName] != null)
				{
					pinRw.FrameName = (string)oldFrameName_newFrameName_table[pinRw.FrameName];

					pinFrameStepRows.Add(pinRw);
				}
			}

			actionDataSet.pinFrameStepTable.rows = new PinFrameStepTableRow[pinFrameStepRows.Count];

			for (int i = 0; i < pinFrameStepRows.Count; i++)
			{
				actionDataSet.pinFrameStepTable.rows[i] = (PinFrameStepTableRow)pinFrameStepRows[i];
			}

			ArrayList feedinFrameStepRows = new ArrayList();

			///rename the feedin rows in continues action 
			foreach (FrameStepTableRow feedinRw in actionDataSet.frameStepTable.rows)
			{
				// Key rows are kept only when their old frame ID is a key of the ID table, and
				// keys must be boxed ints to match. Adding the row before changing its ID is
				// harmless because the list holds the same object. Example: table {5: 2} turns
				// FrameID 5 into 2 and drops a row with FrameID 9.
				if (oldFrameID_newFrameID_table[feedinRw.FrameID] != null)
				{
					feedinFrameStepRows.Add(feedinRw);

					feedinRw.FrameID = (int)oldFrameID_newFrameID_table[feedinRw.FrameID];

					// An unmapped focusing frame name becomes null.
					if (feedinRw.FocusingFrameName != null)
						feedinRw.FocusingFrameName = (string)oldFrameName_newFrameName_table[feedinRw.FocusingFrameName];

					///　增加父frame为rotateFrame的情况在Feedin关键帧上
					if (feedinRw.attachingInfo != null)
					{
						// An attaching frame with no new name removes the whole attaching info, so
						// the key is no longer attached to any frame.
						if (oldFrameName_newFrameName_table[feedinRw.attachingInfo.attchingFrameName] != null)
						{
							feedinRw.attachingInfo.attchingFrameName = (string)oldFrameName_newFrameName_table[feedinRw.attachingInfo.attchingFrameName];
						}
						else
						{
							feedinRw.attachingInfo = null;
						}
					}
				}
			}
			
			actionDataSet.frameStepTable.rows = new FrameStepTableRow[feedinFrameStepRows.Count];

			for (int i = 0; i < feedinFrameStepRows.Count; i++)
			{
				actionDataSet.frameStepTable.rows[i] = (FrameStepTableRow)feedinFrameStepRows[i];
			}

			///fill new feedin data
			if (newFrameIDs != null && newFrameIDs.Count > 0)
			{
				ArrayList rows = new ArrayList();

				foreach (int newFrameID in newFrameIDs)
				{
					// New IDs are used directly as indexes into characterAllFrames, so each must
					// be a valid index there or an IndexOutOfRangeException is thrown.
					FrameDerived frame = characterAllFrames[newFrameID];

					FrameStepTableRow feedinRw = new FrameStepTableRow();

					feedinRw.FrameID = newFrameID;
					feedinRw.TimeScaleReading = 0;
					feedinRw.Style = BoneActionSettings.BoneActionStyle.Rotate.ToString();

					feedinRw.IsParentRightHanded = frame.parentFrame != null ? frame.parentFrame.isRightHanded : false;
					feedinRw.IsRightHanded = frame.isRightHanded;

					// Matrix is a struct, so the sign changes below edit a local copy and leave
					// the frame's matrix as it was.
					Matrix preTransMatrix = frame.TransformMatrixPrev;

					// A right-handed parent negates the third column and a right-handed frame
					// negates the third row; with both set, M33 is negated twice and keeps its
					// sign. Example: M13 = 0.5 under a right-handed parent becomes -0.5, while M33
					// = 1 with both flags stays 1.
					if (feedinRw.IsParentRightHanded == true)
					{
						preTransMatrix.M13 = -preTransMatrix.M13;
						preTransMatrix.M23 = -preTransMatrix.M23;
						preTransMatrix.M33 = -preTransMatrix.M33;
						preTransMatrix.M43 = -preTransMatrix.M43;
					}

					if (feedinRw.IsRightHanded == true)
					{
						preTransMatrix.M31 = -preTransMatrix.M31;
						preTransMatrix.M32 = -preTransMatrix.M32;
						preTransMatrix.M33 = -preTransMatrix.M33;
					}

					// Each scale is the length of one of the upper three rows. Example: rows (2,
					// 0, 0), (0, 3, 0) and (0, 0, 1) give scales 2, 3 and 1.
					float matScaleX = (new Vector3(preTransMatrix.M11, preTransMatrix.M12, preTransMatrix.M13)).Length();
					float matScaleY = (new Vector3(preTransMatrix.M21, preTransMatrix.M22, preTransMatrix.M23)).Length();
					float matScaleZ = (new Vector3(preTransMatrix.M31, preTransMatrix.M32, preTransMatrix.M33)).Length();

					feedinRw.MatScaleX = matScaleX;
					feedinRw.MatScaleY = matScaleY;
					feedinRw.MatScaleZ = matScaleZ;

					// Pre-multiplying by the scaling matrix divides each of the first three rows
					// by its own scale, so the rows above become unit length; the fourth row,
					// holding the translation, is unchanged. A zero-length row makes its factor
					// infinite.
					preTransMatrix = Matrix.Scaling(1 / matScaleX, 1 / matScaleY, 1 / matScaleZ) * preTransMatrix;

					feedinRw.MatrixPosX = preTransMatrix.M41;
					feedinRw.MatrixPosY = preTransMatrix.M42;
					feedinRw.MatrixPosZ = preTransMatrix.M43;

					// The rotation is taken from the normalised matrix, so scale does not enter
					// the quaternion.
					Quaternion rotateQuat = Quaternion.RotationMatrix(preTransMatrix);

					feedinRw.QuaternionW = rotateQuat.W;
					feedinRw.QuaternionX = rotateQuat.X;
					feedinRw.QuaternionY = rotateQuat.Y;
					feedinRw.QuaternionZ = rotateQuat.Z;

					rows.Add(feedinRw);
				}

				// The remapped rows are appended after the new ones and the combined list is then
				// ordered by FrameStepTableRowSortClass, so the comparer alone sets the final
				// order.
				foreach (FrameStepTableRow frameRow in actionDataSet.frameStepTable.rows)
				{
					rows.Add(frameRow);
				}

				rows.Sort(new FrameStepTableRowSortClass());

				actionDataSet.frameStepTable.rows = new FrameStepTableRow[rows.Count];

				for (int i = 0; i < rows.Count; i++)
				{
					actionDataSet.frameStepTable.rows[i] = (FrameStepTableRow)rows[i];
				}
			}

			// The action file is overwritten even when no row changed.
			AnimationStorer.WriteCharacterActionDataSet(actionDataSet, characterID, actionID);
		}
		#endregion

		#region data set writing routines


		/// <summary>
		/// wirte "CharacterMeshTable + AmbientColorTable +FrameTable+ActionTable" to hard disk
		/// </summary>
		/// <param name="dataSet"></param>
		public static void WriteCharacterIndividualDataSet(DataSet dataSet)
		{
			// A null DataSet is ignored without error.
			if (dataSet != null)
			{
				try
				{
					//File path
					string file_path = System.Windows.Forms.Application.StartupPath + AnimationDataCharactersFolderPath;

					DirectoryInfo di = new DirectoryInfo(file_path);
					if (!di.Exists)
						di.Create();

					file_path = System.Windows.Forms.Application.StartupPath + 
						@"\Media\Animation Data\Characters Data Sets\" + dataSet.DataSetName;

					di = new DirectoryInfo(file_path);
					if (!di.Exists)
						di.Create();

					#region Write a binary file
		
					// The DataSet is converted to a MeshDataSet and written with BinaryFormatter,
					// so Character.xml holds binary data, not XML; GetCharacterIndividualDataSet
					// reads it back the same way.
					MeshDataSet ds = ConvertDBMeshSetToMeshDataSet(dataSet);

					IFormatter formatter = new BinaryFormatter();

					// FileMode.Create replaces any earlier file, and FileShare.None keeps other
					// openers out while it is written.
					Stream stream = new FileStream(file_path + @"\Character.xml", FileMode.Create, FileAccess.Write, FileShare.None);

					//serilize dataset dataSet to stream
					formatter.Serialize(stream, ds);

					stream.Close();

					#endregion end of Write a binary file
				}
				catch(Exception exception)
				{
					// The full exception text appears only when the debug flag is set; every
					// failure then shows a generic error box and throws a plain Exception, so the
					// original cause is not passed on.
					if (AbstractGraphicWindow.DebugingStatic == true)
					{
						MessageBox.Show(exception.ToString());
					}

					MessageBox.Show("Failed to write to file."
						, "Writing Object", System.Windows.Forms.MessageBoxButtons.OK
						, System.Windows.Forms.MessageBoxIcon.Error);

					throw new Exception();
				}
			}
		}

		/// <summary>
		/// wirte "CharacterMeshTable + AmbientColorTable +FrameTable+ActionTable" to hard disk
		/// </summary>
		/// <param name="dataSet"></param>
		public static void WriteCharacterIndividualDataSet_Old(DataSet dataSet)
		{
			// This variant writes XML instead of binary data to the same Character.xml path.
			if(dataSet != null)
			{
				try
				{
					//File path
					string file_path = System.Windows.Forms.Application.StartupPath + 
						@"\Media\Animation Data\Characters Data Sets";

					DirectoryInfo di = new DirectoryInfo(file_path);
					if (!di.Exists)
					{
						di.Create();
					}

					file_path = System.Windows.Forms.Application.StartupPath + 
						@"\Media\Animation Data\Characters Data Sets\" + dataSet.DataSetName;

					di = new DirectoryInfo(file_path);
					if (!di.Exists)
						di.Create();

					DataSet dsMesh = new DataSet("CharacterDataSet");

					DataTable dtMesh = new DataTable("CharacterDataTable");

					dsMesh.Tables.Add(dtMesh);

					dtMesh.Columns.Add(new DataColumn("Data", typeof(byte[])));

					// AcceptChanges commits pending row edits on the caller's DataSet before it is
					// serialized.
					dataSet.AcceptChanges();
							
					byte[] bData;
					DataRow drData;
					MemoryStream memory;

					#region data megation
					// The whole DataSet, schema included, is written as XML into memory and its
					// bytes stored in one byte[] cell, so the outer file holds a single row whose
					// Data column carries the inner XML as base64 text.
					memory = new MemoryStream();
					dataSet.WriteXml(memory, XmlWriteMode.WriteSchema);
					bData = new byte[memory.Length];
					memory.Position = 0;
					memory.Read(bData, 0, (int)memory.Length);
					memory.Close();
	
					drData = dtMesh.NewRow();
					drData["Data"] = bData;
					dtMesh.Rows.Add(drData);
					dsMesh.AcceptChanges();
					dsMesh.WriteXml(file_path + @"\Character.xml", XmlWriteMode.WriteSchema);
					#endregion data

				}
				catch
				{
					// Failures show an error box and throw a plain Exception without the original
					// cause.
					MessageBox.Show("Failed to write to file."
						, "Writing Object", System.Windows.Forms.MessageBoxButtons.OK
						, System.Windows.Forms.MessageBoxIcon.Error);

					throw new Exception();
				}
			}
		}
		
		public static void WriteCharacterActionDataSet(ActionDataSet actionDataSet, int characterID, int actionID)
		{
			try
			{
				string cID = characterID.ToString();

				#region Write a binary file

				// Files go to Characters Data Sets\Character_<id>\Animation\<actionID>.ani;
				// character 7 and action 3 give Character_7\Animation\3.ani. The folder is created
				// when missing.
				string animationSubPath = System.Windows.Forms.Application.StartupPath + 
					@"\Media\Animation Data\Characters Data Sets\" + @"Character_" + cID
					+ @"\Animation";

				DirectoryInfo di = new DirectoryInfo(animationSubPath);
				if (!di.Exists)
				{
					di.Create();
				}

				string dataSetPath = animationSubPath + @"\" + actionID.ToString() + ".ani";

				// Serialization is left to ActionDataSet.WriteToFile; any exception it raises is
				// replaced by an error box and a plain Exception.
				actionDataSet.WriteToFile(dataSetPath);

				#endregion end of Write a binary file
			}
			catch (Exception)
			{
				MessageBox.Show("Failed to write to file.", "Writing Object Animation"
					, System.Windows.Forms.MessageBoxButtons.OK
					, System.Windows.Forms.MessageBoxIcon.Error);

				throw new Exception();
			}
		}
		#endregion data set writing routines

		#region data set reading routines
		/// <summary>
		/// Swallowed some exceptions silently
		/// </summary>
		/// <param name="characterID"></param>
		/// <returns></returns>
		public static DataSet GetCharacterIndividualDataSet(int characterID)
		{
			// ds stays null unless both reading and conversion succeed.
			DataSet ds = null;

			#region Read a binary file

			// The path matches the one WriteCharacterIndividualDataSet writes, built from the same
			// "Character_" prefix and ID.
			string animationSubPath = System.Windows.Forms.Application.StartupPath + 
				@"\Media\Animation Data\Characters Data Sets\" + @"Character_" + characterID.ToString()
				+ @"\Character.xml";

			try
			{
				IFormatter formatter = new BinaryFormatter();
		
				Stream stream = new FileStream(animationSubPath, FileMode.Open, FileAccess.Read, FileShare.Read);

				MeshDataSet mds = (MeshDataSet)formatter.Deserialize(stream);

				stream.Close();

				// Any failure, including a missing file or a stream that does not hold a
				// MeshDataSet, is swallowed and null is returned, so callers must check for null.
				ds = convertMeshDataSetToDBMeshSet(mds);
			}
			catch
			{
			}

			#endregion end of Read a binary file

			return ds;
		}

		/// <summary>
		/// read actionDataSet
		/// import the animation of the character to the BoneAction
		/// import the misc into the correspondent variables in the Character, mainly used in loading mesh of character
		///  and controlling its movement
		/// (in an action table: chID, actionID, ...)
		/// </summary>
		///	<param name="characterID"></param>
		///	<param name="actionID"></param>
		/// <returns></returns>
		public static ActionDataSet GetCharacterActionDataSetPrimitive(int characterID, int actionID)
		{
			string cID = characterID.ToString();

			string animationSubPath = System.Windows.Forms.Application.StartupPath + 
				@"\Media\Animation Data\Characters Data Sets\" + @"Character_" + cID
				+ @"\Animation";

			// Builds the same Animation\<actionID>.ani path that WriteCharacterActionDataSet
			// writes to.
			string dataSetPath = animationSubPath + @"\" + actionID.ToString() + ".ani";

			ActionDataSet actionDataSet = new ActionDataSet();

			// There is no exception handling here, so whatever ReadFromFile raises reaches the
			// caller; RenameFrameInActionDataSet calls this without a guard of its own.
			actionDataSet.ReadFromFile(dataSetPath);

			return actionDataSet;
		}

		#endregion data set reading routines
	}
}
