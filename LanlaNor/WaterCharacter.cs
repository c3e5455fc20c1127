/*
 * Simulates and draws a rippling pond as a scene character. Drops from animation steps disturb a
 * height grid, and a neighbour-averaging pass with damping spreads the ripples. Each refresh then
 * rebuilds the vertex layers for a refracted floor, a reflected sky, a tinted surface and an
 * off-screen caustic texture. Timing flows from UpdateCharacterDetail into UpdateWater, which
 * steps the grid through UpdateWaterSurface and recomputes every vertex before Render layers the
 * passes with a shared effect. The refraction table, caustic table, effect container and device
 * list are static and shared by all instances, so setting Thickness on one instance rebuilds the
 * table for all of them. Water settings and per-step drops round-trip through XML DataSets, and
 * RestoreDeviceObjects must run before UpdateWater, because it creates the buffers that pass
 * writes into.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Water object built on a square grid of WATER_SIZE by WATER_SIZE surface cells. Each instance
	/// keeps its own simulation heights, per-view vertex arrays and device buffers, while lookup
	/// tables and effects are static.
	/// </summary>
	[Character("WaterObject", IsPictureObject = true)]
	public class WaterCharacter : Character
	{
		/// <summary>
		/// Runs once before first use. It registers six technique names with the shared effect
		/// container, which builds the effect per device later in SetStaticProperties, and starts
		/// the device list empty.
		/// </summary>
		static WaterCharacter()
		{
			string fxFileName = "Media\\Character\\Effects\\Water.fx";
			int	i;
			ulong	t;

			string[] techniqueNames = { "T0", "T1", "T2", "T3", "T4", "T5"};
			effectContainer = new EffectContainer(fxFileName, techniqueNames);

			devices = new ArrayList();

			i = 32;
			CausticTable = new ulong[i];
			// Entry t is 64 / (1 + t) with integer division, repeated into the three colour bytes:
			// t = 0 gives 0x404040, t = 1 gives 0x202020 and t = 3 gives 0x101010, so larger
			// indices mean dimmer caustics.
			for(t = 0; t < (ulong)i; t++) CausticTable[t] = (64 / (1 + t)) * 0x010101UL;
		}

		#region Static Device Data
		/// <summary>
		/// Linear search by reference equality. The position found also indexes any list kept
		/// parallel to devices, and -1 means the device was never registered.
		/// </summary>
		private static int GetDeviceIndex(Device device)
		{
			for(int i=0; i<WaterCharacter.devices.Count; i++)
			{
				if((Device)WaterCharacter.devices[i] == device) return i;
			}

			return -1;
		}

		/// <summary>
		/// Reads the entry kept for a device in a list parallel to devices. It returns null when
		/// the device is unregistered, when the list is shorter than the device position, or when
		/// the slot is empty.
		/// </summary>
		private static object GetStaticDeviceObject(ArrayList objects, Device device)
		{
			int index = WaterCharacter.GetDeviceIndex(device);

			if(-1 < index && index < objects.Count && objects[index] != null) return objects[index];
			else return null;
		}

		/// <summary>
		/// Builds the effect for the device on every call, but adds the device and hooks its
		/// Disposing event only the first time, so each device gets one handler that later removes
		/// its effect and its list entry.
		/// </summary>
		private static void SetStaticProperties(Device device)
		{
			effectContainer.BuildEffect(device);

			if(WaterCharacter.GetDeviceIndex(device) == -1)
			{
				WaterCharacter.devices.Add(device);
				device.Disposing += new EventHandler(device_Disposing);
			}
		}

		/// <summary>
		/// Runs when Direct3D disposes a registered device; after the Remove, later devices move
		/// down one position in the list.
		/// </summary>
		private static void device_Disposing(object sender, EventArgs e)
		{
			Device device = (Device)sender;

			effectContainer.DeleteEffect(device);
			WaterCharacter.devices.Remove(device);
		}
		#endregion Static Device Data

		#region Skin Specific Methods
		/// <summary>
		/// Serialises the skin settings as a single XML row. Thickness is read through the
		/// property, so the stored value is the 0..1 ratio rather than the raw thickness, and
		/// SetSkinSpecificData passes it back through the setter.
		/// </summary>
		private static MemoryStream GetSkinSpecificData(Character characterIn)
		{
			WaterCharacter character = (WaterCharacter)characterIn;

			DataSet waterCharacterSkinTableSet = GenerateSkinSpecificDataSet(characterIn.TypeName);
			DataTable waterCharacterSkinTable = waterCharacterSkinTableSet.Tables[0];
			DataRow row = waterCharacterSkinTable.NewRow();
			waterCharacterSkinTable.Rows.Add(row);
			row["isRoundPond"] = character.isRoundPond;
			row["isFlatBottom"] = character.isFlatBottom;
			row["showFloor"] = character.showFloor;
			row["showSky"] = character.showSky;
			row["showCaustic"] = character.showCaustic;
			row["Thickness"] = character.Thickness;
			row["floorVisibility"] = character.floorVisibility;
			row["skyVisibility"] = character.skyVisibility;
			row["standardSecondsPerTimeScale"] = character.standardSecondsPerTimeScale;

			MemoryStream ms = new MemoryStream();
			// IgnoreSchema writes only the row data, so the reader has to supply the same columns
			// itself before ReadXml. The stream is left positioned at its end.
			waterCharacterSkinTableSet.WriteXml(ms, XmlWriteMode.IgnoreSchema);
			waterCharacterSkinTableSet.Dispose();

			return ms;
		}

		/// <summary>
		/// Reverse of GetSkinSpecificData. It expects the stream to be positioned where that XML
		/// starts and to hold at least one row; only Rows[0] is read.
		/// </summary>
		private static void SetSkinSpecificData(Character characterIn, MemoryStream st)
		{
			WaterCharacter character = (WaterCharacter)characterIn;

			DataSet	waterCharacterSkinTableSet = GenerateSkinSpecificDataSet(characterIn.TypeName);
			// With IgnoreSchema, only elements that match the columns built just above are loaded,
			// converted to their bool or float column types for the casts below.
			waterCharacterSkinTableSet.ReadXml(st, XmlReadMode.IgnoreSchema);

			DataTable waterCharacterSkinTable = waterCharacterSkinTableSet.Tables[0];
			DataRow row = waterCharacterSkinTable.Rows[0];
			character.isRoundPond = (bool)row["isRoundPond"];
			character.isFlatBottom = (bool)row["isFlatBottom"];
			character.showFloor = (bool)row["showFloor"];
			character.showSky = (bool)row["showSky"];
			character.showCaustic = (bool)row["showCaustic"];
			// Assigning through the Thickness setter also recomputes damper and refraction and
			// rebuilds the shared refraction table.
			character.Thickness = (float)row["Thickness"];
			character.floorVisibility = (float)row["floorVisibility"];
			character.skyVisibility = (float)row["skyVisibility"];
			character.standardSecondsPerTimeScale = (float)row["standardSecondsPerTimeScale"];

			waterCharacterSkinTableSet.Dispose();
		}

		/// <summary>
		/// Shared schema for the skin XML. The DataSet name, taken from the character type name,
		/// becomes the XML root element, and the writer and the reader both call this method so
		/// that column names and types match.
		/// </summary>
		private static DataSet GenerateSkinSpecificDataSet(string characterTypeName)
		{
			// first, prepare data table
			DataSet waterCharacterSkinTableSet = new DataSet(characterTypeName);

			DataTable waterCharacterSkinTable = new DataTable();
			waterCharacterSkinTableSet.Tables.Add(waterCharacterSkinTable);
			waterCharacterSkinTable.Columns.Add(new DataColumn("isRoundPond", typeof(bool)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("isFlatBottom", typeof(bool)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("showFloor", typeof(bool)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("showSky", typeof(bool)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("showCaustic", typeof(bool)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("Thickness", typeof(float)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("floorVisibility", typeof(float)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("skyVisibility", typeof(float)));
			waterCharacterSkinTable.Columns.Add(new DataColumn("standardSecondsPerTimeScale", typeof(float)));

			return waterCharacterSkinTableSet;
		}
		#endregion Skin Specific Methods

		#region Animation Special Data Methods
		/// <summary>
		/// Loads one animation's water settings into the action and rebuilds its steps from three
		/// tables: a single Animation row, one WaterStepTable row per step in order, and WaterDrops
		/// rows tagged by StepID. Water steps use no texture pack, so all three out values are set
		/// to null.
		/// </summary>
		private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction,
			out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
		{
			txUser = null;
			txCharacterGuid = null;
			txMeshGuid = null;

			WaterCharacter		character	= (WaterCharacter)characterIn;
			WaterCharacterAnimation	action		= (WaterCharacterAnimation)boneAction;

			DataSet		waterCharacterSpecialDataSet = GenerateAnimationSepecialDataSet(character.TypeName);

			waterCharacterSpecialDataSet.ReadXml(st, XmlReadMode.IgnoreSchema);
			DataTable	mainTable	= waterCharacterSpecialDataSet.Tables["Animation"];
			DataTable	stepTable	= waterCharacterSpecialDataSet.Tables["WaterStepTable"];
			DataTable	dropsTable	= waterCharacterSpecialDataSet.Tables["WaterDrops"];

			// Only the first Animation row is used. Its flags and floats go to the action, not to
			// the character; they reach the character later through ApplyBoneAction.
			DataRow		row	= mainTable.Rows[0];
			action.isRoundPond = (bool)row["IsRoundPond"];
			action.isFlatBottom = (bool)row["IsFlatBottom"];
			action.showFloor = (bool)row["ShowFloor"];
			action.showSky = (bool)row["ShowSky"];
			action.showCaustic = (bool)row["ShowCaustic"];
			action.thickness = (float)row["Thickness"];
			action.floorVisibility = (float)row["FloorVisibility"];
			action.skyVisibility = (float)row["SkyVisibility"];
			action.standardSecondsPerTimeScale = (float)row["standardSecondsPerTimeScale"];

			// Cursor into dropsTable that carries over from one step to the next, so each drop row
			// is visited about once instead of the table being rescanned for every step.
			int dropsRowCounter = 0;
			// A step's position in the table is the StepID its drop rows carry, matching the index
			// i that GetAnimationSepecialDataSetStream writes.
			for(int i=0; i<stepTable.Rows.Count; i++)
			{
				row	= stepTable.Rows[i];

				WaterActionStep actionStep = new WaterActionStep();
				// Steps are appended to the action's WaterAction container, which owns the step
				// list.
				actionStep.parent = boneAction.additionalAction;
				
				actionStep.timeScaleReading = (int)row["TimeScaleReading"];
				actionStep.softingStart = (bool)row["SoftingStart"];
				actionStep.softingFinish = (bool)row["SoftingFinish"];
				actionStep.smothStart	= (bool)row["SmothStart"];
				actionStep.smothFinish	= (bool)row["SmothFinish"];
				actionStep.softTf = (float)row["SoftTf"];
				actionStep.softTfm = (float)row["SoftTfm"];
				actionStep.softTr = (float)row["SoftTr"];
				actionStep.softTrm = (float)row["SoftTrm"];
				actionStep.randomSet = (bool)row["RandomSet"];
				actionStep.maxRandomDrops = (int)row["MaxRandomDrops"];
				actionStep.randomMaxWeight = (float)row["RandomMaxWeight"];

				ArrayList dropArrayList = new ArrayList();
				actionStep.drops = dropArrayList;

				// the rows in the dropsTable are expected to be arranged in step order
				for(int j=dropsRowCounter; j<dropsTable.Rows.Count; j++)
				{
					row	= dropsTable.Rows[j];
					// Example with StepIDs 0, 0, 2 and three steps: step 0 takes rows 0 and 1 and
					// stops at row 2 with the cursor at 2; step 1 sees StepID 2, takes nothing and
					// leaves the cursor at 2; step 2 takes row 2.
					if((int)row["StepID"] == i)
					{
						// The drop position is stored in 0..1 pond coordinates, which Drop later
						// multiplies by WATER_SIZE.
						WaterActionStep.WaterDrop oneDrop = new WaterActionStep.WaterDrop(new Vector2((float)row["X"], (float)row["Y"]),
							(bool)row["isDropDown"], (float)row["dropWeight"]);

						dropArrayList.Add(oneDrop);
					}
					else
					{
						dropsRowCounter = j;
						break;
					}
				}

				actionStep.parent.steps.Add(actionStep);
			}

			waterCharacterSpecialDataSet.Dispose();
		}

		/// <summary>
		/// Builds the XML for the character's current water settings and for every step of its
		/// current bone action. Drop rows get a StepID equal to the step's list position, which is
		/// how SetSpecialAnimationData reattaches them, and a step whose drops list is null writes
		/// no drop rows. The returned stream is left at its end.
		/// </summary>
		private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
		{
			WaterCharacter		character	= (WaterCharacter)characterIn;
			WaterCharacterAnimation	action		= (WaterCharacterAnimation)character.boneAction;

			DataSet		waterCharacterSpecialDataSet = GenerateAnimationSepecialDataSet(character.TypeName);

			DataTable	mainTable	= waterCharacterSpecialDataSet.Tables["Animation"];
			DataTable	stepTable	= waterCharacterSpecialDataSet.Tables["WaterStepTable"];
			DataTable	dropsTable	= waterCharacterSpecialDataSet.Tables["WaterDrops"];

			DataRow		row	= mainTable.NewRow();
			mainTable.Rows.Add(row);
			// The main row is filled from the character's fields, not from the cast action, and
			// Thickness is written in its 0..1 ratio form.
			row["isRoundPond"] = character.isRoundPond;
			row["isFlatBottom"] = character.isFlatBottom;
			row["showFloor"] = character.showFloor;
			row["showSky"] = character.showSky;
			row["showCaustic"] = character.showCaustic;
			row["thickness"] = character.Thickness;
			row["floorVisibility"] = character.floorVisibility;
			row["skyVisibility"] = character.skyVisibility;
			row["standardSecondsPerTimeScale"] = character.standardSecondsPerTimeScale;

			// Step order here defines the StepID values, so reordering steps before saving
			// reassigns their drops by position.
			for(int i=0; i<character.boneAction.additionalAction.steps.Count; i++)
			{
				WaterActionStep	actionStep	= (WaterActionStep)character.boneAction.additionalAction.steps[i];
				row	= stepTable.NewRow();
				stepTable.Rows.Add(row);
				row["TimeScaleReading"] = actionStep.timeScaleReading;
				row["SoftingStart"] = actionStep.softingStart;
				row["SoftingFinish"] = actionStep.softingFinish;
				row["SmothStart"] = actionStep.smothStart;
				row["SmothFinish"] = actionStep.smothFinish;
				row["SoftTf"] = actionStep.softTf;
				row["SoftTfm"] = actionStep.softTfm;
				row["SoftTr"] = actionStep.softTr;
				row["SoftTrm"] = actionStep.softTrm;
				row["RandomSet"] = actionStep.randomSet;
				row["MaxRandomDrops"] = actionStep.maxRandomDrops;
				row["RandomMaxWeight"] = actionStep.randomMaxWeight;

				if(actionStep.drops != null)
				{
					foreach(WaterActionStep.WaterDrop drop in actionStep.drops)
					{
						row = dropsTable.NewRow();
						dropsTable.Rows.Add(row);
						row["StepID"] = i;
						row["X"] = drop.position.X;
						row["Y"] = drop.position.Y;
						row["IsDropDown"] = drop.isDropDown;
						row["DropWeight"] = drop.dropWeight;
					}
				}
			}

			MemoryStream ms = new MemoryStream();
			waterCharacterSpecialDataSet.WriteXml(ms, XmlWriteMode.IgnoreSchema);

			return ms;
		}

		/// <summary>
		/// Schema for the animation XML. The three table names are the element names the reader
		/// looks up, and the StepID column links each drop to a step by position.
		/// </summary>
		private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
		{
			// first, prepare data tables
			DataSet waterCharacterSpecialSet = new DataSet(characterTypeName);

			DataTable mainTable	= new DataTable("Animation");
			DataTable stepTable	= new DataTable("WaterStepTable");
			DataTable dropsTable	= new DataTable("WaterDrops");

			waterCharacterSpecialSet.Tables.Add(mainTable);
			waterCharacterSpecialSet.Tables.Add(stepTable);
			waterCharacterSpecialSet.Tables.Add(dropsTable);

			mainTable.Columns.Add(new DataColumn("isRoundPond", typeof(bool)));
			mainTable.Columns.Add(new DataColumn("isFlatBottom", typeof(bool)));
			mainTable.Columns.Add(new DataColumn("showFloor", typeof(bool)));
			mainTable.Columns.Add(new DataColumn("showSky", typeof(bool)));
			mainTable.Columns.Add(new DataColumn("showCaustic", typeof(bool)));
			mainTable.Columns.Add(new DataColumn("thickness", typeof(float)));
			mainTable.Columns.Add(new DataColumn("floorVisibility", typeof(float)));
			mainTable.Columns.Add(new DataColumn("skyVisibility", typeof(float)));
			mainTable.Columns.Add(new DataColumn("standardSecondsPerTimeScale", typeof(float)));

			stepTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
			stepTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
			stepTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
			stepTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
			stepTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
			stepTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
			stepTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
			stepTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
			stepTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));
			stepTable.Columns.Add(new DataColumn("RandomSet", typeof(bool)));
			stepTable.Columns.Add(new DataColumn("MaxRandomDrops", typeof(int)));
			stepTable.Columns.Add(new DataColumn("RandomMaxWeight", typeof(float)));

			dropsTable.Columns.Add(new DataColumn("StepID", typeof(int)));
			dropsTable.Columns.Add(new DataColumn("X", typeof(float)));
			dropsTable.Columns.Add(new DataColumn("Y", typeof(float)));
			dropsTable.Columns.Add(new DataColumn("IsDropDown", typeof(bool)));
			dropsTable.Columns.Add(new DataColumn("DropWeight", typeof(float)));

			return waterCharacterSpecialSet;
		}
		#endregion Animation Special Data Methods

		#region Application Defined
		/// <summary>
		/// Length of one simulation step in seconds at minimum thickness. UpdateWaterSurface
		/// multiplies it by thickness and by the ratio of the action's seconds per time-scale unit
		/// to standardSecondsPerTimeScale.
		/// </summary>
		private float idealFrameTime = (float)1 / 13;

		/// <summary>
		/// Exposes thickness as a 0..1 ratio between minThickness and maxThickness. The setter maps
		/// the ratio linearly onto thickness, damper and refraction: with the defaults, 0.5 gives
		/// thickness 2, damper 0.99 + (1 * -0.69 / 2) = 0.645 and refraction 1.333 + 2.667 * 0.5 ≈
		/// 2.67. Thicker water therefore takes longer steps in UpdateWaterSurface and is damped
		/// harder. Values outside 0..1 are not clamped.
		/// </summary>
		public	float	Thickness
		{
			get { return (thickness - minThickness) / (maxThickness - minThickness); }
			set
			{
				float minRatio = 0.99f;
				float maxRatio = 0.3f;

				thickness = minThickness + (maxThickness - minThickness) * value;

				damper = ((thickness - minThickness) * (maxRatio - minRatio) / (maxThickness - minThickness)) + minRatio;
				refrection = minRefrection + (maxRefrection - minRefrection) * value;

				// The refraction table is static, so this call replaces the table for every
				// instance with one built from this instance's refraction index.
				SetRefrectionTable();
			}
		}

		private float WATER_DEPTH	= 20.0f;
		/// <summary>
		/// WATER_SHIFT turns a row offset back into a row number (idx3 &gt;&gt; WATER_SHIFT). That
		/// holds when WATER_SIZE equals 1 &lt;&lt; WATER_SHIFT, which is 64 for the value 6.
		/// </summary>
		private int WATER_SHIFT		= 6;
		private float waterSphereRadius = 35.0f;
		private uint WATER_CAUSTICS_SIZE = 128;

		/// <summary>
		/// ARGB tint for the colour pass; a value of zero skips that pass in RenderWater.
		/// </summary>
		private uint	waterDiffuse = 0;
		public	bool	isRoundPond = false;

		/// <summary>
		/// Heights are clamped to plus or minus this value, and damping applies only to velocities
		/// beyond 2 percent of it, which is 0.01 by default.
		/// </summary>
		private float maxRippleHeight	= 0.5f;
		private float damper			= 0.99f; // Damping parameter

		private float thickness			= 1.0f; // y direction
		private float maxThickness		= 3.0f;
		private float minThickness		= 1.0f;

		/// <summary>
		/// Refractive index range used by the Thickness setter, 1.333 at the thinnest setting.
		/// </summary>
		private float minRefrection		= 1.333f; // x,z direction
		private float maxRefrection		= 4.0f; // x,z direction
		private float refrection		= 1.333f; // x,z direction

		public	bool	isFlatBottom = false;
		/// <summary>
		/// In UpdateWater, negative floorVisibility and skyVisibility scale the vertex alpha toward
		/// zero and positive values blend it toward fully opaque. At -0.98 or below, RenderWater
		/// skips that layer's pass.
		/// </summary>
		public	float	floorVisibility = 0.3f;
		public	float	skyVisibility = 0.0f;
		public	bool	showFloor = true;
		public	bool	showSky = true;
		public	bool	showCaustic = true;

		/// <summary>
		/// Sky reflection alpha runs from minReflectionEffect when looking straight along the
		/// normal to maxReflectionEffect at grazing views. The sky is a plane skyHeight above the
		/// surface whose texture spans plus or minus skyHalfSize.
		/// </summary>
		private float minReflectionEffect = 0.05f;
		private float maxReflectionEffect = 1.0f;
		private float skyHeight			= 500.0f;
		private float skyHalfSize		= 500.0f;

		/// <summary>
		/// Added to B * B in the ray equation when the bottom is flat, giving a fixed positive
		/// discriminant in place of the bowl's sphere term.
		/// </summary>
		private float flatFloorDepth	= 1500.0f;

		#endregion

		/// <summary>
		/// Seconds per time-scale unit at which the ripples run at their designed pace. When the
		/// action's secondsPerTimeScale equals this value, a step lasts thickness / 13 seconds.
		/// </summary>
		public	float	standardSecondsPerTimeScale = 0.1f;

		public WaterCharacter()
		{
		}

		/// <summary>
		/// The instance overrides forward to the static workers above, passing this as the
		/// character.
		/// </summary>
		public override MemoryStream GetSkinSpecificData()
		{
			return WaterCharacter.GetSkinSpecificData(this);
		}
		public override void SetSkinSpecificData(MemoryStream st)
		{
			WaterCharacter.SetSkinSpecificData(this, st);
		}

		/// <summary>
		/// Animations created for water carry the water settings and a WaterAction step container.
		/// </summary>
		public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
		{
			return new WaterCharacterAnimation(this, boneActionType, scale);
		}

		public override MemoryStream GetAnimationSepecialDataSetStream()
		{
			return WaterCharacter.GetAnimationSepecialDataSetStream(this);
		}

		public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction,
			out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
		{
			WaterCharacter.SetSpecialAnimationData(this, st, boneAction,
				out txUser, out txCharacterGuid, out txMeshGuid);
		}

		#region Initializing
		/// <summary>
		/// Registers the device and builds the shared effect only for a device not seen before,
		/// then defers to the base initialisation.
		/// </summary>
		public override bool InitializeCharacter(Device device)
		{
			if(WaterCharacter.GetDeviceIndex(device) == -1)
			{
				SetStaticProperties(device);
			}

			return base.InitializeCharacter(device);
		}

		/// <summary>
		/// Fills the shared 512-entry table, indexed by 256 plus a rounded dot(view, normal) * 255.
		/// For entry 256 + i, r = i / 256 is the cosine of the incidence angle, and s1 and s2 are
		/// the sines before and after Snell's law with index refrection. fRefract = s1 / s2 * c2 -
		/// r and fRefractNorm = -s2 / s1 = -1 / refrection, so UpdateWater forms the refracted
		/// direction as (normal * fRefract + dir) * fRefractNorm without per-vertex trigonometry.
		/// </summary>
		private void SetRefrectionTable()
		{
			WATER_REFRACT[] RefrectionTable = new WATER_REFRACT[512];
			WaterCharacter.RefrectionTable = RefrectionTable;
			for(UInt32 i=0; i<256; i++)
			{
				float	r = (float)i / 256.0f;
				float	sita1 = (float)Math.Acos(r);
				float	s1 = (float)Math.Sin(sita1);
				float	s2 = s1 / refrection;
				float	sita2 = (float)Math.Asin(s2);
				float	c2 = (float)Math.Cos(sita2);
			
				RefrectionTable[256 + i].fRefract = s1 / s2 * c2 - r;
				RefrectionTable[256 + i].fRefractNorm = -s2 / s1;

				// Alpha follows the cube of (255 - i), shifted down 16 bits and quartered. i = 0
				// gives 16581375 >> 16 = 253 and then 253 * 0.25 + 0.5, so 63; i = 128 gives
				// 2048383 >> 16 = 31 and then 8; i = 255 gives 0.
				uint	a = (255-i) * (255-i) * (255-i);
				a <<= 8;
				a >>= 24;
				a = (uint)((float)a * 0.25f + 0.5f);
				if(255 < a) a = 255;

				RefrectionTable[256 + i].alphaValue = a;
				// Entries 0..255, which negative dot products would reach, are all set from entry
				// 256, so every one of them holds the r = 0 values.
				RefrectionTable[i] = RefrectionTable[256];
			}
		}
		#endregion Initializing

		#region Clone
		/// <summary>
		/// Copies the grid dimensions, geometry, look and explosion state field by field, sharing
		/// the texture objects. It then gives the copy a zeroed surface array and runs
		/// RestoreDeviceObjects so that the copy owns its own device buffers; the shared textures
		/// are why Dispose looks for other instances before releasing them.
		/// </summary>
		public	override Character Clone()
		{
			WaterCharacter cloneCharacter = new WaterCharacter();

			cloneCharacter.texture = this.texture;
			cloneCharacter.textureSky = this.textureSky;

			cloneCharacter.explodeSpinSpeed = explodeSpinSpeed;
			cloneCharacter.explodeSpinDir = explodeSpinDir;
			cloneCharacter.explodeInfluenceDir = explodeInfluenceDir;
			cloneCharacter.explodeMatrice = explodeMatrice;
			cloneCharacter.explodeInfluenceCenter = explodeInfluenceCenter;
			cloneCharacter.explosionSize = explosionSize;

			cloneCharacter.WATER_DEPTH = WATER_DEPTH;
			cloneCharacter.WATER_SHIFT = WATER_SHIFT;
			cloneCharacter.WATER_SIZE = WATER_SIZE;
			cloneCharacter.WATER_AREA = WATER_AREA;
			cloneCharacter.WATER_MASK = WATER_MASK;
			cloneCharacter.WATER_SPHERE_HEIGHT = WATER_SPHERE_HEIGHT;
			cloneCharacter.WATER_SPHERE_RADIUS2 = WATER_SPHERE_RADIUS2;
			cloneCharacter.waterSphereRadius = waterSphereRadius;
			cloneCharacter.waterSphereCenter = waterSphereCenter;
			cloneCharacter.WATER_CAUSTICS_SIZE = WATER_CAUSTICS_SIZE;

			cloneCharacter.m_fSize = m_fSize;
			cloneCharacter.m_fDepth = m_fDepth;
			cloneCharacter.m_fScaleTex = m_fScaleTex;
			cloneCharacter.pondRadius = pondRadius;

			cloneCharacter.m_uIndices = m_uIndices;
			cloneCharacter.m_uVertices = m_uVertices;

			cloneCharacter.waterDiffuse = waterDiffuse;
			cloneCharacter.isBrighten = isBrighten;
			cloneCharacter.isRoundPond = isRoundPond;

			cloneCharacter.maxRippleHeight = maxRippleHeight;
			cloneCharacter.damper = damper;
			cloneCharacter.thickness = thickness;
			cloneCharacter.maxThickness = maxThickness;
			cloneCharacter.minThickness = minThickness;
			cloneCharacter.isFlatBottom = isFlatBottom;
			cloneCharacter.floorVisibility = floorVisibility;
			cloneCharacter.skyVisibility = skyVisibility;
			cloneCharacter.showFloor = showFloor;
			cloneCharacter.showSky = showSky;
			cloneCharacter.showCaustic = showCaustic;

			cloneCharacter.minReflectionEffect	= minReflectionEffect;
			cloneCharacter.maxReflectionEffect	= maxReflectionEffect;
			cloneCharacter.skyHeight			= skyHeight;
			cloneCharacter.skyHalfSize			= skyHalfSize;
			cloneCharacter.reflectionAngleRatio = reflectionAngleRatio;

			cloneCharacter.idealFrameTime			= idealFrameTime;
			cloneCharacter.standardSecondsPerTimeScale = standardSecondsPerTimeScale;

			cloneCharacter.material = material;

			cloneCharacter.originalMaterial = this.originalMaterial;
			// A fresh zeroed WATER_SURFACE array, so the clone starts with still water whatever
			// the source's ripples.
			cloneCharacter.m_pSurface = new WATER_SURFACE[this.WATER_AREA];

			cloneCharacter = (WaterCharacter)base.Clone(cloneCharacter);

			// The null arguments do no harm because RestoreDeviceObjects reads only fields. It
			// also re-applies Thickness, which sets damper and rebuilds the shared table.
			cloneCharacter.RestoreDeviceObjects(null, null);

			return cloneCharacter;
		}
		#endregion Clone

		/// <summary>
		/// Takes over the floor and sky textures by reference from the other water character; the
		/// cast throws if that character is not water.
		/// </summary>
		public override void ChangeCharacterSkin(Character characterWithNewSkin)
		{
			this.texture = ((WaterCharacter)characterWithNewSkin).texture;
			this.textureSky = ((WaterCharacter)characterWithNewSkin).textureSky;

			base.ChangeCharacterSkin(characterWithNewSkin);
		}

		#region Device Objects
		/// <summary>
		/// Recreates every device resource sized by the grid: m_uIndices shorts for the spiral
		/// strip, m_uVertices vertices for each of the colour, sky, floor and caustic layers, and a
		/// WATER_CAUSTICS_SIZE square render target with its RenderToSurface helper. It first
		/// re-assigns Thickness to itself, so damper and the refraction table are rebuilt from the
		/// stored thickness.
		/// </summary>
		protected override void RestoreDeviceObjects(object sender, EventArgs e)
		{
			// Using short indices for the water grid, each vertex is referenced from
			// the surrounding triangles. For good performence, this is better to
			// calculate water moving direction using its normal.
			Thickness = this.Thickness;

			// lateral square
			if(vb != null) vb.Dispose();

			// Quad used by RenderImage. CreateVB is called directly once because the Created
			// handler is attached only after the buffer already exists.
			vb = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured), 4, device, 
				Usage.WriteOnly, CustomVertex.PositionColoredTextured.Format, Pool.Default);
			vb.Created += new EventHandler(this.CreateVB);
			CreateVB(vb, null);
			
			DisplayMode	displayMode;

			displayMode = device.DisplayMode;

			// Create the render targets
			if(m_pCausticTex != null) m_pCausticTex.Dispose();
			// The render target uses the display-mode format, so the caustic scene can be drawn
			// into it and then sampled as tCAU by the water effect.
			m_pCausticTex = new Texture(device, (int)WATER_CAUSTICS_SIZE, (int)WATER_CAUSTICS_SIZE,
				1, Usage.RenderTarget, displayMode.Format, Pool.Default);

			if(m_pCausticSurf != null) m_pCausticSurf.Dispose();
			// The level 0 surface is the target that RenderToSurface draws into, and its size and
			// format configure the helper below.
			m_pCausticSurf = m_pCausticTex.GetSurfaceLevel(0);

			SurfaceDescription desc = m_pCausticSurf.Description;

			if(m_pRenderToSurface != null) m_pRenderToSurface.Dispose();
			m_pRenderToSurface = new RenderToSurface(device, desc.Width, desc.Height, desc.Format, true, DepthFormat.D16);

			if(m_pibIndices != null) m_pibIndices.Dispose();
			// Indices are 16-bit, so vertex numbers above 32767 cannot be expressed by the short
			// casts in OnIndexBufferCreated.
			m_pibIndices = new IndexBuffer(typeof(short), (int)m_uIndices, device, Usage.WriteOnly | Usage.Dynamic, Pool.Default);

			// Hooked to Created so the spiral layout is written again whenever the default-pool
			// buffer is recreated; the direct call covers the first fill.
			m_pibIndices.Created += new EventHandler(this.OnIndexBufferCreated);
			OnIndexBufferCreated(m_pibIndices, null);

			// We need different vertex buffers for different vertex structures
			// Color
			vbWaterColor = new VertexBuffer(typeof(WATERColor_VERTEX), (int)m_uVertices, device,
				0, WATERColor_VERTEX.Format, Pool.Managed);

			// Sky
			vbWaterSky = new VertexBuffer(typeof(WATERSky_VERTEX), (int)m_uVertices, device, 0,
				WATERSky_VERTEX.Format, Pool.Managed);
			
			// Dynamic water
			if(m_pvbVertices != null) m_pvbVertices.Dispose();
			// Managed-pool buffers are refilled by UpdateWater from the CPU arrays on every
			// refresh.
			m_pvbVertices = new VertexBuffer(typeof(WATER_VERTEX), (int)m_uVertices, device, 0,
				WATER_VERTEX.Format, Pool.Managed);

			// Dynamic caustics
			if(m_pvbCaustics != null) m_pvbCaustics.Dispose();
			m_pvbCaustics = new VertexBuffer(typeof(CAUSTICS_VERTEX), (int)m_uVertices, device, 0,
				CAUSTICS_VERTEX.Format, Pool.Managed);
		}

		/// <summary>
		/// Writes a single triangle strip that walks the grid as an inward spiral. Each ring emits
		/// index pairs along four legs (right, down, left, up), pairing the walking vertex with its
		/// neighbour one step toward the inside, and the ring size drops by 2 each time. With
		/// WATER_SIZE 4, the outer ring emits 4 + 3 + 3 + 2 = 12 pairs and the inner ring 2 + 1 + 1
		/// + 0 = 4, 32 indices in all.
		/// </summary>
		private void OnIndexBufferCreated(object sender, EventArgs e)
		{
			IndexBuffer	ibIndices = (IndexBuffer)sender;

			uint	base_idx;
			uint	base_col;
			uint	row;
			uint	col;
			int	idx;

			// Set up square layout
			short[] pIndices = (short[])ibIndices.Lock(0, LockFlags.Discard);
			
			base_idx	= 0;
			base_col	= 0;
			idx			= 0;

			// Row is unsigned and counts down by 2, so the loop reaches zero only when WATER_SIZE
			// is even.
			for(row = WATER_SIZE; row != 0; row -= 2)
			{
				// Initial
				for(col = 0; col < row; ++col)
				{
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE);
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE + WATER_SIZE);

					++base_idx;
				}

				--base_idx;
				++base_col;

				for(col = 1; col < row; ++col)
				{
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE);
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE - 1);

					++base_col;
				}

				--base_col;
				--base_idx;

				for(col = 1; col < row; ++col)
				{
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE);
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE - WATER_SIZE);

					--base_idx;
				}

				++base_idx;
				--base_col;

				for(col = 2; col < row; ++col)
				{
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE);
					pIndices[idx++] = (short)(base_idx + base_col * WATER_SIZE + 1);

					--base_col;
				}

				++base_col;
				++base_idx;
			}

			for(int i=0; i<m_uIndices; i++)
			{
				// Any index past the last vertex becomes 0, which yields degenerate triangles
				// rather than a read beyond the vertex buffer.
				if(pIndices[i] >= m_uVertices) pIndices[i] = 0;
			}

			ibIndices.Unlock();
		}

		/// <summary>
		/// Fills the four-vertex strip for the imported-image quad: x from 0 to 100, y from -50 to
		/// 50, all white. u runs top to bottom and v runs right to left, so the texture lies a
		/// quarter turn from the quad's axes.
		/// </summary>
		private void CreateVB(object sender, EventArgs e)
		{
			float	WIDTH = 50.0f;
			float	HEIGHT = 50.0f;

			CustomVertex.PositionColoredTextured[]	v = new CustomVertex.PositionColoredTextured[4];

			int	color = unchecked((int)0xffffffff);

			v[0].SetPosition(new Vector3(0.0f * WIDTH, HEIGHT, 0.0f));
			v[0].Color = color;
			v[0].Tu = 0.0f;
			v[0].Tv = 1.0f;

			v[1].SetPosition(new Vector3(2.0f * WIDTH, HEIGHT, 0.0f));
			v[1].Color = color;
			v[1].Tu = 0.0f;
			v[1].Tv = 0.0f;

			v[2].SetPosition(new Vector3(0.0f * WIDTH, -HEIGHT, 0.0f));
			v[2].Color = color;
			v[2].Tu = 1.0f;
			v[2].Tv = 1.0f;

			v[3].SetPosition(new Vector3(2.0f * WIDTH, -HEIGHT, 0.0f));
			v[3].Color = color;
			v[3].Tu = 1.0f;
			v[3].Tv = 0.0f;

			vb.SetData(v, 0, 0);
		}
		#endregion Device Objects

		#region MoveWithMouse
		/// <summary>
		/// Every frame reports a fixed bone length of 50, whatever the mesh size.
		/// </summary>
		protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
		{
			return 50;
		}

		/// <summary>
		/// Every frame of the water object is marked as a bone frame.
		/// </summary>
		protected override void CheckIfFrameIsBoneFrame(FrameDerived frame)
		{
			frame.isBoneFrame = true;
		}
		#endregion

		#region ReflectLight
		/// <summary>
		/// A power of -1 restores the original material; otherwise the specular colour and
		/// sharpness go into the material that RenderWater uses.
		/// </summary>
		protected override void SetSpecular(Color specularColor, int specularPower)
		{
			if(specularPower == -1) ResetSpecular();
			else
			{
				material.Specular = specularColor;

				if(specularColor == Color.Empty)
					material.Specular = Color.Empty;

				material.SpecularSharpness = (float)specularPower;
			}
		}

		protected override void ResetSpecular()
		{
			material = originalMaterial;
		}
		#endregion

		#region Explosion
		/// <summary>
		/// Computes explodeMatrice, the object-space offset that UpdateWater and both render paths
		/// apply while explosionSize is non-zero. On initialisation it picks a spin speed in [0,
		/// 20) and random unit spin and push directions, falling back to the x axis for a zero
		/// vector. After that, the push direction follows the root frame's offset from the object
		/// origin whenever that offset is longer than 0.001.
		/// </summary>
		private void SetExplosion(bool initializing, float explosionSize, 
			float explosionGravity, float explosionTime, float downTime, bool isSwirling)
		{
			this.explosionSize = explosionSize;

			if(0.0f != explosionSize || initializing)
			{
				if(initializing)
				{
					this.explodeSpinSpeed = (float)this.random.NextDouble() * 20;

					float	xx, yy, zz;
					xx = (float)this.random.NextDouble() - 0.5f;
					yy = (float)this.random.NextDouble() - 0.5f;
					zz = (float)this.random.NextDouble() - 0.5f;
					Vector3	explodeSpinDir = new Vector3(xx, yy, zz);
					if(explodeSpinDir != Vector3.Empty) explodeSpinDir.Normalize();
					else explodeSpinDir = new Vector3(1.0f, 0.0f, 0.0f);

					this.explodeSpinDir = explodeSpinDir;


					xx = (float)this.random.NextDouble() - 0.5f;
					yy = (float)this.random.NextDouble() - 0.5f;
					zz = (float)this.random.NextDouble() - 0.5f;
					Vector3	explodeInfluenceDir = new Vector3(xx, yy, zz);
					if(explodeInfluenceDir != Vector3.Empty) explodeInfluenceDir.Normalize();
					else explodeInfluenceDir = new Vector3(1.0f, 0.0f, 0.0f);

					this.explodeInfluenceDir = explodeInfluenceDir;
				}
				// Root frame transform relative to the object's world matrix, which is the frame's
				// pose in object space; its transformed origin becomes the explosion centre.
				this.explodeMatrice = this.frameRoot.CombinedTransformationMatrix *
					Matrix.Invert(this.Matrix);
				this.explodeInfluenceCenter = Vector3.TransformCoordinate(Vector3.Empty, this.explodeMatrice);

				if(this.explodeInfluenceCenter.Length() > 0.001f)
				{
					this.explodeInfluenceDir = this.explodeInfluenceCenter;
					this.explodeInfluenceDir.Normalize();
				}

				if(this.explosionSize > 0)
				{
					// Pushes outward by explosionSize along the influence direction. Swirling
					// first rotates about the centre by explosionTime * explodeSpinSpeed radians,
					// composed as translate to the origin, rotate, translate back, then push.
					Matrix m = Matrix.Translation(explosionSize * this.explodeInfluenceDir);

					if(isSwirling)
					{
						m = Matrix.Translation(-this.explodeInfluenceCenter) 
							*
							Matrix.RotationAxis(this.explodeSpinDir, 
							explosionTime * this.explodeSpinSpeed)
							*
							Matrix.Translation(this.explodeInfluenceCenter)
							* m;							
					}


					if(explosionGravity > 0)
					{

						Vector3	down;

						down = new Vector3(0, -1, 0);

						// World down is brought into object space through the inverse world
						// matrix, so gravity pulls downward whatever the object's orientation.
						down = Vector3.TransformNormal(down, Matrix.Invert(Matrix));

						m = m * 
							Matrix.Translation(explosionGravity * downTime * down);

						// avoid going into the ground
						Vector3	checkPoint = Vector3.TransformCoordinate(Vector3.Empty, m * this.Matrix);
						// Ground height under the moved origin. If the origin ends up below it,
						// the matrix moves back against down by the depth; 3 units under the
						// ground adds a translation of -3 * down.
						PhisicalPoint info = this.graphicWindow.GroundHeightField(
							checkPoint.X, checkPoint.Y, checkPoint.Z);

						float heightFromE2G = checkPoint.Y - info.height;

						if(heightFromE2G < 0) m *= Matrix.Translation(heightFromE2G * down);
						

						this.explodeMatrice = m;
					}
					else
						this.explodeMatrice = m;

				}
			}
		}

		public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize,
			float explosionGravity, float explosionTime, float downTime, bool isSwirling)
		{ 
			base.SetMeshExplodeMatrices (initializing, maxExplosionSize, 
				explosionGravity, explosionTime, downTime, isSwirling);

			// The explosion distance scales with the object radius: maxExplosionSize 2 on a
			// radius-10 object pushes 20 units.
			float explosionSize = (maxExplosionSize * this.objectRadius);
			SetExplosion(initializing, explosionSize, explosionGravity, 
				explosionTime, downTime, isSwirling);
		}
		#endregion Explosion

		#region Drops
		/// <summary>
		/// Fires the drops of the step active at timeScaleReading once per entry into that step. It
		/// does so only when the current step differs from the one seen last time or when time has
		/// moved backwards. With randomSet, 1 + random.Next(maxRandomDrops) extra drops fall, so
		/// maxRandomDrops 3 gives 1 to 3 drops and 0 gives exactly 1.
		/// </summary>
		private void CreateDropsFromStepSetting(float timeScaleReading)
		{
			BaseStep	curStep;
			int		total;
			boneAction.additionalAction.GetCurrentStep(timeScaleReading, out curStep, out total);

			// animationTimeSave is updated in UpdateCharacterDetail only after this call, so here
			// it still holds the previous reading.
			if(curStep != this.additionalActionStepSave || timeScaleReading < this.animationTimeSave)
			{
				if(curStep != null)
				{
					WaterActionStep	waterCurStep = (WaterActionStep)curStep;

					foreach(WaterActionStep.WaterDrop drop in waterCurStep.drops)
					{
						CreateOneDropAtASpecifiedLocation(drop.position, drop.dropWeight, drop.isDropDown);
					}

					if(waterCurStep.randomSet)
					{
						int	maxDrops = 1 + random.Next(waterCurStep.maxRandomDrops);
						for(int i =0; i<maxDrops; i++)
						{
							CreateOneRandomDrop(waterCurStep.randomMaxWeight);
						}
					}
				}
			}

			// Saved even when null, so leaving all steps and then re-entering one fires it again.
			this.additionalActionStepSave = curStep;								

			return;	
		}

		/// <summary>
		/// Uniform position over the 0..1 pond square, a weight in [0, maxWeight), and an even
		/// chance of pushing down or lifting up.
		/// </summary>
		private void CreateOneRandomDrop(float maxWeight)
		{
			this.Drop((float)random.NextDouble(), (float)random.NextDouble(),
				(float)random.NextDouble() * maxWeight,
				((float)random.NextDouble() < 0.5f));
		}

		private void CreateOneDropAtASpecifiedLocation(Vector2 vDropPosition, float dropWeight, bool isDropDown)
		{
			this.Drop(vDropPosition.X, vDropPosition.Y, dropWeight, isDropDown);
		}

		/// <summary>
		/// Disturbs a 3x3 patch around the cell nearest (x, y) in 0..1 pond coordinates. The
		/// centre's fVelocity drops by half of maxRippleHeight * dropWeight, the edge neighbours'
		/// fVelocitySave by a quarter and the diagonals' by an eighth, and isDropDown false flips
		/// every sign. With maxRippleHeight 0.5 and weight 1, that is -0.25, -0.125 and -0.0625.
		/// </summary>
		private void Drop(float x, float y, float dropWeight, bool isDropDown)
		{
			// Rounds to the nearest cell: x = 0.5 on a 64-cell grid gives (int)32.5 = 32, while x
			// = 1 gives 64, which WATER_INDEX_WRAP folds to column 0.
			int	x1	= (int)(x * WATER_SIZE + 0.5f);
			int	y1	= (int)(y * WATER_SIZE + 0.5f);

			WATER_SURFACE[] POND = this.m_pSurface;

			POND[WATER_INDEX_WRAP(x1, y1)].fVelocity -= maxRippleHeight * 1.0f/2.0f * dropWeight *
				(isDropDown ? 1 : -1);	
			float	c = maxRippleHeight * 1.0f/4.0f * dropWeight * (isDropDown ? 1 : -1);
			POND[WATER_INDEX_WRAP(x1 - 1, y1)].fVelocitySave -= c;	
			POND[WATER_INDEX_WRAP(x1 + 1, y1)].fVelocitySave -= c;	
			POND[WATER_INDEX_WRAP(x1, y1 - 1)].fVelocitySave -= c;	
			POND[WATER_INDEX_WRAP(x1, y1 + 1)].fVelocitySave -= c;	
			float d = maxRippleHeight * 1.0f/8.0f * dropWeight * (isDropDown ? 1 : -1);
			POND[WATER_INDEX_WRAP(x1 - 1, y1 - 1)].fVelocitySave -= d;	
			POND[WATER_INDEX_WRAP(x1 + 1, y1 + 1)].fVelocitySave -= d;	
			POND[WATER_INDEX_WRAP(x1 + 1, y1 - 1)].fVelocitySave -= d;
			POND[WATER_INDEX_WRAP(x1 - 1, y1 + 1)].fVelocitySave -= d;
		}

		/// <summary>
		/// Maps a cell coordinate to a row-major index into m_pSurface, y * WATER_SIZE + x.
		/// Negative coordinates clamp to 0 and coordinates at or past WATER_SIZE wrap by modulo, so
		/// both x = -1 and x = WATER_SIZE give column 0.
		/// </summary>
		private int WATER_INDEX_WRAP(int x, int y)
		{
			x = x < 0 ? 0 : x;
			y = y < 0 ? 0 : y;
			x = x % (int)WATER_SIZE;
			y = y % (int)WATER_SIZE;
			return y * (int)WATER_SIZE + x;
		}
		#endregion Drops

		#region NativeFormats
		/// <summary>
		/// One row of the shared refraction table, holding the precomputed Snell terms and floor
		/// alpha for one quantised view angle.
		/// </summary>
		private struct WATER_REFRACT
		{
			public	float	fRefract;		// relative refraction from normal
			public	float	fRefractNorm;	// decide how much it moves
			public	uint	alphaValue;		// how many light it reflects
		}

		/// <summary>
		/// The Save fields hold the last committed simulation state and are the only inputs to the
		/// neighbour averaging. fHeight and fVelocity hold what is drawn this frame, which may
		/// include an uncommitted fractional step.
		/// </summary>
		private struct WATER_SURFACE
		{
			public	float	fHeight;		// height
			public	float	fVelocity;		// velocity
			public	float	fVelocitySave;	// saved velocity for next frame
			public	float	fHeightSave;	// saved height for next frame
		}

		/// <summary>
		/// The field order must match the flexible vertex format order: position, normal, then
		/// diffuse. The same holds for the other vertex structs below.
		/// </summary>
		private struct WATERColor_VERTEX
		{
			public	Vector3 pos;          // vertex position
			public	Vector3 normal;       // vertex normal
			public	uint color;			  // pos color

			public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
		}

		private struct WATERSky_VERTEX
		{
			public	Vector3 pos;          // vertex position
			public	Vector3 normal;       // vertex normal
			public	uint color;			  // pos color
			public	float tu;              // uv for texture
			public	float tv;
        
			public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse | VertexFormats.Texture1;
		}

		private struct WATER_VERTEX
		{
			public Vector3	m_vecPos;      // vertex position
			public Vector3	m_vecNormal;   // vertex normal
			public UInt32	m_dwDiffuse;   // vertex diffuse
			public Vector2	m_vecTex;      // texture coords

			// Vertex format
			public static readonly VertexFormats Format = VertexFormats.Position | 
				VertexFormats.Normal | VertexFormats.Diffuse | VertexFormats.Texture1;
		}

		// vertex of a square area to be filled
		private	struct CAUSTICS_VERTEX
		{
			public Vector3 m_vecPos;     // vertex position
			public UInt32  m_dwDiffuse;  // vertex diffuse
			public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
		}
		#endregion NativeFormats

		#region NativeFields
		private VertexBuffer vb;
		private Texture texture;
		private Texture textureSky;
		public	byte[]	textureFileBytes;
		public	byte[]	textureFileBytesSky;

		/// <summary>
		/// The step whose drops fired last and the previous time reading. Together they let
		/// CreateDropsFromStepSetting tell when a step has just been entered or time has rewound.
		/// </summary>
		private BaseStep additionalActionStepSave;
		private float animationTimeSave;
		/// <summary>
		/// The last clamped simulation advance, reused when the elapsed time comes in negative, and
		/// the fraction of a full step not yet committed to the grid.
		/// </summary>
		private float timeAdvancedSave;
		private float accumulatedAdvancedTime;
		/// <summary>
		/// Set while GeneratingDropsDesignView drives UpdateWater, so that UpdateViewRelatedStatus
		/// does not refresh the grid in between.
		/// </summary>
		public	bool	isGeneratingStepDropsForDesignView;

		/// <summary>
		/// Explosion state built by SetExplosion and copied by Clone. explodeMatrice is in object
		/// space and is placed between the inverse and the forward world matrix when drawing.
		/// </summary>
		public	float	explodeSpinSpeed;
		public	Vector3	explodeSpinDir;
		public	Vector3	explodeInfluenceDir;
		public	Matrix	explodeMatrice;
		public	Vector3	explodeInfluenceCenter;
		protected float	explosionSize;

		/// <summary>
		/// Grid side length, cell count and index mask. The masked loops stay aligned with
		/// row-major indices only when WATER_AREA = WATER_SIZE * WATER_SIZE and WATER_MASK =
		/// WATER_SIZE - 1, with WATER_SIZE a power of two.
		/// </summary>
		private uint	WATER_SIZE;
		private uint	WATER_AREA;
		private uint	WATER_MASK;

		/// <summary>
		/// Row-major height grid with WATER_AREA entries.
		/// </summary>
		private	WATER_SURFACE[] m_pSurface;
		/// <summary>
		/// Static and shared by all water instances; it is rebuilt by whichever instance last set
		/// Thickness.
		/// </summary>
		private	static WATER_REFRACT[]	RefrectionTable;
		private IndexBuffer m_pibIndices;       // cube indices
		private VertexBuffer vbWaterColor;			// non-textured (color)
		private VertexBuffer vbWaterSky;				// using environmental reflection (color + texture)
		private VertexBuffer m_pvbVertices;     // dynamic water
		private VertexBuffer m_pvbCaustics;     // caustics
		/// <summary>
		/// Texture landed the caustics
		/// </summary>
		private Texture m_pCausticTex;
		private Surface m_pCausticSurf;
		private	RenderToSurface	m_pRenderToSurface;

		/// <summary>
		/// Caustic brightness for each quantised cell area; indices past its 32 entries map to
		/// black.
		/// </summary>
		private	static ulong[] CausticTable;
		/// <summary>
		/// The effect and its technique handles are fetched lazily in RenderWater. m_pEffect is
		/// reset to null when setting a parameter fails, so the next render fetches it again.
		/// </summary>
		private	Effect m_pEffect;
		private	EffectHandle effectHandleT0;
		private	EffectHandle effectHandleT1;
		private	EffectHandle effectHandleT2;
		private	EffectHandle effectHandleT3;
		private	EffectHandle effectHandleT4;
		private	EffectHandle effectHandleT5;
		private static EffectContainer effectContainer;
		private static ArrayList devices;

		/// <summary>
		/// Switches the colour pass to additive blending.
		/// </summary>
		private	bool	isBrighten;

		/// <summary>
		/// The bowl sphere is centred at (0, WATER_SPHERE_HEIGHT, 0) in object space with squared
		/// radius WATER_SPHERE_RADIUS2. The round-pond cell mask and the floor ray tests both use
		/// it.
		/// </summary>
		private float	WATER_SPHERE_HEIGHT;
		private	float	WATER_SPHERE_RADIUS2;
		private	Vector3	waterSphereCenter;

		/// Size of face of the water square area
		private float	m_fSize;	
		/// Depth of water
		private float	m_fDepth;
		/// <summary>
		/// m_fScaleTex maps object-space floor hit positions to texture coordinates around 0.5.
		/// reflectionAngleRatio scales the reflected ray's angle from vertical before the sky
		/// lookup.
		/// </summary>
		private float	m_fScaleTex;
		private float	reflectionAngleRatio;
		/// pond radius (masking out corners)
		private float	pondRadius;			

		/// <summary>
		/// Counts used to size and draw the buffers; every strip draw covers m_uIndices - 2
		/// triangles.
		/// </summary>
		private uint	m_uIndices;
		private uint	m_uVertices;

		private	Material	material;
		private	Material	originalMaterial;

		/// <summary>
		/// CPU copies of the four vertex layers. They are allocated on first use in UpdateWater and
		/// copied into the device buffers after each rebuild.
		/// </summary>
		private	WATERColor_VERTEX[]		colorVerts;
		private	WATERSky_VERTEX[]		skyVerts;
		private	WATER_VERTEX[]			pVertices;
		private	CAUSTICS_VERTEX[]		pCausticVertices;
		#endregion NativeFields

		#region Water Surface
		/// <summary>
		/// Stores the tint as packed ARGB. A colour whose ARGB value is 0, transparent black, turns
		/// the colour pass off.
		/// </summary>
		public void SetColor(Color waterColor, bool isBrighten)
		{
			this.isBrighten = isBrighten;

			waterDiffuse = (uint)waterColor.ToArgb();
		}

		/// <summary>
		/// Refreshes the vertices for the current view without advancing the ripples, because the
		/// eye position changes the refraction, the reflection and the alpha of every vertex.
		/// </summary>
		public override void UpdateViewRelatedStatus(float timeScaleReading)
		{
			base.UpdateViewRelatedStatus(timeScaleReading);

			if(!this.isGeneratingStepDropsForDesignView)
			{
				UpdateWater(0.0f, false, false);
			}
		}

		/// <summary>
		/// One simulation step over the whole grid in two passes. The first pass computes each
		/// cell's velocity only from Save fields, so the result does not depend on visit order. The
		/// second adds velocity to height, clamps it and, when updateBaseHeight is true, commits
		/// the result to the Save fields; with false, the step is a preview that the next call
		/// starts over from.
		/// </summary>
		private void UpdateWaterSurfaceHeight(float timeAdvanced, bool forResetting, bool updateBaseHeight)
		{
			uint	idx;
			uint	idx0;
			uint	idx1;
			uint	idx2;
			uint	idx3;

			int		cnt = 0;

			// idx3 is the current row's offset, idx2 the previous row's (starting at the last row
			// and wrapping) and nextIdx3 the next row's. idx0, idx1 and idx are the current,
			// previous and next column with the same wrap, and cnt stays equal to idx0 + idx3.
			idx2 = WATER_AREA - WATER_SIZE;
			idx3 = 0;
			uint nextIdx3 = WATER_SIZE;
			do
			{
				idx1 = WATER_SIZE - 1;
				idx0 = 0;
				idx  = 1;

				do
				{
					// resetting
					if (forResetting)
					{
						m_pSurface[cnt].fHeight		= 0;
						m_pSurface[cnt].fVelocity	= 0;
						m_pSurface[cnt].fHeightSave	= 0;
						m_pSurface[cnt].fVelocitySave = 0;
					}

					// dynamic updating
					else
					{
						// Cell position relative to the grid centre in cell units: with 64
						// columns, column 10 of row 40 gives pX = -22 and pZ = 8.
						float pX = (float)idx0 - (WATER_SIZE >> 1);
						float pZ = (float)(idx3 >> WATER_SHIFT) - (WATER_SIZE >> 1);
						float	tmp;
		
						// In a round pond, cells outside the circle are held still; in a square
						// pond, the outermost ring of cells is held still, which gives the edges
						// fixed heights of zero.
						if (isRoundPond &&
							pX * pX + pZ * pZ >= WATER_SPHERE_RADIUS2 - WATER_SPHERE_HEIGHT * WATER_SPHERE_HEIGHT)
						{
							tmp = 0;
							m_pSurface[cnt].fHeight		= 0;
							m_pSurface[cnt].fVelocity	= 0;
							m_pSurface[cnt].fHeightSave	= 0;
						}
						else if (!isRoundPond && (idx0 == 0 || idx0 == WATER_SIZE - 1 ||
							idx3 == 0 || idx3 == WATER_AREA - WATER_SIZE))
						{
							tmp = 0;
							m_pSurface[cnt].fHeight		= 0;
							m_pSurface[cnt].fVelocity	= 0;
							m_pSurface[cnt].fHeightSave	= 0;
						}
						else
						{
							// Weighted average of the eight neighbours: four diagonals at 1/12 and
							// four edges at 1/6 sum to a total weight of 1. idx1 and idx are the
							// left and right columns, and idx2 and nextIdx3 are the rows above and
							// below.
							tmp = (m_pSurface[idx1 + idx2].fHeightSave + m_pSurface[idx  + idx2].fHeightSave +
								m_pSurface[idx1 + nextIdx3].fHeightSave + m_pSurface[idx  + nextIdx3].fHeightSave) * 1/12.0f
								+ (m_pSurface[idx0 + idx2].fHeightSave + m_pSurface[idx1 + idx3].fHeightSave +
								m_pSurface[idx  + idx3].fHeightSave + m_pSurface[idx0 + nextIdx3].fHeightSave) * 1/6.0f;

							// Velocity moves a quarter of the way toward the neighbour average and
							// then scales by the fraction of a step taken. With saved velocity 0,
							// height 0.2 and average 0.1, that gives 0.25 * -0.1 = -0.025, halved
							// to -0.0125 for a half step, and damped only because it exceeds 0.02
							// * maxRippleHeight = 0.01.
							m_pSurface[cnt].fVelocity = m_pSurface[cnt].fVelocitySave +
								0.25f * (tmp - m_pSurface[cnt].fHeightSave);

							m_pSurface[cnt].fVelocity *= timeAdvanced;

							float	limit;

							limit = 0.02f * maxRippleHeight;

							if(m_pSurface[cnt].fVelocity > limit || m_pSurface[cnt].fVelocity < -limit)
								m_pSurface[cnt].fVelocity *= damper;
						}
					}

					cnt++;
					idx1 = idx0;
					idx0 = idx;
					idx = ((idx+1) & WATER_MASK);
				} while( idx0 != 0 );

				idx2 = idx3;
				idx3 = nextIdx3;
				nextIdx3 = ((nextIdx3+WATER_SIZE) & (WATER_MASK << WATER_SHIFT));

			} while( idx3 !=  0);

			int	cnt2=0;
			cnt = 0;
			idx2 = WATER_AREA - WATER_SIZE;
			idx3 = 0;
			nextIdx3 = WATER_SIZE;
			do
			{
				idx1 = WATER_SIZE - 1;
				idx0 = 0;
				idx  = 1;

				do
				{
					// Height is the saved height plus this step's velocity. It is clamped to plus
					// or minus maxRippleHeight, and a saved velocity still pushing in the clamped
					// direction is zeroed.
					m_pSurface[cnt2].fHeight = m_pSurface[cnt2].fHeightSave + m_pSurface[cnt2].fVelocity;

					if(Math.Abs(m_pSurface[cnt2].fHeight) > maxRippleHeight)
					{
						m_pSurface[cnt2].fHeight = Math.Sign(m_pSurface[cnt2].fHeight) * maxRippleHeight;
						if(m_pSurface[cnt2].fVelocitySave * m_pSurface[cnt2].fHeight > 0)
							m_pSurface[cnt2].fVelocitySave = 0;
					}

					// Only a full step commits; a preview leaves the Save fields as they were.
					if(updateBaseHeight)
					{
						m_pSurface[cnt2].fHeightSave = m_pSurface[cnt2].fHeight;
						m_pSurface[cnt2].fVelocitySave = m_pSurface[cnt2].fVelocity;
					}

					cnt++;
					cnt2++;
					idx1 = idx0;
					idx0 = idx;
					idx = ((idx+1) & WATER_MASK);
				} while( idx0 != 0 );

				idx2 = idx3;
				idx3 = nextIdx3;
				nextIdx3 = ((nextIdx3+WATER_SIZE) & WATER_MASK << WATER_SHIFT);

			}while( idx3 != 0);
		}

		/// <summary>
		/// Update the water ripple surface
		/// </summary>
		/// <param name="timeAdvanced"></param>
		private void UpdateWaterSurface(float timeAdvanced, bool forResetting)
		{
			// Converts elapsed time-scale units into fractions of a simulation step, with
			// frameTime = thickness * idealFrameTime * secondsPerTimeScale /
			// standardSecondsPerTimeScale. With thickness 1 and both seconds values at 0.1,
			// frameTime is 1/13 s, so one unit of 0.1 s is 1.3 steps, clamped to 1. A negative
			// advance reuses the previous one.
			float frameTime = this.thickness * this.idealFrameTime * boneAction.secondsPerTimeScale
				/ this.standardSecondsPerTimeScale;

			timeAdvanced *= boneAction.secondsPerTimeScale;
			timeAdvanced /= frameTime;

			if(timeAdvanced < 0) timeAdvanced = this.timeAdvancedSave;
			if(timeAdvanced > 1.0f) timeAdvanced = 1.0f;

			this.timeAdvancedSave = timeAdvanced;
			// Whole steps are committed and the remainder is previewed. Accumulating 0.7 and then
			// 0.5 gives 1.2, so one full committed step runs, the accumulator drops to 0.2 and a
			// 0.2 preview follows. At most one full step runs per call.
			this.accumulatedAdvancedTime += timeAdvanced;

			if(this.accumulatedAdvancedTime >= 1.0f) 
			{
				UpdateWaterSurfaceHeight(1.0f, forResetting, true);
				this.accumulatedAdvancedTime %= 1.0f;
				UpdateWaterSurfaceHeight(this.accumulatedAdvancedTime, forResetting, false);
			}
			else
				UpdateWaterSurfaceHeight(this.accumulatedAdvancedTime, forResetting, false);
		}

		/// <summary>
		/// Advances or resets the ripples, then rebuilds all vertex layers for the current eye and
		/// renders the caustics. isPlayingAnimation advances the grid, and otherwise
		/// resetWaterSurface clears it; with neither, only the vertices are rebuilt from the
		/// current heights. Skeleton-only characters skip the whole method.
		/// </summary>
		public	void UpdateWater(float timeAdvanced, bool isPlayingAnimation, bool resetWaterSurface)
		{
			if(this.skeletonObjectOnly == true)
			{
				return;
			}

			if(isPlayingAnimation)
				UpdateWaterSurface(timeAdvanced, false);
			else if(resetWaterSurface)
			{
				this.timeAdvancedSave = 0;
				UpdateWaterSurface(0.0f, true);
			}
			Vector3	vEye, vNorm;
			// The eye and the world up axis are brought into object space through the inverse of
			// the drawn world matrix, so all per-vertex optics below work in local coordinates.
			vEye = graphicWindow.vEyePt;				// get eye position
			vNorm = new Vector3(0.0f, 1.0f, 0.0f);
			vNorm = Vector3.Normalize(vNorm);

			Matrix m;
			// The world matrix as drawn: with an explosion, the root transform is taken into
			// object space, offset by explodeMatrice and then put back through the world matrix.
			if(0.0f != this.explosionSize)
				m = frameRoot.CombinedTransformationMatrix 
					* Matrix.Invert(this.Matrix) * this.explodeMatrice * this.Matrix;
			else
				m = frameRoot.CombinedTransformationMatrix;

			m = Matrix.Invert(m);
			vEye.TransformCoordinate(m);			// convert it into native coordinate
			vNorm.TransformNormal(m);
			vNorm = Vector3.Normalize(vNorm);		// get normal on local coordinate

			// The three arrays are allocated together on first use, sized by m_uVertices.
			if(pVertices == null)
			{
				pVertices = new WATER_VERTEX[m_uVertices];
				colorVerts = new WATERColor_VERTEX[m_uVertices];
				skyVerts = new WATERSky_VERTEX[m_uVertices];
			}

			uint	idx;
			uint	idx0;
			uint	idx1;
			uint	idx2;
			uint	idx3;
			uint	idx4;
			float	X;
			float	tmp;
			Vector3	pos;
			Vector3	normal;
			Vector3	dir;
			Vector3	inDir;

			int	cnt = 0;
			int	cnt2 = 0;

			// Vertices lie on a square of side m_fSize centred on the origin. X runs from -m_fSize
			// / 2 in steps of blockSize per column, and Z runs from +m_fSize / 2 downward per row;
			// with m_fSize 100 and 64 columns, blockSize is 100 / 63 ≈ 1.587.
			float	blockSize = this.m_fSize / (this.WATER_SIZE - 1);
			float	halfSize = this.m_fSize * 0.5f;
			idx2 = this.WATER_AREA - this.WATER_SIZE;
			idx3 = 0;
			idx4 = this.WATER_SIZE;
			do
			{
				X = -this.m_fSize / 2;
				idx1 = this.WATER_SIZE - 1;
				idx0 = 0;
				idx  = 1;

				do
				{
					pos.X = X;
					pos.Z = halfSize;
					pos.Y = m_pSurface[cnt2].fHeight;
					Vector3	vertexPos = new Vector3(pos.X, pos.Y, pos.Z);

					// The normal comes from height differences across the eight neighbours, with
					// idx2 the row above and idx4 the row below. X and Z get the slopes and Y is
					// fixed at 1 before normalising, so a flat surface gives (0, 1, 0).
					tmp = m_pSurface[idx1 + idx2].fHeight - m_pSurface[idx + idx4].fHeight;
					normal.X = tmp;
					normal.Z = -tmp;

					tmp = m_pSurface[idx0 + idx2].fHeight - m_pSurface[idx0 + idx4].fHeight;
					normal.Z -= tmp;

					tmp = m_pSurface[idx + idx2].fHeight - m_pSurface[idx1 + idx4].fHeight;
					normal.X -= tmp;
					normal.Z -= tmp;

					tmp = m_pSurface[idx1 + idx3].fHeight - m_pSurface[idx + idx3].fHeight;
					normal.X += tmp;

					normal.Y = 1.0f; // this means the projection from "normal"

					normal.Normalize();
					cnt2++;

					// Unit vector from this vertex toward the eye, used below for reflection,
					// refraction and the view-dependent alpha.
					dir = vEye - pos;
					dir.Normalize();

					if(this.colorVerts != null)
					{
						colorVerts[cnt].pos = pos;
						colorVerts[cnt].normal = normal;
					}

					if(this.skyVerts != null)
					{
						skyVerts[cnt].pos = pos;
						skyVerts[cnt].normal = normal;
					}

					if(this.pVertices != null)
					{
						pVertices[cnt].m_vecPos = pos;
						pVertices[cnt].m_vecNormal = normal;
					}

					// ws:waterSpeed
					if(this.skyVerts != null)
					{
						// Mirrors the eye direction about the normal and measures the result's
						// angle from vertical, counting a reflection at or below the horizon as 90
						// degrees, then scales that angle by reflectionAngleRatio. The scaled
						// angle gives a ray to the sky plane at skyHeight, and the hit point maps
						// to texture coordinates across plus or minus skyHalfSize: a hit at X =
						// 250 with skyHalfSize 500 gives tu = 250 / 1000 + 0.5 = 0.75.
						Vector3	edgeWS = 2 * (Vector3.Dot(normal, dir)) * normal - dir;
						edgeWS.Normalize();

						float reflectionAngle;
						if(edgeWS.Y > 0)
						{
							reflectionAngle = (float)Math.Acos(edgeWS.Y);
						}
						else
						{
							reflectionAngle = (float)Math.PI/2;
						}

						float angle;
						angle = reflectionAngle
							* this.reflectionAngleRatio;

						Vector3	edgeOnHorizen = new Vector3(edgeWS.X, 0, edgeWS.Z);
						edgeOnHorizen.Normalize();

						Vector3	skyVisibleEdge = new Vector3((float)Math.Sin(angle) * edgeOnHorizen.X,
							(float)Math.Cos(angle), (float)Math.Sin(angle) * edgeOnHorizen.Z);

						float rate = (skyHeight - pos.Y) / skyVisibleEdge.Y;

						Vector3	skyScreenPos;
						skyScreenPos = pos + skyVisibleEdge * rate;

						skyVerts[cnt].tu = skyScreenPos.X / (2 * skyHalfSize) + 0.5f;
						skyVerts[cnt].tv = skyScreenPos.Z / (2 * skyHalfSize) + 0.5f;
					}

					// rate of refracted angle of pure ray to TIR angle of water
					float	r;
					// The dot of eye direction and normal is scaled to table steps and rounded
					// away from zero: 0.5 gives 127.5 + 0.5 = 128, so index 384, and 1 gives index
					// 511.
					r = Vector3.Dot(dir, normal) * 255;

					// the index used is in (-255, 255)
					int		index;
					index = 256 + (int)(r + Math.Sign(r) * 0.5f);

					// Refracted ray heading into the water, built from the precomputed Snell
					// terms.
					inDir = (normal * RefrectionTable[index].fRefract + dir) * RefrectionTable[index].fRefractNorm;

					// pos becomes the vertex relative to the sphere centre; tmp < 0 means the
					// vertex lies inside the bowl sphere.
					pos.Y -= WATER_SPHERE_HEIGHT;
					float	pd = Vector3.Dot(pos, pos);
					tmp = pd - this.WATER_SPHERE_RADIUS2;

					// Square ponds always take the hit branch; round ponds take it only for
					// vertices inside the sphere.
					if(tmp < 0 || !this.isRoundPond)
					{
						// only the positive root of the ray-sphere equation is needed
						float	B = Vector3.Dot(inDir, pos) * 2;

						// The distance t along inDir solves t² + B t + C = 0 with C = |pos|² - R².
						// A flat bottom replaces -4C with flatFloorDepth, so B = -2 gives t = (2 +
						// sqrt(4 + 1500)) / 2 ≈ 20.4.
						if(this.isFlatBottom || !this.isRoundPond)
						{
							tmp = B * B + this.flatFloorDepth;
						}
						else
						{
							tmp = B * B - 4 * tmp;
						}

						tmp = (-B + (float)Math.Sqrt(tmp)) * 0.5f;

						// some textures are not in 2 powered, e.g. 64 * 128
						if(pVertices != null)
						{
							// Floor texture coordinates come from where the refracted ray lands,
							// scaled by m_fScaleTex and centred on 0.5, with Z negated for the v
							// axis.
							pVertices[cnt].m_vecTex.X = (inDir.X * tmp + pos.X) * this.m_fScaleTex + 0.5f;
							pVertices[cnt].m_vecTex.Y = -(inDir.Z * tmp + pos.Z) * this.m_fScaleTex + 0.5f;
						}

						// Only vertices seen from above get floor, sky and tint colours; seen from
						// below they get no colour and an opaque black floor.
						if(vEye.Y > vertexPos.Y)
						{
							// water blur
							if(this.isFlatBottom || !this.isRoundPond)
							{
								if(colorVerts != null)
								{
									colorVerts[cnt].color = this.waterDiffuse;
								}

								if(skyVerts != null)
								{
									float ef;
									// Reflection strength rises as the view grazes the surface: a
									// dot of 0.8 gives 0.05 + 0.95 * 0.2 = 0.24. skyVisibility 0.5
									// lifts it to 0.24 + 0.76 * 0.5 = 0.62, alpha 158, while -0.5
									// halves it to 0.12, alpha 31.
									ef = this.minReflectionEffect + 
										(this.maxReflectionEffect - this.minReflectionEffect) * 
										(1 - Vector3.Dot(dir, normal));
									if(this.skyVisibility < 0)
										ef *= 1 + this.skyVisibility;
									else
										ef += (1 - ef) * this.skyVisibility;

									uint skyAlpha = (uint)(ef * 255 + 0.5f);
									if(skyAlpha > 255) skyAlpha = 255;

									this.skyVerts[cnt].color = (skyAlpha) << 24 | 0x00ffffff;
								}

								if(pVertices != null)
								{
									uint a;
									// Floor alpha comes from the refraction table and is then
									// pushed down or up by floorVisibility: alpha 63 with
									// floorVisibility 0.5 gives 63 + 192 * 0.5 + 0.5, so 159.
									a = RefrectionTable[index].alphaValue;
									if(this.floorVisibility < 0)
										a = (uint)(a * (1 + this.floorVisibility) + 0.5f);
									else
									{
										a = (uint)(a + (255-a) * this.floorVisibility + 0.5f);
										if(a > 255) a = 255;
									}
									this.pVertices[cnt].m_dwDiffuse = a << 24;
								}

							}
							else
							{

								Vector3	foundPoint;

								// In a round bowl, the line from the eye through the vertex must
								// reach the sphere below y = 0; otherwise the vertex is drawn like
								// one outside the water.
								if(this.FindSpereInterSectionPoint(vEye, vertexPos, out foundPoint))
								{
									if(this.colorVerts != null)
									{
										colorVerts[cnt].color = this.waterDiffuse;
									}

									if(this.skyVerts != null)
									{
										float ef;
										ef = this.minReflectionEffect + 
											(this.maxReflectionEffect - this.minReflectionEffect) * 
											(1 - Vector3.Dot(dir, normal));
										if(this.skyVisibility < 0)
											ef *= 1 + this.skyVisibility;
										else
											ef += (1 - ef) * this.skyVisibility;

										uint skyAlpha = (uint)(ef * 255 + 0.5f);
										if(skyAlpha > 255) skyAlpha = 255;

										this.skyVerts[cnt].color = (skyAlpha) << 24 | 0x00ffffff;
									}

									if(pVertices != null)
									{
										float	depth;
										float	factor;
										uint	a;

										// here we got a constant value representing the level of
										// gray color on the bottom of pond
										depth = (this.pVertices[cnt].m_vecPos - foundPoint).LengthSq();
										factor = depth / (this.m_fDepth * this.m_fDepth);
										factor = (float)Math.Pow(factor, 0.25f);
										if(1 < factor) factor = 1;
										if(factor < 1)
										{
											a = (uint)((1-factor) * 255.0f + 0.5f);
											a = RefrectionTable[index].alphaValue + a;
											if(255 < a) a = 255;
										}
										else
											a = RefrectionTable[index].alphaValue;

										if(this.floorVisibility < 0)
											a = (uint)(a * (1 + this.floorVisibility) + 0.5f);
										else
										{
											a = (uint)(a + (255-a) * this.floorVisibility + 0.5f);
											if(a > 255) a = 255;
										}
										this.pVertices[cnt].m_dwDiffuse = a << 24;
									}
								}
								else
								{
									if(colorVerts != null)colorVerts[cnt].color = 0;
									if(skyVerts != null) skyVerts[cnt].color = 0;
									if(pVertices != null) this.pVertices[cnt].m_dwDiffuse = unchecked((uint)0xff000000);

								}
							}
						}
						else
						{
							if(colorVerts != null)colorVerts[cnt].color = 0;
							if(skyVerts != null) skyVerts[cnt].color = 0;
							if(pVertices != null) this.pVertices[cnt].m_dwDiffuse = unchecked((uint)0xff000000);
						}
					}
					else
					{
						if(colorVerts != null)colorVerts[cnt].color = 0;
						if(skyVerts != null) skyVerts[cnt].color = 0;
						if(pVertices != null)
						{
							// Outside the round bowl, the floor texture is mapped straight down
							// from the vertex and the diffuse is opaque black.
							this.pVertices[cnt].m_vecTex.X = pos.X * this.m_fScaleTex + 0.5f;
							this.pVertices[cnt].m_vecTex.Y = -pos.Z * this.m_fScaleTex + 0.5f;
							this.pVertices[cnt].m_dwDiffuse = unchecked((uint)0xff000000);
						}
					}

					X += blockSize;
					idx1 = idx0;
					idx0 = idx;
					idx = ((idx+1) & WATER_MASK);
					cnt++;
				} while(idx0 != 0);

				halfSize -= blockSize;
				idx2 = idx3;
				idx3 = idx4;
				idx4 = ((idx4+WATER_SIZE)& (WATER_MASK << WATER_SHIFT));
			}while(idx3 != 0);

			// The floor layer is uploaded only after the caustic pass, which still reads positions
			// and normals from pVertices.
			if(this.colorVerts != null)			vbWaterColor.SetData(colorVerts, 0, 0);
			if(this.skyVerts != null)			vbWaterSky.SetData(skyVerts, 0, 0);

			// set full caustics
			int	causticCntr;
			// Caustics: a vertical light ray refracted by each vertex normal is traced to the
			// floor and flattened to y = 0. Cells whose traced corners enclose a small area focus
			// the light and get a bright CausticTable entry.
			if(this.showCaustic)
			{
				cnt = 0;
				causticCntr = 0;

				if(pCausticVertices == null) pCausticVertices = new CAUSTICS_VERTEX[m_uVertices];

				for(uint row = 0; row < this.WATER_SIZE; row++)
				{
					for(uint col = 0; col < this.WATER_SIZE; col++)
					{
						int index;

						// normal.Y is positive because Y was 1 before normalising, so this index
						// stays within 0..255, without the 256 offset used for the view index.
						index = (int)(this.pVertices[cnt].m_vecNormal.Y * 255 + Math.Sign(this.pVertices[cnt].m_vecNormal.Y) * 0.5f);
						inDir = (RefrectionTable[index].fRefract 
							* this.pVertices[cnt].m_vecNormal + vNorm) * RefrectionTable[index].fRefractNorm;

						pos = this.pVertices[cnt].m_vecPos;
						pos.Y -= WATER_SPHERE_HEIGHT;
						float sphereTest = Vector3.Dot(pos, pos) - WATER_SPHERE_RADIUS2;

						if(sphereTest < 0 || !this.isRoundPond)
						{
							float B;
							B = Vector3.Dot(inDir, pos) * 2;

							if(this.isFlatBottom || !this.isRoundPond)
							{
								tmp = B * B + this.flatFloorDepth;
							}
							else
							{
								tmp = B * B - 4 * sphereTest;
							}

							tmp = (- B + (float)Math.Sqrt(tmp)) * 0.5f;

							this.pCausticVertices[causticCntr].m_vecPos.X = (inDir.X * tmp + pos.X);
							this.pCausticVertices[causticCntr].m_vecPos.Y = 0;
							this.pCausticVertices[causticCntr].m_vecPos.Z = (inDir.Z * tmp + pos.Z);
						}
						else
						{
							this.pCausticVertices[causticCntr].m_vecPos.X = pos.X;
							this.pCausticVertices[causticCntr].m_vecPos.Y = 0;
							this.pCausticVertices[causticCntr].m_vecPos.Z = pos.Z;
						}

						//get area of the rectangle
						if(col != 0 && row != 0)
						{
							// Cross product of two edges from this corner to the ones up-left and
							// up, giving twice the triangle area. It is made positive, squared and
							// multiplied by 16: an area term of 0.25 gives index 1 and colour
							// 0x202020, while indices of 32 or more fall off the table and give
							// black.
							tmp = (pCausticVertices[causticCntr - 1 - WATER_SIZE].m_vecPos.X 
								- pCausticVertices[causticCntr].m_vecPos.X) * (pCausticVertices[causticCntr - WATER_SIZE].m_vecPos.Z
								- pCausticVertices[causticCntr].m_vecPos.Z) - (pCausticVertices[causticCntr - 1 - WATER_SIZE].m_vecPos.Z
								- pCausticVertices[causticCntr].m_vecPos.Z) * (pCausticVertices[causticCntr - WATER_SIZE].m_vecPos.X 
								- pCausticVertices[causticCntr].m_vecPos.X);

							if(tmp < 0) tmp = -tmp;
							tmp = tmp * tmp * 16.0f;

							uint a;
							a = (uint)(tmp + Math.Sign(tmp) * 0.5f);

							if(sphereTest < 0 || !this.isRoundPond)
								pCausticVertices[causticCntr].m_dwDiffuse = 
									(uint)(a < CausticTable.Length ? CausticTable[a] : 0);
							else
								pCausticVertices[causticCntr].m_dwDiffuse = 0;
						}

						cnt++;
						causticCntr++;
					}

					// Column 0 and row 0 never get an area. Each row's first vertex copies that
					// row's last one, and after the loop the first row copies the last row,
					// matching the grid's wrap-around.
					pCausticVertices[causticCntr - WATER_SIZE].m_dwDiffuse = 
						pCausticVertices[causticCntr - 1].m_dwDiffuse;
				}

				causticCntr = 0;
				for(uint col = 0; col < this.WATER_SIZE; col++)
				{
					pCausticVertices[causticCntr].m_dwDiffuse = 
						pCausticVertices[causticCntr + this.WATER_AREA - this.WATER_SIZE].m_dwDiffuse;
					causticCntr++;
				}

				this.m_pvbCaustics.SetData(pCausticVertices, 0, 0);
			}

			if(this.pVertices != null) m_pvbVertices.SetData(pVertices, 0, 0);

			// Draws the caustic mesh into m_pCausticTex with a camera straight above looking down,
			// up vector +Z. The 45-degree square frustum is placed so the image spans exactly
			// m_fSize: with m_fSize 100, standVertical = 50 / tan(22.5°) ≈ 120.7.
			if(this.showCaustic)
			{
				Matrix	oldProjection;
				Matrix	oldView;
				bool	oldLighting;
				bool	oldZBufferEnable;
				Cull	oldCullmode;

				oldProjection	= device.Transform.Projection;
				oldView			= device.Transform.View;
				oldLighting		= device.RenderState.Lighting;
				oldZBufferEnable = device.RenderState.ZBufferEnable;
				oldCullmode		= device.RenderState.CullMode;

				// Failures inside the off-screen pass are caught so that the states saved above
				// are still put back.
				try
				{
					this.m_pRenderToSurface.BeginScene(this.m_pCausticSurf);

					float	standVertical;
					standVertical = this.m_fSize / 2 / (float)
						Math.Tan(Geometry.DegreeToRadian(45) / 2);

					Matrix proj, world, view;

					view = Matrix.LookAtLH(new Vector3(0, standVertical, 0),
						Vector3.Empty, new Vector3(0, 0, 1));

					proj = Matrix.PerspectiveFovLH(Geometry.DegreeToRadian(45), 1, standVertical * 0.1f,
						standVertical * 0.1f * 20);

					device.Transform.Projection = proj;
					device.Transform.View = view;

					world = Matrix.Identity;
					device.Transform.World = world;

					device.Clear(ClearFlags.Target, Color.Black, 0, 0);

					device.RenderState.ZBufferEnable = false;
					device.RenderState.CullMode = Cull.None;
					device.RenderState.Lighting = false;

					// render caustics quads
					DrawCaustics();

					m_pRenderToSurface.EndScene(Filter.None);
				}
				catch {}

				device.RenderState.Lighting		= oldLighting;
				device.RenderState.AlphaBlendEnable = false;
				device.RenderState.ZBufferEnable	= true;
				device.RenderState.CullMode		= oldCullmode;

				device.Transform.Projection = oldProjection;
				device.Transform.View = oldView;
			}
		}

		/// <summary>
		/// Per-frame update. It fires any newly reached step's drops (only while playing) and
		/// advances the ripples by the elapsed time-scale reading. It then records the reading for
		/// the next delta and for the rewind test in CreateDropsFromStepSetting.
		/// </summary>
		public override void UpdateCharacterDetail(float timeScaleReading, int currentTimeScalerReading,
			ref int timeScalerReadingSaved, bool isUpdateStepPositionToo, bool withFreeFallEffect,
			bool isPlayingAnimation, bool isGoFreeAnimation, bool isSettingDynamicStepPosition, bool isSettingFreeFall)
		{
			base.UpdateCharacterDetail(timeScaleReading, currentTimeScalerReading, ref timeScalerReadingSaved,
				isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation, isGoFreeAnimation,
				isSettingDynamicStepPosition, isSettingFreeFall);

			if(isPlayingAnimation)
			{
				CreateDropsFromStepSetting(timeScaleReading);
			}

			UpdateWater(timeScaleReading - this.animationTimeSave, isPlayingAnimation, false);
			this.animationTimeSave = timeScaleReading;
		}

		/// <summary>
		/// Forgets the last fired step so that the first step fires again, and flattens the water.
		/// </summary>
		public override void ResetBeforeAnimationStart()
		{
			this.additionalActionStepSave = null;
			UpdateWater(0.0f, false, true);
		}

		/// <summary>
		/// Previews a step in the designer: flattens the water, fires the step's drops, then runs
		/// 10 updates of up to one simulation step each. Caustics are drawn only on the last
		/// update, since each UpdateWater redraws the caustic texture.
		/// </summary>
		public void GeneratingDropsDesignView(float timeScaleReading)
		{
			this.isGeneratingStepDropsForDesignView = true;

			UpdateWater(0.0f, false, true);
			ResetBeforeAnimationStart();
			CreateDropsFromStepSetting(timeScaleReading);

			bool showCausticSave = this.showCaustic;
			this.showCaustic = false;

			int iterations = 10;
			for(int i=0; i<iterations; i++)
			{
				// caustics are only needed for the last step
				if(i == iterations - 1) this.showCaustic = showCausticSave;

				UpdateWater(1.0f, true, false);
			}

			this.isGeneratingStepDropsForDesignView = false;
		}
		#endregion Water Surface

		#region Rendering
		/// <summary>
		/// Draws the flattened caustic vertices through the shared spiral index buffer, untextured,
		/// into whatever target is current.
		/// </summary>
		private void DrawCaustics()
		{
			device.SetTexture(0, null);
			device.SetStreamSource(0, this.m_pvbCaustics, 0);
			device.VertexFormat = CAUSTICS_VERTEX.Format;
			device.Indices = this.m_pibIndices;
			
			device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
				(int)this.m_uVertices, 0, (int)m_uIndices - 2);
		}

		/// <summary>
		/// Water is drawn only outside the solid-materials pass, and only when the object is
		/// visible, skin-visible and in view; render states are saved and restored around the draw.
		/// </summary>
		public override void Render()
		{
			if(this.visible && this.skinVisible)
			{
				if(this.IsInView)
				{
					if(!this.renderSolidMaterials)
					{
						this.SaveRenderStates();
						this.SetRenderStates();

						this.RenderBegin();

						this.RestoreRenderStates();
					}
				}
			}
		}

		/// <summary>
		/// An importing character shows its texture on a flat quad instead of the simulated
		/// surface.
		/// </summary>
		protected override void RenderBegin()
		{
			if(this.isImportingCharacter)
				RenderImage();
			else
				RenderWater();

			if(boneAction != null)
				boneAction.RenderEffect();
		}

		/// <summary>
		/// Draws an alpha-blended textured quad, with an alpha test at 8 where the device supports
		/// it, placed by the root frame's transform plus any explosion offset. The texture stage's
		/// colour operation is restored afterwards.
		/// </summary>
		private void RenderImage()
		{
			TextureOperation tempCo;

			tempCo = this.graphicWindow.device.TextureState[0].ColorOperation;

			graphicWindow.device.RenderState.Lighting = false;
			graphicWindow.device.RenderState.CullMode = Cull.None;
			graphicWindow.device.RenderState.AlphaBlendEnable = true;
			graphicWindow.device.RenderState.SourceBlend = Blend.SourceAlpha ;
			graphicWindow.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			if(graphicWindow.device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
			{
				graphicWindow.device.RenderState.AlphaTestEnable = true;
				graphicWindow.device.RenderState.ReferenceAlpha = 0x08;
				graphicWindow.device.RenderState.AlphaFunction = Compare.GreaterEqual;
			}

			// draw the fully transparent quad
			graphicWindow.device.SetStreamSource(0, this.vb, 0);
			graphicWindow.device.VertexFormat = VertexFormats.Position | VertexFormats.Diffuse | VertexFormats.Texture1;
			graphicWindow.device.SetTexture(0, texture);
			Matrix m;
			if(0.0f != this.explosionSize)
				m = frameRoot.CombinedTransformationMatrix 
					* Matrix.Invert(this.Matrix) * this.explodeMatrice * this.Matrix;
			else
				m = frameRoot.CombinedTransformationMatrix;

			graphicWindow.device.Transform.World = m;
			graphicWindow.device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

			graphicWindow.device.SetTexture(0, null);

			graphicWindow.device.RenderState.AlphaTestEnable = false;

			graphicWindow.device.RenderState.AlphaBlendEnable = false;

			graphicWindow.device.TextureState[0].ColorOperation = tempCo;
		}

		/// <summary>
		/// Layers up to three passes on the same positions and index strip. Floor and caustics go
		/// through technique T4 when the sky is not nearly full (skyVisibility below 0.98), hidden
		/// or without a texture, then comes the sky reflection through T4, and then the untextured
		/// tint. Vertex colours supply diffuse and ambient, and lighting, culling and colour-source
		/// states are put back at the end.
		/// </summary>
		private void RenderWater()
		{
			device.RenderState.ColorVertex = true;
			device.RenderState.DiffuseMaterialSource = ColorSource.Color1;
			device.RenderState.AmbientMaterialSource = ColorSource.Color1;

			// Fetched once per instance from the container for this device; a null result skips
			// drawing.
			if(this.m_pEffect == null)
			{
				m_pEffect = effectContainer.GetEffect(device);
				effectHandleT0 = effectContainer.GetEffectHandle("T0", device);
				effectHandleT1 = effectContainer.GetEffectHandle("T1", device);
				effectHandleT2 = effectContainer.GetEffectHandle("T2", device);
				effectHandleT3 = effectContainer.GetEffectHandle("T3", device);
				effectHandleT4 = effectContainer.GetEffectHandle("T4", device);
				effectHandleT5 = effectContainer.GetEffectHandle("T5", device);
			}

			if(m_pEffect == null) return;

			bool	oldLighting;
			Cull	oldCullmode;

			oldLighting		= device.RenderState.Lighting;
			oldCullmode		= device.RenderState.CullMode;
 
			Matrix m;
			if(0.0f != this.explosionSize)
				m = frameRoot.CombinedTransformationMatrix 
					* Matrix.Invert(this.Matrix) * this.explodeMatrice * this.Matrix;
			else
				m = frameRoot.CombinedTransformationMatrix;

			device.RenderState.SpecularEnable = true;
			device.RenderState.CullMode = Cull.None;
			device.RenderState.Lighting = true;
			device.Indices = m_pibIndices;
			device.Transform.World = m;
			device.Material = this.material;
			device.RenderState.SpecularEnable = true;

			if(this.skyVisibility < 0.98f || !this.showSky || this.textureSky == null)
			{
				// operation for non-reflect surface
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha ;
				device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
				device.VertexFormat = WATER_VERTEX.Format;
				device.SetStreamSource(0, this.m_pvbVertices, 0);

				Texture	tFLR;

				// If the effect rejects a parameter, the handle is dropped and the effect is
				// rebuilt, the states are restored, and nothing more is drawn this frame; the next
				// frame fetches the effect again.
				try
				{
					m_pEffect.SetValue("mID", Matrix.Identity);
					tFLR = null;
					tFLR = this.texture;
					m_pEffect.SetValue("tFLR", tFLR);
				}
				catch
				{
					m_pEffect = null;
					WaterCharacter.effectContainer.BuildEffect(device);
					device.RenderState.SpecularEnable = false;
					device.RenderState.AlphaBlendEnable = false;
					device.RenderState.Lighting		= oldLighting;
					device.RenderState.CullMode		= oldCullmode;

					return;

				}

				Texture	tCAU = null;
				tCAU = m_pCausticTex;

				try
				{
					m_pEffect.SetValue("tCAU", tCAU);
				}
				catch
				{}

				m_pEffect.Technique = this.effectHandleT4;

				int	passes;
				// for floor and ceil
				passes = m_pEffect.Begin(FX.None);

				// here we need loop a twice time to render floor and ceil respectively
				for(int j=0; j<passes; j++)
				{
					// Pass 0 draws the floor when it is shown, has a texture and floorVisibility
					// is above -0.98; pass 1 draws the caustics when they are enabled.
					if((j == 0 && -0.98f < floorVisibility && this.showFloor && this.texture != null) ||
						(j == 1 && this.showCaustic))
					{
						m_pEffect.Pass(j);
						device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
							(int)this.m_uVertices, 0, (int)m_uIndices - 2);
					}
				}
				m_pEffect.End();
			}

			// operation for reflect surface
			if(this.textureSky != null && -0.98f < this.skyVisibility
				&& this.showSky && this.textureSky != null)
			{ 
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha ;
				device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

				device.SetTexture(0, this.textureSky);

				device.VertexFormat = WATERSky_VERTEX.Format;
				device.SetStreamSource(0, this.vbWaterSky, 0);

				try
				{
					m_pEffect.SetValue("tFLR", this.textureSky);
				}
				catch
				{
					m_pEffect = null;
					WaterCharacter.effectContainer.BuildEffect(device);
					
					device.RenderState.SpecularEnable = false;
					device.RenderState.AlphaBlendEnable = false;
					device.RenderState.Lighting		= oldLighting;
					device.RenderState.CullMode		= oldCullmode;

					return;
				}

				m_pEffect.Technique = this.effectHandleT4;
				m_pEffect.Begin(FX.None);
				for(int j=0; j<1; j++)
				{
					m_pEffect.Pass(j);
					device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
						(int)this.m_uVertices, 0, (int)m_uIndices - 2);
				}
				m_pEffect.End();
			}

			// color water surface
			if(this.waterDiffuse != 0)
			{
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha ;
				if(this.isBrighten)
					device.RenderState.DestinationBlend = Blend.One;
				else
					device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

				device.SetTexture(0, null);

				device.VertexFormat = WATERColor_VERTEX.Format;
				device.SetStreamSource(0, this.vbWaterColor, 0);

				device.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
					(int)this.m_uVertices, 0, (int)m_uIndices - 2);
			}

			device.RenderState.ColorVertex = false;
			device.RenderState.DiffuseMaterialSource = ColorSource.Material;
			device.RenderState.AmbientMaterialSource = ColorSource.Material;
			device.RenderState.SpecularEnable = false;
			device.RenderState.SpecularEnable = false;
			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.Lighting		= oldLighting;
			device.RenderState.CullMode		= oldCullmode;
		}

		/// <summary>
		/// Water draws no glow.
		/// </summary>
		public override void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
		{
		}

		public override void DrawHighlitedGlow(Color highlightedColor)
		{
			int	c;
			
			// Highlight outline in the given colour at alpha 150.
			c = Color.FromArgb(150, highlightedColor).ToArgb();

			Character.DrawObjectCubicLines(c, this);
		}
		#endregion Rendering

		#region Animation
		/// <summary>
		/// Copies the animation's water settings onto the character; Thickness goes through the
		/// setter, so damper, refraction and the shared table change with it.
		/// </summary>
		public override void ApplyBoneAction(BoneAction boneAction)
		{
			base.ApplyBoneAction(boneAction);

			WaterCharacterAnimation waterAction = (WaterCharacterAnimation)boneAction;

			this.isRoundPond = waterAction.isRoundPond;
			this.isFlatBottom = waterAction.isFlatBottom;
			this.showFloor = waterAction.showFloor;
			this.showSky = waterAction.showSky;
			this.showCaustic = waterAction.showCaustic;
			this.Thickness = waterAction.thickness;
			this.floorVisibility = waterAction.floorVisibility;
			this.skyVisibility = waterAction.skyVisibility;
			this.standardSecondsPerTimeScale = waterAction.standardSecondsPerTimeScale;
		}

		/// <summary>
		/// Bone action carrying the water settings saved with each animation; the steps that hold
		/// drops live in its WaterAction.
		/// </summary>
		public class WaterCharacterAnimation : BoneAction
		{
			public	bool	isRoundPond;
			public	bool	isFlatBottom;
			public	bool	showFloor;
			public	bool	showSky;
			public	bool	showCaustic;
			public	float	thickness;
			public	float	floorVisibility;
			public	float	skyVisibility;
			public	float	standardSecondsPerTimeScale;

			public WaterCharacterAnimation(Character character, Type type, float scale)
				: base(character, type, scale)
			{
				// Every new animation gets its own WaterAction step container.
				this.additionalAction = new WaterAction(this);
			}

			/// <summary>
			/// New instance for the same character, type and scale, with water settings at their
			/// field defaults.
			/// </summary>
			public override BoneAction CreateNewInstance()
			{
				return new WaterCharacterAnimation(this.character, this.type, this.scale);
			}

			/// <summary>
			/// Water settings are copied to the target only when changeDefaultData is true.
			/// </summary>
			protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
			{
				base.TransplantCommonProperties (sourceAction, targetAction, changeDefaultData);

				WaterCharacterAnimation	sourceWaterAction = (WaterCharacterAnimation)sourceAction;
				WaterCharacterAnimation	targetWaterAction = (WaterCharacterAnimation)targetAction;

				if(changeDefaultData)
				{
					targetWaterAction.isRoundPond = sourceWaterAction.isRoundPond;
					targetWaterAction.isFlatBottom = sourceWaterAction.isFlatBottom;
					targetWaterAction.showFloor = sourceWaterAction.showFloor;
					targetWaterAction.showSky = sourceWaterAction.showSky;
					targetWaterAction.showCaustic = sourceWaterAction.showCaustic;
					targetWaterAction.thickness = sourceWaterAction.thickness;
					targetWaterAction.floorVisibility = sourceWaterAction.floorVisibility;
					targetWaterAction.skyVisibility = sourceWaterAction.skyVisibility;
					targetWaterAction.standardSecondsPerTimeScale = sourceWaterAction.standardSecondsPerTimeScale;
				}
			}

			public override BoneAction Clone()
			{
				WaterCharacterAnimation newAction;
				newAction = (WaterCharacterAnimation)base.Clone();

				return newAction;
			}

			public override void Transplant(BoneAction boneAction, bool changeDefaultData)
			{
				base.Transplant (boneAction, changeDefaultData);

				WaterCharacterAnimation action = (WaterCharacterAnimation)boneAction;
			}

			public override BoneAction Clone(Character character, BaseSoundManager soundManager)
			{
				WaterCharacterAnimation	newAction;
				newAction = (WaterCharacterAnimation)base.Clone(character, soundManager);

				return newAction;
			}
		}

		public class WaterAction : AdditionalAction
		{
			public WaterAction(BoneAction action) : base(action)
			{
				this.canMoveFirstStep = true;
			}
		}

		/// <summary>
		/// Animation step that, when entered, drops its listed WaterDrops and, with randomSet, a
		/// random batch as well.
		/// </summary>
		public class WaterActionStep : BaseStep
		{
			/// <summary>
			/// The same copy, given a different time reading.
			/// </summary>
			public override BasicStep Clone(int timeScaleReading)
			{
				BasicStep waterStepClone = Clone();
				waterStepClone.timeScaleReading = timeScaleReading;
				return waterStepClone;
			}

			/// <summary>
			/// Copies the timing and smoothing fields, the parent and the random settings, and
			/// gives the copy its own WaterDrop objects, so editing one step's drops leaves the
			/// other's alone.
			/// </summary>
			public override BasicStep Clone()
			{
				WaterActionStep waterStepClone = new WaterActionStep();

				waterStepClone.softingStart = softingStart;
				waterStepClone.softingFinish = softingFinish;
				waterStepClone.smothStart = smothStart;
				waterStepClone.smothFinish = smothFinish;
				waterStepClone.softTf = softTf;
				waterStepClone.softTfm = softTfm;
				waterStepClone.softTr = softTr;
				waterStepClone.softTrm = softTrm;
				waterStepClone.timeScaleReading = this.timeScaleReading;
				waterStepClone.parent = this.parent;

				waterStepClone.randomSet = this.randomSet;
				waterStepClone.maxRandomDrops = this.maxRandomDrops;
				waterStepClone.randomMaxWeight = this.randomMaxWeight;

				foreach(WaterDrop drop in this.drops)
				{
					waterStepClone.drops.Add(drop.Clone());
				}

				return waterStepClone;
			}

			/// <summary>
			/// The same copy, moved under another container.
			/// </summary>
			public override BasicStep Clone(BaseStepContainer parent)
			{
				BasicStep waterStepClone = Clone();
				waterStepClone.parent = parent;

				return waterStepClone;
			}

			public	bool	randomSet = false;
			public	int		maxRandomDrops = 0;
			public	float	randomMaxWeight = 1.0f;
			/// <summary>
			/// Holds WaterDrop objects; starting as an empty list lets Clone enumerate it for newly
			/// created steps.
			/// </summary>
			public	ArrayList	drops = new ArrayList();

			/// <summary>
			/// Position is in 0..1 pond coordinates on each axis, and weight scales the velocity
			/// impulse in Drop; isDropDown false lifts the water instead of pushing it down.
			/// </summary>
			public class WaterDrop
			{
				public Vector2	position;
				public float	dropWeight;
				public	bool	isDropDown = true;

				public WaterDrop(Vector2 position, bool isDropDown, float dropWeight)
				{
					this.position = position;
					this.isDropDown = isDropDown;
					this.dropWeight = dropWeight;
				}

				public WaterDrop Clone()
				{
					return new WaterDrop(this.position, this.isDropDown, this.dropWeight);
				}
			}
		}
		#endregion Animation

		#region Dispose
		/// <summary>
		/// Releases every device resource this instance created. Textures are shared with clones
		/// and with same-type characters, so they are released only when graphicWindow finds no
		/// other character with the same type, mesh and palette and this is not a skin-changing
		/// character.
		/// </summary>
		public override void Dispose()
		{
			if(vb != null)				{ vb.Dispose(); vb = null; }
			if(vbWaterColor != null)	{ vbWaterColor.Dispose(); vbWaterColor = null; }
			if(vbWaterSky != null)		{ vbWaterSky.Dispose(); vbWaterSky = null; }
			if(m_pvbVertices != null)	{ m_pvbVertices.Dispose(); m_pvbVertices = null; }
			if(m_pvbCaustics != null)	{ m_pvbCaustics.Dispose(); m_pvbCaustics = null; }
			if(m_pibIndices != null)	{ m_pibIndices.Dispose(); m_pibIndices = null; }
			if(m_pRenderToSurface != null)	{ m_pRenderToSurface.Dispose(); m_pRenderToSurface = null; }
			if(m_pCausticSurf != null)	{ m_pCausticSurf.Dispose(); m_pCausticSurf = null; }
			if(m_pCausticTex != null)	{ m_pCausticTex.Dispose(); m_pCausticTex = null; }

			if(this.graphicWindow.FindSameGenericTypeCharacter(this.characterID, 
				this.meshID, this.meshPaletteEntriesModifier, this) == null &&
				!this.isSkinChangingCharacter)
			{
				if(texture != null) { texture.Dispose(); texture = null;	}
				if(textureSky != null) { textureSky.Dispose(); textureSky = null; }
			}

			base.Dispose();
		}
		#endregion Dispose

		#region Additional Methods
		private	bool	FindSpereInterSectionPoint_1(Vector3 firstKnownPt, Vector3 secondKnownPt, out Vector3 foundPoint)
		{
			foundPoint = Vector3.Empty;

			Vector3	direction;
			direction = secondKnownPt - firstKnownPt;

			float	A, B, C;
			float	R;

			A = firstKnownPt.X - this.waterSphereCenter.X;
			B = firstKnownPt.Y - this.waterSphereCenter.Y;
			C = firstKnownPt.Z - this.waterSphereCenter.Z;

			R = this.WATER_SPHERE_RADIUS2;

			float	a, b, c;

			a = direction.X * direction.X + direction.Y * direction.Y +
				direction.Z * direction.Z;
			b = 2 * (A * direction.X + B * direction.Y + C * direction.Z);
			c = A * A + B * B + C * C - R * R;

			float	k1, k2;

			if(My3DUtil.SqareSolution(a, b, c, out k1, out k2))
			{
				Vector3	point1, point2;

				point1 = firstKnownPt + k1 * direction;
				if(point1.Y < 0)
				{
					foundPoint = point1; 
					return true;
				}

				point2 = firstKnownPt + k2 * direction;
				if(point2.Y < 0)
				{
					foundPoint = point2; 
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Intersects the line from the eye through a surface vertex with the bowl sphere. It
		/// returns the first of the two returned points that lies below y = 0, otherwise the
		/// second; false means neither lies under the surface.
		/// </summary>
		private	bool	FindSpereInterSectionPoint(Vector3 firstKnownPt, Vector3 secondKnownPt, out Vector3 foundPoint)
		{
			foundPoint = Vector3.Empty;

			Vector3	direction;
			direction = secondKnownPt - firstKnownPt;

			Vector3	firstFoundPt;
			Vector3	secondFoundPt;
			float	r2	= this.WATER_SPHERE_RADIUS2;

			if(My3DUtil.FindSpereInterSectionPoint(firstKnownPt, direction, 
				this.waterSphereCenter, r2, out firstFoundPt, out secondFoundPt))
			{
				if(firstFoundPt.Y < 0)
				{
					foundPoint = firstFoundPt; 
					return true;
				}
				else if(secondFoundPt.Y < 0)
				{
					foundPoint = secondFoundPt; 
					return true;
				}
			}

			return false;
		}
		#endregion Additional Methods
	}
}
