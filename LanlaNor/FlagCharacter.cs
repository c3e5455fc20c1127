/*
 * Simulates and draws a rectangular cloth as a grid of masses joined by springs, moving in wind
 * and following the character's root frame. SetupStepWind sets the wind and turbulence from the
 * ClothActionStep active at the current animation time. UpdateCharacterDetail turns elapsed
 * animation time into a fraction of a physics step and passes it through UpdateFlagSurface to
 * DoPhysics. DoPhysics either interpolates node positions or runs a full force and integration
 * step, and unless it throws it writes the grid into the vertex buffer that RenderImage draws with
 * a per-device effect and an optional animation-texture pass. Flag settings and wind steps are
 * saved and restored as XML DataSets, and the static effect container and device list are shared
 * by all instances.
 */
namespace LanlaNor
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;

    [Character("FlagObject", IsPictureObject = true)]
    public partial class FlagCharacter : Character
    {
        /// <summary>
        /// Stored as an ARGB int. -1 is the value Color.White.ToArgb() gives, and SetColor also
        /// writes it back when given a zero ARGB. CreateVB colours every thumbnail vertex with it.
        /// </summary>
        private int color = Color.White.ToArgb();
        /// <summary>
        /// Alpha from 0 to 255 that scales the opacity of the animation-texture overlay in
        /// RenderImageSecondPass. SetColor sets it to the input colour's alpha, or to 255 for a
        /// zero ARGB.
        /// </summary>
        private int colorAlpha = 0xff;
        public static float minHeightWidthRatio = 0.3f;
        public static float maxHeightWidthRatio = 6f;
        /// <summary>
        /// Cloth vertex buffer in the default pool, holding one vertex per node and refilled after
        /// every physics call. m_IB holds the triangle-list indices and is rebuilt only when the
        /// grid size changes.
        /// </summary>
        private VertexBuffer m_VB = null;
        private IndexBuffer m_IB = null;
        /// <summary>
        /// Multipliers for a step's windStrength and turbulenceStrength in SetupStepWind.
        /// maxWindStrength also caps the length of the frame speed passed to DoPhysics.
        /// </summary>
        private float maxTurbulenceStrength = 140f;
        private float maxWindStrength = 120f;
        /// <summary>
        /// Attachment mode flags. fixedOnSideFlag also sets the texture orientation in
        /// PopulateBuffer. All four are serialized, cloned and compared, and a change to any of
        /// them through ApplyBoneAction makes it call ReCreateFlagNodesAndSprings.
        /// </summary>
        public bool fixedOnSideFlag = true;
        public bool fixedWholeLineFlag = true;
        /// <summary>
        /// CPU-side copies: PopulateBuffer refills m_vertices from nodes and uploads it, and
        /// PopulateIndexBuffer fills indices.
        /// </summary>
        private ClothVertex[] m_vertices;
        private short[] indices;
        /// <summary>
        /// Indexed [row, column] with both upper bounds inclusive, so the grid is (num_rows+1) by
        /// (num_columns+1): 8 by 11, or 88 nodes, for the default 7 by 10 cells.
        /// </summary>
        private Node[,] nodes;
        /// <summary>
        /// These are cell counts, not node counts. Every loop over nodes runs from 0 to num_rows
        /// and from 0 to num_columns inclusive.
        /// </summary>
        public int num_rows = 7;
        public int num_columns = 10;
        private int num_springs;
        private int num_faces;
        private int num_nodes;
        private Spring[] springs;
        /// <summary>
        /// Used as the x coordinate of the wind source point in DoPhysics. Halved, it gives the
        /// sample point whose motion UpdateCharacterDetail turns into the flag speed.
        /// </summary>
        private float height;
        private float mass = 1f;
        public float heightWidthRatio = 0.7f;
        private float width = 50f;
        /// <summary>
        /// Seconds that one time-scale unit counts as when elapsed animation time is turned into
        /// physics steps. Together with idealFrameTime it alone sets the step rate in
        /// UpdateCharacterDetail.
        /// </summary>
        public float standardSecondsPerTimeScale = 0.1f;
        /// <summary>
        /// Elapsed seconds that count as one full physics step, about 0.0333.
        /// </summary>
        private float idealFrameTime = 0.0333333351f;
        /// <summary>
        /// Shared by all flags. gravity multiplies each node's mass to give its weight force, and
        /// drag_coefficient scales the velocity-squared drag in DoPhysics.
        /// </summary>
        private static float gravity = 30f;
        private static float spring_tension = 20f;
        private static float damping = 0.1f;
        private static float drag_coefficient = 0.001f;
        private float turbulenceStrength;
        /// <summary>
        /// Static, so it is one world-space wind added on top of every flag's own step wind.
        /// </summary>
        public static Vector3 globleWind = Vector3.Empty;
        /// <summary>
        /// globleSpaceWind is in world space and goes through toNormalSpaceMatrix in DoPhysics.
        /// localSpaceWind is already in flag space and is added after that transform. SetupStepWind
        /// makes at most one of them non-zero.
        /// </summary>
        private Vector3 globleSpaceWind = Vector3.Empty;
        private Vector3 localSpaceWind = Vector3.Empty;
        public bool fixedTwoPointFlag;
        public bool fixedOnePointFlag;
        /// <summary>
        /// Timing state kept between frames: the last animation time seen, the last valid
        /// timeAdvanced (reused when a negative value arrives), and the part of a physics step not
        /// yet run.
        /// </summary>
        private float animationTimeSave;
        private float timeAdvancedSave;
        private float accumulatedAdvancedTime;
        /// <summary>
        /// Frame speed in flag space from the previous full step. The change from it to the current
        /// value is subtracted from every node velocity.
        /// </summary>
        private Vector3 flagSpeedInLocalSpaceSave;
        /// <summary>
        /// Step whose wind is currently applied. ResetBeforeAnimationStart clears it, so the first
        /// played frame always calls SetupStepWind.
        /// </summary>
        private BaseStep additionalActionStepSave;
        /// <summary>
        /// One container shared by all flags that builds one effect per device. Its technique is
        /// looked up by the name "T".
        /// </summary>
        private static EffectContainer effectContainer = new EffectContainer("Media\\Character\\Effects\\Flag.fx", new string[] { "T" });
        /// <summary>
        /// True only while GenerateDirectionLooking runs. It makes SetupStepWind skip every
        /// random-direction branch, so the settled shape for a given step is repeatable.
        /// </summary>
        private bool isGeneratingDirectionLooking;
        private Effect flagEffect;
        private EffectHandle flagEffectHandle;
        /// <summary>
        /// Thumbnail quad, filled by CreateVB and drawn as a triangle strip when
        /// isRenderingThumbNeilImage is set.
        /// </summary>
        private VertexBuffer vb;
        private bool isRenderingThumbNeilImage;
        /// <summary>
        /// Clone and ChangeCharacterSkin copy this reference, so several characters can hold the
        /// same texture object. Dispose releases it only when no other character of the same
        /// generic type is found.
        /// </summary>
        private Texture texture;
        public byte[] textureFileBytes;
        private bool brightened;
        private Material material;
        /// <summary>
        /// Explosion state: a random spin speed and axis, an outward direction, and the matrix that
        /// offsets the flag from its frame. When explosionSize is zero, RenderImage and DoPhysics
        /// use the frame matrix unchanged.
        /// </summary>
        public float explodeSpinSpeed;
        public Vector3 explodeSpinDir;
        public Vector3 explodeInfluenceDir;
        public Matrix explodeMatrice;
        public Vector3 explodeInfluenceCenter;
        protected float explosionSize;
        private StateBlock savedStateBlock;
        private StateBlock pictureDrawStateBlock;
        /// <summary>
        /// Devices for which the static effect has been built, in the order they were registered.
        /// GetStaticDeviceObject uses a device's position here as an index into a parallel list.
        /// </summary>
        private static ArrayList devices = new ArrayList();

        public FlagCharacter()
        {
        }

        public FlagCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {
        }

        public override MemoryStream GetSkinSpecificData()
        {
            return GetSkinSpecificData(this);
        }

        /// <summary>
        /// Writes one row holding the four attachment flags, the grid counts, the ratio and the
        /// time scale. The schema is included so SetSkinSpecificData can read it back with
        /// ReadSchema. Writing leaves the stream's position after the XML, so a reader must rewind
        /// it first.
        /// </summary>
        private static MemoryStream GetSkinSpecificData(Character characterIn)
        {
            FlagCharacter theCharacter = (FlagCharacter) characterIn;
            DataSet dataSet = GenerateSkinSpecificDataSet(characterIn.TypeName);
            DataTable table = dataSet.Tables[0];
            DataRow row = table.NewRow();
            table.Rows.Add(row);
            row["fixedOnSideFlag"] = theCharacter.fixedOnSideFlag;
            row["fixedWholeLineFlag"] = theCharacter.fixedWholeLineFlag;
            row["fixedTwoPointFlag"] = theCharacter.fixedTwoPointFlag;
            row["fixedOnePointFlag"] = theCharacter.fixedOnePointFlag;
            row["num_rows"] = theCharacter.num_rows;
            row["num_columns"] = theCharacter.num_columns;
            row["heightWidthRatio"] = theCharacter.heightWidthRatio;
            row["standardSecondsPerTimeScale"] = theCharacter.standardSecondsPerTimeScale;
            MemoryStream st = new MemoryStream();
            dataSet.WriteXml(st, XmlWriteMode.WriteSchema);
            dataSet.Dispose();
            return st;
        }

        public override void SetSkinSpecificData(MemoryStream st)
        {
            SetSkinSpecificData(this, st);
        }

        /// <summary>
        /// Reads the single row written by GetSkinSpecificData back onto the character. The casts
        /// depend on the column types from GenerateSkinSpecificDataSet, and a stream with no row
        /// makes Rows[0] throw. Only fields are set here; the nodes and buffers are left as they
        /// are.
        /// </summary>
        private static void SetSkinSpecificData(Character characterIn, MemoryStream st)
        {
            FlagCharacter theCharacter = (FlagCharacter) characterIn;
            DataSet dataSet = GenerateSkinSpecificDataSet(characterIn.TypeName);
            dataSet.ReadXml(st, XmlReadMode.ReadSchema);
            DataTable table = dataSet.Tables[0];
            DataRow row = table.Rows[0];
            theCharacter.fixedOnSideFlag = (bool) row["fixedOnSideFlag"];
            theCharacter.fixedWholeLineFlag = (bool) row["fixedWholeLineFlag"];
            theCharacter.fixedTwoPointFlag = (bool) row["fixedTwoPointFlag"];
            theCharacter.fixedOnePointFlag = (bool) row["fixedOnePointFlag"];
            theCharacter.num_rows = (int) row["num_rows"];
            theCharacter.num_columns = (int) row["num_columns"];
            theCharacter.heightWidthRatio = (float) row["heightWidthRatio"];
            theCharacter.standardSecondsPerTimeScale = (float) row["standardSecondsPerTimeScale"];
            dataSet.Dispose();
        }

        /// <summary>
        /// Builds the empty one-table schema used by both the skin reader and the skin writer. Both
        /// sides depend on these column names and types staying in step.
        /// </summary>
        private static DataSet GenerateSkinSpecificDataSet(string characterTypeName)
        {
            DataSet dataSet = new DataSet(characterTypeName);
            DataTable table = new DataTable();
            dataSet.Tables.Add(table);
            table.Columns.Add(new DataColumn("fixedOnSideFlag", typeof(bool)));
            table.Columns.Add(new DataColumn("fixedWholeLineFlag", typeof(bool)));
            table.Columns.Add(new DataColumn("fixedTwoPointFlag", typeof(bool)));
            table.Columns.Add(new DataColumn("fixedOnePointFlag", typeof(bool)));
            table.Columns.Add(new DataColumn("num_rows", typeof(int)));
            table.Columns.Add(new DataColumn("num_columns", typeof(int)));
            table.Columns.Add(new DataColumn("heightWidthRatio", typeof(float)));
            table.Columns.Add(new DataColumn("standardSecondsPerTimeScale", typeof(float)));
            return dataSet;
        }

        /// <summary>
        /// Every animation created for a flag is a FlagCharacterAnimation, which the serialization
        /// and ApplyBoneAction casts depend on.
        /// </summary>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            return new FlagCharacterAnimation(this, boneActionType, scale);
        }

        public override MemoryStream GetAnimationSepecialDataSetStream()
        {
            return GetAnimationSepecialDataSetStream(this);
        }

        /// <summary>
        /// Writes two tables: one Animation row with the character's current flag settings, and one
        /// FlagStepTable row per step of the current bone action, in list order. The casts require
        /// boneAction to be a FlagCharacterAnimation and every one of its steps to be a
        /// ClothActionStep.
        /// </summary>
        private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            FlagCharacter theCharacter = (FlagCharacter) characterIn;
            FlagCharacterAnimation boneAction = (FlagCharacterAnimation) theCharacter.boneAction;
            DataSet dataSet = GenerateAnimationSepecialDataSet(theCharacter.TypeName);
            DataTable animationTable = dataSet.Tables["Animation"];
            DataRow row = animationTable.NewRow();
            animationTable.Rows.Add(row);
            row["fixedOnSideFlag"] = theCharacter.fixedOnSideFlag;
            row["fixedWholeLineFlag"] = theCharacter.fixedWholeLineFlag;
            row["fixedTwoPointFlag"] = theCharacter.fixedTwoPointFlag;
            row["fixedOnePointFlag"] = theCharacter.fixedOnePointFlag;            
            row["num_rows"] = theCharacter.num_rows;
            row["num_columns"] = theCharacter.num_columns;
            row["heightWidthRatio"] = theCharacter.heightWidthRatio;
            row["standardSecondsPerTimeScale"] = theCharacter.standardSecondsPerTimeScale;
            DataTable flagStepTable = dataSet.Tables["FlagStepTable"];
            foreach (ClothActionStep step in boneAction.additionalAction.steps)
            {
                DataRow flagStepRow = flagStepTable.NewRow();
                flagStepTable.Rows.Add(flagStepRow);
                flagStepRow["TimeScaleReading"] = step.timeScaleReading;
                flagStepRow["SoftingStart"] = step.softingStart;
                flagStepRow["SoftingFinish"] = step.softingFinish;
                flagStepRow["SmothStart"] = step.smothStart;
                flagStepRow["SmothFinish"] = step.smothFinish;
                flagStepRow["SoftTf"] = step.softTf;
                flagStepRow["SoftTfm"] = step.softTfm;
                flagStepRow["SoftTr"] = step.softTr;
                flagStepRow["SoftTrm"] = step.softTrm;
                flagStepRow["WindStrength"] = step.windStrength;
                flagStepRow["TurbulenceStrength"] = step.turbulenceStrength;
                flagStepRow["IsLocalWind"] = step.isLocalWind;
                flagStepRow["RandomDirection"] = step.randomDirection;
                flagStepRow["RandomAround"] = step.randomAround;
                flagStepRow["RandomHorizontalOnly"] = step.randomHorizontalOnly;
                flagStepRow["RandomHorizontalAndUpward"] = step.randomHorizontalAndUpward;
                flagStepRow["RandomHorizontalAndDownward"] = step.randomHorizontalAndDownward;
                flagStepRow["RandomAllDirection"] = step.randomAllDirection;
                flagStepRow["RandomAroundLocal"] = step.randomAroundLocal;
                // The wind direction matrix is stored as a quaternion, so only its rotation is
                // kept. SetSpecialAnimationData rebuilds it with Matrix.RotationQuaternion.
                Quaternion tempQ = Quaternion.RotationMatrix(step.windDirMatrix);
                flagStepRow["QW"] = tempQ.W;
                flagStepRow["QX"] = tempQ.X;
                flagStepRow["QY"] = tempQ.Y;
                flagStepRow["QZ"] = tempQ.Z;
            }
            MemoryStream st = new MemoryStream();            
            dataSet.WriteXml(st, XmlWriteMode.WriteSchema);
            return st;
        }

        /// <summary>
        /// Schema for the per-animation data. The table and column names here must match both the
        /// writer and the reader.
        /// </summary>
        private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            DataSet dataSet = new DataSet(characterTypeName);
            DataTable animationTable = new DataTable("Animation");
            DataTable flagStepTable = new DataTable("FlagStepTable");
            dataSet.Tables.Add(animationTable);
            dataSet.Tables.Add(flagStepTable);
            animationTable.Columns.Add(new DataColumn("fixedOnSideFlag", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("fixedWholeLineFlag", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("fixedTwoPointFlag", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("fixedOnePointFlag", typeof(bool)));
            animationTable.Columns.Add(new DataColumn("num_rows", typeof(int)));
            animationTable.Columns.Add(new DataColumn("num_columns", typeof(int)));
            animationTable.Columns.Add(new DataColumn("heightWidthRatio", typeof(float)));
            animationTable.Columns.Add(new DataColumn("standardSecondsPerTimeScale", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
            flagStepTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("WindStrength", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("TurbulenceStrength", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("IsLocalWind", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomDirection", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomAround", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomHorizontalOnly", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomHorizontalAndUpward", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomHorizontalAndDownward", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomAllDirection", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("RandomAroundLocal", typeof(bool)));
            flagStepTable.Columns.Add(new DataColumn("QW", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("QX", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("QY", typeof(float)));
            flagStepTable.Columns.Add(new DataColumn("QZ", typeof(float)));
            return dataSet;
        }

        public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        /// <summary>
        /// Fills the given animation, not the character, from the stream. The three texture-pack
        /// outputs are always null for flags. Each step row becomes a new ClothActionStep appended
        /// to the animation's additionalAction.steps in table order; steps already in the list are
        /// kept.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;
            FlagCharacter theCharacter = (FlagCharacter)characterIn;
            FlagCharacterAnimation clothAnimation = (FlagCharacterAnimation)boneAction;
            DataSet dataSet = GenerateAnimationSepecialDataSet(theCharacter.TypeName);
            dataSet.ReadXml(st, XmlReadMode.ReadSchema);
            DataTable animationTable = dataSet.Tables["Animation"];
            DataRow row = animationTable.Rows[0];
            clothAnimation.fixedOnSideFlag = (bool)row["fixedOnSideFlag"];
            clothAnimation.fixedWholeLineFlag = (bool)row["fixedWholeLineFlag"];
            clothAnimation.fixedTwoPointFlag = (bool)row["fixedTwoPointFlag"];
            clothAnimation.fixedOnePointFlag = (bool)row["fixedOnePointFlag"];
            clothAnimation.num_rows = (int)row["num_rows"];
            clothAnimation.num_columns = (int)row["num_columns"];
            clothAnimation.heightWidthRatio = (float)row["heightWidthRatio"];
            clothAnimation.standardSecondsPerTimeScale = (float)row["standardSecondsPerTimeScale"];
            DataTable flagStepTable = dataSet.Tables["FlagStepTable"];
            foreach (DataRow flagStepRow in flagStepTable.Rows)
            {
                ClothActionStep step = new ClothActionStep();
                // parent must be set before the Add at the end, because the step is added through
                // step.parent.steps.
                step.parent = clothAnimation.additionalAction;
                step.timeScaleReading = (int)flagStepRow["TimeScaleReading"];
                step.softingStart = (bool)flagStepRow["SoftingStart"];
                step.softingFinish = (bool)flagStepRow["SoftingFinish"];
                step.smothStart = (bool)flagStepRow["SmothStart"];
                step.smothFinish = (bool)flagStepRow["SmothFinish"];
                step.softTf = (float)flagStepRow["SoftTf"];
                step.softTfm = (float)flagStepRow["SoftTfm"];
                step.softTr = (float)flagStepRow["SoftTr"];
                step.softTrm = (float)flagStepRow["SoftTrm"];
                step.windStrength = (float)flagStepRow["WindStrength"];
                step.turbulenceStrength = (float)flagStepRow["TurbulenceStrength"];
                step.isLocalWind = (bool)flagStepRow["IsLocalWind"];
                step.randomDirection = (bool)flagStepRow["RandomDirection"];
                step.randomAround = (bool)flagStepRow["RandomAround"];
                step.randomHorizontalOnly = (bool)flagStepRow["RandomHorizontalOnly"];
                step.randomHorizontalAndUpward = (bool)flagStepRow["RandomHorizontalAndUpward"];
                step.randomHorizontalAndDownward = (bool)flagStepRow["RandomHorizontalAndDownward"];
                step.randomAllDirection = (bool)flagStepRow["RandomAllDirection"];
                step.randomAroundLocal = (bool)flagStepRow["RandomAroundLocal"];
                Quaternion tempQ = new Quaternion((float)flagStepRow["QW"], (float)flagStepRow["QX"], (float)flagStepRow["QY"], (float)flagStepRow["QZ"]);
                Matrix tempM = Matrix.RotationQuaternion(tempQ);
                step.windDirMatrix = tempM;
                step.parent.steps.Add(step);
            }
            dataSet.Dispose();
        }

        /// <summary>
        /// Linear search by reference equality. Returns -1 when the device has not been registered.
        /// </summary>
        private static int GetDeviceIndex(Device device)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if (((Device) devices[i]) == device)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The static effect is built only the first time a device is seen. Later flags on the same
        /// device reuse it.
        /// </summary>
        public override bool InitializeCharacter(Device device)
        {
            if (GetDeviceIndex(device) == -1)
            {
                SetStaticProperties(device);
            }            
            return base.InitializeCharacter(device);
        }

        /// <summary>
        /// Returns the entry at the device's position in devices. Returns null when the device is
        /// unknown, when the list is shorter than that position, or when the entry is null.
        /// </summary>
        private static object GetStaticDeviceObject(ArrayList objects, Device device)
        {
            int index = GetDeviceIndex(device);
            if (-1 < index && index < objects.Count)
            {
                object retVal = objects[index];
                if (retVal != null)
                {
                    return retVal;
                }
            }
            return null;
        }

        /// <summary>
        /// BuildEffect runs on every call, but the device is added and its Disposing handler is
        /// hooked only when the device is not yet listed. So one device never gets the handler
        /// twice.
        /// </summary>
        private static void SetStaticProperties(Device device)
        {
            effectContainer.BuildEffect(device);
            if (GetDeviceIndex(device) == -1)
            {
                devices.Add(device);
                device.Disposing += new EventHandler(FlagCharacter.device_Disposing);
            }
        }

        /// <summary>
        /// Releases this device's effect and unregisters the device, so a later InitializeCharacter
        /// on a new device builds the effect again.
        /// </summary>
        private static void device_Disposing(object sender, EventArgs e)
        {
            Device device = (Device) sender;
            effectContainer.DeleteEffect(device);
            devices.Remove(device);
        }

        /// <summary>
        /// Copies appearance, explosion and flag settings, and lets the base class copy the common
        /// state. It then calls CreateFlagNodesAndSprings(true) and RestoreDeviceObjects, and
        /// overwrites every node with this flag's node state so the clone starts in the same pose.
        /// The texture is shared by reference.
        /// </summary>
        public override Character Clone()
        {
            FlagCharacter clothCharacter = new FlagCharacter();
            clothCharacter.texture = this.texture;
            clothCharacter.color = this.color;
            clothCharacter.brightened = this.brightened;
            clothCharacter.material = this.material;
            clothCharacter.explodeSpinSpeed = this.explodeSpinSpeed;
            clothCharacter.explodeSpinDir = this.explodeSpinDir;
            clothCharacter.explodeInfluenceDir = this.explodeInfluenceDir;
            clothCharacter.explodeMatrice = this.explodeMatrice;
            clothCharacter.explodeInfluenceCenter = this.explodeInfluenceCenter;
            clothCharacter.explosionSize = this.explosionSize;
            clothCharacter.fixedOnSideFlag = this.fixedOnSideFlag;
            clothCharacter.fixedWholeLineFlag = this.fixedWholeLineFlag;
            clothCharacter.fixedTwoPointFlag = this.fixedTwoPointFlag;
            clothCharacter.fixedOnePointFlag = this.fixedOnePointFlag;            
            clothCharacter.num_rows = this.num_rows;
            clothCharacter.num_columns = this.num_columns;
            clothCharacter.heightWidthRatio = this.heightWidthRatio;
            clothCharacter.standardSecondsPerTimeScale = this.standardSecondsPerTimeScale;
            clothCharacter = (FlagCharacter) base.Clone(clothCharacter);
            clothCharacter.CreateFlagNodesAndSprings(true);
            // Must run after CreateFlagNodesAndSprings and before the node copy, because
            // PopulateBuffer below writes into the clone's m_VB.
            clothCharacter.RestoreDeviceObjects(null, null);
            // The loops use this flag's counts, which were just copied to the clone, so both grids
            // have the same bounds.
            for (int i = 0; i <= num_rows; i++)
            {
                for (int j = 0; j <= num_columns; j++)
                {
                    clothCharacter.nodes[i, j] = nodes[i, j].Clone();
                }
            }
            clothCharacter.PopulateBuffer(clothCharacter.m_VB, null);
            return clothCharacter;
        }

        /// <summary>
        /// Only the texture is taken from the new skin here; the base class handles the rest.
        /// </summary>
        public override void ChangeCharacterSkin(Character characterWithNewSkin)
        {
            this.texture = ((FlagCharacter) characterWithNewSkin).texture;
            base.ChangeCharacterSkin(characterWithNewSkin);
        }

        /// <summary>
        /// Calls CreateFlagNodesAndSprings(false). The vertex and index buffers are replaced only
        /// when num_rows or num_columns differ afterwards, because their sizes come from num_nodes
        /// and num_faces. In every case it ends by settling the cloth in the wind at time 0.
        /// </summary>
        public void ReCreateFlagNodesAndSprings()
        {
            int oldNumRows = num_rows;
            int oldNumColumns = num_columns;
            CreateFlagNodesAndSprings(false);
            if (oldNumRows != num_rows || oldNumColumns != num_columns)
            {
                if (m_IB != null)
                {
                    m_IB.Dispose();
                    m_IB = null;
                }
                if (m_VB != null)
                {
                    m_VB.Dispose();
                    m_VB = null;
                }
                // The Created handlers refill the buffers whenever those buffers raise Created.
                // The direct calls fill them now.
                m_VB = new VertexBuffer(typeof(ClothVertex), num_nodes, device, Usage.WriteOnly, ClothVertex.Format, Pool.Default);
                m_VB.Created += new EventHandler(PopulateBuffer);
                PopulateBuffer(m_VB, null);
                m_IB = new IndexBuffer(typeof(short), num_faces * 3, device, Usage.WriteOnly, Pool.Managed);
                indices = new short[3 * num_faces];
                m_IB.Created += new EventHandler(PopulateIndexBuffer);
                PopulateIndexBuffer(m_IB, null);            
            }            
            GenerateDirectionLooking(0f);
        }

        public override bool InitializeCharacter(Device device, bool isImportingCharacter)
        {
            CreateFlagNodesAndSprings(false);
            return base.InitializeCharacter(device, isImportingCharacter);
        }

        /// <summary>
        /// Only the root frame holds an animation texture for a flag.
        /// </summary>
        public override ArrayList GetAnimationTextureHoldingFrames()
        {
            ArrayList list = new ArrayList();
            list.Add(frameRoot);
            return list;
        }

        /// <summary>
        /// Copies node positions and normals into m_vertices row by row, with vertex index
        /// row*(num_columns+1)+column, and uploads them. With fixedOnSideFlag, v runs down the rows
        /// and u across the columns. Otherwise the image is turned: u = 1 - row/num_rows and v =
        /// column/num_columns. On the 7 by 10 grid, node (7,5) gets u 0.5 and v 1 in the first
        /// case, and u 0 and v 0.5 in the second.
        /// </summary>
        private void PopulateBuffer(object sender, EventArgs e)
        {
            VertexBuffer buffer = (VertexBuffer) sender;
            int index = 0;
            for (int i = 0; i < (1 + num_rows); i++)
            {
                for (int j = 0; j < (1 + num_columns); j++)
                {
                    m_vertices[index].pos = nodes[i, j].position;
                    m_vertices[index].normal = nodes[i, j].normal;
                    if (fixedOnSideFlag)
                    {
                        m_vertices[index].tv = ((float) i) / ((float) num_rows);
                        m_vertices[index].tu = ((float) j) / ((float) num_columns);
                    }
                    else
                    {
                        m_vertices[index].tu = 1f - (((float) i) / ((float) num_rows));
                        m_vertices[index].tv = ((float) j) / ((float) num_columns);
                    }
                    index++;
                }
            }
            buffer.SetData(m_vertices, 0, LockFlags.None);
        }

        /// <summary>
        /// Writes two triangles per cell as a triangle list, six indices per cell, matching
        /// PopulateBuffer's vertex order. With num_columns 10, the cell at row 0, column 0 gives 0,
        /// 11, 1 and 1, 11, 12. The loop writes 6*num_rows*num_columns indices, 420 for a 7 by 10
        /// grid, and all of them must fit in indices. The short casts need every vertex index to
        /// stay within 32767.
        /// </summary>
        private void PopulateIndexBuffer(object sender, EventArgs e)
        {
            int index = 0;
            IndexBuffer buffer = (IndexBuffer) sender;
            for (int i = 0; i < num_rows; i++)
            {
                for (int j = 0; j < num_columns; j++)
                {
                    indices[index] = (short) ((i * (1 + num_columns)) + j);
                    indices[index + 1] = (short) ((((i + 1) * (1 + num_columns)) + j));
                    indices[index + 2] = (short) ((i * (1 + num_columns)) + (j + 1));
                    indices[index + 3] = (short) ((i * (1 + num_columns)) + (j + 1));
                    indices[index + 4] = (short) ((((i + 1) * (1 + num_columns)) + j));
                    indices[index + 5] = (short) ((((i + 1) * (1 + num_columns)) + (j + 1)));
                    index += 6;
                }
            }
            buffer.SetData(indices, 0, LockFlags.None);
        }

        /// <summary>
        /// Fills the four-vertex thumbnail strip: a square from x 0 to 100 and y -50 to 50, every
        /// vertex coloured with color. u goes from 0 on the top edge to 1 on the bottom, and v from
        /// 1 at x 0 to 0 at x 100, so the image is turned on the quad.
        /// </summary>
        private void CreateVB(object sender, EventArgs e)
        {
            CustomVertex.PositionColoredTextured[] verts = new CustomVertex.PositionColoredTextured[4];
            verts[0].SetPosition(new Vector3(0f, 50f, 0f));
            verts[0].Color = color;
            verts[0].Tu = 0f;
            verts[0].Tv = 1f;
            verts[1].SetPosition(new Vector3(100f, 50f, 0f));
            verts[1].Color = color;
            verts[1].Tu = 0f;
            verts[1].Tv = 0f;
            verts[2].SetPosition(new Vector3(0f, -50f, 0f));
            verts[2].Color = color;
            verts[2].Tu = 1f;
            verts[2].Tv = 1f;
            verts[3].SetPosition(new Vector3(100f, -50f, 0f));
            verts[3].Color = color;
            verts[3].Tu = 1f;
            verts[3].Tv = 0f;
            this.vb.SetData(verts, 0, LockFlags.None);
        }

        /// <summary>
        /// Every bone frame gets length 50, whatever its size.
        /// </summary>
        protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
        {
            return 50f;
        }

        /// <summary>
        /// Every frame is treated as a bone frame.
        /// </summary>
        protected override void CheckIfFrameIsBoneFrame(FrameDerived frame)
        {
            frame.isBoneFrame = true;
        }

        /// <summary>
        /// Computes explodeMatrice, the offset that RenderImage and DoPhysics insert between the
        /// flag's frame and the character. When initializing, it first draws a spin speed in [0,
        /// 20) and two random unit directions, falling back to +X if a draw is all zero. A zero
        /// size with initializing false returns early and keeps the previous matrix.
        /// </summary>
        private void SetExplosion(bool initializing, float explosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            this.explosionSize = explosionSize;
            if ((explosionSize == 0f) && !initializing)
            {
                return;
            }
            if (initializing)
            {
                explodeSpinSpeed = ((float) random.NextDouble()) * 20f;
                float y = (((float) random.NextDouble()) - 0.5f);
                float z = (((float) random.NextDouble()) - 0.5f);
                float x = (((float) random.NextDouble()) - 0.5f);
                Vector3 temp = new Vector3(y, z, x);
                if (temp != Vector3.Empty)
                {
                    temp.Normalize();
                }
                else
                {
                    temp = new Vector3(1f, 0f, 0f);
                }
                this.explodeSpinDir = temp;
                y = (((float) random.NextDouble()) - 0.5f);
                z = (((float) random.NextDouble()) - 0.5f);
                x = (((float) random.NextDouble()) - 0.5f);
                temp = new Vector3(y, z, x);
                if (temp != Vector3.Empty)
                {
                    temp.Normalize();
                }
                else
                {
                    temp = new Vector3(1f, 0f, 0f);
                }
                this.explodeInfluenceDir = temp;
            }
            // Frame transform relative to the character. Its transformed origin is the frame's
            // centre in character space.
            this.explodeMatrice = this.frameRoot.CombinedTransformationMatrix * Matrix.Invert(Matrix);
            this.explodeInfluenceCenter = Vector3.TransformCoordinate(Vector3.Empty, this.explodeMatrice);
            // A frame more than 0.001 away from the character origin flies straight outward from
            // it. A frame closer than that keeps the random direction.
            if (this.explodeInfluenceCenter.Length() > 0.001f)
            {
                this.explodeInfluenceDir = this.explodeInfluenceCenter;
                this.explodeInfluenceDir.Normalize();
            }
            if (explosionSize > 0f)
            {
                // Example: size 10 with influence direction (0,1,0) moves the frame 10 units up in
                // character space.
                Matrix explodeMatrix = Matrix.Translation(explosionSize * this.explodeInfluenceDir);
                if (isSwirling)
                {
                    // Spins the frame about its own centre: move the centre to the origin, rotate
                    // by explosionTime times the spin speed, move it back, then apply the outward
                    // offset.
                    explodeMatrix = Matrix.Translation(-this.explodeInfluenceCenter) * Matrix.RotationAxis(this.explodeSpinDir, explosionTime * this.explodeSpinSpeed) * Matrix.Translation(this.explodeInfluenceCenter) * explodeMatrix;
                }
                if (explosionGravity > 0f)
                {
                    // Gravity is a downward world vector expressed in character space. If the
                    // displaced origin lands below the ground height, it is shifted by its depth
                    // below the ground along gravity.
                    Vector3 gravityVector = Vector3.TransformNormal(new Vector3(0f, -1f, 0f), Matrix.Invert(Matrix));
                    Matrix firstExplodeMatrice = explodeMatrix * Matrix.Translation(explosionGravity * downTime * gravityVector);
                    Vector3 newLocation = Vector3.TransformCoordinate(Vector3.Empty, firstExplodeMatrice * Matrix);
                    float heightDiff = newLocation.Y - this.graphicWindow.GroundHeightField(newLocation.X, newLocation.Y, newLocation.Z).height;
                    if (heightDiff < 0f)
                    {
                        firstExplodeMatrice *= Matrix.Translation(heightDiff * gravityVector);
                    }
                    this.explodeMatrice = firstExplodeMatrice;
                }
                else
                {
                    this.explodeMatrice = explodeMatrix;
                }
            }
        }

        /// <summary>
        /// Scales the requested explosion by the object's radius, so maxExplosionSize 2 on a radius
        /// of 25 gives a size of 50.
        /// </summary>
        public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            base.SetMeshExplodeMatrices(initializing, maxExplosionSize, explosionGravity, explosionTime, downTime, isSwirling);
            float explosionSize = maxExplosionSize * this.objectRadius;
            this.SetExplosion(initializing, explosionSize, explosionGravity, explosionTime, downTime, isSwirling);
        }

        /// <summary>
        /// Settles the cloth into the shape it takes under the wind of the step at
        /// timeScaleReading, with random directions turned off. Each of the 200 calls adds a whole
        /// step to the accumulator, so DoPhysics runs 200 full steps, each followed by an
        /// interpolation for the remainder. With no bone action the step is null, and
        /// SetupStepWind's default wind of half strength along +X is used.
        /// </summary>
        public void GenerateDirectionLooking(float timeScaleReading)
        {
            this.isGeneratingDirectionLooking = true;
            BaseStep tempStep = null;
            if (boneAction != null)
            {
                int tempRowPos;
                boneAction.additionalAction.GetCurrentStep(timeScaleReading, out tempStep, out tempRowPos);
            }
            this.SetupStepWind(tempStep, false);
            for (int i = 0; i < 200; i++)
            {
                this.UpdateFlagSurface(1f, Vector3.Empty);
            }
            this.isGeneratingDirectionLooking = false;
        }

        /// <summary>
        /// After the character is placed, the cloth is settled again so it hangs in the wind of
        /// time 0.
        /// </summary>
        public override void SetOnGroundPosition(Vector3 vPos)
        {
            base.SetOnGroundPosition(vPos);
            this.GenerateDirectionLooking(0f);
        }

        /// <summary>
        /// Copies the animation's flag settings, ratio and time scale onto the character. It calls
        /// ReCreateFlagNodesAndSprings when the grid counts differ, the ratio differs by more than
        /// 0.01, or any attachment flag differs. The comparisons run before the copy, so they see
        /// the old values, and UpdateCharacter(0) runs before the rebuild.
        /// </summary>
        public override void ApplyBoneAction(BoneAction boneAction)
        {
            base.ApplyBoneAction(boneAction);
            FlagCharacterAnimation clothAnimation = (FlagCharacterAnimation)boneAction;
            bool needToRecreateNodesAndSprings = false;
            if (this.num_rows != clothAnimation.num_rows || this.num_columns != clothAnimation.num_columns || Math.Abs(this.heightWidthRatio - clothAnimation.heightWidthRatio) > 0.01f)
            {
                needToRecreateNodesAndSprings = true;
            }
            if (fixedOnSideFlag != clothAnimation.fixedOnSideFlag)
            {
                needToRecreateNodesAndSprings = true;
            }
            else if (fixedWholeLineFlag != clothAnimation.fixedWholeLineFlag || fixedTwoPointFlag != clothAnimation.fixedTwoPointFlag || fixedOnePointFlag != clothAnimation.fixedOnePointFlag)
            {
                needToRecreateNodesAndSprings = true;
            }
            fixedOnSideFlag = clothAnimation.fixedOnSideFlag;
            fixedWholeLineFlag = clothAnimation.fixedWholeLineFlag;
            fixedTwoPointFlag = clothAnimation.fixedTwoPointFlag;
            fixedOnePointFlag = clothAnimation.fixedOnePointFlag;
            heightWidthRatio = clothAnimation.heightWidthRatio;
            standardSecondsPerTimeScale = clothAnimation.standardSecondsPerTimeScale;
            UpdateCharacter(0f);
            if (needToRecreateNodesAndSprings)
            {
                this.ReCreateFlagNodesAndSprings();
            }
        }

        /// <summary>
        /// brightened is always stored, but the colour is applied only when its ARGB differs from
        /// the current one. A zero ARGB resets to a white material, alpha 255 and color -1. Any
        /// other colour sets diffuse and ambient to it and keeps its alpha for the overlay pass.
        /// </summary>
        public void SetColor(Color colorIn, bool isBrighten)
        {
            this.brightened = isBrighten;
            int colorArgb = colorIn.ToArgb();
            if (this.color != colorArgb)
            {
                colorArgb = colorIn.ToArgb();
                if (colorArgb == 0)
                {
                    this.colorAlpha = 0xff;
                    this.material.Diffuse = Color.White;
                    this.material.Ambient = this.material.Diffuse;
                    this.color = -1;
                }
                else
                {
                    this.colorAlpha = colorIn.A;
                    this.material.Diffuse = colorIn;
                    this.material.Ambient = this.material.Diffuse;
                    this.color = colorArgb;
                }
            }
        }

        /// <summary>
        /// Uploads the current node positions again so a view change shows the cloth as it is now.
        /// </summary>
        public override void UpdateViewRelatedStatus(float timeScaleReading)
        {
            base.UpdateViewRelatedStatus(timeScaleReading);
            PopulateBuffer(m_VB, null);
        }
        
        /// <summary>
        /// Measures the flag's motion by transforming the point (height/2, 0, 0) through the root
        /// frame before and after the base update. While an animation plays, it switches the wind
        /// when the step changes or time goes backwards. It then turns elapsed time into a fraction
        /// of a physics step and advances the cloth, with the frame's motion fed in as extra
        /// relative wind.
        /// </summary>
        public override void UpdateCharacterDetail(float timeScaleReading, int currentTimeScalerReading, ref int timeScalerReadingSaved, bool isUpdateStepPositionToo, bool withFreeFallEffect, bool isPlayingAnimation, bool isGoFreeAnimation, bool isSettingDynamicStepPosition, bool isSettingFreeFall)
        {              
            // Uses the root's first child when there is one, the same frame RenderImage draws
            // with.
            FrameDerived tempRootFrame = (null != frameRoot.FrameFirstChild) ? ((FrameDerived)frameRoot.FrameFirstChild) : frameRoot;                    
            Vector3 tempVector = new Vector3(height/2, 0, 0);
            Vector3 oldVector = Vector3.TransformCoordinate(tempVector, tempRootFrame.CombinedTransformationMatrix);            
            base.UpdateCharacterDetail(timeScaleReading, currentTimeScalerReading, ref timeScalerReadingSaved, isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation, isGoFreeAnimation, isSettingDynamicStepPosition, isSettingFreeFall);
            if (isPlayingAnimation)
            {
                BaseStep currentStep;
                int rowPos;
                boneAction.additionalAction.GetCurrentStep(timeScaleReading, out currentStep, out rowPos);
                // Time going backwards also reruns SetupStepWind, so scrubbing back draws new
                // random directions.
                if (this.additionalActionStepSave != currentStep || timeScaleReading < animationTimeSave)
                {
                    SetupStepWind(currentStep, true);                                                            
                    additionalActionStepSave = currentStep;
                }
                float timeAdvanced = timeScaleReading - this.animationTimeSave;
                Vector3 flagSpeed;
                if (timeAdvanced > 0f)
                {
                    Vector3 newVector = Vector3.TransformCoordinate(tempVector, tempRootFrame.CombinedTransformationMatrix);
                    // Speed is in units per time-scale unit. Zero or negative elapsed time gives
                    // no speed.
                    flagSpeed = (1f/timeAdvanced)*(newVector - oldVector);                    
                }
                else
                {
                    flagSpeed = Vector3.Empty;
                }
                // secondsPerTimeScale cancels out, so the result is elapsed time ×
                // standardSecondsPerTimeScale / idealFrameTime. Example: 0.5 time-scale units with
                // 0.1 gives 0.05 / 0.0333 = 1.5 steps, which UpdateFlagSurface cuts to 1.
                float idealTime = idealFrameTime *  boneAction.secondsPerTimeScale / standardSecondsPerTimeScale;
                timeAdvanced *= boneAction.secondsPerTimeScale;
                timeAdvanced /= idealTime;
                UpdateFlagSurface(timeAdvanced, 5f * flagSpeed);                    
                // Saved after the update so the next frame measures from this time.
                this.animationTimeSave = timeScaleReading;
            }
        }

        /// <summary>
        /// Sets the wind for one step. It is either a flag-space wind (isLocalWind) or a
        /// world-space wind, each scaled by windStrength × maxWindStrength, and turbulence is
        /// turbulenceStrength × maxTurbulenceStrength. With no step while playing, the wind is zero
        /// and turbulence is 300. With no step otherwise, a default wind of 60 along +X and
        /// turbulence of 70 are used.
        /// </summary>
        private void SetupStepWind(BaseStep currentStep, bool isPlayingAnimation)
        {
            this.globleSpaceWind = Vector3.Empty;
            this.localSpaceWind = Vector3.Empty;
            this.turbulenceStrength = 300f;
            if (currentStep != null)
            {
                ClothActionStep clothStep = (ClothActionStep) currentStep;
                if (clothStep.isLocalWind)
                {
                    Vector3 tempWindDir;
                    if (clothStep.randomAroundLocal && !isGeneratingDirectionLooking)                       
                    {
                        float temp1;                        
                        temp1 = (float) random.NextDouble();
                        // Cubing a number in [0,1) pulls it toward 0, so small tilts away from the
                        // main direction are more likely: a draw of 0.5 becomes 0.125.
                        temp1 = (temp1 * temp1)*temp1;

                        float temp2;
                        temp2 = (float) random.NextDouble();
                        temp2 = (temp2*temp2)*temp2;

                        // The tilt stays below π/4 and the roll covers the full circle, so the
                        // direction lies in a 45° cone around +X before the step's matrix turns
                        // it.
                        float xRotAngle = temp1 * (float)Math.PI/4f;
                        float yRotAngle = temp2 * 2f * (float)Math.PI;

                        tempWindDir = new Vector3((float) Math.Cos(xRotAngle), (float) (Math.Cos(yRotAngle)*Math.Sin(xRotAngle)), (float) (Math.Sin(yRotAngle)*Math.Sin(xRotAngle)));
                        tempWindDir.TransformNormal(clothStep.windDirMatrix);
                    }
                    else
                    {
                        // Without randomness the wind follows the first row of the step's matrix,
                        // which is where that matrix sends +X.
                        tempWindDir = new Vector3(clothStep.windDirMatrix.M11, clothStep.windDirMatrix.M12, clothStep.windDirMatrix.M13);
                    }
                    this.localSpaceWind = clothStep.windStrength * this.maxWindStrength * tempWindDir;
                }
                else
                {
                    Vector3 windDir;
                    if (clothStep.randomDirection && !isGeneratingDirectionLooking)
                    {
                        if (clothStep.randomHorizontalOnly)
                        {
                            // x and z are in (-1, 1]. y is 0 for horizontal only, in [0,1) for
                            // upward and in (-1,0] for downward. Every result is normalized after
                            // the branches.
                            windDir = new Vector3(1f-(2f*(float) random.NextDouble()), 0f, 1f-(2f*(float) random.NextDouble()));                                                           
                        }
                        else if (clothStep.randomHorizontalAndUpward)
                        {
                            windDir = new Vector3(1f - (2f * (float)random.NextDouble()), (float) random.NextDouble(), 1f - (2f * (float)random.NextDouble()));
                        }
                        else if (clothStep.randomHorizontalAndDownward)
                        {
                            windDir = new Vector3(1f - (2f * (float)random.NextDouble()), -(float)random.NextDouble(), 1f - (2f * (float)random.NextDouble()));
                        }
                        else if (clothStep.randomAllDirection)
                        {
                            windDir = new Vector3(1f-(2f*(float) random.NextDouble()), 1f-(2f*(float) random.NextDouble()), 1f-(2f*(float) random.NextDouble()));
                        }
                        else
                        {
                            // When randomDirection is set but none of the sub-options is, the
                            // direction is drawn in the same 45° cone around the step's main
                            // direction, here without the cubing bias.
                            float xRotAngle = (float) random.NextDouble() * (float)Math.PI/4f;
                            float yRotAngle = (float) random.NextDouble() * 2f * (float)Math.PI;
                            windDir = new Vector3((float) Math.Cos(xRotAngle), (float) (Math.Cos(yRotAngle)*Math.Sin(xRotAngle)), (float) (Math.Sin(yRotAngle)*Math.Sin(xRotAngle)));
                            windDir.TransformNormal(clothStep.windDirMatrix);
                        }
                        windDir.Normalize();
                    }
                    else
                    {
                        windDir = new Vector3(clothStep.windDirMatrix.M11, clothStep.windDirMatrix.M12, clothStep.windDirMatrix.M13);
                    }
                    this.globleSpaceWind = clothStep.windStrength * this.maxWindStrength * windDir;
                }
                this.turbulenceStrength = clothStep.turbulenceStrength * this.maxTurbulenceStrength;
            }
            else if (!isPlayingAnimation)
            {
                Vector3 windDir = new Vector3(1f, 0f, 0f);
                this.globleSpaceWind = 0.5f * this.maxWindStrength * windDir;
                this.turbulenceStrength = 0.5f * this.maxTurbulenceStrength;
            }
        }

        /// <summary>
        /// Turns an elapsed fraction into physics work. A negative value reuses the last valid one,
        /// and anything over 1 is cut to 1. The fraction is accumulated; once the total reaches 1,
        /// a full step runs and the remainder is interpolated. Example: 0.7 stored plus 0.5 gives
        /// 1.2, so DoPhysics(1) runs and then DoPhysics(about 0.2).
        /// </summary>
        private void UpdateFlagSurface(float timeAdvanced, Vector3 flagSpeed)
        {
            if (skeletonObjectOnly)
            {
                return;
            }
            if (timeAdvanced < 0f)
            {
                timeAdvanced = this.timeAdvancedSave;
            }
            if (timeAdvanced > 1f)
            {
                timeAdvanced = 1f;
            }
            this.timeAdvancedSave = timeAdvanced;
            this.accumulatedAdvancedTime += timeAdvanced;
            if (accumulatedAdvancedTime >= 1f)
            {
                this.DoPhysics(1f, flagSpeed);
                this.accumulatedAdvancedTime %= 1f;
                this.DoPhysics(this.accumulatedAdvancedTime, flagSpeed);
                return;
            }
            this.DoPhysics(this.accumulatedAdvancedTime, flagSpeed);
        }

        /// <summary>
        /// Clearing the saved step makes UpdateCharacterDetail call SetupStepWind on the first
        /// played frame, even when the step is the same object the previous run ended on.
        /// </summary>
        public override void ResetBeforeAnimationStart()
        {
            this.additionalActionStepSave = null;
        }

        /// <summary>
        /// Sets each node normal from cross products of the edges to its neighbours. An interior
        /// node averages four normalized products, other border nodes two, and a corner uses one,
        /// with each result normalized. On the border branches, local names are reused for
        /// whichever neighbours exist, so follow the indices rather than the names.
        /// </summary>
        private void CalculateNormals()
        {
            for (int r = 0; r <= this.num_rows; r++)
            {
                for (int c = 0; c <= this.num_columns; c++)
                {
                    if (r > 0 && r < num_rows && c > 0 && c < num_columns)
                    {
                        Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                        Vector3 bottom = nodes[r+1,c].position - nodes[r,c].position;
                        Vector3 left = nodes[r,c-1].position - nodes[r,c].position;
                        Vector3 right = nodes[r,c+1].position - nodes[r,c].position;
                        Vector3 tr = Vector3.Cross(top, right);
                        Vector3 rb = Vector3.Cross(right, bottom);
                        Vector3 bl = Vector3.Cross(bottom, left);
                        Vector3 lt = Vector3.Cross(left, top);
                        tr.Normalize();
                        rb.Normalize();
                        bl.Normalize();
                        lt.Normalize();
                        Vector3 normal = (tr + rb + bl + lt) * (1f / 4.0000f);
                        normal.Normalize();
                        nodes[r,c].normal = normal;
                    }
                    else if (r == 0)
                    {
                        if (c == 0)
                        {
                            Vector3 right = nodes[r+1,c].position - nodes[r,c].position;
                            Vector3 left = nodes[r,c+1].position - nodes[r,c].position;
                            Vector3 rl = Vector3.Cross(left, right);
                            rl.Normalize();
                            nodes[r,c].normal = rl;

                        }
                        else if (c == num_columns)
                        {
                            Vector3 right = nodes[r+1,c].position - nodes[r,c].position;
                            Vector3 left = nodes[r,c-1].position - nodes[r,c].position;
                            Vector3 rl = Vector3.Cross(right, left);
                            rl.Normalize();
                            nodes[r,c].normal = rl;
                        }
                        else
                        {
                            Vector3 right = nodes[r+1,c].position - nodes[r,c].position;
                            Vector3 left = nodes[r,c-1].position - nodes[r,c].position;
                            Vector3 top = nodes[r,c+1].position - nodes[r,c].position;
                            Vector3 tr = Vector3.Cross(top, right);
                            Vector3 rl = Vector3.Cross(right, left);
                            tr.Normalize();
                            rl.Normalize();
                            Vector3 normal = (tr + rl) * (1f / 2.0000f);
                            normal.Normalize();
                            nodes[r,c].normal = normal;
                        }
                    }
                    else if (r == this.num_rows)
                    {
                        if (c == 0)
                        {
                            Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                            Vector3 left = nodes[r,c+1].position - nodes[r,c].position;
                            Vector3 tl = Vector3.Cross(top, left);
                            tl.Normalize();
                            nodes[r,c].normal = tl;
                        }
                        else if (c == num_columns)
                        {
                            Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                            Vector3 right = nodes[r,c-1].position - nodes[r,c].position;
                            Vector3 lt = Vector3.Cross(right, top);
                            lt.Normalize();
                            nodes[r,c].normal = lt;
                        }
                        else
                        {
                            Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                            Vector3 right = nodes[r,c-1].position - nodes[r,c].position;
                            Vector3 left = nodes[r,c+1].position - nodes[r,c].position;
                            Vector3 tl = Vector3.Cross(top, left);
                            Vector3 lt = Vector3.Cross(right, top);
                            tl.Normalize();
                            lt.Normalize();
                            Vector3 normal = (tl + lt) * (1f / 2.0000f);
                            normal.Normalize();
                            nodes[r,c].normal = normal;
                        }
                    }
                    else if (c == 0)
                    {
                        Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                        Vector3 right = nodes[r+1,c].position - nodes[r,c].position;
                        Vector3 left = nodes[r,c+1].position - nodes[r,c].position;
                        Vector3 tl = Vector3.Cross(top, left);
                        Vector3 lr = Vector3.Cross(left, right);
                        tl.Normalize();
                        lr.Normalize();
                        Vector3 normal = (tl + lr) * (1f / 2.0000f);
                        normal.Normalize();
                        nodes[r,c].normal = normal;
                    }
                    else if (c == num_columns)
                    {
                        Vector3 top = nodes[r-1,c].position - nodes[r,c].position;
                        Vector3 right = nodes[r+1,c].position - nodes[r,c].position;
                        Vector3 left = nodes[r,c-1].position - nodes[r,c].position;
                        Vector3 tr = Vector3.Cross(right, left);
                        Vector3 rt = Vector3.Cross(left, top);
                        tr.Normalize();
                        rt.Normalize();
                        Vector3 normal = (tr + rt) * (1f / 2.0000f);
                        normal.Normalize();
                        nodes[r,c].normal = normal;
                    }
                }
            }
        }

        /// <summary>
        /// With advancedTime below 1, only free nodes are placed along their velocity from the
        /// saved positions: position = positionSave + velocity × 0.01 × advancedTime. With exactly
        /// 1, it also runs a full step. That step moves nodes to the end of the step, sums gravity,
        /// wind, turbulence, drag and spring forces, recomputes normals, saves positions, updates
        /// velocities and stores new accelerations.
        /// </summary>
        private void DoPhysics(float advancedTime, Vector3 flagSpeed)
        {
            try
            {
                int i;
                int j;
                // limit the flag speed to ensure the validation of the wind vs flag force
                float speedLength = flagSpeed.Length();
                // Example: a speed of length 240 is scaled by 0.5 down to 120.
                if (speedLength > maxWindStrength)
                {
                    flagSpeed *= maxWindStrength/speedLength;
                }

                for (i = 0; i <= this.num_rows; i++)
                {
                    // The fixed step is 0.01, so a full step moves each free node by velocity ×
                    // 0.01.
                    float timeAdvance = advancedTime * 0.01f;
                    for (j = 0; j <= this.num_columns; j++)
                    {
                        if (!nodes[i,j].constrained)
                        {
                            nodes[i,j].position.X = nodes[i,j].positionSave.X + nodes[i,j].velocity.X*timeAdvance;
                            nodes[i,j].position.Y = nodes[i,j].positionSave.Y + nodes[i,j].velocity.Y*timeAdvance;
                            nodes[i,j].position.Z = nodes[i,j].positionSave.Z + nodes[i,j].velocity.Z*timeAdvance;
                        }
                    }
                }
                // Only exactly 1 runs the force step. UpdateFlagSurface passes 1f for a full step
                // and a remainder below 1 otherwise.
                if (advancedTime == 1f)
                {
                    FrameDerived tempRootFrame = (null != frameRoot.FrameFirstChild) ? ((FrameDerived)frameRoot.FrameFirstChild) : frameRoot;
                    Matrix observatoryMatrix;
                    if (this.explosionSize != 0f)
                    {
                        // The same world matrix RenderImage uses, so forces are worked out in the
                        // space the cloth is drawn in.
                        observatoryMatrix = tempRootFrame.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * this.explodeMatrice * this.Matrix;
                    }
                    else
                    {
                        observatoryMatrix = tempRootFrame.CombinedTransformationMatrix;
                    }
                    Vector3 tempFlagSpeed = flagSpeed;
                    tempFlagSpeed.TransformNormal(Matrix.Invert(observatoryMatrix));
                    // Change in the frame's speed since the last full step, in flag space.
                    // Subtracting it from every node velocity below makes the cloth lag behind
                    // when its frame speeds up or turns.
                    Vector3 observatorSpeed = tempFlagSpeed - this.flagSpeedInLocalSpaceSave;
                    this.flagSpeedInLocalSpaceSave = tempFlagSpeed;
                    float xPerScale = Vector3.TransformNormal(new Vector3(1f, 0f, 0f), observatoryMatrix).Length();
                    float yPerScale = Vector3.TransformNormal(new Vector3(0f, 1f, 0f), observatoryMatrix).Length();
                    float perScale = (xPerScale + yPerScale) / 2.0000f;
                    // The inverse brings world vectors into flag space, and the uniform scaling by
                    // the average axis length undoes the frame's scale, so a world wind keeps its
                    // size. Example: with the frame scaled by 2, the inverse halves a vector and
                    // perScale 2 restores it.
                    Matrix toNormalSpaceMatrix = Matrix.Scaling(perScale, perScale, perScale) * Matrix.Invert(observatoryMatrix);
                    Vector3 tempGravity = new Vector3(0f, -1f, 0f);
                    tempGravity.TransformNormal(toNormalSpaceMatrix);
                    // One random unit direction per full step is shared by every node's
                    // turbulence, so a gust pushes the whole cloth the same way.
                    Vector3 testMotionDir = new Vector3(0.5f-((float)random.NextDouble()), 0.5f-((float)random.NextDouble()), 0.5f-((float)random.NextDouble()));
                    testMotionDir.Normalize();               
                    for (i = 0; i <= this.num_rows; i++)
                    {
                        for (j = 0; j <= this.num_columns; j++)
                        {
                            nodes[i,j].force.X = 0f;
                            nodes[i,j].force.Y = 0f;
                            nodes[i,j].force.Z = 0f;
                        }
                    }                                       
                    // Relative wind used to decide which nodes catch the wind and to cap spring
                    // forces. Here the frame speed is counted five times.
                    Vector3 absoluteWind = (globleWind + globleSpaceWind - 5f * flagSpeed);
                    absoluteWind.TransformNormal(toNormalSpaceMatrix);                                               
                    absoluteWind += localSpaceWind;
                    float windDensity = absoluteWind.Length();
                    Vector3 absoluteWindDir = absoluteWind;
                    absoluteWindDir.Normalize();                    
                    Vector3 sourcePoint = new Vector3(height, 0, 0);
                    Vector3 fixedPoint = Vector3.Empty;
                    // Marks which free nodes are dragging. Node1 stops when it lies downwind of
                    // node2. Both stop when the wind blows from the spring centre toward both the
                    // source point (height,0,0) and the origin. Flags are overwritten spring by
                    // spring, so each free node ends with the value from the last spring in the
                    // array that touches it; constrained nodes keep theirs.
                    for (int k = 0; k < num_springs; k++)
                    {
                        int node1Row = springs[k].node1.row;
                        int node1Column = springs[k].node1.column;
                        int node2Row = springs[k].node2.row;
                        int node2Column = springs[k].node2.column;
                        Vector3 tempCenter = (nodes[node1Row, node1Column].position + nodes[node2Row, node2Column].position)*0.5f;                        
                        Vector3 vectorToSource = sourcePoint - tempCenter;
                        Vector3 vectorToFixed = fixedPoint - tempCenter;
                        Vector3 vectorFromS1ToS2 = nodes[node1Row, node1Column].position - nodes[node2Row, node2Column].position;                        
                        bool node1WindMove = true;
                        bool node2WindMove = true;
                        if (Vector3.Dot(vectorFromS1ToS2, absoluteWindDir) > 0f) 
                        {
                            node1WindMove = false;
                        }
                        if ((Vector3.Dot(absoluteWindDir, vectorToSource) > 0f) && (Vector3.Dot(absoluteWindDir, vectorToFixed) > 0f))
                        {
                            node1WindMove = false;
                            node2WindMove = false;
                        }
                        if (!nodes[node1Row,node1Column].constrained)
                        {
                            nodes[node1Row,node1Column].draging = node1WindMove;
                        }
                        if (!nodes[node2Row,node2Column].constrained)
                        {
                            nodes[node2Row,node2Column].draging = node2WindMove;
                        }
                    }                    
                    // Turbulence uses the world winds minus the frame speed counted once. When
                    // that vector is shorter than 1, there is no random gust at all.
                    Vector3 turbulenceWind = globleWind + globleSpaceWind - flagSpeed;                   
                    float turbulenceSource = turbulenceStrength;
                    if (turbulenceWind.Length() < 1f)
                    {
                        turbulenceSource = 0f;
                    }
                    for (i = 0; i <= this.num_rows; i++)
                    {
                        for (j = 0; j <= this.num_columns; j++)
                        {
                            if (!nodes[i,j].constrained)
                            {
                                // Weight pulls along world down expressed in flag space, scaled by
                                // gravity (30) and the node's mass.
                                nodes[i,j].force += tempGravity * gravity * nodes[i,j].mass;
                                Vector3 turbulenceForce = turbulenceSource * ((float) random.NextDouble())*testMotionDir;
                                Vector3 windForceVector = turbulenceWind + turbulenceForce;
                                windForceVector.TransformNormal(toNormalSpaceMatrix);
                                windForceVector += localSpaceWind;                                
                                // oppenentRatio is 1 when the wind hits the node face-on and 0
                                // when it runs along the cloth. Face-on wind therefore turns drag
                                // off below.
                                float oppenentRatio = Math.Abs(Vector3.Dot(absoluteWindDir, nodes[i,j].normal));
                                Vector3 unitWindVector = windForceVector;
                                unitWindVector.Normalize();
                                float normalRatio = Math.Abs(Vector3.Dot(unitWindVector, nodes[i,j].normal));
                                // The fifth power makes only nearly face-on wind count. cos 60° =
                                // 0.5 gives 0.03125, so a dragging node's factor is 1 + 50 ×
                                // 0.03125 ≈ 2.56, while face-on wind gives 51. Non-dragging nodes
                                // start from 10 instead of 1, and both factors are divided by
                                // num_nodes.
                                normalRatio = normalRatio*normalRatio*normalRatio*normalRatio*normalRatio;
                                if (nodes[i,j].draging)
                                {
                                    nodes[i,j].force += windForceVector*(1f+50f*normalRatio)*(1f/num_nodes);
                                }
                                else
                                {
                                    nodes[i,j].force += windForceVector * (10f + 50f * normalRatio) * (1f / num_nodes);
                                }
                                // Drag opposes the velocity with size speed² × drag_coefficient ×
                                // (1 + 2 × alignment with the normal) × (1 − oppenentRatio). It is
                                // added only to dragging nodes.
                                Vector3 forceReversed = nodes[i,j].velocity;
                                forceReversed.Multiply(-1f);
                                forceReversed.Normalize();
                                float normalRatio2 = Math.Abs(Vector3.Dot(forceReversed, nodes[i,j].normal));
                                forceReversed.Multiply(nodes[i,j].velocity.Length() * nodes[i,j].velocity.Length() * drag_coefficient * (1f + 2f * normalRatio2) * (1f - oppenentRatio));
                                if (nodes[i,j].draging)
                                {
                                    nodes[i,j].force += forceReversed;
                                }
                            }
                        }
                    }
                    // Adds each spring's force along its length. unitVector points from node2 to
                    // node1, so a stretched spring (positive strain) pulls the two nodes toward
                    // each other. Constrained nodes receive nothing.
                    for (int springIndex = 0; springIndex < num_springs; springIndex++)
                    {
                        int node1Row = springs[springIndex].node1.row;
                        int node1Column = springs[springIndex].node1.column;
                        int node2Row = springs[springIndex].node2.row;
                        int node2Column = springs[springIndex].node2.column;
                        Vector3 vectorFromS1ToS2 = nodes[node1Row,node1Column].position - nodes[node2Row,node2Column].position ;                        
                        float originLength = vectorFromS1ToS2.Length();
                        Vector3 unitVector = vectorFromS1ToS2;
                        unitVector.Multiply(1f/originLength);
                        Vector3 speedConflicty = nodes[node1Row,node1Column].velocity - nodes[node2Row,node2Column].velocity;
                        float speedConflictyLengthInUnitVecDir = Vector3.Dot(speedConflicty, unitVector);                        
                        float unGrowthLength = springs[springIndex].length;
                        // Strain is measured against rest length: length 1.1 on rest length 1
                        // gives 0.1.
                        float growthStrain = (originLength - unGrowthLength)/unGrowthLength;
                        float springForce = 0f;
                        // The elastic force applies only when both ends are dragging, and it is
                        // capped at twice the wind density. Example: constant 20 and strain 0.1
                        // give 2, which is cut to 1 when the wind length is 0.5.
                        if (nodes[node1Row, node1Column].draging && nodes[node2Row, node2Column].draging)
                        {
                            springForce = springs[springIndex].spring_constant * growthStrain;                            
                            if (Math.Abs(springForce) > 2f*windDensity)
                            {
                                springForce = Math.Sign(springForce)*2f*windDensity;
                            }                            
                        }
                        float dampingForce = springs[springIndex].damping * speedConflictyLengthInUnitVecDir;
                        // When damping has the same sign as the spring force, it is zeroed, so
                        // damping is only ever kept when it works against the spring force.
                        if (dampingForce * springForce > 0f)
                        {
                            dampingForce *= 0.0f;
                        }
                        Vector3 vectorToUseSpring = (springForce + dampingForce) * unitVector;
                        Vector3 vectorToUseSpring2 = vectorToUseSpring;
                        vectorToUseSpring2.Multiply(-1f);
                        if (!nodes[node1Row,node1Column].constrained)
                        {
                            nodes[node1Row,node1Column].force += vectorToUseSpring2;
                        }
                        if (!nodes[node2Row,node2Column].constrained)
                        {
                            nodes[node2Row,node2Column].force += vectorToUseSpring;
                        }
                    }
                    // Fixed step for velocity, matching the 0.01 used when placing nodes.
                    float timeAdvanced = 0.01f;
                    // Normals are rebuilt from the positions reached in this step, and the next
                    // full step's wind and drag use them.
                    this.CalculateNormals();
                    for (i = 0; i <= this.num_rows; i++)
                    {
                        for (j = 0; j <= this.num_columns; j++)
                        {
                            // These positions become the starting point for the next step's
                            // interpolation.
                            nodes[i,j].positionSave = nodes[i,j].position;
                        }
                    }                    
                    float maxSpeedLength = 500f;                    
                    // Velocity uses the acceleration stored by the previous full step. The forces
                    // summed above become acceleration only in the next loop, so they act from the
                    // next step on. Constrained nodes get velocity updates too, but the position
                    // code never moves them.
                    for (i = 0; i <= this.num_rows; i++)
                    {
                        for (j = 0; j <= this.num_columns; j++)
                        {
                            Vector3 tempAcceleration = nodes[i, j].acceleration;
                            nodes[i, j].velocity.X += tempAcceleration.X * timeAdvanced - observatorSpeed.X;
                            nodes[i, j].velocity.Y += tempAcceleration.Y * timeAdvanced - observatorSpeed.Y;
                            nodes[i, j].velocity.Z += tempAcceleration.Z * timeAdvanced - observatorSpeed.Z;
                            // Speeds above 500 are scaled back to 500 in the same direction.
                            if (nodes[i, j].velocity.LengthSq() > maxSpeedLength * maxSpeedLength)
                            {
                                nodes[i, j].velocity.Normalize();
                                nodes[i, j].velocity = nodes[i, j].velocity * maxSpeedLength;
                            }
                        }
                    }
                    for (i = 0; i <= this.num_rows; i++)
                    {
                        for (j = 0; j <= this.num_columns; j++)
                        {
                            Vector3 force = nodes[i, j].force;
                            force.Multiply(nodes[i, j].inverse_mass);
                            nodes[i,j].acceleration = force;
                        }
                    }
                }
                // Runs for both interpolation and full steps. Any exception in the body is caught
                // and ignored, which also skips this upload for that call.
                PopulateBuffer(m_VB, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the character is hidden, its skin is hidden or it is out of view.
        /// Render states are saved before drawing and restored afterwards.
        /// </summary>
        public override void Render()
        {
            if (!this.visible || !this.skinVisible || !this.IsInView)
            {
                return;
            }
            this.SaveRenderStates();
            this.SetRenderStates();
            this.RenderBegin();
            this.RestoreRenderStates();
        }

        /// <summary>
        /// The effect is fetched lazily for the device, and fetched again after a failure sets
        /// flagEffect to null. Solid-material passes draw nothing here.
        /// </summary>
        protected override void RenderBegin()
        {
            if (!this.renderSolidMaterials)
            {
                if (this.flagEffect == null)
                {
                    this.flagEffect = effectContainer.GetEffect(device);
                    this.flagEffectHandle = effectContainer.GetEffectHandle("T", device);
                }
                RenderImage();
                if (this.boneAction != null)
                {
                    this.boneAction.RenderEffect();
                }
            }
        }

        /// <summary>
        /// Draws with culling off so both faces of the cloth show, and with alpha blending on
        /// (additive when brightened).
        /// </summary>
        private void RenderImage()
        {
            device.RenderState.CullMode = Cull.None;
            device.RenderState.AlphaBlendEnable = true;
            if (this.brightened)
            {
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.One;
            }
            else
            {
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            }
            // When the device supports it, the alpha test with reference 8 discards nearly
            // transparent pixels.
            if (device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
            {
                device.RenderState.AlphaTestEnable = true;
                device.RenderState.ReferenceAlpha = 8;
                device.RenderState.AlphaFunction = Compare.GreaterEqual;
            }
            FrameDerived tempRootFrame = (null != frameRoot.FrameFirstChild) ? ((FrameDerived)frameRoot.FrameFirstChild) : frameRoot;
            Matrix tempMatrix;
            if (this.explosionSize != 0f)
            {
                tempMatrix = tempRootFrame.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * this.explodeMatrice * this.Matrix;
            }
            else
            {
                tempMatrix = tempRootFrame.CombinedTransformationMatrix;
            }
            // This world matrix includes the explosion offset whenever explosionSize is non-zero.
            device.Transform.World = tempMatrix;
            device.Material = this.material;
            // Thumbnail path: fixed-function and unlit, two triangles from the quad.
            if (this.isRenderingThumbNeilImage)
            {
                device.RenderState.Lighting = false;
                device.SetStreamSource(0, this.vb, 0);
                device.VertexFormat = CustomVertex.PositionColoredTextured.Format;
                device.SetTexture(0, this.texture);
                device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }
            else
            {
                this.device.SetStreamSource(0, this.m_VB, 0);
                this.device.VertexFormat = ClothVertex.Format;               
                this.device.Indices = this.m_IB;
                Effect tempEffect = this.flagEffect;                                        
                Vector3 tempVector1;
                Vector3 tempVector2;
                // Light directions are negated before being passed to the effect. With lighting
                // off, both are zero vectors.
                if(this.lightingEnabled)
                {
                    tempVector1 = this.device.Lights[0].Direction;
                    tempVector1.Normalize();
                    tempVector2 = this.device.Lights[1].Direction;
                    tempVector2.Normalize();
                }
                else
                {
                    tempVector1 = Vector3.Empty;
                    tempVector2 = Vector3.Empty;
                }
                // If setting any parameter throws, the effect is dropped and rebuilt for this
                // device, blending and alpha test are switched off, and nothing is drawn this
                // frame.
                try
                {
                    tempEffect.SetValue("World", tempMatrix);
                    tempEffect.SetValue("ViewProj", this.graphicWindow.matView * this.graphicWindow.matProj);
                    tempEffect.SetValue("EyeLocation", new Vector4(this.graphicWindow.vEyePt.X, this.graphicWindow.vEyePt.Y, this.graphicWindow.vEyePt.Z, 1f));
                    tempEffect.SetValue("IsForAnimtionTexture", false);
                    tempEffect.SetValue("LightingEnabled", this.lightingEnabled);
                    tempEffect.SetValue("LightDir0", new Vector4(-tempVector1.X, -tempVector1.Y, -tempVector1.Z, 0f));
                    tempEffect.SetValue("LightDir1", new Vector4(-tempVector2.X, -tempVector2.Y, -tempVector2.Z, 0f));
                    tempEffect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 1f));
                    tempEffect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, 1f));
                    if (!this.drawInTransparent)
                    {
                        device.SetTexture(0, this.texture);
                        tempEffect.SetValue("DiffuseColor", new Vector4(this.material.DiffuseColor.Red, this.material.DiffuseColor.Green, this.material.DiffuseColor.Blue, this.material.DiffuseColor.Alpha));
                        Color tempColor = device.RenderState.Ambient;
                        ColorValue tempColorValue = new ColorValue(tempColor.R/255f, tempColor.G/255f,tempColor.B/255f);
                        // Ambient is the material's ambient times the device ambient in each
                        // channel. A device ambient of 128 in a channel gives a factor of about
                        // 0.502.
                        tempEffect.SetValue("AmbientColor", new Vector4(this.material.AmbientColor.Red * tempColorValue.Red, this.material.AmbientColor.Green * tempColorValue.Green, this.material.AmbientColor.Blue * tempColorValue.Blue, this.material.AmbientColor.Alpha));
                    }
                    else
                    {
                        // Transparent mode draws without a texture, using the selected or
                        // unselected transparent material and no ambient.
                        device.SetTexture(0, null);
                        Material tempMaterial;
                        if (isSelectedForAnimationDesign)
                        {
                            tempMaterial = transParentMaterialSelected;
                        }
                        else
                        {
                            tempMaterial = transparentMaterialUnselected;
                        }
                        tempEffect.SetValue("DiffuseColor", new Vector4(tempMaterial.DiffuseColor.Red, tempMaterial.DiffuseColor.Green, tempMaterial.DiffuseColor.Blue, tempMaterial.DiffuseColor.Alpha));
                        tempEffect.SetValue("AmbientColor", new Vector4(0f, 0f, 0f, 0f));
                    }                    
                }
                catch
                {                                        
                    this.flagEffect = null;
                    effectContainer.BuildEffect(this.device);                                                        
                    device.RenderState.AlphaTestEnable = false;
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }                
                this.flagEffect.Technique = this.flagEffectHandle;
                // Both the main pass and the overlay pass run inside this Begin. End is called
                // only when the overlay pass reports success; otherwise the effect is dropped and
                // rebuilt.
                int numPasses = this.flagEffect.Begin(FX.None);
                for (int i = 0; i < numPasses; i++)
                {
                    tempEffect.Pass(i);
                    this.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.num_nodes, 0, this.num_faces);
                }
                if (RenderImageSecondPass(tempEffect, numPasses))
                {
                    tempEffect.End();
                }
                else
                {
                    this.flagEffect = null;
                    effectContainer.BuildEffect(this.device);
                }
            }
            this.device.RenderState.AlphaTestEnable = false;
            this.device.RenderState.AlphaBlendEnable = false;
        }

        /// <summary>
        /// Draws the animation texture over the cloth with the same passes, but only outside
        /// transparent mode and when the bone action reports a texture for this mesh and root
        /// frame. It returns false only when setting effect values fails. True covers both drawing
        /// and having nothing to draw.
        /// </summary>
        private bool RenderImageSecondPass(Effect effect, int numPasses)
        {
            float animationTextureTransparency;
            bool additiveFlag;
            bool animationTextureHasLight;
            Texture animationTexture;
            if (!this.drawInTransparent && this.boneAction != null && this.boneAction.textureAnimationObject != null && this.boneAction.textureAnimationObject.GetTextureAnimation(this.meshGUID, this.frameRoot.Name, this.animationTexturePos, out animationTexture, out additiveFlag, out animationTextureHasLight, out animationTextureTransparency))
            {
                this.device.RenderState.AlphaBlendEnable = true;
                if (additiveFlag)
                {
                    this.device.RenderState.SourceBlend = Blend.SourceAlpha;
                    this.device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    this.device.RenderState.SourceBlend = Blend.SourceAlpha;
                    this.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                Material material = new Material();
                // Opacity is the overlay transparency times colorAlpha, rounded and capped at 255:
                // 0.5 with 255 gives 128.
                material.Diffuse = Color.FromArgb(Math.Min((int) ((animationTextureTransparency * this.colorAlpha) + 0.5f), 0xff), Color.White);
                this.device.SetTexture(0, animationTexture);
                try
                {
                    // A texture that carries its own lighting gets black ambient and no second
                    // light, so its own shading shows. Otherwise it is shown at full ambient.
                    if (animationTextureHasLight)
                    {
                        material.Ambient = Color.Black;
                        effect.SetValue("LightDir1", new Vector4(0f, 0f, 0f, 0f));
                    }
                    else
                    {
                        material.Ambient = Color.White;
                    }
                    effect.SetValue("IsForAnimtionTexture", true);
                    effect.SetValue("DiffuseColor", new Vector4(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));
                    Color tempColor = device.RenderState.Ambient;
                    ColorValue tempColorValue = new ColorValue(tempColor.R / 255f, tempColor.G / 255f, tempColor.B / 255f);
                    effect.SetValue("AmbientColor", new Vector4(material.AmbientColor.Red * tempColorValue.Red, material.AmbientColor.Green * tempColorValue.Green, material.AmbientColor.Blue * tempColorValue.Blue, material.AmbientColor.Alpha));
                }
                catch
                {
                    return false;
                }
                for (int i = 0; i < numPasses; i++)
                {
                    effect.Pass(i);
                    this.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.num_nodes, 0, this.num_faces);
                }
            }
            return true;
        }

        /// <summary>
        /// Draws nothing for this character.
        /// </summary>
        public override void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
        {
        }

        /// <summary>
        /// Highlights the flag by drawing the object's cubic outline at alpha 150.
        /// </summary>
        public override void DrawHighlitedGlow(Color highlightedColor)
        {
            Color softHighlightedColor = Color.FromArgb(150, highlightedColor);
            DrawObjectCubicLines(softHighlightedColor.ToArgb(), this);
        }

        /// <summary>
        /// Releases the thumbnail quad and the cloth buffers. The texture is released only when no
        /// other character of the same generic type is found and this is not a skin-changing
        /// character, because clones and skin changes share the same texture object.
        /// </summary>
        public override void Dispose()
        {
            if (this.vb != null)
            {
                this.vb.Dispose();
                vb = null;
            }
            if (this.m_VB != null)
            {
                this.m_VB.Dispose();
                this.m_IB.Dispose();
            }
            object tempCharacter = this.graphicWindow.FindSameGenericTypeCharacter(this.characterID, this.meshID, this.meshPaletteEntriesModifier, this);
            if (tempCharacter == null && !isSkinChangingCharacter)
            {
                if (this.texture != null)
                {
                    this.texture.Dispose();
                    this.texture = null;
                }
            }
            base.Dispose();
        }
    
        private partial struct Node
        {
            /// <summary>
            /// DoPhysics turns force into acceleration by multiplying by inverse_mass, and mass
            /// scales only the weight force.
            /// </summary>
            public float mass;
            public float inverse_mass;
            public Vector3 position;
            /// <summary>
            /// Position at the end of the last full step, where interpolation starts.
            /// </summary>
            public Vector3 positionSave;
            public Vector3 normal;
            public Vector3 velocity;
            public Vector3 acceleration;
            public Vector3 force;
            /// <summary>
            /// draging is set per step by the wind test in DoPhysics. constrained nodes are never
            /// moved and never take forces.
            /// </summary>
            public bool draging;
            public bool constrained;

            /// <summary>
            /// Copies every field into a node made by the constructor, so the copy carries the full
            /// simulation state.
            /// </summary>
            public Node Clone()
            {
                Node node = new Node(0f, 0, 0, 0, true);
                node.mass = mass;
                node.inverse_mass = inverse_mass;
                node.position = position;
                node.positionSave = positionSave;
                node.normal = normal;
                node.velocity = velocity;
                node.acceleration = acceleration;
                node.force = force;
                node.draging = draging;
                node.constrained = constrained;
                return node;
            }
        }

        /// <summary>
        /// Field order must match Format: position, normal, then one pair of texture coordinates.
        /// </summary>
        private struct ClothVertex
        {
            public Vector3 pos;
            public Vector3 normal;
            public float tu;
            public float tv;
            public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
        }

        /// <summary>
        /// Holds each animation's own copy of the flag settings, which ApplyBoneAction copies onto
        /// the character and the animation data stream saves. Its additional action holds the timed
        /// wind steps.
        /// </summary>
        public class FlagCharacterAnimation : BoneAction
        {
            public bool fixedOnSideFlag;
            public bool fixedWholeLineFlag;
            public bool fixedTwoPointFlag;
            public bool fixedOnePointFlag;
            public int num_rows;
            public int num_columns;
            public float heightWidthRatio;
            public float standardSecondsPerTimeScale;
            
            public FlagCharacterAnimation(Character character, BoneAction.Type type, float scale) : base(character, type, scale)
            {
                additionalAction = new ClothAction(this);
            }

            public override BoneAction CreateNewInstance()
            {
                return new FlagCharacterAnimation(this.character, this.type, this.scale);
            }

            /// <summary>
            /// The flag settings are copied only when changeDefaultData is set.
            /// </summary>
            protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
            {
                base.TransplantCommonProperties(sourceAction, targetAction, changeDefaultData);
                FlagCharacterAnimation source = (FlagCharacterAnimation) sourceAction;
                FlagCharacterAnimation target = (FlagCharacterAnimation) targetAction;
                if (changeDefaultData)
                {
                    target.fixedOnSideFlag = source.fixedOnSideFlag;
                    target.fixedWholeLineFlag = source.fixedWholeLineFlag;
                    target.fixedTwoPointFlag = source.fixedTwoPointFlag;
                    target.fixedOnePointFlag = source.fixedOnePointFlag;
                    target.num_rows = source.num_rows;
                    target.num_columns = source.num_columns;
                    target.heightWidthRatio = source.heightWidthRatio;
                    target.standardSecondsPerTimeScale = source.standardSecondsPerTimeScale;
                }
            }

            public override BoneAction Clone()
            {
                FlagCharacterAnimation clonedAction = (FlagCharacterAnimation) base.Clone();
                return clonedAction;                
            }

            public override void Transplant(BoneAction boneAction, bool changeDefaultData)
            {
                base.Transplant(boneAction, changeDefaultData);
                FlagCharacterAnimation source = (FlagCharacterAnimation) boneAction;                
            }

            public override BoneAction Clone(Character character, BaseSoundManager soundManager)
            {
                FlagCharacterAnimation clonedAction = (FlagCharacterAnimation)base.Clone(character, soundManager);
                return clonedAction;
            }
        }

        /// <summary>
        /// Steps of a flag's wind timeline. canMoveFirstStep is set to true for it.
        /// </summary>
        public class ClothAction : AdditionalAction
        {
            public ClothAction(BoneAction action) : base(action)
            {
                this.canMoveFirstStep = true;
            }
        }

        /// <summary>
        /// One timed wind setting. SetupStepWind reads isLocalWind, windStrength, the random flags,
        /// windDirMatrix and turbulenceStrength.
        /// </summary>
        public class ClothActionStep : BaseStep
        {
            public bool isLocalWind;
            public float windStrength;
            public bool randomDirection;
            public bool randomAround;
            public bool randomHorizontalOnly;
            public bool randomHorizontalAndUpward;
            public bool randomHorizontalAndDownward;
            public bool randomAllDirection;
            public bool randomAroundLocal;
            /// <summary>
            /// With identity, the main wind direction is +X.
            /// </summary>
            public Matrix windDirMatrix = Matrix.Identity;            
            public float turbulenceStrength;

            /// <summary>
            /// Copies the step, then gives the copy the new time.
            /// </summary>
            public override BasicStep Clone(int timeScaleReading)
            {
                BasicStep clonedStep = Clone();
                clonedStep.timeScaleReading = timeScaleReading;
                return clonedStep;
            }

            /// <summary>
            /// Copies every field. parent is copied as a reference, so the copy belongs to the same
            /// container until Clone(parent) changes it.
            /// </summary>
            public override BasicStep Clone()
            {
                ClothActionStep clonedStep = new ClothActionStep();
                clonedStep.softingStart = this.softingStart;
                clonedStep.softingFinish = this.softingFinish;
                clonedStep.smothStart = this.smothStart;
                clonedStep.smothFinish = this.smothFinish;
                clonedStep.softTf = this.softTf;
                clonedStep.softTfm = this.softTfm;
                clonedStep.softTr = this.softTr;
                clonedStep.softTrm = this.softTrm;
                clonedStep.timeScaleReading = this.timeScaleReading;
                clonedStep.parent = this.parent;
                clonedStep.isLocalWind = this.isLocalWind;
                clonedStep.windStrength = this.windStrength;
                clonedStep.randomDirection = this.randomDirection;
                clonedStep.randomAround = this.randomAround;
                clonedStep.randomHorizontalOnly = this.randomHorizontalOnly;
                clonedStep.randomHorizontalAndUpward = this.randomHorizontalAndUpward;
                clonedStep.randomHorizontalAndDownward = this.randomHorizontalAndDownward;
                clonedStep.randomAllDirection = this.randomAllDirection;
                clonedStep.randomAroundLocal = this.randomAroundLocal;
                clonedStep.windDirMatrix = this.windDirMatrix;
                clonedStep.turbulenceStrength = this.turbulenceStrength;
                return clonedStep;
            }

            /// <summary>
            /// Copies the step and moves the copy into another container.
            /// </summary>
            public override BasicStep Clone(BaseStepContainer parent)
            {
                BasicStep clonedStep = Clone();
                clonedStep.parent = parent;
                return clonedStep;
            }                        
        }

        /// <summary>
        /// Row and column of a node in nodes.
        /// </summary>
        private struct NodeIndex
        {
            public int row;
            public int column;
        }

        /// <summary>
        /// Joins two nodes. length is the rest length used for strain, and spring_constant and
        /// damping scale the elastic and damping forces in DoPhysics.
        /// </summary>
        private struct Spring
        {
            public NodeIndex node1;
            public NodeIndex node2;
            public float spring_constant;
            public float damping;
            public float length;
        }
    }
}
