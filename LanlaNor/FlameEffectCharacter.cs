/*
 * Animates and draws a flame or explosion particle effect attached to a character's bone action,
 * and saves and loads its settings as XML. FlameEffectCharacterAnimation gives each action a
 * FlameEffect. That effect holds effect-wide flags, a texture pack, blinking state arrays and a
 * list of FlameEffectStep keyframes ordered by timeScaleReading. SetStep, DeleteStep and MoveStep
 * edit the list. After an insert or delete they re-sort it and rebuild the blinking arrays and the
 * flag that says whether the first and last steps match. UpdateWithPurporse lays out every
 * particle for one frame as a camera-facing quad, sorts the quads by depth and uploads them to the
 * character's vertex buffer, which Render then draws. GenerateAnimationSepecialDataSet defines a
 * two-table DataSet that both the XML reader and writer fill.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Data;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;


namespace LanlaNor
{
    [Character("FlameObject", IsEffectObject = true, CanHaveMultipleSkin = false)]

    public partial class FlameEffectCharacter : ParticleEffectCharacter
    {
        /// <summary>
        /// Bone action for this character type. The constructor gives each action its own
        /// FlameEffect as effectObject, so the steps and blinking state live on the action rather
        /// than on the character.
        /// </summary>
        public class FlameEffectCharacterAnimation : BoneAction
        {
            public FlameEffectCharacterAnimation(Character character, Type type, float scale) : base(character, type, scale)
            {
                this.effectObject = new FlameEffect(this);
            }

            /// <summary>
            /// The copy is built with the same character, action type and scale, so its constructor
            /// attaches a fresh FlameEffect instead of sharing this action's effect object.
            /// </summary>
            public override BoneAction CreateNewInstance()
            {
                return new FlameEffectCharacter.FlameEffectCharacterAnimation(this.character, this.type, this.scale);
            }
        }

        /// <summary>
        /// Holds the step list plus the settings every step reads through its parent reference.
        /// When isGroupLevelBlinking is true, the one-dimensional blinking arrays are indexed by
        /// group. Otherwise the two-dimensional arrays are indexed by [group, particle]. Whichever
        /// set is not in use is kept null by
        /// InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited.
        /// </summary>
        public class FlameEffect : EffectObject,IUseTexcturePack
        {
            /// <summary>
            /// Chooses the colour that blinking and the end fades move toward. When true it is
            /// black, or white for a brightening blink. When false it is a fully transparent copy
            /// of the current diffuse colour, made with Color.FromArgb(0, diffuse). The flag is
            /// also passed to RenderParticleEffect.
            /// </summary>
            public bool isFlameStyleParticle = true;

            public bool isRandomBending = true;
            public bool isParticleRandomStyle = true;
            /// <summary>
            /// When true, each particle colour is lerped from startColor to endColor by its
            /// normalized distance along the flame. When false, groups alternate between endColor
            /// and startColor by the parity of their shifted index.
            /// </summary>
            public bool isTransitionColor = true;
            /// <summary>
            /// Turns blinking on. InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited
            /// allocates the blinking arrays only while this is true. Every place in
            /// UpdateWithPurporse that reads those arrays checks this flag first.
            /// </summary>
            public bool hasBlinkingSetting = true;
            public bool isGroupLevelBlinking = false;
            /// <summary>
            /// blinkingFade and blinkingBright together set the direction of each blink. Fade alone
            /// always darkens and bright alone always brightens. Both on, or both off, picks a
            /// random direction per group or per particle. The same rule is applied when the arrays
            /// are built and again after every finished blink in ProcessBlinking.
            /// </summary>
            public bool blinkingFade = true;
            public bool blinkingBright = true;

            /// <summary>
            /// Shared by reference with clones, because both Clone overloads copy the reference
            /// rather than the pack. It is null until SetTexturePack runs, and the save path then
            /// writes empty guids.
            /// </summary>
            public TextureContainerCharacter.TexturePack texturePack = null;

            /// <summary>
            /// Per-group blinking state, each array sized to the largest numGroups over all steps.
            /// isDarkens holds the direction of the next blink. blinkingEnableds says whether a
            /// blink is running. blinkingEnableTimes holds the acting time the rest period is
            /// measured from. blinkingEnableCheckTimes holds the random rest length, drawn in [0,
            /// blinkRestStride).
            /// </summary>
            public bool[] isDarkens = null;
            public bool[] blinkingEnableds = null;
            public float[] blinkingEnableTimes = null;
            public float[] blinkingEnableCheckTimes = null;

            /// <summary>
            /// The same four kinds of state, one entry per particle. They are sized [largest
            /// numGroups, largest numParticlesPerGroup] so any step in the list can index them with
            /// myPos and j.
            /// </summary>
            public bool[,] isDarkens2 = null;
            public bool[,] blinkingEnableds2 = null;
            public float[,] blinkingEnableTimes2 = null;
            public float[,] blinkingEnableCheckTimes2 = null;

            /// <summary>
            /// While true, SetStep skips both the plane-type check and the cloning of the incoming
            /// step, and hands the caller's instance straight to the base class.
            /// </summary>
            public bool isResetingSteps = false;

            public FlameEffectCharacter.FlameEffectStep currentFlameEffectStepSave = null;
            public float currentFlameEffectStepSaveTime = 0f;

            /// <summary>
            /// Set only by InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited. It is
            /// true only when there are at least two steps, both the first and last are dependent,
            /// and the compared fields of those two steps match.
            /// </summary>
            public bool isFlameStepsStartAndEndUnited = false;

            //用于保存上一帧已经计算好的轨迹区间长度和轨道位置，以减少本帧的计算量
            public float minMovDisSave;
            /// <summary>
            /// Scaled by the current flame length to give an extra distance offset that
            /// CalculatBasicAdvancePositions adds to every group's distance. For example, 0.1 on a
            /// flame 30 long shifts every group by 3 before wrapping.
            /// </summary>
            public float minMovDisSave2;
            public int minPosSave;
            /// <summary>
            /// Accumulated shift added to each group's slot index to get myPos. Colour parity and
            /// blinking state are looked up by myPos, so they stay with a group as it cycles back
            /// to the source. CalculatBasicAdvancePositions keeps it reduced modulo numGroups, so
            /// it can be negative.
            /// </summary>
            public int offSetPos = 0;

            public FlameEffect(BoneAction boneAction) : base(boneAction)
            {
            }

            /// <summary>
            /// ★新建一个flameEffect-Step，附着到另一个不同结构的单位的几根骨头上时，不可以直接克隆，否则会出错！当作一个新的Step来处理！
            /// </summary>
            /// <returns></returns>
            public override EffectObject Clone()
            {
                // The copy is built around this effect's action and then detached. The flags and
                // the texture pack reference are copied, and every step is cloned with its parent
                // switched to the copy. Unlike Clone(BoneAction), this overload does not call
                // initializeData on the steps or rebuild the blinking arrays and the start/end
                // flag.
                FlameEffectCharacter.FlameEffect flameEffectCloned = new FlameEffectCharacter.FlameEffect(this.boneAction);
                // Leaves the copy without an action. Anything that reads boneAction, such as
                // Render, ProcessBlinking or a step update, needs one assigned first.
                flameEffectCloned.boneAction = null;
                flameEffectCloned.canMoveFirstStep = this.canMoveFirstStep;

                flameEffectCloned.texturePack = this.texturePack;

                flameEffectCloned.isFlameStyleParticle = this.isFlameStyleParticle;

                flameEffectCloned.isRandomBending = this.isRandomBending;
                flameEffectCloned.isParticleRandomStyle = this.isParticleRandomStyle;
                flameEffectCloned.isTransitionColor = this.isTransitionColor;
                flameEffectCloned.hasBlinkingSetting = this.hasBlinkingSetting;
                flameEffectCloned.isGroupLevelBlinking = this.isGroupLevelBlinking;
                flameEffectCloned.blinkingFade = this.blinkingFade;
                flameEffectCloned.blinkingBright = this.blinkingBright;

                foreach (EffectStep step in this.steps)
                {
                    // The cast back to FlameEffectStep when adding relies on FlameEffectStep.Clone
                    // returning that type, which it does.
                    EffectStep stepCloned = (EffectStep)step.Clone();

                    stepCloned.parent = flameEffectCloned;

                    flameEffectCloned.steps.Add((FlameEffectCharacter.FlameEffectStep)stepCloned);
                }

                return flameEffectCloned;
            }

            /// <summary>
            /// ★使用绑定帧数据附着到另一个骨头上，当作一个新的Step来处理！
            /// </summary>
            /// <param name="boneAction"></param>
            /// <returns></returns>
            public override EffectObject Clone(BoneAction boneAction)
            {
                // Builds a copy bound to the given action. Each step is cloned with the copy as
                // its parent and then re-initialised. The blinking data is rebuilt at the end,
                // after the step count is final.
                FlameEffectCharacter.FlameEffect flameEffectCloned = new FlameEffectCharacter.FlameEffect(boneAction);
                flameEffectCloned.canMoveFirstStep = this.canMoveFirstStep;

                flameEffectCloned.texturePack = this.texturePack;

                flameEffectCloned.isFlameStyleParticle = this.isFlameStyleParticle;

                flameEffectCloned.isRandomBending = this.isRandomBending;
                flameEffectCloned.isParticleRandomStyle = this.isParticleRandomStyle;
                flameEffectCloned.isTransitionColor = this.isTransitionColor;
                flameEffectCloned.hasBlinkingSetting = this.hasBlinkingSetting;
                flameEffectCloned.isGroupLevelBlinking = this.isGroupLevelBlinking;
                flameEffectCloned.blinkingFade = this.blinkingFade;
                flameEffectCloned.blinkingBright = this.blinkingBright;

                foreach (EffectStep step in this.steps)
                {
                    // Passing the new parent lets initializeData look up neighbours in the copy's
                    // list. Steps are added one at a time, so a dependent step sees only the steps
                    // cloned before it when it inherits its group and particle counts.
                    EffectStep stepCloned = (EffectStep)step.Clone(flameEffectCloned);

                    stepCloned.parent = flameEffectCloned;

                    ((FlameEffectStep)stepCloned).initializeData();

                    flameEffectCloned.steps.Add((FlameEffectCharacter.FlameEffectStep)stepCloned);
                }

                //重新插入最后一个Step，使得第一个Step和最后一个Step类似的参数“相等”
                if (flameEffectCloned.steps.Count > 0)
                {
                    // The index uses the source's count, which equals the copy's because every
                    // step was copied. The branch runs only when there is at least one step, so
                    // the index is never negative.
                    FlameEffectCharacter.FlameEffectStep lastStep = (FlameEffectCharacter.FlameEffectStep)flameEffectCloned.steps[this.steps.Count - 1];
                    lastStep.Delete();

                    lastStep.Add();
                }

                // Must follow the step loop, because the array sizes come from the largest
                // numGroups and numParticlesPerGroup over the complete list.
                flameEffectCloned.InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited();

                return flameEffectCloned;
            }

            /// <summary>
            /// Inserts a step. If the list is not empty and the incoming step differs from steps[0]
            /// in isPlaneSource, or in isFlatSqare with the same isPlaneSource, every existing step
            /// is first rebuilt with the incoming flags. The incoming step is then cloned and
            /// stored. Later dependent steps in list order are re-cloned up to the next independent
            /// one. Finally the blinking data is rebuilt and the list sorted.
            /// </summary>
            public override void SetStep(BasicStep step)
            {
                if (!isResetingSteps)
                {
                    FlameEffectCharacter.FlameEffectStep flameEffectStepInInput = (FlameEffectCharacter.FlameEffectStep)step;

                    //如果插入的Step的'平面/体积'特性和'平面大小'特性与第一个相同，则直接插入；
                    //否则，需要把步骤表中的所有step的'平面/体积'特性和'平面大小'特性重新设定为和被插入的步骤相同，然后再插入
                    //初始时刻单位是什么状态固定下来后，各个步骤就不可以修改'平面大小'了
                    //在plane模式下可以修改'朝向'
                    if (this.steps.Count > 0)
                    {
                        // Only the first step is compared. All steps are rebuilt to match one
                        // another whenever a mismatch is found, so comparing the first is enough.
                        bool boolIsPlaneTypeChanged = (((FlameEffectCharacter.FlameEffectStep)this.steps[0]).isPlaneSource != flameEffectStepInInput.isPlaneSource);

                        // A difference in isFlatSqare counts only when the plane type is the same.
                        // If the plane type differs, the first test already triggers the rebuild.
                        bool boolIsPlaneSizeTypeChanged = (((FlameEffectCharacter.FlameEffectStep)this.steps[0]).isPlaneSource == flameEffectStepInInput.isPlaneSource &&
                                                            ((FlameEffectCharacter.FlameEffectStep)this.steps[0]).isFlatSqare != flameEffectStepInInput.isFlatSqare);

                        //产生平面、体积、薄壳单位的加粒子的方式是不同的（角度方式和位置方式，也就是说是要产生两种不同结构的单位，处理方式也不一样）
                        //“平面大小”特性不一致并不影响“统一的”处理方式
                        //“平面类型”特性不一致会影响“统一的”处理方式
                        if (boolIsPlaneTypeChanged || boolIsPlaneSizeTypeChanged)
                        {
                            this.isResetingSteps = false;

                            // The old list is swapped out so the recursive SetStep calls insert
                            // into an empty list. The first recursive call sees Count == 0 and
                            // skips the comparison. Every later one compares against a step
                            // already carrying the incoming flags, so no further rebuild is
                            // triggered.
                            ArrayList oldFlameEffectSteps = this.steps;
                            this.steps = new ArrayList();

                            foreach (FlameEffectCharacter.FlameEffectStep step1 in oldFlameEffectSteps)
                            {
                                // Clone(bool, bool) forces the incoming isPlaneSource and
                                // isFlatSqare onto each old step and keeps its other constructor
                                // parameters.
                                FlameEffectCharacter.FlameEffectStep flameEffectCloned = step1.Clone(flameEffectStepInInput.isPlaneSource, flameEffectStepInInput.isFlatSqare);

                                this.SetStep(flameEffectCloned);
                            }
                        }
                    }

                    this.isResetingSteps = false;

                    // The list receives a copy, not the caller's instance. A caller that keeps the
                    // original reference will not find it in steps, and the search below looks for
                    // the copy.
                    step = (EffectStep)step.Clone();
                }

                base.SetStep(step);

                // The inserted step is found by reference equality. The search runs before
                // SortStepsByTime, so "after" means later in the current list order, not
                // necessarily later in time.
                FlameEffectCharacter.FlameEffectStep step11 = (FlameEffectCharacter.FlameEffectStep)step;

                //插入步骤之后直到下一个独立步骤为止的非独立步骤重新克隆
                if ((this.steps.Count > 0))
                {
                    for (int i = 0; i < this.steps.Count; i++)
                    {
                        if (((FlameEffectCharacter.FlameEffectStep)(this.steps[i])) == step11)
                        {
                            for (int j = i + 1; j < this.steps.Count; j++)
                            {
                                FlameEffectCharacter.FlameEffectStep stepInList = (FlameEffectCharacter.FlameEffectStep)(this.steps[j]);

                                if (stepInList.independent == true)
                                {
                                    break;
                                }
                                else
                                {
                                    // Replaces each dependent follower with a fresh copy made by
                                    // Clone(), which keeps the follower's timeScaleReading and
                                    // independent flag.
                                    this.steps[j] = stepInList.Clone();
                                }
                            }

                            break;
                        }
                    }
                }

                //计算闪烁需要的信息
                //计算第一步骤和最后一个步骤是否一致
                this.InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited();

                //排序
                this.SortStepsByTime();
            }

            /// <summary>
            /// Finds the largest group and particle counts over all steps, allocates the blinking
            /// arrays for the active mode, fills them with random rest times and blink directions,
            /// and sets isFlameStepsStartAndEndUnited. It is called after every change to the step
            /// list so the arrays always cover any step's indices.
            /// </summary>
            private void InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited()
            {
                //计算所有步骤中最大组数和最大每组粒子数
                int maxNumGroups = 0;
                // With no steps both maxima stay 0. When blinking is on, the arrays are then
                // allocated with length zero and blinkRestStride stays 0.
                int maxNumParticlesPerGroup = 0;
                foreach (FlameEffectCharacter.FlameEffectStep step in this.steps)
                {
                    if (maxNumGroups < step.numGroups)
                    {
                        maxNumGroups = step.numGroups;
                    }

                    if (maxNumParticlesPerGroup < step.numParticlesPerGroup)
                    {
                        maxNumParticlesPerGroup = step.numParticlesPerGroup;
                    }
                }

                //初始化闪烁信息
                if (this.hasBlinkingSetting)
                {
                    float blinkRestStride = 0f;
                    if (this.steps.Count > 0)
                    {
                        // The rest stride comes from the first step only. With a stride of 1.0,
                        // each first wait is a value such as 0.37, uniform in [0, 1).
                        blinkRestStride = ((FlameEffectCharacter.FlameEffectStep)(this.steps[0])).blinkRestStride;
                    }

                    if (this.isGroupLevelBlinking)
                    {
                        this.isDarkens2 = null;
                        this.blinkingEnableds2 = null;
                        this.blinkingEnableTimes2 = null;
                        this.blinkingEnableCheckTimes2 = null;

                        this.isDarkens = new bool[maxNumGroups];
                        this.blinkingEnableds = new bool[maxNumGroups];
                        this.blinkingEnableTimes = new float[maxNumGroups];
                        this.blinkingEnableCheckTimes = new float[maxNumGroups];

                        // Seeded from the current millisecond of the clock. Two rebuilds in the
                        // same millisecond produce the same rest times and directions.
                        Random random11 = new Random(DateTime.Now.Millisecond);
                        for (int i = 0; i < maxNumGroups; i++)
                        {
                            this.blinkingEnableCheckTimes[i] = blinkRestStride * (float)(random11.NextDouble());
                        }

                        // Fade only darkens everything and bright only brightens everything. The
                        // else branch covers both on and both off, where Next(2) gives 0 or 1, so
                        // roughly half of the groups start darkening.
                        if (this.blinkingFade && !this.blinkingBright)
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                this.isDarkens[i] = true;
                            }
                        }
                        else if (!this.blinkingFade && this.blinkingBright)
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                this.isDarkens[i] = false;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                this.isDarkens[i] = (random11.Next(2) == 0) ? true : false;
                            }
                        }
                    }
                    else
                    {
                        // Particle-level mode nulls the group arrays and fills every [group,
                        // particle] cell, using the same rest-time and direction rules as the
                        // group-level branch.
                        this.isDarkens = null;
                        this.blinkingEnableds = null;
                        this.blinkingEnableTimes = null;
                        this.blinkingEnableCheckTimes = null;

                        this.isDarkens2 = new bool[maxNumGroups, maxNumParticlesPerGroup];
                        this.blinkingEnableds2 = new bool[maxNumGroups, maxNumParticlesPerGroup];
                        this.blinkingEnableTimes2 = new float[maxNumGroups, maxNumParticlesPerGroup];
                        this.blinkingEnableCheckTimes2 = new float[maxNumGroups, maxNumParticlesPerGroup];

                        Random random11 = new Random(DateTime.Now.Millisecond);
                        for (int i = 0; i < maxNumGroups; i++)
                        {
                            for (int j = 0; j < maxNumParticlesPerGroup; j++)
                            {
                                this.blinkingEnableCheckTimes2[i, j] = blinkRestStride * (float)(random11.NextDouble());
                            }
                        }


                        if (this.blinkingFade && !this.blinkingBright)
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                for (int j = 0; j < maxNumParticlesPerGroup; j++)
                                {
                                    this.isDarkens2[i, j] = true;
                                }
                            }
                        }
                        else if (!this.blinkingFade && this.blinkingBright)
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                for (int j = 0; j < maxNumParticlesPerGroup; j++)
                                {
                                    this.isDarkens2[i, j] = false;
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < maxNumGroups; i++)
                            {
                                for (int j = 0; j < maxNumParticlesPerGroup; j++)
                                {
                                    this.isDarkens2[i, j] = (random11.Next(2) == 0) ? true : false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With blinking off all eight arrays are null. Readers such as
                    // SettingsWhenActionActingTimeChanged and UpdateWithPurporse touch them only
                    // after checking hasBlinkingSetting.
                    this.isDarkens = null;
                    this.blinkingEnableds = null;
                    this.blinkingEnableTimes = null;
                    this.blinkingEnableCheckTimes = null;

                    this.isDarkens2 = null;
                    this.blinkingEnableds2 = null;
                    this.blinkingEnableTimes2 = null;
                    this.blinkingEnableCheckTimes2 = null;
                }

                //判断第一个Step和最后一个Step是否一致
                if (this.steps.Count > 1)
                {
                    FlameEffectCharacter.FlameEffectStep firstFlameEffectStep = (FlameEffectCharacter.FlameEffectStep)this.steps[0];
                    FlameEffectCharacter.FlameEffectStep lastFlameEffectStep = (FlameEffectCharacter.FlameEffectStep)this.steps[this.steps.Count - 1];

                    if (firstFlameEffectStep.independent == false && lastFlameEffectStep.independent == false)
                    {
                        // The tolerance also applies to the int fields, so their differences must
                        // be exactly zero. The colours are compared with ==, which for
                        // System.Drawing.Color compares the full value rather than the tolerance.
                        float e = 0.00001f;

                        if (Math.Abs(firstFlameEffectStep.numGroups - lastFlameEffectStep.numGroups) < e &&
                            Math.Abs(firstFlameEffectStep.numParticlesPerGroup - lastFlameEffectStep.numParticlesPerGroup) < e &&
                            Math.Abs(firstFlameEffectStep.particleRadiusStart - lastFlameEffectStep.particleRadiusStart) < e &&
                            Math.Abs(firstFlameEffectStep.coneAngle - lastFlameEffectStep.coneAngle) < e &&
                            Math.Abs(firstFlameEffectStep.curveAngle - lastFlameEffectStep.curveAngle) < e &&
                            Math.Abs(firstFlameEffectStep.curveRate - lastFlameEffectStep.curveRate) < e &&
                            firstFlameEffectStep.startColor == lastFlameEffectStep.startColor &&
                            firstFlameEffectStep.endColor == lastFlameEffectStep.endColor &&
                            Math.Abs(firstFlameEffectStep.flameLength - lastFlameEffectStep.flameLength) < e &&
                            Math.Abs(firstFlameEffectStep.moveSpeed - lastFlameEffectStep.moveSpeed) < e &&
                            Math.Abs(firstFlameEffectStep.lastingTime - lastFlameEffectStep.lastingTime) < e &&
                            Math.Abs(firstFlameEffectStep.softStartTime - lastFlameEffectStep.softStartTime) < e &&
                            Math.Abs(firstFlameEffectStep.softEndTime - lastFlameEffectStep.softEndTime) < e &&
                            Math.Abs(firstFlameEffectStep.bendAngle - lastFlameEffectStep.bendAngle) < e &&
                            Math.Abs(firstFlameEffectStep.bendRate - lastFlameEffectStep.bendRate) < e &&
                            Math.Abs(firstFlameEffectStep.numBends - lastFlameEffectStep.numBends) < e &&
                            Math.Abs(firstFlameEffectStep.swingAngle - lastFlameEffectStep.swingAngle) < e &&
                            Math.Abs(firstFlameEffectStep.swingRate - lastFlameEffectStep.swingRate) < e &&
                            Math.Abs(firstFlameEffectStep.numSwings - lastFlameEffectStep.numSwings) < e)
                        {
                            // Returning early is the only way the flag becomes true. Every other
                            // path falls through to the false assignment below.
                            this.isFlameStepsStartAndEndUnited = true;

                            return;
                        }
                    }
                }

                this.isFlameStepsStartAndEndUnited = false;
            }

            /// <summary>
            /// Finds the neighbours around the step's old reading. If the new reading has passed
            /// the previous or the next neighbour's reading, the step is deleted and a copy
            /// re-added, so it goes back through the insertion path and lands in the right place.
            /// With neighbours at 10 and 30, moving a step from 20 to 25 changes nothing. Moving it
            /// to 35 passes 30 and re-inserts it.
            /// </summary>
            public override void MoveStep(BasicStep step, int oldTimeScaleReading)
            {
                EffectStep prevStepInList;
                EffectStep currentInList;
                EffectStep nextStepInList;

                this.GetPrevAndCurrentAndNextEffectStep(oldTimeScaleReading, out prevStepInList, out currentInList, out nextStepInList);

                //如果位置没有超过 前一个和后一个位置，则正常操作；否则，删除本Step，并且克隆一个Step插入到新的位置
                if (prevStepInList != null && prevStepInList.timeScaleReading > step.timeScaleReading)
                {
                    step.Delete();
                    // Only the local variable switches to the copy. The caller's reference still
                    // points at the step that was deleted.
                    step = step.Clone();
                    step.Add();
                }
                else if (nextStepInList != null && nextStepInList.timeScaleReading < step.timeScaleReading)
                {
                    step.Delete();
                    step = step.Clone();
                    step.Add();
                }
            }

            /// <summary>
            /// If the deleted step is independent, the step right after it in list order is made
            /// independent. This gives the dependent chain that followed a new head. The step is
            /// then removed, and the blinking data and sort order are rebuilt.
            /// </summary>
            public override void DeleteStep(BasicStep step)
            {
                if (((FlameEffectCharacter.FlameEffectStep)step).independent == true)
                {
                    for (int i = 0; i < this.steps.Count; i++)
                    {
                        if (((FlameEffectCharacter.FlameEffectStep)this.steps[i]) == step)
                        {
                            // The last step has no follower, so nothing is promoted.
                            if (i < this.steps.Count - 1)
                            {
                                FlameEffectCharacter.FlameEffectStep stepTemp = (FlameEffectCharacter.FlameEffectStep)this.steps[i + 1];
                                if (stepTemp.independent == false)
                                {
                                    stepTemp.independent = true;
                                }
                            }

                            break;
                        }
                    }
                }

                // ArrayList.Remove takes out the first element equal to the step and does nothing
                // if the step is absent. The blinking rebuild and sort still run in that case.
                this.steps.Remove(step);

                //重新计算闪烁需要的信息
                this.InitializeExplosionBlinkingDataAndCheckIfFlameStepsStartEndUnited();

                this.SortStepsByTime();
            }

            /// <summary>
            /// Can return null when no texture pack has been set.
            /// </summary>
            public override TextureContainerCharacter.TexturePack GetParticleTexturePack()
            {
                return this.texturePack;
            }

            /// <summary>
            /// Runs the blink state for one group or one particle. The ref arguments are elements
            /// of the FlameEffect arrays, so changes persist across frames. While idle, a blink
            /// starts once the rest period has passed. While blinking, the colour ramps toward the
            /// target over blinkingStartTime, holds for blinkingLastingTime and ramps back over
            /// blinkingEndTime. When the blink ends, a new direction and a new rest length are
            /// chosen.
            /// </summary>
            public void ProcessBlinking(ref Color diffuse, ref bool isDarken, ref bool blinkingEnabled, ref float blinkingEnableTime, ref float blinkingEnableCheckTime,
                float blinkingStartTime, float blinkingLastingTime, float blinkingEndTime, float blinkingStrength, float blinkRestStride)
            {
                // No blink starts while ActingTime is exactly zero. For example, with enable time
                // 2 and rest 0.5, at ActingTime 2.6 the gap of 0.6 exceeds 0.5. The blink starts
                // and the enable time becomes 2.6.
                if (boneAction.ActingTime != 0f && ((boneAction.ActingTime - blinkingEnableTime) > blinkingEnableCheckTime) && (!blinkingEnabled))
                {
                    blinkingEnableTime = boneAction.ActingTime;
                    blinkingEnabled = true;
                }

                float blinkingTotalTime = blinkingStartTime + blinkingLastingTime + blinkingEndTime;
                // With all three durations at zero, a started blink never changes the colour and
                // never ends, because both the colour blend and the reset are inside this test.
                if (blinkingTotalTime > 0)
                {
                    if (blinkingEnabled)
                    {
                        if (boneAction.ActingTime - blinkingEnableTime < blinkingTotalTime)
                        {
                            Color diffuseMid;

                            //flame模式下是白色的变黑、黑色的变白；explosion模式下透明的变白、白的变透明
                            if (this.isFlameStyleParticle)
                            {
                                diffuseMid = Color.White;
                                if (isDarken)
                                {
                                    diffuseMid = Color.Black;
                                }
                            }
                            else
                            {
                                // In explosion style a darkening blink heads for a transparent
                                // copy of the current colour, so the particle fades out rather
                                // than turning black.
                                diffuseMid = isDarken ? Color.FromArgb(0, diffuse) : Color.White;
                            }

                            float elapsedTime = boneAction.ActingTime - blinkingEnableTime;
                            // Ramp in. With start 0.2, strength 0.8 and elapsed 0.1, the lerp
                            // factor is 0.8 × 0.5 = 0.4. A zero start time uses the full strength
                            // at once and avoids dividing by zero.
                            if (elapsedTime < blinkingStartTime)
                            {
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, diffuseMid, blinkingStrength *
                                    ((blinkingStartTime == 0) ? 1 : (elapsedTime / blinkingStartTime)) //softing
                                    );
                            }
                            else if (elapsedTime < blinkingStartTime + blinkingLastingTime)
                            {
                                // Hold phase: the colour sits at the full strength of the blink.
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, diffuseMid, blinkingStrength);
                            }
                            else
                            {
                                // Ramp out. With start 0.2, lasting 0.5, end 0.3 and strength 1,
                                // at elapsed 0.85 the ramp-out fraction is (0.85 − 0.7) / 0.3 =
                                // 0.5, giving a lerp factor of 0.5.
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, diffuseMid, blinkingStrength *
                                    (1 - ((1 - blinkingStrength + blinkingEndTime == 0) ? 0 : (elapsedTime - blinkingStartTime - blinkingLastingTime) / blinkingEndTime))//软化
                                    );
                            }
                        }
                        else
                        {
                            // The enable time is not updated here, so the next rest is measured
                            // from the start of the blink that just ended. If the new rest is
                            // shorter than the blink's total time, the next blink starts on the
                            // next call.
                            blinkingEnabled = false;

                            //选择闪烁模式
                            if (this.blinkingFade && !this.blinkingBright)
                            {
                                isDarken = true;
                            }
                            else if (!this.blinkingFade && this.blinkingBright)
                            {
                                isDarken = false;
                            }
                            else
                            {
                                isDarken = (boneAction.random.Next(2) == 0) ? true : false;
                            }

                            // Uses the action's shared random, so the draws depend on every other
                            // caller of boneAction.random.
                            blinkingEnableCheckTime = blinkRestStride * (float)(boneAction.random.NextDouble());
                        }
                    }
                }
            }

            /// <summary>
            /// 当动作的播放期间，当动作时间发生变化时，对某些需要的特性进行修正
            /// </summary>
            /// <param name="oldActingTime"></param>
            /// <param name="newActingTime"></param>
            public override void SettingsWhenActionActingTimeChanged(float oldActingTime, float newActingTime)
            {
                // Keeps the blinking state consistent when the action's playback time jumps. A
                // reset to zero clears the action-level flag, so the next change counts as a first
                // start. The first non-zero time enables blinking and stamps every entry with the
                // new time. Later rewinds restamp the start times only.
                if (this.steps.Count > 0)
                {
                    //如果动作时间重新设置为0，重新进入闪烁准备模式
                    if (newActingTime == 0f)
                    {
                        boneAction.blinkingEnabled = false;
                    }
                    else
                    {
                        //如果闪烁已经进行过一次，则设置各闪烁参数，比如每一个闪烁时间等
                        if (boneAction.blinkingEnabled)
                        {
                            if (this.hasBlinkingSetting)
                            {
                                //如果动作时间回退，则此刻直接立即开始闪烁
                                if (newActingTime < oldActingTime)
                                {
                                    if (this.isGroupLevelBlinking)
                                    {
                                        // The loop bound comes from blinkingEnableds while it
                                        // writes blinkingEnableTimes. Both are allocated with the
                                        // same length in the group-level branch.
                                        for (int i = 0; i < this.blinkingEnableds.Length; i++)
                                        {
                                            this.blinkingEnableTimes[i] = newActingTime;
                                        }
                                    }
                                    else
                                    {
                                        for (int i = 0; i < this.blinkingEnableds2.GetLength(0); i++)
                                        {
                                            for (int j = 0; j < this.blinkingEnableds2.GetLength(1); j++)
                                            {
                                                this.blinkingEnableTimes2[i, j] = newActingTime;
                                            }
                                        }
                                    }
                                }
                            }

                            // Returning here keeps an already-running action from reaching the
                            // first-start setup below, which would clear blinks that are in
                            // progress.
                            return;
                        }

                        //如果闪烁还没有执行过，则进行第一次闪烁
                        boneAction.blinkingEnabled = true;

                        // The action-level flag is set before this check, so it is true even when
                        // the effect has no blinking. The per-entry arrays are touched only when
                        // they exist.
                        if (this.hasBlinkingSetting)
                        {
                            if (this.isGroupLevelBlinking)
                            {
                                for (int i = 0; i < this.blinkingEnableds.Length; i++)
                                {
                                    this.blinkingEnableds[i] = false;
                                    this.blinkingEnableTimes[i] = newActingTime;
                                }
                            }
                            else
                            {
                                for (int i = 0; i < this.blinkingEnableds2.GetLength(0); i++)
                                {
                                    for (int j = 0; j < this.blinkingEnableds2.GetLength(1); j++)
                                    {
                                        this.blinkingEnableds2[i, j] = false;
                                        this.blinkingEnableTimes2[i, j] = newActingTime;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Sets only the field on each step. Nothing here rebuilds the per-particle arrays, so
            /// the new size shows up through particleRadiusInternal on the next update.
            /// </summary>
            public void SetParticleSizeForAllSteps(float pSize)
            {
                foreach (FlameEffectCharacter.FlameEffectStep step in this.steps)
                {
                    step.particleRadiusStart = pSize;
                }
            }

            /// <summary>
            /// Draws the step saved as current, but only while its canRender is true. GetStage
            /// clears that flag once an auto-stopping step has outlived lastingTime. The particle
            /// count passed must match the number of quads UpdateWithPurporse uploaded. The cast
            /// requires the action's character to be a ParticleEffectCharacter.
            /// </summary>
            public override void Render()
            {
                if (this.currentStepSave != null)
                {
                    if (((FlameEffectCharacter.FlameEffectStep)this.currentStepSave).canRender == true)
                    {
                        ((ParticleEffectCharacter)this.boneAction.character).RenderParticleEffect(
                        ((FlameEffectCharacter.FlameEffectStep)this.currentStepSave).NumOfParticles, this.texturePack, this.isFlameStyleParticle);
                    }
                }
            }

            /// <summary>
            /// Stores the reference as given. A later change to the pack is seen by every effect
            /// and clone that shares it.
            /// </summary>
            public void SetTexturePack(TextureContainerCharacter.TexturePack txPack)
            {
                this.texturePack = txPack;
            }
        }

        public partial class FlameEffectStep : EffectStep
        {
            /// <summary>
            /// Reset to true at the start of every UpdateWithPurporse and cleared by GetStage when
            /// the step's life has ended. FlameEffect.Render skips drawing while it is false.
            /// </summary>
            public bool canRender = true;

            /// <summary>
            /// Spacing between successive groups along the flame. CalculatBasicAdvancePositions
            /// multiplies it by numGroups to get the wrap length, and UpdateWithPurporse scales
            /// each group's segment by it.
            /// </summary>
            private float groupIncreamentStart;	//源方向（xz平面）上连续两个分支间的夹角，和numGroups有关系

            /// <summary>
            /// A dependent step (false) inherits its group, particle and wave counts from a
            /// neighbour in initializeData. It is also re-cloned when an earlier step is inserted
            /// before it. Deleting an independent step makes the next step independent.
            /// </summary>
            public bool independent = false;

            public int numGroups = 6;	//小（同前）！！！只能够是3的整数倍
            public int numParticlesPerGroup = 1; //小（同前！！！里面的分支粒子数必须一致，否则在x轴分支边界上的效果会不平滑
            public float particleRadiusStart = 0.5f;	//大

            //***新增加特性***
            public float coneAngle = 0f;	//内部衰减式粒子锥90

            public float curveAngle = 0.05f;	//弯曲度2
            public float curveRate = 0.75f;		//弯曲衰减比率
            public int numCurves = 10;		//弯曲次数

            public float trnasparencyModifier = 0.6f;

            public Color startColor = Color.White;	//柔和过渡2
            public Color endColor = Color.White;		//柔和过渡2

            public float flameLength = 30f;	//长100

            public float moveSpeed = 10f;	//快（同前

            public float lastingTime = 100f;	//改！开始时刻后之持续时间（单位为10 = .1秒
            public float softStartTime = 0f;	//开始时刻后软化时间1
            public float softEndTime = 0f;	//结束时刻前软化时间1

            public float bendAngle = 3.14f;	//最大弯曲角度大
            public float bendRate = 0.15f;	//弯曲度比率小
            public int numBends = 2;	//弯曲次数 大，设置为2，使得首尾弯曲方向一致，可以使用自动闪烁

            public float swingAngle = 0f;	//大
            public float swingRate = 1f;		//小
            public int numSwings = 2;			//小

            public float sourceSqareRatio = 1f;	//源点分布方形长宽比

            public float groupMingleRate = 1.0f; //不同分支粒子混乱比率，把groupBrightRate倒过来
            public float gainIncreaseRate = 1.0f; //细长（一阶）

            public bool isPlaneSource = false;	//面积源不用边长
            public bool isFlatSqare = false;	//是否是平放块

            private float sourceSize;			//源方向（xz平面）大小，和radius有关系;面积源径向半径，也是正方形边长
            public float wallWidth;	//lengthPerGroup-源xz分布<。<

            /// <summary>
            /// The blinking timings are read per frame from the current step, lerped toward the
            /// next step, and then passed to ProcessBlinking. The effect-wide arrays only use
            /// blinkRestStride from the first step, when they are built.
            /// </summary>
            public float blinkingStartTime = 0f;
            public float blinkingLastingTime = 0f;
            public float blinkingEndTime = 0f;		//持续闪烁时间
            public float blinkingStrength = 1f;
            public float blinkRestStride = 1.0f;

            /// <summary>
            /// Starts null. It must be set before CalculatBasicAdvancePositions runs, because that
            /// method calls Next on it every frame.
            /// </summary>
            public System.Random random = null;
            /// <summary>
            /// Chooses which softening GetStage applies. Independent softens both ends and stops
            /// after lastingTime. Starting softens only the start. Dependent never softens.
            /// Finishing softens only the end and stops after lastingTime.
            /// </summary>
            private enum UpdatePurporse
            {
                Independent = 0,
                Starting = 1,
                Dependent = 2,
                Finishing = 3,
            }

            /// <summary>
            /// Per-particle data indexed by particle position j within a group. Each array needs at
            /// least numParticlesPerGroup entries. During interpolation the next step's arrays are
            /// indexed with this step's j, so they need the same length.
            /// </summary>
            public Vector3[] particlePositionsStatic = null;
            public Vector3[] particleDirs = null;//为了效率，将每个粒子相对于emmiter的位置也算上（分支之间的粒子是不同的）
            public float[] positionOffSets = null;
            public Vector3[] vPosOffSets = null;
            public Vector3[] spinDirs = null;//为了效率，将每个粒子相对于emmiter的位置也算上（分支之间的粒子是不同的）

            public float[] spinAnglesStatic = null;
            /// <summary>
            /// Axis for the bend rotation. Toward the next step it is rotated about the X axis by a
            /// fraction of the angle between the two axes rather than lerped, and a rotation keeps
            /// the axis length.
            /// </summary>
            public Vector3 bendSpinDir;

            /// <summary>
            /// When true, CalculatBasicAdvancePositions updates the parent's offSetPos from how the
            /// leading group index changed since the previous frame.
            /// </summary>
            public bool settingOffSetPos;

            /// <summary>
            /// Number of quads per frame. The defaults of 6 groups × 1 particle give 6 quads, so
            /// the character's vertex array must hold at least NumOfParticles × 4 = 24 vertices.
            /// </summary>
            public int NumOfParticles
            {
                get
                {
                    return this.numGroups * this.numParticlesPerGroup;
                }
            }

            //自动设置火焰步骤的一些参数
            public void initializeData()
            {
                // For a dependent step, the group, particle, bend, swing and curve counts are
                // taken from a neighbour. If the step the lookup reports as current sits at a
                // different reading, it is the source. If it sits at this step's own reading, the
                // previous step is used. Independent steps keep their own counts. The per-particle
                // geometry is then built in ball or plane style.
                FlameEffectCharacter.FlameEffectStep inheritedProperityStep = null;

                if (this.independent == false)
                {
                    EffectStep prev1, curr1, next1;
                    ((EffectObject)this.parent).GetPrevAndCurrentAndNextEffectStep(this.timeScaleReading, out prev1, out curr1, out next1);

                    if (curr1 != null)
                    {
                        if (curr1.timeScaleReading != this.timeScaleReading)
                        {
                            inheritedProperityStep = (FlameEffectCharacter.FlameEffectStep)curr1;
                        }
                        else if (prev1 != null)
                        {
                            inheritedProperityStep = (FlameEffectCharacter.FlameEffectStep)prev1;
                        }

                        if (inheritedProperityStep != null)
                        {
                            this.numGroups = inheritedProperityStep.numGroups;
                            this.numParticlesPerGroup = inheritedProperityStep.numParticlesPerGroup;

                            this.numBends = inheritedProperityStep.numBends;
                            this.numSwings = inheritedProperityStep.numSwings;
                            this.numCurves = inheritedProperityStep.numCurves;
                        }
                    }
                }

                if (!this.isPlaneSource)
                {
                    this.InitializeDataBallStyle(inheritedProperityStep);
                }
                else
                {
                    this.InitializeDataPlaneStyle(inheritedProperityStep);
                }
            }

            /// <summary>
            /// Copies every constructor parameter and then the softening fields, which the
            /// constructor does not take. The copy keeps the same parent and reading but is not
            /// added to any list.
            /// </summary>
            public override BasicStep Clone()
            {
                FlameEffectCharacter.FlameEffectStep step = new FlameEffectCharacter.FlameEffectStep((EffectObject)this.parent, this.timeScaleReading, this.independent,
                this.numGroups, this.numParticlesPerGroup, this.particleRadiusStart,
                this.coneAngle, this.curveAngle, this.curveRate, this.numCurves, this.trnasparencyModifier,
                this.startColor, this.endColor,
                this.flameLength, this.moveSpeed, this.lastingTime, this.softStartTime, this.softEndTime, this.bendAngle, this.bendRate, this.numBends,
                this.swingAngle, this.swingRate, this.numSwings,
                this.sourceSqareRatio, this.groupMingleRate, this.gainIncreaseRate,
                this.isPlaneSource, this.isFlatSqare, this.wallWidth,
                this.blinkingStartTime, this.blinkingLastingTime, this.blinkingEndTime, this.blinkingStrength, this.blinkRestStride);

                // These eight fields are copied separately because they are not constructor
                // arguments. Without these lines the copy would carry the constructor's values
                // instead.
                step.softingStart = this.softingStart;
                step.softingFinish = this.softingFinish;
                step.smothStart = this.smothStart;
                step.smothFinish = this.smothFinish;
                step.softTf = this.softTf;
                step.softTfm = this.softTfm;
                step.softTr = this.softTr;
                step.softTrm = this.softTrm;

                return step;
            }

            /// <summary>
            /// Same as Clone() except for the time reading, so the copy can be placed at another
            /// point on the timeline.
            /// </summary>
            public override BasicStep Clone(int timeScaleReading)
            {
                FlameEffectCharacter.FlameEffectStep step = (FlameEffectCharacter.FlameEffectStep)this.Clone();
                step.timeScaleReading = timeScaleReading;

                return step;
            }

            /// <summary>
            /// Same as Clone() except for the parent. Clone(BoneAction) uses this so that
            /// initializeData afterwards looks up neighbours in the new effect's list.
            /// </summary>
            public override BasicStep Clone(BaseStepContainer parent)
            {
                FlameEffectCharacter.FlameEffectStep step = (FlameEffectCharacter.FlameEffectStep)this.Clone();
                step.parent = parent;

                return step;
            }

            /// <summary>
            /// The parameters hide the fields of the same name, so the copy gets the given plane
            /// flags while every other constructor argument comes from this step. Only constructor
            /// arguments are copied; the softening fields set in Clone() are not.
            /// </summary>
            public FlameEffectCharacter.FlameEffectStep Clone(bool isPlaneSource, bool isFlatSqare)
            {
                FlameEffectCharacter.FlameEffectStep flameEffectCloned = new FlameEffectCharacter.FlameEffectStep((EffectObject)this.parent, timeScaleReading, independent,
                numGroups, numParticlesPerGroup, particleRadiusStart,
                this.coneAngle, this.curveAngle, this.curveRate, this.numCurves, this.trnasparencyModifier,
                startColor, endColor,
                flameLength, moveSpeed, lastingTime, softStartTime, softEndTime, bendAngle, bendRate, numBends,
                swingAngle, swingRate, numSwings,
                sourceSqareRatio, groupMingleRate, gainIncreaseRate,
                isPlaneSource, isFlatSqare, wallWidth,
                blinkingStartTime, blinkingLastingTime, blinkingEndTime, blinkingStrength, blinkRestStride);

                return flameEffectCloned;
            }


            /// <summary>
            /// Builds one frame of the flame. It gets the softening factor, lerps the parameters
            /// toward nextStep, and computes each group's normalized distance. It then walks the
            /// groups from the one nearest the source, working out bend, curve and swing phases,
            /// size, colour and blinking. Each particle is placed by chaining from its position in
            /// the previous group. The quads are sorted by depth and copied into the character's
            /// vertex buffer.
            /// </summary>
            private void UpdateWithPurporse(UpdatePurporse purporse, float timeScaleReading, FlameEffectCharacter.FlameEffectStep nextStep)
            {
                //也要重置为true！否则会造成第二次关闭后永远进不了UpdateWithPurporse函数中，那里是判断是否在限定的生存期内
                this.canRender = true;

                // Time since this step's reading, in the units of timeScaleReading.
                float timeAdvanced = timeScaleReading - this.timeScaleReading;

                float softingFactor = 1f;
                short softingStage = 2;
                // When the step's life has ended the method returns before touching the vertex
                // buffer. canRender is now false, so Render draws nothing.
                if (this.GetStage(purporse, timeAdvanced, out softingFactor, out softingStage) == false)
                {
                    return;
                }



                float gainIncreaseRateTemp = this.gainIncreaseRate;
                // Softening shrinks the group spacing, with a floor of 1%. With a spacing of 2.0
                // and a factor of 0, the spacing becomes 0.02, so the flame length used as a
                // divisor in CalculatBasicAdvancePositions never reaches zero.
                float groupIncreamentStartTemp = softingFactor * this.groupIncreamentStart;//之后就不变化了，以便最近最远的火焰长度一直保持不变
                float groupIncreamentStartTempMin = 0.01f * this.groupIncreamentStart;//groupIncreamentStart最小不能过0

                if (groupIncreamentStartTemp < groupIncreamentStartTempMin)
                {
                    groupIncreamentStartTemp = groupIncreamentStartTempMin;
                }

                Matrix spinToEyeMatrix = this.GetSpinToEyeMatrix();

                float curveRateTemp = this.curveRate;
                float particleRadiusStartTemp = this.particleRadiusStart;

                float moveSpeedTemp = this.moveSpeed;

                float curveAngleTemp = this.curveAngle;
                float curveRateTemp1 = this.curveRate;
                float bendAngleTemp = this.bendAngle;
                float bendRateTemp1 = this.bendRate;
                float swingAngleTemp = this.swingAngle;
                float swingRateTemp1 = this.swingRate;
                Vector3 bendSpinDirTemp = this.bendSpinDir;

                float blinkingStartTimeTemp = this.blinkingStartTime;
                float blinkingLastingTimeTemp = this.blinkingLastingTime;
                float blinkingEndTimeTemp = this.blinkingEndTime;
                float blinkingStrengthTemp = this.blinkingStrength;
                float blinkRestStrideTemp = this.blinkRestStride;

                float trnasparencyModifierTemp = this.trnasparencyModifier;

                //设置动态渐添加中间插值效果！
                float softedElapseTime = 0f;
                if (nextStep != null)
                {
                    // The time fraction between this step and the next goes through
                    // GetSoftedElapseTime. Multiplying by the interval and then dividing by it
                    // again leaves a fraction. With steps at 0 and 40 and 10 units elapsed, the
                    // input is 0.25. The next step's reading must differ from this one's.
                    softedElapseTime = My3DUtil.GetSoftedElapseTime(timeAdvanced / (nextStep.timeScaleReading - this.timeScaleReading), this) * (nextStep.timeScaleReading - this.timeScaleReading);

                    softedElapseTime /= nextStep.timeScaleReading - this.timeScaleReading;
                }
                // A zero fraction, from no next step or from sitting exactly on this step, keeps
                // this step's own values. In this branch the group spacing is recomputed from the
                // raw field values, without the softening factor or the floor.
                if (softedElapseTime != 0)
                {
                    gainIncreaseRateTemp += softedElapseTime * (nextStep.gainIncreaseRate - gainIncreaseRateTemp);
                    groupIncreamentStartTemp = this.groupIncreamentStart + softedElapseTime * (nextStep.groupIncreamentStart - this.groupIncreamentStart);

                    curveRateTemp += softedElapseTime * (nextStep.curveRate - curveRateTemp);
                    particleRadiusStartTemp += softedElapseTime * (nextStep.particleRadiusStart - particleRadiusStartTemp);

                    moveSpeedTemp += softedElapseTime * (nextStep.moveSpeed - moveSpeedTemp);

                    curveAngleTemp += softedElapseTime * (nextStep.curveAngle - curveAngleTemp);
                    curveRateTemp1 += softedElapseTime * (nextStep.curveRate - curveRateTemp1);
                    bendAngleTemp += softedElapseTime * (nextStep.bendAngle - bendAngleTemp);
                    bendRateTemp1 += softedElapseTime * (nextStep.bendRate - bendRateTemp1);
                    swingAngleTemp += softedElapseTime * (nextStep.swingAngle - swingAngleTemp);
                    swingRateTemp1 += softedElapseTime * (nextStep.swingRate - swingRateTemp1);
                    // Rotating the current axis about X by a fraction of the angle between the two
                    // axes keeps it unit length, which a straight lerp of two vectors would not.
                    float angle111 = My3DUtil.GetAngleBetweenTwoVectors(this.bendSpinDir, nextStep.bendSpinDir, new Vector3(1, 0, 0));
                    float angle112 = softedElapseTime * angle111;
                    Matrix rotMatrix11 = Matrix.RotationX(angle112);
                    bendSpinDirTemp = Vector3.TransformNormal(this.bendSpinDir, rotMatrix11);

                    blinkingStartTimeTemp += softedElapseTime * (nextStep.blinkingStartTime - blinkingStartTimeTemp);
                    blinkingLastingTimeTemp += softedElapseTime * (nextStep.blinkingLastingTime - blinkingLastingTimeTemp);
                    blinkingEndTimeTemp += softedElapseTime * (nextStep.blinkingEndTime - blinkingEndTimeTemp);
                    blinkingStrengthTemp += softedElapseTime * (nextStep.blinkingStrength - blinkingStrengthTemp);
                    blinkRestStrideTemp += softedElapseTime * (nextStep.blinkRestStride - blinkRestStrideTemp);

                    trnasparencyModifierTemp += softedElapseTime * (nextStep.trnasparencyModifier - trnasparencyModifierTemp);
                }

                ///// 基本位置情况/////
                float flameLengthInternal;
                int minPos;
                float[] moveDises;
                // Gives each group's normalized distance in [0, 1], the index of the group nearest
                // the source, and the wrap length. It also updates the parent's offSetPos and
                // saved minimum for the next frame.
                this.CalculatBasicAdvancePositions(timeAdvanced, moveSpeedTemp, groupIncreamentStartTemp,
                    out flameLengthInternal, out minPos, out moveDises);

                Character characterTemp = ((EffectObject)this.parent).boneAction.character;
                // Uses the root's first child frame when there is one, otherwise the root.
                // Inverting its combined matrix takes the eye point into the same local space as
                // the particle positions.
                FrameDerived frameDerivedTemp = (characterTemp.frameRoot.FrameFirstChild != null) ? (FrameDerived)characterTemp.frameRoot.FrameFirstChild : characterTemp.frameRoot;

                Vector3 posInLocalSpace = Vector3.TransformCoordinate(
                    ((EffectObject)this.parent).boneAction.character.graphicWindow.vEyePt, Matrix.Invert(frameDerivedTemp.CombinedTransformationMatrix));

                // The view direction is moved into local space and normalized. Its dot product
                // with a particle's offset from the eye gives the depth used for sorting.
                Vector3 eyeLookAtPtD = ((EffectObject)this.parent).boneAction.character.graphicWindow.vEyeLookAtPt - ((EffectObject)this.parent).boneAction.character.graphicWindow.vEyePt;
                eyeLookAtPtD = Vector3.TransformNormal(eyeLookAtPtD, Matrix.Invert(frameDerivedTemp.CombinedTransformationMatrix));
                eyeLookAtPtD.Normalize();

                //每个粒子层一个单位，每个粒子层包含numParticlesPerGroup个粒子
                ArrayList particleUnits = new ArrayList();

                // Width multiplier that grows by gainIncreaseRateTemp after each group. A gain of
                // 1.1 gives 1, 1.1, 1.21 and so on, so groups farther along get longer segments
                // and larger quads.
                float wallWidthCurrent1 = 1f;

                // For each particle position j, holds where the chain reached in the previous
                // group, not counting that group's random offset. This keeps offsets from piling
                // up along the chain.
                Vector3[] particlePositionLastTemp = new Vector3[this.numParticlesPerGroup];

                for (int i = 0; i < numGroups; i++)
                {
                    // Slots are taken in order starting from the group nearest the source and
                    // wrapping. With 6 groups, minPos 4 and i 3, the slot is 7 % 6 = 1.
                    int adjustedPos = minPos + i;
                    if (adjustedPos > numGroups - 1)
                    {
                        adjustedPos %= numGroups;
                    }

                    int myPos = 0;
                    // Shifts the slot by offSetPos and wraps it into [0, numGroups). Negative
                    // values are lifted first, so slot 1 with offSetPos −3 gives −2, then 4.
                    myPos = adjustedPos + ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos;
                    while (myPos < 0)
                    {
                        myPos += numGroups;
                    }
                    if (myPos > numGroups - 1)
                    {
                        myPos %= numGroups;
                    }



                    // Normalized distance of this group from the source: 0 at the source, near 1
                    // at the tip.
                    float moveDis = moveDises[adjustedPos];

                    ///////曲度相关问题////////////////////////
                    //曲度设计：相邻粒子不弯曲程度相同（动感，运动恒定，启行结合良好，不自然），每隔numGroups/numCurves倍就重新弯曲一次（不自然）
                    //考虑m = percent * n， m是numCurves, n是numParticles, percent是numCurves占numParticles之间的百分比

                    float curveAngleSingle = 0f;
                    // Curve phase as a triangle wave over the last curveRate of the flame. With
                    // curveRate 0.75 and 10 curves it starts above 0.25 with a stride of 0.075. At
                    // distance 0.36 the overshoot is 0.11, one full stride has passed, and the
                    // fraction is 0.467. The count is odd, so it flips to 0.533.
                    if (this.numCurves > 0 && curveAngleTemp != 0f && moveDis > (1.0f - curveRateTemp1))
                    {
                        float bendedPercent = moveDis - (1.0f - curveRateTemp1);
                        float curveStride = curveRateTemp1 / this.numCurves;
                        int postCurveCount = (int)(bendedPercent / curveStride);
                        curveAngleSingle = (bendedPercent - postCurveCount * curveStride) / curveStride;
                        if (postCurveCount % 2 != 0)
                        {
                            curveAngleSingle = 1.0f - curveAngleSingle;
                        }
                    }

                    float bendAngleSingle = 0f;
                    // Bend phase follows the same triangle-wave rule. The defaults, bendRate 0.15
                    // and numBends 2, make it active only beyond 0.85, with a stride of 0.075.
                    if (this.numBends > 0 && bendAngleTemp != 0f && moveDis > (1.0f - bendRateTemp1))
                    {
                        float bendedPercent = moveDis - (1.0f - bendRateTemp1);
                        float curveStride = bendRateTemp1 / this.numBends;
                        int postCurveCount = (int)(bendedPercent / curveStride);
                        bendAngleSingle = (bendedPercent - postCurveCount * curveStride) / curveStride;
                        if (postCurveCount % 2 != 0)
                        {
                            bendAngleSingle = 1.0f - bendAngleSingle;
                        }
                    }

                    float swingAngleSingle = 0f;
                    // Swing phase follows the same rule. The default swingRate of 1 makes it
                    // active for any distance above 0, with two swings giving a stride of 0.5.
                    if (this.numSwings > 0 && swingAngleTemp != 0f && moveDis > (1.0f - swingRateTemp1))
                    {
                        float bendedPercent = moveDis - (1.0f - swingRateTemp1);
                        float curveStride = swingRateTemp1 / this.numSwings;
                        int postCurveCount = (int)(bendedPercent / curveStride);
                        swingAngleSingle = (bendedPercent - postCurveCount * curveStride) / curveStride;
                        if (postCurveCount % 2 != 0)
                        {
                            swingAngleSingle = 1.0f - swingAngleSingle;
                        }
                    }

                    ////////////组间粒子显示时候的大小变化
                    float particleRadiusInternal = ((1 - (moveDises[minPos] * numGroups)) / gainIncreaseRateTemp + moveDises[minPos] * numGroups) 
                        * particleRadiusStartTemp * wallWidthCurrent1 * softingFactor;

                    System.Drawing.Color diffuse = System.Drawing.Color.White;
                    // In transition mode the colour depends on the group's distance. If there is a
                    // next step, its start-to-end colour at the same distance is blended in by the
                    // time fraction, so colour changes between keyframes are smooth.
                    if (((FlameEffectCharacter.FlameEffect)this.parent).isTransitionColor)
                    {
                        diffuse = ColorOperator.Lerp(this.startColor, this.endColor, moveDis);
                        if (nextStep != null)
                        {
                            System.Drawing.Color diffuse2 = ColorOperator.Lerp(nextStep.startColor, nextStep.endColor, moveDis);
                            diffuse = ColorOperator.Lerp(diffuse, diffuse2, softedElapseTime);
                        }
                    }
                    else
                    {
                        // Parity uses the shifted index myPos rather than the slot, so a group
                        // keeps its colour as it moves from tip back to source.
                        if ((myPos) % 2 == 0)
                        {
                            diffuse = this.endColor;
                        }
                        else
                        {
                            diffuse = this.startColor;
                        }

                        if (nextStep != null)
                        {
                            System.Drawing.Color diffuse2;

                            if ((myPos) % 2 == 0)
                            {
                                diffuse2 = nextStep.endColor;
                            }
                            else
                            {
                                diffuse2 = nextStep.startColor;
                            }

                            diffuse = ColorOperator.Lerp(diffuse, diffuse2, softedElapseTime);
                        }
                    }
                    ///////////////////

                    //如果设置了组级闪烁模式，则实时计算粒子颜色变黑/变白设置
                    if ((!((FlameEffectCharacter.FlameEffect)this.parent).hasBlinkingSetting) ||
                        (((FlameEffectCharacter.FlameEffect)this.parent).isGroupLevelBlinking && (((FlameEffectCharacter.FlameEffect)this.parent).blinkingFade || ((FlameEffectCharacter.FlameEffect)this.parent).blinkingBright)))
                    {
                        //设置闪烁
                        if (((FlameEffectCharacter.FlameEffect)this.parent).hasBlinkingSetting)
                        {
                            if (((FlameEffectCharacter.FlameEffect)this.parent).isGroupLevelBlinking && (((FlameEffectCharacter.FlameEffect)this.parent).blinkingFade || ((FlameEffectCharacter.FlameEffect)this.parent).blinkingBright))
                            {
                                if (((EffectObject)this.parent).boneAction.blinkingEnabled)
                                {
                                    ((FlameEffectCharacter.FlameEffect)this.parent).ProcessBlinking(ref diffuse, ref ((FlameEffectCharacter.FlameEffect)this.parent).isDarkens[myPos], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableds[myPos], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableTimes[myPos], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableCheckTimes[myPos],
                                    blinkingStartTimeTemp, blinkingLastingTimeTemp, blinkingEndTimeTemp, blinkingStrengthTemp, blinkRestStrideTemp);
                                }
                            }
                        }

                        //设置渐添加粒子的生成颜色
                        Color diffuseMid1 = Color.Black;
                        if (((FlameEffectCharacter.FlameEffect)this.parent).isFlameStyleParticle == false)
                        {
                            diffuseMid1 = Color.FromArgb(0, diffuse);
                        }

                        //火焰的为火源白色，两头黑火焰模式
                        if (moveDis < 0.2f)
                        {
                            diffuse = ColorOperator.Lerp(diffuseMid1, diffuse, moveDis / 0.2f);
                        }
                        else if (moveDis < 0.8f)
                        {
                            diffuse = diffuse;
                        }
                        else
                        {
                            diffuse = ColorOperator.Lerp(diffuse, diffuseMid1, (moveDis - 0.8f) / 0.2f);
                        }
                    }


                    //如果既不变暗也不变亮，也需要在这里设置渐添加的黑白变化
                    if ((!((FlameEffectCharacter.FlameEffect)this.parent).blinkingFade && !((FlameEffectCharacter.FlameEffect)this.parent).blinkingBright))
                    {
                        //设置渐添加粒子的生成颜色
                        Color diffuseMid1 = Color.Black;
                        if (((FlameEffectCharacter.FlameEffect)this.parent).isFlameStyleParticle == false)
                        {
                            diffuseMid1 = Color.FromArgb(0, diffuse);
                        }

                        //火焰的为火源白色，两头黑火焰模式
                        if (moveDis < 0.2f)
                        {
                            diffuse = ColorOperator.Lerp(diffuseMid1, diffuse, moveDis / 0.2f);
                        }
                        else if (moveDis < 0.8f)
                        {
                            diffuse = diffuse;
                        }
                        else
                        {
                            diffuse = ColorOperator.Lerp(diffuse, diffuseMid1, (moveDis - 0.8f) / 0.2f);
                        }
                    }




                    Color diffuseMid;

                    //效果是越来越黑
                    if ((!((FlameEffectCharacter.FlameEffect)this.parent).hasBlinkingSetting) && ((!((FlameEffectCharacter.FlameEffect)this.parent).isGroupLevelBlinking)))
                    {
                        if (((FlameEffectCharacter.FlameEffect)this.parent).blinkingFade || ((FlameEffectCharacter.FlameEffect)this.parent).blinkingBright)
                        {
                            //设置渐变为黑白色
                            if (((FlameEffectCharacter.FlameEffect)this.parent).isFlameStyleParticle == false)
                            {
                                diffuseMid = Color.FromArgb(0, diffuse);
                            }
                            else
                            {
                                diffuseMid = Color.Black;
                            }

                            diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, diffuseMid, trnasparencyModifierTemp);
                        }
                    }

                    // Snapshot of the group colour. Each particle in particle-level blinking
                    // starts from this colour instead of from the previous particle's blended
                    // result.
                    Color diffuseBeforeMingle = diffuse;
                    Matrix mat = Matrix.Identity;
                    for (int j = 0; j < numParticlesPerGroup; j++)
                    {
                        //设置粒子级闪黑白效果
                        if (((FlameEffectCharacter.FlameEffect)this.parent).hasBlinkingSetting)
                        {
                            // Particle-level blinking runs ProcessBlinking on the [myPos, j]
                            // entry, then the 20% end fades, then the trnasparencyModifier blend.
                            // It covers the same steps the group path does, but per particle.
                            if ((!((FlameEffectCharacter.FlameEffect)this.parent).isGroupLevelBlinking) && (((FlameEffectCharacter.FlameEffect)this.parent).blinkingFade || ((FlameEffectCharacter.FlameEffect)this.parent).blinkingBright))
                            {
                                diffuse = diffuseBeforeMingle;

                                if (((EffectObject)this.parent).boneAction.blinkingEnabled)
                                {
                                    ((FlameEffectCharacter.FlameEffect)this.parent).ProcessBlinking(ref diffuse, ref ((FlameEffectCharacter.FlameEffect)this.parent).isDarkens2[myPos, j], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableds2[myPos, j], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableTimes2[myPos, j], ref ((FlameEffectCharacter.FlameEffect)this.parent).blinkingEnableCheckTimes2[myPos, j],
                                    blinkingStartTimeTemp, blinkingLastingTimeTemp, blinkingEndTimeTemp, blinkingStrengthTemp, blinkRestStrideTemp);
                                }

                                //设置渐添加粒子的生成颜色
                                Color diffuseMid1 = Color.Black;
                                if (((FlameEffectCharacter.FlameEffect)this.parent).isFlameStyleParticle == false)
                                {
                                    diffuseMid1 = Color.FromArgb(0, diffuse);
                                }

                                //火焰的为火源白色，两头黑火焰模式
                                if (moveDis < 0.2f)
                                {
                                    diffuse = ColorOperator.Lerp(diffuseMid1, diffuse, moveDis / 0.2f);
                                }
                                else if (moveDis < 0.8f)
                                {
                                    diffuse = diffuse;
                                }
                                else
                                {
                                    diffuse = ColorOperator.Lerp(diffuse, diffuseMid1, (moveDis - 0.8f) / 0.2f);
                                }

                                Color diffuseMid1111;

                                //设置渐变为黑白色
                                if (((FlameEffectCharacter.FlameEffect)this.parent).isFlameStyleParticle == false)
                                {
                                    diffuseMid1111 = Color.FromArgb(0, diffuse);
                                }
                                else
                                {
                                    diffuseMid1111 = Color.Black;
                                }

                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, diffuseMid1111, trnasparencyModifierTemp);
                            }
                        }

                        // Per-particle start position, direction and spin data, each lerped toward
                        // the next step's values by the time fraction.
                        Vector3 curParticleToStartPosStatic = this.particlePositionsStatic[j];
                        Vector3 curParticleToStartDir = this.particleDirs[j];
                        float curSpinAngleStatic = this.spinAnglesStatic[j];
                        Vector3 curSpinDir = this.spinDirs[j];

                        if (nextStep != null)
                        {
                            curParticleToStartPosStatic += softedElapseTime * (nextStep.particlePositionsStatic[j] - curParticleToStartPosStatic);
                            curParticleToStartDir += softedElapseTime * (nextStep.particleDirs[j] - curParticleToStartDir);
                            curSpinAngleStatic += softedElapseTime * (nextStep.spinAnglesStatic[j] - curSpinAngleStatic);
                            curSpinDir += softedElapseTime * (nextStep.spinDirs[j] - curSpinDir);
                        }

                        ///////////////////////收紧拉开效果//////////////////////////
                        Matrix matrixRotSwing = Matrix.Identity;
                        // The swing is a rotation about local X by the phase times the
                        // interpolated swing angle.
                        if (this.numSwings > 0 && swingAngleTemp != 0f)
                        {
                            matrixRotSwing = Matrix.RotationX(swingAngleSingle * swingAngleTemp);
                        }

                        Vector3 curParticleToStartDirBended;
                        // With row-vector matrices the left factor is applied first, so the
                        // direction is bent about bendSpinDirTemp and then curved about this
                        // particle's spin axis. Each rotation is used alone when only one of the
                        // two is active.
                        if (this.numCurves > 0 && curveAngleTemp != 0f && this.numBends > 0 && bendAngleTemp != 0f)
                        {
                            Matrix matCurveZ = Matrix.RotationAxis(curSpinDir, curveAngleTemp * curveAngleSingle);
                            Matrix matBendX = Matrix.RotationAxis(bendSpinDirTemp, bendAngleSingle * bendAngleTemp);

                            //先沿Z轴弄弯曲度，再沿X轴弄曲度
                            curParticleToStartDirBended = Vector3.TransformNormal(curParticleToStartDir, matBendX * matCurveZ);
                        }
                        else if (this.numCurves > 0 && curveAngleTemp != 0f)
                        {
                            Matrix matCurveZ = Matrix.RotationAxis(curSpinDir, curveAngleTemp * curveAngleSingle);
                            curParticleToStartDirBended = Vector3.TransformNormal(curParticleToStartDir, matCurveZ);
                        }
                        else if (this.numBends > 0 && bendAngleTemp != 0f)
                        {
                            Matrix matBendX = Matrix.RotationAxis(bendSpinDirTemp, bendAngleSingle * bendAngleTemp);
                            curParticleToStartDirBended = Vector3.TransformNormal(curParticleToStartDir, matBendX);
                        }
                        else
                        {
                            curParticleToStartDirBended = curParticleToStartDir;
                        }

                        /////////////////粒子位置变化/////////////////////////
                        //粒子位置 = 上一粒子层位置 + 粒子相对上一粒子层的位移（方向和大小） + 组内粒子偏移
                        Vector3 particleToStartVector;
                        Vector3 particlePosition;

                        if (i == 0)
                        {
                            // The first group's segment grows from zero as the leading group
                            // leaves the source. With the leading distance × numGroups at 0.5,
                            // width 1 and spacing 2, the particle sits 1 unit along its bent
                            // direction from its start position, plus the offset.
                            float currentWallLength = moveDises[minPos] * numGroups * wallWidthCurrent1 * groupIncreamentStartTemp;

                            particleToStartVector = currentWallLength * curParticleToStartDirBended;

                            Vector3 particlePositionLast = curParticleToStartPosStatic + particleToStartVector;

                            Vector3 vPosOffSet = this.GetVPositionOffSetFromOffSetArray(j, myPos);
                            particleToStartVector += currentWallLength * vPosOffSet;

                            particlePosition = curParticleToStartPosStatic + particleToStartVector;

                            particlePositionLastTemp[j] = particlePositionLast;
                        }
                        else
                        {
                            // Later groups chain from the previous group's position. Their segment
                            // length uses the same 1/gain-to-1 factor as the particle radius.
                            float currentWallLength = ((1 - (moveDises[minPos] * numGroups)) / gainIncreaseRateTemp + moveDises[minPos] * numGroups)
                                * wallWidthCurrent1 * groupIncreamentStartTemp;

                            particleToStartVector = currentWallLength * curParticleToStartDirBended;

                            Vector3 particlePositionLast = particlePositionLastTemp[j] + particleToStartVector;

                            Vector3 vPosOffSet = this.GetVPositionOffSetFromOffSetArray(j, myPos);
                            particleToStartVector += currentWallLength * vPosOffSet;

                            particlePosition = particlePositionLastTemp[j] + particleToStartVector;

                            particlePositionLastTemp[j] = particlePositionLast;
                        }

                        //粒子面向观察者并平移到粒子位置
                        if (this.numSwings > 0 && swingAngleTemp != 0f)
                        {
                            // Net effect for a quad vertex v with billboard rotation S, swing R
                            // and position p: v·S·R⁻¹ then translated and rotated by R, which
                            // equals v·S + p·R. The position swings while the quad keeps facing
                            // the eye.
                            mat = spinToEyeMatrix * Matrix.Invert(matrixRotSwing) * Matrix.Translation(particlePosition) * matrixRotSwing;
                        }
                        else
                        {
                            mat = spinToEyeMatrix * Matrix.Translation(particlePosition);
                        }

                        // Depth along the view direction. Larger values are farther from the eye.
                        float positionInLayer = Vector3.Dot(eyeLookAtPtD, particlePosition - posInLocalSpace);
                        this.FillVertexArray(diffuse.ToArgb(), particleRadiusInternal, mat, positionInLayer, particleUnits, i, j);
                    }

                    wallWidthCurrent1 *= gainIncreaseRateTemp;
                }

                //排序
                particleUnits.Sort(new ParticleUnitSortClass());

                for (int i = 0; i < numGroups; i++)
                {
                    for (int j = 0; j < numParticlesPerGroup; j++)
                    {
                        // Slot i × numParticlesPerGroup + j now holds the quad in sorted position,
                        // not group i's particle j. Each quad fills four consecutive vertices
                        // starting at four times that index.
                        FlameEffectCharacter.FlameEffectStep.ParticleUnit particleUnitTemp = (FlameEffectCharacter.FlameEffectStep.ParticleUnit)particleUnits[i * numParticlesPerGroup + j];

                        for (int k = 0; k < 4; k++)
                        {
                            ((FlameEffectCharacter)((EffectObject)this.parent).boneAction.character).particleVerts[(i * numParticlesPerGroup + j) * 4 + k] = particleUnitTemp.verts[k];
                        }
                    }
                }

                ((FlameEffectCharacter)((EffectObject)this.parent).boneAction.character).particleVertexBuffer.SetData(
                    ((FlameEffectCharacter)((EffectObject)this.parent).boneAction.character).particleVerts, 0, 0);
            }

            /// <summary>
            /// Gives the softening factor for this moment and returns false once an auto-stopping
            /// step has ended. With softStartTime 10 and 2.5 elapsed, the factor is √0.25 = 0.5.
            /// With lastingTime 100, softEndTime 20 and 95 elapsed, it is √(1 − 15/20) = 0.5.
            /// Beyond 100 elapsed it returns false. A lastingTime of 0 or less never stops. The
            /// start window is checked before the end window.
            /// </summary>
            private bool GetStage(UpdatePurporse purporse, float timeAdvanced, out float softingFactor, out short softingStage)
            {
                softingFactor = 1f;
                softingStage = 2; //1：开始软化阶段，3：结尾软化阶段， 2：进行阶段

                switch (purporse)
                {
                    //按照本步骤参数正常执行，自动终止
                    case UpdatePurporse.Independent:


                        //自动终止效果
                        if (this.lastingTime > 0)
                        {
                            if (timeAdvanced < this.softStartTime)
                            {
                                softingStage = 1;
                                softingFactor = (float)(Math.Sqrt(timeAdvanced / this.softStartTime));
                            }
                            else if (timeAdvanced > this.lastingTime - this.softEndTime)
                            {
                                softingStage = 3;
                                softingFactor = (float)(Math.Sqrt(1 - (timeAdvanced - (this.lastingTime - this.softEndTime)) / this.softEndTime));
                            }
                            else
                            {
                                softingStage = 2;
                                softingFactor = 1f;
                            }

                            if (timeAdvanced > this.lastingTime)
                            {
                                this.canRender = false;

                                return false;
                            }
                        }
                        else
                        {
                            if (timeAdvanced < this.softStartTime)
                            {
                                softingStage = 1;
                                softingFactor = (float)(Math.Sqrt(timeAdvanced / this.softStartTime));
                            }
                            else
                            {
                                softingStage = 2;
                                softingFactor = 1f;
                            }
                        }
                        break;
                    //和下一个步骤用相同的参数
                    case UpdatePurporse.Dependent:
                        softingFactor = 1f;
                        softingStage = 2;
                        break;
                    //该步骤是起始步骤，只做开始软化
                    case UpdatePurporse.Starting:
                        if (timeAdvanced < this.softStartTime)
                        {
                            softingStage = 1;
                            softingFactor = (float)(Math.Sqrt(timeAdvanced / this.softStartTime));
                        }
                        else
                        {
                            softingStage = 2;
                            softingFactor = 1f;
                        }
                        break;
                    //该步骤是终止步骤，只做结尾软化
                    case UpdatePurporse.Finishing:
                        if (this.lastingTime > 0)
                        {
                            //结束时刻特性
                            if (timeAdvanced > this.lastingTime - this.softEndTime)
                            {
                                softingStage = 3;
                                softingFactor = (float)(Math.Sqrt(1 - (timeAdvanced - (this.lastingTime - this.softEndTime)) / this.softEndTime));
                            }
                            else
                            {
                                softingStage = 2;
                                softingFactor = 1f;
                            }

                            if (timeAdvanced > this.lastingTime)
                            {
                                this.canRender = false;

                                return false;
                            }
                        }
                        else
                        {
                            softingStage = 2;
                            softingFactor = 1f;
                        }
                        break;
                }

                return true;
            }

            /// <summary>
            /// Builds a rotation that turns the world -Z direction of the emitter frame toward the
            /// eye, with the axis expressed in the frame's local space. It is applied to every
            /// particle quad so the quads face the viewer.
            /// </summary>
            private Matrix GetSpinToEyeMatrix()
            {
                Character characterTemp = ((EffectObject)this.parent).boneAction.character;
                FrameDerived frameDerivedTemp = (characterTemp.frameRoot.FrameFirstChild != null) ? (FrameDerived)characterTemp.frameRoot.FrameFirstChild : characterTemp.frameRoot;


                Vector3 particleEmmiterToEyePt = ((EffectObject)this.parent).boneAction.character.graphicWindow.vEyePt -
                    new Vector3(frameDerivedTemp.CombinedTransformationMatrix.M41,
                    frameDerivedTemp.CombinedTransformationMatrix.M42,
                    frameDerivedTemp.CombinedTransformationMatrix.M43);
                particleEmmiterToEyePt.Normalize();

                //粒子发射器局部坐标系统中的指向master本地坐标系的-z轴的投影，方向为-z轴方向
                Vector3 particleEmmiterToFrontDirection = Vector3.TransformNormal(new Vector3(0, 0, -1), frameDerivedTemp.CombinedTransformationMatrix);
                particleEmmiterToFrontDirection.Normalize();

                // Both vectors are unit length, so this is the cosine of the angle between them.
                // Within 1e-6 of 1 they count as aligned and no rotation is needed.
                float angle = Vector3.Dot(particleEmmiterToFrontDirection, particleEmmiterToEyePt);

                if (Math.Abs(1 - angle) > 1e-6)
                {
                    Vector3 spinDir = Vector3.Cross(particleEmmiterToFrontDirection, particleEmmiterToEyePt);
                    float spinAngle = My3DUtil.GetAngleBetweenTwoVectors(particleEmmiterToFrontDirection, particleEmmiterToEyePt);

                    // The axis is built in world space but the particle positions are local, so
                    // the axis goes through the inverse frame matrix before the rotation is built.
                    spinDir.TransformNormal(Matrix.Invert(frameDerivedTemp.CombinedTransformationMatrix));

                    return Matrix.RotationAxis(spinDir, spinAngle);
                }
                else
                {
                    if (angle > 0)
                    {
                        return Matrix.Identity;
                    }
                    else
                    {
                        Vector3 spinDir = new Vector3(1.0f, 0, 0);//任何垂直于-z轴的方向都行
                        float spinAngle = (float)(Math.PI);

                        return Matrix.RotationAxis(spinDir, spinAngle);
                    }
                }
            }

            private float GetPositionOffSetFromOffSetArray(int originalOffSet, int arrayOffSet)
            {
                int offSetIdx = originalOffSet;

                if (((FlameEffectCharacter.FlameEffect)this.parent).isParticleRandomStyle)
                {
                    offSetIdx = arrayOffSet + originalOffSet;

                    while (offSetIdx < 0)
                    {
                        offSetIdx += this.numParticlesPerGroup;
                    }

                    if (offSetIdx > this.numParticlesPerGroup - 1)
                    {
                        offSetIdx %= this.numParticlesPerGroup;
                    }
                }

                return this.positionOffSets[offSetIdx];
            }

            /// <summary>
            /// Picks the offset for particle j in a group. In random style the index is shifted by
            /// the group's myPos and wrapped, so groups use the offsets in different orders. With 3
            /// particles, j 2 and myPos 4, the index is 6 % 3 = 0. Otherwise j is used directly.
            /// </summary>
            private Vector3 GetVPositionOffSetFromOffSetArray(int originalOffSet, int arrayOffSet)
            {
                int offSetIdx = originalOffSet;

                if (((FlameEffectCharacter.FlameEffect)this.parent).isParticleRandomStyle)
                {
                    offSetIdx = arrayOffSet + originalOffSet;

                    while (offSetIdx < 0)
                    {
                        offSetIdx += this.numParticlesPerGroup;
                    }

                    if (offSetIdx > this.numParticlesPerGroup - 1)
                    {
                        offSetIdx %= this.numParticlesPerGroup;
                    }
                }

                return this.vPosOffSets[offSetIdx];
            }

            /// <summary>
            /// Each group's distance is its index times the spacing, plus elapsed time × speed,
            /// plus the saved offset, wrapped by the flame length and normalized. With 6 groups,
            /// spacing 5 (length 30), speed 10 and time 1.2: group 0 gives 12/30 = 0.4, group 3
            /// gives 27/30 = 0.9, and group 4 gives 32 → 2 → 0.067, the smallest, so minPos is 4.
            /// </summary>
            private void CalculatBasicAdvancePositions(float timeAdvanced, float currentMoveSpeed, float groupIncreament,
                out float flameLengthInternal, out int minPos, out float[] moveDises)
            {
                //根据timeAdvanced推进下一阶段新的被粒子占据的起始位置
                flameLengthInternal = groupIncreament * numGroups;


                moveDises = new float[numGroups];
                minPos = -1;
                float minMovDis = float.MaxValue;

                float offSetTemp2 = ((FlameEffectCharacter.FlameEffect)this.parent).minMovDisSave2 * flameLengthInternal;



                //对粒子组按照idx编号计算相对距离
                for (int i = 0; i < numGroups; i++)
                {
                    float moveDis = (i) * groupIncreament + (timeAdvanced) * currentMoveSpeed + offSetTemp2;
                    // The wrap uses a strict comparison, so a distance exactly equal to the flame
                    // length stays at 1.0 rather than 0.
                    if (moveDis > flameLengthInternal)
                    {
                        moveDis %= flameLengthInternal;
                    }
                    moveDis /= flameLengthInternal;	//相对距离起始运动（头）和结束（尾）间

                    moveDises[i] = moveDis;

                    if (minMovDis > moveDis)
                    {
                        minPos = i;
                        minMovDis = moveDis;
                    }
                }



                int randomNum = this.random.Next(1000);
                if (this.settingOffSetPos)
                {
                    // If the smallest distance grew since the last frame, or this is the first
                    // step in the list, offSetPos gains minPosSave − minPos. Otherwise it also
                    // loses one more. With minPosSave 4, minPos 3 and offSetPos 0, the result is 1
                    // in the first case and 0 in the second.
                    if (minMovDis > ((FlameEffectCharacter.FlameEffect)this.parent).minMovDisSave || this == (FlameEffectCharacter.FlameEffectStep)this.parent.steps[0])
                    {
                        ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos = ((FlameEffectCharacter.FlameEffect)this.parent).minPosSave - minPos
                            + ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos;
                    }
                    else
                    {
                        ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos = ((FlameEffectCharacter.FlameEffect)this.parent).minPosSave - (minPos + 1)
                            + ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos;
                    }
                }
                ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos = ((FlameEffectCharacter.FlameEffect)this.parent).offSetPos % numGroups;

                ((FlameEffectCharacter.FlameEffect)this.parent).minMovDisSave = minMovDis;
                ((FlameEffectCharacter.FlameEffect)this.parent).minPosSave = minPos;
            }

            /// <summary>
            /// Builds one square quad of side 2 × particleRadius in the local XY plane. Each corner
            /// gets a texture coordinate and the colour, and is transformed by the given matrix.
            /// The quad is queued with its depth for sorting.
            /// </summary>
            private void FillVertexArray(int diffuseInt, float particleRadius, Matrix matTemp, float disToEyePt, ArrayList particleUnits, int i, int j)
            {
                CustomVertex.PositionColoredTextured[] verts1 = new CustomVertex.PositionColoredTextured[4];
                Vector3 positionTemp = Vector3.Empty;
                for (int k = 0; k < 4; k++)
                {
                    CustomVertex.PositionColoredTextured vert;
                    vert = new CustomVertex.PositionColoredTextured();
                    vert.Color = diffuseInt;

                    switch (k)
                    {
                        case 0:
                            vert.Tu = 0.0f;
                            vert.Tv = 1.0f;
                            positionTemp = new Vector3(-particleRadius, -particleRadius, 0.0f);
                            break;
                        case 1:
                            vert.Tu = 0.0f;
                            vert.Tv = 0.0f;
                            positionTemp = new Vector3(-particleRadius, particleRadius, 0.0f);
                            break;
                        case 2:
                            vert.Tu = 1.0f;
                            vert.Tv = 1.0f;
                            positionTemp = new Vector3(particleRadius, -particleRadius, 0.0f);
                            break;
                        case 3:
                            vert.Tu = 1.0f;
                            vert.Tv = 0.0f;
                            positionTemp = new Vector3(particleRadius, particleRadius, 0.0f);
                            break;
                    }

                    positionTemp.TransformCoordinate(matTemp);

                    vert.SetPosition(positionTemp);

                    verts1[k] = vert;
                }

                particleUnits.Add(new FlameEffectCharacter.FlameEffectStep.ParticleUnit(verts1, disToEyePt));
            }

            /// <summary>
            /// One quad's four vertices and its depth along the view direction, kept together so
            /// sorting moves them as a unit.
            /// </summary>
            private class ParticleUnit
            {
                public CustomVertex.PositionColoredTextured[] verts;
                public float disToEyePt;

                public ParticleUnit(CustomVertex.PositionColoredTextured[] verts, float disToEyePt)
                {
                    this.verts = verts;
                    this.disToEyePt = disToEyePt;
                }
            }

            /// <summary>
            /// Orders by depth from largest to smallest. Equal depths compare as 0.
            /// </summary>
            private class ParticleUnitSortClass : IComparer
            {
                public int Compare(Object left, Object right)
                {
                    FlameEffectCharacter.FlameEffectStep.ParticleUnit leftParticleUnit = (FlameEffectCharacter.FlameEffectStep.ParticleUnit)left;
                    FlameEffectCharacter.FlameEffectStep.ParticleUnit rightParticleUnit = (FlameEffectCharacter.FlameEffectStep.ParticleUnit)right;

                    if (leftParticleUnit.disToEyePt == rightParticleUnit.disToEyePt)
                    {
                        return 0;
                    }
                    else if (leftParticleUnit.disToEyePt < rightParticleUnit.disToEyePt)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// Loads one action's effect settings from XML into the DataSet schema. The first row of
        /// AnimationTable sets the effect flags and, unless the character is only extracting
        /// animations, the texture guids. Each StepTable row becomes a step added straight to the
        /// list. The casts need the columns typed as the schema declares them, and AnimationTable
        /// must have at least one row.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            FlameEffectCharacter ch = (FlameEffectCharacter)characterIn;

            FlameEffectCharacter.FlameEffectCharacterAnimation chAction = (FlameEffectCharacter.FlameEffectCharacterAnimation)boneAction;

            DataSet ds = GenerateAnimationSepecialDataSet(ch.TypeName);

            // ReadSchema reads any schema in the stream. The tables and column types are already
            // defined, so values arrive typed as the casts below expect.
            ds.ReadXml(st, XmlReadMode.ReadSchema);

            DataTable animationTable = ds.Tables["AnimationTable"];

            DataRow animationRow = animationTable.Rows[0];

            FlameEffectCharacter.FlameEffect flameEffect = (FlameEffectCharacter.FlameEffect)chAction.effectObject;

            flameEffect.isRandomBending = (bool)animationRow["isRandomBending"];
            flameEffect.isParticleRandomStyle = (bool)animationRow["isParticleRandomStyle"];
            flameEffect.isTransitionColor = (bool)animationRow["isTransitionColor"];
            flameEffect.hasBlinkingSetting = (bool)animationRow["hasBlinkingSetting"];
            flameEffect.isGroupLevelBlinking = (bool)animationRow["isGroupLevelBlinking"];
            flameEffect.blinkingFade = (bool)animationRow["blinkingFade"];
            flameEffect.blinkingBright = (bool)animationRow["blinkingBright"];
            flameEffect.isFlameStyleParticle = (bool)animationRow["isFlameStyleParticle"];

            // When extracting animations, no texture lookup is requested and all three outputs are
            // null.
            if (!ch.isForExtractingAnimation)
            {
                txUser = flameEffect;

                txCharacterGuid = (string)animationRow["particleTxCharacterGuid"];
                txMeshGuid = (string)animationRow["particleTxMeshGuid"];
            }
            else
            {
                txUser = null;

                txCharacterGuid = null;
                txMeshGuid = null;
            }

            DataTable stepTable = ds.Tables["StepTable"];
            foreach (DataRow stepRow in stepTable.Rows)
            {
                int timeScaleReading = (int)stepRow["TimeScaleReading"];

                // FromArgb with three components gives alpha 255. Only RGB is stored, so any saved
                // colour comes back opaque.
                Color startColor = Color.FromArgb((int)stepRow["startColorR"], (int)stepRow["startColorG"], (int)stepRow["startColorB"]);
                Color endColor = Color.FromArgb((int)stepRow["endColorR"], (int)stepRow["endColorG"], (int)stepRow["endColorB"]);

                bool independent = (bool)stepRow["independent"];

                int numGroups = (int)stepRow["numGroups"];
                int numParticlesPerGroup = (int)stepRow["numParticlesPerGroup"];
                float particleRadiusStart = (float)stepRow["particleRadiusStart"];
                //***新增加特性***
                float coneAngle = (float)stepRow["coneAngle"];

                float curveAngle = (float)stepRow["curveAngle"];
                float curveRate = (float)stepRow["curveRate"];
                int numCurves = (int)stepRow["numCurves"];

                float trnasparencyModifier = (float)stepRow["trnasparencyModifier"];

                float flameLength = (float)stepRow["flameLength"];

                float moveSpeed = (float)stepRow["moveSpeed"];

                float lastingTime = (float)stepRow["lastingTime"];
                float softStartTime = (float)stepRow["softStartTime"];
                float softEndTime = (float)stepRow["softEndTime"];

                float bendAngle = (float)stepRow["bendAngle"];
                float bendRate = (float)stepRow["bendRate"];
                int numBends = (int)stepRow["numBends"];

                float swingAngle = (float)stepRow["swingAngle"];
                float swingRate = (float)stepRow["swingRate"];
                int numSwings = (int)stepRow["numSwings"];

                float sourceSqareRatio = (float)stepRow["sourceSqareRatio"];

                float groupMingleRate = (float)stepRow["groupMingleRate"];
                float gainIncreaseRate = (float)stepRow["gainIncreaseRate"];

                bool isPlaneSource = (bool)stepRow["isPlaneSource"];
                bool isFlatSqare = (bool)stepRow["isFlatSqare"];

                float wallWidth = (float)stepRow["wallWidth"];

                float blinkingStartTime = (float)stepRow["blinkingStartTime"];
                float blinkingLastingTime = (float)stepRow["blinkingLastingTime"];
                float blinkingEndTime = (float)stepRow["blinkingEndTime"];
                float blinkingStrength = (float)stepRow["blinkingStrength"];
                float blinkRestStride = (float)stepRow["blinkRestStride"];

                FlameEffectCharacter.FlameEffectStep flameEffectStep = new FlameEffectCharacter.FlameEffectStep(boneAction.effectObject, timeScaleReading, independent,
                numGroups, numParticlesPerGroup, particleRadiusStart,
                coneAngle, curveAngle, curveRate, numCurves, trnasparencyModifier,
                startColor, endColor,
                flameLength, moveSpeed, lastingTime, softStartTime, softEndTime, bendAngle, bendRate, numBends,
                swingAngle, swingRate, numSwings,
                sourceSqareRatio, groupMingleRate, gainIncreaseRate,
                isPlaneSource, isFlatSqare, wallWidth,
                blinkingStartTime, blinkingLastingTime, blinkingEndTime, blinkingStrength, blinkRestStride);

                flameEffectStep.softingStart = (bool)stepRow["SoftingStart"];
                flameEffectStep.softingFinish = (bool)stepRow["SoftingFinish"];
                flameEffectStep.smothStart = (bool)stepRow["SmothStart"];
                flameEffectStep.smothFinish = (bool)stepRow["SmothFinish"];
                flameEffectStep.softTf = (float)stepRow["SoftTf"];
                flameEffectStep.softTfm = (float)stepRow["SoftTfm"];
                flameEffectStep.softTr = (float)stepRow["SoftTr"];
                flameEffectStep.softTrm = (float)stepRow["SoftTrm"];

                // Adding straight to the list skips SetStep, so these steps are not cloned,
                // sorted, re-cloned as dependents, or given blinking arrays at this point. The
                // Delete and Add of the last step below is the only call that goes through the
                // step-editing path.
                flameEffectStep.parent.steps.Add(flameEffectStep);
            }

            //重新插入最后一个Step，使得第一个Step和最后一个Step类似的参数“相等”
            if (boneAction.effectObject.steps.Count > 0)
            {
                FlameEffectCharacter.FlameEffectStep lastStep = (FlameEffectCharacter.FlameEffectStep)boneAction.effectObject.steps[boneAction.effectObject.steps.Count - 1];
                lastStep.Delete();

                lastStep.Add();
            }

            ds.Dispose();//把DataSet所占有的"COM资源及非COM资源"全部释放
        }

        /// <summary>
        /// Writes the effect flags, the texture guids and one row per step into a fresh DataSet,
        /// then serializes it to XML without a schema. The column names must match those
        /// SetSpecialAnimationData reads.
        /// </summary>
        private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            FlameEffectCharacter ch = (FlameEffectCharacter)characterIn;
            FlameEffectCharacter.FlameEffectCharacterAnimation chAction = (FlameEffectCharacter.FlameEffectCharacterAnimation)ch.boneAction;

            DataSet ds = GenerateAnimationSepecialDataSet(ch.TypeName);

            DataTable animationTable = ds.Tables["AnimationTable"];

            DataRow animationRow = animationTable.NewRow();
            animationTable.Rows.Add(animationRow);

            FlameEffectCharacter.FlameEffect flameEffect = (FlameEffectCharacter.FlameEffect)chAction.effectObject;

            animationRow["isRandomBending"] = flameEffect.isRandomBending;
            animationRow["isParticleRandomStyle"] = flameEffect.isParticleRandomStyle;
            animationRow["isTransitionColor"] = flameEffect.isTransitionColor;
            animationRow["hasBlinkingSetting"] = flameEffect.hasBlinkingSetting;
            animationRow["isGroupLevelBlinking"] = flameEffect.isGroupLevelBlinking;
            animationRow["blinkingFade"] = flameEffect.blinkingFade;
            animationRow["blinkingBright"] = flameEffect.blinkingBright;
            animationRow["isFlameStyleParticle"] = flameEffect.isFlameStyleParticle;

            // With no texture pack both guids are stored as empty strings.
            animationRow["particleTxCharacterGuid"] = ((flameEffect.texturePack != null) ? flameEffect.texturePack.container.characterGuid : string.Empty);
            animationRow["particleTxMeshGuid"] = (flameEffect.texturePack != null) ? flameEffect.texturePack.meshGuid : string.Empty;

            DataTable stepTable = ds.Tables["StepTable"];
            foreach (FlameEffectCharacter.FlameEffectStep flameEffectStep in chAction.effectObject.steps)
            {
                DataRow stepRow = stepTable.NewRow();
                stepTable.Rows.Add(stepRow);

                stepRow["TimeScaleReading"] = flameEffectStep.timeScaleReading;
                stepRow["SoftingStart"] = flameEffectStep.softingStart;
                stepRow["SoftingFinish"] = flameEffectStep.softingFinish;
                stepRow["SmothStart"] = flameEffectStep.smothStart;
                stepRow["SmothFinish"] = flameEffectStep.smothFinish;
                stepRow["SoftTf"] = flameEffectStep.softTf;
                stepRow["SoftTfm"] = flameEffectStep.softTfm;
                stepRow["SoftTr"] = flameEffectStep.softTr;
                stepRow["SoftTrm"] = flameEffectStep.softTrm;

                // Only the red, green and blue channels are saved, matching the three-component
                // FromArgb used on load.
                stepRow["startColorR"] = flameEffectStep.startColor.R;
                stepRow["startColorG"] = flameEffectStep.startColor.G;
                stepRow["startColorB"] = flameEffectStep.startColor.B;
                stepRow["endColorR"] = flameEffectStep.endColor.R;
                stepRow["endColorG"] = flameEffectStep.endColor.G;
                stepRow["endColorB"] = flameEffectStep.endColor.B;

                stepRow["independent"] = flameEffectStep.independent;

                stepRow["numGroups"] = flameEffectStep.numGroups;
                stepRow["numParticlesPerGroup"] = flameEffectStep.numParticlesPerGroup;
                stepRow["particleRadiusStart"] = flameEffectStep.particleRadiusStart;
                //***新增加特性***
                stepRow["coneAngle"] = flameEffectStep.coneAngle;

                stepRow["curveAngle"] = flameEffectStep.curveAngle;
                stepRow["curveRate"] = flameEffectStep.curveRate;
                stepRow["numCurves"] = flameEffectStep.numCurves;

                stepRow["trnasparencyModifier"] = flameEffectStep.trnasparencyModifier;

                stepRow["flameLength"] = flameEffectStep.flameLength;

                stepRow["moveSpeed"] = flameEffectStep.moveSpeed;

                stepRow["lastingTime"] = flameEffectStep.lastingTime;
                stepRow["softStartTime"] = flameEffectStep.softStartTime;
                stepRow["softEndTime"] = flameEffectStep.softEndTime;

                stepRow["bendAngle"] = flameEffectStep.bendAngle;
                stepRow["bendRate"] = flameEffectStep.bendRate;
                stepRow["numBends"] = flameEffectStep.numBends;

                stepRow["swingAngle"] = flameEffectStep.swingAngle;
                stepRow["swingRate"] = flameEffectStep.swingRate;
                stepRow["numSwings"] = flameEffectStep.numSwings;

                stepRow["sourceSqareRatio"] = flameEffectStep.sourceSqareRatio;

                stepRow["groupMingleRate"] = flameEffectStep.groupMingleRate;
                stepRow["gainIncreaseRate"] = flameEffectStep.gainIncreaseRate;

                stepRow["isPlaneSource"] = flameEffectStep.isPlaneSource;
                stepRow["isFlatSqare"] = flameEffectStep.isFlatSqare;

                stepRow["wallWidth"] = flameEffectStep.wallWidth;

                stepRow["blinkingStartTime"] = flameEffectStep.blinkingStartTime;
                stepRow["blinkingLastingTime"] = flameEffectStep.blinkingLastingTime;
                stepRow["blinkingEndTime"] = flameEffectStep.blinkingEndTime;
                stepRow["blinkingStrength"] = flameEffectStep.blinkingStrength;
                stepRow["blinkRestStride"] = flameEffectStep.blinkRestStride;
            }

            MemoryStream st = new MemoryStream();
            // After WriteXml the stream's position is at its end. A reader must rewind it before
            // reading.
            ds.WriteXml(st, XmlWriteMode.IgnoreSchema);

            return st;
        }

        /// <summary>
        /// Builds the empty two-table schema shared by save and load. The DataSet is named after
        /// the character type, and the column names and types here fix what the XML rows must
        /// contain.
        /// </summary>
        private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            DataSet ds = new DataSet(characterTypeName);

            DataTable animationTable = new DataTable("AnimationTable");
            ds.Tables.Add(animationTable);

            animationTable.Columns.Add(new DataColumn("isRandomBending", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("isParticleRandomStyle", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("isTransitionColor", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("hasBlinkingSetting", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("isGroupLevelBlinking", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("blinkingFade", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("blinkingBright", typeof(bool)));

            animationTable.Columns.Add(new DataColumn("particleTxCharacterGuid", typeof(string)));
            animationTable.Columns.Add(new DataColumn("particleTxMeshGuid", typeof(string)));

            animationTable.Columns.Add(new DataColumn("isFlameStyleParticle", typeof(bool)));

            DataTable stepTable = new DataTable("StepTable");
            ds.Tables.Add(stepTable);

            stepTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
            stepTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));


            stepTable.Columns.Add(new DataColumn("startColorR", typeof(int)));
            stepTable.Columns.Add(new DataColumn("startColorG", typeof(int)));
            stepTable.Columns.Add(new DataColumn("startColorB", typeof(int)));
            stepTable.Columns.Add(new DataColumn("endColorR", typeof(int)));
            stepTable.Columns.Add(new DataColumn("endColorG", typeof(int)));
            stepTable.Columns.Add(new DataColumn("endColorB", typeof(int)));

            stepTable.Columns.Add(new DataColumn("independent", typeof(bool)));

            stepTable.Columns.Add(new DataColumn("numGroups", typeof(int)));
            stepTable.Columns.Add(new DataColumn("numParticlesPerGroup", typeof(int)));
            stepTable.Columns.Add(new DataColumn("particleRadiusStart", typeof(float)));
            //***新增加特性***
            stepTable.Columns.Add(new DataColumn("coneAngle", typeof(float)));

            stepTable.Columns.Add(new DataColumn("curveAngle", typeof(float)));
            stepTable.Columns.Add(new DataColumn("curveRate", typeof(float)));
            stepTable.Columns.Add(new DataColumn("numCurves", typeof(int)));

            stepTable.Columns.Add(new DataColumn("trnasparencyModifier", typeof(float)));

            stepTable.Columns.Add(new DataColumn("flameLength", typeof(float)));

            stepTable.Columns.Add(new DataColumn("moveSpeed", typeof(float)));

            stepTable.Columns.Add(new DataColumn("lastingTime", typeof(float)));
            stepTable.Columns.Add(new DataColumn("softStartTime", typeof(float)));
            stepTable.Columns.Add(new DataColumn("softEndTime", typeof(float)));

            stepTable.Columns.Add(new DataColumn("bendAngle", typeof(float)));
            stepTable.Columns.Add(new DataColumn("bendRate", typeof(float)));
            stepTable.Columns.Add(new DataColumn("numBends", typeof(int)));

            stepTable.Columns.Add(new DataColumn("swingAngle", typeof(float)));
            stepTable.Columns.Add(new DataColumn("swingRate", typeof(float)));
            stepTable.Columns.Add(new DataColumn("numSwings", typeof(int)));

            stepTable.Columns.Add(new DataColumn("sourceSqareRatio", typeof(float)));

            stepTable.Columns.Add(new DataColumn("groupMingleRate", typeof(float)));
            stepTable.Columns.Add(new DataColumn("gainIncreaseRate", typeof(float)));

            stepTable.Columns.Add(new DataColumn("isPlaneSource", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("isFlatSqare", typeof(bool)));

            stepTable.Columns.Add(new DataColumn("wallWidth", typeof(float)));

            stepTable.Columns.Add(new DataColumn("blinkingStartTime", typeof(float)));
            stepTable.Columns.Add(new DataColumn("blinkingLastingTime", typeof(float)));
            stepTable.Columns.Add(new DataColumn("blinkingEndTime", typeof(float)));
            stepTable.Columns.Add(new DataColumn("blinkingStrength", typeof(float)));
            stepTable.Columns.Add(new DataColumn("blinkRestStride", typeof(float)));

            return ds;
        }

        /// <summary>
        /// Used by Clone to create an empty instance that the base Clone(Character) then fills.
        /// </summary>
        public FlameEffectCharacter()
        {
        }

        public FlameEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic,
            string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic,
            string bodyMeshPath, string bodyMeshFileName,
            AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying)
            : base(characterID, meshID, meshGUID, isMeshIntrinsic, 
            characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic,
            bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {
        }

        /// <summary>
        /// Every action created through this override carries a FlameEffect.
        /// </summary>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            return new FlameEffectCharacterAnimation(this, boneActionType, scale);
        }

        public override MemoryStream GetAnimationSepecialDataSetStream()
        {
            return GetAnimationSepecialDataSetStream(this);
        }

        public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser,
            out string txCharacterGuid, out string txMeshGuid)
        {
            SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        /// <summary>
        /// The base Clone(Character) copies this character's state into the new empty instance.
        /// </summary>
        public override Character Clone()
        {
            Character ch = new FlameEffectCharacter();

            return Clone(ch);
        }

        /// <summary>
        /// Does nothing during the solid-material pass or while the character or its skin is
        /// hidden. In view, the effect is drawn only when there is an action with a visible current
        /// step, with render states saved before and restored after. With no action, an outline is
        /// drawn instead.
        /// </summary>
        public override void Render()
        {
            if (this.renderSolidMaterials || !this.visible || !this.skinVisible)
            {
                return;
            }

            if (this.IsInView)
            {
                if (this.boneAction != null && this.currentActionStep != null && this.currentActionStep.visible)
                {
                    this.SaveRenderStates();
                    this.SetRenderStates();

                    this.boneAction.effectObject.Render();

                    this.RestoreRenderStates();
                }

                if (this.boneAction == null)
                {
                    this.DrawEffectObjectOutLine();
                }
            }
        }
    }
}
