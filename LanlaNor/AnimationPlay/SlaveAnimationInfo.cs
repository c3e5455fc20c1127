/*
 * Plays one partner character's part in an engaged animation, driven by a MainAnimationInfo. Apply
 * makes it the character's primary animation without setting up a blending source. Update converts
 * elapsed time to a time-scale position and poses the character. At the end of a looping action it
 * acts only on the updateAtAnimationEndOnly and updateAfterUpdatingAtAnimationEndOnly flags that
 * the main animation sets around each call.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using LanlaNor;



namespace LanlaNor.AnimationPlay
{
    public class SlaveAnimationInfo : AnimationInfo
    {
        public SlaveAnimationInfo(CharacterInfo characterInfo, string aniName, string aniGuid, BoneAction.Type type)
            : base(characterInfo, aniName, aniGuid, type)
        {
        }

        /// <summary>
        /// Works like the main animation's Copy: a surface copy keeps only identity, key, speed and
        /// maxActionKeyTime, while a full copy also clones the bone action against the given
        /// character.
        /// </summary>
        public override AnimationInfo Copy(CharacterInfo characterInfo, bool surfaceCopy)
        {

            SlaveAnimationInfo newAni = new SlaveAnimationInfo(characterInfo, aniName, aniGuid, type);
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
                    newAni.boneAction = boneAction.Clone(characterInfo.character, characterInfo.character.graphicWindow.soundManager);
                    newAni.secondsPerTimeScaleOriginal = secondsPerTimeScaleOriginal;
                }
                if (currentActionStep != null)
                {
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
            this.copyToAnimation = newAni;
            return newAni;


        }

        /// <summary>
        /// Unlike the main Apply, this neither deactivates the old primary nor assigns a secondary.
        /// The character simply switches to this action with its blending positions reset.
        /// </summary>
        public void Apply(float appTime, PlayStyle playStyle)
        {
            if (boneAction != null)
            {
                this.actionAccomplished = false;

                this.playStyle = playStyle;
                // Standard and engaged actions never retreat, so OnceAndRetreat is reduced to
                // Once.
                if ((this.type == BoneAction.Type.Standard) || (this.type == BoneAction.Type.Engaged))
                {
                    if (this.playStyle == PlayStyle.OnceAndRetreat)
                    {
                        this.playStyle = PlayStyle.Once;
                    }
                }

                characterInfo.primaryAnimationInfo = this;
                characterInfo.character.ApplyBoneAction(boneAction);
                characterInfo.character.ClearBindingInfo();
                characterInfo.character.canBlendStartMatrix = false;
                characterInfo.character.animationSelfBlendingPos = 0.0f;
                characterInfo.character.characterAnimationStartMatrixBlendingPos = 0.0f;
                characterInfo.animationChangeTime = appTime;
                this.animationEnableTime = appTime;
                this.animationStartTime = appTime;
                this.animationStartTimeScaleReading = 0.0f;
            }

        }


        /// <summary>
        /// Returns true once the position reaches maxActionKeyTime. At a loop end reached without
        /// either flag set, the character is not updated but true is still returned.
        /// </summary>
        public bool Update(float appTime, BaseGraphicWindow graphicWindow, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
        {
            // Same conversion as the main animation, without the zero-length pin. For example, 2 s
            // elapsed at 0.5 s per unit with reading 1 gives 5.
            float timePosition = ((appTime - animationStartTime) / boneAction.secondsPerTimeScale) + animationStartTimeScaleReading;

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
                SetSelfBlendingPosition(targetCharacter, timePosition);
                SetStartMatrixBlendPos(timePosition);
                UpdateCharacter(appTime, timePosition, graphicWindow, false, canBlend, canBlendPosition, canBlendStartPosition,maintainPosition);
            }
            else
            {
                if (playStyle == PlayStyle.Loop)
                {
                    // Set by the main animation's end-frame pass. The character is posed at the
                    // exact last key.
                    if (updateAtAnimationEndOnly)
                    {
                        targetCharacter.animationSelfBlendingPos = 1.0f;

                        float tempPos;
                        tempPos = maxActionKeyTime;
                        UpdateCharacter(appTime, tempPos, graphicWindow, true, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
                    }
                    // Set by the main animation's wrap pass. One length is subtracted and the
                    // start time is always rebased to now, so the next call measures from the
                    // wrapped reading.
                    if (updateAfterUpdatingAtAnimationEndOnly)
                    {
                        timePosition -= maxActionKeyTime;
                        SetSelfBlendingPosition(targetCharacter, timePosition);
                        SetStartMatrixBlendPos(timePosition);
                        UpdateCharacter(appTime, timePosition, graphicWindow, false, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
                        animationStartTime = appTime;
                        animationStartTimeScaleReading = timePosition;

                    }
                }
                else
                {
                    // The final pose of a non-looping action is applied only once.
                    if (!actionAccomplished)
                    {
                        UpdateCharacter(appTime, maxActionKeyTime, graphicWindow, false, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
                        actionAccomplished = true;
                    }
                }
                accomplished = true;
            }
            return accomplished;


        }



    }



}
