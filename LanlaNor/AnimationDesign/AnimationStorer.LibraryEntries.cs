using System;
using System.Data;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using System.Collections;
using System.Drawing;
using System.IO;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// The manger for DataSets taht record the data for animation contorl.
	/// </summary>
	public partial class AnimationStorer
	{
		#region Project Functions
		/// <summary>
		/// Rename the project and relevant refernece in other data tables.
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="studioName"></param>
		/// <param name="oldProjectName"></param>
		/// <param name="newProjectName"></param>
		public static void RenameProjectEntry(DataSet dsCharacterList, string studioName, string oldProjectName, string newProjectName)
		{
			// Every public entry here accepts a null data set and then loads it from file. Changes
			// are written back to the file before return, but the caller's reference is not
			// updated.
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Change the project name in ProjectTable
			DataTable tableProject = dsCharacterList.Tables["ProjectTable"];
			// A project is identified by name and studio together, so the same project name may
			// exist in another studio without being touched.
			foreach (DataRow rowProject in tableProject.Rows)
			{
				if ((string)rowProject["Name"] == oldProjectName && (string)rowProject["StudioName"] == studioName)
				{
					rowProject["Name"] = newProjectName;
					// Change the project name in GroupTable
					DataTable tableGroup = dsCharacterList.Tables["GroupTable"];
					foreach (DataRow rowGroup in tableGroup.Rows)
					{
						if ((string)rowGroup["ProjectName"] == oldProjectName && (string)rowGroup["StudioName"] == studioName)
						{
							rowGroup["ProjectName"] = newProjectName;
							// Chagne the project name in CharacterTable
							DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
							foreach (DataRow rowCharacter in tableCharacter.Rows)
							{
								if ((string)rowCharacter["ProjectName"] == oldProjectName && (string)rowCharacter["StudioName"] == studioName)
								{
									rowCharacter["ProjectName"] = newProjectName;
								}
							}
						}
					}

					// Only the first matching project row is renamed. Its groups and characters
					// are updated inside this branch.
					break;
				}
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}

		/// <summary>
		/// This function is for multi-menu GUI programming for people, who are not interested in Animation part. Change the project location in characterlist.xml file.

		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="oldStudioName"></param>
		/// <param name="newStudioName"></param>
		/// <param name="projectName"></param>
		public static void RelocateProjectEntry(DataSet dsCharacterList, string oldStudioName, string newStudioName, string projectName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Relocate the project in ProjectTable
			DataTable tableProject = dsCharacterList.Tables["ProjectTable"];
			foreach (DataRow rowProject in tableProject.Rows)
			{
				if ((string)rowProject["Name"] == projectName && (string)rowProject["StudioName"] == oldStudioName)
				{
					// Only the project row's studio changes. The project keeps its name, and
					// groups and characters matched by the old studio are moved below.
					rowProject["StudioName"] = newStudioName;
					break;
				}
			}
			// Relocate the Project in GroupTable
			DataTable tableGroup = dsCharacterList.Tables["GroupTable"];
			foreach (DataRow rowGroup in tableGroup.Rows)
			{
				if ((string)rowGroup["ProjectName"] == projectName && (string)rowGroup["StudioName"] == oldStudioName)
				{
					rowGroup["StudioName"] = newStudioName;
				}
			}
			// Relocate the project in CharacterTable
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((string)rowCharacter["ProjectName"] == projectName && (string)rowCharacter["StudioName"] == oldStudioName)
				{
					rowCharacter["StudioName"] = newStudioName;
				}
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}
		/// <summary>
		/// Delete the entry of project in the data set.
		/// 
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="dsEngage"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		public static void DeleteProjectEntry(DataSet dsCharacterList, DataSet dsEngage, string studioName, string projectName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			if (dsEngage == null)
			{
				dsEngage = GetEngageActionDataSet();
			}

			DataTable tableProject;
			DataTable tableCharacter;
			DataTable tableGroup;

			// Delete the project and all characters in the project in the character list
			tableProject = dsCharacterList.Tables["ProjectTable"];
			foreach (DataRow rowProject in tableProject.Rows)
			{
				if ((string)rowProject["Name"] == projectName && (string)rowProject["StudioName"] == studioName)
				{
					// Deleting inside the foreach is only allowed because the loop breaks right
					// away. At most one project row with this studio and name is removed.
					rowProject.Delete();
					break;
				}
			}

			// Matching group rows are collected before deleting. Calling Delete while enumerating
			// Rows can change the collection and break the foreach.
			ArrayList rowsToDeleteProject = new ArrayList();
			// Delete the Project in the group table and delete all groups in the project
			tableGroup = dsCharacterList.Tables["GroupTable"];
			foreach (DataRow rowGroup in tableGroup.Rows)
			{
				if ((string)rowGroup["ProjectName"] == projectName && (string)rowGroup["StudioName"] == studioName)
				{
					rowsToDeleteProject.Add(rowGroup);
				}
			}
			foreach (DataRow rowGroup in rowsToDeleteProject)
			{
				rowGroup.Delete();
			}

			// Delete all related characters in the project
			tableCharacter = dsCharacterList.Tables["CharacterTable"];
			ArrayList rowsToDeleteCharacter = new ArrayList();
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((string)rowCharacter["ProjectName"] == projectName && (string)rowCharacter["StudioName"] == studioName)
				{
					// DeleteCharacter is called with deleteRow false because this loop is still
					// enumerating CharacterTable. The rows are deleted in the loop below.
					DeleteCharacter(dsCharacterList, dsEngage, (int)rowCharacter["ID"], false);
					rowsToDeleteCharacter.Add(rowCharacter);
				}
			}

			foreach (DataRow rowCharacter in rowsToDeleteCharacter)
			{
				rowCharacter.Delete();
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
			// Write data set to xml file
			WriteEngageActionDataSet(dsEngage);
		}
		#endregion
		#region Group Functions
		/// <summary>
		/// Add a group into the entry of project in the data set.
		/// 
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="newGroupName"></param>
		public static void AddGroupEntry(DataSet dsCharacterList, string studioName, string projectName, string newGroupName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Add a new group row in GroupTable
			DataTable tableGroup = dsCharacterList.Tables["GroupTable"];
			DataRow row = tableGroup.NewRow();
			row["StudioName"] = studioName;
			row["ProjectName"] = projectName;
			row["Name"] = newGroupName;
			// Every new group gets a fresh GUID. The name, project and studio given are not
			// checked for duplicates here.
			string newGUID = Guid.NewGuid().ToString();
			row["GUID"] = newGUID;
			tableGroup.Rows.Add(row);

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}

		/// <summary>
		/// Rename the entry of project in the data set.
		/// 
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="oldGroupName"></param>
		/// <param name="newGroupName"></param>
		public static void RenameGroupEntry(DataSet dsCharacterList, string studioName, string projectName, string oldGroupName, string newGroupName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Change the group name in GroupTable
			DataTable tableGroup = dsCharacterList.Tables["GroupTable"];
			foreach (DataRow rowGroup in tableGroup.Rows)
			{
				// A group is identified by name, project and studio together. All three must match
				// for the rename to apply.
				if ((string)rowGroup["Name"] == oldGroupName && (string)rowGroup["ProjectName"] == projectName && (string)rowGroup["StudioName"] == studioName)
				{
					rowGroup["Name"] = newGroupName;

					// Change the group name in CharacterTable
					DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
					foreach (DataRow rowCharacter in tableCharacter.Rows)
					{
						if ((string)rowCharacter["GroupName"] == oldGroupName && (string)rowCharacter["ProjectName"] == projectName && (string)rowCharacter["StudioName"] == studioName)
						{
							rowCharacter["GroupName"] = newGroupName;
						}
					}

					break;
				}
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}
		/// <summary>
		/// This function is for multi-menu GUI programming for people, who are not interested in Animation part. Change the group location in characterlist.xml file.

		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="oldStudioName"></param>
		/// <param name="oldProjectName"></param>
		/// <param name="newStudioName"></param>
		/// <param name="newProjectName"></param>
		/// <param name="groupName"></param>
		public static void RelocateGroupEntry(DataSet dsCharacterList, string oldStudioName, string oldProjectName, string newStudioName, string newProjectName, string groupName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Relocate the group in GroupTable
			DataTable tableGroup = dsCharacterList.Tables["GroupTable"];
			foreach (DataRow rowGroup in tableGroup.Rows)
			{
				// The group row is matched under its old studio and project. Then both of its
				// location columns are changed together.
				if ((string)rowGroup["Name"] == groupName && (string)rowGroup["ProjectName"] == oldProjectName && (string)rowGroup["StudioName"] == oldStudioName)
				{
					rowGroup["StudioName"] = newStudioName;
					rowGroup["ProjectName"] = newProjectName;
					break;
				}
			}

			// Relocate the group in CharacterTable
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			// Characters in the group are matched by the old location so they follow the group to
			// the new studio and project.
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((string)rowCharacter["GroupName"] == groupName && (string)rowCharacter["ProjectName"] == oldProjectName && (string)rowCharacter["StudioName"] == oldStudioName)
				{
					rowCharacter["StudioName"] = newStudioName;
					rowCharacter["ProjectName"] = newProjectName;
				}
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}
		/// <summary>
		/// Delete the entry of group in the data set.
		/// 
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="dsEngage"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="groupName"></param>
		public static void DeleteGroupEntry(DataSet dsCharacterList, DataSet dsEngage, string studioName, string projectName, string groupName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			if (dsEngage == null)
			{
				dsEngage = GetEngageActionDataSet();
			}

			DataTable tableGroup;
			DataTable tableCharacter;
			// Delete the group in the group table
			tableGroup = dsCharacterList.Tables["GroupTable"];
			foreach (DataRow rowGroup in tableGroup.Rows)
			{
				if ((string)rowGroup["Name"] == groupName && (string)rowGroup["ProjectName"] == projectName && (string)rowGroup["StudioName"] == studioName)
				{
					// The loop breaks right after Delete, so the enumerator is not advanced over a
					// changed collection. Only the first matching group row is removed.
					rowGroup.Delete();
					break;
				}
			}

			ArrayList groupDeletionList = new ArrayList();
			// Delete all realted characters in the group
			tableCharacter = dsCharacterList.Tables["CharacterTable"];
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((string)rowCharacter["GroupName"] == groupName && (string)rowCharacter["ProjectName"] == projectName && (string)rowCharacter["StudioName"] == studioName)
				{
					// deleteRow is false so that DeleteCharacter does not delete from
					// CharacterTable while this foreach is enumerating it.
					DeleteCharacter(dsCharacterList, dsEngage, (int)rowCharacter["ID"],false);
					// It is not save to delete the rows during accessing the enumator log, step 1: add to a list
					groupDeletionList.Add(rowCharacter);
				}
			}

			// It is not save to delete the rows during accessing the enumator log, step 2: delete
			foreach (DataRow rowCharacter in groupDeletionList)
			{
				rowCharacter.Delete();
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
			// Write data set to xml file
			WriteEngageActionDataSet(dsEngage);

		}
		#endregion
		#region Character Functions
		private static void AddCharacterEntry(DataSet dsCharacterList, string studioName, 
			string projectName, string groupName, string characterName, string typeName, string characterGuidIn, out int characterID, out string characterGuid)
		{
			characterID = -1;
			characterGuid = null;
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// To get a valid character ID = max ID +1
			DataTable tableAll = dsCharacterList.Tables["CharacterTable"];
			if (tableAll.Rows.Count > 0)
			{
				foreach (DataRow rowIn in tableAll.Rows)
				{
					// Scanning every row for the highest ID keeps new IDs unique even after
					// deletions leave gaps. For example, with IDs 3 and 7 the new ID is 8.
					if ((int)rowIn["ID"] > characterID)
					{
						characterID = (int)rowIn["ID"];
					}			
				}
				characterID = characterID + 1;
			}
			else
			{
				// When CharacterTable is empty, the first ID comes from
				// AnimationStorer.maxNameLength rather than from 0 or -1. IDs for later rows then
				// grow from that value.
				characterID = AnimationStorer.maxNameLength;
			}

			// Create a new row for the character and add basic information of the character.
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			DataRow row = tableCharacter.NewRow();
			// The row is added to the table before its columns are filled. Any column constraints
			// are therefore checked against the values NewRow gives, not the ones set below.
			tableCharacter.Rows.Add(row);
			row["ID"] = characterID;
			row["Name"] = characterName;
			// A caller-supplied GUID is kept so that a character can keep its identity. Null or
			// empty input gets a fresh GUID instead.
			if (characterGuidIn != null && characterGuidIn!=string.Empty)
			{
				characterGuid = characterGuidIn;
			}
			else
			{
				characterGuid = Guid.NewGuid().ToString();
			}
			
			row["GUID"] = characterGuid;
			row["StudioName"] = studioName;
			row["ProjectName"] = projectName;
			row["GroupName"] = groupName;
			row["CharacterType"] = typeName;
			row["NumBones"] = 0;
			row["IsCopyrighted"] = false; ;
			row["IsIntrinsic"] = false; 
			row["IsMeshObject"] = false; 
			row["IsEffectObject"] = false;
			row["IsPictureObject"] = false; 
			row["IsTextureContainerObject"] = false; 
			row["IsSoundContainerObject"] = false;
			row["CanExportToXFile"] = false;
			row["IsPlayVisible"] = false;
			row["CanHaveMultipleSkin"] = false;
			row["IsInModifying"] = false;

		}		
		/// <summary>
		/// This overload fills the row from a loaded Character, whereas the other overload writes
		/// default flags. It does not write the file itself; the writeToFile argument is not read
		/// here, and callers save the data set afterwards.
		/// </summary>
		private static void AddCharacterEntry(DataSet dsCharacterList, Character character, ref int characterID, string studioName, 
			string projectName, string groupName, string characterName, bool writeToFile)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// To get a valid character ID = max ID +1
			DataTable tableAll = dsCharacterList.Tables["CharacterTable"];
			if (tableAll.Rows.Count  >0)
			{
				foreach (DataRow rowIn in tableAll.Rows)
				{
					// The caller's starting characterID acts as a floor here, because the scan
					// only raises it. Callers in this file pass -1, so the result is the table's
					// max ID + 1; for existing IDs 5 and 9 that gives 10.
					if ((int)rowIn["ID"] > characterID)
					{
						characterID = (int)rowIn["ID"];
					}			
				}
				characterID = characterID + 1;
			}
			else
			{
				characterID = AnimationStorer.maxNameLength;
			}

			// Create a new row for the character and add basic information of the character.
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			DataRow row = tableCharacter.NewRow();
			tableCharacter.Rows.Add(row);
			row["ID"] = characterID;
			row["Name"] = characterName;
			row["GUID"] = Guid.NewGuid().ToString();
			row["StudioName"] = studioName;
			row["ProjectName"] = projectName;
			row["GroupName"] = groupName;
			row["CharacterType"] = character.TypeName;

			// A character with no frame array still counts as one bone, so NumBones is never 0 for
			// a loaded character.
			if (character.allFrames != null)
			{
				row["NumBones"] = character.allFrames.Length;
			}
			else
			{
				row["NumBones"] = 1;
			}
			// For a BladeCharacter, the bone count is replaced by blade count + 1, so this
			// overrides the frame count set just above. For example, 3 blades gives NumBones = 4.
			if (character is BladeCharacter)
			{
				row["NumBones"] = ((BladeCharacter)(character)).noBlades + 1;
			}
			row["IsCopyrighted"] = character.isCopyrighted; ;
			row["IsIntrinsic"] = character.isCharacterIntrinsic; 
			row["IsMeshObject"] = character.IsMeshObjectType; 
			row["IsEffectObject"] = character.IsEffectObjectType;
			row["IsPictureObject"] = character.IsPictureObjectType; 
			row["IsTextureContainerObject"] = character.IsTextureContainerObjectType; 
			row["IsSoundContainerObject"] = character.IsSoundContainerObjectType;
			row["CanExportToXFile"] = character.CanExportToXFile;
			row["IsPlayVisible"] = character.IsPlayVisible;
			row["CanHaveMultipleSkin"] = character.CanHaveMultipleSkin;
			row["IsInModifying"] = character.isInModifying;

		}
		/// <summary>
		/// Rename the character and any relavent ID or keyword in othe table. This is to update all relavent IDs on the top of old ID.
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="groupName"></param>
		/// <param name="oldGenericName"></param>
		/// <param name="newGenericName"></param>
		public static void RenameCharacterEntry(DataSet dsCharacterList,  string studioName, 
			string projectName, string groupName, string oldGenericName, string newGenericName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			// Change the character name in CharacterTable
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				// A character is matched by name within its studio, project and group. Only the
				// first match is renamed, and its ID and GUID stay the same.
				if ((string)rowCharacter["Name"] == oldGenericName && (string)rowCharacter["GroupName"] == groupName 
					&& (string)rowCharacter["ProjectName"] == projectName && (string)rowCharacter["StudioName"] == studioName)
				{

					rowCharacter["Name"] = newGenericName;
					break;
				}
			}

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}

		public static void RelocateCharacterEntry(DataSet dsCharacterList, string oldStudioName, 
			string oldProjectName, string oldGroupName, string newStudioName,
			string newProjectName, string newGroupName, string genericName)
		{

			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			// Relocate the character in CharacterTable
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				// Only the first character with this name at the old location is moved. Its ID
				// stays the same, so engage data and the folder keyed by ID do not change.
				if ((string)rowCharacter["Name"] == genericName && (string)rowCharacter["GroupName"] == oldGroupName 
					&& (string)rowCharacter["ProjectName"] == oldProjectName && (string)rowCharacter["StudioName"] == oldStudioName)
				{
					rowCharacter["StudioName"] = newStudioName;
					rowCharacter["ProjectName"] = newProjectName;
					rowCharacter["GroupName"] = newGroupName;
					break;
				}
			}


			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);

		}
		/// <summary>
		/// Delete an character in both the XML file and its folder.
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="dsEngage"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="groupName"></param>
		/// <param name="genericName"></param>
		public static void DeleteCharacterEntry(DataSet dsCharacterList, DataSet dsEngage, string studioName, 
			string projectName, string groupName, string genericName)
		{
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			if (dsEngage == null)
			{
				dsEngage = GetEngageActionDataSet();
			}

			int characterID = -1;
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((string)rowCharacter["StudioName"] == studioName && (string)rowCharacter["ProjectName"] == projectName
					&& (string)rowCharacter["GroupName"] == groupName && (string)rowCharacter["Name"] == genericName)
				{
					characterID = (int)rowCharacter["ID"];
					break;
				}
			}
			// When no character matches, nothing is deleted and neither file is written.
			if (characterID != -1)
			{
				DeleteCharacter(dsCharacterList, dsEngage, characterID, true);

				// Write Data table in to XML fil
				WriteCharacterListDataSet(dsCharacterList);
				// Write data set to xml file
				WriteEngageActionDataSet(dsEngage);
			}
		}
		/// <summary>
		/// Delete a character with its folder and all data associated with it (in Character individual  data set and Engage Action data set).
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="dsEngage"></param>
		/// <param name="characterID"></param>
		private static void DeleteCharacter(DataSet dsCharacterList, DataSet dsEngage, int characterID, bool deleteRow)
		{
			// The engage data set is loaded from file when none is given. Changes made to that
			// loaded copy are written only by callers that hold the same instance.
			if (dsEngage == null)
			{
				dsEngage = GetEngageActionDataSet();
			}

			IEnumerator enumerator;

			// When deleteRow is false, the caller is looping over CharacterTable and deletes the
			// row itself afterwards. Deleting it here would change the collection while it is
			// being enumerated.
			if (deleteRow)
			{
				DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
				foreach (DataRow rowCharacter in tableCharacter.Rows)
				{
					if ((int)rowCharacter["ID"] == characterID)
					{
						// The loop breaks right after Delete, so only the first row with this ID
						// is removed and enumeration stops before the collection is used again.
						rowCharacter.Delete();
						break;
					}
				}
			}
			// Delete the row from EngageAction and BoneStateSet table corrseponsing to the character and its engage.
			// Step 1: find all engage ID list
			ArrayList ArrayListOfEngageID = new ArrayList();
			DataTable tableSet = dsEngage.Tables["SetTable"];
			foreach (DataRow rowSet in tableSet.Rows)
			{
				if ((int)rowSet["CharacterID"] == characterID)
				{
					int engageIDNew = (int)rowSet["EngageID"];

					bool enrolled = false;
					enumerator = ArrayListOfEngageID.GetEnumerator();
					while (enumerator.MoveNext())
					{
						int engageIDOld = (int)enumerator.Current;
						if (engageIDOld == engageIDNew)
						{
							enrolled = true;
							break;
						}
					}
					if (!enrolled)
					{
						ArrayListOfEngageID.Add(engageIDNew);
					}
				}
			}

			// Step 2, delete rows by looping through above list.
			enumerator = ArrayListOfEngageID.GetEnumerator();
			while (enumerator.MoveNext())
			{
				// -1 is passed as the second key for every engage found, together with this
				// character's ID.
				AnimationStorer.DeleteEntryInEngageDataSet(dsEngage, (int)enumerator.Current, -1, characterID);
			}
			// Delete the row from CharacterIndividual table corrseponsing to the character.
			DeleteCharacterIndividualFolder(characterID);

		}
		/// <summary>
		/// Get the grouping INfo of a particular character such as which studio, project, group it belong to, and it3s generic name.
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="characterID"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="groupName"></param>
		/// <param name="characterGenericName"></param>
		public static void FindCharacterGroupingInfo(DataSet dsCharacterList, int characterID, out string studioName,
			out string projectName, out string groupName, out string characterGenericName)
		{
			studioName = null;
			projectName = null;
			groupName = null;
			characterGenericName = null;
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}
			DataTable tableCharacter = dsCharacterList.Tables["CharacterTable"];
			// There is no break here, so if IDs repeat, the last matching row wins. All outputs
			// stay null when no row has this ID.
			foreach (DataRow rowCharacter in tableCharacter.Rows)
			{
				if ((int)rowCharacter["ID"] == characterID)
				{
					studioName = (string)rowCharacter["StudioName"];
					projectName = (string)rowCharacter["ProjectName"];
					groupName = (string)rowCharacter["GroupName"];
					characterGenericName = (string)rowCharacter["Name"];
				}
			}

		}
		#endregion
		#region Help functions
		/// <summary>
		/// this function can get a file path information from a file name with a de-terminator of '\' or '/', otherwise, can not be processed.
		/// </summary>
		/// <param name="fullFileName"></param>
		/// <returns></returns>
		public static string GetFileNameFromFullName(string fullFileName)
		{
			// LastIndexOf returns -1 when a separator is absent, so the whole string is returned.
			// Both separator kinds are checked; for example, "C:\a/b.x" gives "b.x".
			int lastBackslash = fullFileName.LastIndexOf('\\');
			int lastSlash = fullFileName.LastIndexOf('/');
			int position = Math.Max(lastBackslash, lastSlash);
			return fullFileName.Substring(position + 1, fullFileName.Length - position - 1);
		}

		public static string GetFilePathFromFileFullName(string fileFullName)
		{
			int lastBackslash = fileFullName.LastIndexOf('\\');
			int lastSlash = fileFullName.LastIndexOf('/');
			int position = Math.Max(lastBackslash, lastSlash);
			// The result always ends in a backslash, even when the input used '/'. For example,
			// "C:\a\b.x" gives "C:\a\".
			return fileFullName.Substring(0, position) + "\\";
		}
		public static void GetFilePathAndFileNameFromFullPath(string fullPath, out string filePath, out string fileName)
		{
			int position = -1;
			// The scan runs backward to find the last separator of either kind. position is set
			// one past it, so the separator stays with the path.
			for (int iLoop=fullPath.Length -1; iLoop>-1; iLoop--)
			{
				if (fullPath[iLoop] == '\\' || fullPath[iLoop] == '/')
				{
					position = iLoop + 1;
					break;
				}
			}
			if (position > -1)
			{
				// For example, "C:\a\b.x" gives the name "b.x" and the path "C:\a\". A name with
				// no separator gives an empty path.
				fileName = fullPath.Remove(0, position);
				filePath = fullPath.Remove(position, fullPath.Length - position);
			}
			else
			{
				fileName = fullPath;
				filePath = string.Empty;
			}
		}


		/// <summary>
		/// This function can get the file body name (no ._XX and file entension), it use get file name from full name.
		/// </summary>
		/// <param name="pathAndName"></param>
		/// <returns></returns>
		public static string GetFileNameNoExtensionFromFullName(string pathAndName)
		{
			string fileNameNoPath = AnimationStorer.GetFileNameFromFullName(pathAndName);
			string fileName;
			string fileExtension;
			AnimationStorer.GetFileBodyAndFileExtensionFromFileName(fileNameNoPath, out fileName, out fileExtension); 
			return  fileName;
		}	
		/// <summary>
		/// this function can have file body name without post post fix
		/// </summary>
		/// <param name="pathAndName"></param>
		/// <param name="extension"></param>
		/// <param name="fileBody"></param>
		public static void GetFileBodyAndFileExtensionFromFullName(string pathAndName, 
			out string fileBody, out string extension)
		{
			string fileNameNoPath = AnimationStorer.GetFileNameFromFullName(pathAndName);
			GetFileBodyAndFileExtensionFromFileName(fileNameNoPath, out fileBody, out extension);	
		}	
		/// <summary>
		/// This function splits a file name into its body and its extension.
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="fileNameNoExtension"></param>
		/// <param name="fileExtension"></param>
		public static void GetFileBodyAndFileExtensionFromFileName(string fileName, 
			out string fileNameNoExtension, out string fileExtension)
		{
			My3DUtil.GetFileBodyAndFileExtensionFromFileName(fileName, out fileNameNoExtension, out fileExtension );	

		}
		/// <summary>
		/// This function compare the file extensions between an input fiel name and an input extension (take care of cases).
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="extension"></param>
		/// <returns></returns>
		public static Boolean FileNameExtensionIs(string fileName, string extension)
		{
			string inputExtension;
			string inputFileName;
			AnimationStorer.GetFileBodyAndFileExtensionFromFileName(fileName, out inputFileName, out inputExtension);
		
			// The comparison ignores case, so "MODEL.X" matches ".x" as long as the same form of
			// extension is passed in.
			if (String.Compare(inputExtension, extension, true) == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// This function correct an input filename with an extension so that the filename must ends with this extension (take care of cases).
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="extension"></param>
		/// <returns></returns>
		public static string CorrectFileName(string fileName, string extension)
		{
			if (fileName!= null)
			{
				string fileNameNoExtension;
				string fileExtension;
				AnimationStorer.GetFileBodyAndFileExtensionFromFullName(fileName, out fileNameNoExtension, out fileExtension);
				// A name with an empty body cannot be corrected, so null is returned instead of a
				// bare extension.
				if (fileNameNoExtension == null || fileNameNoExtension == string.Empty)
				{
					return null;
				}
				else
				{
					if (AnimationStorer.FileNameExtensionIs(fileName, extension))
					{
						return fileName;
					}
					else
					{
						// The extension is appended as given. For example, "model" with ".x" gives
						// "model.x", so a different existing extension stays in front: "model.txt"
						// gives "model.txt.x".
						return fileName + extension;
					}
				}

			}
			return null;
		}

		/// <summary>
		/// return a unique file name compared with the exsitng file name list.
		/// 
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="existingFileNames"></param>
		/// <returns></returns>
		public static string GetUniqueFileName(string fileName, ArrayList existingFileNames, string exceptionFileName)
		{
			return My3DUtil.GetUniqueFileName(fileName, existingFileNames, exceptionFileName);
		}

		public static bool NameContainsInvalidCharacterWhiteSpaceAllowed(string name, bool showMessage)
		{
			// '\\', '/', ':', '*', '?', '"', '<', '>', ',' ,'|' are not allowed in the file name!!!!
		
			if (name != null)
			{
				for (int iLoop=0; iLoop<name.Length; iLoop++)
				{
					// The check is per character and stops at the first invalid one. At most one
					// message box is shown, and a null name counts as valid.
					if ( name[iLoop]=='\\' || name[iLoop]=='/' || name[iLoop]==':' ||
						name[iLoop]=='*' || name[iLoop]=='?' || name[iLoop]=='"' || 
						name[iLoop]=='<' || name[iLoop]=='>' || name[iLoop]==',' || name[iLoop]=='|')
					{
						if (showMessage)
						{
							MessageBox.Show("Input name can not contain any of the following characters:\r" +
								"\\/:*?\"<>|", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						return true;
					}
				}
			}
			
			return false;
		
		}
		public static bool NameContainsInvalidCharacterWhiteSpaceNotAllowed(string name, bool showMessage)
		{
			// '\\', '/', ':', '*', '?', '"', '<', '>', ',' ,'|' are not allowed in the file name!!!!
			return NameContainsInvalidCharacterWhiteSpaceAllowed(name, showMessage);
		}
		#endregion

		/// <summary>
		/// This function is used for character import. The character ID is relatively extern to the function, a new row is created in table CharacterTable, and the same name shouly not be used for different character by program, so that user doesn't see any problem.
		/// </summary>
		/// <param name="dsCharacterList"></param>
		/// <param name="character"></param>
		/// <param name="characterID"></param>
		/// <param name="studioName"></param>
		/// <param name="projectName"></param>
		/// <param name="groupName"></param>
		/// <param name="genericName"></param>
		/// <param name="meshDescription"></param>
		/// <param name="meshID"></param>
		public static void AddCharacterToDataSet(DataSet dsCharacterList, Character character, ref int characterID, 
			 string studioName, string projectName, string groupName, string genericName, string meshDescription, out int meshID)
		{
			// Take the symmetric related infomation from parent frame
			Character.SetFrameSymmetricDirAxisStatus(character, Matrix.Identity, true);
			Character.SetupFrameSymmetryInfo(character);
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Create a new record for character in CharacterTable and return a valid characterID
			AddCharacterEntry(dsCharacterList, character, ref characterID,  
				studioName, projectName, groupName, genericName, false);

			// An empty description is replaced so that the skin name is never empty. A null
			// description is passed on unchanged.
			if (meshDescription == string.Empty)
			{
				meshDescription = "No description";
			}

			string skinName = meshDescription;


			// Write the character's charcteristic information in to new xml file.
			int value;
			// The individual data set is created under the ID just assigned, so AddCharacterEntry
			// must run first or the ID would still be -1.
			PopulateCharacterIndividualDataSet(CreateCharacterIndividualDataSet(characterID),
				character, skinName, true, true, out value);

			meshID = value;

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}

		public static void AddCharacterToDataSet(DataSet dsCharacterList, Character character,  
			string studioName, string projectName, string groupName, string genericName, string skinName,
			out int characterID, out int meshID)
		{
			
			// Take the symmetric related infomation from parent frame
			if (character is StandardCharacter)
			{
				Character.SetFrameSymmetricDirAxisStatus(character, Matrix.Identity, true);
				Character.SetupFrameSymmetryInfo(character);
			}
			if (dsCharacterList == null)
			{
				dsCharacterList = GetCharacterListDataSet();
			}

			// Create a new record for character in CharacterTable and return a valid characterID
			characterID = -1;
			AddCharacterEntry(dsCharacterList, character, ref characterID, 
				studioName, projectName, groupName, genericName, false);

			// Write the character's charcteristic information in to new xml file.
			int value;
			// Unlike the overload above, this call passes false for the first flag. Everything
			// else about how the individual data set is created is the same.
			PopulateCharacterIndividualDataSet(CreateCharacterIndividualDataSet(characterID),
				character, skinName, false, true, out  value);
			meshID = value;

			// Write Data table in to XML fil
			WriteCharacterListDataSet(dsCharacterList);
		}
		/// <summary>
		/// This fucntion is used when modeler tries to import a file from static model directory.
		/// It will populate testCharacter and bitmap information for caller program to move forward to show the character.
		/// However, the caller program must call the dispose function of testCharacter.
		/// </summary>
		/// <param name="graphicWindowIn"></param>
		/// <param name="selectedFileName"></param>
		/// <param name="testCharacter"></param>
		/// <param name="bitmap"></param>
		public static bool ImportCharacterStatic(DataSet dsCharacterList, AbstractGraphicWindow graphicWindowIn, 
			string selectedFileName, out StandardCharacter testCharacter, Bitmap bitmap, 
			string studioName, string projectName, string groupName, string characterName, string meshDescription)
		{
				bool finalize = false;
				if (dsCharacterList == null)
				{
					dsCharacterList = GetCharacterListDataSet();
				}
				Bitmap fileIconImage;
				string motionFileName;
				if (CreateCharacterFromFile(selectedFileName, graphicWindowIn, false,  out testCharacter, out motionFileName, out fileIconImage))
				{
					try
					{
					// Character ID  is relatively extern to the fucntion, a new row is created in table CharacterTable, and the same name shouly not be used for different character by program
						int iiCharacterID = -1;
						int meshID;
						
						// Add character information to data set file.
						AnimationStorer.AddCharacterToDataSet(dsCharacterList, testCharacter, ref iiCharacterID, 
							studioName, projectName, groupName,  characterName, meshDescription, out meshID); 
						// The ID and mesh ID are copied back before the thumbnail is saved,
						// because the image is stored under both.
						testCharacter.characterID = iiCharacterID;
						testCharacter.meshID = meshID;
						// Write preview image 
						AnimationStorer.SaveCharacterThumbneilImage(bitmap, iiCharacterID, meshID);

						// finalize is only set after the row, the individual data and the image
						// are all written. Any exception in between makes the method return false.
						finalize = true;

					}
					catch
					{
					}
					// The test character is disposed here only when storing failed.
					// On success the caller gets it back through the out parameter and disposes it.
					if (!finalize)
						testCharacter.Dispose();
					// delete all sound related data in the Sound Temp directory

					try
					{
						// The SoundTemp folder is emptied after every import attempt that loaded
						// the model. Failures such as a missing folder or a locked file are
						// ignored.
						System.IO.DirectoryInfo di=
							new System.IO.DirectoryInfo(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\SoundTemp");
						// Delete all files in the directory
						System.IO.FileInfo[] files = di.GetFiles();
						foreach (System.IO.FileInfo file in files)
							file.Delete();
					}
					catch
					{
			
					}

				}
				// false is returned both when the model cannot be loaded and when storing fails.
				return finalize;
			}

			#region static character functions
			/// <summary>
			/// This functions can create a character with the input file and create a mesh for its skin3d, and return this character. It also saies the animation data is already imported. However, it clears any body animation data:
		/// </summary>
		/// <param name="selectedFileName"></param>
		/// <param name="graphicWindowIn"></param>
		/// <param name="isImportingModel"></param>
		/// <param name="testCharacter"></param>
		/// <param name="characterName"></param>
		/// <param name="bitmap"></param>
		public static bool CreateCharacterFromFile(string selectedFileName, AbstractGraphicWindow graphicWindowIn, bool isImportingModel,
			out StandardCharacter testCharacter, out string characterName, out Bitmap bitmap)
		{
			// Create Standard design character object testCharater
			testCharacter = new StandardCharacter(-1,-1, string.Empty, false, string.Empty, string.Empty, string.Empty,
				string.Empty, false, string.Empty, string.Empty, graphicWindowIn, false, false);

			bitmap = null;
			// Only '\' is treated as a separator here. For example, "C:\m\hero.x" gives the path
			// "C:\m\" and the mesh "hero.x", and characterName becomes the body "hero".
			int positMesh = selectedFileName.LastIndexOf('\\');
			string modelMeshPath = selectedFileName.Substring(0,positMesh) + "\\";
			string mash = selectedFileName.Substring(positMesh+1, selectedFileName.Length - positMesh -1);
			testCharacter.bodyMeshFileName = mash;
			testCharacter.bodyMeshPath = modelMeshPath;
			testCharacter.isImportingModel = isImportingModel;

			string extension;
			AnimationStorer.GetFileBodyAndFileExtensionFromFileName(mash, 
				out characterName, out extension);

			// A thumbnail is only generated once the character has initialized on the window's
			// device. On failure, bitmap stays null.
			if (testCharacter.InitializeCharacter(graphicWindowIn.device, true ))
			{
				bitmap  = AnimationStorer.GeneratCharacterThumbneilImage(selectedFileName, graphicWindowIn);	
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// This function is for generating a 3D mohel thumbneil Image , with the given graphicWindow, mesh and materials and textures.
		/// This function is going to get the mesh from mesh file in order for character to have a ffull image. This function can be called by import static character, import skin
		/// and edit skin.
		/// </summary>
		/// <param name="fullFileName"></param>
		/// <param name="graphicWindowIn"></param>
		/// <returns></returns>
		public static Bitmap GeneratCharacterThumbneilImage(string fullFileName, AbstractGraphicWindow graphicWindowIn)
		{
			// With no mesh and zero materials, the image is built from the mesh file named by
			// fullFileName.
			return GenerateCharacterThumbneilImageStatic(graphicWindowIn, fullFileName,  null,  new ExtendedMaterial[0], null);
		}

		/// <summary>
		///  This function is used by modeler panel to generat an image for a character
		///  </summary>
		/// <param name="graphicWindow"></param>
		/// <param name="fullFileName"></param>
		/// <param name="meshIn"></param>
		/// <param name="extendedMaterials"></param>
		/// <param name="textures"></param>
		/// <returns></returns>
		public static Bitmap GenerateCharacterThumbneilImageStatic(AbstractGraphicWindow graphicWindow, string fullFileName, Mesh meshIn, ExtendedMaterial[] extendedMaterials, Texture[] textures)
		{
			// Only the Material3D part of each extended material is kept. The texture file names
			// in them are not used here.
			Material[] materials = new Material[extendedMaterials.Length];
			for (int iLoop=0; iLoop<materials.Length; iLoop++)
			{
				materials[iLoop] = extendedMaterials[iLoop].Material3D;
			}
			return   GenerateCharacterThumbneilImageStatic(graphicWindow, fullFileName, meshIn,  materials, textures );
		}
		/// <summary>
		/// return a bitmap of size 128x128
		/// </summary>
		/// <param name="graphicWindow"></param>
		/// <param name="fullFileName"></param>
		/// <param name="meshIn"></param>
		/// <param name="materials"></param>
		/// <param name="textures"></param>
		/// <returns></returns>
		public static Bitmap GenerateCharacterThumbneilImageStatic(AbstractGraphicWindow graphicWindow, string fullFileName, Mesh meshIn, Material[] materials, Texture[] textures)
		{
			// The default image is 128 x 128, with a unit scale and zero vectors for the remaining
			// placement arguments.
			return GenerateCharacterThumbneilImageStatic(graphicWindow, fullFileName, meshIn, materials,  textures, new Vector3(), 1f, new Vector3(0f,0f,0f), new Vector3(0f,0f, 0f), 128, false, false );
		}
		/// <summary>
		/// return an image of 'size' x 'size'.
		/// </summary>
		/// <param name="graphicWindow"></param>
		/// <param name="fullFileName"></param>
		/// <param name="meshIn"></param>
		/// <param name="materials"></param>
		/// <param name="textures"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public static Bitmap GenerateCharacterThumbneilImageStatic(AbstractGraphicWindow graphicWindow, string fullFileName, Mesh meshIn, Material[] materials, Texture[] textures, int size)
		{	
			// This is the same as the 128 overload except that the square side is the caller's
			// size.
			return GenerateCharacterThumbneilImageStatic(graphicWindow, fullFileName,  meshIn, materials, textures, new Vector3(), 1f, new Vector3(0f,0f,0f), new Vector3(0f,0f, 0f), size, false, false );
		}
		#endregion
	}
}
