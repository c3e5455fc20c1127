/*
 * Keeps the characters shown by the animation play window: it releases devices and resources,
 * builds a camera matrix, and removes or adds characters through a dialog. AddCharacter copies
 * each current character's info and pose, hands the copies to AddCharacterForm, and on OK rebuilds
 * playSet through AddCharacterFromSetting. That method reuses a loaded character when its guid and
 * its animation list (guid and speed) match, and loads the others from data sets through
 * AnimationStorer. It then binds each bone action's focus and attach names to live frames.
 * Afterwards the saved poses are restored, the selection is found again by guid, and newly built
 * characters get default animations and are paused.
 */
namespace LanlaNor.AnimationPlay {
	using System;
	using System.Collections;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectInput;
	using Microsoft.DirectX.DirectSound;
	using System.Data;
	using LanlaNor.AnimationDesign;

	public partial class AnimationPlayGraphicWindow : LanlaNor.BaseGraphicWindow {

		/// <summary>
		/// Disposes the sound, jukebox, keyboard and mouse devices and sets each field to null, so
		/// a repeated call skips them and other code can test for null.
		/// </summary>
		protected override void DeleteDeviceObjects(object sender, EventArgs e) {
			if (soundDevice!=null)  {
				soundDevice.Dispose();
				soundDevice = null;
			}
			if (jukebox!=null) {
				jukebox.Dispose();
				jukebox = null;
			}
			if (keyBoardInputDevice!=null) {
				keyBoardInputDevice.Dispose();
				keyBoardInputDevice = null;
			}
			if (mouseInputDevice!=null) {
				mouseInputDevice.Dispose();
				mouseInputDevice = null;
			}
		}

		/// <summary>
		/// Disposes the floor and the play set before the base window, and the control panels after
		/// it.
		/// </summary>
		public override void Dispose() {
			if (floor!=null) floor.Dispose();
			if (playSet!=null) playSet.Dispose();
			base.Dispose();

			foreach ( BaseControl control in controlPanels ) control.Dispose();
		}

		/// <summary>
		/// Fills the rotation rows with an orthonormal basis: x is up × view, y is view × x, and z
		/// is the view direction. The fourth row keeps the look-at point from Matrix.Translation.
		/// For example, eye (0,0,-10), look-at (0,0,0) and up (0,1,0) give view (0,0,1), x (1,0,0)
		/// and y (0,1,0): an identity rotation at the origin. The up vector must not be parallel to
		/// the view direction, or the cross product is zero.
		/// </summary>
		private Matrix GetViewMatrix(Vector3 vEyePoint, Vector3 vLookAtPoint, Vector3 vEyeUpVector ) {
			// Get the z basis vector
			Vector3 vView = vLookAtPoint - vEyePoint;
			vView.Normalize();

			// Get the x basis vector
			Vector3 vCross = Vector3.Cross( vEyeUpVector, vView );
			// vUp needs no normalizing, because it is the cross of two perpendicular unit vectors.
			vCross.Normalize();

			// Get the y basis vector
			Vector3 vUp = Vector3.Cross( vView, vCross );
			
			Matrix mat = Matrix.Translation( vLookAtPoint );
			mat.M11 = vCross.X;
			mat.M12 = vCross.Y;
			mat.M13 = vCross.Z;

			mat.M21 = vUp.X;
			mat.M22 = vUp.Y;
			mat.M23 = vUp.Z;

			mat.M31 = vView.X;
			mat.M32 = vView.Y;
			mat.M33 = vView.Z;


			return mat;
		}

		/// <summary>
		/// Removes the selected character from playSet and rebuilds the list box names from what
		/// remains. It then unregisters and disposes the character's model and each engaged model.
		/// The selection always moves to the first remaining character, or to null, even when
		/// nothing was selected.
		/// </summary>
		void RemoveCharacter() {
			if (selectedCharacterObject!=null) {
				playSet.characters.Remove(selectedCharacterObject);
		
				ArrayList listContents = new ArrayList(); 
				foreach (CharacterObject playCharacter in playSet.characters) {
					listContents.Add(playCharacter.characterInfo.characterName);
				}
				objectListBox.SetContents(listContents);
					
				base.RemoveCharacter(selectedCharacterObject.characterInfo.character);
				selectedCharacterObject.characterInfo.character.Dispose();
				if (selectedCharacterObject.characterInfo.engageCharacterInfos!=null) {
					foreach (CharacterInfo engagedCharacterInfo in selectedCharacterObject.characterInfo.engageCharacterInfos) {
						base.RemoveCharacter(engagedCharacterInfo.character);
						engagedCharacterInfo.character.Dispose();
					}
				}
			}
			if (playSet.characters.Count>0) {
				SelectedCharacterObject = (CharacterObject)playSet.characters[0];
			} else {
				SelectedCharacterObject = null;
			}
		}

		/// <summary>
		/// The interface stays disabled from here until the last line, so no other input runs while
		/// the dialog and the rebuild are in progress.
		/// </summary>
		void AddCharacter() {
			InterfaceDisabled = true;

			//Backup
			ArrayList characterInfoBackup = new ArrayList();
			// Each live info and its copy get the character's current matrix and x scale. The live
			// value is used to restore the pose after the rebuild, and the copy carries the pose
			// into the dialog.
			foreach ( CharacterObject playCharacter in playSet.characters ) {
				MasterCharacterInfo characterInfo = playCharacter.characterInfo;
					
				MasterCharacterInfo oldCharacterInfo = (MasterCharacterInfo)characterInfo.Copy(true);
				characterInfo.startMatrix = characterInfo.character.Matrix;
				characterInfo.startScale = characterInfo.character.VScale.X;
				oldCharacterInfo.startMatrix = characterInfo.character.Matrix;
				oldCharacterInfo.startScale = characterInfo.character.VScale.X;
				characterInfoBackup.Add(oldCharacterInfo);
			}

			// The backup list was filled in the same order as playSet.characters, so the same
			// index picks matching live and copied infos.
			for (int characterIndex=0; characterIndex<playSet.characters.Count; characterIndex++) {
				MasterCharacterInfo characterInfo = ((CharacterObject)playSet.characters[characterIndex]).characterInfo;
				MasterCharacterInfo oldCharacterInfo = (MasterCharacterInfo)characterInfoBackup[characterIndex];

				if (characterInfo.animationInfos!=null) {
					ArrayList engageAniInfoList = new ArrayList();
					// Animations whose live info has no BoneAction (for example, ones whose action
					// failed to load) are left out of the copy. This assumes the copy's
					// animationInfos line up with the live ones by index.
					for (int i=0; i<characterInfo.animationInfos.Count; i++) {
						if (((AnimationInfo)characterInfo.animationInfos[i]).BoneAction==null) {
							engageAniInfoList.Add(oldCharacterInfo.animationInfos[i]);
						}
					}
					// The infos are collected first and removed afterwards, so the indexed scan
					// above is not disturbed.
					foreach (AnimationInfo engageAniInfo in engageAniInfoList) {
						oldCharacterInfo.animationInfos.Remove(engageAniInfo);
					}
				}
			}

			((AnimationPlayForm)mainForm).canRenderSwitch = false;

			// The dialog gets a fresh set that holds only the copies and the current set guid; the
			// live infos are not passed to it.
			AnimationPlaySet newPlaySet = new AnimationPlaySet();
			if (playSet!=null) newPlaySet.setGuid = playSet.animationPlaySetGuid;
			newPlaySet.characterInfos = characterInfoBackup;

			AddCharacterForm addCharacterForm = new AddCharacterForm(this, newPlaySet);

			ArrayList newCharacterObjects = new ArrayList();
			
			bool hasChanges = false;
			// The rebuild happens only on OK with a non-null result; otherwise hasChanges stays
			// false and the existing characters stay as they are.
			if (addCharacterForm.ShowDialog()==DialogResult.OK && addCharacterForm.playSet!=null) {
				// The guid is saved as a string because AddCharacterFromSetting creates new
				// CharacterObject instances, so the old reference cannot be matched.
				String previouslySelectedCharacterGuid = null;
				if (selectedCharacterObject!=null) {
					previouslySelectedCharacterGuid = selectedCharacterObject.characterInfo.guid.ToString();
				}

				FullRender(); //Ensure drawing is completed
				
				Cursor cursor = mainForm.Cursor;
				mainForm.Cursor = Cursors.WaitCursor;
				// Registered characters are cleared here. AddCharacterFromSetting registers both
				// reused and new ones again.
				ClearContainedCharacters();
				AddCharacterFromSetting(addCharacterForm, newCharacterObjects, out hasChanges);

				mainForm.Cursor = cursor;

				//Resume
				foreach (CharacterObject playCharacter in playSet.characters) {
					MasterCharacterInfo characterInfo = playCharacter.characterInfo;
					// A zero startScale skips the restore. Infos that passed through the backup
					// loop hold the x scale they had. The scale is applied uniformly on all three
					// axes, to both the character and its blending character.
					if (characterInfo.startScale!=0) {
						characterInfo.character.VScale = new Vector3(characterInfo.startScale, characterInfo.startScale, characterInfo.startScale);
						characterInfo.character.Matrix = characterInfo.startMatrix;
						characterInfo.character.UpdateFrameMatrices();

						characterInfo.character.animationBlendingCharacter.VScale = new Vector3(characterInfo.startScale, characterInfo.startScale, characterInfo.startScale);
						characterInfo.character.animationBlendingCharacter.Matrix = characterInfo.startMatrix;
						characterInfo.character.animationBlendingCharacter.UpdateFrameMatrices();
					}
				}

				// The previous selection is kept if its guid survived the rebuild; otherwise the
				// first character is selected, or null when none remain.
				if (playSet.characters.Count>0) {
					if (previouslySelectedCharacterGuid!=null) {
						CharacterObject foundChar = null;
						foreach ( CharacterObject playCharacter in playSet.characters) {
							if (playCharacter.characterInfo.guid.ToString()==previouslySelectedCharacterGuid) {
								foundChar = playCharacter;
								break;
							}
						}
						if (foundChar!=null) {
							SelectedCharacterObject = foundChar;
						} else {
							SelectedCharacterObject = (CharacterObject)playSet.characters[0];
						}
					} else {
						SelectedCharacterObject = (CharacterObject)playSet.characters[0];
					}
				} else {
					SelectedCharacterObject = null;
				}
			}
			// The render switch was turned off before the dialog and comes back on only when at
			// least one character exists.
			if (playSet.characters!=null && playSet.characters.Count>0) {
				((AnimationPlayForm)mainForm).canRenderSwitch = true;
			}
			// Any failure to reacquire the keyboard device is ignored.
			try {
				if (keyBoardInputDevice!=null) keyBoardInputDevice.Acquire();
			} catch {}
			SetAppTimeModifier(appTimeModifierForIndividualObject);
			// Only when the set changed do new characters get default animations. Then every
			// character is updated at the current time three times, and only the new characters
			// are paused.
			if (hasChanges) {
				foreach (CharacterObject playCharacter in newCharacterObjects) {
					playCharacter.characterInfo.SetDefaultAnimationInfo();
				}
				for (int i=0; i<3; i++) {
					foreach (CharacterObject playCharacter in playSet.characters) {
						playCharacter.characterInfo.UpdateAtCurrentTime(this, false);
					}
				}
				foreach (CharacterObject playCharacter in newCharacterObjects) {
					playCharacter.characterInfo.Pause();
				}

			}
			UpdateView();

			InterfaceDisabled = false;
		}

		/// <summary>
		/// Copies saved bone sizes onto the character's frames. For each frame it scans every
		/// FrameTable row with the same Name and sets freshScale, freshScaleLength and
		/// TransformMatrixPrev from the sixteen MatMrc columns. If several rows match, the last one
		/// wins, and frames without a row keep their values. The casts throw if a column holds
		/// DBNull or another type.
		/// </summary>
		void SetCharacterFrameBoneSize(LanlaNor.Character character, DataSet dsCharacter) {
			foreach (FrameDerived frame in character.allFrames) {
				foreach (DataRow row in dsCharacter.Tables["FrameTable"].Rows) {
					if ((String)row["Name"]==frame.Name) {
						frame.freshScale = (float)row["Scale"];
						frame.freshScaleLength = (float)row["ScaleLength"];
						Matrix matrix = Matrix.Identity;
						matrix.M11 = (float)row["MatM11"];
						matrix.M12 = (float)row["MatM12"];
						matrix.M13 = (float)row["MatM13"];
						matrix.M14 = (float)row["MatM14"];
						matrix.M21 = (float)row["MatM21"];
						matrix.M22 = (float)row["MatM22"];
						matrix.M23 = (float)row["MatM23"];
						matrix.M24 = (float)row["MatM24"];
						matrix.M31 = (float)row["MatM31"];
						matrix.M32 = (float)row["MatM32"];
						matrix.M33 = (float)row["MatM33"];
						matrix.M34 = (float)row["MatM34"];
						matrix.M41 = (float)row["MatM41"];
						matrix.M42 = (float)row["MatM42"];
						matrix.M43 = (float)row["MatM43"];
						matrix.M44 = (float)row["MatM44"];
						frame.TransformMatrixPrev = matrix;
					}
				}
			}
		}

		void AddCharacterFromSetting(AddCharacterForm form, ArrayList newCharacterObjects, out bool hasChanges) {
			// The old count is taken before playSet is replaced, so hasChanges can compare the
			// sizes at the end.
			int oldCount = playSet!=null ? playSet.characters.Count : 0;
			CharacterPlaySet oldPlaySet = playSet;
			playSet = new CharacterPlaySet();

			// When the form has no play set, the new set stays empty and the list box is not
			// refreshed.
			if (form.playSet!=null) {
				ArrayList listContents = new ArrayList(); 
				foreach (MasterCharacterInfo characterInfo in form.playSet.characterInfos) {
					playSet.characters.Add(new CharacterObject(characterInfo));
					listContents.Add(characterInfo.characterName);
				}
				objectListBox.SetContents(listContents);
				playSet.animationPlaySetGuid = form.playSet.setGuid;
			}

			DataSet dsCharacterList = form.dsCharacterList;
			DataSet dsEngagedAction = null;

			//Step 1: Build character
			for (int characterIndex=0; characterIndex<playSet.characters.Count; characterIndex++) {
				MasterCharacterInfo characterInfo = ((CharacterObject)playSet.characters[characterIndex]).characterInfo;

				bool reused = false;
				// The first old character with the same guid decides reuse. If the new info has
				// animations, the old one needs the same count, and each new (aniGuid, speed) pair
				// must consume a distinct equal old pair. For example, new {A@1, B@2} matches old
				// {B@2, A@1}, but old {A@1, A@1} leaves B and blocks reuse. If the new info has no
				// animations, the old one must have none either.
				if (oldPlaySet!=null) {
					MasterCharacterInfo foundInfo = null;

					foreach (CharacterObject playCharacter in oldPlaySet.characters) {
						if (playCharacter.characterInfo.guid==characterInfo.guid) {
							if (characterInfo.animationInfos!=null && characterInfo.animationInfos.Count>0) {
								if (playCharacter.characterInfo.animationInfos==null || characterInfo.animationInfos.Count!=playCharacter.characterInfo.animationInfos.Count) {
									break;
								}
								ArrayList aniGuidList = new ArrayList();
								ArrayList aniList = new ArrayList();
								foreach (AnimationInfo animationInfo in characterInfo.animationInfos) {
									aniGuidList.Add(animationInfo.aniGuid);
									aniList.Add(animationInfo);
								}
								foreach (AnimationInfo animationInfo in playCharacter.characterInfo.animationInfos) {
									for (int i=0; i<aniGuidList.Count; i++) {
										String aniGuid = (String)aniGuidList[i];
										AnimationInfo givenAniInfo = (AnimationInfo)aniList[i];
										if (aniGuid==animationInfo.aniGuid && givenAniInfo.speed==animationInfo.speed) {
											aniGuidList.RemoveAt(i);
											aniList.RemoveAt(i);
											break;
										}
									}
								}
								if (aniGuidList.Count!=0) {
									break;
								}
								foundInfo = playCharacter.characterInfo;
								break;
							}
							if (playCharacter.characterInfo.animationInfos!=null && playCharacter.characterInfo.animationInfos.Count!=0) {
								break;
							}
							foundInfo = playCharacter.characterInfo;
							break;
						}
					}
					// A reused character keeps its old animation infos, with their loaded bone
					// actions, but in the new order. Key, name and speed are taken from the
					// dialog's info.
					if (foundInfo!=null) {
						reused = true;
						if (foundInfo.animationInfos!=null) {
							MasterCharacterInfo newCharacterInfo = ((CharacterObject)playSet.characters[characterIndex]).characterInfo;
							ArrayList animationInfoList = new ArrayList();
							foreach (AnimationInfo animationInfo in foundInfo.animationInfos) {
								animationInfoList.Add(animationInfo);
							}
							foundInfo.animationInfos.Clear();
							foreach (MasterAnimationInfo animationInfo in newCharacterInfo.animationInfos) {
								foreach (MasterAnimationInfo backedUpAnimationInfo in animationInfoList) {
									if (backedUpAnimationInfo.aniGuid==animationInfo.aniGuid) {
										backedUpAnimationInfo.strKey = animationInfo.strKey;
										backedUpAnimationInfo.key = animationInfo.key;
										backedUpAnimationInfo.aniName = animationInfo.aniName;
										backedUpAnimationInfo.SetSpeed(animationInfo.speed);
										foundInfo.animationInfos.Add(backedUpAnimationInfo);
										break;
									}
								}
							}
						}
						// The name and the embedded-animation limit always come from the dialog's
						// info, even when the model is reused.
						foundInfo.characterName = ((CharacterObject)playSet.characters[characterIndex]).characterInfo.characterName;
						foundInfo.maxNumSimutaneousEmbededAnimations = ((CharacterObject)playSet.characters[characterIndex]).characterInfo.maxNumSimutaneousEmbededAnimations;
						// The reused info is removed from oldPlaySet so that the set disposed at
						// the end no longer holds it. It is re-registered because the caller
						// cleared the registered characters.
						playSet.characters[characterIndex] = new CharacterObject(foundInfo);
						foreach (CharacterObject playCharacter in oldPlaySet.characters) {
							if (playCharacter.characterInfo==foundInfo) {
								oldPlaySet.characters.Remove(playCharacter);
								break;
							}
						}
						this.AddCharacter(foundInfo.character);
						if (foundInfo.engageCharacterInfos!=null) {
							foreach (CharacterInfo engagedCharacterInfo in foundInfo.engageCharacterInfos) {
								AddCharacter(engagedCharacterInfo.character);
							}
						}
						continue;
					}
				}
				// This is reached only when no reuse happened, since the reuse branch ends with
				// continue.
				if (!reused) {
					newCharacterObjects.Add(playSet.characters[characterIndex]);
				}

				// An unknown characterGuid leaves the ID at -1. The character then stays null and
				// is dropped in the cleanup below.
				int characterID = -1;
				foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows) {
					if ((String)row["GUID"]==characterInfo.characterGuid) {
						characterID = (int)row["ID"];
						break;
					}
				}
				if (characterID!=-1) {
					DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
					if (dsCharacter!=null) {
						int meshID = -1;
						float inputMeshPaletteEntriesModifier = 0;
						foreach (DataRow row in dsCharacter.Tables["CharacterMeshTable"].Rows) {
							if ((String)row["GUID"]==characterInfo.meshGuid) {
								meshID = (int)row["ID"];
								inputMeshPaletteEntriesModifier = (float)row["meshPaletteEntriesModifier"];
								break;
							}
						}
						// If no mesh matches meshGuid, the first mesh row is used. With no mesh
						// rows at all, no character is built.
						if (meshID==-1) {
							if (dsCharacter.Tables["CharacterMeshTable"].Rows.Count>0) {
								DataRow row = dsCharacter.Tables["CharacterMeshTable"].Rows[0];
								meshID = (int)row["ID"];
								inputMeshPaletteEntriesModifier = (float)row["meshPaletteEntriesModifier"];
							}
						}

						if (meshID!=-1) {
							try {
								// If a character of the same generic type already exists, it is
								// passed to CreateCharacter. The short-circuit then skips
								// InitializeCharacter and the bone sizing. If initialization
								// returns false, the model is never assigned, and the character is
								// dropped later.
								LanlaNor.Character sameCharacter = FindSameGenericTypeCharacter(characterID, meshID, inputMeshPaletteEntriesModifier, null);
								LanlaNor.Character newCharacter = AnimationStorer.CreateCharacter(dsCharacterList, sameCharacter, false, false, characterID, meshID, this, dsCharacter);
								if (sameCharacter!=null || newCharacter.InitializeCharacter(device)) {
									if (sameCharacter==null) {
										SetCharacterFrameBoneSize(newCharacter, dsCharacter);
									}
									// The blending character is created before positioning, so the
									// ground position at the origin can be copied across to it.
									newCharacter.isLeadCharacter = true;
									newCharacter.CreateAnimationBlendingCharacter(true);
									newCharacter.SetOnGroundPosition(Vector3.Empty);
									newCharacter.TransplantPositionAndFramePositionsToBlendingCharacter();
									AddCharacter(newCharacter);
									characterInfo.character = newCharacter;

									ArrayList animationInfoList = characterInfo.animationInfos;
									// Each animation is matched to an ActionTable row by aniGuid.
									// Animations with no row keep no BoneAction.
									foreach (MasterAnimationInfo mainAnimationInfo in animationInfoList) {
										int actionID = -1;
										foreach (DataRow row in dsCharacter.Tables["ActionTable"].Rows) {
											if ((String)row["GUID"]==mainAnimationInfo.aniGuid) {
												actionID = (int)row["ID"];
												break;
											}
										}
										if (actionID!=-1) {
											try {
												mainAnimationInfo.isPrimaryAnimation = true;
												mainAnimationInfo.BoneAction = AnimationStorer.CreacteBoneActionFromDataSet(dsCharacterList, dsCharacter, newCharacter, actionID, this, soundManager, null, false, false);
												ArrayList characterList;
												ArrayList iconNameList;
												ArrayList enganeAniInfoList;
												// The engage data set is loaded at most once per
												// call. The main action and all its slave actions
												// share the largest MaxActionKeyTime; for example,
												// main 120 with slaves 90 and 150 gives 150 to all
												// three.
												if (mainAnimationInfo.BoneAction.type==BoneAction.Type.Engaged) {
													if (dsEngagedAction==null) {
														dsEngagedAction = AnimationStorer.GetEngageActionDataSet();
													}
													CreateEngagedCharacterAndAnimationInfos(characterInfo, (MainAnimationInfo)mainAnimationInfo, dsCharacterList, dsEngagedAction, out characterList, out iconNameList, out enganeAniInfoList);
													int maxActionKeyTime = mainAnimationInfo.BoneAction.MaxActionKeyTime;
													foreach (SlaveAnimationInfo slaveAnimationInfo in ((MainAnimationInfo)mainAnimationInfo).engageAnimationInfos) {
														if (slaveAnimationInfo.BoneAction.MaxActionKeyTime>maxActionKeyTime) {
															maxActionKeyTime = slaveAnimationInfo.BoneAction.MaxActionKeyTime;
														}
													}
													mainAnimationInfo.maxActionKeyTime = maxActionKeyTime;
													foreach (SlaveAnimationInfo slaveAnimationInfo in ((MainAnimationInfo)mainAnimationInfo).engageAnimationInfos) {
														slaveAnimationInfo.maxActionKeyTime = maxActionKeyTime;
													}
												} else {
													// A plain action resolves names only against its own
													// character, under the action's character name.
													characterList = new ArrayList();
													iconNameList = new ArrayList();
													enganeAniInfoList = new ArrayList();
													characterList.Add(mainAnimationInfo.characterInfo.character);
													iconNameList.Add(mainAnimationInfo.BoneAction.characterName);
													enganeAniInfoList.Add(mainAnimationInfo);
													mainAnimationInfo.maxActionKeyTime = mainAnimationInfo.BoneAction.MaxActionKeyTime;
												}
												// Speed is applied again after maxActionKeyTime has
												// been set.
												mainAnimationInfo.SetSpeed(mainAnimationInfo.speed);
												// iconNameList and characterList are parallel, so a
												// name's index picks its character. Each focus or
												// attach name is looked up there and turned into a
												// frame reference. The names are then cleared
												// whether or not a match was found.
												foreach (AnimationInfo animationInfo in enganeAniInfoList) {
													foreach (FrameAction frameAction in animationInfo.BoneAction.frameActionsHashtable.Values) {
														foreach (FrameActionStep frameActionStep in frameAction.steps) {
															if (frameActionStep.focusingFrameName!=null) {
																int itemIndex=-1;
																for (int i=0; i<iconNameList.Count; i++) {
																	if ((String)iconNameList[i]==frameActionStep.focusingCharacterName) {
																		itemIndex = i;
																		break;
																	}
																}
																if (itemIndex!=-1) {
																	frameActionStep.focusingFrame = ((LanlaNor.Character)characterList[itemIndex]).GetFrame(frameActionStep.focusingFrameName);
																}
																frameActionStep.focusingCharacterName = null;
																frameActionStep.focusingFrameName = null;
															}
															if (frameActionStep.attachingInfo!=null) {
																if (frameActionStep.attachingInfo.attachingCharacterName!=null) {
																	int itemIndex=-1;
																	for (int i=0; i<iconNameList.Count; i++) {
																		if ((String)iconNameList[i]==frameActionStep.attachingInfo.attachingCharacterName) {
																			itemIndex = i;
																			break;
																		}
																	}
																	if (itemIndex!=-1) {
																		frameActionStep.attachingInfo.attachingFrame = ((LanlaNor.Character)characterList[itemIndex]).GetFrame(frameActionStep.attachingInfo.attchingFrameName);
																	}

																} else if (frameActionStep.attachingInfo.attachingCurveCharacterName!=null) {
																	for (int i=0; i<iconNameList.Count; i++) {
																		if ((String)iconNameList[i]==frameActionStep.attachingInfo.attachingCurveCharacterName) {
																			if (!(characterList[i] is CurveCharacter)) {
																				break;
																			}
																			frameActionStep.attachingInfo.attachingCurveCharacter = (CurveCharacter)characterList[i];
																			break;
																		}
																	}
																}
																frameActionStep.attachingInfo.attachingCharacterName = null;
																frameActionStep.attachingInfo.attchingFrameName = null;
																frameActionStep.attachingInfo.attachingCurveCharacterName = null;
															}
														}
													}
												}
											} catch (System.Exception) {
												// A failed action leaves the character loaded but
												// clears this animation's BoneAction and engage
												// infos. The next AddCharacter then drops that
												// animation from its copy.
												mainAnimationInfo.BoneAction = null;
												if (mainAnimationInfo is MainAnimationInfo) {
													((MainAnimationInfo)mainAnimationInfo).engageAnimationInfos = null;
												}
											}
										}
									}
								}
							} catch (System.Exception) {
								// Any failure while building the character leaves its model null,
								// which marks it for removal below.
								characterInfo.character = null;
							}
						}
					}
				}
			}
			//Remove character info with emptty character
			ArrayList emptyCharacterInfoList = new ArrayList();
			// Removal is done in a second pass because the ArrayList cannot change while it is
			// being enumerated.
			foreach (CharacterObject playCharacter in playSet.characters) {
				if (playCharacter.characterInfo.character==null) {
					emptyCharacterInfoList.Add(playCharacter);
				}
			}
			foreach (CharacterObject playCharacter in emptyCharacterInfoList) {
				playSet.characters.Remove(playCharacter);
			}
			foreach (CharacterObject playCharacter in playSet.characters) {
				MasterCharacterInfo characterInfo = playCharacter.characterInfo;
				// Each engaged character is paired with the first hint that has the same
				// characterGuid and shares at least one aniGuid. That hint is then consumed so it
				// cannot pair twice. If the meshes differ, the engaged character's skin is changed
				// and its meshGuid is updated.
				if (characterInfo.hintEngageCharacterInfos!=null && characterInfo.hintEngageCharacterInfos.Count>0 && characterInfo.engageCharacterInfos!=null && characterInfo.engageCharacterInfos.Count>0) {
					ArrayList newEngageCharacterInfoList = new ArrayList();
					foreach (CharacterInfo engageCharacterInfo in characterInfo.hintEngageCharacterInfos) {
						newEngageCharacterInfoList.Add(engageCharacterInfo);
					}
					foreach (SlaveCharacterInfo engageCharacterInfo in characterInfo.engageCharacterInfos) {
						CharacterInfo foundEngagedCharacterInfo = null;
						foreach (CharacterInfo newEngagedCharacterInfo in newEngageCharacterInfoList) {
							if (engageCharacterInfo.characterGuid==newEngagedCharacterInfo.characterGuid) {
								foreach ( AnimationInfo engageAnimationInfo in engageCharacterInfo.animationInfos ) {
									foreach (AnimationInfo animationInfo in newEngagedCharacterInfo.animationInfos) {
										if (engageAnimationInfo.aniGuid==animationInfo.aniGuid) {
											foundEngagedCharacterInfo = newEngagedCharacterInfo;
											break;
										}
									}
									if (foundEngagedCharacterInfo!=null) break;
								}	
							}
							if (foundEngagedCharacterInfo!=null) break;
						}
						if (foundEngagedCharacterInfo!=null) {
							newEngageCharacterInfoList.Remove(foundEngagedCharacterInfo);
							if (engageCharacterInfo.meshGuid!=foundEngagedCharacterInfo.meshGuid) {
								AnimationStorer.ChangeCharacterSkin(engageCharacterInfo.character, foundEngagedCharacterInfo.meshGuid, -1, this);
								engageCharacterInfo.meshGuid = foundEngagedCharacterInfo.meshGuid;
							}
						}
					}
				}
			}
			// The hints are only needed for the pairing above, so they are cleared on every
			// character.
			foreach (CharacterObject playCharacter in playSet.characters) {
				playCharacter.characterInfo.hintEngageCharacterInfos = null;
			}

			// The old set now holds only characters that were not reused.
			if (oldPlaySet!=null && oldPlaySet.characters!=null) {
				oldPlaySet.Dispose();
			}
			// hasChanges is true when the count changed or any character was newly built. For
			// example, three old characters all reused give false, and removing one of them gives
			// 2≠3, which is true.
			int newCount = playSet!=null ? playSet.characters.Count : 0;
			hasChanges = ((newCount!=oldCount) || newCharacterObjects.Count>0);
		}
	}
}
