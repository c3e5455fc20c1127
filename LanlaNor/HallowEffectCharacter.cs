/*
 * Renders a glowing halo for a character in Managed DirectX, either as a ball mesh or as one of
 * eight torus rings of different tube widths, through one shared shader. Animation steps hold
 * keyed colors, transparency, blur and style flags. On each Update a step blends toward the next
 * step and writes the result into the owning character's public fields, which RenderHallowEffect
 * then passes to the shader. Ring meshes and the shader live in static containers, built per
 * Direct3D device and released when that device raises Disposing. Steps are saved to and loaded
 * from an XML DataSet stream, one row per step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Data;

namespace LanlaNor
{
    [CharacterAttribute("HallowObject", IsEffectObject = true, CanHaveMultipleSkin = false)]
    public class HallowEffectCharacter : EffectCharacter
    {
        #region Device dependent members
        /// <summary>
        /// Static, so shared by every halo instance; each container holds one torus per device,
        /// created in SetStaticProperties and deleted in device_Disposing. Container N holds the
        /// ring whose tube radius is (N+1)/16 of the range.
        /// </summary>
        private static GeneralMeshContainer ringMesh0Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh1Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh2Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh3Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh4Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh5Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh6Container = new GeneralMeshContainer();
        private static GeneralMeshContainer ringMesh7Container = new GeneralMeshContainer();
        /// <summary>
        /// One shader shared by all instances; SetStaticProperties asks it to build for a device,
        /// and device_Disposing deletes that device's copy.
        /// </summary>
        private static EffectContainer haloEffectContainer = new EffectContainer(@"Media\Character\Effects\Hallow.fx");
        /// <summary>
        /// Devices that already have ring meshes built; GetDeviceIndex searches this list, and an
        /// entry here is what stops the rings being built twice.
        /// </summary>
        private static ArrayList devices = new ArrayList();

        /// <summary>
        /// Per-instance cache of meshes taken from the containers for this character's device; all
        /// null until the first RenderHallowEffect call.
        /// </summary>
        private Mesh ballMesh;
        private Mesh ringMesh0;
        private Mesh ringMesh1;
        private Mesh ringMesh2;
        private Mesh ringMesh3;
        private Mesh ringMesh4;
        private Mesh ringMesh5;
        private Mesh ringMesh6;
        private Mesh ringMesh7;
        /// <summary>
        /// When null, RenderHallowEffect fetches the shader and all eight rings again together; it
        /// is set back to null when setting shader parameters throws.
        /// </summary>
        private Effect hallowRenderEffect;
        #endregion

        #region Animation classes
        
        /// <summary>
        /// Bone action for the halo; its constructor gives each action its own HallowEffect.
        /// </summary>
        public class HallowEffectCharacterAnimation : BoneAction
        {
            public HallowEffectCharacterAnimation(Character character, Type type, float scale)
                : base(character, type, scale)
            {
                effectObject = new HallowEffect(this);
            }
            /// <summary>
            /// The new action gets its own effect object from the constructor; this action's effect
            /// object is not shared with it.
            /// </summary>
            public override BoneAction CreateNewInstance()
            {
                return new HallowEffectCharacterAnimation(character, type, scale);
            }

        }

        /// <summary>
        /// Step container for the halo. Its Render draws nothing, because drawing happens in the
        /// character's Render using values that the steps write.
        /// </summary>
        public class HallowEffect : EffectObject
        {
            public HallowEffect(BoneAction boneAction)
                : base(boneAction)
            { }

            /// <summary>
            /// Steps are copied with the parameterless step Clone, which keeps each copy's original
            /// parent. The clone's boneAction is then cleared, so it belongs to no action until one
            /// is assigned.
            /// </summary>
            public override EffectObject Clone()
            {
                HallowEffect clonedEffectObject = new HallowEffect(boneAction);
                clonedEffectObject.boneAction = null;
                clonedEffectObject.canMoveFirstStep = canMoveFirstStep;
                foreach (EffectStep step in this.steps)
                {
                    clonedEffectObject.steps.Add(step.Clone());
                }
                return clonedEffectObject;
            }

            /// <summary>
            /// Each step is copied through Clone(BaseStepContainer), so the copies point at the new
            /// effect object, not at this one.
            /// </summary>
            public override EffectObject Clone(BoneAction boneAction)
            {
                HallowEffect clonedEffectObject = new HallowEffect(boneAction);
                clonedEffectObject.canMoveFirstStep = canMoveFirstStep;
                foreach (EffectStep step in this.steps)
                {
                    clonedEffectObject.steps.Add(step.Clone(clonedEffectObject));
                }
                return clonedEffectObject;
            }

            public override void Render()
            {

            }
        }

        /// <summary>
        /// One keyframe of halo settings at a point on the time scale; Update blends from this
        /// keyframe to the next.
        /// </summary>
        public class HallowEffectStep : EffectStep
        {
            public HallowEffectStep(EffectObject effectObject, int timeScaleReading)
                : base(effectObject, timeScaleReading)
            { }

            /// <summary>
            /// Full constructor used by Clone so that every halo parameter is copied in one call.
            /// </summary>
            public HallowEffectStep(EffectObject effectObject, int timeScaleReading, Color startColor,
               Color endColor, int transParency, bool isSmallCore, float blurStrength, bool isEyeFacing, bool isBright,
               bool isBallStyle, int ringWidth)
                : base(effectObject, timeScaleReading)
            {
                this.startColor = startColor;
                this.endColor = endColor;
                this.transParency = transParency;
                this.isSmallCore = isSmallCore;
                this.blurStrength = blurStrength;
                this.isEyeFacing = isEyeFacing;
                this.isBright = isBright;
                this.isBallStyle = isBallStyle;
                this.ringWidth = ringWidth;
            }


            #region Effect paramiters

            public bool isSmallCore;

            /// <summary>
            /// startColor, endColor, transParency and blurStrength are blended toward the next step
            /// in Update; isSmallCore, isEyeFacing, isBright, isBallStyle and ringWidth are taken
            /// from the current step unchanged.
            /// </summary>
            public Color startColor = Color.White;
            public Color endColor = Color.DarkOrange;
            /// <summary>
            /// Alpha applied to both the inner and the outer color; only the RGB parts of
            /// startColor and endColor are used.
            /// </summary>
            public int transParency = 150;
            public float blurStrength = 5;
            public bool isEyeFacing = true;

            public bool isBright = true;
            public bool isBallStyle = true;
            /// <summary>
            /// Selects ring mesh 0 to 7 in RenderHallowEffect; any other value falls back to
            /// ringMesh1. Only used when isBallStyle is false.
            /// </summary>
            public int ringWidth = 1;

            #endregion
            /// <summary>
            /// Copies the halo parameters through the full constructor and then the easing settings
            /// held by the base class; the copy keeps the same parent as this step.
            /// </summary>
            public override BasicStep Clone()
            {
                HallowEffectStep clonedStep = new HallowEffectStep(
                    (EffectObject)parent,
                    timeScaleReading,
                    startColor,
                    endColor,
                    transParency,
                    isSmallCore,
                    blurStrength,
                    isEyeFacing,
                    isBright,
                    isBallStyle,
                    ringWidth);

                // These settings are inherited from base class

                clonedStep.softingStart = softingStart;
                clonedStep.softingFinish = softingFinish;
                clonedStep.smothStart = smothStart;
                clonedStep.smothFinish = smothFinish;

                clonedStep.softTf = softTf;
                clonedStep.softTfm = softTfm;
                clonedStep.softTr = softTr;
                clonedStep.softTrm = softTrm;

                // Return the cloned step
                return clonedStep;
            }

            /// <summary>
            /// Same copy as Clone(), moved to another time position.
            /// </summary>
            public override BasicStep Clone(int timeScaleReading)
            {
                HallowEffectStep clonedStep = (HallowEffectStep)this.Clone();
                clonedStep.timeScaleReading = timeScaleReading;
                return clonedStep;
            }

            /// <summary>
            /// Same copy as Clone(), attached to another container.
            /// </summary>
            public override BasicStep Clone(BaseStepContainer parent)
            {
                HallowEffectStep clonedStep = (HallowEffectStep)this.Clone();
                clonedStep.parent = parent;
                return clonedStep;
            }

            /// <summary>
            /// Blends from this step toward nextStep at the given time and pushes the result into
            /// the character. A null nextStep means this is the last step, so its values are held.
            /// </summary>
            public override void Update(float timeScaleReading, EffectStep nextStep)
            {
                HallowEffectStep haloNextStep = (HallowEffectStep)nextStep;
                Color newStartColor;
                Color newEndColor;
                int newTransParency;
                float newBlurStrength;

                if (haloNextStep != null)
                {
                    // Raw position is the fraction of the way from this step to the next: this at
                    // 10, next at 20 and time 15 gives 0.5, which GetSoftedElapseTime then
                    // reshapes using this step's easing settings.
                    float relativePosition = My3DUtil.GetSoftedElapseTime((timeScaleReading - this.timeScaleReading) / (haloNextStep.timeScaleReading - this.timeScaleReading), this);

                    newStartColor = ColorOperator.Lerp(this.startColor, haloNextStep.startColor, relativePosition);
                    newEndColor = ColorOperator.Lerp(this.endColor, haloNextStep.endColor, relativePosition);
                    // Adding 0.5 before truncating rounds to the nearest integer for non-negative
                    // results: 150 to 250 at 0.5 gives 150 + 50 + 0.5 = 200.5, stored as 200.
                    newTransParency = (int)(this.transParency + (haloNextStep.transParency - this.transParency) * relativePosition + 0.5f);
                    // Clamped to 0..255 because Color.FromArgb throws on an alpha outside that
                    // range, and easing can push the position past the two keys.
                    if (newTransParency > 0xFF)
                        newTransParency = 0xFF;
                    else if (newTransParency < 0x0)
                        newTransParency = 0x0;
                    // Blur is only kept from going negative; it has no upper bound.
                    newBlurStrength = this.blurStrength + (haloNextStep.blurStrength - this.blurStrength) * relativePosition;
                    if (newBlurStrength < 0)
                        newBlurStrength = 0;
                }
                else
                {
                    // Last step: hold this step's values.
                    newStartColor = this.startColor;
                    newEndColor = this.endColor;
                    newTransParency = this.transParency;
                    newBlurStrength = this.blurStrength;
                }

                // The character is reached through the parent effect object's action. The cast
                // holds because CreateNewBoneAction builds actions bound to a
                // HallowEffectCharacter.
                HallowEffectCharacter haloCharacter = (HallowEffectCharacter)this.parent.boneAction.character;
                // Alpha comes from the blended transparency; the alpha channels of the blended
                // colors are dropped.
                haloCharacter.hallowColorInner = Color.FromArgb(newTransParency, (int)newStartColor.R, (int)newStartColor.G, (int)newStartColor.B);
                haloCharacter.hallowColorOuter = Color.FromArgb(newTransParency, (int)newEndColor.R, (int)newEndColor.G, (int)newEndColor.B);
                haloCharacter.isSmallCore = isSmallCore;
                haloCharacter.blurStrength = newBlurStrength;
                haloCharacter.isEyeFacing = isEyeFacing;

                haloCharacter.isBright = isBright;
                haloCharacter.isBallStyle = isBallStyle;
                haloCharacter.ringWidth = ringWidth;
            }
        }
        #endregion

        /// <summary>
        /// Live render state: written by HallowEffectStep.Update on each update and read by
        /// RenderHallowEffect. These defaults apply until a step has run.
        /// </summary>
        public Color hallowColorInner = Color.FromArgb(150, Color.Yellow);
        public Color hallowColorOuter = Color.FromArgb(150, Color.Red);
        public float blurStrength = 5;
        public bool isEyeFacing = true;
        public bool isSmallCore;
        public bool isBright = true;
        public bool isBallStyle = true;
        public int ringWidth = 1;

        #region 构造函数

        /// <summary>
        /// Used by Clone, which fills the fields and then lets the base class copy its own state.
        /// </summary>
        public HallowEffectCharacter()
        {

        }

        public HallowEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName,
            string characterGroupName, string characterGuid, bool isCharacterIntrinsic,
            string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) :
            base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic,
            bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {
        }

        #endregion

        #region Animation functions
        /// <summary>
        /// 根据具体对象类型创建一个新的BoneAnimation对象
        /// </summary>
        /// <returns></returns>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            // Returns the halo-specific action; the casts in Update and SetSpecialAnimationData
            // depend on this type.
            return new HallowEffectCharacterAnimation(this, boneActionType, scale);
        }

        /// <summary>
        /// Instance wrapper over the static writer, passing this character.
        /// </summary>
        public override MemoryStream GetAnimationSepecialDataSetStream()
        {
            return GetAnimationSepecialDataSetStream(this);
        }

        public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction,
                                       out IUseTexcturePack txUser, out String txCharacterGuid, out String txMeshGuid)
        {
            // Instance wrapper over the static reader, passing this character.
            SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        /// <summary>
        /// Rebuilds the action's steps from an XML stream written by
        /// GetAnimationSepecialDataSetStream. All three out values are always null here.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction,
                            out IUseTexcturePack txUser, out String txCharacterGuid, out String txMeshGuid)
        {
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;


            HallowEffectCharacter character = (HallowEffectCharacter)characterIn;
            HallowEffectCharacterAnimation animation = (HallowEffectCharacterAnimation)boneAction;
            // The table is built with the same schema the writer used, so the column names and
            // types read from the stream match the casts below.
            DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            dataSet.ReadXml(st, XmlReadMode.ReadSchema);
            DataTable stepTable = dataSet.Tables["StepTable"];


            HallowEffectStep step;
            // One step per row, appended in table order. The list is not sorted, and steps already
            // in it are not removed here.
            foreach (DataRow dr in stepTable.Rows)
            {
                // Each cast unboxes and needs exactly the stored column type; a column of another
                // type throws InvalidCastException.
                step = new HallowEffectStep(animation.effectObject, (int)dr["TimeScaleReading"]);

                step.softingStart = (bool)dr["SoftingStart"];
                step.softingFinish = (bool)dr["SoftingFinish"];
                step.smothStart = (bool)dr["SmothStart"];
                step.smothFinish = (bool)dr["SmothFinish"];

                step.softTf = (float)dr["SoftTf"];
                step.softTfm = (float)dr["SoftTfm"];
                step.softTr = (float)dr["SoftTr"];
                step.softTrm = (float)dr["SoftTrm"];

                // The three-argument FromArgb gives alpha 255; the saved alpha lives in
                // transParency instead.
                step.startColor = Color.FromArgb((int)dr["startColorR"], (int)dr["startColorG"], (int)dr["startColorB"]);
                step.endColor = Color.FromArgb((int)dr["endColorR"], (int)dr["endColorG"], (int)dr["endColorB"]);
                step.transParency = (int)dr["transParency"];
                step.isSmallCore = (bool)dr["isSmallCore"];
                step.blurStrength = (float)dr["blurStrength"];
                step.isEyeFacing = (bool)dr["isEyeFacing"];

                step.isBright = (bool)dr["isBright"];
                step.isBallStyle = (bool)dr["isBallStyle"];
                step.ringWidth = (int)dr["ringWidth"];

                // Appended through the parent of the new step, which was built with the action's
                // effect object.
                step.parent.steps.Add(step);
            }
            dataSet.Dispose();
        }

        /// <summary>
        /// Writes one row per step of the character's current action into a new DataSet and
        /// serializes it as XML with its schema.
        /// </summary>
        private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            HallowEffectCharacter character = (HallowEffectCharacter)characterIn;
            // Requires character.boneAction to be a HallowEffectCharacterAnimation; any other
            // action makes this cast throw.
            HallowEffectCharacterAnimation animation = (HallowEffectCharacterAnimation)character.boneAction;

            DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            DataTable stepTable = dataSet.Tables["StepTable"];

            DataRow dr;
            foreach (HallowEffectStep step in animation.effectObject.steps)
            {
                dr = stepTable.NewRow();
                // The row is added before it is filled; the typed columns convert each assigned
                // value on set.
                stepTable.Rows.Add(dr);

                dr["TimeScaleReading"] = step.timeScaleReading;
                dr["SoftingStart"] = step.softingStart;
                dr["SoftingFinish"] = step.softingFinish;
                dr["SmothStart"] = step.smothStart;
                dr["SmothFinish"] = step.smothFinish;

                dr["SoftTf"] = step.softTf;
                dr["SoftTfm"] = step.softTfm;
                dr["SoftTr"] = step.softTr;
                dr["SoftTrm"] = step.softTrm;

                // Only RGB is written for each color; alpha is kept separately in transParency.
                dr["startColorR"] = step.startColor.R;
                dr["startColorG"] = step.startColor.G;
                dr["startColorB"] = step.startColor.B;
                dr["endColorR"] = step.endColor.R;
                dr["endColorG"] = step.endColor.G;
                dr["endColorB"] = step.endColor.B;
                dr["transParency"] = step.transParency;
                dr["isSmallCore"] = step.isSmallCore;
                dr["blurStrength"] = step.blurStrength;
                dr["isEyeFacing"] = step.isEyeFacing;

                dr["isBright"] = step.isBright;
                dr["isBallStyle"] = step.isBallStyle;
                dr["ringWidth"] = step.ringWidth;
            }
            MemoryStream stream = new MemoryStream();
            // The schema is written so the reader can use ReadSchema. The stream is left
            // positioned at the end of the written data.
            dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
            return stream;
        }

        /// <summary>
        /// Single schema shared by the reader and the writer; a column added here must also be
        /// written and read in both methods.
        /// </summary>
        private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            DataSet dataSet = new DataSet(characterTypeName);
            DataTable stepTable;

            // The animation step table 动画步骤表
            stepTable = new DataTable("StepTable");
            dataSet.Tables.Add(stepTable);
            stepTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
            stepTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
            stepTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));
            stepTable.Columns.Add(new DataColumn("startColorR", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("startColorG", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("startColorB", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("endColorR", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("endColorG", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("endColorB", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("transParency", typeof(Int32)));
            stepTable.Columns.Add(new DataColumn("isSmallCore", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("blurStrength", typeof(float)));
            stepTable.Columns.Add(new DataColumn("isEyeFacing", typeof(bool)));

            stepTable.Columns.Add(new DataColumn("isBright", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("isBallStyle", typeof(bool)));
            stepTable.Columns.Add(new DataColumn("ringWidth", typeof(int)));
            return dataSet;
        }
        #endregion
        #region static methods

        /// <summary>
        /// Linear search over the registered devices; returns -1 when the device has not been
        /// registered.
        /// </summary>
        private static int GetDeviceIndex(Device device)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if ((Device)devices[i] == device)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Looks up the entry at the device's position in a list kept in step with devices; returns
        /// null when the device is unregistered, the index is past the list's end, or the entry is
        /// null.
        /// </summary>
        private static object GetStaticDeviceObject(ArrayList objects, Device device)
        {
            int index = GetDeviceIndex(device);
            if (-1 < index && index < objects.Count && objects[index] != null)
            {
                return objects[index];
            }
            return null;
        }

        //Sets static properties
        private static void SetStaticProperties(Device device)
        {
            // build effect
            haloEffectContainer.BuildEffect(device);

            #region build static object
            // The shader is asked to build on every call, but the device is registered and the
            // rings created only the first time it is seen.
            if (GetDeviceIndex(device) == -1)
            {
                // add device
                devices.Add(device);

                // Registered once per device because it sits inside the first-seen check, so each
                // device's resources are released once.
                device.Disposing += new EventHandler(device_Disposing);

                // create ring meshs

                float MAXCHARACTERRANGE = 50f * (float)Math.Tan(Geometry.DegreeToRadian(45f));
                Mesh tempMesh = null;

                // If Torus throws, tempMesh is still null and null is stored, so that ring is null
                // when fetched and its later draw call fails inside a catch.
                try
                {
                    // Mesh.Torus takes the tube radius and then the distance from the center to
                    // the tube's middle, so tube t and distance R - t put every ring's outer edge
                    // at R = MAXCHARACTERRANGE; wider rings grow inward. Ring 3 has t = R/4,
                    // middle at 3R/4, spanning R/2 to R.
                    float torusRadius = MAXCHARACTERRANGE * 1 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh0Container.AddMesh(tempMesh, device);

                // Reset before each attempt so that a failed Torus stores null instead of the
                // previous ring.
                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 2 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh1Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 3 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh2Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 4 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh3Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 5 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh4Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 6 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh5Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 7 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh6Container.AddMesh(tempMesh, device);

                tempMesh = null;
                try
                {
                    float torusRadius = MAXCHARACTERRANGE * 8 / 16;
                    float outerRadius = MAXCHARACTERRANGE - torusRadius;
                    tempMesh = Mesh.Torus(device, torusRadius, outerRadius, 25, 25);
                }
                catch
                { }

                ringMesh7Container.AddMesh(tempMesh, device);
            }

            #endregion
        }

        /// <summary>
        /// Frees every per-device ring and the shader, then unregisters the device, so
        /// InitializeCharacter rebuilds them if the same device object is initialized again.
        /// </summary>
        private static void device_Disposing(object sender, System.EventArgs e)
        {
            Device device = (Device)sender;

            ringMesh0Container.DeleteMesh(device);
            ringMesh1Container.DeleteMesh(device);
            ringMesh2Container.DeleteMesh(device);
            ringMesh3Container.DeleteMesh(device);
            ringMesh4Container.DeleteMesh(device);
            ringMesh5Container.DeleteMesh(device);
            ringMesh6Container.DeleteMesh(device);
            ringMesh7Container.DeleteMesh(device);
            haloEffectContainer.DeleteEffect(device);

            devices.Remove(device);
        }
        #endregion

        #region Character Behaviors
        /// <summary>
        /// Initializes the Character.  Memory allocations go here.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public override bool InitializeCharacter(Device device)
        {
            // Builds the shared shader and rings once per device before the base class
            // initializes.
            if (GetDeviceIndex(device) == -1)
                SetStaticProperties(device);

            return base.InitializeCharacter(device);
        }

        public override Character Clone()
        {
            // Copies the halo render state, then the base Clone fills in the rest of the
            // character.
            HallowEffectCharacter clonedCharacter = new HallowEffectCharacter();
            clonedCharacter.hallowColorInner = this.hallowColorInner;
            clonedCharacter.hallowColorOuter = this.hallowColorOuter;
            clonedCharacter.isSmallCore = this.isSmallCore;
            clonedCharacter.blurStrength = this.blurStrength;
            clonedCharacter.isEyeFacing = this.isEyeFacing;
            clonedCharacter.isBright = this.isBright;
            clonedCharacter.isBallStyle = this.isBallStyle;
            clonedCharacter.ringWidth = this.ringWidth;

            return base.Clone(clonedCharacter);
        }

        /// <summary>
        /// Nothing beyond the base class; the halo's device objects come from SetStaticProperties.
        /// </summary>
        protected override void InitializeDeviceObjects(Device device)
        {
            base.InitializeDeviceObjects(device);
        }

        /// <summary>
        /// Render method
        /// </summary>
        public override void Render()
        {
            // validate
            if (!renderSolidMaterials && visible && skinVisible && IsInView)
            {
                // check action
                if (boneAction == null ||
                    (boneAction.effectObject.currentStepSave != null || boneAction.effectObject.steps.Count == 0) &&
                    (currentActionStep != null && currentActionStep.visible))
                {
                    // Reached outside the solid pass for a visible, in-view character with either
                    // no action, or an action whose effect has a saved current step or no steps
                    // while the current action step is visible (&& binds tighter than ||). The
                    // states are saved and restored so the halo's blend and cull changes do not
                    // leak.
                    SaveRenderStates();
                    SetRenderStates();
                    RenderHallowEffect();
                    RestoreRenderStates();
                }
            }
        }

        /// <summary>
        /// Fetches meshes and the shader lazily, sets blending, builds the world matrix (turning it
        /// toward the eye in ring style), loads the shader parameters and draws every pass.
        /// </summary>
        public void RenderHallowEffect()
        {
            // ball mesh
            if (ballMesh == null)
            {
                // Fetched once per instance; without it nothing is drawn, even in ring style.
                ballMesh = ballMeshContainer.GetMesh(device);
                if (ballMesh == null)
                    return;
            }

            // render effect
            if (hallowRenderEffect == null)
            {
                // The shader and all eight rings are fetched together, so they are fetched again
                // after the catch below clears the shader.
                hallowRenderEffect = haloEffectContainer.GetEffect(device);

                // ring meshes
                ringMesh0 = ringMesh0Container.GetMesh(device);
                ringMesh1 = ringMesh1Container.GetMesh(device);
                ringMesh2 = ringMesh2Container.GetMesh(device);
                ringMesh3 = ringMesh3Container.GetMesh(device);
                ringMesh4 = ringMesh4Container.GetMesh(device);
                ringMesh5 = ringMesh5Container.GetMesh(device);
                ringMesh6 = ringMesh6Container.GetMesh(device);
                ringMesh7 = ringMesh7Container.GetMesh(device);
            }
            // No shader for this device yet: skip the frame.
            if (hallowRenderEffect == null)
                return;

            // world
            FrameDerived effectFrame = (frameRoot.FrameFirstChild != null) ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
            // The world transform comes from the root frame's first child when there is one,
            // otherwise from the root.
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.CullMode = Cull.None; // If not culled, the ball may be rendered differntly with different view direction
            // Bright adds the color onto the scene (destination One); otherwise it uses ordinary
            // alpha blending.
            if (isBright)
                device.RenderState.DestinationBlend = Blend.One;
            else
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            // The shader draws untextured geometry, so any texture left on stage 0 is cleared.
            device.SetTexture(0, null);

            Matrix worldMatrix;
            // Ring style turns the frame so that its local -Z axis points at the eye; ball style
            // uses the frame transform unchanged.
            if (!isBallStyle)
            {
                // get view direction
                Vector3 viewDir = graphicWindow.vEyePt - this.Position;
                // When the eye sits exactly at the character there is no direction, and
                // Matrix.Zero collapses the geometry so nothing shows.
                if (viewDir != Vector3.Empty)
                {
                    Matrix newWorldMatrix = effectFrame.CombinedTransformationMatrix;
                    // start and end
                    Vector3 source = Vector3.TransformNormal(new Vector3(0, 0, -1), effectFrame.CombinedTransformationMatrix);
                    // The rotation axis, perpendicular to both directions; it is zero when they
                    // are parallel.
                    Vector3 dest = Vector3.Cross(source, viewDir);
                    if (dest != Vector3.Empty)
                    {
                        float angle = My3DUtil.GetAngleBetweenTwoVectors(source, viewDir, dest);
                        // TransformNormal changes dest in place, moving the axis into frame space;
                        // this is needed because the rotation is multiplied on the left and so
                        // applies before the frame's own transform.
                        dest.TransformNormal(Matrix.Invert(effectFrame.CombinedTransformationMatrix));
                        newWorldMatrix = Matrix.RotationAxis(dest, angle) * newWorldMatrix;
                    }
                    else if (Vector3.Dot(source, viewDir) < 0) // opposite dir
                    {
                        // When viewDir.X is nonzero, crossing with Y gives a nonzero axis;
                        // otherwise viewDir lies in the YZ plane and crossing with X does. For
                        // viewDir (0, 0, 5), X cross viewDir gives (0, -5, 0).
                        if (viewDir.X != 0)
                            dest = Vector3.Cross(new Vector3(0, 1, 0), viewDir);
                        else
                            dest = Vector3.Cross(new Vector3(1, 0, 0), viewDir);
                        float angle = (float)Math.PI;
                        dest.TransformNormal(Matrix.Invert(effectFrame.CombinedTransformationMatrix));
                        newWorldMatrix = Matrix.RotationAxis(dest, angle) * newWorldMatrix;
                    }
                    worldMatrix = newWorldMatrix;
                }
                else
                    worldMatrix = Matrix.Zero;
            }
            else
            {
                worldMatrix = effectFrame.CombinedTransformationMatrix;
            }

            Effect effect = hallowRenderEffect;
            try
            {
                // Colors are scaled to 0..1, so an alpha of 150 becomes about 0.588. World2
                // receives the character's own Matrix property.
                effect.SetValue("WVP", worldMatrix * graphicWindow.matView * graphicWindow.matProj);
                effect.SetValue("EyeLocation", new Vector4(graphicWindow.vEyePt.X, graphicWindow.vEyePt.Y, graphicWindow.vEyePt.Z, 1));
                effect.SetValue("World", worldMatrix);
                effect.SetValue("World2", Matrix);
                effect.SetValue("DiffuseInner", new Vector4(hallowColorInner.R / 255f, hallowColorInner.G / 255f, hallowColorInner.B / 255f, hallowColorInner.A / 255f));
                effect.SetValue("DiffuseOuter", new Vector4(hallowColorOuter.R / 255f, hallowColorOuter.G / 255f, hallowColorOuter.B / 255f, hallowColorOuter.A / 255f));
                effect.SetValue("IsSmallCore", isSmallCore);
                effect.SetValue("BlurStrength", blurStrength);
                effect.SetValue("IsEyeFacing", isEyeFacing);
            }
            catch
            {
                // If a parameter cannot be set, the cached shader is dropped and rebuilt, and
                // blending is turned off because End is never reached. The next call fetches the
                // shader and rings again.
                hallowRenderEffect = null;
                haloEffectContainer.BuildEffect(device);
                device.RenderState.AlphaBlendEnable = false;
                return;
            }

            // render
            effect.Technique = "Hallow";
            // Begin returns the technique's pass count; each pass is applied before its draw.
            int passes = effect.Begin(0);
            for (int pass = 0; pass < passes; pass++)
            {
                effect.Pass(pass);
                if (isBallStyle)
                {
                    try
                    {
                        // A failing draw is swallowed so the loop and effect.End still run.
                        ballMesh.DrawSubset(0);
                    }
                    catch
                    { }
                }
                else
                {
                    // ringMesh1 is the fallback for any ringWidth outside 0..7, which matches the
                    // default ringWidth of 1.
                    Mesh curRingMesh = ringMesh1;
                    switch (ringWidth)
                    {
                        case 0:
                            curRingMesh = ringMesh0;

                            break;
                        case 1:
                            curRingMesh = ringMesh1;
                            break;
                        case 2:
                            curRingMesh = ringMesh2;
                            break;
                        case 3:
                            curRingMesh = ringMesh3;
                            break;
                        case 4:
                            curRingMesh = ringMesh4;
                            break;
                        case 5:
                            curRingMesh = ringMesh5;
                            break;
                        case 6:
                            curRingMesh = ringMesh6;
                            break;
                        case 7:
                            curRingMesh = ringMesh7;
                            break;
                    }
                    try
                    {
                        curRingMesh.DrawSubset(0);
                    }
                    catch
                    { }

                }
            }
            // Blending is switched off here; the other states changed above are restored by
            // RestoreRenderStates in Render.
            effect.End();
            device.RenderState.AlphaBlendEnable = false;
        }
        #endregion
    }

}
