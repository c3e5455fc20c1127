/*
 * Copies character assets in the animation data store and checks whether two frame hierarchies
 * match, working on DataSet tables together with the per-character folders under Media\Animation
 * Data\Characters Data Sets\Character_<id>. A character copy, a mesh copy or an animation copy
 * each follows the same path: find the source row, pick a new ID one above the highest existing
 * ID, clone the row with a fresh GUID and a name made unique by My3DUtil.GetUniqueName, then copy
 * the ID-named folders or files on disk. The updated datasets are saved with
 * WriteCharacterIndividualDataSet or WriteCharacterListDataSet only after the files are copied.
 * The skin checks compare either a loaded Character against a FrameTable or two Character frame
 * trees.
 */
using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	public partial class AnimationStorer
	{
		#region Check skin compatition
        /// <summary>
        /// new skin has been loaded, we check if new skin has the same structure as current skin, if NOT, return a message
        /// Used in the Modify Selected Object panel of Character Designer in the Manage Assets tab.
        /// </summary>
		public static string CheckIFNewSkinFrameStructureCompatible_Obselete(Character character, DataSet dsCharacter, bool autoRenameFrame, out bool nameChanged)
		{
			// Returns null when the skin fits and a message otherwise, so callers test for null.
			// The frame count must equal the FrameTable row count before any name or parent checks
			// run.
			nameChanged = false;
            if (character.allFrames.Length != dsCharacter.Tables["FrameTable"].Rows.Count)
			{
                return "New skin bone structure not the same as selected object.";               
			}
           
              // Each frame is looked up by name in FrameTable. A row with an empty name stands in
              // for a frame whose Name is null.
              for(int k = 0; k<character.allFrames.Length;k++)
			{
                FrameDerived frame = character.allFrames[k];
				bool frameMatch = false;
				foreach(DataRow r in dsCharacter.Tables["FrameTable"].Rows)
			     {
 				 if( (string)r["Name"] == frame.Name || ( (string)r["Name"] == string.Empty && frame.Name == null ) )
				   {
					  frameMatch = true;
					  // The LeftHanded column must be the opposite of isRightHanded. Equal values
					  // mean the two sides disagree on handedness, so the skin is rejected.
					  if((bool)r["LeftHanded"] == frame.isRightHanded)
					  {
                          return "New skin bone structure not the same as selected object.";                      
					  }
					  else
					  {
						 // Finds the row whose ID equals this row's ParentFrameID and compares its
						 // name with the frame's parent. A frame whose parent has a null Name
						 // passes the check. A frame with no parent fails when the row points at
						 // any existing row.
						 foreach(DataRow p in dsCharacter.Tables["FrameTable"].Rows)
						  {
 							if((int) r[ "ParentFrameID"] == (int)p["ID"])
							{
 								if(frame.parentFrame != null)
								{
									if( (string)p["Name"] == frame.parentFrame.Name || frame.parentFrame.Name == null )
									{
										break;
									}
									else
									{
                                        return "New skin bone structure not the same as selected object.\rframe " + frame.Name + " has parent frame " + frame.parentFrame.Name + "\rframe " + (string)r["Name"] + " has parent frame " + (string)p["Name"];                                   
									}
								}
								else
								{
                                    return "New skin bone structure not the same as selected object.";                                     	  
								}							
							}
						 }						
					 }
				     // Stops scanning rows after the first name match, so a duplicate name in
				     // FrameTable is never looked at.
				     break;
				   }

			     }
				// A frame with no matching row is an error unless autoRenameFrame is set. In that
				// case the frame takes the name of the row at the same index k. Renames change the
				// character at once, so a later return with a message still leaves earlier renames
				// in place, and nameChanged reports them.
				if(!frameMatch)
				{
					if(autoRenameFrame)
					{
 						if(k < dsCharacter.Tables["FrameTable"].Rows.Count)
						{
							nameChanged = true;
							Character.RenameFrame(character,frame,(string)dsCharacter.Tables["FrameTable"].Rows[k]["Name"]);						
							 
						}
						else
						{
                            return "New skin bone structure not the same as selected object.";                            
						}
					}
					else
					{
                        return "New skin bone names not the same as the selected object.\rbone with name \"" + frame.Name + "\" is not found in selected object.";                        
					}					
				}
			}

			// Checks in the reverse direction: every non-empty row name must also be the name of
			// some frame. This catches skins where the counts agree but the sets of names differ.
			foreach(DataRow r in dsCharacter.Tables["FrameTable"].Rows)
			{
				string name = (string)r["Name"];
 				if(name != string.Empty)
				{
					bool found = false;
				   foreach(FrameDerived frame in character.allFrames )
					{
						if(name == frame.Name)
						{
							found = true;
							break;
						}
					}
					if(!found)
					{
                        return "New skin bone names not the same as the selected object.\rbone with name \"" + name + "\" can not be found in new skin.";                        
					}
				}
			}

			return null;
			
		}

		/// <summary>
		/// new skin has been loaded, we check if new skin has the same structure as current skin, 
		/// </summary>
 		public static bool CheckIFNewSkinFrameStructureCompatible(Character characterL, Character characterR)
		{
			// A quick count check runs first, so the recursive walk only runs on trees of equal
			// size.
			if(characterL.allFrames.Length != characterR.allFrames.Length)
			{
				 return false;
 			}

			// The walk starts at both roots and moves through the first-child and sibling links in
			// step.
			return CheckIFNewSkinFrameStructureCompatibleCascade(characterL.frameRoot, characterR.frameRoot);
			
		}
		/// <summary>
		/// Two nodes match when name and handedness agree and their child subtrees and sibling
		/// chains match in turn. If only one side has a first child or a sibling, the result is
		/// false. Recursion depth grows with the length of sibling chains as well as tree depth.
		/// </summary>
		private static bool CheckIFNewSkinFrameStructureCompatibleCascade( FrameDerived frameL, FrameDerived frameR)
		{
			if(frameL.Name != frameR.Name || frameL.isRightHanded != frameR.isRightHanded) 
			{
			 	return false;
			}

			if(frameL.FrameFirstChild != null && frameR.FrameFirstChild != null)
			{
				if(!CheckIFNewSkinFrameStructureCompatibleCascade((FrameDerived)frameL.FrameFirstChild,(FrameDerived)frameR.FrameFirstChild))
				{
					return false;
				}
			}
			else if(frameL.FrameFirstChild != null || frameR.FrameFirstChild != null)
			{
				return false;

			}
			if(frameL.FrameSibling != null && frameR.FrameSibling != null)
			{
				if(!CheckIFNewSkinFrameStructureCompatibleCascade((FrameDerived)frameL.FrameSibling,(FrameDerived)frameR.FrameSibling))
				{
					return false;
				}	
			}
			else if(frameL.FrameSibling != null || frameR.FrameSibling != null)
			{
				return false;
			}
			return true;
		}
		#endregion
		#region Create a new Character copy
		/// <summary>
		/// Copies a character without choosing a mesh. It passes null studio, project and group
		/// names, a specified mesh ID of -1 so that every mesh row and Mesh_ folder is kept, and -1
		/// bones so NumBones is taken from the source row. The new mesh ID the internal method
		/// returns is thrown away.
		/// </summary>
		public static void CreateCharacterCopy(
			bool isInModifying, bool copyAnimationToo,
			DataSet dsCharacterList,
			int sourceCharacterID,
			string newGenericName,
 		 
		 	out int characterID,
			out string genericName
			)
		{
			int meshID; 
			int specifedMeshID = -1;
			string meshName = null;
			CreateCharacterCopyWithSpecifiedMeshInternal(
				null,null,null,
				isInModifying,copyAnimationToo,dsCharacterList,
			sourceCharacterID,
			newGenericName,
			meshName,
			specifedMeshID,
			-1,
			out characterID,
			out genericName,
			out meshID);
		}
		#endregion
		#region Create a new Character copy, the mesh of the new character is a copy of the mesh of the specified character
		/// <summary>
		/// Public entry point that forwards every argument unchanged. Passing a specifiedMeshID
		/// other than -1 keeps only that one mesh, which gets a new ID and the description
		/// meshName.
		/// </summary>
		public static void CreateCharacterCopyWithSpecifiedMesh(
			string studioName,string projectName,string groupName,
			bool isInModifying,bool copyAnimationToo,
			DataSet dsCharacterList,
			int sourceCharacterID,
			string newGenericName,
 			string meshName,
 			int specifiedMeshID, 
			int numBones,

			out int characterID,
			out string genericName,
			out int meshID
		)
		{
			CreateCharacterCopyWithSpecifiedMeshInternal(
				studioName, projectName,groupName,
				isInModifying,copyAnimationToo,dsCharacterList,
				sourceCharacterID,
				newGenericName,
				meshName,
 
				specifiedMeshID,
				numBones,
				out characterID,
				out genericName,
				out meshID
			);
		}
		/// <summary>
		/// Clones a CharacterTable row and the source character's folder for a new character. The
		/// order is: find the source row, choose the new ID, add the renamed row, filter the
		/// individual dataset, copy folders, then write both datasets. Throws when
		/// sourceCharacterID has no row.
		/// </summary>
		private static void CreateCharacterCopyWithSpecifiedMeshInternal(
			string studioName,string projectName,string groupName,
			bool isInModifying,bool copyAnimationToo,
			DataSet dsCharacterList,
			int sourceCharacterID,
			string newGenericName,
			string meshName,
 			int specifiedMeshID,
			int numBones,
			out int characterID,
			out string genericName,
			out int meshID
			)
		{
			characterID = -1;
			genericName = null;
			// meshID is set here from maxNameLength and not recomputed. The kept mesh row and its
			// Mesh_ folder both take this value.
			meshID = maxNameLength;			
			if(true)
			{
				DataTable dtCharacterList = dsCharacterList.Tables["CharacterTable"];
				DataRow sourceCharacterRow = null;
 				#region find source character's DataRow (sourceCharacterRow)
				foreach(DataRow r in dtCharacterList.Rows)
				{
 					if(sourceCharacterID == (int)r["ID"] )
					{
 						sourceCharacterRow = r;
						break;
					}
				}
				if(sourceCharacterRow == null)
				{
					throw new System.Exception();
				}
				#endregion find source character's DataRow (sourceCharacterRow)				
 
				#region find the new character's characterID
				// characterID starts at -1 and ends one above the highest ID in the table. For
				// example, IDs 0, 4 and 2 give 5.
				if(dtCharacterList.Rows.Count > 0)
				{
					foreach(DataRow r in dtCharacterList.Rows)
					{
						if(characterID <=(int)r["ID"] )
						{
							characterID = (int)r["ID"] + 1;
						}
					}
				}
				else
				{
					throw new System.Exception();
				}
				#endregion find the new character's characterID
				#region Copy Character
				#region generate a unique name for the new character
				#region find unique name
				// With no name supplied, the new name is made unique against every existing
				// character name, starting from the source character's name.
				if(newGenericName != null)  
				{
					genericName = newGenericName;
				}
				else
				{
					string sourceName = (string)sourceCharacterRow["Name"];
 					ArrayList characterNames = new ArrayList();
					foreach(DataRow r in dsCharacterList.Tables["CharacterTable"].Rows)
					{
						characterNames.Add((string)r["Name"]);
					}		
					genericName = My3DUtil.GetUniqueName(characterNames,sourceName);
				}               
				#endregion find unique name
				#region add unique name into character list data
				// The row is added first and then filled from the source. After that, ID, name,
				// GUID and the intrinsic and modifying flags are overwritten, so the copy never
				// shares the source's identity.
				DataRow characterRow = dtCharacterList.NewRow();
				dtCharacterList.Rows.Add(characterRow);
				My3DUtil.CopyDataRowContents(characterRow,sourceCharacterRow);
				characterRow["ID"] = characterID;
				characterRow["IsIntrinsic"] = false;				
				characterRow["IsInModifying"] = isInModifying;
				characterRow["Name"] = genericName;
				characterRow["GUID"] = System.Guid.NewGuid().ToString();     
				// Optional overrides: -1 for numBones and null for the studio, project and group
				// names mean the values copied from the source row are kept.
				if(numBones != -1)
				{
					characterRow["NumBones"] = numBones;
				}
				if(studioName != null)
				{
					characterRow["StudioName"] = studioName;
				}
				if(projectName != null)
				{
					characterRow["ProjectName"] = projectName;
				}
				if(groupName != null)
				{
					characterRow["GroupName"] = groupName;
				}
				#endregion add unique name into character list data
				#endregion generate a unique name for the new character
				#region copy character's folder and all files under it
				string folderPath = Application.StartupPath +  "\\Media\\Animation Data\\Characters Data Sets\\Character_" + sourceCharacterID.ToString();
				DirectoryInfo folder = new DirectoryInfo(folderPath);
				// When the source folder does not exist, no files are copied and neither dataset
				// is written. The new row then exists only in the in-memory dsCharacterList.
				if(folder.Exists)
				{
 					string newCharacterFolderPath = GetCharacterIndividualFolderPath(characterID);
					DataSet dsCharacter = GetCharacterIndividualDataSet(sourceCharacterID);
					// The dataset is loaded from the source character and renamed, so it carries
					// the new character's name when it is written back.
					dsCharacter.DataSetName = "Character_" + characterID.ToString();
					ArrayList removingRows = new ArrayList();
					ArrayList animationIDs = new ArrayList();
					#region remove animations from CharacterIndividual DataSet if required
					// An action is dropped when it has an EngageID other than -1, or when
					// animations are not copied at all. Its ID is kept in animationIDs so the
					// matching files can be skipped below.
					foreach(DataRow r in dsCharacter.Tables["ActionTable"].Rows)
					{
						if((int)r["EngageID"] != -1 || !copyAnimationToo)
						{
							removingRows.Add(r);
							animationIDs.Add((int)r["ID"]);
						}
					}
					// Rows are deleted in a second pass because deleting them while enumerating
					// Rows would change the collection being enumerated.
					foreach(DataRow r in removingRows)
					{
						r.Delete();
					}
					#endregion remove animations from CharacterIndividual DataSet if required
					if(specifiedMeshID != -1)
					{
 						foreach(DataRow r0 in dsCharacter.Tables["CharacterMeshTable"].Rows)
						{
							r0["GUID"] = System.Guid.NewGuid().ToString();
						}

						ArrayList removingMeshRows = new ArrayList();
						#region removeIrrelevant Data in CharacterMeshTable 
						// Only the mesh whose ID equals specifiedMeshID is kept. It gets the new
						// meshID, a new GUID, the description meshName and IsIntrinsic set to
						// false. The other mesh rows are gathered and deleted afterwards.
						for(int i0 =0; i0 < dsCharacter.Tables["CharacterMeshTable"].Rows.Count;i0++)
						{
							DataRow rowMesh = dsCharacter.Tables["CharacterMeshTable"].Rows[i0];
							if( (int)rowMesh["ID"] == specifiedMeshID ) 
							{ 
								rowMesh["ID"] = meshID;
								if( (string)rowMesh["OriginalGUID"] == string.Empty )
								{
 									rowMesh["OriginalGUID"] = rowMesh["GUID"];
								}
								rowMesh["GUID"] = System.Guid.NewGuid().ToString();
								rowMesh["Description"] = meshName;
								rowMesh["IsIntrinsic"] = false;

							}
							else 
							{
								removingMeshRows.Add(rowMesh);
							}
						}

						foreach(DataRow r in removingMeshRows)
						{
							r.Delete();
						}
						#endregion removeIrrelevant Data in CharacterMeshTable 
					#region copy their files
						DirectoryInfo[] dirs = folder.GetDirectories();
						foreach(DirectoryInfo dir in dirs)
						{
 							string folderName = GetFileNameFromFullName(dir.Name);
							// Every subfolder is copied when animations are copied. Otherwise only
							// folders whose names start with Mesh_ are considered.
							if(copyAnimationToo || folderName.StartsWith("Mesh_") )
							{
								if(folderName.StartsWith("Mesh_"))
								{
									// Of the mesh folders, only Mesh_<specifiedMeshID> is copied,
									// and it is copied into a folder named Mesh_<meshID>, so files
									// follow the renumbered mesh row.
									if(folderName == "Mesh_" + specifiedMeshID.ToString())
									{
										string newFolderPath = newCharacterFolderPath  + "\\Mesh_" + meshID.ToString();
										DirectoryInfo newDir = new DirectoryInfo(newFolderPath);
										newDir.Create();
										FileInfo[] childFiles = dir.GetFiles();
										foreach(FileInfo childFile in childFiles)
										{
											string newFileName = GetFileNameFromFullName( childFile.Name);
											childFile.CopyTo(newDir + "\\" + newFileName,true);
										}
									}
								}
								else
								{
									string newFolderPath = newCharacterFolderPath  + "\\" + folderName;
									DirectoryInfo newDir = new DirectoryInfo(newFolderPath);
									newDir.Create();
									FileInfo[] childFiles = dir.GetFiles();
									foreach(FileInfo childFile in childFiles)
									{
										 string newFileName = GetFileNameFromFullName( childFile.Name);
 										string childFileBody;
										string childFileExtention;
										GetFileBodyAndFileExtensionFromFileName(newFileName,out childFileBody, out childFileExtention);
										bool find = false;
										// A file is skipped when its extension is ani or wav and
										// its body equals the ID of a dropped action. For example,
										// with animationIDs {3}, 3.ani is skipped but 13.ani is
										// copied, because the whole body string is compared.
										if(childFileExtention == "ani" || childFileExtention == "wav")
										{
											foreach(int k in animationIDs)
											{
												if(childFileBody == k.ToString())
												{
													find = true;
													break;
												}
											}
										}
										if(!find)
										{
 											childFile.CopyTo(newDir + "\\" + newFileName,true);
										}
									}
								}
							}
						}
						#endregion copy their files
					}
					else 
					{
						// All meshes are kept here. Each row records its current GUID in
						// OriginalGUID when that field is empty, so the copy remembers the mesh it
						// came from, and then gets a new GUID of its own.
						foreach(DataRow r0 in dsCharacter.Tables["CharacterMeshTable"].Rows)
						{
							if( (string)r0["OriginalGUID"] == string.Empty )
							{
 								r0["OriginalGUID"] = r0["GUID"];
							}
							r0["GUID"] = System.Guid.NewGuid().ToString();
							r0["IsIntrinsic"] = false;
						}
						#region copy their files
						// Folders keep their names, Mesh_ folders included, because mesh IDs are
						// not renumbered in this branch.
						DirectoryInfo[] dirs = folder.GetDirectories();
						foreach(DirectoryInfo dir in dirs)
						{
 							string folderName = GetFileNameFromFullName(dir.Name);
							if(copyAnimationToo || folderName.StartsWith("Mesh_") )
							{
								string newFolderPath = newCharacterFolderPath  + "\\" + folderName;
								DirectoryInfo newDir = new DirectoryInfo(newFolderPath);
								newDir.Create();
								FileInfo[] childFiles = dir.GetFiles();
								foreach(FileInfo childFile in childFiles)
								{
									string childFileBody;
									string childFileExtention;
									string newFileName = GetFileNameFromFullName( childFile.Name);
									GetFileBodyAndFileExtensionFromFileName(newFileName,out childFileBody, out childFileExtention);
									bool find = false;
									if(childFileExtention == "ani" || childFileExtention == "wav")
									{
										foreach(int k in animationIDs)
										{
											if(childFileBody == k.ToString())
											{
												find = true;
												break;
											}
										}
									}
									if(!find)
									{
 										childFile.CopyTo(newDir + "\\" + newFileName,true);
									}
 								}
							}
						}
						#endregion copy their files
					}
					 
					// Both datasets are written only after the files are in place: the individual
					// dataset of the new character, then the character list holding the new row.
					WriteCharacterIndividualDataSet(dsCharacter);
					WriteCharacterListDataSet(dsCharacterList);
				}

				#endregion copy character's folder and all files under it
				#endregion Copy Character
			}
		}
		#endregion Create a new Character copy
		#region Create a new mesh based another existing mesh
		/// <summary>
		/// Adds a copy of a source mesh to the destination character's CharacterMeshTable and
		/// copies its Mesh_ folder. Returns true only when the row was added and the source
		/// character folder exists. On false, any row already added is not written.
		/// </summary>
		public static bool CreateASkinCopy(
			Character character,       
			int sourceCharacterID,
			int sourceMeshID,
			int destCharacterID,
			string meshName,

			out int meshID
			)
		{
 			meshID = -1;
			DataSet dsCharacterModifying = GetCharacterIndividualDataSet(destCharacterID);
			DataSet dsCharacterSource = GetCharacterIndividualDataSet(sourceCharacterID);
			bool definateSourceCharacter = true;
			// When the source character's dataset cannot be loaded, the destination character is
			// used as the source, and its first mesh row becomes the mesh to copy.
			if(dsCharacterSource == null)
			{
				definateSourceCharacter = false;
				dsCharacterSource = dsCharacterModifying;
				sourceCharacterID = destCharacterID;

			}
			if(dsCharacterSource != null)
			{
				DataRow sourceMeshRow = null;
				if(definateSourceCharacter)
				{
					#region find sourceMeshRow
					foreach(DataRow row in dsCharacterSource.Tables["CharacterMeshTable"].Rows)
					{
						if( (int)row["ID"] == sourceMeshID)
						{
							sourceMeshRow = row;
							break;
						}
					}
					#endregion find sourceMeshRow
				}
				else
				{
					sourceMeshRow = dsCharacterSource.Tables["CharacterMeshTable"].Rows[0]; 
					sourceMeshID = (int)sourceMeshRow["ID"];
				}
				// maxID is the highest mesh ID in the destination. It stays -1 when the
				// destination has no mesh rows, and then nothing is copied.
				int maxID = -1;
				#region find maxID
				for(int j =0; j<dsCharacterModifying.Tables["CharacterMeshTable"].Rows.Count;j++)
				{
					int thisID =  (int)dsCharacterModifying.Tables["CharacterMeshTable"].Rows[j]["ID"];
					if(  maxID < thisID )
					{
						maxID = thisID;
					}
				}
				#endregion find maxID
				#region if source exists, update CharacterMeshTable table and upadate mesh file to a newly create folder ( we are not careful about mesh copy, because we will set a new name for the new mesh )
				if(maxID  != -1 && ( sourceMeshRow != null ))
				{
					 
					#region insert a new row into Character Data List

 
					// The new mesh ID is one above the destination's highest. For example,
					// destination mesh IDs 0 and 2 give 3.
					meshID = maxID + 1;
					DataRow meshRow = dsCharacterModifying.Tables["CharacterMeshTable"].NewRow();
					dsCharacterModifying.Tables["CharacterMeshTable"].Rows.Add(meshRow);
					My3DUtil.CopyDataRowContents(meshRow,sourceMeshRow);
					meshRow["ID"] = meshID;
					meshRow["GUID"] = System.Guid.NewGuid();
 					meshRow["IsIntrinsic"] = false;

					// OriginalGUID is set only when the source has none of its own. Otherwise the
					// value copied from the source row is kept, so the link always points back to
					// the first mesh in the chain.
					if( (string)sourceMeshRow["OriginalGUID"] == string.Empty )
					{
 						meshRow["OriginalGUID"] = sourceMeshRow["GUID"];
					}
					meshRow["Description"] = meshName;
					// ObjectRadiusStatic and MeshPaletteEntriesModifier come from the
					// destination's first mesh rather than from the source. This keeps these
					// values the same across the destination character's meshes.
					DataRow existingRow = dsCharacterModifying.Tables["CharacterMeshTable"].Rows[0];
					meshRow["ObjectRadiusStatic"] = existingRow["ObjectRadiusStatic"];
					
					meshRow["MeshPaletteEntriesModifier"] = existingRow["MeshPaletteEntriesModifier"];
 					// SpecificData is merged only when both the source mesh and the destination's
 					// first mesh have it. Otherwise the source bytes copied into the row are left
 					// as they are.
 					if(sourceMeshRow["SpecificData"] != System.DBNull.Value && existingRow["SpecificData"] != System.DBNull.Value)
					{
 						MemoryStream sourceStreamOrigin = new MemoryStream((byte[])sourceMeshRow["SpecificData"]);
						MemoryStream sourceStreamExisting = new MemoryStream((byte[])existingRow["SpecificData"]);
						MemoryStream msAfterReplacement = character.SetSkinCopyInheritanceData(sourceStreamOrigin,sourceStreamExisting);
						// The returned stream is rewound before it is read, because reading starts
						// at the current Position.
						msAfterReplacement.Position = 0;
						byte[] buffer = new byte[msAfterReplacement.Length];
						msAfterReplacement.Read(buffer,0,(int)msAfterReplacement.Length);
 						meshRow["SpecificData"] = buffer;
						sourceStreamOrigin.Close();
						sourceStreamExisting.Close();
						msAfterReplacement.Close();
						
					}
 
					#endregion insert a new row into Character Data List 
					#region copy character's folder and all files under it
					string newCharacterFolderPath = Application.StartupPath +  "\\Media\\Animation Data\\Characters Data Sets\\Character_" + destCharacterID.ToString();
					string oldCharacterFolderPath = Application.StartupPath +  "\\Media\\Animation Data\\Characters Data Sets\\Character_" + sourceCharacterID.ToString();
					// With no separate source character, files are read from the destination's own
					// folder.
					if(!definateSourceCharacter)
					{
						oldCharacterFolderPath = newCharacterFolderPath;
					}
					DirectoryInfo folder = new DirectoryInfo(oldCharacterFolderPath);
					if(folder.Exists)
					{
						DirectoryInfo[] dirs = folder.GetDirectories();
						foreach(DirectoryInfo dir in dirs)
						{
							string folderName = GetFileNameFromFullName(dir.Name);
							// Only the Mesh_<sourceMeshID> folder is copied, and it goes into
							// Mesh_<meshID> under the destination. The dataset is written
							// afterwards.
							if(folderName == "Mesh_" + sourceMeshID.ToString())
							{
								string newFolderPath = newCharacterFolderPath  + "\\Mesh_" + meshID.ToString();
								DirectoryInfo newDir = new DirectoryInfo(newFolderPath);
								newDir.Create();
								FileInfo[] childFiles = dir.GetFiles();
								foreach(FileInfo childFile in childFiles)
								{
									string newFileName = GetFileNameFromFullName(childFile.Name);
									childFile.CopyTo(newDir + "\\" + newFileName,true);
								}
							}
						}
						WriteCharacterIndividualDataSet(dsCharacterModifying);
						return true;
					}
					#endregion copy character's folder and all files under it
				}
				#endregion  if source exists, update CharacterMeshTable table and upadate mesh file to a newly create folder ( we are not careful about mesh copy, because we will set a new name for the new mesh )
 			}
			return false;
		}
		#endregion  Create a new mesh based another existing mesh
		#region Copy animation
		/// <summary>
		/// Copies one animation, a whole group, or every animation of a type from one character to
		/// another. Which mode runs depends on which names are null. Returns true when at least one
		/// animation was copied, and writes dsCharacterDest only in that case.
		/// </summary>
		public static bool CopyAnimation(int sourceCharacterID, string animationTypeName, string sourceAnimationGroupName, string sourceAnimationName,
			int destCharacterID,  DataSet dsCharacterDest,string destAnimationGroupName
			)
		{
			DataSet dsCharacterSource = GetCharacterIndividualDataSet(sourceCharacterID);
			if(dsCharacterSource != null)
			{
				bool hierarchyStructureTheSame;
				bool hierarchyNamesTheSame;
				bool hierarchyMatricesTheSame;
 				Hashtable hashFrameSourceIDtoNameHashtable;
				Hashtable hashDestNametoFrameIDHashtable;
				CheckIFTwoObjectHierarchyTheSame(
					dsCharacterSource,dsCharacterDest,
					out hierarchyStructureTheSame,
					out hierarchyNamesTheSame,
					out hierarchyMatricesTheSame,
 					out hashFrameSourceIDtoNameHashtable,
					out hashDestNametoFrameIDHashtable
				);
				// Hierarchy structure and matrices must match, or nothing is copied. Frame names
				// may differ; the copied actions are then renamed afterwards.
				if(!hierarchyStructureTheSame)
				{
					MessageBox.Show("Animation copying failed, because the two objects' hierarchy structures are not the same.", "", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					return false;
				}
				if(!hierarchyMatricesTheSame)
				{
					MessageBox.Show("Animation copying failed, because the two objects' hierarchy matrices are not the same.", "", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					return false;
				}
				bool atleastOneCopied = false;
				ArrayList destAniIDs = new ArrayList();
				// Single-animation mode also needs destAnimationGroupName. Without it nothing is
				// copied and the method returns false.
				if(animationTypeName != null && sourceAnimationGroupName != null && sourceAnimationName != null)
				{
					int destAniID;
					if(destAnimationGroupName != null && CopyAnimation(sourceCharacterID, dsCharacterSource, animationTypeName, sourceAnimationGroupName, sourceAnimationName,
						 destCharacterID,  dsCharacterDest, destAnimationGroupName,out destAniID))
					{
						atleastOneCopied = true;
						if(destAniID != -1)
						{
							destAniIDs.Add(destAniID);  
						}
					}
				}
				else if(animationTypeName != null && sourceAnimationGroupName != null )
				{
 					// Group mode copies every action of the type whose group matches. Each copy
 					// keeps the source group name.
 					foreach(DataRow r in dsCharacterSource.Tables["ActionTable"].Rows)
					{
						if((string)r["TypeName"] == animationTypeName && (string)r["GroupName"] == sourceAnimationGroupName )
						{
							string currentAniName = (string)r["Name"];   
							int destAniID;
							if(CopyAnimation(sourceCharacterID, dsCharacterSource, animationTypeName, sourceAnimationGroupName, currentAniName,
								destCharacterID,  dsCharacterDest, sourceAnimationGroupName,out destAniID  ))
							{
								atleastOneCopied = true; 
								if(destAniID != -1)
								{
									destAniIDs.Add(destAniID);  
								}
							}
						}
					}
				}
				else if(animationTypeName != null )
				{
					// Type mode copies every action of that type. Each action stays in its own
					// source group.
					foreach(DataRow r in dsCharacterSource.Tables["ActionTable"].Rows)
					{
						if((string)r["TypeName"] == animationTypeName )
						{
							string gpName = (string)r["GroupName"];
							string aniName = (string)r["Name"];
							int destAniID;
							if(CopyAnimation(sourceCharacterID, dsCharacterSource, animationTypeName, gpName, aniName,
								destCharacterID,  dsCharacterDest, gpName,out destAniID  ))
							{
								atleastOneCopied = true;  
								if(destAniID != -1)
								{
									destAniIDs.Add(destAniID);  
								}
							}
						}
					}
				}
				// When frame names differ, each copied action's frame references are remapped
				// using the two hash tables filled by the hierarchy check.
				if(!hierarchyNamesTheSame && destAniIDs.Count > 0)
				{
					 
					foreach(int destAniID in destAniIDs)
					{
						RenameFrameInActionDataSet(destCharacterID, destAniID, dsCharacterDest,  hashDestNametoFrameIDHashtable,  hashFrameSourceIDtoNameHashtable,null, null);
 					}
				}
				if(atleastOneCopied)
				{
 					WriteCharacterIndividualDataSet(dsCharacterDest);
 				}
				return atleastOneCopied;

			}
			return false;
		}

		/// <summary>
		/// Copies one action row, found by type, group and name (the first match wins), into
		/// dsCharacterDest, then copies its files and makes sure its group exists. Returns false
		/// when no source row matches. The destination dataset is not written here.
		/// </summary>
		private static bool CopyAnimation(int sourceCharacterID, DataSet dsCharacterSource, string animationTypeName, string sourceAnimationGroupName, string sourceAnimationName,
			int destCharacterID,  DataSet dsCharacterDest,string destAnimationGroupName, out int destAniID
			)
		{
			destAniID = -1;
 			DataRow sourceRow = null;
			foreach(DataRow r in dsCharacterSource.Tables["ActionTable"].Rows)
			{
				if((string)r["TypeName"] == animationTypeName && (string)r["GroupName"] == sourceAnimationGroupName
					&& (string)r["Name"] == sourceAnimationName)
				{
 					sourceRow = r;
					break;					
				}
			}
			if(sourceRow != null )
			{
 				// destAniID starts at maxNameLength and rises past every destination action ID. It
 				// ends at whichever is larger: the starting value, or one above the highest ID.
 				destAniID =  maxNameLength;
				ArrayList destActionNames = new ArrayList();
				foreach(DataRow r in dsCharacterDest.Tables["ActionTable"].Rows)
				{
 					if(destAniID <= (int)r["ID"])
					{
						destAniID = (int)r["ID"] + 1;
 					}
					// Only names in the destination type and group are collected, so uniqueness is
					// enforced within that group.
					if((string)r["TypeName"] == animationTypeName && (string)r["GroupName"] == destAnimationGroupName)
					{
						destActionNames.Add((string)r["Name"]);
					}
				}
				// The copied action is tied to the destination's first mesh row. If there is no
				// mesh row, it keeps maxNameLength.
				int destMeshID =  maxNameLength;
				foreach(DataRow r in dsCharacterDest.Tables["CharacterMeshTable"].Rows)
				{
 					destMeshID = (int)r["ID"];
					break;
 				}
 				string destActionName = My3DUtil.GetUniqueName(destActionNames,sourceAnimationName);
 
				#region insert a new row into dsCharacterDest's ActionTable
				DataRow r2 = dsCharacterDest.Tables["ActionTable"].NewRow();
				dsCharacterDest.Tables["ActionTable"].Rows.Add(r2);
				r2["ID"] = destAniID;
				r2["GUID"] =System.Guid.NewGuid().ToString();
				r2["IsIntrinsic"] = (bool)sourceRow["IsIntrinsic"];
				r2["Name"] = destActionName;
				r2["GroupName"] = destAnimationGroupName;
				r2["TypeName"] = (string)sourceRow["TypeName"];
				r2["CharacterName"] = (string)sourceRow["CharacterName"];
				r2["Scale"] = (float)sourceRow["Scale"];
				r2["MeshID"] = destMeshID;
				// EngageID -1 marks the copy as an ordinary action. The other fields are taken
				// from the source row one by one.
				r2["EngageID"] = -1;
				r2["IsStartAndEndFramesPositionTheSame"] = (bool)sourceRow["IsStartAndEndFramesPositionTheSame"];
				r2["TotalAttachingFree"] = (bool)sourceRow["TotalAttachingFree"];
				r2["TotalAttaching"] = (bool)sourceRow["TotalAttaching"];
				r2["FirstStepAttachingFree"] = (bool)sourceRow["FirstStepAttachingFree"];
				r2["LastStepAttachingFree"] = (bool)sourceRow["LastStepAttachingFree"];
				r2["MaxTimeScaleReading"] = (int)sourceRow["MaxTimeScaleReading"];
				r2["SecondsPerTimeScale"] = (float)sourceRow["SecondsPerTimeScale"];
				r2["PlayBackType"] = (int)sourceRow["PlayBackType"];
				r2["KeysPerScale"] = (int)sourceRow["KeysPerScale"];
                r2["DynamicPosition"] = (bool)sourceRow["DynamicPosition"];
				#endregion insert a new row into dsCharacterDest's ActionTable
				#region copy animation files
				CopyAnimationFiles(sourceCharacterID,(int)sourceRow["ID"],destCharacterID,destAniID);
				#endregion
				#region create a group
 				CreateNewAnimationGroup(dsCharacterDest, (string)sourceRow["TypeName"],destAnimationGroupName);				
				#endregion create a group
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// Copies &lt;id&gt;.ani from the Animation folder and &lt;id&gt;.wav from the Sound folder
		/// under the new ID, creating the target folders when missing. The sound file is only tried
		/// when the animation file exists.
		/// </summary>
		private static void CopyAnimationFiles(
			int sourceCharacterID, int sourceAnimationID, int destCharacterID, int destAnimationID)
		{
 			string sCharacterFolderPath = Application.StartupPath +  "\\Media\\Animation Data\\Characters Data Sets\\Character_" + sourceCharacterID.ToString();
			string sAnimationFolder = sCharacterFolderPath + "\\Animation";
			string sSoundFolder = sCharacterFolderPath + "\\Sound";
			string sourceAniPath = sAnimationFolder + "\\" + sourceAnimationID.ToString() + ".ani";
			string sourceSoundPath = sSoundFolder + "\\" + sourceAnimationID.ToString() + ".wav";

			string destCharacterFolderPath = Application.StartupPath +  "\\Media\\Animation Data\\Characters Data Sets\\Character_" + destCharacterID.ToString();
			string destAnimationFolder = destCharacterFolderPath + "\\Animation";
			string destSoundFolder = destCharacterFolderPath + "\\Sound";
			string destAniPath = destAnimationFolder + "\\" + destAnimationID.ToString() + ".ani";
			string destSoundPath = destSoundFolder + "\\" + destAnimationID.ToString() + ".wav";

			FileInfo aniFile = new FileInfo(sourceAniPath);
			if(aniFile.Exists)
			{
				try
				{
					DirectoryInfo aniDirectory = new DirectoryInfo(destAnimationFolder);
					if(!aniDirectory.Exists)
					{
						aniDirectory.Create();
					}
					aniFile.CopyTo(destAniPath,true);					
					// A failed sound copy is caught on its own, so the animation file already
					// copied stays in place.
					try
					{
						#region copy sound file if sound file exists
						FileInfo soundFile = new FileInfo(sourceSoundPath);
						if(soundFile.Exists)
						{
							DirectoryInfo soundDirectory = new DirectoryInfo(destSoundFolder);
							if(!soundDirectory.Exists)
							{
								soundDirectory.Create();
							}
							soundFile.CopyTo(destSoundPath,true);
						}
						#endregion
					}
					catch
					{
 					}
				}
				catch(System.Exception exc)
				{
					// Errors from the animation copy are shown only when debugging is on.
					// Otherwise they are dropped silently.
					if(AbstractGraphicWindow.DebugingStatic)
					{
						MessageBox.Show(exc.ToString());
					}
				}
			}

		}
		#endregion Copy animation

		#region Create a new animation group
		/// <summary>
		/// Adds an ActionGroupTable row for the type and name unless one already exists. Types
		/// named Inverse_Kinematic never get a group row.
		/// </summary>
		public static void CreateNewAnimationGroup(DataSet dsCharacter, string typeName,string newGroupName)
		{ 
			if(typeName == "Inverse_Kinematic")
			{
				return;
			}
			// A null name becomes NewGroupFolderName, made unique among the existing group names
			// of the same type.
			if(newGroupName == null)
			{
				newGroupName = NewGroupFolderName;
				ArrayList gpNames = new ArrayList();
				foreach(DataRow r in dsCharacter.Tables["ActionGroupTable"].Rows)
				{
					if( (string)r["TypeName"] == typeName)
					{
						gpNames.Add((string)r["Name"]);
					}
				}
				newGroupName = My3DUtil.GetUniqueName(gpNames,newGroupName);
			}
			// A group with the same type and name already present means no row is added, so
			// repeated calls do not create duplicates.
			bool exist = false;
			foreach(DataRow r in dsCharacter.Tables["ActionGroupTable"].Rows)
			{
				if( (string)r["TypeName"] == typeName && (string)r["Name"] == newGroupName)
				{
					exist = true;
				}
			}
			if(!exist)
			{
				DataRow r = dsCharacter.Tables["ActionGroupTable"].NewRow();
				dsCharacter.Tables["ActionGroupTable"].Rows.Add(r);
				r["Name"] = newGroupName;
				r["TypeName"] = typeName;
				r["GUID"] = System.Guid.NewGuid().ToString();
				r["IsIntrinsic"] = false;
			}			
		}
 		#endregion Create a new animation group
 	}
}
