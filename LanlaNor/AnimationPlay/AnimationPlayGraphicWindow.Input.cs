/*
 * Handles user input for the animation playback window and builds the extra characters and
 * animations an engaged (multi-character) action needs. Mouse events go to the control panels and
 * the light manager, pick a character under the cursor while Ctrl is held, and choose the cursor
 * shape. A timer polls the DirectInput keyboard and turns key and button states into flags such as
 * turning, moving, changing, pausing and resuming. Other methods later read those flags and clear
 * the one-shot ones. CreateEngagedCharacterAndAnimationInfos finds or creates the slave characters
 * for an engage set, attaches their animations, and resolves each step's attach and
 * string-constraint frames by name.
 */
namespace LanlaNor.AnimationPlay
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Windows.Forms;
	using Microsoft.DirectX;
	using Microsoft.DirectX.DirectInput;

	using BoneAction = LanlaNor.BoneAction;

	public partial class AnimationPlayGraphicWindow : LanlaNor.BaseGraphicWindow
	{
		/// <summary>
		/// Orders character objects by their perpendicular distance from a ray given by a point and
		/// a direction, nearest first. For a unit direction (0,0,1) and a character at offset
		/// (3,4,10) from the point, the along-ray part (0,0,10) is removed, which leaves (3,4,0)
		/// with length 5.
		/// </summary>
		public class CharacterObjectCharacterDistanceToScreenSortClass: IComparer
		{
			/// <summary>
			/// Ray origin and direction used by every comparison; the direction is kept at unit
			/// length.
			/// </summary>
			Vector3 vProjectPt, projectDir;
			public CharacterObjectCharacterDistanceToScreenSortClass(Vector3 vProjectPt,Vector3 projectDir)
			{
				this.vProjectPt=vProjectPt;
				this.projectDir=projectDir;
				// Normalizing is required because the projection below uses Dot(v,dir)*dir, which
				// only removes the along-ray component when dir has length 1.
				this.projectDir.Normalize();
			}
			public int Compare( Object left, Object right)
			{
				Character leftChar=((CharacterObject)left).characterInfo.character, rightChar=((CharacterObject)right).characterInfo.character;

				Vector3 dirFromProjectPtToLeft=leftChar.Position-vProjectPt;
				Vector3 dirFromProjectPtToRight=rightChar.Position-vProjectPt;

				// Removing the component along the ray leaves the perpendicular offset, so its
				// length is the distance from the ray itself, not from the ray origin.
				Vector3 leftCharToScreenVec=dirFromProjectPtToLeft-Vector3.Dot(dirFromProjectPtToLeft,projectDir)*projectDir;
				Vector3 rightCharToScreenVec=dirFromProjectPtToRight-Vector3.Dot(dirFromProjectPtToRight,projectDir)*projectDir;

				float leftDistanceToScreen=leftCharToScreenVec.Length();
				float rightDistanceToScreen=rightCharToScreenVec.Length();

				float leftDistanceToProjectPt=dirFromProjectPtToLeft.Length();
				float rightDistanceToProjectPt=dirFromProjectPtToRight.Length();

				// Exact ties return 0, and ArrayList.Sort is not stable, so tied characters can
				// end up in either order.
				if (leftDistanceToScreen==rightDistanceToScreen) 
					return 0;
				return (leftDistanceToScreen<rightDistanceToScreen?-1:1);
			}
		}

		/// <summary>
		/// Fills three lists for one engaged action. engagingCharacters and
		/// engagingCharacterActionNames stay index-aligned, with the main character and its
		/// action's character name at index 0; engagingAnimations starts with the main animation,
		/// followed by its slave animations. Each SetTable row with the action's engageID adds one
		/// slave character and animation, unless the row names the main character. Slave characters
		/// are reused when possible and otherwise created and registered. After that, the attach
		/// names in every step are resolved to frames of those characters.
		/// </summary>
		private void CreateEngagedCharacterAndAnimationInfos(CharacterInfo characterInfo,MainAnimationInfo animationInfo,DataSet dsCharacterList, DataSet dsEngage,out ArrayList engagingCharacters, out ArrayList engagingCharacterActionNames, out ArrayList engagingAnimations)
		{
			#region collect necessary engaged character characterInfo
			engagingCharacters=new ArrayList();
			engagingCharacters.Add(characterInfo.character);
			engagingCharacterActionNames=new ArrayList();
			engagingCharacterActionNames.Add(animationInfo.BoneAction.characterName);

			// Starting from null means engageAnimationInfos ends up holding only the slaves
			// created by this call; it stays null when no row matches.
			animationInfo.engageAnimationInfos=null;		// clear it for safety

			// A shallow copy is used so a reused slave can be removed from the candidates. Two
			// rows with the same character and mesh then get separate slaves, and
			// characterInfo.engageCharacterInfos itself is left intact.
			ArrayList engageCharacterInfosClone=null;
			if (characterInfo.engageCharacterInfos!=null)
			{
				engageCharacterInfosClone=new ArrayList();
				foreach(SlaveCharacterInfo engageCharacterInfo in characterInfo.engageCharacterInfos)
				{
					engageCharacterInfosClone.Add(engageCharacterInfo);
				}
			}

			foreach(DataRow dataRow in dsEngage.Tables["SetTable"].Rows)
			{
				if (animationInfo.BoneAction.engageID==(int)dataRow["EngageID"])
				{
					int idOfCharacterInSetTable=(int)dataRow["CharacterID"];
					int idOfActionInSetTable=(int)dataRow["ActionID"];

					// Rows naming the main character are skipped because that character already
					// sits at index 0 of the lists.
					if ((string)dataRow["CharacterName"]!=animationInfo.BoneAction.characterName)
					{
						DataSet dsOfChara=LanlaNor.AnimationDesign.AnimationStorer.GetCharacterIndividualDataSet(idOfCharacterInSetTable);

						#region find meshID and its entry modifier
						// If no action row matches, meshID stays -1 and entriesModifier stays 0,
						// and those values are passed on to the lookups and creation below.
						int meshID=-1;
						float entriesModifier=0;
						foreach (DataRow drAction in dsOfChara.Tables["ActionTable"].Rows)
						{
							if ((int)drAction["ID"]==idOfActionInSetTable)
							{
								meshID=(int)drAction["MeshID"];
								break;
							}
						}
						// This loop has no break, so when several mesh rows share the ID, the last
						// one supplies the modifier.
						foreach(DataRow drMesh in dsOfChara.Tables["CharacterMeshTable"].Rows)
						{
							if ((int)drMesh["ID"]==meshID)
							{
								entriesModifier=(float)drMesh["MeshPaletteEntriesModifier"];
							}
						}
						#endregion

						SlaveCharacterInfo slaveCharacterInfo=null;
						if (engageCharacterInfosClone!=null)
						{
							foreach(SlaveCharacterInfo scInfo in engageCharacterInfosClone)
							{
								// A reusable slave must match both character ID and mesh ID; a
								// slave with the same character but a different mesh is not
								// reused.
								if (scInfo.character.characterID==idOfCharacterInSetTable && scInfo.character.meshID==meshID)
								{
									slaveCharacterInfo=scInfo;
									// The foreach enumerator must not be advanced after the list
									// changes, so the break right after Remove is required.
									engageCharacterInfosClone.Remove(scInfo);
									break;
								}
							}
						}
						
						// When no slave could be reused, a new character is built, initialized if
						// needed, hidden, attached to the parent, given a blending instance and
						// added to the scene.
						if (slaveCharacterInfo==null)
						{
							// find same generic type character
							Character sameGenericTypeCharacter=FindSameGenericTypeCharacter(idOfCharacterInSetTable,meshID,entriesModifier,null);

							// create character
							Character character=LanlaNor.AnimationDesign.AnimationStorer.CreateCharacter(dsCharacterList,sameGenericTypeCharacter,false,false,idOfCharacterInSetTable,meshID,this,dsOfChara); 

							// Device initialization and bone sizing run only when no
							// same-generic-type character was found for this character ID, mesh
							// and modifier. A failed initialization throws an exception with no
							// message.
							if (sameGenericTypeCharacter==null)
							{
								if (!character.InitializeCharacter(device)) throw new Exception();
							}

							if (sameGenericTypeCharacter==null)
								SetCharacterFrameBoneSize(character,dsOfChara);

							// create identity
							slaveCharacterInfo=new SlaveCharacterInfo(string.Empty,character.characterGuid,character.meshGUID);
							// The back link to the main character info is what ties this slave to
							// its owner.
							slaveCharacterInfo.parentCharacterInfo=characterInfo;	

							// create character							
							slaveCharacterInfo.character=character;		//. create character object

							// New slave characters start hidden.
							slaveCharacterInfo.character.visible=false;

							if (characterInfo.engageCharacterInfos==null)
							{
								characterInfo.engageCharacterInfos=new ArrayList(); 
							}
							characterInfo.engageCharacterInfos.Add(slaveCharacterInfo);

							// create animation blending character instance
							character.CreateAnimationBlendingCharacter(false);
							// The ground position is set before copying positions to the blending
							// character, so the blending instance starts from the origin as well.
							character.SetOnGroundPosition(Vector3.Empty);
							character.TransplantPositionAndFramePositionsToBlendingCharacter();

							AddCharacter(character);
						}

						// create animation
						SlaveAnimationInfo slaveAnimationInfo=new SlaveAnimationInfo(slaveCharacterInfo,string.Empty,string.Empty,LanlaNor.BoneAction.Type.Engaged);

						if (animationInfo.engageAnimationInfos==null)
						{
							animationInfo.engageAnimationInfos=new ArrayList();
						}
						animationInfo.engageAnimationInfos.Add(slaveAnimationInfo);
						slaveAnimationInfo.parentAnimationInfo=(MainAnimationInfo)animationInfo;

						slaveCharacterInfo.animationInfos.Add(slaveAnimationInfo);				

						// The bone action is built for the slave's own character from that
						// character's dataset and the action ID in the set row. Its guid then
						// becomes the animation's guid.
						slaveAnimationInfo.BoneAction=LanlaNor.AnimationDesign.AnimationStorer.CreacteBoneActionFromDataSet(dsCharacterList,dsOfChara,slaveCharacterInfo.character,idOfActionInSetTable,this,soundManager,null,false,false);
						slaveAnimationInfo.aniGuid=slaveAnimationInfo.BoneAction.boneActionGuid;

						// necessary information of engaged character and their animation
						engagingCharacters.Add(slaveCharacterInfo.character);
						engagingCharacterActionNames.Add(slaveAnimationInfo.BoneAction.characterName);
					} 
				}
			}

			#endregion
			#region setting engaged attach character and it's frame as per frame attached so that all actions could be playbacked
			// This part only runs when at least one slave animation was created; otherwise
			// engagingAnimations holds just the main animation and no step is resolved.
			engagingAnimations=new ArrayList();
			engagingAnimations.Add(animationInfo);
			if (animationInfo.engageAnimationInfos!=null) 
			{
				foreach(AnimationInfo ani in animationInfo.engageAnimationInfos)
				{
					engagingAnimations.Add(ani);
				}

				// The main animation's steps are resolved here too, so it can attach to a slave
				// character as well as the reverse.
				foreach(AnimationInfo ani in engagingAnimations)
				{
					foreach(BoneActionStep step in ani.BoneAction.positionAction.steps)
					{
						// Only steps that name a character to attach to are processed.
						if (step.attachCharacterName!=null && step.attachCharacterName!=string.Empty)	// engage animation
						{

							// The lookup compares each step's attach name with the action
							// character names. The first match wins, so when names repeat, the
							// earliest character in the list is used.
							int indexOfAttachedCharacterInAge=-1;
							for(int x=0;x<engagingCharacterActionNames.Count;x++)
							{
								if ((string)engagingCharacterActionNames[x]==step.attachCharacterName) 
								{
									indexOfAttachedCharacterInAge=x;
									break;
								}
							}

							if (indexOfAttachedCharacterInAge!=-1)
							{
								// set attch frame
								step.frameAttachTo=((Character)engagingCharacters[indexOfAttachedCharacterInAge]).GetFrame(step.attachFrameName);

								// set string constraint frame
								if (step.stringConstraintStartFrameName!=null && step.stringConstraintEndFrameName!=null)
								{
									FrameDerived startFrame=((Character)engagingCharacters[indexOfAttachedCharacterInAge]).GetFrame(step.stringConstraintStartFrameName);
									FrameDerived endFrame=((Character)engagingCharacters[indexOfAttachedCharacterInAge]).GetFrame(step.stringConstraintEndFrameName);

									// release unnecessary data
									step.stringConstraintStartFrameName=null;
									step.stringConstraintEndFrameName=null;

									if (startFrame!=null && endFrame!=null)
									{
										// The chain is collected from the end frame upward through
										// parentFrame until the start frame is reached. If the
										// start frame is not an ancestor, the walk goes all the
										// way to the root. For a chain E→P→S the list becomes
										// [E,P,S].
										ArrayList strConstraintFrames=new ArrayList();
										strConstraintFrames.Add(endFrame);
										// When the start and end are the same frame, the chain
										// holds that single frame.
										if (endFrame!=startFrame)
										{
											for(FrameDerived frame=endFrame;frame.parentFrame!=null;frame=frame.parentFrame)
											{
												strConstraintFrames.Add(frame.parentFrame);

												// if parent is startFrame, then exit now, because frame tree should be made ended parenting startFrame
												if (frame.parentFrame==startFrame) break;
											}
										}

										// stringConstraintFrames[0] is startFrame and stringConstraintFrames[max] is endFrame
										step.stringConstraintFrames=new FrameDerived[strConstraintFrames.Count];
										// Reading the list backwards turns [E,P,S] into [S,P,E],
										// which puts the start frame first.
										for(int x=0;x<strConstraintFrames.Count;x++)
										{
											// reverse order, because we appended end first the starts during frame hierarchies
											step.stringConstraintFrames[x]=((FrameDerived)strConstraintFrames[strConstraintFrames.Count-1-x]);		
										}
									}
								}
							}

							// release unnecessary data
							step.attachCharacterName=null;
							step.attachFrameName=null;

						}
					}
				}
			}

			#endregion
		}

		/// <summary>
		/// Returns true while any manipulation button is held, or while any character still has
		/// queued animations and is not paused. It expects playSet.characters to be non-null.
		/// </summary>
		public bool IsPlayingAnimation()
		{
			if (objectManipulateManager.RotateCWBtnDown || objectManipulateManager.RotateCCWBtnDown ||
				objectManipulateManager.MoveUpBtnDown || objectManipulateManager.MoveDownBtnDown ||
				objectManipulateManager.MoveLeftBtnDown || objectManipulateManager.MoveRightBtnDown)
			{
				return true;
			}

			foreach(CharacterObject characterObject in playSet.characters)
			{
				if (characterObject.characterInfo.animationInfos.Count>0 && !characterObject.characterInfo.Paused)		// check playable animation remained
				{
					return true;
				}
			}

			return false;
		}

		#region Animation Control related
		/// <summary>
		/// Applies the key and play style last recorded by AnimationKeyBoardControl to the selected
		/// character only; without a selection it does nothing.
		/// </summary>
		void ChangeAnimation()
		{
			if (selectedCharacterObject!=null)
			{	// in change, must use PausingAfterSetSynchFrame, so send true as pausingAfterSetSynchFrame
				selectedCharacterObject.characterInfo.ChangeAnimation(currentPressedAnimationKey,selectedAnimationPlayStyle,true,true);
			}
		}

		/// <summary>
		/// Consumes one pending pause request per call. A single-character request takes priority,
		/// so when both flags are set, pause-all waits for the next call. The flag is cleared even
		/// when there is no selection.
		/// </summary>
		void PauseAnimation()
		{
			if (pausingAnimation)
			{
				if (selectedCharacterObject!=null)
				{
					selectedCharacterObject.characterInfo.Pause();	
				}
				pausingAnimation=false;
			}
			else if (pausingAllAnimations)
			{
				if (playSet!=null && playSet.characters!=null)
				{
					foreach (CharacterObject characterObject in playSet.characters)
					{
						characterObject.characterInfo.Pause();
					}
				}
				pausingAllAnimations=false;
			}
		}

		/// <summary>
		/// Mirrors PauseAnimation: a single-character resume is handled before a resume-all, and
		/// each flag is cleared once it has been handled.
		/// </summary>
		void ResumeAnimation()
		{
			if (resumingAnimation)
			{
				if (selectedCharacterObject!=null)
				{
					selectedCharacterObject.characterInfo.Resume();
				}
				resumingAnimation=false;
			}
			else if (resumingAllAnimations)
			{
				if (playSet!=null && playSet.characters!=null)
				{
					foreach (CharacterObject characterObject in playSet.characters)
					{
						characterObject.characterInfo.Resume();
					}
				}
				resumingAllAnimations=false;
			}
		}
		#endregion

		// pseurdo-object picking related
		private bool IsCursorOverControls(int x,int y)
		{
			// The point counts as over the controls as soon as any panel contains it.
			foreach (BaseControl baseControl in controlPanels)
			{
				if (baseControl.Contains(x,y)) return true;
			}
			return false;
		}

		/// <summary>
		/// Only changes the cursor while the right button is down, choosing it from the current
		/// navigation type. Otherwise, and for any type not listed, the current cursor stays.
		/// </summary>
		private void SetViewNavigationCursor()
		{
			if (selectedPresentTarget.cursorClerk.mouseRightBtnDown)
			{
				switch(selectedPresentTarget.viewNavigateType)
				{
					case ViewNavigateType.Pan:
					{
						RenderTarget.Cursor=this.panViewCursor;						
						break; 
					}
					case ViewNavigateType.Zoom:
					{
						RenderTarget.Cursor=this.zoomViewCursor;						
						break; 
					}
					case ViewNavigateType.SimpleRotate:
					{
						RenderTarget.Cursor=this.rotateViewCursor;
						break; 
					}
					case ViewNavigateType.AdvancedRotate:
					{
						RenderTarget.Cursor=this.adVanceRotateViewCursor;						
						break; 
					}
				}				
			}	// else do nothing
		}

		/// <summary>
		/// Chooses the cursor from the modifier keys, the mouse buttons and whether the point is
		/// over the controls. With Ctrl and Shift, the pick cursor shows over a highlighted
		/// character and the destination cursor shows elsewhere. Ctrl alone shows the pick cursor
		/// and Shift alone the destination cursor. A held right button always defers to the
		/// navigation cursor.
		/// </summary>
		private void SetCursor(int x,int y)
		{
			bool isCursorOverControls=IsCursorOverControls(x,y);
			bool leftMouseBtnDown=cursorClerk.mouseLeftBtnDown;
			bool rightMouseBtnDown=cursorClerk.mouseRightBtnDown;
			bool ctrlKeyDown=(bool)((AnimationPlayForm)mainForm).Key_Ctrl_Down;
			bool shiftKeyDown=(bool)((AnimationPlayForm)mainForm).Key_Shift_Down;

			if (!isCursorOverControls)
			{
				if (ctrlKeyDown || shiftKeyDown)
				{
					if (ctrlKeyDown)
					{
						if (shiftKeyDown)
						{
							#region when ctrlKeyDown && shiftKeyDown
							if (highlightedCharacterObject!=null)
							{
								if (!rightMouseBtnDown)
								{	// when mouse right button down, don't change cursor and do pan zoom rotate
									RenderTarget.Cursor=this.pickObjectCursor;
								}
								else
								{
									SetViewNavigationCursor();
								}
							}
							else
							{	// when cursor is not over character
								if (!rightMouseBtnDown)
								{	// when mouse right button down, don't change cursor and do pan zoom rotate
									if (leftMouseBtnDown)
									{	// when user drag mouse, start to press and drag ray intersects ground, set destination point
										Vector3 vDestPos;
										// While dragging with the left button, the destination
										// cursor shows only if the cursor ray hits the ground.
										if (cursorClerk.GetGroundPointFromScreenPoint(out vDestPos,true))
										{
											RenderTarget.Cursor=this.setDestPtCursor;
										}
										else SetViewNavigationCursor(); // no ground under cursor
									}
									else
									{
										RenderTarget.Cursor=this.setDestPtCursor;
									}
								}
								else
								{
									SetViewNavigationCursor();
								}
							}
							#endregion
						}
						else
						{
							#region when ctrlKeyDown
							if (!rightMouseBtnDown)
							{	// when mouse right button down, don't change cursor and do pan zoom rotate
								RenderTarget.Cursor=this.pickObjectCursor;
							}
							else
							{
								SetViewNavigationCursor();
							}
							#endregion
						}
					}
					else
					{
						#region when shiftKeyDown
						if (!rightMouseBtnDown)
						{	// when mouse right button down, don't change cursor and do pan zoom rotate
							if (leftMouseBtnDown)
							{	// when user drag mouse, start to press and drag ray intersects ground, set destination point
								Vector3 vDestPos;
								if (cursorClerk.GetGroundPointFromScreenPoint(out vDestPos,true))
								{
									RenderTarget.Cursor=this.setDestPtCursor;
								}
								else SetViewNavigationCursor(); // no ground under cursor
							}
							else
							{
								RenderTarget.Cursor=this.setDestPtCursor;
							}
						}
						else
						{
							SetViewNavigationCursor();
						}
						#endregion
					}
				}
				else	// when shiftKeyDown==false && ctrlKeyDown==false
				{
					if (rightMouseBtnDown || leftMouseBtnDown)
					{ // if mouse buttons down, display pan zoom rotate cursor until mouse left,right button released
						// canAdjustView is false after a left press on a character or after
						// setting a turning target, so the arrow shows instead of a navigation
						// cursor until the mouse is released.
						if (!cursorClerk.canAdjustView)
						{
							RenderTarget.Cursor=this.mouseUpCursor;
						}
						else
						{
                            SetViewNavigationCursor();
						}
					}
					else
					{ // else after mouse button up, display arrow
						RenderTarget.Cursor=this.mouseUpCursor;
					}
				}
			}
			else
			{
				// Over the controls, the include cursor shows only while an affect-all spot is
				// hovered.
				if (isCursorHoveringAffectAllSpot)
				{
					RenderTarget.Cursor=includeCursor;
				}
				else
				{
					RenderTarget.Cursor=mouseUpCursor;
				}
			}
		}
		#region - base override
		protected override void OnMouseEnter(object sender, System.EventArgs e) 
		{
			// While the interface is disabled, panels receive no enter event.
			if (interfaceDisabled) return;

			foreach(BaseControl baseControl in controlPanels) 
			{
				baseControl.OnMouseEnter(sender,e);
			}
		}

		protected override void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e) 
		{
			if (!interfaceDisabled)
			{
				foreach(BaseControl baseControl in controlPanels) 
				{
					baseControl.OnMouseUp(sender,e);
				}

				// Releasing a mouse button re-enables view adjustment, which was locked by a
				// character press or a turning-target press.
				cursorClerk.canAdjustView=true;

				lightManager.OnMouseUp (sender,e);
			}
						
			// The cursor and view are updated even while the interface is disabled.
			SetCursor(e.X,e.Y);
			UpdateView();
		}

		protected override void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e) 
		{	
			if (!interfaceDisabled)
			{
				foreach(BaseControl baseControl in controlPanels) 
				{
					baseControl.OnMouseDown(sender,e);
				}
			
				// A left press selects the highlighted character, unless a control unit is hovered
				// or that character is already selected.
				if (e.Button==System.Windows.Forms.MouseButtons.Left)
				{	// select the highlighted character
					if (!isCursorHoveringControlUnits && highlightedCharacterObject!=null
						&& (highlightedCharacterObject!=selectedCharacterObject))
					{
						SelectedCharacterObject=highlightedCharacterObject;				
					}
				}

				// A left press on a highlighted character locks view adjustment until mouse up, so
				// the drag does not also move the camera.
				if (highlightedCharacterObject!=null)
				{
					if (e.Button==System.Windows.Forms.MouseButtons.Left)
					{	
						cursorClerk.canAdjustView=false;
					}
				}
				else if (selectedCharacterObject!=null && (bool)(mainForm as AnimationPlayForm).Key_Shift_Down && cursorClerk.canAdjustView)
				{
					// With nothing highlighted, Shift plus a left press on the ground gives the
					// selected character a turning target at that ground point and locks view
					// adjustment.
					if (e.Button==System.Windows.Forms.MouseButtons.Left)
					{
						Vector3 vPoint;
						if (cursorClerk.GetGroundPointFromScreenPoint(out vPoint,true))
						{
							cursorClerk.canAdjustView=false;
							selectedCharacterObject.hasTurningTarget=true;
							selectedCharacterObject.vTurningTargetPoint=vPoint;
						}
					}
				}
				// mouse down action feedback to light panel
				lightManager.OnMouseDown (sender,e);

				UpdateView();
			}
			#region set cursor
			this.SetCursor(e.X,e.Y);
			#endregion
		}

		protected override void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e) 
		{
			if (!interfaceDisabled)
			{
				// With no button held, both hover flags are reset before the panels handle the
				// move.
				if ( e.Button==System.Windows.Forms.MouseButtons.None )
				{
					isCursorHoveringControlUnits=false;
					isCursorHoveringAffectAllSpot=false;
				}

				foreach(BaseControl baseControl in controlPanels) 
				{
					baseControl.OnMouseMove(sender,e);
				}

				#region update preseant position 
				// detect pseudo-object picking when ctrl key down and no mouse button down
				if (e.Button==System.Windows.Forms.MouseButtons.None)
				{
					// The highlight is cleared on every buttonless move and is only set again when
					// Ctrl is held and the cursor is not over control units.
					highlightedCharacterObject=null;
					if (playSet.characters!=null)
					{
						if (!isCursorHoveringControlUnits && (bool)(mainForm as AnimationPlayForm).Key_Ctrl_Down)
						{
							Vector3 projectPt;
							Vector3 projectDir;
							// The cursor is converted to a world-space point and direction, which
							// both the hit test and the sort use.
							cursorClerk.GetCursorPtAndDirInWorldSpace(out projectPt,out projectDir);			

							ArrayList characterObjects=new ArrayList();
							foreach(CharacterObject characterObject in playSet.characters)
							{
								if (characterObject.characterInfo.character.IsUnderCursor(float.MaxValue,projectPt,projectDir,1.0f))
								{
									characterObjects.Add(characterObject);
								}
							}

							if (characterObjects.Count>0)
							{
								// After sorting, the candidate closest to the cursor ray comes
								// first and becomes the highlight.
								characterObjects.Sort((IComparer)new CharacterObjectCharacterDistanceToScreenSortClass(projectPt,projectDir));
								this.highlightedCharacterObject=(CharacterObject)characterObjects[0];
							}
						}
					}
				}

				lightManager.OnMouseMove (sender,e);
				#endregion
				UpdateView();
			}

			// An expanded object list box triggers a redraw even while the interface is disabled.
			if (this.objectListBox.Expanded) 
			{
				UpdateView();
			}

			SetCursor(e.X,e.Y);
		}

		protected override void OnMouseLeave(object sender, System.EventArgs e) 
		{
			if (interfaceDisabled) return;

			foreach(BaseControl baseControl in controlPanels) 
			{
				baseControl.OnMouseLeave(sender,e);
			}

			UpdateView();
		}

		protected override void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e) 
		{
			UpdateView();
		}


		/// <summary>
		/// When viewing from an attached camera with a set camera setting, the new world-space view
		/// is stored in the character's holding space by applying the inverse of its holding
		/// matrix. The eye and look-at points get full coordinate transforms. The up vector uses
		/// TransformNormal, so translation does not affect it.
		/// </summary>
		protected override void OnViewParameterChanged(Vector3 vNewEyePoint, Vector3 vNewLookAtPoint, Vector3 vNewEyeUp)
		{
			if (viewFromAttachingCamera && selectedCharacterObject!=null &&
				selectedCharacterObject.characterInfo.character != null && 
				selectedCharacterObject.characterInfo.cameraSetting != null &&
				!selectedCharacterObject.characterInfo.cameraSetting.NotSet )
			{
				Matrix invertedAttachingMatrix=Matrix.Invert(GetCameraHoldingMatrix(selectedCharacterObject.characterInfo.character)); 

				selectedCharacterObject.characterInfo.cameraSetting.vEyePoint=Vector3.TransformCoordinate(vNewEyePoint,invertedAttachingMatrix);
				selectedCharacterObject.characterInfo.cameraSetting.vLookatPoint=Vector3.TransformCoordinate(vNewLookAtPoint,invertedAttachingMatrix);
				selectedCharacterObject.characterInfo.cameraSetting.vEyeUpVector=Vector3.TransformNormal(vNewEyeUp,invertedAttachingMatrix);
			}
			base.OnViewParameterChanged (vNewEyePoint, vNewLookAtPoint, vNewEyeUp);
		}

		#endregion - base override
		/// <summary>
		/// Polls the keyboard only while the main form has focus. If reading the state fails, the
		/// device is acquired again and read once more; a second failure or a null device skips
		/// this tick.
		/// </summary>
		private void GrabData_Tick(object sender, System.EventArgs e)
		{
			if (!mainForm.ContainsFocus) return;

			KeyboardState keyboardState;
			try
			{
				keyboardState=keyBoardInputDevice.GetCurrentKeyboardState();
			}
			catch
			{
				if (keyBoardInputDevice!=null)
				{
					try
					{
						keyBoardInputDevice.Acquire();
						keyboardState=keyBoardInputDevice.GetCurrentKeyboardState();
					}
					catch{ return;}
				}
				else 
				{	return;
				}
			}

			// Animation Rotation & Movement
			AnimationKeyBoardControl(keyboardState);
			// M switches the jukebox on and off.
			MusicKeyBoardControl(keyboardState);
		}

		private void AnimationKeyBoardControl(KeyboardState keyBoardState)
		{	// checking animation mode by keyboard
			// The weight is the pressed digit divided by 5: 1 gives 0.2, 5 gives 1.0, and 0 gives
			// 2.0. When several digits are held, the lowest listed one wins. With no digit held,
			// the weight is 1.0.
			float animationManipulationSteps=5.0f;
			if (keyBoardState[Key.D1] || keyBoardState[Key.NumPad1]) 
			{
				this.animationManupulateWeight=1.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D2]  || keyBoardState[Key.NumPad2]) 
			{
				this.animationManupulateWeight=2.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D3]  || keyBoardState[Key.NumPad3]) 
			{
				this.animationManupulateWeight=3.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D4]  || keyBoardState[Key.NumPad4]) 
			{
				this.animationManupulateWeight=4.0f/animationManipulationSteps;
			}
			else  if (keyBoardState[Key.D5]  || keyBoardState[Key.NumPad5]) 
			{
				this.animationManupulateWeight=5.0f/animationManipulationSteps;
			}
			else  if (keyBoardState[Key.D6]  || keyBoardState[Key.NumPad6]) 
			{
				this.animationManupulateWeight=6.0f/animationManipulationSteps;
			}
			else  if (keyBoardState[Key.D7]  || keyBoardState[Key.NumPad7]) 
			{
				this.animationManupulateWeight=7.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D8]  || keyBoardState[Key.NumPad8]) 
			{
				this.animationManupulateWeight=8.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D9]  || keyBoardState[Key.NumPad9]) 
			{
				this.animationManupulateWeight=9.0f/animationManipulationSteps;
			}
			else if (keyBoardState[Key.D0]  || keyBoardState[Key.NumPad0]) 
			{
				this.animationManupulateWeight=10.0f/animationManipulationSteps;
			}
			else
			{
				this.animationManupulateWeight=1.0f;
			}

			#region manipulate animation control by button and keyboard
			// Each movement flag records appTime only on the tick it turns on. The saved time
			// therefore marks when the hold started, and it is not refreshed while the key stays
			// down.
			if (objectManipulateManager.RotateCWBtnDown || keyBoardState[Key.RightArrow])
			{
				if (!turningAnimationCW) // if turningAnimationCW isToggled(true return) set turningAnimationCW true, the measure starts
				{
					turningAnimationCW = true;
					turningAnimationCWTimeSave=appTime; // get actual time

				}
			}
			else turningAnimationCW=false;

			if (objectManipulateManager.RotateCCWBtnDown ||  keyBoardState[Key.LeftArrow])
			{
				if (!turningAnimationCCW)					// if turningAnimationCCW isToggled(true return) set turningAnimationCCW true, the measure starts
				{
					turningAnimationCCW = true;
					turningAnimationCCWTimeSave=appTime;				// get actual time
				}
			}
			else  turningAnimationCCW=false;	// turningAnimationCCW false, measurement stopped

			#region up/down movement
			// Both direction modes are taken from the mouse state on every tick. The up and down
			// arrow keys can then force world up-down movement, while the on-screen buttons
			// cannot.
			movingAnimationInScreenDirection=objectManipulateManager.LeftMouseDown;
			movingAnimationInWorldUpDownDirection=objectManipulateManager.MiddleMouseDown;

			if (objectManipulateManager.MoveUpBtnDown || keyBoardState[Key.UpArrow])
			{
				if (keyBoardState[Key.UpArrow]) 
				{
					movingAnimationInWorldUpDownDirection=true;
				}
				if (!movingAnimationUp)						// if movingAnimationUp isToggled(true return) set movingAnimationUp true, the measure starts
				{
					movingAnimationUp = true;
					moveAnimationUpTimeSave=appTime;					// get actual time
				}
			}
			else
			{
				movingAnimationUp = false;
			}

			if (objectManipulateManager.MoveDownBtnDown ||  keyBoardState[Key.DownArrow])
			{
				if (keyBoardState[Key.DownArrow]) 
				{
					movingAnimationInWorldUpDownDirection=true;
				}
				if (!movingAnimationDown)					// if movingAnimationDown isToggled(true return) set movingAnimationDown true, the measure starts
				{
					movingAnimationDown = true;
					moveAnimationDownTimeSave=appTime;					// get actual time
				}
			}
			else 
			{
				movingAnimationDown = false;	// movingAnimationDown false, measurement stopped
			}
			#endregion

			// Left and right movement come only from the on-screen buttons and have no keyboard
			// keys.
			if (objectManipulateManager.MoveLeftBtnDown) 
			{
				if (!movingAnimationLeft )					// if movingAnimationLeft isToggled(true return) set movingAnimationLeft true, the measure starts
				{
					movingAnimationLeft = true;
					moveAnimationLeftTimeSave=appTime;					// get actual time					
				}
			}
			else movingAnimationLeft=false;
			if (objectManipulateManager.MoveRightBtnDown) 
			{
				if (!movingAnimationRight) 					// if movingAnimationRight isToggled(true return) set movingAnimationRight true, the measure starts
				{
					movingAnimationRight = true;
					moveAnimationRightTimeSave=appTime;					// get actual time
				}
			}
			else  movingAnimationRight=false;
			#endregion

			#region set Shift_Key_Down by shift keys
			// The Shift state is copied to the form on every tick and the cursor is refreshed
			// either way, so the cursor follows modifier changes even without mouse movement.
			if (keyBoardState[Key.LeftShift] || keyBoardState[Key.RightShift])
			{
				((AnimationPlayForm)mainForm).Key_Shift_Down=true;
				this.SetCursor((int)cursorClerk.XCurrent,(int)cursorClerk.YCurrent);
			}
			else
			{
				((AnimationPlayForm)mainForm).Key_Shift_Down=false;
				this.SetCursor((int)cursorClerk.XCurrent,(int)cursorClerk.YCurrent);
			}
			#endregion

			#region set Ctrl_Key_Down by control keys
			if (keyBoardState[Key.LeftControl] || keyBoardState[Key.RightControl])
			{
				((AnimationPlayForm)mainForm).Key_Ctrl_Down=true;
				this.SetCursor((int)cursorClerk.XCurrent,(int)cursorClerk.YCurrent);
			}
			else
			{
				((AnimationPlayForm)mainForm).Key_Ctrl_Down=false;
				this.SetCursor((int)cursorClerk.XCurrent,(int)cursorClerk.YCurrent);
			}
			#endregion

			#region change animation mode and interpolation mutating key in pressed
			// The first held key in animationKeys order is taken. The initial Tab value is never
			// used, because functionKeyPressed stays false unless a key is found.
			bool functionKeyPressed=false;
			Key functionKeyPressedIndex=Key.Tab;
			foreach(Key functionKey in animationKeys)
			{
				if (keyBoardState[functionKey])
				{
					functionKeyPressed=true;
					functionKeyPressedIndex=functionKey;
					break;
				}
			}
			
			if (functionKeyPressed)// if there is a pressed animation key
			{

				// changingAnimation latches on the first tick a key is held, so holding the key
				// does not restart the change. It resets only when no animation key is held.
				if (!changingAnimation)	// and no key has been already pressed, action....!!!! prevent multiple action from multiple keyboard response
				{
					changingAnimation=true; // to prevent multiple response
					animationChanged=false;
					currentPressedAnimationKey=functionKeyPressedIndex;

					#region select action involving method, default one shot

					// Modifier priority is Alt (play once and retreat), then Shift (loop), then
					// Ctrl (stop); with no modifier the animation plays once.
					if (keyBoardState[Key.LeftAlt] || keyBoardState[Key.RightAlt])
					{
						selectedAnimationPlayStyle=AnimationInfo.PlayStyle.OnceAndRetreat;
					}
					else if (keyBoardState[Key.LeftShift] || keyBoardState[Key.RightShift])
					{
						selectedAnimationPlayStyle=AnimationInfo.PlayStyle.Loop;
					}
					else if (keyBoardState[Key.LeftControl] || keyBoardState[Key.RightControl])
					{
						selectedAnimationPlayStyle=AnimationInfo.PlayStyle.Stop;
					}
					else
					{
						selectedAnimationPlayStyle=AnimationInfo.PlayStyle.Once;
					}
					#endregion
				}
			}
			else
			{
				if (changingAnimation)	// there was pressed animtion key already, stop (seemingly)redundant command and reset related
				{
					changingAnimation=false;
				}
			}

			#endregion change animation mode and interpolation mutating key in pressed

			#region Pause animation
			// Space toggles pause or resume once per press, and only for a selected character. It
			// only raises a request flag, which PauseAnimation or ResumeAnimation consumes later.
			if (keyBoardState[Key.Space])
			{
				if (!spaceKeyDown)
				{
					spaceKeyDown=true;

					if (selectedCharacterObject!=null)
					{
						if (selectedCharacterObject.characterInfo.Paused)
							this.resumingAnimation=true;
						else
							this.pausingAnimation=true;
					}
				}
			}
			else
			{
				spaceKeyDown=false;
			}
			#endregion
		}

		#region Music control testing

		/// <summary>
		/// Toggles the jukebox once per press of M. IsSetting latches while M is held and is
		/// cleared on release, so holding M does not toggle it repeatedly.
		/// </summary>
		private void MusicKeyBoardControl(KeyboardState state)
		{
			if (state[Key.M] && !jukebox.IsSetting) // If 'M' is pressed.
			{
				jukebox.IsSetting = true;
				jukebox.IsPlay = !jukebox.IsPlay;
			}
			if ( !state[Key.M] ) // If 'M' is released.
				jukebox.IsSetting = false;
		}
		#endregion

		private partial class ViewControlManager
		{
			/// <summary>
			/// The window whose eye and look-at values this manager reads and sets.
			/// </summary>
			private AnimationPlayGraphicWindow graphicWindow;

			public ViewControlManager(AnimationPlayGraphicWindow graphicWindow)
			{
				this.graphicWindow=graphicWindow;
			}

			#region view control related
			/// <summary>
			/// Keeps the current viewing direction, moves the look-at point to the origin, and
			/// places the eye 1000 times VolumeScale away along that direction. With VolumeScale 2,
			/// the eye ends up 2000 units from the origin. The view plane is then repositioned and
			/// the view redrawn.
			/// </summary>
			public void SetBestFitView()
			{
				Vector3 vEyePt=graphicWindow.vEyePt;
				Vector3 vEyeVector=vEyePt-graphicWindow.vEyeLookAtPt;
				vEyeVector.Normalize();
				graphicWindow.vEyeLookAtPt=Vector3.Empty;
				vEyeVector*=1000.0f*graphicWindow.VolumeScale;
				graphicWindow.SetEyeViewByEyeVector(vEyeVector,graphicWindow.vEyeLookAtPt,new Vector3(0,1,0));
				SetViewPlanePosition();
				graphicWindow.UpdateView();
			}
			#endregion view control related
		}
	}
}
