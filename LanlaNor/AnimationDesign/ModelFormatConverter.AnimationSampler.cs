/*
 * Samples a bone action played on one character and retargets each sampled pose onto another
 * character's skeleton, recording one pose entry per linked frame per sample.
 * PlayBoneActionToRetrieveSampleData first links frames between the two skeletons and, from their
 * current transforms, computes per-frame pivot-length ratios, per-axis length ratios and x-spin
 * alignment angles. It then steps the action through fractional time positions, updates the
 * characters (terrain characters first), adjusts the animated root frame and calls OnPoseSetup at
 * every step. OnPoseSetup applies the ratios while copying animated transforms onto the linked
 * target frames, converts the target skeleton's handedness and appends entries to
 * framePoseInfoHolderTable, which persists across calls. Nested helper types split polygon lists
 * by polygon-group set and smoothing flags and hold vertex, object and chunk data.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
    {
        #region AnimationSampler

        public partial class AnimationSampler
        {
            /// <summary>
            /// Describes one action to sample: the character, mesh and action to load, how many
            /// samples per action time unit, and whether character-level movement is moved into the
            /// root frame (Dynamic) or the root is rescaled in place (Static).
            /// PlayBoneActionToRetrieveSampleData reads name, actionID, type, keysPerScale and
            /// positionType.
            /// </summary>
            public class AnimationSet
            {
                public string name;
                /// <summary>
                /// Samples taken per action time unit; the sampler divides by it to get sub-unit
                /// positions and seconds per sample. Both constructors overwrite the initializer
                /// value of 3.
                /// </summary>
                public int keysPerScale = 3;
                public int maxScaleReading;
                public float secondsPerTimeScale;
                public AnimationSet.PositionType positionType;
                public int characterID, meshID, actionID;
                public BoneAction.Type type;
                public string typeName;
                public string groupName;
                public string originalName;
                public int playbackTypeIndex;

                public enum PositionType
                {
                    Static,
                    Dynamic
                }

                /// <summary>
                /// Convenience form that gives a Static position type, three keys per time unit and
                /// playback index 0.
                /// </summary>
                public AnimationSet(int characterID, int meshID, int actionID,
                    string typeName, string groupName, string originalName, string name)
                    : this(characterID, meshID, actionID,
                        typeName, groupName, originalName, name, false, 3, 0)
                {
                }
                public AnimationSet(int characterID, int meshID, int actionID,
                    string typeName, string groupName, string originalName, string name, bool dynamicPositionType, int keysPerScale,
                    int playbackTypeIndex)
                {
                    this.characterID = characterID;
                    this.meshID = meshID;
                    this.actionID = actionID;
                    // Only the exact names of Engaged and Standard are recognised. Any other typeName
                    // gives Embeded, while the raw string is still kept.
                    if (typeName == BoneAction.Type.Engaged.ToString())
                    {
                        this.type = BoneAction.Type.Engaged;
                    }
                    else if (typeName == BoneAction.Type.Standard.ToString())
                    {
                        this.type = BoneAction.Type.Standard;
                    }
                    else
                    {
                        this.type = BoneAction.Type.Embeded;
                    }
                    this.typeName = typeName;
                    this.groupName = groupName;
                    this.originalName = originalName;
                    this.name = name;
                    // true selects Dynamic, where the sampler moves the character's own matrix
                    // changes since the first sample into the root frame; false selects Static,
                    // where only the root translation and scale are rescaled.
                    if (dynamicPositionType == true)
                    {
                        this.positionType = AnimationSet.PositionType.Dynamic;
                    }
                    else
                    {
                        this.positionType = AnimationSet.PositionType.Static;
                    }
                    this.keysPerScale = keysPerScale;
                    this.playbackTypeIndex = playbackTypeIndex;
                }
            }

            public partial class FramePoseInfoHolder
            {
                public FrameDerived frame;

                Vector3 rotateAxisesSave1;
                float rotateAnglesSave1;
                Vector3 rotateAxisesSave2;
                float rotateAnglesSave2;
                float angleXSave_xyz;
                float angleYSave_xyz;
                float angleZSave_xyz;
                float angleXSave_zyx;
                float angleYSave_zyx;
                float angleZSave_zyx;


                /// <summary>
                /// Holds one FramePoseInfo per AddInfo call, in call order. Within one sampling run
                /// OnPoseSetup passes increasing times, so a run's entries are in time order; a
                /// later run appends after them.
                /// </summary>
                public ArrayList FramePoseInfos = new ArrayList();

                /// <summary>
                /// OnPoseSetup creates a holder the first time a target frame is sampled and keeps
                /// it in framePoseInfoHolderTable under that frame.
                /// </summary>
                public FramePoseInfoHolder(FrameDerived frame)
                {
                    this.frame = frame;
                }

                /// <summary>
                /// Appends exactly one record, built with a reference to this holder and the given
                /// time. OnPoseSetup calls it once per linked frame per sample, after the
                /// handedness conversion of the target skeleton.
                /// </summary>
                public void AddInfo(float time)
                {
                    FramePoseInfo framePoseInfo = new FramePoseInfo(this, time);
                    this.FramePoseInfos.Add(framePoseInfo);
                }

                public partial class FramePoseInfo
                {
                    FramePoseInfoHolder framePoseInfoHolder;

                    public float time;
                    public Matrix matrix;
                    public Vector3 translate;
                    public Vector3 rotationAxis;
                    public float rotationAngle;
                    public Quaternion quaternion;
                    public float angleX_xyz;
                    public float angleY_xyz;
                    public float angleZ_xyz;
                    public float angleX_zyx;
                    public float angleY_zyx;
                    public float angleZ_zyx;
                    public Vector3 vScaleMatrix;
                    public Vector3 vScaleAnimation;
                    public Vector3 vScaleAnimationParent;
                }
            }

            /// <summary>
            /// Plays aniSet's action on animationCharacter and, at every sample, retargets the pose
            /// onto character. Returns without sampling when no frames link, and throws when there
            /// are no frames to sample. It reinitializes animationCharacter's action, overwrites
            /// the linked frames' transforms of character, and disposes extra engaged characters
            /// created for the run.
            /// </summary>
            void PlayBoneActionToRetrieveSampleData(Character character, Character animationCharacter, AnimationSet aniSet)
            {
                #region Collecting Scaling Infomation

                // Maps frames of animationCharacter (keys) to frames of character (values); every
                // later lookup indexes it with an animation-side frame.
                Hashtable sourceFrame_targetFrame_table = ModelFormatConverter.BuildFrameLinkTableBTWTwoCharacters(
                    aniSet.name, animationCharacter, character, graphicWindow);

                if (sourceFrame_targetFrame_table.Keys.Count == 0)
                {
                    return;
                }

                // Both skeletons' frame matrices are refreshed here, before their transforms are
                // read and compared as the reference pose for all ratio and angle tables below.
                character.UpdateFrameMatrices();
                animationCharacter.UpdateFrameMatrices();

                // All three tables are keyed by the target frame, so OnPoseSetup can index them
                // with the value it gets from the link table.
                Hashtable framePivotScaleTable = new Hashtable();
                Hashtable frameMatrixScaleTable = new Hashtable();
                Hashtable xSpinAlignTable = new Hashtable();
                foreach (FrameDerived frame in animationCharacter.allFrames)
                {
                    FrameDerived targetFrame = (FrameDerived)sourceFrame_targetFrame_table[frame];

                    if (targetFrame != null)
                    {
                        #region Scale the pivot
                        Vector3 vTemp;
                        float sourceRootPivotLength;
                        // The translation row (M41, M42, M43) of the local transform is the
                        // frame's offset from its parent; its length is compared between the two
                        // skeletons.
                        vTemp = new Vector3(frame.transformPrev.M41, frame.transformPrev.M42, frame.transformPrev.M43);
                        sourceRootPivotLength = vTemp.Length();
                        float targetRootPivotLenth;
                        vTemp = new Vector3(targetFrame.transformPrev.M41, targetFrame.transformPrev.M42, targetFrame.transformPrev.M43);
                        targetRootPivotLenth = vTemp.Length();

                        float scalePivot;
                        // Example: source offset (0, 3, 4) has length 5 and a target length of 10
                        // gives 2, so sampled offsets are doubled. A zero-length source gives
                        // infinity or NaN (0/0), which falls back to 1, leaving offsets unscaled.
                        scalePivot = targetRootPivotLenth / sourceRootPivotLength;
                        if (float.IsInfinity(scalePivot) || float.IsNaN(scalePivot))
                        {
                            scalePivot = 1;
                        }
                        framePivotScaleTable[targetFrame] = scalePivot;
                        #endregion

                        #region Scale the frame matrix
                        float sourceX, targetX;
                        // The length of each rotation row is that axis's scale. Example: source X
                        // row length 1 and target 2 give scaleX 2; a zero-length source row again
                        // falls back to 1.
                        vTemp = new Vector3(frame.transformPrev.M11, frame.transformPrev.M12, frame.transformPrev.M13);
                        sourceX = vTemp.Length();
                        vTemp = new Vector3(targetFrame.transformPrev.M11, targetFrame.transformPrev.M12, targetFrame.transformPrev.M13);
                        targetX = vTemp.Length();

                        float scaleX;
                        scaleX = targetX / sourceX;
                        if (float.IsInfinity(scaleX) || float.IsNaN(scaleX))
                        {
                            scaleX = 1;
                        }

                        float sourceY, targetY;
                        vTemp = new Vector3(frame.transformPrev.M21, frame.transformPrev.M22, frame.transformPrev.M23);
                        sourceY = vTemp.Length();
                        vTemp = new Vector3(targetFrame.transformPrev.M21, targetFrame.transformPrev.M22, targetFrame.transformPrev.M23);
                        targetY = vTemp.Length();

                        float scaleY;
                        scaleY = targetY / sourceY;
                        if (float.IsInfinity(scaleY) || float.IsNaN(scaleY))
                        {
                            scaleY = 1;
                        }

                        float sourceZ, targetZ;
                        vTemp = new Vector3(frame.transformPrev.M31, frame.transformPrev.M32, frame.transformPrev.M33);
                        sourceZ = vTemp.Length();
                        vTemp = new Vector3(targetFrame.transformPrev.M31, targetFrame.transformPrev.M32, targetFrame.transformPrev.M33);
                        targetZ = vTemp.Length();

                        float scaleZ;
                        scaleZ = targetZ / sourceZ;
                        if (float.IsInfinity(scaleZ) || float.IsNaN(scaleZ))
                        {
                            scaleZ = 1;
                        }

                        // OnPoseSetup multiplies the X, Y and Z rows of every sampled transform by
                        // these three ratios.
                        frameMatrixScaleTable[targetFrame] = new Vector3(scaleX, scaleY, scaleZ);
                        #endregion

                        #region Calculate x_spin_align
                        // Measures how far the target's Y axis is spun around its X axis compared
                        // with the source, once both X axes are made to coincide.
                        Matrix sourceMatrix = frame.TransformationMatrix;
                        // When the parent is right-handed, negating the third column flips the z
                        // component of each axis row, mirroring the matrix into the other
                        // handedness before it is compared; the angle is negated back after.
                        if (frame.parentFrame != null && frame.parentFrame.isRightHanded)
                        {
                            sourceMatrix.M13 = -sourceMatrix.M13;
                            sourceMatrix.M23 = -sourceMatrix.M23;
                            sourceMatrix.M33 = -sourceMatrix.M33;
                        }
                        Matrix targetMatrix = targetFrame.TransformationMatrix;
                        if (targetFrame.parentFrame != null && targetFrame.parentFrame.isRightHanded)
                        {
                            targetMatrix.M13 = -targetMatrix.M13;
                            targetMatrix.M23 = -targetMatrix.M23;
                            targetMatrix.M33 = -targetMatrix.M33;
                        }
                        Vector3 sourceXAxis = new Vector3(sourceMatrix.M11, sourceMatrix.M12, sourceMatrix.M13);
                        Vector3 targetXAxis = new Vector3(targetMatrix.M11, targetMatrix.M12, targetMatrix.M13);
                        // The cross product of the two X axes is the axis that rotates one onto
                        // the other. When the axes are parallel it has no direction, so after
                        // normalizing it is not of unit length and the check below fails.
                        Vector3 xxAxis = Vector3.Cross(sourceXAxis, targetXAxis);
                        xxAxis.Normalize();
                        // Passes only when normalizing produced a near-unit axis, that is, when
                        // the X axes are not parallel.
                        if (Math.Abs(1 - xxAxis.Length()) < 0.1f)
                        {
                            float fAngle = My3DUtil.GetAngleBetweenTwoVectors(sourceXAxis, targetXAxis, xxAxis);
                            // Rotates the source matrix about that axis by the angle between the X
                            // axes, so its X row lines up with the target's X row; only the
                            // remaining spin of the Y row is left to measure.
                            Matrix matRotateTemp = My3DUtil.GetRotatedMatrix(sourceMatrix, xxAxis, false, fAngle);
                            Vector3 xTempAxis = new Vector3(matRotateTemp.M21, matRotateTemp.M22, matRotateTemp.M23);
                            Vector3 xTargetAxis = new Vector3(targetMatrix.M21, targetMatrix.M22, targetMatrix.M23);
                            // The spin is the angle from the rotated source Y row to the target Y
                            // row, measured about the target X axis.
                            float xSpinAlign = My3DUtil.GetAngleBetweenTwoVectors(xTempAxis, xTargetAxis, targetXAxis);
                            if (frame.parentFrame != null && frame.parentFrame.isRightHanded)
                            {
                                xSpinAlign = -xSpinAlign;
                            }
                            xSpinAlignTable[targetFrame] = xSpinAlign;
                        }
                        else if (Vector3.Dot(sourceXAxis, targetXAxis) > 0)
                        {
                            // X axes are parallel and point the same way, so no rotation is needed
                            // and the Y rows are compared directly about the target X axis.
                            Vector3 sourceYAxis = new Vector3(sourceMatrix.M21, sourceMatrix.M22, sourceMatrix.M23);
                            Vector3 targetYAxis = new Vector3(targetMatrix.M21, targetMatrix.M22, targetMatrix.M23);
                            float xSpinAlign = My3DUtil.GetAngleBetweenTwoVectors(
                                sourceYAxis, targetYAxis, targetXAxis);
                            if (frame.parentFrame != null && frame.parentFrame.isRightHanded)
                            {
                                xSpinAlign = -xSpinAlign;
                            }
                            xSpinAlignTable[targetFrame] = xSpinAlign;
                        }
                        else
                        {
                            // X axes are parallel but opposed; the spin is recorded as 0.
                            xSpinAlignTable[targetFrame] = 0F;
                        }
                        #endregion
                    }
                }
                #endregion
                int time;

                // Copied once so the sampling loop and seconds-per-sample use the same value.
                int keysPerScale = aniSet.keysPerScale;
                bool isDynamicPosition = aniSet.positionType == AnimationSet.PositionType.Dynamic;

                #region Foundation of getting animation
                // Loading the action may change animationCharacter.meshID; it is saved here and
                // written back after the call so the change does not persist.
                int oldMeshID = animationCharacter.meshID;
                // Loads aniSet.actionID onto animationCharacter, which sets the boneAction read
                // below for the frame list, key times and seconds per time unit.
                AnimationStorer.InitializeCharacterActionFromDataSet(null, null,
                    animationCharacter, aniSet.actionID, this.graphicWindow, graphicWindow.soundManager,
                    null, true, false);
                animationCharacter.meshID = oldMeshID;

                ArrayList characters = new ArrayList();

                #region Determine and setup extra characters
                // Engaged actions set up the engaged characters, update them at every sample and
                // dispose of them at the end. For other actions, characters stays empty, so the
                // loop updates only animationCharacter. Constraint targets are still assigned from
                // a one-character list.
                if (aniSet.type == BoneAction.Type.Engaged)
                {
                    characters.Add(animationCharacter);
                    AnimationStorer.InitializeEngagedCharacters(null, animationCharacter, null,
                        null, -1, characters, graphicWindow, false);
                    Character.AssignFrameConstraintTargets(characters);
                }
                else
                {
                    ArrayList tempCharacters = new ArrayList();
                    tempCharacters.Add(animationCharacter);
                    Character.AssignFrameConstraintTargets(tempCharacters);
                }
                #endregion
                #region getting animation key frames
                FrameDerived[] framesInAnimation = animationCharacter.boneAction.framesInAnimation;
                // Engaged actions, or actions without a frame list, sample every frame of the
                // character.
                if (framesInAnimation == null || animationCharacter.boneAction.type == BoneAction.Type.Engaged)
                {
                    framesInAnimation = animationCharacter.allFrames;
                }
                // An empty or missing frame list leaves nothing to sample, so the run stops with
                // an exception.
                if (framesInAnimation == null || framesInAnimation.Length == 0)
                {
                    throw new Exception();
                }
                #endregion
                #endregion

                // Last key time of the action in time units; it is the upper bound of the sampling
                // loop.
                int maxTime = animationCharacter.boneAction.MaxActionKeyTime;

                #region determine max time for running poses
                {
                    // Only non-empty for engaged actions; the longest action among all engaged
                    // characters extends the run so every participant plays to its end.
                    if (characters.Count > 0)
                    {
                        foreach (Character eachCharacter in characters)
                        {
                            if (maxTime < eachCharacter.boneAction.MaxActionKeyTime)
                            {
                                maxTime = eachCharacter.boneAction.MaxActionKeyTime;
                            }
                        }
                    }
                }
                #endregion

                // When the product is unregistered and the window is not debugging, maxTime is
                // scaled by a random ratio in [0.7, 0.9) and rounded. Example: maxTime 100 and
                // ratio 0.8 give 80.
                if (!this.productRegistered && !this.graphicWindow.Debuging)
                {
                    float fRatio = 0.7f + ((float)new Random(DateTime.Now.Millisecond).NextDouble() * 0.2f);
                    maxTime = (int)(fRatio * maxTime + 0.5f);
                    MessageBox.Show("The product has not been registered, only about 80% of the animation will be exported.", "Exporting Animation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                #region read animation data
                float secondsPerTimeScale = animationCharacter.boneAction.secondsPerTimeScale;
                // Example: 1 second per time unit with 3 keys gives 1/3 second between samples.
                float secondsPerTime = secondsPerTimeScale / keysPerScale;
                // Reference values taken at the first sample: the character's matrix and its X
                // scale. Later samples compare against these, not against the previous sample.
                Matrix matRootPrev = Matrix.Identity;
                float xLengthCharacterPrev = 1F;
                float startTime = 0;
                ArrayList terrainCharacters, charactersInPlay;
                // Brings every engaged character to time 0 before sampling, terrain characters
                // first. For non-engaged actions the list is empty, so nothing is updated here.
                ReorderCharactersBeforeUpdate(characters, startTime, out terrainCharacters, out charactersInPlay);
                foreach (Character each in terrainCharacters)
                {
                    each.UpdateCharacter(startTime);
                }
                foreach (Character each in charactersInPlay)
                {
                    each.UpdateCharacter(startTime);
                }
                // Example with keysPerScale 3 and maxTime 2: time 0 samples 0, 1/3, 2/3; time 1
                // samples 1, 4/3, 5/3; time 2 samples only 2. That is maxTime * keysPerScale + 1 =
                // 7 samples.
                for (time = 0; time <= maxTime; time++)
                {
                    int keyNum;
                    keyNum = keysPerScale;
                    // The last time unit takes a single sample at maxTime itself, so nothing past
                    // the end of the action is sampled.
                    if (time == maxTime)
                    {
                        keyNum = 1;
                    }
                    for (int num = 0; num < keyNum; num++)
                    {
                        // Non-engaged action: only animationCharacter is updated to this position.
                        if (characters.Count == 0)
                        {
                            float timePosition = time + (float)num / keysPerScale;
                            ArrayList tempCharacters = new ArrayList();
                            tempCharacters.Add(animationCharacter);
                            ReorderCharactersBeforeUpdate(tempCharacters, timePosition, out terrainCharacters, out charactersInPlay);
                            animationCharacter.UpdateCharacter(timePosition);
                        }
                        else
                        {
                            float timePosition = time + (float)num / keysPerScale;
                            // Engaged action: all characters are updated in sorted order, terrain
                            // characters before the rest.
                            ReorderCharactersBeforeUpdate(characters, timePosition, out terrainCharacters, out charactersInPlay);
                            foreach (Character each in terrainCharacters)
                            {
                                each.UpdateCharacter(timePosition);
                            }
                            foreach (Character each in charactersInPlay)
                            {
                                each.UpdateCharacter(timePosition);
                            }
                        }

                        // The first sample only stores the reference matrix and X scale; the root
                        // frame is left as played.
                        if (time == 0 && num == 0)
                        {
                            matRootPrev = animationCharacter.Matrix;
                            xLengthCharacterPrev = animationCharacter.VScale.X;
                        }
                        else if (isDynamicPosition)
                        {
                            // Dynamic: the root transform is multiplied by the character's matrix
                            // and the inverse of the first-sample matrix, so movement of the
                            // character since the first sample ends up in the root frame. Scale
                            // picked up this way is then taken out of the rotation rows and put
                            // into vScale.
                            Vector3 vTemp;
                            float xLengthPrev = animationCharacter.frameRoot.transformPrev.M11;
                            vTemp = new Vector3(animationCharacter.frameRoot.transformPrev.M11,
                                animationCharacter.frameRoot.transformPrev.M12,
                                animationCharacter.frameRoot.transformPrev.M13);
                            xLengthPrev = vTemp.Length();
                            animationCharacter.frameRoot.transformPrev = animationCharacter.frameRoot.transformPrev * animationCharacter.Matrix * Matrix.Invert(matRootPrev);
                            float xLengthCharacter = animationCharacter.frameRoot.transformPrev.M11;
                            vTemp = new Vector3(animationCharacter.frameRoot.transformPrev.M11,
                                animationCharacter.frameRoot.transformPrev.M12,
                                animationCharacter.frameRoot.transformPrev.M13);
                            xLengthCharacter = vTemp.Length();
                            // Example: if the root X row length goes from 1 to 2, the ratio is 2,
                            // vScale doubles and all nine rotation entries are halved, so the rows
                            // keep their earlier length.
                            animationCharacter.frameRoot.vScale *= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M11 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M12 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M13 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M21 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M22 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M23 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M31 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M32 /= (xLengthCharacter / xLengthPrev);
                            animationCharacter.frameRoot.transformPrev.M33 /= (xLengthCharacter / xLengthPrev);
                        }
                        else
                        {
                            // Static: the root offset and vScale follow the change in the
                            // character's X scale since the first sample. Example: first-sample X
                            // scale 1 and current 1.5 give rate 1.5, scaling the translation row
                            // and vScale by 1.5.
                            float rate = animationCharacter.VScale.X / xLengthCharacterPrev;
                            animationCharacter.frameRoot.transformPrev.M41 *= rate;
                            animationCharacter.frameRoot.transformPrev.M42 *= rate;
                            animationCharacter.frameRoot.transformPrev.M43 *= rate;
                            animationCharacter.frameRoot.vScale *= rate;
                        }
                        // Pose time in seconds is the sample index times secondsPerTime. Example:
                        // time 1, num 2, 3 keys, 1/3 second per sample give (3 + 2) / 3 = 1.667
                        // seconds.
                        float poseTime = (time * keysPerScale + num) * secondsPerTime;
                        this.OnPoseSetup(character, animationCharacter, sourceFrame_targetFrame_table,
                             framePivotScaleTable, frameMatrixScaleTable,
                             xSpinAlignTable, framesInAnimation, poseTime);
                    }
                }
                #endregion

                #region Clean up & remove extra characters
                // Only characters other than animationCharacter that differ from it in characterID
                // or meshID are disposed; characters matching it in both IDs are left undisposed.
                if (characters.Count > 0)
                {
                    foreach (Character eachCharacter in characters)
                    {
                        if (eachCharacter != animationCharacter)
                        {
                            if (eachCharacter.characterID != animationCharacter.characterID
                                || eachCharacter.meshID != animationCharacter.meshID)
                            {
                                eachCharacter.Dispose(false);
                            }
                        }
                    }
                }
                #endregion
            }

            /// <summary>
            /// Copies the current animated pose onto character for the linked frames and records
            /// one pose entry per linked frame. The pivot and matrix tables must hold an entry for
            /// every target frame reached through framesInAnimation, since their values are unboxed
            /// without a check.
            /// </summary>
            private void OnPoseSetup(Character character, Character animationCharacter,
                Hashtable aniFrame_targetFrame_table, Hashtable framePivotScaleTable,
                Hashtable frameMatrixScaleTable, Hashtable xSpinAlignTable, FrameDerived[] framesInAnimation, float time)
            {
                ArrayList addedAniFrame = new ArrayList();
                foreach (FrameDerived aniFrame in framesInAnimation)
                {
                    FrameDerived targetFrame =
                        (FrameDerived)aniFrame_targetFrame_table[aniFrame];

                    if (targetFrame != null)
                    {
                        // The animated local transform is copied whole, then its translation row
                        // is scaled by the pivot ratio and each rotation row by its axis ratio,
                        // fitting the pose to the target's proportions.
                        targetFrame.transformPrev = aniFrame.transformPrev;
                        targetFrame.transformPrev.M41 *= (float)framePivotScaleTable[targetFrame];
                        targetFrame.transformPrev.M42 *= (float)framePivotScaleTable[targetFrame];
                        targetFrame.transformPrev.M43 *= (float)framePivotScaleTable[targetFrame];
                        Vector3 vTemp = (Vector3)frameMatrixScaleTable[targetFrame];
                        targetFrame.transformPrev.M11 *= vTemp.X;
                        targetFrame.transformPrev.M12 *= vTemp.X;
                        targetFrame.transformPrev.M13 *= vTemp.X;
                        targetFrame.transformPrev.M21 *= vTemp.Y;
                        targetFrame.transformPrev.M22 *= vTemp.Y;
                        targetFrame.transformPrev.M23 *= vTemp.Y;
                        targetFrame.transformPrev.M31 *= vTemp.Z;
                        targetFrame.transformPrev.M32 *= vTemp.Z;
                        targetFrame.transformPrev.M33 *= vTemp.Z;
                        // vScale is copied unchanged; none of the ratios are applied to it.
                        targetFrame.vScale = aniFrame.vScale;

                        // Collects only frames that received a pose, so only they get pose entries
                        // below.
                        addedAniFrame.Add(targetFrame);
                    }
                }
                // The target takes the animation character's matrix but with its position zeroed
                // before the handedness conversion.
                character.Matrix = animationCharacter.Matrix;
                character.Position = Vector3.Empty;
                // convertToLeftHanded selects the left-handed conversion; otherwise the
                // right-handed one is applied using convertMat.
                if (convertToLeftHanded)
                {
                    Character.ConvertSkeletonToLeftHandedMatrix(character);
                }
                else
                {
                    Character.ConvertSkeletonToRightHandedMatrix(character, this.convertMat);
                }
                foreach (FrameDerived frame in addedAniFrame)
                {
                    // The holder for a frame is created on its first sample and reused for every
                    // later sample and run.
                    if (framePoseInfoHolderTable[frame] == null)
                    {
                        this.framePoseInfoHolderTable[frame] =
                            new AnimationSampler.FramePoseInfoHolder(frame);
                    }
                    AnimationSampler.FramePoseInfoHolder framePoseInfoHolder =
                       (AnimationSampler.FramePoseInfoHolder)
                       this.framePoseInfoHolderTable[frame];
                    framePoseInfoHolder.AddInfo(time);
                }
            }

            /// <summary>
            /// Splits characters into terrain characters and the rest, each keeping the order given
            /// by SortUpdateItems at timePosition. Callers update the terrain list first.
            /// </summary>
            private void ReorderCharactersBeforeUpdate(ArrayList characters, float timePosition,
                out ArrayList terrainCharacters, out ArrayList charactersInPlay)
            {
                // Sorting a copy leaves the caller's list in its own order.
                ArrayList charactersInUpdateOrder = new ArrayList();
                foreach (Character eachCharacter in characters)
                {
                    charactersInUpdateOrder.Add(eachCharacter);
                }
                Character.SortUpdateItems(charactersInUpdateOrder, timePosition);
                terrainCharacters = new ArrayList();
                foreach (Character item in charactersInUpdateOrder)
                {
                    // Terrain characters and the rest are collected in two passes over the same
                    // sorted list, so each output list keeps the sorted relative order.
                    if (item is TerrainCharacter)
                    {
                        terrainCharacters.Add(item);
                    }
                }
                charactersInPlay = new ArrayList();
                foreach (Character item in charactersInUpdateOrder)
                {
                    if (!(item is TerrainCharacter))
                    {
                        charactersInPlay.Add(item);
                    }
                }
            }

            #region matrix decomposition
            /// <summary>
            /// Applies the x-spin alignment measure to one matrix against the identity: the spin of
            /// the matrix's Y row about world X once its X row is rotated onto world X. Returns
            /// null when the X row is parallel to world X but points the opposite way (dot product
            /// not positive).
            /// </summary>
            private ReferenceFloat GetAxisYOrientAngle(Matrix matrix)
            {
                Matrix matrixTemp = matrix;
                Matrix matrixTemp1 = Matrix.Identity;

                Vector3 vTemp_MY_V = new Vector3(matrixTemp.M11, matrixTemp.M12, matrixTemp.M13);
                Vector3 vTemp_MY_V1 = new Vector3(matrixTemp1.M11, matrixTemp1.M12, matrixTemp1.M13);
                // The identity X row is (1, 0, 0); crossing the matrix's X row with it gives the
                // rotation axis, which has no direction when the two are parallel.
                Vector3 aOuterTemp = Vector3.Cross(vTemp_MY_V, vTemp_MY_V1);
                aOuterTemp.Normalize();
                
                ReferenceFloat result = null;
                if (Math.Abs(1 - aOuterTemp.Length()) < 0.1f)
                {
                    float fAngle = My3DUtil.GetAngleBetweenTwoVectors(vTemp_MY_V, vTemp_MY_V1, aOuterTemp);
                    Matrix matRotateTemp = My3DUtil.GetRotatedMatrix(matrixTemp, aOuterTemp, false, fAngle);
                    Vector3 xTempAxis = new Vector3(matRotateTemp.M21, matRotateTemp.M22, matRotateTemp.M23);
                    Vector3 xTargetAxis = new Vector3(matrixTemp1.M21, matrixTemp1.M22, matrixTemp1.M23);
                    float xSpinAlign = My3DUtil.GetAngleBetweenTwoVectors(xTempAxis, xTargetAxis, vTemp_MY_V1);
                    result = new ReferenceFloat(xSpinAlign);
                }
                else if (Vector3.Dot(vTemp_MY_V, vTemp_MY_V1) > 0)
                {
                    // X row is parallel to world X and in the same direction, so the Y rows are
                    // compared directly without a rotation.
                    Vector3 vTemp_MY_V2 = new Vector3(matrixTemp.M21, matrixTemp.M22, matrixTemp.M23);
                    Vector3 vTemp_MY_V3 = new Vector3(matrixTemp1.M21, matrixTemp1.M22, matrixTemp1.M23);
                    float xSpinAlign = My3DUtil.GetAngleBetweenTwoVectors(
                        vTemp_MY_V2, vTemp_MY_V3, vTemp_MY_V1);
                    result = new ReferenceFloat(xSpinAlign);
                }
                return result;
            }
            #endregion
        #endregion
        }

        #region MyObj
        /// <summary>
        /// Pairs a BaseVertex with arrays for its smooth-group and attaching-group entries and an
        /// index; the constructor fills only the vertex.
        /// </summary>
        class Point_OBJ
		{
			public BaseVertex vertx;
			public Point_OBJ_VSG[] vsgPoints;
			public Point_OBJ_VAG[] vagPoints;
			public int index;
			public Point_OBJ(BaseVertex vertex)
			{
				this.vertx = vertex;
			}
		}

		class Point_OBJ_VSG
		{
			public VertexSmoothGroup vsg;
			public int index;
			public Point_OBJ_VSG(VertexSmoothGroup vsg)
			{
				this.vsg = vsg;
			}
		}

		class Point_OBJ_VAG
		{
			public VertexAttachingGroup vag;
			public int index;
			/// <summary>
			/// The U coordinate passes through unchanged.
			/// </summary>
			public float u
			{
				get
				{
					return this.vag.u;
				}
			}
			/// <summary>
			/// V is flipped top to bottom: a stored v of 0.25 is returned as 0.75.
			/// </summary>
			public float v
			{
				get
				{
					return 1 - this.vag.v;
				}
			}
			public Point_OBJ_VAG(VertexAttachingGroup vag)
			{
				this.vag = vag;
			}
		}

		/// <summary>
		/// Splits a polygon list into GroupPolygon entries, one per distinct polygon-group set, and
		/// each of those further by smoothing flags.
		/// </summary>
		class MaterialPolygon
		{
			public SkinMaterial skinMaterial;
			public ArrayList groupPolygons = new ArrayList();
			/// <summary>
			/// The polys list passed in is consumed: every polygon is removed from it, and the loop
			/// ends once it is empty.
			/// </summary>
			public MaterialPolygon(SkinMaterial skinMaterial, ArrayList polys)
			{
				this.skinMaterial = skinMaterial;
				// Each pass takes the first remaining polygon as the seed and gathers every
				// remaining polygon with a matching group set, so each pass removes at least the
				// seed.
				while (polys.Count > 0)
				{
					GroupPolygon groupPolygon = new GroupPolygon();
					this.groupPolygons.Add(groupPolygon);
					ArrayList groupPolygons = new ArrayList();
					BasePolygon first = (BasePolygon)polys[0];
					polys.Remove(first);
					groupPolygons.Add(first);
					// The seed's polygon groups define the set this GroupPolygon stands for; a
					// seed without a holder gives an empty set.
					if (first.polygonGroupHolder != null)
					{
						foreach (PolygonGroup eachPolygonGroup in first.polygonGroupHolder.polyGroups)
						{
							groupPolygon.polygonGroups.Add(eachPolygonGroup);
						}
					}
					bool identical;
					foreach (BasePolygon poly in polys)
					{
						if (poly.polygonGroupHolder != null)
						{
							// A polygon matches when it has the same number of groups as the set
							// and each of its groups is found in the set by reference equality.
							identical = (poly.polygonGroupHolder.polyGroups.Count
								== groupPolygon.polygonGroups.Count);
							if (identical)
							{
								foreach (PolygonGroup eachPolygonGroup in poly.polygonGroupHolder.polyGroups)
								{
									bool identicalSingle = false;
									foreach (PolygonGroup eachPolygonGroup2 in groupPolygon.polygonGroups)
									{
										if (eachPolygonGroup == eachPolygonGroup2)
										{
											identicalSingle = true;
											break;
										}
									}
									if (!identicalSingle)
									{
										identical = false;
										break;
									}
								}
							}
							if (identical)
							{
								groupPolygons.Add(poly);
							}
						}
						else if (groupPolygon.polygonGroups.Count == 0)
						{
							// A polygon without a group holder joins only a set that is empty.
							groupPolygons.Add(poly);
						}
					}
					// Removal happens after the enumeration because changing an ArrayList while a
					// foreach walks it throws.
					foreach (BasePolygon eachPoly in groupPolygons)
					{
						polys.Remove(eachPoly);
					}
					// SetPolys consumes groupPolygons in turn, splitting it by smoothing flags.
					groupPolygon.SetPolys(groupPolygons);
				}
			}
		}

		/// <summary>
		/// Holds one polygon-group set and its polygons split into SmoothGroupPolygon entries.
		/// </summary>
		class GroupPolygon
		{
			public ArrayList polygonGroups = new ArrayList();
			public ArrayList smoothGroupPolygons = new ArrayList();
			/// <summary>
			/// Splits polys by equal smoothFlags and empties the list. Example: flags 1, 2, 1 give
			/// two entries, the first with polygons 0 and 2 and the second with polygon 1.
			/// </summary>
			public void SetPolys(ArrayList polys)
			{
				while (polys.Count > 0)
				{
					SmoothGroupPolygon smoothGroupPolygon = new SmoothGroupPolygon();
					this.smoothGroupPolygons.Add(smoothGroupPolygon);
					BasePolygon first = (BasePolygon)polys[0];
					polys.Remove(first);
					smoothGroupPolygon.polys.Add(first);
					smoothGroupPolygon.smoothFlags = first.smoothFlags;
					foreach (BasePolygon poly in polys)
					{
						// Flags are compared as whole values, so polygons share an entry only when
						// all their flag bits are equal.
						if (poly.smoothFlags == smoothGroupPolygon.smoothFlags)
						{
							smoothGroupPolygon.polys.Add(poly);
						}
					}
					foreach (BasePolygon eachPoly in smoothGroupPolygon.polys)
					{
						polys.Remove(eachPoly);
					}
				}
			}
		}

		class SmoothGroupPolygon
		{
			/// <summary>
			/// Copied from the seed polygon of this entry; every polygon in the entry has this
			/// exact value.
			/// </summary>
			public int smoothFlags = 0;
			public ArrayList polys = new ArrayList();
		}

		/// <summary>
		/// Accumulates one object's points, normals, texture coordinates and per-face lists;
		/// faceFormat starts at -1 and objectName at "Component".
		/// </summary>
		class Object_OBJ
		{
			public string objectName = "Component";
			public Vector3[] vPoints;
			public Vector3[] vNormals;
			public Vector3[] vTexturePoints;
			public ArrayList arFaceIndices = new ArrayList();
			public ArrayList arFaceUVWs = new ArrayList();
			public ArrayList arFaceNormals = new ArrayList();
			public ArrayList faceSmoothGroups = new ArrayList();
			public ArrayList arPolyGroups = new ArrayList();
			public ArrayList skinMaterials;
			public ArrayList skinMaterialsInPending;
			public ArrayList faceMaterials = new ArrayList();
			public int faceFormat = -1;
		}

		/// <summary>
		/// Collects, for one vertex, the smooth groups and attaching groups it is used in.
		/// </summary>
		class VertexInfo_OBJ
		{
			public BaseVertex vertex;
			public ArrayList smoothGroups = new ArrayList();
			public ArrayList attachingGroups = new ArrayList();
			public VertexInfo_OBJ(BaseVertex vertex)
			{
				this.vertex = vertex;
			}
		}

		class SmoothGroup_OBJ
		{
			public int normalIndex;
			public ArrayList polys = new ArrayList();
		}

		class AttachingGroup_OBJ
		{
			public int textureUVIndex;
			public ArrayList polys = new ArrayList();
		}
		#endregion

		#region MyD3d

		/// <summary>
		/// One chunk's offset as a long position, its short id and its size.
		/// </summary>
		class ChunkInfo_3ds
		{
			public long offset;
			public short id;
			public int size;
		}

		partial class Object_3ds
		{
			public string filename;
			public FrameDerived rootFrame;
		}
		#endregion
	}
}
