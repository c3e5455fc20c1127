/*
 * Drives skeletal animation playback for characters: per-animation info objects turn application
 * time into a position on the bone action's time scale, and from that position they update the
 * character, blend weights and sound. Slave character infos route each frame's update to their
 * primary or secondary animation. Embedded animations layer extra frame animation over a master
 * character with fade-in, cross-fade from a previous pose and fade-out retreat weights. Copy
 * methods cascade from character info to animation info, and each original records its clone in
 * copyToAnimation so later steps can reach the counterpart. A surface copy keeps only
 * configuration, while a deep copy also clones the character, bone actions and timing state.
 */
using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Character info whose animations are SlaveAnimationInfo instances, so its copy and update
	/// paths cast the primary and secondary animation to that type.
	/// </summary>
	public class SlaveCharacterInfo: CharacterInfo
	{
		public SlaveCharacterInfo(string characterName, string characterGuid, string meshGuid): base(characterName, characterGuid, meshGuid) {}
		/// <summary>
		/// With surfaceCopy true, only names, animation settings and the engaged-character tree are
		/// duplicated, and the engaged list is moved into hintEngageCharacterInfos. Otherwise the
		/// character is cloned as well and the copied primary animation is restarted at time zero.
		/// </summary>
		public override CharacterInfo Copy(bool surfaceCopy)
		{
			SlaveCharacterInfo copy = new SlaveCharacterInfo(characterName, characterGuid, meshGuid);
			if(!surfaceCopy)
			{
				copy.character = (Character)this.character.Clone();
				// The argument is true only for a root info with no parent character info.
				copy.character.CreateAnimationBlendingCharacter(parentCharacterInfo == null);
				copy.character.Position = this.character.Position;
			}
			// Each AnimationInfo.Copy call sets copyToAnimation on the original. The deep-copy
			// branch further down depends on this loop having run first.
			foreach(AnimationInfo aniInfo in this.animationInfos)
			{
				copy.animationInfos.Add(aniInfo.Copy(copy, surfaceCopy));
			}
			if(this.engageCharacterInfos != null)
			{
				copy.engageCharacterInfos = new ArrayList();
				foreach(CharacterInfo charInfo in this.engageCharacterInfos)
				{
					CharacterInfo cpy = charInfo.Copy(surfaceCopy);
					// Re-parents each copied engaged info to the new copy rather than to this
					// instance.
					cpy.parentCharacterInfo = copy;
					copy.engageCharacterInfos.Add(cpy);
				}
			}
			copy.maxAnimationBlendingTime = this.maxAnimationBlendingTime;
			if(surfaceCopy)
			{
				// A surface copy keeps the engaged infos only as a hint and leaves
				// engageCharacterInfos null.
				copy.hintEngageCharacterInfos = copy.engageCharacterInfos;
				copy.engageCharacterInfos = null;
			}
			else
			{
				if(this.primaryAnimationInfo != null)
				{
					((SlaveAnimationInfo)this.primaryAnimationInfo.copyToAnimation).Apply(0, this.primaryAnimationInfo.playStyle);
				}
			}
			copy.paused = this.paused;
			return copy;
		}
		/// <summary>
		/// forPrimaryAnimation chooses which animation slot to advance. The blend flags pass
		/// through unchanged to the slave animation update.
		/// </summary>
		public void Update(float appTime, BaseGraphicWindow graphicWindow, bool forPrimaryAnimation, 
			bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
		{
			if(forPrimaryAnimation)
			{
				if(this.primaryAnimationInfo != null)
				{
					((SlaveAnimationInfo)primaryAnimationInfo).Update(appTime, graphicWindow, canBlend, canBlendPosition, 
						canBlendStartPosition, maintainPosition);
				}
				else
				{
					// With no primary animation, the character is still refreshed at time position
					// 0 so its pose and matrices stay current. Main-action sound and all blending
					// are off.
					this.character.Update(0, graphicWindow.soundManager, graphicWindow.matView, true, false,
						false, false, false, false);
				}
			}
			else
			{
				if(secondaryAnimationInfo != null)
				{
					((SlaveAnimationInfo)secondaryAnimationInfo).Update(appTime, graphicWindow, canBlend, canBlendPosition, 
						canBlendStartPosition, maintainPosition);
				}
			}
		}
		public override void Dispose()
		{
			base.Dispose ();
		}
	}
	
	/// <summary>
	/// Per-character settings and playback state for one bone action. Timing uses application
	/// seconds, which secondsPerTimeScale converts into time-scale readings compared against
	/// maxActionKeyTime.
	/// </summary>
	public class AnimationInfo
	{
		public string aniName = "";
		public string aniGuid = "";
		public CharacterInfo characterInfo;
		public BoneAction.Type type;
		public string strKey = "";
		/// <summary>
		/// Defaults the trigger key to Space by parsing the enum name.
		/// </summary>
		public Key key = (Key)Enum.Parse((new Key()).GetType(), "Space");
		public float speed = 1;
		public PlayStyle playStyle = PlayStyle.Loop;
		public bool restoreToDesignedGroundHeightOnActivated = false;
		public bool supressMainActionSound = false;
		public bool disabled = false;
		public enum PlayStyle {Loop, Once, OnceAndRetreat, Stop};
		public enum ChangeStyle {Instant, Wait};		
		private bool active = false;
		public bool Active
		{
			get{return active;}
			// Deactivating also stops any sound the bone action is playing. Activating only sets
			// the flag.
			set
			{
				active = value;
				if(!value)
				{
					StopSoundPlay();
				}
			}
		}
		public bool isPrimaryAnimation = false;
		public float animationEnableTime;
		protected float animationStartTime;
		protected float animationPauseTime;
		protected float animationStartTimeScaleReading;
		protected bool actionAccomplished = false;
		private float maxAnimationSelfBlendingTime = 0.5F;
		/// <summary>
		/// Unscaled seconds per time-scale unit captured when BoneAction is set. SetSpeed divides
		/// it by speed, so repeated speed changes never compound.
		/// </summary>
		protected float secondsPerTimeScaleOriginal;
		protected BoneAction boneAction;
		protected BoneActionStep currentActionStep = null;
		public virtual BoneAction BoneAction
		{
			get
			{
				return boneAction;
			}
			set
			{
				boneAction = value;
				if(value != null)
				{
					this.secondsPerTimeScaleOriginal = value.secondsPerTimeScale;
				}
			}
		}
		public int animationInfoID = -1;
		public int parentAnimationInfoID = -1;
		public AnimationInfo parentAnimationInfo = null;
		public AnimationInfo copyToAnimation = null;
		public bool updateAtAnimationEndOnly = false;
		public bool updateAfterUpdatingAtAnimationEndOnly = false;
		/// <summary>
		/// Length of one play cycle in time-scale units. At zero or below, self-blending and
		/// start-matrix blending stay off.
		/// </summary>
		public int maxActionKeyTime = 0;
		
		public AnimationInfo(CharacterInfo characterInfo, string aniName, string aniGuid, BoneAction.Type type)
		{
			this.characterInfo = characterInfo;
			this.aniName = aniName;
			this.aniGuid = aniGuid;
			this.type = type;
		}
		
		/// <summary>
		/// A surface copy carries names, key, speed and maxActionKeyTime, and playStyle falls back
		/// to Loop. A deep copy also carries the timing state and clones the bone action against
		/// the new character.
		/// </summary>
		public virtual AnimationInfo Copy(CharacterInfo characterInfo, bool surfaceCopy)
		{
			AnimationInfo copy = new AnimationInfo(characterInfo, aniName, aniGuid, type);
			copy.strKey = this.strKey.ToString();
			copy.key = this.key;
			copy.speed = this.speed;
			
			if(!surfaceCopy)
			{
				copy.playStyle = this.playStyle;
				copy.type = this.type;
				copy.animationEnableTime = this.animationEnableTime;
				copy.animationStartTime = this.animationStartTime;
				copy.animationStartTimeScaleReading = this.animationStartTimeScaleReading;
				copy.animationPauseTime = this.animationPauseTime;
				copy.actionAccomplished = this.actionAccomplished;
				if(this.boneAction != null)
				{
					copy.BoneAction = this.boneAction.Clone(characterInfo.character, characterInfo.character.graphicWindow.soundManager);
					// Assigning BoneAction took the clone's current, possibly speed-scaled value,
					// so the unscaled original is restored here.
					copy.secondsPerTimeScaleOriginal = this.secondsPerTimeScaleOriginal;
				}
				if(this.currentActionStep != null)
				{
					// Locates the equivalent step in the cloned action by matching
					// timeScaleReading. If several steps match, the last one wins.
					foreach(BoneActionStep boneActionStep in copy.boneAction.positionAction.steps)
					{
						if(boneActionStep.timeScaleReading == this.currentActionStep.timeScaleReading)
						{
							copy.currentActionStep = boneActionStep;
						}
					}
				}			
			}
			copy.maxActionKeyTime = this.maxActionKeyTime;
			// Lets callers that copied a whole character info find this animation's counterpart.
			this.copyToAnimation = copy;
			return copy;
		}
	
		/// <summary>
		/// Only records the pause moment and silences sound. Resume relies on animationPauseTime to
		/// shift the timeline.
		/// </summary>
		public virtual void Pause(float appTime)
		{
			this.animationPauseTime = appTime;
			if(this.boneAction.secondaryBuffer != null)
			{
				this.boneAction.secondaryBuffer.Stop();
			}
		}
		
		public virtual void Resume(float appTime)
		{
			// Moves both reference times forward by the paused span so elapsed time excludes the
			// pause. For example, pausing at 10 s and resuming at 13 s adds 3 s to each.
			float pauseTime = appTime - animationPauseTime;
			animationEnableTime += pauseTime;
			animationStartTime += pauseTime;
		}

		/// <summary>
		/// Example: start 0, start reading 0, secondsPerTimeScale 0.1 and appTime 12 give 120. With
		/// maxActionKeyTime 100, Loop yields 20 and other styles clamp to 100. Only one cycle is
		/// subtracted.
		/// </summary>
		public float GetAnimationTimePosition(float appTime)
		{
			float timePosition = (appTime - animationStartTime)/boneAction.secondsPerTimeScale + animationStartTimeScaleReading;
			if(timePosition > maxActionKeyTime)
			{
				if(this.playStyle == PlayStyle.Loop)
				{
					timePosition -= maxActionKeyTime;
				}
				else
				{
					timePosition = maxActionKeyTime;
				}
			}
			return timePosition;
		}
		
		/// <summary>
		/// For looped animations, ramps the acting character's self-blend position from 0 to 1 over
		/// the final stretch of each cycle so the loop end can blend toward its start.
		/// </summary>
		protected void SetSelfBlendingPosition(Character actingCharacter, float timePosition)
		{
			if(this.maxActionKeyTime > 0)

			{
				if(this.playStyle == PlayStyle.Loop)
				{
					float maxAnimationBlendingStartTime = maxAnimationSelfBlendingTime;
					float objectLifeTime = maxActionKeyTime * boneAction.secondsPerTimeScale;
					// The blend window is 0.5 s, shortened to half the cycle for short cycles. A
					// 0.6 s cycle gets a 0.3 s window.
					if(objectLifeTime < 2 * maxAnimationBlendingStartTime)
					{
						maxAnimationBlendingStartTime = objectLifeTime/2;
					}
					if((objectLifeTime - timePosition * boneAction.secondsPerTimeScale) < maxAnimationBlendingStartTime)
					{
						// Example: a 1 s cycle with 0.2 s remaining gives 1 - 0.2/0.5 = 0.6.
						float pos = 1 - (objectLifeTime - timePosition * boneAction.secondsPerTimeScale)/maxAnimationBlendingStartTime;
						if(pos < 0)
						{
							pos = 0;
						}
						if(pos > 1)
						{
							pos = 1;
						}
						actingCharacter.animationSelfBlendingPos = pos;
					}
					else
					{
						actingCharacter.animationSelfBlendingPos = 0;
					}
				}
				else
				{
					actingCharacter.animationSelfBlendingPos = 0;
				}
			}
			else
			{
				actingCharacter.animationSelfBlendingPos = 0;
			}
		}
		
		/// <summary>
		/// Mirror of the self-blend ramp at the start of a loop: the start-matrix blend falls from
		/// 1 at time 0 to 0 at the end of the window. For example, 0.1 s into a 0.5 s window gives
		/// 0.8.
		/// </summary>
		protected void SetStartMatrixBlendPos(float timePosition)
		{
			Character character;
			// The secondary animation drives the character's blending twin, and any other
			// animation drives the character itself.
			if(this == this.characterInfo.secondaryAnimationInfo)
			{
				character = this.characterInfo.character.animationBlendingCharacter;
			}
			else
			{
				character = this.characterInfo.character;
			}
			
			if(this.maxActionKeyTime > 0)
			{
				if(this.playStyle == PlayStyle.Loop)
				{
					float blendingPos = 0;
					float maxAnimationBlendingStartTime = 0.5F;
					float objectTime = this.maxActionKeyTime * this.boneAction.secondsPerTimeScale;
					if(objectTime < 2 * maxAnimationBlendingStartTime)
					{
						maxAnimationBlendingStartTime = objectTime/2;
					}
					float aniTime = timePosition * this.boneAction.secondsPerTimeScale;
					if(aniTime <= maxAnimationBlendingStartTime)
					{
						blendingPos = 1 - ((float)aniTime)/maxAnimationBlendingStartTime;
					}
					character.characterAnimationStartMatrixBlendingPos = blendingPos;
				}
				else
				{
					character.characterAnimationStartMatrixBlendingPos = 0;
				}
			}
			else
			{
				character.characterAnimationStartMatrixBlendingPos = 0;
			}
		}
		
		/// <summary>
		/// Converts elapsed time since enabling into the bone action's ActingTime, then either
		/// fully updates the chosen character or performs the end-of-animation dummy update, which
		/// never plays main-action sound.
		/// </summary>
		protected void UpdateCharacter(float appTime, float timePosition, BaseGraphicWindow graphicWindow, bool isDummyUpdateAtAnimationEndTime,
			bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
		{
			Character character;
			if(this == this.characterInfo.secondaryAnimationInfo)
			{
				character = this.characterInfo.character.animationBlendingCharacter;
			}
			else
			{
				character = this.characterInfo.character;
			}
			boneAction.ActingTime = (appTime - animationEnableTime)/boneAction.secondsPerTimeScale;
			if(!isDummyUpdateAtAnimationEndTime)
			{
				bool playMainActionSound = false;
				// Main-action sound plays only for the primary animation of a master character
				// info. Any active embedded animation flagged supressMainActionSound turns it off.
				if((this == this.characterInfo.primaryAnimationInfo) && (this.characterInfo is MasterCharacterInfo))
				{
					playMainActionSound = true;
					if(((MasterCharacterInfo)this.characterInfo).ActiveEmbededAnimations != null)
					{
						foreach(EmbededAnimationInfo embededAnimationInfo in ((MasterCharacterInfo)this.characterInfo).ActiveEmbededAnimations)
						{
							if(embededAnimationInfo.supressMainActionSound)
							{
								playMainActionSound = false;
							}
						}
					}
				}
				character.Update(timePosition, graphicWindow.soundManager, graphicWindow.matView, true, playMainActionSound, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
			}
			else 
			{
				character.DummyUpdateAtAnimationEnd(timePosition, graphicWindow.soundManager, graphicWindow.matView, true, false, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
			}
		}
		
		/// <summary>
		/// Speed 2 with an original 0.04 s per unit gives 0.02, so the action plays twice as fast.
		/// If no bone action is set yet, only speed is stored, and the setter of BoneAction does
		/// not apply it afterwards.
		/// </summary>
		public virtual void SetSpeed(float speed)
		{
			this.speed = speed;
			if(boneAction != null)
			{
				boneAction.secondsPerTimeScale = this.secondsPerTimeScaleOriginal / this.speed;
			}
		}

		public void StopSoundPlay()
		{
			if(boneAction != (BoneAction)null && boneAction.secondaryBuffer != (SecondaryBuffer)null)
			{
				boneAction.secondaryBuffer.Stop();
			}
		}
		
		public virtual void Dispose()
		{
			// Disposal only stops playback. The buffer is checked for Disposed first, since
			// stopping a disposed buffer is not attempted.
			if(boneAction != (BoneAction)null)
			{
				if(boneAction.secondaryBuffer != (SecondaryBuffer)null && !boneAction.secondaryBuffer.Disposed)
				{
					boneAction.secondaryBuffer.Stop();
				}
			}
		}
	}
	
	public class MasterAnimationInfo: AnimationInfo
	{
		public MasterAnimationInfo(CharacterInfo characterInfo, string aniName, string aniGuid, BoneAction.Type type) : 
			base(characterInfo, aniName, aniGuid, type) {}

	}
	
	/// <summary>
	/// Animation layered onto a master character's frames. Its weight fades in on Apply, can
	/// cross-fade from the pose it interrupted, and fades out while retreating until it removes
	/// itself from the master.
	/// </summary>
	public class EmbededAnimationInfo: MasterAnimationInfo
	{
		public float embededAnimationPlayRetreatTime;
		private ArrayList frameBlendingObjects;
		public ArrayList FrameBlendingObjects
		{
			get
			{
				return frameBlendingObjects;
			}
		}
		public override BoneAction BoneAction
		{
			get
			{
				return boneAction;
			}
			set
			{
				boneAction = value;
				if(value != null)
				{
					this.secondsPerTimeScaleOriginal = value.secondsPerTimeScale;
					// Rebuilds one blending object per frame the action animates, discarding any
					// objects from a previous action.
					frameBlendingObjects = new ArrayList();
					foreach(FrameDerived referencedFrame in boneAction.framesInAnimation)
					{
						frameBlendingObjects.Add(new FrameDerived.FrameBlendingObject(referencedFrame, boneAction));
					}
				}
			}
		}
		
		private float weight;
		public float Weight
		{
			get
			{
				return weight;
			}
		}
		private bool retreating = false;
		private float retreatingStartTime;
		private bool prevActionBlending = false;
		protected float maxAnimationBlendingTime = 0.5F;
		
		public EmbededAnimationInfo(CharacterInfo characterInfo, string aniName, string aniGuid, BoneAction.Type type) : base(characterInfo, aniName, aniGuid, type) {}
		
		/// <summary>
		/// Mirrors AnimationInfo.Copy but creates an EmbededAnimationInfo. Weight, retreat and
		/// cross-fade state start fresh in the copy.
		/// </summary>
		public override AnimationInfo Copy(CharacterInfo characterInfo, bool surfaceCopy)
		{
			EmbededAnimationInfo copy = new EmbededAnimationInfo(characterInfo, aniName, aniGuid, type);
			copy.strKey = this.strKey.ToString();
			copy.key = this.key;
			copy.speed = this.speed;
			
			if(!surfaceCopy)
			{
				copy.playStyle = this.playStyle;
				copy.type = this.type;
				copy.animationEnableTime = this.animationEnableTime;
				copy.animationStartTime = this.animationStartTime;
				copy.animationStartTimeScaleReading = this.animationStartTimeScaleReading;
				copy.animationPauseTime = this.animationPauseTime;
				copy.actionAccomplished = this.actionAccomplished;
				if(this.boneAction != null)
				{
					copy.BoneAction = this.boneAction.Clone(characterInfo.character, characterInfo.character.graphicWindow.soundManager);
					copy.secondsPerTimeScaleOriginal = this.secondsPerTimeScaleOriginal;
				}
				if(this.currentActionStep != null)
				{
					foreach(BoneActionStep boneActionStep in copy.boneAction.positionAction.steps)
					{
						if(boneActionStep.timeScaleReading == this.currentActionStep.timeScaleReading)
						{
							copy.currentActionStep = boneActionStep;
						}
					}
				}
			}
			copy.maxActionKeyTime = this.maxActionKeyTime;
			this.copyToAnimation = copy;
			return copy;
		}
		
		/// <summary>
		/// PlayStyle.Stop starts a fade-out; any other style restarts the animation from reading 0
		/// and registers it with the master character info. It does nothing when no bone action is
		/// set.
		/// </summary>
		public void Apply(float appTime, AnimationInfo.PlayStyle playStyle)
		{
			if(boneAction != null)
			{
				if(playStyle == PlayStyle.Stop)
				{
					// Repeated Stop calls keep the first retreat start time, so the fade is not
					// restarted.
					if(!this.retreating)
					{
						this.retreating = true;
						this.retreatingStartTime = appTime;
					}
				}
				else
				{
					this.playStyle = playStyle;
					this.actionAccomplished = false;
					this.retreating = false;
					animationEnableTime = appTime;
					animationStartTime = appTime;
					animationStartTimeScaleReading = 0;
					((MasterCharacterInfo)this.characterInfo).AddEmbededAnimation(this);
					foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
					{
						blendingObject.ResetStep();
					}
					// A weight above zero means the previous run is still visible. Its current
					// frame results are recorded so Update can cross-fade away from them instead
					// of snapping.
					if(weight > 0)
					{
						this.prevActionBlending = true;
						foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
						{
							blendingObject.RecordActionResult();
						}
					}
					else
					{
						this.prevActionBlending = false;
					}
				}
			}
		}
		
		/// <summary>
		/// Returns true on frames where a play cycle ends. Frame outputs are written into the
		/// blending objects, and the weight can reach zero and unregister the animation.
		/// </summary>
		public bool Update(float appTime, BaseGraphicWindow graphicWindow)
		{
			// Fade-in weight grows linearly over maxAnimationBlendingTime. For example, 0.1 s
			// after Apply with 0.5 s gives 0.2.
			this.weight = Math.Min(1, (appTime - animationEnableTime)/this.maxAnimationBlendingTime);
			float prevActionBlendingWeight = 0;
			if(this.prevActionBlending)
			{
				prevActionBlendingWeight = Math.Max(0, 1 - weight);
				if(prevActionBlendingWeight == 0)
				{
					this.prevActionBlending = false;
				}
				// During a cross-fade the total weight never drops below the previous pose's
				// share. At 0.2 fade-in, the previous weight is 0.8, so weight becomes 0.8.
				weight = Math.Max(weight, prevActionBlendingWeight);
			}
			
			float timePosition = (appTime - animationStartTime)/boneAction.secondsPerTimeScale + animationStartTimeScaleReading;
			
			bool animationCircleComplete = false;
			
			if(!this.actionAccomplished)
			{
				// Cleared on each unfinished frame, and set again only when a looped animation is
				// near its cycle end.
				this.characterInfo.character.primaryEmbededCharacter.animationSelfBlendingPos = 0;
				if(timePosition < this.maxActionKeyTime)
				{
					if(this.playStyle == PlayStyle.Loop)
					{
						this.SetSelfBlendingPosition(this.characterInfo.character.primaryEmbededCharacter, timePosition);
					}
					foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
					{
						blendingObject.Update(timePosition);
					}
					this.characterInfo.character.PlaySound(boneAction, timePosition, this.boneAction.secondsPerTimeScale, this.characterInfo.character.graphicWindow.matView, 0);
				}
				else
				{
					if(this.playStyle == PlayStyle.Loop && !this.disabled)
					{
						// Wraps into the next cycle, then rebases start time and reading so later
						// positions continue from the wrapped value.
						timePosition -= this.maxActionKeyTime;
						this.SetSelfBlendingPosition(this.characterInfo.character.primaryEmbededCharacter, timePosition);
						foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
						{
							blendingObject.Update(timePosition);
						}
						this.animationStartTime = appTime;
						this.animationStartTimeScaleReading = timePosition;
					}
					else 
					{
						if(!this.actionAccomplished)
						{
							foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
							{
								// Once-style, retreating-after-once or disabled animations stop on
								// their final key and are marked accomplished. From then on, the
								// outputs hold that pose.
								blendingObject.Update(this.maxActionKeyTime);
							}
							actionAccomplished = true;
						}
					}
					// Steps are reset at every cycle end so the next evaluation searches from the
					// first step.
					foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
					{
						blendingObject.ResetStep();
					}
					animationCircleComplete = true;

				}
				if(this.supressMainActionSound)
				{
					if(this.characterInfo.primaryAnimationInfo != null)
					{
						// Silences the primary animation's sound while this animation has not
						// finished.
						if(this.characterInfo.primaryAnimationInfo.BoneAction.secondaryBuffer != (SecondaryBuffer)null)
						{
							this.characterInfo.primaryAnimationInfo.BoneAction.secondaryBuffer.Stop();
						}
					}
				}
			}
			else
			{
				if(!this.retreating)
				{
					// Fade-out starts only after fade-in is complete and only for OnceAndRetreat
					// or disabled animations. A finished Once animation keeps holding its last
					// pose.
					if(this.weight >= 1)
					{
						if(this.playStyle == PlayStyle.OnceAndRetreat || this.disabled)
						{
							this.retreating = true;
							this.retreatingStartTime = appTime;
						}
					}
				}
			}
			if(this.retreating)
			{
				float timeIntervalAfterRetreated = appTime - retreatingStartTime;
				// The retreat factor falls to 0 over maxAnimationBlendingTime. Reaching weight 0
				// unregisters the animation from the master character info.
				float retreatingWeight = Math.Max(0, 1 - (timeIntervalAfterRetreated)/this.maxAnimationBlendingTime);
				this.weight *= retreatingWeight;
				if(this.weight == 0)
				{
					((MasterCharacterInfo)this.characterInfo).RemoveEmbededAnimation(this);
				}
			}
			
			// While cross-fading, outputs interpolate from the freshly updated pose toward the
			// recorded previous pose by the previous weight. Otherwise the update results pass
			// through unchanged.
			if(prevActionBlending)
			{
				foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
				{
					blendingObject.matrixOutput = My3DUtil.InterpulateBetween2Matrices(blendingObject.matrixUpdate,
						blendingObject.matrixPrev, prevActionBlendingWeight, false);
					blendingObject.vScaleOutput = (1-prevActionBlendingWeight) * blendingObject.vScaleUpdate + prevActionBlendingWeight * blendingObject.vScalePrev;
				}
			}
			else
			{
				foreach(FrameDerived.FrameBlendingObject blendingObject in frameBlendingObjects)
				{
					blendingObject.matrixOutput = blendingObject.matrixUpdate;
					blendingObject.vScaleOutput = blendingObject.vScaleUpdate;
				}
			}
			
			return animationCircleComplete;
		}
	}
}
