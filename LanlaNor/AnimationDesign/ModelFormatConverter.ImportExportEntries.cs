/*
 * Imports SMD and MD5 models into the character store, then turns each animation file picked in
 * the import dialog into a bone action on a second character copied from the imported one. It also
 * runs the Collada scene save and load, Collada character import and export, and MD5 export. Both
 * model importers follow the same path: read and validate the file, show the options dialog, build
 * and save a character holder, then for each animation sample poses, convert them to left-handed
 * matrices, copy them onto linked frames and store them as action steps. Collada calls share the
 * static Collada.exportMiscInfo or importMiscInfo, which is set before the dialog or read and set
 * back to null afterwards.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Xml;

namespace LanlaNor.AnimationDesign
{
    public	partial class	ModelFormatConverter
    {
	/// <summary>
	/// Returns true as soon as the base character is saved, even if every animation import after
	/// that fails. A file that fails ReadSMDObject's checks raises a plain exception, so the caller
	/// must catch it. An empty mesh list, a cancelled dialog, a null holder or a failed save all
	/// return false.
	/// </summary>
	public	bool	ImportSMD(Form activatingForm, string fileName, string typeName, DataSet	dsCharacterList,
				 string studioName, string projectName, string groupName, string characterName)
	{
		// Only a successful SaveCharacterHolder sets this. Animation errors are caught below and
		// leave it unchanged.
		bool	success = false;

		// ReadSMDObject returns null when the hierarchy tables or head frames are missing. That
		// case is reported only through the exception on the next lines, with no message shown.
		Object_SMD	obj_SMD = this.ReadSMDObject(fileName);
		if (obj_SMD == null)
		{
			throw (new System.Exception());
		}
		
		// The file is checked for meshes only after it has passed the structural checks in
		// ReadSMDObject.
		if (obj_SMD.meshes.Count == 0)
		{
			MessageBox.Show("The selected smd file has no mesh", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return	false;
		}


		// set up a dialog to get user preferences
		SMDImportFormDerived	importDlg = new SMDImportFormDerived(obj_SMD, this.graphicWindow, null);

		// No character is built or saved unless the user confirms the dialog. Closing it any other
		// way returns false.
		if (DialogResult.OK == importDlg.ShowDialog())
		{
			// called while within and out its import function
			activatingForm.Cursor = Cursors.WaitCursor;
			// The wait cursor is set on both the calling form and the main form, because the
			// import runs while both are visible.
			this.graphicWindow.mainForm.Cursor = Cursors.WaitCursor;


			// get convert matrix
			UpAxisType	upAxisType = importDlg.UpAxisType;

			// get characterHolder
			BaseCharacterHolder	characterHolder = this.ConvertSMDObjectToCharacterHolder(obj_SMD, characterName, upAxisType);

			// save characterHolder
			if (characterHolder != null)
			{
				// The image stays null, so the character is saved without a preview bitmap.
				Bitmap	imageToSave = null;
						
				if (AnimationStorer.SaveCharacterHolder(dsCharacterList, characterHolder, imageToSave,
					studioName, projectName, groupName, characterName, typeName, -1))
				{
					success = true;

					// The animation character and its actions are only created when the dialog
					// lists at least one animation file.
					if (importDlg.animationImportInfos.Count > 0)
					{
						try
						{
							// set up a unique character name for the new animation-character
							string	new_characterName = characterName + "_x";
							// Only names in the same studio, project and group are gathered,
							// because that is the scope GetUniqueName checks the "_x" name
							// against. A DBNull in any of these columns makes the string cast
							// throw, and the outer catch below handles it.
							ArrayList	existingAnimationCharacterNames = new ArrayList(); 
							foreach (DataRow eachRow in dsCharacterList.Tables["CharacterTable"].Rows)
							{
								if ((string)eachRow["StudioName"] == studioName &&
									(string)eachRow["ProjectName"] == projectName &&
									(string)eachRow["GroupName"] == groupName)
								{
									existingAnimationCharacterNames.Add((string)eachRow["Name"]);
								}
							}
							new_characterName = My3DUtil.GetUniqueName(existingAnimationCharacterNames, new_characterName);

							// create an animation character 
							Character	animationCharacter = CreateAnimationCharacter(graphicWindow, 
								characterHolder, dsCharacterList, studioName, projectName, 
								groupName, new_characterName);

							if (animationCharacter != null)
							{
								// Maps each frame of the imported character (the key) to the
								// matching frame of the animation character (the value). The steps
								// below read poses from the keys and write them to the values.
								Hashtable	frameLinkTable = BuildFrameLinkTableBTWTwoIdeticalCharacters(
									characterHolder.CharacterObject, animationCharacter);

								// answer import dialog parameter
								for (int	i = 0; i < importDlg.animationImportInfos.Count; i ++)
								{
									// Each animation file has its own try block. A bad file is
									// skipped, with a message only in debug mode, and the loop
									// moves on to the next one.
									try
									{
										// The cast expects the dialog to fill animationImportInfos
										// with SMDAnimationImportInfo entries only.
										SMDAnimationImportInfo	animationImportInfo = 
											(SMDAnimationImportInfo)importDlg.animationImportInfos[i];

										// set skin back to initial position
										obj_SMD.RestoreFrameMatrixToOriginalValues();
										
										// read smd obj
										Object_SMD	obj_SMD_anim = new Object_SMD(animationImportInfo.fileName, this.graphicWindow);
										// The animation file is read with Read(true), while the
										// model itself is read with Read(false) in ReadSMDObject.
										obj_SMD_anim.Read(true);

										// check hierarchical as an identical character 
										int[]	orignal_frameHierachIndexTable = obj_SMD.HierarchList;
										int[]	animation_frameHierachIndexTable = obj_SMD_anim.HierarchList;

										int[]	orignal_frameHierachIndexBeginingTable = obj_SMD.HierarchListParent;
										int[]	animation_frameHierachIndexBeginningTable = obj_SMD_anim.HierarchListParent;

										bool	identical = false;

										// equations
										if (orignal_frameHierachIndexTable != null && animation_frameHierachIndexTable != null &&
											orignal_frameHierachIndexTable.Length == animation_frameHierachIndexTable.Length &&
											orignal_frameHierachIndexBeginingTable != null && animation_frameHierachIndexBeginningTable != null &&
											orignal_frameHierachIndexBeginingTable.Length == animation_frameHierachIndexBeginningTable.Length)
										{
											// This is set to true first and cleared at the first
											// mismatch. The parent table is compared only when the
											// index table already matches.
											identical = true;

											for (int	kk = 0; kk < orignal_frameHierachIndexTable.Length; kk ++)
											{
												if (orignal_frameHierachIndexTable[kk] != animation_frameHierachIndexTable[kk])
												{
													identical = false;

													break;
												}
											}

											if (identical)
											{
												for (int	kk = 0; kk < orignal_frameHierachIndexTable.Length; kk ++)
												{
													if (orignal_frameHierachIndexBeginingTable[kk] != 
														animation_frameHierachIndexBeginningTable[kk])
													{
														identical = false;

														break;
													}
												}
											}
										}

										// check hierarchical as an identical character 
										if (identical && obj_SMD_anim.timeLength >= 0)
										{
											// For SMD the step length is fixed at 0.1 and passed
											// to CreateBoneAction, whatever the file's timeLength.
											// The MD5 path works this value out from the frame
											// rate.
											float	timeScaleToSeconds = 0.1f;

											// result of animation
											BoneAction	animationObject_action = 
												CreateBoneAction(animationCharacter, 
														timeScaleToSeconds);

											// mark all bones as non-compatible
											foreach (FrameDerived	frame in frameLinkTable.Values)
											{
												// Every target bone is first flagged. A flagged bone
												// gets a step only at sample 0, so bones the
												// animation does not drive keep just their starting
												// pose.
												frame.generalFlag = true;
											}

											// mark all bones that
											Hashtable	pose_SMD = obj_SMD_anim.GetPose(0);
											// The pose at time 0 is keyed by bone index. A
											// non-null entry means the animation file drives that
											// bone, so its linked frame is unflagged and gets a
											// step at every sample.
											foreach (int	boneIndex in obj_SMD.boneIndex_frame_table.Keys)
											{
												if (pose_SMD[boneIndex] != null)
												{
													FrameDerived	frameInSMD = 
													(FrameDerived)obj_SMD.boneIndex_frame_table[boneIndex];

													if (frameInSMD != null)
													{
														FrameDerived	frameInAnimatedSMD = 
															(FrameDerived)frameLinkTable[frameInSMD];

														// The mapping runs from SMD bone index, to the model
														// frame, to the animation character frame through
														// frameLinkTable.
														frameInAnimatedSMD.generalFlag = false;
													}
												}
											}
											pose_SMD = null;

											// iterate whole animation time
											for (int	ii = 0; ii < animationImportInfo.scaleToLength + 1; ii ++)
											{
												// update relative animation_transformationMatrices
												float	adjustedTimeVal;

												// There are scaleToLength + 1 evenly spaced samples
												// over the file's timeLength. For example,
												// timeLength 30 and scaleToLength 10 give times 0,
												// 3, 6, …, 30 for ii 0 to 10. A scaleToLength of 0
												// gives a single sample at time 0.
												if (animationImportInfo.scaleToLength == 0)
												{
													adjustedTimeVal = (float)0;
												}
												else
												{
													adjustedTimeVal =  
														(float)(ii * obj_SMD_anim.timeLength) / 
														(float)animationImportInfo.scaleToLength;
												}

												// The pose comes from the animation file but is
												// applied to the model object. UpdateFrameMatrices
												// must run next so that transformPrev on the
												// character's frames shows this pose before it is
												// copied.
												Hashtable	pose = obj_SMD_anim.GetPose(adjustedTimeVal);

												obj_SMD.SetPose(pose);

												characterHolder.CharacterObject.UpdateFrameMatrices();

												// sets postion/rotation absolute values for each frame
												// store current object position/rotation into hashtable
												Hashtable	frameMatrixTable = new Hashtable();

												// The unconverted matrices are saved before
												// ConvertToLeftHandedSystem changes them in place,
												// so they can be put back after the converted values
												// are copied.
												foreach (FrameDerived	frame in frameLinkTable.Keys)
												{
													frameMatrixTable[frame] = frame.transformPrev;
												}

												// get convert matrix
												Matrix	convertMatrix = GetConvertMatrix(upAxisType);

												// convert to left-hand coordinates
												ConvertToLeftHandedSystem(characterHolder.CharacterObject, characterHolder, 
													convertMatrix);

												// move animation_frame's matrix to animationObject
												foreach (FrameDerived	frame in frameLinkTable.Keys)
												{
													// The converted matrix goes into both transformPrev
													// and TransformationMatrix of the linked frame,
													// along with its scale, so the step below can read
													// both.
													FrameDerived	animationCharacterFrame = (FrameDerived)frameLinkTable[frame];

													if (animationCharacterFrame != null)
													{
														animationCharacterFrame.transformPrev = 
															animationCharacterFrame.TransformationMatrix = 
															frame.transformPrev;

														// set scale in matrix into animationCharacterFrame
														animationCharacterFrame.vScale = frame.vScale;
													}
												}

												// restore positions into hashtable
												// re-set position/rotations reversing ConvertToLeftHandedSystem() process.
												foreach (FrameDerived	frame in frameMatrixTable.Keys)
												{
													// Putting back the saved matrices means the next
													// sample starts from unconverted values, rather than
													// converting a matrix that has already been
													// converted.
													frame.transformPrev = frame.TransformationMatrix = 
														(Matrix)frameMatrixTable[frame];
												}

												foreach (FrameDerived	frame in frameLinkTable.Keys)
												{
													FrameDerived	animationCharacterFrame = (FrameDerived)frameLinkTable[frame];

													// Sample 0 makes a step for every linked frame,
													// giving each bone a starting key. After that, only
													// the bones unflagged above get steps.
													if (ii == 0 || !animationCharacterFrame.generalFlag)
													{
														// now create an action-step
														// populate step info
														FrameActionStep		actionStepInfo = new FrameActionStep();

														// The action's table is keyed by the animation
														// character's frame, not by the model's frame, and
														// the new step is added to that frame's FrameAction.
														FrameAction		existingFrameMatrixActions =
															(FrameAction)animationObject_action.frameActionsHashtable
															[animationCharacterFrame];

														// The step stores the sample index ii, not seconds.
														// The action's secondsPerTimeScale is saved with it
														// below.
														actionStepInfo.timeScaleReading = ii;
														actionStepInfo.parent = existingFrameMatrixActions;

														actionStepInfo.boneActionSettings = new BoneActionSettings();

														actionStepInfo.boneActionSettings.parentBoundaryAngle = 0;
														actionStepInfo.boneActionSettings.matrix = animationCharacterFrame.transformPrev;
														actionStepInfo.boneActionSettings.vScale = animationCharacterFrame.vScale;

														existingFrameMatrixActions.steps.Add(actionStepInfo);

														// generate bone pin infos into animation parts
														// generate pin info in animationCharacter
														if (ii == 0 && animationCharacterFrame.parentFrame == null)
														{
															// Only root frames (no parent) are pinned, and only
															// at sample 0. Their base matrix is scale times
															// matrix, so in DirectX row-vector order the scale
															// is applied before the bone matrix.
															actionStepInfo.isPinned = true;

															actionStepInfo.combinedToBaseMatrix =
																new ReferenceMatrix(Matrix.Multiply(Matrix.Scaling(
																actionStepInfo.boneActionSettings.vScale),
																actionStepInfo.boneActionSettings.matrix));

															BoneAction.GeneratePinFrameInfo(animationObject_action, 
																animationCharacterFrame, 0);
														}
													}
												}
											}

											// order steps in frameActions
											foreach (FrameAction	frameAction in animationObject_action.frameActionsHashtable.Values)
											{
												// Steps are added frame by frame as the samples go,
												// so each frame's list is sorted by time before it
												// is saved.
												frameAction.SortStepsByTime();
											}

											// The animation is saved into the animation
											// character's own dataset, not into dsCharacterList.
											DataSet	individual_dsAnimationCharacter = AnimationStorer.GetCharacterIndividualDataSet(
												animationCharacter.characterID);

											// save animation_group infos into db
											string	animationGroup = "Imported_Animations";
											// The index is the position in the dialog list, so
											// skipped files leave gaps. For example, if file 1
											// fails, the saved names are imported_animation_0 and
											// imported_animation_2.
											string	animationGroupName = "imported_animation_" + i.ToString();

											// The name is set again before saving so the stored
											// animation uses the unique name made earlier.
											animationCharacter.characterName = new_characterName;

											// A new Guid is made for each animation saved. Every
											// import goes into the group "Imported_Animations"
											// with a start value of 0.
											AnimationSaveForm.AddAnimationIntoCharacterAnimationCollection(individual_dsAnimationCharacter,
												animationCharacter, graphicWindow, 0, animationObject_action.secondsPerTimeScale, Guid.NewGuid().ToString(), 
												animationGroupName, animationGroup);
										}
									}
									catch (System.Exception	ex)
									{
										if (AbstractGraphicWindow.DebugingStatic)
										{
											MessageBox.Show(ex.ToString());
										}
									}
								}
							}

						}
						catch (System.Exception	e)
						{
							// This catches errors in the name, animation character or link-table
							// setup, which stop all animation imports. success stays true because
							// the base character is already saved.
							if (graphicWindow.Debuging)
							{
								MessageBox.Show(e.ToString());
							}

							MessageBox.Show("Failed to import animation.");
						}
					}
				}
			}

		}

		return	success;
	}

	/// <summary>
	/// Read(false) loads the model. The object is returned only if both hierarchy tables exist and
	/// the model has head frames, and the animation comparison above relies on those tables.
	/// </summary>
	private Object_SMD	ReadSMDObject(string fileName)
	{
		Object_SMD	objSMD = new Object_SMD(fileName, this.graphicWindow);

		objSMD.Read(false);

		if (objSMD.HierarchList != null && objSMD.HierarchListParent != null && objSMD.HasHeadFrames)
			return	objSMD;

		return	null;
	}

	private BaseCharacterHolder	ConvertSMDObjectToCharacterHolder(Object_SMD obj_SMD, string characterName,
		UpAxisType upAxisType)
	{
		// The up-axis from the dialog is passed through to BuildCharacterHolder, which builds the
		// holder.
		return	obj_SMD.BuildCharacterHolder(characterName, this.graphicWindow, upAxisType);
	}

	public	void	ExportToMD5(bool productRegistered, string prodName, Form activatingForm, int characterID, string characterName,
				string studioName, string projectName, string groupName)
	{
		// All MD5 export work, including any dialogs, is done by MD5Exporter, which gets this
		// converter.
		MD5Exporter	exporter = new MD5Exporter(this);

		exporter.Export(productRegistered, prodName, activatingForm, characterID, characterName, studioName, projectName, groupName);
	}

	/// <summary>
	/// This follows the same steps as ImportSMD, with three differences: there is no mesh-count
	/// check, only HierarchList is compared, and the step length comes from the animation's frame
	/// count and frame rate. It throws when ReadMD5Mesh rejects the file, and returns true once the
	/// base character is saved.
	/// </summary>
	public	bool	ImportMD5(Form activatingForm, string fileName, string typeName, DataSet	dsCharacterList,
		string studioName, string projectName, string groupName, string characterName)
	{
		bool	success = false;

		// ReadMD5Mesh returns null when the hierarchy list or head frames are missing.
		Object_md5	obj_md5 = this.ReadMD5Mesh(fileName);
		if (obj_md5 == null)
		{
			throw (new System.Exception());
		}

		// set up a dialog to get user preferences
		MD5ImportFormDerived	importDlg = new MD5ImportFormDerived(obj_md5, this.graphicWindow, null);
		if (DialogResult.OK == importDlg.ShowDialog())
		{
			// called while within and out its import function
			activatingForm.Cursor = Cursors.WaitCursor;
			// As with SMD, both the calling form and the main form get the wait cursor during the
			// import.
			this.graphicWindow.mainForm.Cursor = Cursors.WaitCursor;

			// get convert matrix
			UpAxisType	upAxisType = importDlg.UpAxisType;

			// get characterHolder
			BaseCharacterHolder	characterHolder = this.ConvertMD5ObjectToCharacterHolder(obj_md5, characterName, upAxisType);

			// save characterHolder
			if (characterHolder != null)
			{
				Bitmap	imageToSave = null;
						
				if (AnimationStorer.SaveCharacterHolder(dsCharacterList, characterHolder, imageToSave,
					studioName, projectName, groupName, characterName, typeName, -1))
				{
					success = true;

					if (importDlg.animationImportInfos.Count > 0)
					{
						try
						{
							// set up a unique character name for the new animation-character
							string	new_characterName = characterName + "_x";
							// The name is made unique within the same studio, project and group,
							// as in the SMD path.
							ArrayList	existingAnimationCharacterNames = new ArrayList(); 
							foreach (DataRow eachRow in dsCharacterList.Tables["CharacterTable"].Rows)
							{
								if ((string)eachRow["StudioName"] == studioName &&
									(string)eachRow["ProjectName"] == projectName &&
									(string)eachRow["GroupName"] == groupName)
								{
									existingAnimationCharacterNames.Add((string)eachRow["Name"]);
								}
							}
							new_characterName = My3DUtil.GetUniqueName(existingAnimationCharacterNames, new_characterName);

							// create an animation character							
								Character	animationCharacter = CreateAnimationCharacter(graphicWindow, 
									characterHolder, dsCharacterList, studioName, projectName,
									groupName, new_characterName);

								if (animationCharacter != null)
								{
									#region 3 ... now build link between particle character with animation character

									// Keys are the imported character's frames and values are the
									// animation character's frames. Poses are read from the keys
									// and written to the values.
									Hashtable	frame_frame_table = 
										BuildFrameLinkTableBTWTwoIdeticalCharacters(
										characterHolder.CharacterObject, animationCharacter);

									#endregion 3 ... now build link between particle character with animation character

									#region 4 ... import md5 animation

									// answer import dialog parameter
									for (int	i = 0; i < importDlg.animationImportInfos.Count; i ++)
									{
										// A failing animation file is skipped, with a message only
										// in debug mode, and the next one is tried.
										try
										{
											MD5AnimationImportInfo	animationImportInfo = 
												(MD5AnimationImportInfo)importDlg.animationImportInfos[i];

											// set skin back to initial position
											obj_md5.RestoreFrameMatrixToOriginalValues();

											// read md5 obj
											Object_md5Anim	obj_md5_anim = 
												new Object_md5Anim(animationImportInfo.fileName, 
												false, obj_md5.HierarchList);

											// check hierarchical as an identical character 
											int[]	original_frameHierachIndexTable = obj_md5.HierarchList;
											// The animation reader is built from the mesh's own
											// HierarchList, and only that list is compared. Any
											// difference in length or value skips the file without
											// a message.
											int[]	animation_frameHierachIndexTable = obj_md5_anim.HierarchList;

											bool	identical = false;

											// equations
											if (original_frameHierachIndexTable != null && 
												animation_frameHierachIndexTable != null && 
												original_frameHierachIndexTable.Length == animation_frameHierachIndexTable.Length)
											{
												identical = true;

												for (int	kk = 0; kk < original_frameHierachIndexTable.Length; kk ++)
												{
													if (original_frameHierachIndexTable[kk] != 
														animation_frameHierachIndexTable[kk])
													{
														identical = false;

														break;
													}
												}
											}

											
											// Both NumFrames and FrameRate must be positive, which
											// keeps the length calculation below from dividing by
											// zero.
											if (identical && obj_md5_anim.NumFrames > 0 &&
												obj_md5_anim.FrameRate > 0)
											{
												// Originally, the time, in seconds, between each frame is 1/framerate.
												// check out the final destination time-length between input animation
												float	finalDestinationTimeLength = 
													((float)obj_md5_anim.NumFrames - 1)/ obj_md5_anim.FrameRate;

												// check out the velocity between an animation frame and a user-defined frame
												float	timeScaleToSeconds = 0.1f;
												// With NumFrames 31 and FrameRate 30, the length is
												// 30/30 = 1.0 s, and scaleToLength 10 gives 0.1 s
												// per step. A scaleToLength of 0 keeps the default
												// 0.1.
												if (animationImportInfo.scaleToLength != 0)
												{
													timeScaleToSeconds = finalDestinationTimeLength / (animationImportInfo.scaleToLength);
												}

												// check it
												if (timeScaleToSeconds == 0f)
												{
													// A single-frame file gives a length of 0 and
													// therefore a step of 0, so it falls back to 0.1
													// here.
													timeScaleToSeconds = 0.1f;
												}

												// set up an action to store animation information
												// result of animation
												BoneAction	actionForAnimationCharacter = 
													CreateBoneAction(animationCharacter, 
													timeScaleToSeconds);

												// mark all bones in root as non-compatible
												foreach (FrameDerived	frame in frame_frame_table.Values)
												{
													// Every target bone is flagged at first. Only bones
													// marked as animated in the MD5 file are unflagged
													// and get steps after sample 0.
													frame.generalFlag = true;
												}

												// mark all bones that animated
												bool[]	animStateFrames = obj_md5_anim.frameAnimateds;
												// frameAnimateds is indexed by bone index, the same
												// key used by the model's boneIndex_frame_table.
												for (int	ii = 0; ii < animStateFrames.Length; ii ++)
												{
													if (animStateFrames[ii])
													{
														FrameDerived	frameInMD5 = 
															(FrameDerived)obj_md5.boneIndex_frame_table[ii];

														if (frameInMD5 != null)
														{
															FrameDerived	frameInAnimatedMD5 = 
																(FrameDerived)frame_frame_table[frameInMD5];

															if (frameInAnimatedMD5 != null)
															{
																frameInAnimatedMD5.generalFlag = false;
															}
														}
													}
												}

												// iterate whole animation time
												for (int	ii = 0; ii < animationImportInfo.scaleToLength + 1; ii ++)
												{
													// update relative animation_transformationMatrices
													float	adjustedTimeVal;
													if (animationImportInfo.scaleToLength == 0)
													{
														adjustedTimeVal = 0;
													}
													else
													{
														// The time is a frame index, not seconds. For
														// example, NumFrames 31 and scaleToLength 10 give 0,
														// 3, …, 30. With scaleToLength 4 the values are 0,
														// 7.5, 15, 22.5 and 30, so SetPose is given
														// fractional frames.
														adjustedTimeVal =  
															((float)ii * ((float)obj_md5_anim.NumFrames - 1)) / 
															animationImportInfo.scaleToLength;
													}

													// The animation returns a matrix array for the
													// sampled time, and this is applied to the mesh
													// object so the frames hold that pose before they
													// are saved.
													Microsoft.DirectX.Matrix[]	pose = obj_md5_anim.SetPose(adjustedTimeVal);

													obj_md5.SetPose(pose);											

													// sets postion/rotation absolute values for each frame
													// store current object position/rotation into hashtable
													Hashtable	frameMatrixTable = new Hashtable();

													foreach (FrameDerived	frame in frame_frame_table.Keys)
													{
														// The unconverted matrices are saved so they can be
														// put back after the converted ones are copied.
														frameMatrixTable[frame] = frame.transformPrev;
													}

													// get convert matrix
													Matrix	convertMatrix = GetConvertMatrix(upAxisType);

													// convert to left-hand coordinates
													ConvertToLeftHandedSystem(characterHolder.CharacterObject, characterHolder, 
														convertMatrix);

													// move bonies' matrix to animationObject
													foreach (FrameDerived	frame in frame_frame_table.Keys)
													{
														FrameDerived	animationCharacterFrame = (FrameDerived)frame_frame_table[frame];

														if (animationCharacterFrame != null)
														{
															// Both matrix fields of the target frame get the
															// converted value, and its scale is copied too.
															animationCharacterFrame.TransformationMatrix = 
																animationCharacterFrame.transformPrev = frame.transformPrev;

															// set scale in matrix into animationCharacterFrame
															animationCharacterFrame.vScale = frame.vScale;
														}
													}

													// restore positions into hashtable
													// re-set position/rotations reversing ConvertToLeftHandedSystem() process.
													foreach (FrameDerived	frame in frameMatrixTable.Keys)
													{
														// Putting back the saved matrices lets the next
														// sample convert from the original pose instead of
														// one that is already converted.
														frame.transformPrev = frame.TransformationMatrix = 
															(Matrix)frameMatrixTable[frame];
													}
													
													foreach (FrameDerived	frame in frame_frame_table.Keys)
													{
														FrameDerived	animationCharacterFrame = (FrameDerived)frame_frame_table[frame];

														// Every linked frame gets a step at sample 0, and
														// after that only frames the MD5 file animates get
														// steps.
														if (ii == 0 || !animationCharacterFrame.generalFlag)
														{
															// now create an action-step
															// populate step info
															FrameActionStep		actionStepInfo = new FrameActionStep();

															FrameAction			existingFrameActions =
																(FrameAction)actionForAnimationCharacter.frameActionsHashtable
																[animationCharacterFrame];

															// The step records the sample index. The action
															// keeps the seconds-per-step value set when it was
															// created.
															actionStepInfo.timeScaleReading = ii;
															actionStepInfo.parent = existingFrameActions;

															// set actionStepInfo
															actionStepInfo.boneActionSettings = new BoneActionSettings();

															actionStepInfo.boneActionSettings.parentBoundaryAngle = 0;
															actionStepInfo.boneActionSettings.matrix = animationCharacterFrame.transformPrev;
															actionStepInfo.boneActionSettings.vScale = animationCharacterFrame.vScale; 

															// add action-step
															existingFrameActions.steps.Add(actionStepInfo);

															// generate bone pin infoBoneActionSettings into animation parts
															// generate pin info in animationCharacter
															if (ii == 0 && animationCharacterFrame.parentFrame == null)
															{
																// Only root frames are pinned at sample 0. Their
																// base matrix is the scale followed by the bone
																// matrix.
																actionStepInfo.isPinned = true;
																actionStepInfo.combinedToBaseMatrix =
																	new ReferenceMatrix(Matrix.Multiply(Matrix.Scaling(
																	actionStepInfo.boneActionSettings.vScale),
																	actionStepInfo.boneActionSettings.matrix));

																BoneAction.GeneratePinFrameInfo(actionForAnimationCharacter, 
																	animationCharacterFrame, 0);
															}
														}
													}
												}

												// order steps in frameActions
												foreach (FrameAction	frameAction in actionForAnimationCharacter.frameActionsHashtable.Values)
												{
													// Steps are sorted by time before saving, because
													// they are added frame by frame across the samples.
													frameAction.SortStepsByTime();
												}

												// output imported animations
												DataSet	individual_dsAnimationCharacter = 
													AnimationStorer.GetCharacterIndividualDataSet(
													animationCharacter.characterID);

												// save animation_group infos into db
												string	animationGroup = "Imported_Animations";
												// Names come from the dialog list index, so a
												// skipped file leaves a gap in the numbering.
												string	animationGroupName = "imported_animation_" + i.ToString();

												// The unique name is applied before the animation is
												// added to the character's collection.
												animationCharacter.characterName = new_characterName;

												AnimationSaveForm.AddAnimationIntoCharacterAnimationCollection(individual_dsAnimationCharacter,
													animationCharacter, graphicWindow, 0, actionForAnimationCharacter.secondsPerTimeScale,
													Guid.NewGuid().ToString(), animationGroupName, animationGroup);
											}
										}
										catch (System.Exception	ex)
										{
											// Per-file errors are shown only in debug mode.
											// Otherwise the file is skipped without a message.
											if (AbstractGraphicWindow.DebugingStatic)
											{
												MessageBox.Show(ex.ToString());
											}
										}
									}
									#endregion 4 ... import md5 animation
								}
						}
						catch (System.Exception	e)
						{
							// Setup errors stop every animation import, while the saved base
							// character and success = true remain.
							if (graphicWindow.Debuging)
							{
								MessageBox.Show(e.ToString());
							}

							MessageBox.Show("Failed to import animation.");
						}
					}
				}
			}
		}

		return	success;
	}

	/// <summary>
	/// Unlike the SMD check, there is no parent table to check here. The mesh is accepted if it has
	/// a hierarchy list and head frames.
	/// </summary>
	private Object_md5	ReadMD5Mesh(string fileName)
	{
		Object_md5	objMD5 = new Object_md5(fileName, this.graphicWindow);
		objMD5.Read();

		if (objMD5.HierarchList != null && objMD5.HasHeadFrames)
			return	objMD5;

		return	null;
	}

	private BaseCharacterHolder	ConvertMD5ObjectToCharacterHolder(Object_md5 obj_md5, string characterName,
		UpAxisType upAxisType)
	{
		return	obj_md5.BuildCharacterHolder(characterName, this.graphicWindow, upAxisType);
	}

	/// <summary>
	/// Does nothing when the window holds no characters. Otherwise it fills the static export info
	/// for a scene export in the given mode, shows the dialog, and clears the info once the dialog
	/// closes.
	/// </summary>
	public	void	SaveScene(bool modelingMode, string prodName)
	{
		if (	this.graphicWindow.containedCharacters.Count == 0)
		{
			return;
		}

		// A new ExportMiscInfo is made for each call, so no settings carry over from an earlier
		// export.
		ModelFormatConverter.Collada.exportMiscInfo = 
			new ModelFormatConverter.Collada.ExportMiscInfo();

		ModelFormatConverter.Collada.exportMiscInfo.prodName = prodName;
		ModelFormatConverter.Collada.exportMiscInfo.forSceneExporting = true;
		ModelFormatConverter.Collada.exportMiscInfo.modelingMode = modelingMode;

		// have user give a dialog for scenename and 
		SceneExportFormDerived	exportForm = new SceneExportFormDerived(this.graphicWindow, null);

		exportForm.ShowDialog();

		// Setting this back to null after the dialog means later code does not see scene-export
		// settings.
		ModelFormatConverter.Collada.exportMiscInfo = null;
	}

	/// <summary>
	/// Fills the static export info for a single-character export and builds the export data. It
	/// returns quietly on cancel, shows the export dialog when the holder and parameters are ready,
	/// and otherwise clears the info and throws a plain exception.
	/// </summary>
	public	void	ExportToCollada(bool productRegistered, string prodName, Form activatingForm, int characterID, string characterName,
			string studioName, string projectName, string groupName)
	{
		ModelFormatConverter.Collada.exportMiscInfo = 
			new ModelFormatConverter.Collada.ExportMiscInfo();

		ModelFormatConverter.Collada.exportMiscInfo.prodName = prodName;
		ModelFormatConverter.Collada.exportMiscInfo.forSceneExporting = false;
		ModelFormatConverter.Collada.exportMiscInfo.modelingMode = false;

		bool		restoreSkinPoseToInitialPose = false;

		BaseCharacterHolder	characterHolder = null;
		string			charaName;
		bool			paramReady = false;
		bool		canceled = false;

		// false is passed for restoring the skin to its initial pose, and characterHolder,
		// charaName, paramReady and canceled are all filled by this call.
		CreateExportingData(graphicWindow, false, activatingForm, characterID, characterName, null, restoreSkinPoseToInitialPose,
			out characterHolder, out charaName, out paramReady, out canceled);

		if (canceled)
		{
			// The static info is cleared on every exit, including this cancel path and the throw
			// at the end.
			ModelFormatConverter.Collada.exportMiscInfo = null;

			return;
		}

		if (characterHolder != null)
		{
			if (paramReady)
			{
				ColladaExportFormDerived	exportForm = new ColladaExportFormDerived(productRegistered, studioName, projectName,
					groupName, activatingForm, characterHolder, 
					this.graphicWindow, null);

				exportForm.ShowDialog();

				ModelFormatConverter.Collada.exportMiscInfo = null;

				return;
			}
		}

		ModelFormatConverter.Collada.exportMiscInfo = null;

		// This is reached when CreateExportingData returned no holder or parameters that are not
		// ready, and it is not a cancel.
		throw (new System.Exception());
	}

	/// <summary>
	/// Shows a .dae open dialog and reads the scene's characters, lights and ambient settings into
	/// the out parameters. canceled is true when the dialog is dismissed, the file cannot be read,
	/// or the scene is not a scene file or is for the other mode.
	/// </summary>
	public	void	LoadScene(bool currentlyInModelingMode,
		out bool canceled,
		out ArrayList	characterNames, 
		out ArrayList	characterIDs,
		out ArrayList	characterMeshIDs, 
		out ArrayList	characterMatrices, 
		out ArrayList	characterScales,
		out Color		ambientColor,
		out bool		ambientColorValid,
		out ArrayList		lightObjects,
		out bool		loadObjects,
		out bool		applyLights)
	{
		// Every out value is set to empty first, so callers get defined values on the cancel path
		// before GetSceneFileInfo replaces them.
		canceled = false;

		characterNames = new ArrayList();
		characterIDs = new ArrayList();
		characterMeshIDs = new ArrayList();
		characterMatrices = new ArrayList();
		characterScales = new ArrayList();
		ambientColor = Color.Empty;
		ambientColorValid = false;
		lightObjects = new ArrayList();
		loadObjects = false;
		applyLights = false;

		// using a special open file form
		MyOpenFileDialog	dlgOpenFile = new MyOpenFileDialog(graphicWindow, null, true, Application.StartupPath + @"\Media", "Collada dae files (*.dae)|*.dae", 
			MyOpenFileDialog.BrowseFilterType.All, false, false);
			
		if (dlgOpenFile.ShowDialog() == DialogResult.OK)
		{
			this.graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
			this.graphicWindow.Refresh3DEvironment(); // avoid music hanging;

			string	fileName = dlgOpenFile.FileName;
			// With XmlResolver set to null, the reader does not fetch external DTDs or entities
			// referenced by the file.
			XmlTextReader	colladaTextReader = new XmlTextReader(fileName);
			colladaTextReader.XmlResolver = null;

			Collada colladaObj = new Collada(fileName, graphicWindow);

			// This flag marks the read as a scene import, and it stays set only until the read
			// finishes at the cleanup below.
			Collada.importMiscInfo = new Collada.ImportMiscInfo();
			Collada.importMiscInfo.forSceneImporting = true;

			try
			{
				colladaObj.Read(colladaTextReader);

				bool	isAConvering3DSceneFile;
				bool	isForTheCorrespondingMode;

				colladaObj.GetSceneFileInfo(currentlyInModelingMode,
					out isAConvering3DSceneFile,
					out isForTheCorrespondingMode,

					out canceled, 
					out characterNames, 
					out characterIDs,
					out characterMeshIDs, 
					out characterMatrices, 
					out characterScales,
					out ambientColor,
					out ambientColorValid,
					out lightObjects,
					out loadObjects,
					out applyLights);

				// Not being a scene file is checked first. The mode check and its message only
				// apply to a valid scene file.
				if (!isAConvering3DSceneFile)
				{
					canceled = true;
					MessageBox.Show("The selected file is not a valid scene file.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else if (!isForTheCorrespondingMode)
				{
					canceled = true;
					
					if (currentlyInModelingMode)
					{
						MessageBox.Show("The selected scene file is not for modeling mode.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show("The selected scene file is not for animation mode.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
			catch (System.Exception e)
			{
				if (graphicWindow.Debuging)
				{
					MessageBox.Show(e.ToString());
				}
				// Any read or parse error is shown as an invalid scene file, with the full
				// exception shown only in debug mode.
				MessageBox.Show("The selected file is not a valid scene file.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);

				colladaObj = null;
				canceled = true;
			}

			// The static import info is cleared whether the read succeeded or failed, and the
			// reader is closed after that.
			Collada.importMiscInfo = null;

			colladaTextReader.Close();
		}
		else
		{
			// Closing the file dialog without choosing a file only sets canceled, and every list
			// stays empty.
			canceled = true;
		}
	}

	/// <summary>
	/// Parses the .dae file under a new static import info, then passes it to
	/// CreateCharacterFromColladaObject. A parse error shows a message and returns false. The
	/// reader is closed and the static info cleared in every case that returns.
	/// </summary>
	public bool	ImportCollada(Form initialForm, string fileName, string typeName, DataSet	dsCharacterList,
		string studioName, string projectName, string groupName, string characterName, 
		ArrayList existingCharacterNames)
	{
		XmlTextReader	colladaTextReader = new XmlTextReader(fileName);
		// External DTDs and entities are not resolved while the file is parsed.
		colladaTextReader.XmlResolver = null;

		Collada colladaObj = new Collada(fileName, graphicWindow);

		Collada.importMiscInfo = new Collada.ImportMiscInfo();

		try
		{
			colladaObj.Read(colladaTextReader);
		}
		catch (System.Exception e)
		{
			if (graphicWindow.Debuging)
			{
				MessageBox.Show(e.ToString());
			}

			MessageBox.Show("The selected file is not a valid .dae file.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);

			// Setting colladaObj to null is how a failed parse skips character creation below.
			colladaObj = null;
		}


		// The reader is closed before characters are made, because everything they need was parsed
		// into colladaObj.
		colladaTextReader.Close();

		bool	success = false;

		if (colladaObj != null)
		{
			if (this.CreateCharacterFromColladaObject(initialForm, colladaObj,
				typeName, dsCharacterList, studioName, projectName, groupName, characterName, existingCharacterNames))
			{
				success = true;
			}
		}

		// Clearing this after CreateCharacterFromColladaObject lets that method write the dialog's
		// options into the shared info first.
		Collada.importMiscInfo = null;

		return success;
	}

	/// <summary>
	/// Needs Collada.importMiscInfo to be non-null, since the dialog's choices are written into it
	/// before CreateCharacters reads the model. Both cursors are saved first and put back whether
	/// or not the dialog was confirmed.
	/// </summary>
	private bool	CreateCharacterFromColladaObject(Form initialForm, Collada colladaObj,
		string typeName, DataSet dsCharacterList, string studioName, string projectName, string groupName, string characterName, 
		ArrayList existingCharacterNames)
	{
		ColladaImportFormDerived	dialog = new ColladaImportFormDerived(colladaObj, this.graphicWindow, null);

		Cursor	graphicWindowMainFormCursor = this.graphicWindow.mainForm.Cursor;
		Cursor	activatinggFormCursor = initialForm.Cursor;

		bool	success = false;

		if (DialogResult.OK == dialog.ShowDialog())
		{
			// set-up importing information
			// bind_matrix
			Collada.importMiscInfo.usingBindMatrixForInitialPose = dialog.SkinBindPose;
			// The bind-pose, animation and V-flip choices must be stored before CreateCharacters
			// runs, because that is where the shared import info gets its values.
			Collada.importMiscInfo.importAnimation = dialog.ImportAnimation;
			Collada.importMiscInfo.flipTextureCoordV = dialog.FlipTextureCoordV;

			this.graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
			initialForm.Cursor = Cursors.WaitCursor;
			
			// The per-animation scale lengths from the dialog are passed straight to
			// CreateCharacters, and its result becomes the return value.
			success = colladaObj.CreateCharacters(graphicWindow, typeName, dsCharacterList,
			studioName, projectName, groupName, characterName, existingCharacterNames, dialog.scaleToLengths);
		}

		// The cursors saved before the dialog are put back here, undoing the wait cursor set
		// above.
		this.graphicWindow.mainForm.Cursor = graphicWindowMainFormCursor;
		initialForm.Cursor = activatinggFormCursor;
		
		return success;
	}
    }
}
