/*
 * Defines an explosion particle effect as a character whose animation owns one ExplosionEffect
 * holding a list of timed ExplosionEffectStep entries. On each update the active step places its
 * particles on a growing sphere and colours them with fades and optional per-particle blinking. It
 * sorts the quads by depth and writes them into the character's shared particleVerts array and
 * vertex buffer, and the effect's Render then draws that step's particle count. Effect-wide flags
 * and per-step settings are saved and loaded as an XML DataSet whose schema comes from
 * GenerateAnimationSepecialDataSet, so the reader, the writer and the schema must stay in step.
 * The blinking arrays are indexed by particle number and are shared by every step of one effect.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using CustomVertex = Microsoft.DirectX.Direct3D.CustomVertex;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Data;
using System.IO;

namespace LanlaNor
{
    [Character("ExplosionObject", IsEffectObject = true, CanHaveMultipleSkin = false)]
    public partial class ExplosionEffectCharacter : ParticleEffectCharacter
    {
        /// <summary>
        /// Restores the effect and its steps from a stream made by
        /// GetAnimationSepecialDataSetStream. It does not bind a texture: it only hands back the
        /// effect as texture user plus the two stored GUIDs for the caller to resolve.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, System.IO.MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            // Defaults for the out parameters; both branches at 39 overwrite them again.
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;
            ExplosionEffectCharacter character = (ExplosionEffectCharacter)characterIn;
            ExplosionEffectCharacterAnimation ba = (ExplosionEffectCharacterAnimation)boneAction;
            // The tables and typed columns exist before ReadXml runs, so each value comes back as
            // bool, int, float or string and the unboxing casts below match the column types.
            System.Data.DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            dataSet.ReadXml(st, XmlReadMode.ReadSchema);
            System.Data.DataTable dataTable = dataSet.Tables["AnimationTable"];
            // Only the first row is used; an empty AnimationTable makes this indexer throw.
            System.Data.DataRow dataRow = dataTable.Rows[0];

            ExplosionEffect ps = (ExplosionEffect)ba.effectObject;
            ps.isParticleRandomStyle = (bool)dataRow["isParticleRandomStyle"];
            ps.isTransitionColor = (bool)dataRow["isTransitionColor"];
            ps.hasBlinkingSetting = (bool)dataRow["hasBlinkingSetting"];
            ps.isGroupLevelBlinking = (bool)dataRow["isGroupLevelBlinking"];
            ps.blinkingFade = (bool)dataRow["blinkingFade"];
            ps.blinkingBright = (bool)dataRow["blinkingBright"];
            ps.isFlameStyleParticle = (bool)dataRow["isFlameStyleParticle"];

            // When the character is only used to extract animation, no texture is requested and
            // all three outputs stay null.
            if (!character.isForExtractingAnimation)
            {
                txUser = ps;
                // The writer stores string.Empty when the effect has no texture pack, so these may
                // be empty strings rather than null.
                txCharacterGuid = (string)dataRow["particleTxCharacterGuid"];
                txMeshGuid = (string)dataRow["particleTxMeshGuid"];
            }
            else
            {
                txUser = null;
                txCharacterGuid = null;
                txMeshGuid = null;
            }

            System.Data.DataTable dataTableStep = dataSet.Tables["StepTable"];

            // Each StepTable row becomes one new step appended in file order; any steps already in
            // the list are kept.
            foreach (System.Data.DataRow dataRowStep in dataTableStep.Rows)
            {
                int timeScaleReading = (int)dataRowStep["TimeScaleReading"];
                // FromArgb with three arguments yields an opaque colour, because alpha is never
                // stored; a component outside 0 to 255 throws ArgumentException.
                Color startColor = Color.FromArgb((int)dataRowStep["startColorR"], (int)dataRowStep["startColorG"], (int)dataRowStep["startColorB"]);
                Color endColor = Color.FromArgb((int)dataRowStep["endColorR"], (int)dataRowStep["endColorG"], (int)dataRowStep["endColorB"]);
                int style = (int)dataRowStep["style"];
                int numOfParticles = (int)dataRowStep["numOfParticles"];
                float trnasparencyModifier = (float)dataRowStep["trnasparencyModifier"];
                float lastingTime = (float)dataRowStep["lastingTime"];
                float particleStartSize = (float)dataRowStep["particleStartSize"];
                float squashRate = (float)dataRowStep["squashRate"];
                float ovalRate = (float)dataRowStep["ovalRate"];
                float spreadingRate = (float)dataRowStep["spreadingRate"];
                float ringWidth = (float)dataRowStep["ringWidth"];
                float wallWidth = (float)dataRowStep["wallWidth"];
                float blinkingStartTime = (float)dataRowStep["blinkingStartTime"];
                float blinkingLastingTime = (float)dataRowStep["blinkingLastingTime"];
                float blinkingEndTime = (float)dataRowStep["blinkingEndTime"];
                float blinkingStrength = (float)dataRowStep["blinkingStrength"];
                float blinkRestStride = (float)dataRowStep["blinkRestStride"];

                // The constructor clamps numOfParticles to the character's vertex capacity, so the
                // loaded count can be lower than the stored one.
                ExplosionEffectStep step = new ExplosionEffectStep(boneAction.effectObject, timeScaleReading, trnasparencyModifier, startColor, endColor, lastingTime, particleStartSize, style, numOfParticles, squashRate, ovalRate, ringWidth, wallWidth, spreadingRate, blinkingStartTime, blinkingLastingTime, blinkingEndTime, blinkingStrength, blinkRestStride);
                // The soft and smooth settings are not constructor parameters, so they are copied
                // after construction.
                step.timeScaleReading = (int)dataRowStep["TimeScaleReading"];
                step.softingStart = (bool)dataRowStep["SoftingStart"];
                step.softingFinish = (bool)dataRowStep["SoftingFinish"];
                step.smothStart = (bool)dataRowStep["SmothStart"];
                step.smothFinish = (bool)dataRowStep["SmothFinish"];
                step.softTf = (float)dataRowStep["SoftTf"];
                step.softTfm = (float)dataRowStep["SoftTfm"];
                step.softTr = (float)dataRowStep["SoftTr"];
                step.softTrm = (float)dataRowStep["SoftTrm"];

                // Appends through the step's parent, which the constructor already treats as the
                // effect object.
                step.parent.steps.Add(step);
            }

            // Guarded so an empty StepTable leaves the list alone; the last entry is deleted and
            // re-added through its own Delete and Add.
            if (boneAction.effectObject.steps.Count > 0)
            {
                EffectStep dummy = (EffectStep)boneAction.effectObject.steps[boneAction.effectObject.steps.Count - 1];
                dummy.Delete();
                dummy.Add();
            }

            // Only the DataSet is disposed here; the caller still owns and disposes the stream.
            dataSet.Dispose();
        }

        /// <summary>
        /// Inverse of SetSpecialAnimationData: it writes one AnimationTable row of effect flags and
        /// one StepTable row per step, and includes the schema in the XML. The returned
        /// MemoryStream is left positioned at its end after WriteXml, so a caller must rewind it
        /// before passing it back for reading.
        /// </summary>
        private static System.IO.MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            ExplosionEffectCharacter character = (ExplosionEffectCharacter)characterIn;
            ExplosionEffectCharacterAnimation ba = (ExplosionEffectCharacterAnimation)character.boneAction;

            System.Data.DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            System.Data.DataTable dataTableAnimtation = dataSet.Tables["AnimationTable"];
            System.Data.DataRow dataRowAnimation = dataTableAnimtation.NewRow();

            // The row is added first and filled afterwards; all columns accept values in place, so
            // the order does not matter here.
            dataTableAnimtation.Rows.Add(dataRowAnimation);

            ExplosionEffect ps = (ExplosionEffect)ba.effectObject;

            dataRowAnimation["isParticleRandomStyle"] = ps.isParticleRandomStyle;
            dataRowAnimation["isTransitionColor"] = ps.isTransitionColor;
            dataRowAnimation["hasBlinkingSetting"] = ps.hasBlinkingSetting;
            dataRowAnimation["isGroupLevelBlinking"] = ps.isGroupLevelBlinking;
            dataRowAnimation["blinkingFade"] = ps.blinkingFade;
            dataRowAnimation["blinkingBright"] = ps.blinkingBright;
            dataRowAnimation["isFlameStyleParticle"] = ps.isFlameStyleParticle;
            // Empty strings rather than DBNull are written when there is no texture pack, so the
            // reader's (string) casts do not throw on a missing texture.
            dataRowAnimation["particleTxCharacterGuid"] = (ps.texturePack != null ? ps.texturePack.container.characterGuid : string.Empty);
            dataRowAnimation["particleTxMeshGuid"] = (ps.texturePack != null ? ps.texturePack.meshGuid : string.Empty);

            System.Data.DataTable dataTableStep = dataSet.Tables["StepTable"];

            // Each step is cast to ExplosionEffectStep, so a step of any other type in this list
            // throws InvalidCastException.
            foreach (ExplosionEffectStep step in ba.effectObject.steps)
            {
                System.Data.DataRow dataRowStep = dataTableStep.NewRow();

                dataTableStep.Rows.Add(dataRowStep);

                dataRowStep["TimeScaleReading"] = step.timeScaleReading;
                dataRowStep["SoftingStart"] = step.softingStart;
                dataRowStep["SoftingFinish"] = step.softingFinish;
                dataRowStep["SmothStart"] = step.smothStart;
                dataRowStep["SmothFinish"] = step.smothFinish;
                dataRowStep["SoftTf"] = step.softTf;
                dataRowStep["SoftTfm"] = step.softTfm;
                dataRowStep["SoftTr"] = step.softTr;
                dataRowStep["SoftTrm"] = step.softTrm;

                // Only R, G and B bytes are stored in int columns; alpha is dropped and reloaded
                // colours come back opaque.
                dataRowStep["startColorR"] = step.startColor.R;
                dataRowStep["startColorG"] = step.startColor.G;
                dataRowStep["startColorB"] = step.startColor.B;
                dataRowStep["endColorR"] = step.endColor.R;
                dataRowStep["endColorG"] = step.endColor.G;
                dataRowStep["endColorB"] = step.endColor.B;
                dataRowStep["style"] = step.style;
                dataRowStep["numOfParticles"] = step.numOfParticles;
                dataRowStep["trnasparencyModifier"] = step.trnasparencyModifier;
                dataRowStep["lastingTime"] = step.lastingTime;
                dataRowStep["particleStartSize"] = step.particleStartSize;
                dataRowStep["squashRate"] = step.squashRate;
                dataRowStep["ovalRate"] = step.ovalRate;
                dataRowStep["spreadingRate"] = step.spreadingRate;
                dataRowStep["ringWidth"] = step.ringWidth;
                dataRowStep["wallWidth"] = step.wallWidth;
                dataRowStep["blinkingStartTime"] = step.blinkingStartTime;
                dataRowStep["blinkingLastingTime"] = step.blinkingLastingTime;
                dataRowStep["blinkingEndTime"] = step.blinkingEndTime;
                dataRowStep["blinkingStrength"] = step.blinkingStrength;
                dataRowStep["blinkRestStride"] = step.blinkRestStride;
            }

            MemoryStream st = new MemoryStream();

            dataSet.WriteXml(st, System.Data.XmlWriteMode.WriteSchema);

            return st;
        }

        /// <summary>
        /// Builds the empty schema that both reading and writing use, named after the character
        /// type. Column names and types are the contract with the casts in SetSpecialAnimationData,
        /// so adding a field means updating this method, the writer and the reader together.
        /// </summary>
        private static System.Data.DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            System.Data.DataSet dataSet = new System.Data.DataSet(characterTypeName);
            System.Data.DataTable dataTable = null;

            dataTable = new System.Data.DataTable("AnimationTable");
            dataSet.Tables.Add(dataTable);
            dataTable.Columns.Add(new System.Data.DataColumn("isParticleRandomStyle", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("isTransitionColor", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("hasBlinkingSetting", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("isGroupLevelBlinking", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingFade", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingBright", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("particleTxCharacterGuid", typeof(string)));
            dataTable.Columns.Add(new System.Data.DataColumn("particleTxMeshGuid", typeof(string)));
            dataTable.Columns.Add(new System.Data.DataColumn("isFlameStyleParticle", typeof(bool)));

            dataTable = new System.Data.DataTable("StepTable");
            dataSet.Tables.Add(dataTable);
            dataTable.Columns.Add(new System.Data.DataColumn("TimeScaleReading", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftingStart", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftingFinish", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("SmothStart", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("SmothFinish", typeof(bool)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftTf", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftTfm", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftTr", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("SoftTrm", typeof(float)));

            dataTable.Columns.Add(new System.Data.DataColumn("startColorR", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("startColorG", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("startColorB", typeof(int)));

            dataTable.Columns.Add(new System.Data.DataColumn("endColorR", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("endColorG", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("endColorB", typeof(int)));

            dataTable.Columns.Add(new System.Data.DataColumn("style", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("numOfParticles", typeof(int)));
            dataTable.Columns.Add(new System.Data.DataColumn("trnasparencyModifier", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("lastingTime", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("particleStartSize", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("squashRate", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("ovalRate", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("spreadingRate", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("ringWidth", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("wallWidth", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingStartTime", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingLastingTime", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingEndTime", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkingStrength", typeof(float)));
            dataTable.Columns.Add(new System.Data.DataColumn("blinkRestStride", typeof(float)));

            return dataSet;
        }

        /// <summary>
        /// Parameterless form used by Clone to get an empty instance.
        /// </summary>
        public ExplosionEffectCharacter()
        {

        }

        public ExplosionEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {

        }

        /// <summary>
        /// Every bone action created for this character gets an ExplosionEffect, which the casts to
        /// ExplosionEffect elsewhere in the type depend on.
        /// </summary>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            return new ExplosionEffectCharacterAnimation(this, boneActionType, scale);
        }

        /// <summary>
        /// Instance entry point that forwards to the static writer.
        /// </summary>
        public override System.IO.MemoryStream GetAnimationSepecialDataSetStream()
        {
            return GetAnimationSepecialDataSetStream((Character)this);
        }

        /// <summary>
        /// Instance entry point that forwards to the static reader with this character.
        /// </summary>
        public override void SetSpecialAnimationData(System.IO.MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            SetSpecialAnimationData((Character)this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        public override Character Clone()
        {
            // A fresh instance of this exact type is passed to the base Clone(Character), so the
            // copy keeps the explosion type.
            ExplosionEffectCharacter character = new ExplosionEffectCharacter();
            return Clone(character);
        }

        public override void Render()
        {
            // The particles draw only in the pass where renderSolidMaterials is false, and only
            // when the character and its skin are visible and in view.
            if (!this.renderSolidMaterials && this.visible && this.skinVisible && this.IsInView)
            {
                if (this.boneAction != null && this.currentActionStep != null && this.currentActionStep.visible)
                {
                    // Render states are saved before this effect's own states are set and restored
                    // afterwards, so changes made for the particles do not carry over to later
                    // draws.
                    SaveRenderStates();
                    SetRenderStates();
                    boneAction.effectObject.Render();
                    RestoreRenderStates();
                }

                // With no bone action there is no effect to draw, so only the outline is shown.
                if (this.boneAction == null)
                    DrawEffectObjectOutLine();
            }
        }

        /// <summary>
        /// Animation type whose constructor always creates an ExplosionEffect as its effect object.
        /// </summary>
        public class ExplosionEffectCharacterAnimation : BoneAction
        {
            public ExplosionEffectCharacterAnimation(Character character, BoneAction.Type type, float scale) : base(character, type, scale)
            {
                this.effectObject = new ExplosionEffect(this);
            }

            public override BoneAction CreateNewInstance()
            {
                // Builds a new animation with the same character, type and scale; its effect
                // starts with no steps, so steps are not carried over.
                return new ExplosionEffectCharacterAnimation(this.character, this.type, this.scale);
            }
        }

        /// <summary>
        /// Effect object for one animation: holds the effect-wide flags, the texture pack and the
        /// per-particle blinking state shared by all its steps.
        /// </summary>
        public class ExplosionEffect : EffectObject, IUseTexcturePack
        {
            public TextureContainerCharacter.TexturePack texturePack = null;
            public bool isFlameStyleParticle = true;

            public bool isParticleRandomStyle = true;
            public bool isTransitionColor = true;

            public bool hasBlinkingSetting = true;
            public bool isGroupLevelBlinking = false;
            public bool blinkingFade = true;
            public bool blinkingBright = true;
            /// <summary>
            /// Per-particle blinking state, indexed like the particle loop in
            /// ExplosionEffectStep.Update. The arrays are sized to the largest numOfParticles of
            /// any step and stay null until InitializeExplosionBlinkingData runs with
            /// hasBlinkingSetting set.
            /// </summary>
            public bool[] isDarkens = null;
            public bool[] blinkingEnableds = null;
            /// <summary>
            /// Acting time at which each particle's current blink was started, or the time set when
            /// blinking was reset.
            /// </summary>
            public float[] blinkingEnableTimes = null;
            /// <summary>
            /// Random rest wait before each particle's next blink; it is measured from the previous
            /// start time in blinkingEnableTimes.
            /// </summary>
            public float[] blinkingEnableCheckTimes = null;
            /// <summary>
            /// The step that last ran Update and the time it ran at; Update compares against them
            /// to detect a step change or a rewind.
            /// </summary>
            public ExplosionEffectStep currentExplosionEffectStepSave = null;
            public float currentExplosionEffectStepSaveTime;

            public ExplosionEffect(BoneAction boneAction) : base(boneAction)
            {

            }

            public override void SetStep(BasicStep step)
            {
                // The blinking arrays are rebuilt after the base call; sorting the steps
                // afterwards does not change the largest particle count they are sized from.
                base.SetStep(step);
                this.InitializeExplosionBlinkingData();
                this.SortStepsByTime();
            }

            /// <summary>
            /// Sizes the four arrays to the largest numOfParticles among the steps. For example,
            /// steps with 100 and 250 particles give arrays of length 250, and no steps gives
            /// length 0. When hasBlinkingSetting is false nothing changes, and the arrays keep
            /// their previous values.
            /// </summary>
            private void InitializeExplosionBlinkingData()
            {
                if (this.hasBlinkingSetting)
                {
                    int numOfPartcles = 0;

                    foreach (ExplosionEffectStep sStep in this.steps)
                    {
                        if (sStep.numOfParticles > numOfPartcles)
                            numOfPartcles = sStep.numOfParticles;
                    }

                    this.isDarkens = new bool[numOfPartcles];
                    this.blinkingEnableds = new bool[numOfPartcles];
                    this.blinkingEnableTimes = new float[numOfPartcles];
                    this.blinkingEnableCheckTimes = new float[numOfPartcles];
                    // Seeded from the current millisecond (0 to 999), so two calls in the same
                    // millisecond produce the same pattern.
                    System.Random random = new System.Random(DateTime.Now.Millisecond);

                    for (int i = 0; i < numOfPartcles; i++)
                    {
                        // A check time of 0 lets a particle start blinking as soon as acting time
                        // passes its enable time.
                        this.blinkingEnableCheckTimes[i] = 0;
                    }

                    // Fade only makes every particle darken and bright only makes every particle
                    // brighten. With both or neither set, each particle is picked at random,
                    // though Update skips blinking when neither is set.
                    if (this.blinkingFade && !this.blinkingBright)
                    {
                        for (int i = 0; i < numOfPartcles; i++)
                        {
                            this.isDarkens[i] = true;
                        }

                        return;
                    }

                    if (!this.blinkingFade && this.blinkingBright)
                    {
                        for (int i = 0; i < numOfPartcles; i++)
                        {
                            this.isDarkens[i] = false;
                        }

                        return;
                    }

                    for (int i = 0; i < numOfPartcles; i++)
                    {
                        this.isDarkens[i] = (random.Next(2) == 0 ? true : false);
                    }
                }
            }

            /// <summary>
            /// Copy with no owning animation: it is built with this bone action and then detached.
            /// The texture pack reference is shared, not copied. Unlike Clone(BoneAction), it does
            /// not rebuild the blinking arrays, so they stay null on the copy until SetStep runs.
            /// </summary>
            public override EffectObject Clone()
            {
                ExplosionEffect effectObject = new ExplosionEffect(this.boneAction);

                effectObject.boneAction = null;
                effectObject.canMoveFirstStep = this.canMoveFirstStep;
                effectObject.texturePack = this.texturePack;
                effectObject.isFlameStyleParticle = this.isFlameStyleParticle;

                effectObject.isParticleRandomStyle = this.isParticleRandomStyle;
                effectObject.isTransitionColor = this.isTransitionColor;

                effectObject.hasBlinkingSetting = this.hasBlinkingSetting;
                effectObject.isGroupLevelBlinking = this.isGroupLevelBlinking;
                effectObject.blinkingFade = this.blinkingFade;
                effectObject.blinkingBright = this.blinkingBright;

                foreach (EffectStep step in this.steps)
                {
                    // step.Clone() builds the copy against the original parent, whose character
                    // bounds numOfParticles; the copy is attached to the new effect only after
                    // that.
                    EffectStep cloneStep = (EffectStep)step.Clone();

                    cloneStep.parent = effectObject;
                    effectObject.steps.Add(cloneStep);
                }

                return effectObject;
            }

            /// <summary>
            /// Copy owned by the given animation. The blinking arrays are rebuilt at the end so
            /// they match the copied steps' particle counts.
            /// </summary>
            public override EffectObject Clone(BoneAction boneAction)
            {
                ExplosionEffect effectObject = new ExplosionEffect(boneAction);

                effectObject.canMoveFirstStep = this.canMoveFirstStep;
                effectObject.texturePack = this.texturePack;
                effectObject.isFlameStyleParticle = this.isFlameStyleParticle;

                effectObject.isParticleRandomStyle = this.isParticleRandomStyle;
                effectObject.isTransitionColor = this.isTransitionColor;

                effectObject.hasBlinkingSetting = this.hasBlinkingSetting;
                effectObject.isGroupLevelBlinking = this.isGroupLevelBlinking;
                effectObject.blinkingFade = this.blinkingFade;
                effectObject.blinkingBright = this.blinkingBright;

                foreach (EffectStep step in this.steps)
                {
                    // Clone(BaseStepContainer) already sets the parent, so the assignment below
                    // only repeats it.
                    EffectStep cloneStep = (EffectStep)step.Clone(effectObject);

                    cloneStep.parent = effectObject;
                    effectObject.steps.Add(cloneStep);
                }

                effectObject.InitializeExplosionBlinkingData();

                return effectObject;
            }

            /// <summary>
            /// Returns null when no pack has been set, and Render passes that value on unchanged.
            /// </summary>
            public override TextureContainerCharacter.TexturePack GetParticleTexturePack()
            {
                return texturePack;
            }

            /// <summary>
            /// Blends one particle's colour toward a blink colour over a window of start, lasting
            /// and end phases. The window is measured from blinkingEnableTime, and the state passed
            /// by ref carries over between frames. With all three times at 1 and strength 1, d=0.5
            /// gives weight 0.5, d=1.5 gives 1 and d=2.5 gives 0.5. Once d reaches the sum of the
            /// three times, blinking switches off and a random rest wait is chosen.
            /// </summary>
            public void ProcessBlinking(ref Color diffuse, ref bool isDarken, ref bool blinkingEnabled, ref float blinkingEnableTime, ref float blinkingEnableCheckTime, float blinkingStartTime, float blinkingLastingTime, float blinkingEndTime, float blinkingStrength, float blinkRestStride)
            {
                // At acting time 0 a blink is never started.
                if (this.boneAction.ActingTime != 0)
                {
                    // The rest wait counts from the previous start. For example, a blink started
                    // at 5 with a rest wait of 4 restarts once acting time passes 9, whatever the
                    // window length.
                    if (this.boneAction.ActingTime - blinkingEnableTime > blinkingEnableCheckTime && !blinkingEnabled)
                    {
                        blinkingEnableTime = this.boneAction.ActingTime;
                        blinkingEnabled = true;
                    }
                }

                float bTime = blinkingStartTime + blinkingLastingTime + blinkingEndTime;

                // A total window of zero or less leaves the colour unchanged and never clears
                // blinkingEnabled.
                if (bTime > 0)
                {
                    if (blinkingEnabled)
                    {
                        if (this.boneAction.ActingTime - blinkingEnableTime < bTime)
                        {
                            Color bc;

                            // For flame-style particles the target is white, or black when
                            // darkening. Otherwise darkening targets the same colour with alpha 0,
                            // so the particle fades toward transparent.
                            if (this.isFlameStyleParticle)
                            {
                                bc = Color.White;

                                if (isDarken)
                                    bc = Color.Black;
                            }
                            else
                            {
                                if (isDarken)
                                    bc = Color.FromArgb(0, diffuse);
                                else
                                    bc = Color.White;
                            }

                            float d = this.boneAction.ActingTime - blinkingEnableTime;

                            if (d < blinkingStartTime)
                            {
                                // A start time of 0 applies full strength at once instead of
                                // dividing by zero.
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, bc, blinkingStrength * (blinkingStartTime != 0 ? d / blinkingStartTime : 1));
                            }
                            else if (d < blinkingStartTime + blinkingLastingTime)
                            {
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, bc, blinkingStrength);
                            }
                            else
                            {
                                // The ramp-down fraction is (d - start - lasting) / end, used
                                // whenever 1 - strength + end is not zero, and 0 otherwise.
                                diffuse = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(diffuse, bc, blinkingStrength * (1 - (1 - blinkingStrength + blinkingEndTime != 0 ? (d - blinkingStartTime - blinkingLastingTime) / blinkingEndTime : 0)));
                            }
                        }
                        else
                        {
                            blinkingEnabled = false;

                            if (this.blinkingFade && !this.blinkingBright)
                                isDarken = true;
                            else if (!this.blinkingFade && this.blinkingBright)
                                isDarken = false;
                            else
                                isDarken = (boneAction.random.Next(2) == 0 ? true : false);

                            // Next rest wait is uniform in [0, blinkRestStride), so the default
                            // stride of 10 gives waits under 10.
                            blinkingEnableCheckTime = blinkRestStride * (float)(boneAction.random.NextDouble());
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps the blink timers consistent with scrubbing and playback. Time 0 turns blinking
            /// off for the animation. The first non-zero time afterwards turns it on and clears
            /// every particle's blink, restarting its timing from the new time. Moving backwards
            /// moves every start time to the new time, so elapsed differences never go negative.
            /// When hasBlinkingSetting is set, the arrays must already be built.
            /// </summary>
            public override void SettingsWhenActionActingTimeChanged(float oldActingTime, float newActingTime)
            {
                if (this.steps.Count > 0)
                {
                    if (newActingTime == 0)
                    {
                        this.boneAction.blinkingEnabled = false;

                        return;
                    }

                    if (!this.boneAction.blinkingEnabled)
                    {
                        this.boneAction.blinkingEnabled = true;

                        if (this.hasBlinkingSetting)
                        {
                            for (int i = 0; i < this.blinkingEnableds.Length; i++)
                            {
                                this.blinkingEnableds[i] = false;
                                this.blinkingEnableTimes[i] = newActingTime;
                            }

                            return;
                        }
                    }
                    else
                    {
                        if (newActingTime < oldActingTime)
                        {
                            if (this.hasBlinkingSetting)
                            {
                                for (int i = 0; i < this.blinkingEnableds.Length; i++)
                                {
                                    this.blinkingEnableTimes[i] = newActingTime;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Draws only the current step, and only while its Update has marked it renderable. It
            /// passes that step's particle count, whose quads Update has just written into the
            /// character's vertex buffer.
            /// </summary>
            public override void Render()
            {
                if (currentStepSave != null)
                {
                    if (currentStepSave != null && ((ExplosionEffectStep)currentStepSave).canRender)
                    {
                        ((ParticleEffectCharacter)boneAction.character).RenderParticleEffect(((ExplosionEffectStep)currentStepSave).numOfParticles, texturePack, isFlameStyleParticle);
                    }
                }
            }

            public void SetTexturePack(TextureContainerCharacter.TexturePack txPack)
            {
                texturePack = txPack;
            }
        }

        public partial class ExplosionEffectStep : EffectStep
        {
            /// <summary>
            /// One particle quad with its depth along the view direction, kept together so the
            /// quads can be sorted.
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
            /// Orders quads by decreasing distance, so farther quads come first and equal distances
            /// compare as 0. ArrayList.Sort is not stable, so the relative order of ties is not
            /// kept.
            /// </summary>
            private class ParticleUnitSortClass : IComparer
            {
                public int Compare(object left, object right)
                {
                    ParticleUnit vl = (ParticleUnit)left;
                    ParticleUnit vr = (ParticleUnit)right;

                    if (vl.disToEyePt == vr.disToEyePt)
                        return 0;

                    if (vl.disToEyePt < vr.disToEyePt)
                        return 1;

                    return -1;
                }
            }

            /// <summary>
            /// Clamped by the constructor so that numOfParticles * 4 never exceeds the character's
            /// particleVerts length.
            /// </summary>
            public int numOfParticles = 100;
            public float trnasparencyModifier = 0.5f;
            /// <summary>
            /// Color.Empty until the constructor assigns the given colours.
            /// </summary>
            public Color startColor = Color.Empty;
            public Color endColor = Color.Empty;
            public float lastingTime;
            public float particleStartSize = 10;
            public int style;

            public float squashRate = 0;
            public float ovalRate = 0;
            public float ringWidth = 0.25f;
            public float wallWidth = 0.25f;
            public float spreadingRate;

            /// <summary>
            /// Per-particle offset directions and their scalar lengths, read by index in Update,
            /// which needs both to hold at least numOfParticles entries.
            /// </summary>
            private float[] particlePositionsStaticLengths;
            private Microsoft.DirectX.Vector3[] particlePositionsStatic;

            public float blinkingStartTime = 1;
            public float blinkingLastingTime = 1;
            public float blinkingEndTime = 1;
            public float blinkingStrength = 1;
            public float blinkRestStride = 10;

            /// <summary>
            /// Set by Update to whether this step is inside its time window, and read by
            /// ExplosionEffect.Render.
            /// </summary>
            public bool canRender = false;

            /// <summary>
            /// The sphere radius grows from this value to 1, so the size scale radius / 0.01 grows
            /// from 1 to 100. At a square-root progress of 0.5 the radius is 0.505 and particles
            /// are 50.5 times particleStartSize.
            /// </summary>
            private float sphereStartRadius = 0.01f;

            public ExplosionEffectStep(EffectObject effectObject, int timeScaleReading, float trnasparencyModifier, Color startColor, Color endColor, float lastingTime, float particleStartSize, int style, int numOfParticles, float squashRate, float ovalRate, float ringWidth, float wallWidth, float spreadingRate, float blinkingStartTime, float blinkingLastingTime, float blinkingEndTime, float blinkingStrength, float blinkRestStride) : base(effectObject, timeScaleReading)
            {
                this.timeScaleReading = timeScaleReading;
                this.trnasparencyModifier = trnasparencyModifier;
                this.startColor = startColor;
                this.endColor = endColor;
                this.lastingTime = lastingTime;
                this.particleStartSize = particleStartSize;
                this.numOfParticles = numOfParticles;

                // Each particle needs four vertices in the character's shared array, so an array
                // of 400 vertices caps steps at 100 particles. The parent effect must already
                // belong to an animation of an ExplosionEffectCharacter.
                if (this.numOfParticles > ((ExplosionEffectCharacter)((EffectObject)this.parent).boneAction.character).particleVerts.Length / 4)
                    this.numOfParticles = ((ExplosionEffectCharacter)((EffectObject)this.parent).boneAction.character).particleVerts.Length / 4;

                this.style = style;
                this.squashRate = squashRate;
                this.ovalRate = ovalRate;
                this.spreadingRate = spreadingRate;
                this.blinkingStartTime = blinkingStartTime;
                this.blinkingLastingTime = blinkingLastingTime;
                this.blinkingEndTime = blinkingEndTime;
                this.blinkingStrength = blinkingStrength;
                this.blinkRestStride = blinkRestStride;
                this.ringWidth = ringWidth;
                this.wallWidth = wallWidth;

                // Runs last, after every field it might read has been assigned.
                this.InitializeData();
            }

            public override BasicStep Clone()
            {
                // Built against the same parent, so the same particle cap applies. canRender is
                // not copied and starts false.
                ExplosionEffectStep newStep = new ExplosionEffectStep((EffectObject)this.parent, this.timeScaleReading, this.trnasparencyModifier, this.startColor, this.endColor, this.lastingTime, this.particleStartSize, this.style, this.numOfParticles, this.squashRate, this.ovalRate, this.ringWidth, this.wallWidth, spreadingRate, this.blinkingStartTime, this.blinkingLastingTime, this.blinkingEndTime, this.blinkingStrength, this.blinkRestStride);

                newStep.softingStart = this.softingStart;
                newStep.softingFinish = this.softingFinish;
                newStep.smothStart = this.smothStart;
                newStep.smothFinish = this.smothFinish;
                newStep.softTf = this.softTf;
                newStep.softTfm = this.softTfm;
                newStep.softTr = this.softTr;
                newStep.softTrm = this.softTrm;

                return newStep;
            }

            /// <summary>
            /// Same copy with only the start time changed.
            /// </summary>
            public override BasicStep Clone(int timeScaleReading)
            {
                ExplosionEffectStep cloneStep = (ExplosionEffectStep)this.Clone();

                cloneStep.timeScaleReading = timeScaleReading;

                return cloneStep;
            }

            /// <summary>
            /// Same copy attached to another container; the particle clamp still used the original
            /// parent.
            /// </summary>
            public override BasicStep Clone(BaseStepContainer parent)
            {
                ExplosionEffectStep cloneStep = (ExplosionEffectStep)this.Clone();

                cloneStep.parent = parent;

                return cloneStep;
            }

            /// <summary>
            /// Computes one frame of this step at the given time. It places each particle, colours
            /// it, sorts the quads far-to-near and uploads them to the character's vertex buffer.
            /// </summary>
            public override void Update(float timeScaleReading, EffectStep nextStep)
            {
                ExplosionEffectStep nextStepSave = (ExplosionEffectStep)nextStep;
                ExplosionEffect effect = (ExplosionEffect)this.parent;
                // InitializeData reruns when a different step becomes current, or when the same
                // step sees an earlier time than last time. For example, with time going 30 then
                // 20 the second call resets.
                if (effect.currentExplosionEffectStepSave != this)
                {
                    effect.currentExplosionEffectStepSave = this;
                    this.InitializeData();
                }
                else if (effect.currentExplosionEffectStepSaveTime > timeScaleReading)
                {
                    this.InitializeData();
                }
                effect.currentExplosionEffectStepSaveTime = timeScaleReading;

                this.canRender = true;
                // Outside the window from timeScaleReading to timeScaleReading + lastingTime the
                // step is hidden and nothing is uploaded.
                float elapsedTimeRaw = timeScaleReading - this.timeScaleReading;
                if (elapsedTimeRaw > this.lastingTime || elapsedTimeRaw < 0)
                {
                    this.canRender = false;
                    return;
                }

                // Normalized progress goes through GetSoftedElapseTime together with this step,
                // then is scaled back to time units.
                float elapsedTime = My3DUtil.GetSoftedElapseTime(elapsedTimeRaw / this.lastingTime, this) * lastingTime;
                // ratio is the linear progress used for the fade in and out. elapsedTime becomes
                // the square root of progress, used for growth, spreading and colour; ratio 0.25
                // gives 0.5.
                float ratio = elapsedTime / lastingTime;
                elapsedTime = (float)System.Math.Sqrt(elapsedTime / lastingTime);

                float sphereRadius = sphereStartRadius + elapsedTime * (1 - sphereStartRadius);
                float stepSphereRadiusScale = sphereRadius / sphereStartRadius;

                FrameDerived frame;

                // The first child frame is preferred; the root is used only when there is no
                // child.
                if (effect.boneAction.character.frameRoot.FrameFirstChild != null)
                    frame = (FrameDerived)effect.boneAction.character.frameRoot.FrameFirstChild;
                else
                    frame = effect.boneAction.character.frameRoot;

                // M41 to M43 are the translation row of the combined matrix, so this is the
                // frame's world position.
                Microsoft.DirectX.Vector3 bcenter = new Microsoft.DirectX.Vector3(frame.CombinedTransformationMatrix.M41, frame.CombinedTransformationMatrix.M42, frame.CombinedTransformationMatrix.M43);
                Microsoft.DirectX.Vector3 v1 = effect.boneAction.character.graphicWindow.vEyePt - bcenter;

                v1.Normalize();

                // The frame's local -Z direction in world space; the rotation below turns it
                // toward the eye so the quads, built in the local XY plane, face the camera.
                Microsoft.DirectX.Vector3 v2 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0f, 0f, -1.0f), frame.CombinedTransformationMatrix);

                v2.Normalize();

                Microsoft.DirectX.Matrix originRotateM;

                float dot = Microsoft.DirectX.Vector3.Dot(v2, v1);

                // Inside the tolerance the directions already agree and no rotation is needed.
                if (System.Math.Abs(1.0f - dot) > 0.000001f)
                {
                    Microsoft.DirectX.Vector3 axis;
                    float angle;

                    axis = Microsoft.DirectX.Vector3.Cross(v2, v1);
                    angle = My3DUtil.GetAngleBetweenTwoVectors(v2, v1);

                    // The axis is moved into frame-local space, because the rotation is applied to
                    // vertices in local coordinates.
                    axis.TransformNormal(Microsoft.DirectX.Matrix.Invert(frame.CombinedTransformationMatrix));

                    originRotateM = Microsoft.DirectX.Matrix.RotationAxis(axis, angle);
                }
                else if (dot > 0)
                {
                    originRotateM = Microsoft.DirectX.Matrix.Identity;
                }
                else
                {
                    Microsoft.DirectX.Vector3 axis = new Microsoft.DirectX.Vector3(1.0f, 0.0f, 0.0f);
                    float angle = 3.1415927f;

                    originRotateM = Microsoft.DirectX.Matrix.RotationAxis(axis, angle);
                }

                Microsoft.DirectX.Vector3 vertCur = Microsoft.DirectX.Vector3.Empty;
                Microsoft.DirectX.Matrix translation;
                // Eye position and view direction in the frame's local space, so distances are
                // measured in the same space as pos.
                Microsoft.DirectX.Vector3 myEyePoint = Microsoft.DirectX.Vector3.TransformCoordinate(effect.boneAction.character.graphicWindow.vEyePt, Microsoft.DirectX.Matrix.Invert(frame.CombinedTransformationMatrix));
                Microsoft.DirectX.Vector3 eyeLookAtPointToPt = effect.boneAction.character.graphicWindow.vEyeLookAtPt - effect.boneAction.character.graphicWindow.vEyePt;

                eyeLookAtPointToPt = Microsoft.DirectX.Vector3.TransformNormal(eyeLookAtPointToPt, Microsoft.DirectX.Matrix.Invert(frame.CombinedTransformationMatrix));
                eyeLookAtPointToPt.Normalize();

                ArrayList particleUnitList = new ArrayList();

                for (int i = 0; i < this.numOfParticles; i++)
                {
                    Microsoft.DirectX.Vector3 particlePosStatic = this.particlePositionsStatic[i];
                    // Offset = static offset * 50 * radius * (1 + spreadingRate * elapsedTime *
                    // length). With radius 0.505, spreadingRate 1, elapsedTime 0.5 and length 0.8
                    // the factor is 50 * 0.505 * 1.4 = 35.35.
                    Microsoft.DirectX.Vector3 pos = particlePosStatic * 50 * sphereRadius * (1 + spreadingRate * elapsedTime * this.particlePositionsStaticLengths[i]);
                    translation = originRotateM * Microsoft.DirectX.Matrix.Translation(pos);

                    float particleSize = stepSphereRadiusScale * this.particleStartSize;
                    // Particles with a larger stored length move toward endColor sooner.
                    Color col = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(this.startColor, this.endColor, elapsedTime * this.particlePositionsStaticLengths[i]);

                    // Blinking needs the effect setting, at least one of fade or bright, and the
                    // animation-level flag set by SettingsWhenActionActingTimeChanged. Its array
                    // index i relies on the arrays covering this step's particle count.
                    if (effect.hasBlinkingSetting)
                    {
                        if (effect.blinkingFade || effect.blinkingBright)
                        {
                            if (effect.boneAction.blinkingEnabled)
                            {
                                effect.ProcessBlinking(ref col, ref effect.isDarkens[i], ref effect.blinkingEnableds[i], ref effect.blinkingEnableTimes[i], ref effect.blinkingEnableCheckTimes[i], blinkingStartTime, blinkingLastingTime, blinkingEndTime, blinkingStrength, blinkRestStride);
                            }
                        }
                    }

                    // The fade target is black for flame-style particles, otherwise the same
                    // colour with alpha 0.
                    Color bKColor = Color.Black;

                    if (!effect.isFlameStyleParticle)
                        bKColor = Color.FromArgb(0, col);

                    // The first and last 20% of the step fade in and out. Ratio 0.1 gives half
                    // strength on the way in, and 0.9 half on the way out.
                    if (ratio < 0.2f)
                        col = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(bKColor, col, ratio / 0.2f);

                    else if (ratio < 0.8f)
                        col = col;

                    else
                        col = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(col, bKColor, (ratio - 0.8f) / 0.2f);

                    Color bkc = col;

                    if (!effect.isFlameStyleParticle)
                        bkc = Color.FromArgb(0, col);
                    else
                        bkc = Color.Black;

                    // trnasparencyModifier blends toward the same kind of background; the default
                    // 0.5 halves the colour toward it.
                    col = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(col, bkc, trnasparencyModifier);

                    CustomVertex.PositionColoredTextured[] particleVerts = new CustomVertex.PositionColoredTextured[4];

                    // Depth is the absolute projection onto the view direction, not the
                    // straight-line distance.
                    float disToEyePt = System.Math.Abs(Microsoft.DirectX.Vector3.Dot(eyeLookAtPointToPt, pos - myEyePoint));

                    for (int j = 0; j < 4; j++)
                    {
                        CustomVertex.PositionColoredTextured v = new CustomVertex.PositionColoredTextured();
                        v.Color = col.ToArgb();

                        // Corners go (-,-), (-,+), (+,-), (+,+) with texture v running 1 at the
                        // bottom to 0 at the top.
                        switch (j)
                        {
                            case 0:
                                v.Tu = 0;
                                v.Tv = 1;
                                vertCur = new Microsoft.DirectX.Vector3(-particleSize, -particleSize, 0);
                                break;
                            case 1:
                                v.Tu = 0;
                                v.Tv = 0;
                                vertCur = new Microsoft.DirectX.Vector3(-particleSize, particleSize, 0);
                                break;
                            case 2:
                                v.Tu = 1;
                                v.Tv = 1;
                                vertCur = new Microsoft.DirectX.Vector3(particleSize, -particleSize, 0);
                                break;
                            case 3:
                                v.Tu = 1;
                                v.Tv = 0;
                                vertCur = new Microsoft.DirectX.Vector3(particleSize, particleSize, 0);
                                break;
                        }

                        // Each corner is turned by the facing rotation and then moved by pos; pos
                        // itself is not rotated.
                        vertCur.TransformCoordinate(translation);
                        v.SetPosition(vertCur);

                        particleVerts[j] = v;
                    }

                    particleUnitList.Add(new ParticleUnit(particleVerts, disToEyePt));
                }

                // After sorting, the buffer holds the farthest quad first.
                particleUnitList.Sort(new ParticleUnitSortClass());

                // Only the first numOfParticles * 4 entries are overwritten, and Render draws only
                // that many, so older entries past them are ignored.
                for (int i = 0; i < this.numOfParticles; i++)
                {
                    ParticleUnit pu = (ParticleUnit)particleUnitList[i];

                    for (int j = 0; j < 4; j++)
                    {
                        ((ExplosionEffectCharacter)effect.boneAction.character).particleVerts[i * 4 + j] = pu.verts[j];
                    }
                }

                ((ExplosionEffectCharacter)effect.boneAction.character).particleVertexBuffer.SetData(((ExplosionEffectCharacter)effect.boneAction.character).particleVerts, 0, Microsoft.DirectX.Direct3D.LockFlags.None);
            }
        }
    }
}
