/*
 * Drives a character's main animation and the slave animations of any partner characters engaged
 * with it. Apply hands the character over to this animation: the previous primary animation, or a
 * full copy of this one when it is re-applied, becomes the secondary blending source, and partners
 * are hidden. Then this becomes primary, its slaves are applied and the step base matrices are
 * re-anchored at the current position. Update turns elapsed time into a time-scale position and
 * poses the character. At the end of a looping action it re-anchors the steps and wraps.
 * InternalUpdate updates the partners in the order Character.SortUpdateItems gives, before or
 * after this character. Pause, Resume, SetSpeed and Dispose are forwarded to the partners.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using LanlaNor;



namespace LanlaNor.AnimationPlay
{
    public class MainAnimationInfo : MasterAnimationInfo
    {

        /// <summary>
        /// Stored by Apply and passed to every InternalUpdate, so the blending choice made at
        /// activation holds for every later Update.
        /// </summary>
        private bool canBlendPosition = false;
        private bool canBlendStartPosition = false; 
        /// <summary>
        /// The partner animations. Apply and InternalUpdate cast each element to
        /// SlaveAnimationInfo.
        /// </summary>
        public ArrayList engageAnimationInfos = new ArrayList();
       

        public MainAnimationInfo(CharacterInfo characterInfo, string aniName, string aniGuid, BoneAction.Type type)
            : base(characterInfo, aniName, aniGuid, type)
        {
        }

        /// <summary>
        /// A surface copy carries only the identity, key, speed and maxActionKeyTime. A full copy
        /// also clones the bone action and the timing state. The partner list is not copied, so the
        /// copy starts with an empty engageAnimationInfos.
        /// </summary>
        public override AnimationInfo Copy(CharacterInfo characterInfo, bool surfaceCopy)
        {

            MainAnimationInfo newAni = new MainAnimationInfo(characterInfo, aniName, aniGuid, type);
            newAni.strKey = strKey.ToString();
            newAni.key = key;
            newAni.speed = speed;
            if (!surfaceCopy)
            {
                newAni.playStyle = playStyle;
                newAni.type = type;
                newAni.isPrimaryAnimation = isPrimaryAnimation;
                newAni.animationEnableTime = animationEnableTime;
                newAni.animationStartTime = animationStartTime;
                newAni.animationStartTimeScaleReading = animationStartTimeScaleReading;
                newAni.animationPauseTime = animationPauseTime;
                newAni.actionAccomplished = actionAccomplished;

                if (boneAction != null)
                {
                    // The clone is bound to the target characterInfo's character and sound
                    // manager, not to the source's.
                    newAni.boneAction = boneAction.Clone(characterInfo.character, characterInfo.character.graphicWindow.soundManager);
                    newAni.secondsPerTimeScaleOriginal = secondsPerTimeScaleOriginal;
                }

                if (currentActionStep != null)
                {
                    // The current step is found again in the cloned action by its
                    // timeScaleReading. When several steps share a reading, the last one is
                    // chosen.
                    foreach (BoneActionStep boneActionStep in newAni.boneAction.positionAction.steps)
                    {
                        if (boneActionStep.timeScaleReading == currentActionStep.timeScaleReading)
                        {
                            newAni.currentActionStep = boneActionStep;
                        }
                    }
                }
            }
            newAni.maxActionKeyTime = maxActionKeyTime;
            // Records on the source which object was last copied from it.
            this.copyToAnimation = newAni;
            return newAni;

        }

        public void Apply(float appTime, PlayStyle playStyle, bool canBlendPosition, bool canBlendStartPosition)
        {
            if (boneAction != null)
            {
                this.canBlendPosition = canBlendPosition;
                this.canBlendStartPosition = canBlendStartPosition; 
                ArrayList originalAniInfosForEngaged = null;
                if (characterInfo.primaryAnimationInfo != null)
                {
                    // Only one animation of a character stays active: the old primary is switched
                    // off before this one is switched on.
                    characterInfo.primaryAnimationInfo.Active = false;
                }
                this.Active = true;
                // Re-applying the animation that is already primary restarts it. A full copy
                // becomes the blending source, so the old pose keeps playing while this one starts
                // from zero. Otherwise the previous primary itself becomes the blending source.
                if (this == characterInfo.primaryAnimationInfo)
                {
                    characterInfo.secondaryAnimationInfo = Copy(characterInfo, false);
                }
                else
                {
                    characterInfo.secondaryAnimationInfo = characterInfo.primaryAnimationInfo;
                }
                if (characterInfo.secondaryAnimationInfo != null)
                {
                    characterInfo.character.ApplyAnimationBlendingCharacterBoneAction(characterInfo.secondaryAnimationInfo.BoneAction);
                    if (this != characterInfo.primaryAnimationInfo)
                    {
                        // The outgoing animation was engaged and is being replaced. Its partners
                        // are hidden, each keeps its current animation as its secondary, and its
                        // blending character is cleared.
                        if ((characterInfo.secondaryAnimationInfo.type == BoneAction.Type.Engaged) && (((MainAnimationInfo)characterInfo.secondaryAnimationInfo).engageAnimationInfos != null))
                        {
                            originalAniInfosForEngaged = new ArrayList();
                            foreach (AnimationInfo aniInfo in ((MainAnimationInfo)characterInfo.secondaryAnimationInfo).engageAnimationInfos)
                            {
                                originalAniInfosForEngaged.Add(aniInfo);
                                aniInfo.characterInfo.character.visible = false;
                            }
                            foreach (AnimationInfo aniInfo in originalAniInfosForEngaged)
                            {
                                aniInfo.characterInfo.secondaryAnimationInfo = aniInfo.characterInfo.primaryAnimationInfo;
                                aniInfo.characterInfo.character.ApplyAnimationBlendingCharacterBoneAction(null);
                            }
                        }
                    }
                    else
                    {
                        // The engaged animation is being re-applied. Each partner gets a full copy
                        // of its animation as its secondary and blends from it. The copy made at
                        // 342 then takes these copies as its partner list, so the blend source
                        // drives copied partners.
                        if ((type == BoneAction.Type.Engaged) && (engageAnimationInfos != null))
                        {
                            originalAniInfosForEngaged = new ArrayList();
                            foreach (AnimationInfo aniInfo in engageAnimationInfos)
                            {
                                originalAniInfosForEngaged.Add(aniInfo);
                                aniInfo.characterInfo.character.visible = false;
                            }
                            ArrayList copies = new ArrayList();
                            foreach (AnimationInfo aniInfo in originalAniInfosForEngaged)
                            {
                                aniInfo.characterInfo.secondaryAnimationInfo = aniInfo.Copy(aniInfo.characterInfo, false);
                                aniInfo.characterInfo.character.ApplyAnimationBlendingCharacterBoneAction(aniInfo.characterInfo.secondaryAnimationInfo.BoneAction);
                                copies.Add(aniInfo.characterInfo.secondaryAnimationInfo);
                            }
                            ((MainAnimationInfo)characterInfo.secondaryAnimationInfo).engageAnimationInfos = copies;
                        }
                    }
                }
                else
                {
                    // There was no previous animation, so the current position and pose are handed
                    // to the secondary character directly. Engaged partners are hidden until the
                    // slave apply below makes them visible again.
                    characterInfo.character.TransferPositionAndPoseToSecondaryCharacter();

                    if ((characterInfo.engageCharacterInfos != null))
                    {
                        foreach (CharacterInfo engageCharInfo in characterInfo.engageCharacterInfos)
                        {
                            engageCharInfo.character.visible = false;
                           
                        }
                    }
                  
                   
                }
                 
                // The character now points at this animation, with binding info cleared and all
                // blending positions reset to zero.
                characterInfo.primaryAnimationInfo = this;
                characterInfo.character.ApplyBoneAction(boneAction);
                characterInfo.character.ClearBindingInfo();
                characterInfo.character.canBlendStartMatrix = false;
                characterInfo.character.animationSelfBlendingPos = 0.0f;
                characterInfo.character.characterAnimationStartMatrixBlendingPos = 0.0f;
                
                ArrayList baseStepContainers = null;
                // Each slave is applied and its partner made visible again. A partner that was
                // also in the outgoing engaged set keeps its secondary so it can blend. Every
                // other partner has its secondary cleared. A matched original is removed from the
                // list, so it is matched at most once.
                if (isPrimaryAnimation && (engageAnimationInfos != null))
                {
                    foreach (SlaveAnimationInfo engageAniInfo in engageAnimationInfos)
                    {
                        engageAniInfo.Apply(appTime, playStyle);
                        engageAniInfo.characterInfo.character.visible = true;
                        if (originalAniInfosForEngaged != null)
                        {
                            bool match = false;
                            foreach (AnimationInfo aniInfo in originalAniInfosForEngaged)
                            {
                                if (aniInfo.characterInfo == engageAniInfo.characterInfo)
                                {
                                    match = true;
                                    originalAniInfosForEngaged.Remove(aniInfo);
                                    break;
                                }

                            }
                            if (!match)
                            {
                                engageAniInfo.characterInfo.secondaryAnimationInfo = null;
                            }
                        }
                        else
                        {
                            engageAniInfo.characterInfo.secondaryAnimationInfo = null;
                        }
                    }
                    // The partners' bone actions go along with this one, so all steps are
                    // re-anchored to the main character's current position together.
                    baseStepContainers = new ArrayList();
                    foreach (SlaveAnimationInfo engageAniInfo in engageAnimationInfos)
                    {

                        baseStepContainers.Add(engageAniInfo.BoneAction);
                    }

                }
                if (isPrimaryAnimation)
                {
                    boneAction.positionAction.AdjustActionStepBaseMatrixByCharacterCurrentPosAsFirstStepPos(baseStepContainers, restoreToDesignedGroundHeightOnActivated, false);
                }

                characterInfo.animationChangeTime = appTime;
            }
            // Play style and timing are reset even when boneAction is null.
            this.playStyle = playStyle;
            // Standard and engaged actions never retreat, so OnceAndRetreat is reduced to Once.
            if ((type == BoneAction.Type.Standard) || (type == BoneAction.Type.Engaged))
            {
                if (this.playStyle == PlayStyle.OnceAndRetreat)
                {
                    this.playStyle = PlayStyle.Once;
                }
            }
            actionAccomplished = false;
            animationEnableTime = appTime;
            animationStartTime = appTime;
            animationStartTimeScaleReading = 0.0f;

        }


        /// <summary>
        /// Returns true once the time position has reached the end of the action, on every call
        /// after that point, looping or not. A secondary animation drives the blending character
        /// instead of the visible one.
        /// </summary>
        public bool Update(float appTime, BaseGraphicWindow graphicWindow, bool maintainPosition, bool setBaseTime)
        {
            // Elapsed seconds are converted to time-scale units and added to the reading at the
            // last rebase. Example: start 10 s, now 12 s, secondsPerTimeScale 0.5, reading 0,
            // gives 4. With maxActionKeyTime 3, this goes to the end branch.
            float timePosition = ((appTime - animationStartTime) / boneAction.secondsPerTimeScale) + animationStartTimeScaleReading;
            // A zero-length action is pinned at 0. Since 0 < 0 is false, it always takes the end
            // branch.
            if (maxActionKeyTime == 0)
            {
                timePosition = 0.0f;
            }
     
            bool accomplished = false;
            Character targetCharacter;
            if (this == characterInfo.secondaryAnimationInfo)
            {
                 targetCharacter = characterInfo.character.animationBlendingCharacter;
            }
            else
            {
                 targetCharacter = characterInfo.character;
            }
            targetCharacter.animationSelfBlendingPos = 0.0f;
            if (timePosition < maxActionKeyTime)
            {
                SetSelfBlendingPosition(targetCharacter,timePosition);
                SetStartMatrixBlendPos(timePosition);
                this.updateAtAnimationEndOnly = false;
                this.updateAfterUpdatingAtAnimationEndOnly = false;
                InternalUpdate(appTime, timePosition, graphicWindow, false, false,canBlendPosition, canBlendStartPosition, maintainPosition);
            }
            else
            {
                // Loop: first pose the exact end frame, then re-anchor the steps at the new
                // position, then play the wrapped remainder.
                if (playStyle == PlayStyle.Loop)
                {

                    targetCharacter.animationSelfBlendingPos = 1.0f;
                    this.updateAtAnimationEndOnly = true;
                    this.updateAfterUpdatingAtAnimationEndOnly = false;
                    // The first pass poses the exact end frame. updateAtAnimationEndOnly tells the
                    // slaves to do the same.
                    InternalUpdate(appTime, maxActionKeyTime, graphicWindow, true, false,canBlendPosition, canBlendStartPosition, maintainPosition);

                    if (type == BoneAction.Type.Engaged && engageAnimationInfos != null && engageAnimationInfos.Count > 0)
                    {
                        // Each partner's matrix and root frame matrix are recorded as they are at
                        // the end of the loop, and its binding info is cleared. The blending
                        // character stands in for a partner whose animation is its secondary.
                        foreach (AnimationInfo aniInfo in engageAnimationInfos)
                        {
                            Character charTemp2;
                            if (aniInfo == aniInfo.characterInfo.secondaryAnimationInfo)
                            {
                                charTemp2 = aniInfo.characterInfo.character.animationBlendingCharacter;
                            }
                            else
                            {
                                charTemp2 = aniInfo.characterInfo.character;
                            }

                            charTemp2.characterMatrixAtLastAnimationEnd = charTemp2.Matrix;
                            charTemp2.characterRootMatrixAtLastAnimationEnd = charTemp2.frameRoot.TransformMatrixPrev;
                            charTemp2.ClearBindingInfo();

                        }
                    }
    
                    if (type == BoneAction.Type.Engaged && this.engageAnimationInfos != null && engageAnimationInfos.Count > 0)
                    {
                        ArrayList baseStepContainers = new ArrayList();
                        foreach (AnimationInfo aniInfo in engageAnimationInfos)
                        {
                            baseStepContainers.Add(aniInfo.BoneAction);
                        }
                        // Re-anchoring is skipped for zero-length actions. The last argument marks
                        // whether this pass belongs to the secondary blending source.
                        if (boneAction.maxActionKeyTime > 0)
                        {
                            boneAction.positionAction.AdjustActionStepBaseMatrixByCharacterCurrentPosAsFirstStepPos(baseStepContainers, restoreToDesignedGroundHeightOnActivated, this == characterInfo.secondaryAnimationInfo);
                        }
                        foreach (AnimationInfo aniInfo in engageAnimationInfos)
                        {
                            Character charTemp3;
                            if (aniInfo == aniInfo.characterInfo.secondaryAnimationInfo)
                            {
                                charTemp3 = aniInfo.characterInfo.character.animationBlendingCharacter;
                            }
                            else
                            {
                                charTemp3 = aniInfo.characterInfo.character;
                            }
                            charTemp3.characterMatrixAtLastAnimationEnd = charTemp3.Matrix;
                            charTemp3.characterRootMatrixAtLastAnimationEnd = charTemp3.frameRoot.TransformMatrixPrev;
                            charTemp3.ClearBindingInfo();
                        }
                    }
                    else 
                    {
                        if (boneAction.maxActionKeyTime > 0)
                        {
                            boneAction.positionAction.AdjustActionStepBaseMatrixByCharacterCurrentPosAsFirstStepPos(null, restoreToDesignedGroundHeightOnActivated, this == characterInfo.secondaryAnimationInfo);
                        }
                    }

                    if (type == BoneAction.Type.Engaged && this.engageAnimationInfos != null && engageAnimationInfos.Count > 0)
                    {
                        foreach (AnimationInfo aniInfo in engageAnimationInfos)
                        {
                            Character charTemp4;
                            if (aniInfo == aniInfo.characterInfo.secondaryAnimationInfo)
                            {
                                charTemp4 = aniInfo.characterInfo.character.animationBlendingCharacter;
                            }
                            else
                            {
                                charTemp4 = aniInfo.characterInfo.character;
                            }

                            BoneActionStep firstStepEngaged = (BoneActionStep)aniInfo.BoneAction.positionAction.steps[0];
                            // A partner blends into its new start only when its base matrix
                            // differs from the first step's static base matrix by more than the
                            // tolerance scaled by its objectRadius.
                            if (My3DUtil.IsTwoMatricesIdentical(charTemp4.BaseMatrix, firstStepEngaged.baseMatrixStatic, aniInfo.characterInfo.character.objectRadius))
                            {
                                charTemp4.canBlendStartMatrix = false;
                            }
                            else
                            {
                                charTemp4.canBlendStartMatrix = true;
                            }
                        }
                    }
                    

                
                    // Only one action length is subtracted. Continuing the example, 4 - 3 gives 1.
                    // A position beyond twice the length stays past the end, and the next call
                    // takes the end branch again.
                    timePosition -= maxActionKeyTime;
                    SetSelfBlendingPosition(targetCharacter, timePosition);
                    SetStartMatrixBlendPos(timePosition);
                    this.updateAtAnimationEndOnly = false;
                    // This flag makes slaves play their own wrapped remainder and rebase their own
                    // start time.
                    this.updateAfterUpdatingAtAnimationEndOnly = true;
                    InternalUpdate(appTime, timePosition, graphicWindow, false, true,canBlendPosition, canBlendStartPosition, maintainPosition);


                    // When setBaseTime is false, the start time is left alone, so later positions
                    // keep growing from the original start.
                    if (setBaseTime)
                    {
                        animationStartTime = appTime;
                        animationStartTimeScaleReading = timePosition;
                    }
                }
                else
                {
           
                    // A non-looping action applies its final pose once. actionAccomplished stops
                    // repeated end updates until Apply resets it.
                    if (!actionAccomplished)
                    {
                        this.updateAtAnimationEndOnly = false;
                        this.updateAfterUpdatingAtAnimationEndOnly = false;
                        InternalUpdate(appTime, maxActionKeyTime, graphicWindow, false, false, canBlendPosition, canBlendStartPosition,maintainPosition);
                        actionAccomplished = true;
                    }
                }
                accomplished = true;
            }


            // Runs while the visible character is still blending in a new animation, for a
            // primary, non-embedded animation that is current.
            if (characterInfo.character.animationBlendingPos > 0.0f
                && this.isPrimaryAnimation
                && this == characterInfo.primaryAnimationInfo
                && this.type != BoneAction.Type.Embeded)
            {
           
                Matrix posFrameCombinMatBeforeBlending = characterInfo.character.posFrameCombinMatBeforeBlending;

                ArrayList baseActionList = new ArrayList();
                baseActionList.Add(boneAction);
                if (engageAnimationInfos != null)
                {
                    foreach (AnimationInfo aniInfo in engageAnimationInfos)
                    {
                        baseActionList.Add(aniInfo.BoneAction);
                    }
                }

                foreach (BoneAction baseAction in baseActionList)
                {
                    foreach (BoneActionStep step in baseAction.positionAction.steps)
                    {
                        // Steps attached to a frame are skipped. For the others, M42 (the Y
                        // translation of the Direct3D matrix) is saved before re-anchoring.
                        if (step.frameAttachTo == null)
                        {
                            step.baseMatrixHeightSave = step.baseMatrixStatic.M42;
                        }
                    }
                }

                boneAction.positionAction.AdjustActionStepBaseMatrixFromCharacterCurrentPosition(baseActionList, posFrameCombinMatBeforeBlending, restoreToDesignedGroundHeightOnActivated);

                foreach (BoneAction baseAction in baseActionList)
                {
                    // The saved heights are restored only when a binding has moved the target
                    // character, so the re-anchoring keeps its horizontal placement but not its
                    // new height. The check reads targetCharacter for every action in the list.
                    if (targetCharacter.positionHasbeenMovedByBinding)
                    {
                        foreach (BoneActionStep step in baseAction.positionAction.steps)
                        {
                            if (step.frameAttachTo == null)
                            {
                                step.baseMatrixStatic.M42 = step.baseMatrixHeightSave;
                            }
                        }
                    }
                }


            }

            return accomplished;
        }


        /// <summary>
        /// Partners sorted before this character are updated first, then this character, then the
        /// later partners. The earlier group receives false and the later group true for the fourth
        /// Update argument.
        /// </summary>
        private void InternalUpdate(float appTime, float timePosition, BaseGraphicWindow graphicWindow, bool updateAtAnimationEndOnly, bool updateAfterUpdatingAtAnimationEndOnly, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
        {

            ArrayList inFrontAniInfos;
            ArrayList inAfterAniInfos;

            OrderAnimations(timePosition, out inFrontAniInfos, out inAfterAniInfos);

            foreach (SlaveAnimationInfo aniInfo in inFrontAniInfos)
            {
                // The end-of-loop flags are set only for this call and cleared right after, so a
                // partner's own update never sees stale flags.
                aniInfo.updateAtAnimationEndOnly = updateAtAnimationEndOnly;
                aniInfo.updateAfterUpdatingAtAnimationEndOnly = updateAfterUpdatingAtAnimationEndOnly;
                ((SlaveCharacterInfo)aniInfo.characterInfo).Update(appTime, graphicWindow, this == characterInfo.primaryAnimationInfo, false, canBlendPosition, canBlendStartPosition, maintainPosition);
                aniInfo.updateAtAnimationEndOnly = false;
                aniInfo.updateAfterUpdatingAtAnimationEndOnly = false;
            }
            UpdateCharacter(appTime, timePosition, graphicWindow, this.updateAtAnimationEndOnly, true, canBlendPosition, canBlendStartPosition, maintainPosition);
            foreach (SlaveAnimationInfo aniInfo in inAfterAniInfos)
            {
                aniInfo.updateAtAnimationEndOnly = updateAtAnimationEndOnly;
                aniInfo.updateAfterUpdatingAtAnimationEndOnly = updateAfterUpdatingAtAnimationEndOnly;
                ((SlaveCharacterInfo)aniInfo.characterInfo).Update(appTime, graphicWindow, this == characterInfo.primaryAnimationInfo, true, canBlendPosition, canBlendStartPosition, maintainPosition);
                aniInfo.updateAtAnimationEndOnly = false;
                aniInfo.updateAfterUpdatingAtAnimationEndOnly = false;
            }
            
            
        }

        /// <summary>
        /// Both lists stay empty unless this is an engaged animation with partners.
        /// </summary>
        private void OrderAnimations(float timePosition, out ArrayList inFrontAniInfos, out ArrayList inAfterAniInfos)
        {
            inFrontAniInfos = new ArrayList();
            inAfterAniInfos = new ArrayList();
            
            if ((type == BoneAction.Type.Engaged) && (engageAnimationInfos != null) && engageAnimationInfos.Count > 0)
            {
                ArrayList aniInfos = new ArrayList();
                aniInfos.Add(this);
                foreach (object engageAniObj in engageAnimationInfos)
                {
                    aniInfos.Add(engageAniObj);
                }
                ArrayList characters = new ArrayList();
                foreach (AnimationInfo aniInfo in aniInfos)
                {
                    // The choice between blending and visible character rests on this animation's
                    // role, and it is applied to every partner alike.
                    if (this == characterInfo.secondaryAnimationInfo)
                    {
                        characters.Add(aniInfo.characterInfo.character.animationBlendingCharacter);
                    }
                    else
                    {
                        characters.Add(aniInfo.characterInfo.character);
                    }
                }

                // The loop below reads characters in their order after this call and maps each one
                // back to its animation info by matching bone actions. A matched info is removed,
                // so each info is placed once.
                Character.SortUpdateItems(characters, timePosition);
                ArrayList sortedAniInfos = new ArrayList();
                foreach (Character charTemp in characters)
                {
                    foreach (AnimationInfo aniInfo in aniInfos)
                    {
                        if (aniInfo.BoneAction == charTemp.boneAction)
                        {
                            sortedAniInfos.Add(aniInfo);
                            aniInfos.Remove(aniInfo);
                            break;
                        }
                    }
                }

                bool orderMatch = false;
                // Partners that sort before this animation go to the front list, and the rest go
                // to the after list.
                foreach (AnimationInfo aniInfo in sortedAniInfos)
                {
                    if (aniInfo == this)
                    {
                        orderMatch = true;
                    }
                    else
                    {
                        if (!orderMatch)
                        {
                            inFrontAniInfos.Add(aniInfo);
                        }
                        else
                        {
                            inAfterAniInfos.Add(aniInfo);
                        }
                    }
                }
            }
            else
            {
                ArrayList characters = new ArrayList();
                if (this == characterInfo.secondaryAnimationInfo)
                {
                    characters.Add(characterInfo.character.animationBlendingCharacter);
                }
                else
                {
                    characters.Add(characterInfo.character);
                }
                // The single character is still passed through SortUpdateItems, and no partner
                // lists are produced.
                Character.SortUpdateItems(characters, timePosition);
            }

        }

        public override void SetSpeed(float speed)
        {
            base.SetSpeed(speed);
            // Partners always run at the same speed as the main animation.
            if (engageAnimationInfos != null)
            {
                foreach (AnimationInfo aniInfo in engageAnimationInfos)
                {
                    aniInfo.SetSpeed(speed);
                }
            }

        }

        /// <summary>
        /// Drops the blending source of every engaged partner and zeroes its blending position, so
        /// the partners show only their current animation.
        /// </summary>
        public void ClearEngagedAnimationBlending()
        {
            if (type == BoneAction.Type.Engaged && this.engageAnimationInfos != null && engageAnimationInfos.Count > 0)
            {
                foreach (AnimationInfo aniInfo in engageAnimationInfos)
                {
                    aniInfo.characterInfo.secondaryAnimationInfo = null;
                    aniInfo.characterInfo.character.animationBlendingPos = 0.0f;
                }
            }
        }

        public override void Pause(float appTime)
        {
            base.Pause(appTime);
            if (type == BoneAction.Type.Engaged && this.engageAnimationInfos != null)
            {
                foreach (AnimationInfo aniInfo in engageAnimationInfos)
                {
                    aniInfo.characterInfo.Pause(appTime);
                }
            }
        }

        public override void Resume(float appTime)
        {
            base.Resume(appTime);
            if (type == BoneAction.Type.Engaged && this.engageAnimationInfos != null && engageAnimationInfos.Count > 0)
            {
                foreach (AnimationInfo aniInfo in engageAnimationInfos)
                {
                    aniInfo.characterInfo.Resume(appTime);
                }
            }
        }

        /// <summary>
        /// Partner animations are disposed before this one.
        /// </summary>
        public override void Dispose()
        {
            if (engageAnimationInfos != null)
            {
                foreach (AnimationInfo aniInfo in engageAnimationInfos)
                {
                    aniInfo.Dispose();
                }
            }
            
            base.Dispose();
        }



    }



}
