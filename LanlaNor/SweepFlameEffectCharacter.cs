/*
 * Draws a flame effect as a ball mesh stretched along one axis and blended additively through a
 * shader effect that is shared across instances. The effect is kept per device in a static
 * container and a static device list: devices are registered on first initialization and dropped
 * when they dispose. Each SweepFlameEffectStep keyframe holds colors, transparency, blur, stretch
 * and core strength. Update interpolates between a step and the next one and writes the result
 * into the character's public fields, which RenderSweepFlameEffect then passes to the shader.
 * Steps are saved to XML and read back through a DataSet, and both directions use the same column
 * schema.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;

namespace LanlaNor
{
  [Character("SweepFlameObject", IsEffectObject = true, CanHaveMultipleSkin = false)]
  public class SweepFlameEffectCharacter : EffectCharacter
  {
    /// <summary>
    /// Shared by every instance. It is built for a device in SetStaticProperties and deleted in
    /// device_Disposing.
    /// </summary>
    private static EffectContainer sweepFlameRenderEffectContainer = new EffectContainer("Media\\Character\\Effects\\SweepFlame.fx", new string[0]);
    /// <summary>
    /// Registered devices, searched by GetDeviceIndex; a device leaves the list when it disposes.
    /// </summary>
    private static ArrayList devices = new ArrayList();
    /// <summary>
    /// Fetched lazily in RenderSweepFlameEffect from the shared ball mesh container.
    /// </summary>
    private Mesh ballMesh;
    /// <summary>
    /// Cached on first render; reset to null when setting parameters throws, so the next frame
    /// fetches it from the container again.
    /// </summary>
    private Effect sweepFlameRenderEffect;
    /// <summary>
    /// The five fields below are the values the shader receives; they keep these defaults until a
    /// step's Update overwrites them.
    /// </summary>
    public Color startColor = Color.Yellow;
    public Color endColor = Color.Red;
    public float blurStrength = 5f;
    public float stretchRate = 15f;
    public float coreStrength = 1f;

    /// <summary>
    /// Parses step XML into new SweepFlameEffectStep objects and appends them to the action's
    /// effect object, leaving any existing steps in place. The three texture outputs are always
    /// null. The casts throw if the character or action is of another type.
    /// </summary>
    private static void SetSpecialAnimationData(
      Character characterIn,
      MemoryStream st,
      BoneAction boneAction,
      out IUseTexcturePack txUser,
      out string txCharacterGuid,
      out string txMeshGuid)
    {
      txUser = (IUseTexcturePack) null;
      txCharacterGuid = (string) null;
      txMeshGuid = (string) null;
      SweepFlameEffectCharacter effectCharacter = (SweepFlameEffectCharacter) characterIn;
      SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation flameEffectCharacterAnimation = (SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation) boneAction;
      DataSet animationSepecialDataSet = SweepFlameEffectCharacter.GenerateAnimationSepecialDataSet(effectCharacter.TypeName);
      // IgnoreSchema reads into the columns GenerateAnimationSepecialDataSet built, so the column
      // names must match those written by GetAnimationSepecialDataSetStream.
      animationSepecialDataSet.ReadXml((Stream) st, XmlReadMode.IgnoreSchema);
      DataTable table = animationSepecialDataSet.Tables["StepTable"];
      // The unboxing casts throw if a cell is missing and holds DBNull.
      foreach (DataRow row in (InternalDataCollectionBase) table.Rows)
      {
        SweepFlameEffectCharacter.SweepFlameEffectStep effectStep = new SweepFlameEffectCharacter.SweepFlameEffectStep(boneAction.effectObject, (int) row["TimeScaleReading"]);
        effectStep.softingStart = (bool) row["SoftingStart"];
        effectStep.softingFinish = (bool) row["SoftingFinish"];
        effectStep.smothStart = (bool) row["SmothStart"];
        effectStep.smothFinish = (bool) row["SmothFinish"];
        effectStep.softTf = (float) row["SoftTf"];
        effectStep.softTfm = (float) row["SoftTfm"];
        effectStep.softTr = (float) row["SoftTr"];
        effectStep.softTrm = (float) row["SoftTrm"];
        // Only RGB is stored, so FromArgb(r, g, b) gives alpha 255; transparency is kept apart and
        // applied as alpha in Update. FromArgb throws if a component lies outside 0..255.
        effectStep.startColor = Color.FromArgb((int) row["startColorR"], (int) row["startColorG"], (int) row["startColorB"]);
        effectStep.endColor = Color.FromArgb((int) row["endColorR"], (int) row["endColorG"], (int) row["endColorB"]);
        effectStep.transParency = (int) row["transParency"];
        effectStep.blurStrength = (float) row["blurStrength"];
        effectStep.stretchRate = (float) row["stretchRate"];
        effectStep.coreStrength = (float) row["coreStrength"];
        effectStep.parent.steps.Add((object) effectStep);
      }
      animationSepecialDataSet.Dispose();
    }

    /// <summary>
    /// Writes each step of the character's current action into one row and serializes the table
    /// without schema. WriteXml leaves the returned stream positioned at its end, so a reader must
    /// rewind it first.
    /// </summary>
    private static MemoryStream GetAnimationSepecialDataSetStream(
      Character characterIn)
    {
      SweepFlameEffectCharacter effectCharacter = (SweepFlameEffectCharacter) characterIn;
      SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation flameEffectCharacterAnimation = (SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation) effectCharacter.boneAction;
      DataSet animationSepecialDataSet = SweepFlameEffectCharacter.GenerateAnimationSepecialDataSet(effectCharacter.TypeName);
      DataTable table = animationSepecialDataSet.Tables["StepTable"];
      foreach (SweepFlameEffectCharacter.SweepFlameEffectStep step in flameEffectCharacterAnimation.effectObject.steps)
      {
        DataRow row = table.NewRow();
        table.Rows.Add(row);
        row["TimeScaleReading"] = (object) step.timeScaleReading;
        row["SoftingStart"] = (object) step.softingStart;
        row["SoftingFinish"] = (object) step.softingFinish;
        row["SmothStart"] = (object) step.smothStart;
        row["SmothFinish"] = (object) step.smothFinish;
        row["SoftTf"] = (object) step.softTf;
        row["SoftTfm"] = (object) step.softTfm;
        row["SoftTr"] = (object) step.softTr;
        row["SoftTrm"] = (object) step.softTrm;
        // Color alpha is not stored; the step's transparency field takes its place.
        row["startColorR"] = (object) step.startColor.R;
        row["startColorG"] = (object) step.startColor.G;
        row["startColorB"] = (object) step.startColor.B;
        row["endColorR"] = (object) step.endColor.R;
        row["endColorG"] = (object) step.endColor.G;
        row["endColorB"] = (object) step.endColor.B;
        row["transParency"] = (object) step.transParency;
        row["blurStrength"] = (object) step.blurStrength;
        row["stretchRate"] = (object) step.stretchRate;
        row["coreStrength"] = (object) step.coreStrength;
      }
      MemoryStream st = new MemoryStream();
      animationSepecialDataSet.WriteXml((Stream) st, XmlWriteMode.IgnoreSchema);
      return st;
    }

    /// <summary>
    /// The one schema shared by saving and loading. The DataSet is named after the type name, which
    /// becomes the XML root element name.
    /// </summary>
    private static DataSet GenerateAnimationSepecialDataSet(
      string characterTypeName)
    {
      DataSet dataSet1 = new DataSet(characterTypeName);
      DataTable dataTable = new DataTable("StepTable");
      dataSet1.Tables.Add(dataTable);
      dataTable.Columns.Add(new DataColumn("TimeScaleReading", typeof (int)));
      dataTable.Columns.Add(new DataColumn("SoftingStart", typeof (bool)));
      dataTable.Columns.Add(new DataColumn("SoftingFinish", typeof (bool)));
      dataTable.Columns.Add(new DataColumn("SmothStart", typeof (bool)));
      dataTable.Columns.Add(new DataColumn("SmothFinish", typeof (bool)));
      dataTable.Columns.Add(new DataColumn("SoftTf", typeof (float)));
      dataTable.Columns.Add(new DataColumn("SoftTfm", typeof (float)));
      dataTable.Columns.Add(new DataColumn("SoftTr", typeof (float)));
      dataTable.Columns.Add(new DataColumn("SoftTrm", typeof (float)));
      dataTable.Columns.Add(new DataColumn("startColorR", typeof (int)));
      dataTable.Columns.Add(new DataColumn("startColorG", typeof (int)));
      dataTable.Columns.Add(new DataColumn("startColorB", typeof (int)));
      dataTable.Columns.Add(new DataColumn("endColorR", typeof (int)));
      dataTable.Columns.Add(new DataColumn("endColorG", typeof (int)));
      dataTable.Columns.Add(new DataColumn("endColorB", typeof (int)));
      dataTable.Columns.Add(new DataColumn("transParency", typeof (int)));
      dataTable.Columns.Add(new DataColumn("blurStrength", typeof (float)));
      dataTable.Columns.Add(new DataColumn("stretchRate", typeof (float)));
      dataTable.Columns.Add(new DataColumn("coreStrength", typeof (float)));
      return dataSet1;
    }

    /// <summary>
    /// Linear search comparing with ==; returns -1 when the device is not registered.
    /// </summary>
    private static int GetDeviceIndex(Device device)
    {
      for (int index = 0; index < SweepFlameEffectCharacter.devices.Count; ++index)
      {
        if ((Device) SweepFlameEffectCharacter.devices[index] == device)
          return index;
      }
      return -1;
    }

    /// <summary>
    /// Bounds-checked lookup into a list kept in the same order as devices; returns null when the
    /// device is unregistered or the list is shorter.
    /// </summary>
    private static object GetStaticDeviceObject(ArrayList objects, Device device)
    {
      int deviceIndex = SweepFlameEffectCharacter.GetDeviceIndex(device);
      return -1 >= deviceIndex || deviceIndex >= objects.Count ? (object) null : objects[deviceIndex];
    }

    /// <summary>
    /// BuildEffect runs on every call, but the device is added and Disposing subscribed only once,
    /// so the handler is never attached twice.
    /// </summary>
    private static void SetStaticProperties(Device device)
    {
      SweepFlameEffectCharacter.sweepFlameRenderEffectContainer.BuildEffect(device);
      if (SweepFlameEffectCharacter.GetDeviceIndex(device) != -1)
        return;
      SweepFlameEffectCharacter.devices.Add((object) device);
      device.Disposing += new EventHandler(SweepFlameEffectCharacter.device_Disposing);
    }

    /// <summary>
    /// Once removed, the device registers again if a character is initialized with it later.
    /// </summary>
    private static void device_Disposing(object sender, EventArgs e)
    {
      Device device = (Device) sender;
      SweepFlameEffectCharacter.sweepFlameRenderEffectContainer.DeleteEffect(device);
      SweepFlameEffectCharacter.devices.Remove((object) device);
    }

    /// <summary>
    /// Used by Clone, which copies the render values into the new instance.
    /// </summary>
    public SweepFlameEffectCharacter()
    {
    }

    public SweepFlameEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying)
      : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
    {
    }

    /// <summary>
    /// Each new bone action gets its own SweepFlameEffect as effect object.
    /// </summary>
    public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
    {
      return (BoneAction) new SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation((Character) this, boneActionType, scale);
    }

    public override MemoryStream GetAnimationSepecialDataSetStream()
    {
      return SweepFlameEffectCharacter.GetAnimationSepecialDataSetStream((Character) this);
    }

    public override void SetSpecialAnimationData(
      MemoryStream st,
      BoneAction boneAction,
      out IUseTexcturePack txUser,
      out string txCharacterGuid,
      out string txMeshGuid)
    {
      SweepFlameEffectCharacter.SetSpecialAnimationData((Character) this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
    }

    /// <summary>
    /// Registers the device and builds the shared effect before base initialization.
    /// </summary>
    public override bool InitializeCharacter(Device device)
    {
      if (SweepFlameEffectCharacter.GetDeviceIndex(device) == -1)
        SweepFlameEffectCharacter.SetStaticProperties(device);
      return base.InitializeCharacter(device);
    }

    /// <summary>
    /// Copies the five render values, then passes the new instance to the base Clone overload to
    /// finish the copy.
    /// </summary>
    public override Character Clone()
    {
      SweepFlameEffectCharacter thisIn = new SweepFlameEffectCharacter();
      thisIn.startColor = this.startColor;
      thisIn.endColor = this.endColor;
      thisIn.blurStrength = this.blurStrength;
      thisIn.stretchRate = this.stretchRate;
      thisIn.coreStrength = this.coreStrength;
      return this.Clone((Character) thisIn);
    }

    protected override void InitializeDeviceObjects(Device device)
    {
      base.InitializeDeviceObjects(device);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the step checks apply only when boneAction is non-null.
    /// With an action, drawing is skipped if steps exist but no saved current step does, or if the
    /// current action step is null or hidden. Example: non-null action, zero steps, a visible
    /// current step, so it draws.
    /// </summary>
    public override void Render()
    {
      if (this.renderSolidMaterials || !this.visible || !this.skinVisible || !this.IsInView || this.boneAction != null && (this.boneAction.effectObject.currentStepSave == null && this.boneAction.effectObject.steps.Count != 0 || this.currentActionStep == null || !this.currentActionStep.visible))
        return;
      // Saves the device states before RenderSweepFlameEffect changes them and restores them
      // afterwards.
      this.SaveRenderStates();
      this.SetRenderStates();
      this.RenderSweepFlameEffect();
      this.RestoreRenderStates();
    }

    public void RenderSweepFlameEffect()
    {
      if (this.ballMesh == null)
        this.ballMesh = Character.ballMeshContainer.GetMesh(this.device);
      // Returns before touching any render state if the mesh or the effect is unavailable.
      if (this.ballMesh == null || this.sweepFlameRenderEffect == null && (this.sweepFlameRenderEffect = SweepFlameEffectCharacter.sweepFlameRenderEffectContainer.GetEffect(this.device)) == null)
        return;
      // Uses the first child frame's transform when there is one, otherwise the root frame's.
      FrameDerived frameDerived = this.frameRoot.FrameFirstChild == null ? (FrameDerived) this.frameRoot : (FrameDerived) this.frameRoot.FrameFirstChild;
      this.device.RenderState.AlphaBlendEnable = true;
      this.device.RenderState.SourceBlend = Blend.SourceAlpha;
      // SourceAlpha with One adds color scaled by alpha, so the transparency set in Update
      // controls brightness rather than coverage.
      this.device.RenderState.DestinationBlend = Blend.One;
      this.device.SetTexture(0, (BaseTexture) null);
      this.device.RenderState.CullMode = Cull.Clockwise;
      Effect sweepFlameRenderEffect = this.sweepFlameRenderEffect;
      // A quarter turn about Y. In the row-vector products below, the Z stretch is applied first
      // and this turn carries it onto the frame's local X axis.
      Matrix matrix1 = Matrix.RotationY(1.5707964f);
      Matrix world = matrix1 * frameDerived.CombinedTransformationMatrix;
      try
      {
        // With the default stretchRate of 15, the ball is drawn fifteen times longer along its
        // stretched axis than across it.
        sweepFlameRenderEffect.SetValue((EffectHandle) "WVP", Matrix.Scaling(1f, 1f, this.stretchRate) * world * this.graphicWindow.matView * this.graphicWindow.matProj);
        sweepFlameRenderEffect.SetValue((EffectHandle) "EyeLocation", new Vector4(this.graphicWindow.vEyePt.X, this.graphicWindow.vEyePt.Y, this.graphicWindow.vEyePt.Z, 1f));
        sweepFlameRenderEffect.SetValue((EffectHandle) "World", Matrix.Scaling(1f, 1f, this.stretchRate) * world);
        // World2 uses the character's own Matrix with the turn but without the stretch or the
        // frame transform.
        sweepFlameRenderEffect.SetValue((EffectHandle) "World2", matrix1 * this.Matrix);
        // Channels are normalized to 0..1; for example, alpha 128 from transparency becomes about
        // 0.502.
        sweepFlameRenderEffect.SetValue((EffectHandle) "DiffuseInner", new Vector4((float) this.startColor.R / (float) byte.MaxValue, (float) this.startColor.G / (float) byte.MaxValue, (float) this.startColor.B / (float) byte.MaxValue, (float) this.startColor.A / (float) byte.MaxValue));
        sweepFlameRenderEffect.SetValue((EffectHandle) "DiffuseOuter", new Vector4((float) this.endColor.R / (float) byte.MaxValue, (float) this.endColor.G / (float) byte.MaxValue, (float) this.endColor.B / (float) byte.MaxValue, (float) this.endColor.A / (float) byte.MaxValue));
        sweepFlameRenderEffect.SetValue((EffectHandle) "BlurStrength", this.blurStrength);
        sweepFlameRenderEffect.SetValue((EffectHandle) "CoreStrength", this.coreStrength);
      }
      catch
      {
        // On any failure while setting parameters, this drops the cached effect, rebuilds it in
        // the container, resets culling and blending, and skips this frame.
        this.sweepFlameRenderEffect = (Effect) null;
        SweepFlameEffectCharacter.sweepFlameRenderEffectContainer.BuildEffect(this.device);
        this.device.RenderState.CullMode = Cull.CounterClockwise;
        this.device.RenderState.AlphaBlendEnable = false;
        return;
      }
      sweepFlameRenderEffect.Technique = (EffectHandle) "Hallow";
      // The first run culls clockwise faces and the second culls counter-clockwise faces, so each
      // side of the sphere is drawn in its own run with the same technique.
      int num1 = sweepFlameRenderEffect.Begin(FX.None);
      for (int pass = 0; pass < num1; ++pass)
      {
        sweepFlameRenderEffect.Pass(pass);
        try
        {
          // A failed draw is swallowed, so the remaining passes still run and End is still
          // reached.
          this.ballMesh.DrawSubset(0);
        }
        catch
        {
        }
      }
      sweepFlameRenderEffect.End();
      this.device.RenderState.CullMode = Cull.CounterClockwise;
      sweepFlameRenderEffect.Technique = (EffectHandle) "Hallow";
      int num2 = sweepFlameRenderEffect.Begin(FX.None);
      for (int pass = 0; pass < num2; ++pass)
      {
        sweepFlameRenderEffect.Pass(pass);
        try
        {
          this.ballMesh.DrawSubset(0);
        }
        catch
        {
        }
      }
      sweepFlameRenderEffect.End();
      // Sets these fixed values whatever was saved; Render then calls RestoreRenderStates.
      this.device.RenderState.CullMode = Cull.CounterClockwise;
      this.device.RenderState.AlphaBlendEnable = false;
    }

    /// <summary>
    /// A bone action whose effect object is a SweepFlameEffect tied to it. CreateNewInstance gives
    /// a fresh action with the same character, type and scale, and a new effect with no copied
    /// steps.
    /// </summary>
    public class SweepFlameEffectCharacterAnimation : BoneAction
    {
      public SweepFlameEffectCharacterAnimation(
        Character character,
        BoneAction.Type type,
        float scale)
        : base(character, type, scale)
      {
        this.effectObject = (EffectObject) new SweepFlameEffectCharacter.SweepFlameEffect(this);
      }

      public override BoneAction CreateNewInstance()
      {
        return (BoneAction) new SweepFlameEffectCharacter.SweepFlameEffectCharacterAnimation(this.character, this.type, this.scale);
      }
    }

    /// <summary>
    /// Holds the step list. Its Render is empty because the character does the drawing.
    /// </summary>
    public class SweepFlameEffect : EffectObject
    {
      public SweepFlameEffect(BoneAction boneAction)
        : base(boneAction)
      {
      }

      /// <summary>
      /// The copy is detached from any bone action. Its steps are copied with Clone(), which keeps
      /// each step's existing parent, whereas Clone(BoneAction) gives each step the new effect as
      /// parent.
      /// </summary>
      public override EffectObject Clone()
      {
        SweepFlameEffectCharacter.SweepFlameEffect sweepFlameEffect = new SweepFlameEffectCharacter.SweepFlameEffect(this.boneAction);
        sweepFlameEffect.boneAction = (BoneAction) null;
        sweepFlameEffect.canMoveFirstStep = this.canMoveFirstStep;
        foreach (EffectStep step in this.steps)
          sweepFlameEffect.steps.Add((object) step.Clone());
        return (EffectObject) sweepFlameEffect;
      }

      public override EffectObject Clone(BoneAction boneAction)
      {
        SweepFlameEffectCharacter.SweepFlameEffect sweepFlameEffect = new SweepFlameEffectCharacter.SweepFlameEffect(boneAction);
        sweepFlameEffect.canMoveFirstStep = this.canMoveFirstStep;
        foreach (EffectStep step in this.steps)
          sweepFlameEffect.steps.Add((object) step.Clone((BaseStepContainer) sweepFlameEffect));
        return (EffectObject) sweepFlameEffect;
      }

      public override void Render()
      {
      }
    }

    /// <summary>
    /// A keyframe at a time reading carrying the flame's render values.
    /// </summary>
    public class SweepFlameEffectStep : EffectStep
    {
      public Color startColor;
      public Color endColor;
      public int transParency;
      public float blurStrength;
      public float stretchRate;
      public float coreStrength;

      public SweepFlameEffectStep(EffectObject effectObject, int timeScaleReading)
        : base(effectObject, timeScaleReading)
      {
      }

      /// <summary>
      /// The hallowBlurStrength argument is stored in blurStrength.
      /// </summary>
      public SweepFlameEffectStep(EffectObject effectObject, int timeScaleReading, Color startColor, Color endColor, int transParency, float hallowBlurStrength, float stretchRate, float coreStrength)
        : base(effectObject, timeScaleReading)
      {
        this.startColor = startColor;
        this.endColor = endColor;
        this.transParency = transParency;
        this.blurStrength = hallowBlurStrength;
        this.stretchRate = stretchRate;
        this.coreStrength = coreStrength;
      }

      /// <summary>
      /// Also copies the softing and smoothing flags and the four soft values, which the short
      /// constructor does not take.
      /// </summary>
      public override BasicStep Clone()
      {
        SweepFlameEffectCharacter.SweepFlameEffectStep effectStep = new SweepFlameEffectCharacter.SweepFlameEffectStep((EffectObject) this.parent, this.timeScaleReading, this.startColor, this.endColor, this.transParency, this.blurStrength, this.stretchRate, this.coreStrength);
        effectStep.softingStart = this.softingStart;
        effectStep.softingFinish = this.softingFinish;
        effectStep.smothStart = this.smothStart;
        effectStep.smothFinish = this.smothFinish;
        effectStep.softTf = this.softTf;
        effectStep.softTfm = this.softTfm;
        effectStep.softTr = this.softTr;
        effectStep.softTrm = this.softTrm;
        return (BasicStep) effectStep;
      }

      /// <summary>
      /// Same copy, moved to another time reading.
      /// </summary>
      public override BasicStep Clone(int timeScaleReading)
      {
        SweepFlameEffectCharacter.SweepFlameEffectStep effectStep = (SweepFlameEffectCharacter.SweepFlameEffectStep) this.Clone();
        effectStep.timeScaleReading = timeScaleReading;
        return (BasicStep) effectStep;
      }

      /// <summary>
      /// Same copy, given a new parent container.
      /// </summary>
      public override BasicStep Clone(BaseStepContainer parent)
      {
        SweepFlameEffectCharacter.SweepFlameEffectStep effectStep = (SweepFlameEffectCharacter.SweepFlameEffectStep) this.Clone();
        effectStep.parent = parent;
        return (BasicStep) effectStep;
      }

      /// <summary>
      /// Computes t = (time − this reading) / (next reading − this reading) and softens it by this
      /// step's settings. Example: readings 100 and 200 at time 150 give 0.5 before softening.
      /// Equal readings divide by zero in float, which gives infinity or NaN rather than an
      /// exception.
      /// </summary>
      public override void Update(float timeScaleReading, EffectStep nextStep)
      {
        SweepFlameEffectCharacter.SweepFlameEffectStep effectStep1 = (SweepFlameEffectCharacter.SweepFlameEffectStep) nextStep;
        Color startColor;
        Color endColor;
        int num1;
        float blurStrength;
        float stretchRate;
        float coreStrength;
        if (effectStep1 != null)
        {
          float softedElapseTime = My3DUtil.GetSoftedElapseTime((timeScaleReading - (float) this.timeScaleReading) / (float) (effectStep1.timeScaleReading - this.timeScaleReading), (BaseStep) this);
          startColor = ColorOperator.Lerp(this.startColor, effectStep1.startColor, softedElapseTime);
          endColor = ColorOperator.Lerp(this.endColor, effectStep1.endColor, softedElapseTime);
          // Rounds by adding 0.5 and truncating, then clamps to 0..255. Example: 100 to 200 at
          // 0.25 gives 125.5, which becomes 125.
          int num2 = (int) ((float) this.transParency + (float) (effectStep1.transParency - this.transParency) * softedElapseTime + 0.5f);
          int num3 = num2 > (int) byte.MaxValue ? (int) byte.MaxValue : num2;
          int num4 = num3 < 0 ? 0 : num3;
          // The float values are clamped below at 0 but have no upper bound.
          float num5 = this.blurStrength + (effectStep1.blurStrength - this.blurStrength) * softedElapseTime;
          float num6 = (double) num5 < 0.0 ? 0.0f : num5;
          float num7 = this.stretchRate + (effectStep1.stretchRate - this.stretchRate) * softedElapseTime;
          float num8 = (double) num7 < 0.0 ? 0.0f : num7;
          float num9 = this.coreStrength + (effectStep1.coreStrength - this.coreStrength) * softedElapseTime;
          float num10 = (double) num9 < 0.0 ? 0.0f : num9;
          num1 = num4;
          blurStrength = num6;
          stretchRate = num8;
          coreStrength = num10;
        }
        else
        {
          // Without a next step, this step's own values are used unchanged and unclamped.
          startColor = this.startColor;
          endColor = this.endColor;
          num1 = this.transParency;
          blurStrength = this.blurStrength;
          stretchRate = this.stretchRate;
          coreStrength = this.coreStrength;
        }
        // Reaches the owning character through parent, then its bone action.
        SweepFlameEffectCharacter character = (SweepFlameEffectCharacter) this.parent.boneAction.character;
        // The transparency becomes the alpha of both colors; FromArgb throws if it lies outside
        // 0..255.
        character.startColor = Color.FromArgb(num1, (int) startColor.R, (int) startColor.G, (int) startColor.B);
        character.endColor = Color.FromArgb(num1, (int) endColor.R, (int) endColor.G, (int) endColor.B);
        character.blurStrength = blurStrength;
        character.stretchRate = stretchRate;
        character.coreStrength = coreStrength;
      }
    }
  }
}
