/*
 * Drives one character's animation playback. The public ChangeAnimation overloads and
 * RandomSelectAnimations only record a pending main animation and a pending set of embedded
 * animations in the "next" fields. The protected ChangeAnimation(float) applies them during
 * Update, which also advances a scaled local clock, feeds embedded weights and the
 * primary/secondary cross-fade position into the character, and updates both main animations.
 * MoveAnimation and RotateAnimation build a transform around the base frame's position and pass it
 * to TransformAnimation, which moves frames directly while paused and otherwise rebases the action
 * steps of the playing animations and their engaged animations. Copy rebuilds the whole structure
 * and remaps attachment frames onto the copied characters.
 */
using System;
using System.Collections;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;



namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Owns the timing, queuing and blending of main and embedded animations for a character, plus
	/// any engaged characters that play alongside its main animations.
	/// </summary>
	public class MasterCharacterInfo:CharacterInfo
	{				
		/// <summary>
		/// Shared by every instance and seeded once from the current millisecond (0 to 999), so the
		/// random play order can differ between runs.
		/// </summary>
		static public System.Random random = new System.Random(System.DateTime.Now.Millisecond);
		/// <summary>
		/// Set to a fresh value on construction, but Copy overwrites the copy's value with the
		/// source's, so a copy keeps the same identity.
		/// </summary>
		public System.Guid guid;
		/// <summary>
		/// Embedded animations that are currently blended, in the order they were added;
		/// AddEmbededAnimation moves a re-added entry to the end.
		/// </summary>
		private ArrayList activeEmbededAnimations = new ArrayList();
		public ArrayList ActiveEmbededAnimations
		{
			get{return activeEmbededAnimations;}
		}
		/// <summary>
		/// Removals wait here until the start of the next Update, so activeEmbededAnimations is
		/// never shrunk while the foreach loops in Update, Pause or Resume walk it; changing an
		/// ArrayList during enumeration makes the enumerator throw.
		/// </summary>
		private ArrayList activeEmbededAnimationsToRemove = new ArrayList();
		public Matrix startMatrix = Matrix.Identity;
		public float startScale = 1f;
		/// <summary>
		/// Scales how far the local clock moves per Update, e.g. 0.5 with an app-time step of 0.2
		/// advances localAppTime by 0.1.
		/// </summary>
		public float appTimeModifier = 1f;
		/// <summary>
		/// The character's own clock; all animation times, change times and blending are measured
		/// against it, not against the raw app time.
		/// </summary>
		private float localAppTime;
		private float appTimeSave;
		/// <summary>
		/// Built lazily by RandomSelectAnimations from animationInfos and disposed by Dispose only
		/// when they exist.
		/// </summary>
		private ArrayList embededAnimations;
		private ArrayList mainAnimations;
		/// <summary>
		/// Last times a main or embedded change was made; random selection waits more than 5 local
		/// time units after them, and Resume shifts them by the pause length.
		/// </summary>
		private float lastMainAnimationChangingTime;
		private float lastEmbededAnimationChangingTime;
		/// <summary>
		/// Pending main-animation request, applied by ChangeAnimation(float) once the current cycle
		/// ends or the change is instant and no cross-fade is in progress.
		/// </summary>
		private AnimationInfo nextAnimationInfo;
		private AnimationInfo.PlayStyle nextAnimationInfoPlayStyle;
		private bool changeToNextAnimationInfoInstantly;
		/// <summary>
		/// Pending embedded request with play styles in a parallel list, indexed together in
		/// ChangeAnimation(float).
		/// </summary>
		private ArrayList nextEmbededAnimationInfos;
		private ArrayList nextEmbededAnimationInfoPlayStyles;
		private bool nextAnimationInfoCanBlendPosition = true;
		private bool nextAnimationInfoCanBlendStartPosition = true;
		public bool isInRandomPlayMode;

		/// <summary>
		/// Cap on how many embedded animations one pending request may bring in; see the restNum
		/// calculation in ChangeAnimation(float).
		/// </summary>
		public int maxNumSimutaneousEmbededAnimations = 5;

		public MasterCharacterInfo(string characterName, string characterGuid, string meshGuid, Matrix startMatrix, float startScale):
			base(characterName, characterGuid, meshGuid)
		{
			guid = Guid.NewGuid();
			this.startMatrix = startMatrix;
			this.startScale = startScale;			
		}					
		
		/// <summary>
		/// Creates a new info holding copies of the animation infos and engaged character infos.
		/// With surfaceCopy false, the Character is cloned, given a blending character, and every
		/// attachment frame is remapped onto the cloned characters.
		/// </summary>
		public override CharacterInfo Copy(bool surfaceCopy)
		{
			MasterCharacterInfo characterInfo = new MasterCharacterInfo(characterName, characterGuid, meshGuid, startMatrix, startScale);
			characterInfo.guid = guid;
			if(!surfaceCopy)
			{
				characterInfo.character = character.Clone();
				characterInfo.character.CreateAnimationBlendingCharacter(parentCharacterInfo == null);
				characterInfo.character.Position = character.Position;
			}			

			foreach(AnimationInfo animationInfo in animationInfos)
			{
				// Copies are added in source order, so index i names the same animation in both
				// lists; the loop below relies on this.
				characterInfo.animationInfos.Add(animationInfo.Copy(characterInfo, surfaceCopy));
			}

			if(engageCharacterInfos != null)
			{
				characterInfo.engageCharacterInfos = new ArrayList();
				foreach(CharacterInfo engageCharacterInfo in engageCharacterInfos)
				{
					CharacterInfo engageCharacterInfoCopy = engageCharacterInfo.Copy(surfaceCopy);
					engageCharacterInfoCopy.parentCharacterInfo = characterInfo;
					characterInfo.engageCharacterInfos.Add(engageCharacterInfoCopy);
				}
			}

			// Each copied main animation gets its engaged list from the copyToAnimation of each
			// source engaged animation, re-parented to the copy. This loop runs after the engaged
			// character infos have been copied above.
			for(int i = 0; i < animationInfos.Count; i++)
			{
				AnimationInfo animationInfo = (AnimationInfo)animationInfos[i];
				AnimationInfo animationInfoCopy = (AnimationInfo)characterInfo.animationInfos[i];
				if(animationInfo is MainAnimationInfo)
				{
					((MainAnimationInfo)animationInfoCopy).engageAnimationInfos = new ArrayList();
					foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)animationInfo).engageAnimationInfos)
					{
						((MainAnimationInfo)animationInfoCopy).engageAnimationInfos.Add(engageAnimationInfo.copyToAnimation);
						engageAnimationInfo.copyToAnimation.parentAnimationInfo = animationInfoCopy;
					}
				}				
				// Only deep copies remap attachments: each step attached to a frame of the source
				// character or one of its engaged characters is pointed at the frame with the same
				// name on the matching copied character.
				if(!surfaceCopy && animationInfo is MainAnimationInfo && ((MainAnimationInfo)animationInfo).engageAnimationInfos.Count > 0)
				{												
					ArrayList aniInfos = new ArrayList();
					aniInfos.Add(animationInfoCopy);
					foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)animationInfoCopy).engageAnimationInfos)
					{
						aniInfos.Add(engageAnimationInfo);
					}
					// characs and characsCopy are parallel: index 0 is the main character, then
					// the engaged characters in the same order, because the copy loop above added
					// engaged copies in source order.
					ArrayList characs = new ArrayList();
					characs.Add(character);
					if(engageCharacterInfos != null)
					{
						foreach(CharacterInfo characterInfoT in this.engageCharacterInfos)
						{
							characs.Add(characterInfoT.character);
						}
					}
					ArrayList characsCopy = new ArrayList();
					characsCopy.Add(characterInfo.character);
					if(characterInfo.engageCharacterInfos != null)
					{
						foreach(CharacterInfo characterInfoT in characterInfo.engageCharacterInfos)
						{
							characsCopy.Add(characterInfoT.character);
						}
					}
					foreach(AnimationInfo aniInfo in aniInfos)
					{
						Character charac = null;
						// Caches the character of the last match so consecutive steps attached to
						// the same character skip the scan; e.g. steps on A, A, B scan for A once,
						// reuse index 0, then scan again for B.
						int characIndex = -1;
						foreach(BoneActionStep step in ((PositionAction)aniInfo.BoneAction.positionAction).steps)
						{
							if(step.frameAttachTo != null)
							{
								if(step.frameAttachTo.character == charac)//=, they are stored next to each other
								{
									step.frameAttachTo = ((Character)characsCopy[characIndex]).GetFrame(step.frameAttachTo.Name);
								}
								else for(int j = 0; j < characs.Count; j ++)
								{
									if(step.frameAttachTo.character == (Character)characs[j])
									{
										charac = step.frameAttachTo.character;
										characIndex = j;
										step.frameAttachTo = ((Character)characsCopy[j]).GetFrame(step.frameAttachTo.Name);
										break;
									}
								}
							}
						}
					}
				}
			}
			characterInfo.maxAnimationBlendingTime = maxAnimationBlendingTime;

			characterInfo.maxNumSimutaneousEmbededAnimations = maxNumSimutaneousEmbededAnimations;
			
			// A surface copy moves its engaged infos to hintEngageCharacterInfos and leaves
			// engageCharacterInfos null. A deep copy instead applies the copy of the current
			// primary animation at time 0 with both blend flags off.
			if(surfaceCopy)
			{
				characterInfo.hintEngageCharacterInfos = characterInfo.engageCharacterInfos;
				characterInfo.engageCharacterInfos = null;
			}
			else
				if(primaryAnimationInfo != null) ((MainAnimationInfo)primaryAnimationInfo.copyToAnimation).Apply(0, primaryAnimationInfo.playStyle, false, false);

			characterInfo.paused = paused;

			if(cameraSetting != null) 
			{
				characterInfo.cameraSetting = cameraSetting.Copy();
			} 
			return characterInfo;
		}

		/// <summary>
		/// Drops both main animation references without resetting the character's pose or bone
		/// action.
		/// </summary>
		public void ClearCurrentAnimationInfo()
		{
			primaryAnimationInfo = null;
			secondaryAnimationInfo = null;
		}

		/// <summary>
		/// Plays the first entry of animationInfos as a loop. ChangeAnimation(localAppTime) then
		/// applies the request at once rather than waiting for the next Update; a main animation is
		/// applied only if the character's blending position is 0.
		/// </summary>
		public void SetDefaultAnimationInfo()
		{
			if(animationInfos != null && animationInfos.Count > 0)
			{
				AnimationInfo animationInfo = (AnimationInfo)animationInfos[0];
				if(animationInfo is EmbededAnimationInfo)
				{
					ArrayList aniInfos = new ArrayList();
					aniInfos.Add(animationInfo);
					ArrayList playstyles = new ArrayList();
					playstyles.Add(AnimationInfo.PlayStyle.Loop);
					ChangeAnimation(null, AnimationInfo.PlayStyle.Loop, AnimationInfo.ChangeStyle.Instant, aniInfos, playstyles, false, false);
				}	
				else
				{
					ChangeAnimation(animationInfo, AnimationInfo.PlayStyle.Loop, AnimationInfo.ChangeStyle.Instant, null, null, true, true);
				}
				ChangeAnimation(localAppTime);
			}
		}

		/// <summary>
		/// Re-evaluates the primary animation without advancing the clock, using the frozen pause
		/// time while paused; unlike Update it passes false as the last argument.
		/// </summary>
		public void UpdateAtCurrentTime(BaseGraphicWindow graphicWindow, bool maintainPosition)
		{
			if(primaryAnimationInfo != null) 
			{				
				((MainAnimationInfo)primaryAnimationInfo).Update(Paused ? animationPauseTime: localAppTime, graphicWindow, maintainPosition, false);
			}			
		}

		/// <summary>
		/// One tick. The clock advances even while paused, because Resume measures the pause length
		/// from it.
		/// </summary>
		public void Update(float appTime, BaseGraphicWindow graphicWindow, bool maintainPosition)
		{
			localAppTime += appTimeModifier * (appTime - appTimeSave);
			appTimeSave = appTime;
			
			// Flushes removals queued by RemoveEmbededAnimation before any iteration of the active
			// list this tick.
			if(activeEmbededAnimationsToRemove.Count > 0)
			{
				foreach(EmbededAnimationInfo embededAnimationInfoT in activeEmbededAnimationsToRemove)
				{
					activeEmbededAnimations.Remove(embededAnimationInfoT);
				}
				activeEmbededAnimationsToRemove.Clear();
			}
			if(!paused)
			{
				// Pending changes are applied before anything is updated, so a change takes effect
				// in this same tick.
				ChangeAnimation(localAppTime);

				//update embded animations
				foreach(EmbededAnimationInfo embededAnimationInfo in activeEmbededAnimations)
				{
					embededAnimationInfo.Update(localAppTime, graphicWindow);
				}			
			
				// Rebuilt every tick and assigned as a new list, so the character only sees
				// weights of embedded animations active right now.
				ArrayList embededAnimationBlendingObjects = new ArrayList();
				foreach(EmbededAnimationInfo embededAnimationInfo in activeEmbededAnimations)
				{
					Character.EmbededAnimationBlendingObject eabo = new Character.EmbededAnimationBlendingObject();
					eabo.weight = embededAnimationInfo.Weight;
					eabo.frameBlendingObjects = embededAnimationInfo.FrameBlendingObjects;
					embededAnimationBlendingObjects.Add(eabo);
				}
				character.embededAnimationBlendingObjects = embededAnimationBlendingObjects;							

				//update primary animation with the main animation
				float animationBlendingPos = 0;
				// Cross-fade weight of the outgoing animation. E.g. maxAnimationBlendingTime 0.5,
				// change at 10 and now 10.2 gives 1 - 0.4 = 0.6; from 10.5 on it is at most 0, the
				// secondary is released and the weight is held at 0.
				if(secondaryAnimationInfo != null)
				{
					animationBlendingPos = 1f - (localAppTime - animationChangeTime)/maxAnimationBlendingTime;
				
					if(animationBlendingPos > 0)
					{
						animationBlendingPos = animationBlendingPos;
					}
					else
					{						
						((MainAnimationInfo)secondaryAnimationInfo).ClearEngagedAnimationBlending();
						secondaryAnimationInfo = null;
						animationBlendingPos = 0;
					}
				}
				else if(primaryAnimationInfo != null && primaryAnimationInfo.isPrimaryAnimation && primaryAnimationInfo.type != BoneAction.Type.Embeded)
				{
					// With no secondary animation, a non-embedded primary animation still fades in
					// by the same linear rule and is clamped at 0 after the blending time has
					// passed.
					animationBlendingPos = 1f - (localAppTime - animationChangeTime)/maxAnimationBlendingTime;
				
					if(animationBlendingPos > 0)
					{
						animationBlendingPos = animationBlendingPos;
					}
					else
					{						
						animationBlendingPos = 0;
					}
				}
				// ChangeAnimation(float) only applies a pending main animation when this value is
				// 0, so a fade in progress delays the next main change.
				character.animationBlendingPos = animationBlendingPos;

				// Engaged characters share the main character's fade weight so the pair blends in
				// step.
				if(primaryAnimationInfo != null && ((MainAnimationInfo)primaryAnimationInfo).engageAnimationInfos != null)
				{
					foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)primaryAnimationInfo).engageAnimationInfos)
					{
						engageAnimationInfo.characterInfo.character.animationBlendingPos = character.animationBlendingPos;
					}
				}

				// The outgoing animation is evaluated only while it still has weight.
				if(secondaryAnimationInfo != null && character.animationBlendingPos > 0)
				{
					((MainAnimationInfo)secondaryAnimationInfo).Update(localAppTime, graphicWindow, false, true);
				}
				
				if(primaryAnimationInfo != null)
				{
					// cycleEndReached is read by ChangeAnimation(float) on the next tick; a queued
					// non-instant change waits for it.
					cycleEndReached = ((MainAnimationInfo)primaryAnimationInfo).Update(localAppTime, graphicWindow, maintainPosition, true);
					// A disabled primary is stopped at the end of its cycle. The world matrix is
					// saved before the bone action is cleared and written back afterwards, and
					// each frame keeps its previous transform, so the character freezes in place
					// instead of jumping.
					if(cycleEndReached && primaryAnimationInfo.disabled)
					{
						primaryAnimationInfo.Active = false;
						character.ClearBindingInfo();
						Matrix m = character.Matrix;
						character.boneAction = null;
						character.currentActionStep = null;
						character.Matrix = m;
						foreach(FrameDerived frameDerived in character.allFrames)
						{
							frameDerived.TransformationMatrix = frameDerived.TransformMatrixPrev;
							frameDerived.animationBlendFrame.TransformMatrixPrev = frameDerived.TransformMatrixPrev;
							frameDerived.animationBlendFrame.vScale = frameDerived.vScale;
						}
						character.animationBlendingCharacter.boneAction = null;
						character.animationBlendingCharacter.currentActionStep = null;
						character.animationBlendingCharacter.Matrix = m;
						primaryAnimationInfo = null;
						secondaryAnimationInfo = null;

						return;
					}
				}
				else
				{
					// With no main animation, queued main changes go through on the next tick.
					// Embedded animations still need the character updated, here with time 0.
					cycleEndReached = true;
					if(activeEmbededAnimations != null && activeEmbededAnimations.Count > 0)
					{
						character.Update(0, graphicWindow.soundManager, graphicWindow.matView, true, false, false, false, false, false);
					}
				}
			}
		}

		/// <summary>
		/// Forgets pending requests; already playing animations and the pending play-style list are
		/// left as they are.
		/// </summary>
		public void CancelWaitingAnimations()
		{
			nextAnimationInfo = null;
			nextEmbededAnimationInfos = null;
		}

		/// <summary>
		/// Looks up the first animation bound to the given DirectInput key and requests it
		/// instantly. An embedded match ignores the blend flags and is queued as a one-item
		/// embedded request.
		/// </summary>
		public void ChangeAnimation(Microsoft.DirectX.DirectInput.Key animationKey, AnimationInfo.PlayStyle playStyle, bool canBlendPosition, bool canBlendStartPosition)
		{			
			foreach(AnimationInfo animationInfo in animationInfos)
			{
				if(animationInfo.key == animationKey)
				{
					if(animationInfo is EmbededAnimationInfo)
					{
						ArrayList aniInfos = new ArrayList();
						aniInfos.Add(animationInfo);
						ArrayList playstyles = new ArrayList();
						playstyles.Add(playStyle);
						ChangeAnimation(null, AnimationInfo.PlayStyle.Loop, AnimationInfo.ChangeStyle.Instant, aniInfos, playstyles, false, false);
					}	
					else
					{
						ChangeAnimation(animationInfo, playStyle, AnimationInfo.ChangeStyle.Instant, null, null, canBlendPosition, canBlendStartPosition);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Public entry for a known animation; a null aniInfo is ignored.
		/// </summary>
		public void ChangeAnimation(AnimationInfo aniInfo, AnimationInfo.PlayStyle playStyle, AnimationInfo.ChangeStyle animationChangeStyle, bool canBlendPosition, bool canBlendStartPosition)
		{
			if(aniInfo != null)
			{
				if(aniInfo is EmbededAnimationInfo)
				{
					ArrayList aniInfos = new ArrayList();
					aniInfos.Add(aniInfo);
					ArrayList playstyles = new ArrayList();
					playstyles.Add(playStyle);
					ChangeAnimation(null, AnimationInfo.PlayStyle.Loop, AnimationInfo.ChangeStyle.Instant, aniInfos, playstyles, false, false);
				}	
				else
				{
					ChangeAnimation(aniInfo, playStyle, animationChangeStyle, null, null, canBlendPosition, canBlendStartPosition);
				}
			}
		}

		/// <summary>
		/// Only records requests; nothing changes on screen until ChangeAnimation(float) runs. A
		/// paused character is resumed first.
		/// </summary>
		private void ChangeAnimation(AnimationInfo aniInfo, AnimationInfo.PlayStyle playStyle, AnimationInfo.ChangeStyle animationChangeStyle, ArrayList embededAniInfos, ArrayList embededAniInfoPlayStyles, bool canBlendPosition, bool canBlendStartPosition)
		{
			if(paused) Resume(localAppTime);
		
			// The embedded list is kept as given, disabled entries included, if at least one entry
			// is enabled. If all are disabled, any earlier pending embedded request stays in
			// place.
			if(embededAniInfos != null)
			{
				ArrayList aniInfos2 = new ArrayList();
				foreach(AnimationInfo embededAnimationInfoT in embededAniInfos)
				{
					if(!embededAnimationInfoT.disabled) aniInfos2.Add(embededAnimationInfoT);
				}
				if(aniInfos2.Count > 0)
				{
					nextEmbededAnimationInfos = embededAniInfos;
					nextEmbededAnimationInfoPlayStyles = embededAniInfoPlayStyles;
				}
			}
			// A null or disabled main animation leaves the previous pending main request in place.
			if(aniInfo != null && !aniInfo.disabled)
			{
				nextAnimationInfo = aniInfo;
				nextAnimationInfoPlayStyle = playStyle;
				changeToNextAnimationInfoInstantly = (animationChangeStyle == AnimationInfo.ChangeStyle.Instant);
				nextAnimationInfoCanBlendPosition = canBlendPosition;
				nextAnimationInfoCanBlendStartPosition = canBlendStartPosition;
			}
		}

		/// <summary>
		/// Applies pending requests at appTime. Called from Update each unpaused tick and from
		/// SetDefaultAnimationInfo.
		/// </summary>
		protected void ChangeAnimation(float appTime)
		{		
			if(nextAnimationInfo != null)
			{
				if(cycleEndReached || changeToNextAnimationInfoInstantly)
				{
					// Waits while a cross-fade is still running. Each engaged character's blending
					// character loses its bone action before Apply.
					if(this.character.animationBlendingPos == 0)
					{
						if(nextAnimationInfo != null && ((MainAnimationInfo)nextAnimationInfo).engageAnimationInfos != null)
						{
							foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)nextAnimationInfo).engageAnimationInfos)
							{
								engageAnimationInfo.characterInfo.character.animationBlendingCharacter.boneAction = null;
							}
						}
						((MainAnimationInfo)nextAnimationInfo).Apply(appTime, nextAnimationInfoPlayStyle, nextAnimationInfoCanBlendPosition, nextAnimationInfoCanBlendStartPosition);
						nextAnimationInfo = null;
						changeToNextAnimationInfoInstantly = false;
						lastMainAnimationChangingTime = appTime;
					}
				}
			}

			// lastComp counts positions whose pending entry is already active. These do not use up
			// a slot, so restNum is the number of slots left. E.g. cap 5, 4 active, 3 pending with
			// the first two already active: lastComp 2, restNum 5 - (4 - 2) = 3, and all three are
			// applied. With none active, restNum is 1 and only the first is applied.
			if(nextEmbededAnimationInfos != null)
			{
				int lastComp = 0;
				for(int i = 0; i < activeEmbededAnimations.Count; i ++)
				{
					if(i < nextEmbededAnimationInfos.Count)
					{
						if(activeEmbededAnimations.Contains(nextEmbededAnimationInfos[i]))
						{
							lastComp ++;
						}
					}
				}
				int restNum = maxNumSimutaneousEmbededAnimations - (activeEmbededAnimations.Count - lastComp);
				for(int i = 0; i < Math.Min(nextEmbededAnimationInfos.Count, restNum); i ++)
				{
					EmbededAnimationInfo embededAnimationInfo = (EmbededAnimationInfo)nextEmbededAnimationInfos[i];
					embededAnimationInfo.Apply(appTime, (AnimationInfo.PlayStyle)nextEmbededAnimationInfoPlayStyles[i]);
				}					
				// The request is cleared even when restNum cut it short or was 0 or less, so
				// surplus entries are dropped, not retried.
				nextEmbededAnimationInfos = null;	
				lastEmbededAnimationChangingTime = appTime;
			}
		}

		/// <summary>
		/// Removing first keeps the entry unique in the list and moves a re-added animation to the
		/// end.
		/// </summary>
		public void AddEmbededAnimation(EmbededAnimationInfo embededAnimationInfo)
		{
			embededAnimationInfo.Active = true;
			activeEmbededAnimations.Remove(embededAnimationInfo);
			activeEmbededAnimations.Add(embededAnimationInfo);
		}

		/// <summary>
		/// Marks the animation inactive at once but defers removal from the list to the next
		/// Update.
		/// </summary>
		public void RemoveEmbededAnimation(EmbededAnimationInfo embededAnimationInfo)
		{
			embededAnimationInfo.Active = false;			
			activeEmbededAnimationsToRemove.Add(embededAnimationInfo);	
		}
				
		/// <summary>
		/// Moves the character one step in direction dir: 0 forward or up, 1 back or down, 2 and 3
		/// sideways in opposite directions.
		/// </summary>
		public void MoveAnimation(float elapsedTime, int dir, float weight, bool movingInScreenDirection, bool movingInWorldUpDownDirection)
		{						
			if(movingInWorldUpDownDirection && primaryAnimationInfo != null)
			{
				// While a main animation plays, a vertical move is refused when its current step
				// is Fix or SingleEnd.
				if(((MainAnimationInfo)primaryAnimationInfo).BoneAction.currentActingStep.style == BoneActionStep.Style.Fix || ((MainAnimationInfo)primaryAnimationInfo).BoneAction.currentActingStep.style == BoneActionStep.Style.SingleEnd)
				{
					return;//not to move sinking animations
				}
			}

			// Speed grows with the cube of weight: weight 0.5 gives 0.125, times 5 is 0.625.
			float speed = weight*weight*weight;
			float howFarPerSecond = speed * 5;
			
			// A translation-only matrix to the base frame's position: the position frame of the
			// current bone action, or the default one.
			Matrix orgMat = Matrix.Identity;
			FrameDerived baseFrame = character.boneAction != null? character.boneAction.positionFrame: character.defaultPositionFrame;
			orgMat.M41 = baseFrame.CombinedTransformationMatrix.M41; 
			orgMat.M42 = baseFrame.CombinedTransformationMatrix.M42; 
			orgMat.M43 = baseFrame.CombinedTransformationMatrix.M43; 

			Vector3 dir2;												   
			// Forward is either the camera's view direction or the character's main facing
			// direction in world space.
			if(movingInScreenDirection)
			{
				dir2 = character.graphicWindow.vEyeLookAtPt - character.graphicWindow.vEyePt;
			}
			else
			{
				dir2 = Vector3.TransformNormal(character.defaultPositionFrameDirectionMain, baseFrame.CombinedTransformationMatrix);		
			}

			if(dir2 != Vector3.Empty)
			{
				dir2.Normalize();

				Vector3 vup = new Vector3(0, 1, 0);
				// zup = up × dir is the sideways axis; zup2 = zup × up lies in the horizontal
				// plane along dir. A straight vertical dir gives an empty zup, and no move is
				// made.
				Vector3 zup = Vector3.Cross(vup, dir2);			
				Vector3 zup2 = Vector3.Cross(zup, vup);

				if(zup != Vector3.Empty)
				{
					zup.Normalize();

					Vector3 translateVec = new Vector3();

					switch(dir)
					{
						case 0:
							if(movingInWorldUpDownDirection)
							{
								translateVec = howFarPerSecond * vup;
							}
							else
							{
								translateVec = howFarPerSecond * zup2;
							}
							break;
						case 1:
							if(movingInWorldUpDownDirection)
							{
								translateVec = - howFarPerSecond * vup;
							}
							else
							{
								translateVec = - howFarPerSecond * zup2;
							}
							break;
						case 2:
							translateVec = - howFarPerSecond * zup;
							break;
						case 3:
							translateVec = howFarPerSecond * zup;
							break;
					}					
				
					translateVec.TransformNormal(Matrix.Invert(orgMat));

					// Moving to the base position, translating and moving back reduces to a plain
					// translation. The conjugated form matches RotateAnimation, where the order
					// matters.
					Matrix translateMat = Matrix.Translation(translateVec) * orgMat;					
					Matrix mediaMat = Matrix.Invert(orgMat) * translateMat;

					// Moves pass true so binding info moves with the character; rotations pass
					// false.
					TransformAnimation(mediaMat, true);
				}
			}			
		}

		public void RotateAnimation(float elapsedTime, bool left, float weight)
		{
			float speed = 2 * weight*weight*weight;
			// Left is negative; the angle is 2·weight³·elapsedTime, e.g. weight 1 and elapsedTime
			// 0.1 give ±0.2 radians.
			float howFarPerSecond = (left? -1: 1) * speed * elapsedTime;

			RotateAnimation(howFarPerSecond);
		}

		public void RotateAnimation(float angle)
		{
			Matrix orgMat = Matrix.Identity;
			FrameDerived baseFrame = character.boneAction != null? character.boneAction.positionFrame: character.defaultPositionFrame;			
			orgMat.M41 = baseFrame.CombinedTransformationMatrix.M41; 
			orgMat.M42 = baseFrame.CombinedTransformationMatrix.M42; 
			orgMat.M43 = baseFrame.CombinedTransformationMatrix.M43; 

			// Moving the base position to the origin, rotating about Y and moving back turns the
			// character about the vertical axis through its own position, not the world origin.
			Matrix rotateMat = Matrix.RotationY(angle) * orgMat;
			Matrix mediaMat = Matrix.Invert(orgMat) * rotateMat;
			
			TransformAnimation(mediaMat, false);
		}
		
		/// <summary>
		/// Applies mediaMat to everything that positions the character so the move survives the
		/// next animation update.
		/// </summary>
		private void TransformAnimation(Matrix mediaMat, bool transformBindingInfoToo)
		{
			// While paused no update will recompute frames, so each combined matrix is
			// post-multiplied in place. baseMatrix moves only when the current step is not
			// attached to a frame, since an attached step follows that frame.
			if(paused)//if paused, move frames of main character and embed ones directly
			{
				foreach(FrameDerived frameDerived in character.allFrames)
				{
					frameDerived.CombinedTransformationMatrix *= mediaMat;
					frameDerived.combinedMatToChildren *= mediaMat;

					frameDerived.animationBlendFrame.CombinedTransformationMatrix *= mediaMat;
					frameDerived.animationBlendFrame.combinedMatToChildren *= mediaMat;
				}
				if(character.currentActionStep == null  || character.currentActionStep.frameAttachTo == null) character.baseMatrix *= mediaMat;
				character.ClearBindingInfo();
				character.animationBlendingCharacter.ClearBindingInfo();
			}
			else if(primaryAnimationInfo == null)
			{
				character.Matrix *= mediaMat;
				character.animationBlendingCharacter.Matrix = character.Matrix;
			}			

			// Rebases every action step of the primary animation. Binding info is also transformed
			// for a rotation when not paused and the current step has a third binding start frame.
			if(primaryAnimationInfo != null) 
			{
				bool t = transformBindingInfoToo;
				if(!transformBindingInfoToo && !paused && ((MainAnimationInfo)primaryAnimationInfo).BoneAction.currentActingStep != null && ((MainAnimationInfo)primaryAnimationInfo).BoneAction.currentActingStep.thirdBindingStartFrame != null)
				{
					t = true;
				}
				((MainAnimationInfo)primaryAnimationInfo).BoneAction.positionAction.TransformActionStepBaseMatrix(mediaMat, t);

				if(((MainAnimationInfo)primaryAnimationInfo).engageAnimationInfos != null)
				{
					foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)primaryAnimationInfo).engageAnimationInfos)
					{
						bool t2 = transformBindingInfoToo;
						if(!transformBindingInfoToo && !paused && engageAnimationInfo.BoneAction.currentActingStep != null && engageAnimationInfo.BoneAction.currentActingStep.thirdBindingStartFrame != null)
						{
							t2 = true;
						}
						engageAnimationInfo.BoneAction.positionAction.TransformActionStepBaseMatrix(mediaMat, t2);
						
						if(paused)//if paused, move frames of engage characterInfos directly
						{
							foreach(FrameDerived frameDerived in engageAnimationInfo.characterInfo.character.allFrames)
							{
								frameDerived.CombinedTransformationMatrix *= mediaMat;
								frameDerived.combinedMatToChildren *= mediaMat;
							}
							if(engageAnimationInfo.characterInfo.character.currentActionStep == null  || engageAnimationInfo.characterInfo.character.currentActionStep.frameAttachTo == null) engageAnimationInfo.characterInfo.character.baseMatrix *= mediaMat;
							engageAnimationInfo.characterInfo.character.ClearBindingInfo();
							engageAnimationInfo.characterInfo.character.animationBlendingCharacter.ClearBindingInfo();
						}
					}
				}
			}
			// Same rebasing for the outgoing animation. While paused, the engaged characters'
			// blend frames are moved here, where the primary branch moves their own frames.
			if(secondaryAnimationInfo != null) 
			{
				bool t = transformBindingInfoToo;
				if(!transformBindingInfoToo && !paused && ((MainAnimationInfo)secondaryAnimationInfo).BoneAction.currentActingStep != null && ((MainAnimationInfo)secondaryAnimationInfo).BoneAction.currentActingStep.thirdBindingStartFrame != null)
				{
					t = true;
				}
				((MainAnimationInfo)secondaryAnimationInfo).BoneAction.positionAction.TransformActionStepBaseMatrix(mediaMat, t);

				if(((MainAnimationInfo)secondaryAnimationInfo).engageAnimationInfos != null)
				{
					foreach(AnimationInfo engageAnimationInfo in ((MainAnimationInfo)secondaryAnimationInfo).engageAnimationInfos)
					{
						bool t2 = transformBindingInfoToo;
						if(!transformBindingInfoToo && !paused && engageAnimationInfo.BoneAction.currentActingStep != null && engageAnimationInfo.BoneAction.currentActingStep.thirdBindingStartFrame != null)
						{
							t2 = true;
						}
						engageAnimationInfo.BoneAction.positionAction.TransformActionStepBaseMatrix(mediaMat, t2);
						
						if(paused)//if paused, move frames of engage characterInfos directly
						{
							foreach(FrameDerived frameDerived in engageAnimationInfo.characterInfo.character.allFrames)
							{
								frameDerived.animationBlendFrame.CombinedTransformationMatrix *= mediaMat;
								frameDerived.animationBlendFrame.combinedMatToChildren *= mediaMat;
							}
							if(engageAnimationInfo.characterInfo.character.currentActionStep == null  || engageAnimationInfo.characterInfo.character.currentActionStep.frameAttachTo == null) engageAnimationInfo.characterInfo.character.baseMatrix *= mediaMat;
							engageAnimationInfo.characterInfo.character.animationBlendingCharacter.ClearBindingInfo();
							engageAnimationInfo.characterInfo.character.animationBlendingCharacter.animationBlendingCharacter.ClearBindingInfo();
						}
					}
				}
			}		
		}

		/// <summary>
		/// Pauses at the local clock time so pause and resume use the same time base as Update.
		/// </summary>
		public void Pause()
		{
			if(!paused)
			{
				Pause(localAppTime);	
			}
		}

		override public void Pause(float appTime)
		{		
			if(!paused)
			{
				base.Pause(appTime);			
				foreach(EmbededAnimationInfo embededAnimationInfo in activeEmbededAnimations)
				{
					embededAnimationInfo.Pause(appTime);
				}	
			}
		}

		public void Resume()
		{
			this.Resume(localAppTime);			
		}

		/// <summary>
		/// Shifts both change times by the pause length. E.g. paused at 20 and resumed at 23 adds
		/// 3, so the 5-unit gap in random play counts only playing time.
		/// </summary>
		override public void Resume(float appTime)
		{		
			if(paused)
			{
				float offset = appTime - animationPauseTime;
				lastMainAnimationChangingTime += offset;
				lastEmbededAnimationChangingTime += offset;
				
				base.Resume(appTime);			
				foreach(EmbededAnimationInfo embededAnimationInfo in activeEmbededAnimations)
				{
					embededAnimationInfo.Resume(appTime);
				}					
			}
		}

		/// <summary>
		/// Called repeatedly; does nothing unless random mode is on and the character is not
		/// paused.
		/// </summary>
		public void RandomSelectAnimations()
		{
			if(!isInRandomPlayMode || paused) return;
			// The lists are split from animationInfos once, on first use; later changes to
			// animationInfos are not seen here.
			if(embededAnimations == null)
			{
				embededAnimations = new ArrayList();
				mainAnimations = new ArrayList();
				foreach(AnimationInfo animationInfo in animationInfos)
				{
					if(animationInfo is EmbededAnimationInfo)
					{
						embededAnimations.Add(animationInfo);
					}
					if(animationInfo is MainAnimationInfo)
					{
						mainAnimations.Add(animationInfo);
					}
				}	
			}

			ArrayList enabledMainAnimations = new ArrayList();
			foreach(AnimationInfo animationInfo in this.mainAnimations)
			{
				if(!animationInfo.disabled) enabledMainAnimations.Add(animationInfo);
			}	

			ArrayList enabledEmbededAnimations = new ArrayList();
			foreach(AnimationInfo animationInfo in this.embededAnimations)
			{
				if(!animationInfo.disabled) enabledEmbededAnimations.Add(animationInfo);
			}

			// After more than 5 local time units, a 1-in-3 chance per call picks a random enabled
			// main animation. If it is already the primary, nothing is queued, but the timer still
			// resets. A queued pick is instant with a 1-in-4 chance.
			if(enabledMainAnimations.Count > 0 && localAppTime - lastMainAnimationChangingTime > 5 && random.Next(3) == 0)
			{								
				int randomIndex = random.Next(enabledMainAnimations.Count);
				if((AnimationInfo)enabledMainAnimations[randomIndex] != primaryAnimationInfo)
				{
					nextAnimationInfo = (AnimationInfo)enabledMainAnimations[randomIndex];
					nextAnimationInfoPlayStyle = AnimationInfo.PlayStyle.Loop;
					if(random.Next(4) < 1)
					{
						changeToNextAnimationInfoInstantly = true;
					}
					else
					{
						changeToNextAnimationInfoInstantly = false;
					}
				}
				lastMainAnimationChangingTime = localAppTime;
			}
			// Same timing for embedded animations. The first randomCount enabled entries (1 to n,
			// in list order) are queued, each with a random style of Loop, OnceAndRetreat or Once.
			if(enabledEmbededAnimations.Count > 0 && localAppTime - lastEmbededAnimationChangingTime > 5 && random.Next(3) == 0)
			{
				int randomCount = random.Next(enabledEmbededAnimations.Count) + 1;
				nextEmbededAnimationInfos = new ArrayList();
				nextEmbededAnimationInfoPlayStyles = new ArrayList();
				for(int i = 0; i < randomCount; i ++)
				{
					nextEmbededAnimationInfos.Add(enabledEmbededAnimations[i]);

					int animationPlayStyle = random.Next(3);
					AnimationInfo.PlayStyle pStyle;
					switch(animationPlayStyle)
					{
						case 0:
							pStyle = AnimationInfo.PlayStyle.Loop;
							break;
						case 1:
							pStyle = AnimationInfo.PlayStyle.OnceAndRetreat;
							break;
						case 2:
							pStyle = AnimationInfo.PlayStyle.Once;
							break;
						default:
							pStyle = AnimationInfo.PlayStyle.Loop;
							break;
					}					
					// An entry already Active is given Stop instead, so picking it again ends it.
					if(((EmbededAnimationInfo)enabledEmbededAnimations[i]).Active && random.Next(1) == 0)
					{
						pStyle = AnimationInfo.PlayStyle.Stop;
					}

					nextEmbededAnimationInfoPlayStyles.Add(pStyle);
				}
				lastEmbededAnimationChangingTime = localAppTime;
			}			
		}
				
		/// <summary>
		/// Disposes the engaged characters' Character objects, then the split animation lists if
		/// random selection built them, then the base state.
		/// </summary>
		public override void Dispose()
		{
			if(engageCharacterInfos != null)
			{
				foreach(CharacterInfo characterInfo in engageCharacterInfos)
				{
					characterInfo.character.Dispose();
				}
			}
			if(mainAnimations != null)
			{
				foreach(AnimationInfo animationInfo in mainAnimations)
				{
					animationInfo.Dispose();
				}
			}
			if(embededAnimations != null)
			{
				foreach(AnimationInfo animationInfo in embededAnimations)
				{
					animationInfo.Dispose();
				}
			}						
			base.Dispose ();
		}
	}
}
