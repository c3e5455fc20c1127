/*
 * Loads one blade mesh and draws it once per blade. Each blade is a child frame of the root,
 * turned about Y by the two stride angles used in turn. Every update, UpdateCharacterDetail blends
 * the blade effect settings (curve, spread, swing and the blur rates) between the animation steps
 * on either side of the current time. DrawMesh and RenderGlow then pass those settings to a
 * compiled effect that all instances share, one effect per device. A device gets that static state
 * the first time it is initialised or used for a thumbnail, and loses it when it fires Disposing.
 * Blade count and stride angles are saved as a one-row XML DataSet, and the animation steps as a
 * StepTable DataSet. GenerateThumbneilImage rebuilds the frame hierarchy and renders a 128x128
 * picture into a Bitmap.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace LanlaNor
{
	/// <summary>
	///	BladeCharacter handles blade characters. It loads the blade mesh, builds one frame per blade
	///	and renders the blades with the blade blur and glow effects.
	/// </summary>
	[Character("BladeObject", IsMeshObject = true, CanExportToXFile = true)]
	public class BladeCharacter : Character
	{
		#region Property

		/// <summary>
		/// Shared by every BladeCharacter. It holds the Blade.fx effect built for each device, is
		/// filled by SetStaticProperties and is emptied per device in device_Disposing.
		/// </summary>
		static EffectContainer effectContainer = new EffectContainer(@"Media\Character\Effects\Blade.fx", new string[] { });
		/// <summary>
		/// Devices that already have static state. GetDeviceIndex searches this list; a device is
		/// added once and removed when it disposes.
		/// </summary>
		private static ArrayList devices = new ArrayList();

		public override Vector3 ObjectCenter { get { return Position; } }
		#endregion

		#region Static device methods
		/// <summary>
		/// Linear search that compares each entry to the device with the == operator. Returns -1
		/// when the device is not registered, and callers use that to decide whether to register
		/// it.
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
		/// Returns the entry at the device's index only when the device is registered, the index is
		/// inside the list and the entry is not null; in every other case it returns null.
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

		/// <summary>
		/// BuildEffect runs on every call, but the device is added and the Disposing handler
		/// attached only when the device is not yet listed, so the handler is never attached twice
		/// to one device.
		/// </summary>
		private static void SetStaticProperties(Device device)
		{
			effectContainer.BuildEffect(device);
			if (GetDeviceIndex(device) == -1)
			{
				devices.Add(device);
				device.Disposing += new EventHandler(device_Disposing);
			}
		}

		/// <summary>
		/// Drops the disposed device's effect and its entry, so a later InitializeCharacter or
		/// thumbnail call on a new device registers and builds again.
		/// </summary>
		private static void device_Disposing(object sender, EventArgs e)
		{
			Device device = (Device)sender;
			effectContainer.DeleteEffect(device);
			devices.Remove(device);
		}

		/// <summary>
		/// Settings that ignore DTDs and set no resolver, so ReadXml does not load external DTDs or
		/// entities from the skin or animation streams.
		/// </summary>
		private static XmlReader CreateSafeXmlReader(Stream st)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			return XmlReader.Create(st, settings);
		}
		#endregion

		#region Call back Class
		//블레드엮 효과표현을 위하여 전역 객체들의 속성인 기수설정을 통해서 반복 그림배렬을 발생시킵니다.

		public class FrameSortClass : IComparer
		{
			/// <summary>
			/// Vector from the character's position to the eye, set in RenderBegin. It is not
			/// normalised, which scales every dot product equally and so does not change the order.
			/// </summary>
			private Vector3 vToEye;

			public FrameSortClass(Vector3 vToEye)
			{
				this.vToEye = vToEye;
			}

			#region IComparer Members

			/// <summary>
			/// Maps each frame's local +X axis through its combined transform, normalises it and
			/// takes its dot product with the eye vector. A lower value sorts first. Example: a
			/// blade whose axis points straight away from the eye (dot -1) sorts before one
			/// pointing at it (dot 1). With alpha blending on in DrawMesh, blades turned away are
			/// therefore drawn before blades turned toward the eye.
			/// </summary>
			public int Compare(object left, object right)
			{
				FrameDerived objectleft = (FrameDerived)left;
				FrameDerived objectright = (FrameDerived)right;

				Vector3 vLeft = Vector3.TransformNormal(new Vector3(1, 0, 0), objectleft.CombinedTransformationMatrix);
				Vector3 vRight = Vector3.TransformNormal(new Vector3(1, 0, 0), objectright.CombinedTransformationMatrix);
				vLeft.Normalize();
				vRight.Normalize();
				float ld = Vector3.Dot(vToEye, vLeft);
				float rd = Vector3.Dot(vToEye, vRight);
				if (ld == rd)
				{
					return 0;
				}
				else if (ld < rd)
				{
					return (-1);
				}
				return 1;
			}
			#endregion
		}
		#endregion

		#region Constructs
		/// <summary>
		/// Used by Clone, which fills the blade fields first and then lets the base Clone copy the
		/// rest.
		/// </summary>
		public BladeCharacter() { }

		/// <summary>
		/// 생성자
		/// </summary>
		public BladeCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic,
			string characterName,
			string typeName,
			string characterGroupName,
			string characterGuid,
			bool isCharacterIntrinsic,
			string bodyMeshPath,
			string bodyMeshFileName,
			AbstractGraphicWindow graphicWindow,
			bool isInDesignMode, bool isInModifying)
			: base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying) { }

		#endregion

		#region Attibutes 블레이드 속성들

		/// <summary>
		/// Skin data that is saved and restored. noBlades is how many frames AddBladeFrames
		/// attaches. The two stride angles, in degrees, are added in turn to each next blade's Y
		/// rotation. Example: 4 blades with 180 and 90 give 0, 180, 270 and 450 degrees.
		/// </summary>
		public int noBlades = 0; public float bladeStrideAngle1st = 180f; public float bladeStrideAngle2nd = 90f;

		#region blade effect attributes 효과 속성들

		/// <summary>
		/// Z range of the blade mesh, measured by SetupBladeGeometry. The starting values are
		/// reversed so that the first vertex sets both. The effect receives both multiplied by
		/// edgeBlurRate.
		/// </summary>
		private float maxZ = float.MinValue, minZ = float.MaxValue;

		/// <summary>
		/// Fetched from effectContainer the first time DrawMesh runs. Any draw method resets it to
		/// null when setting a parameter throws, and DrawMesh fetches it again after the rebuild.
		/// </summary>
		private Effect bladeEffect;//blade effect instance  면도기효과표현 객체

		/// <summary>
		/// Frames under the root, collected by GetContainingFrames. RenderBegin sorts the list in
		/// place every frame, and DrawMesh and RenderGlow draw its first noBlades entries in that
		/// order.
		/// </summary>
		private ArrayList bladeFrames;

		/// <summary>
		/// True only while GenerateThumbneilImage is rendering. DrawMesh then draws each subset
		/// with fixed-function world and material state instead of running effect passes.
		/// </summary>
		private bool isRenderingThumbNeil;

		/// <summary>
		/// Multiplies minZ and maxZ before they reach the effect. The default of 1 leaves the
		/// measured range as it is; each update that has a current step overwrites it.
		/// </summary>
		public float edgeBlurRate = 1.0f;
		#region field proxy
		//show blade's blurWidth by changing edgeBlurRate 면도기부분을 바꾸어주는 속성들
		//블레이드엮 효과에 활용됨
		public float curveRate;

		/// <summary>
		/// This field and the blur settings around it are written only by UpdateCharacterDetail
		/// from the active steps. They reach the effect under matching parameter names, with
		/// curveRate sent as "CurvRate".
		/// </summary>
		public float spreadRate;

		public float swingAngle;

		public float blurAllRate;

		public float blurWidthRate;

		public float blurRadiusRate;
		#endregion
		#endregion
		#endregion

		#region Override Methods

		/// <summary>
		/// Counts come only from the root's mesh container, which holds the single blade mesh, so
		/// they are not multiplied by the blade count. Both stay zero when there is no container or
		/// no mesh.
		/// </summary>
		public override void GetProperties(out int numVertices, out int numFaces)
		{
			numVertices = 0;
			numFaces = 0;
			FrameDerived boneFrame = this.frameRoot;
			MeshContainerDerived meshContainer = (MeshContainerDerived)(boneFrame.MeshContainer);
			if (meshContainer != null)
			{
				if (meshContainer.MeshData.Mesh != null)
				{
					numVertices = meshContainer.MeshData.Mesh.NumberVertices;
					numFaces = meshContainer.MeshData.Mesh.NumberFaces;
				}
			}
		}

		/// <summary>
		/// 스킨의 블레이드개수들을 리허설한다.
		/// </summary>
		/// <returns></returns>
		public override MemoryStream GetSkinSpecificData()
		{
			return GetSkinSpecificData(this);
		}

		public override void SetSkinSpecificData(MemoryStream st)
		{
			SetSkinSpecificData(this, st);
		}

		/// <summary>
		/// Writes one row with its schema. WriteXml leaves the stream positioned at its end, so a
		/// caller must rewind it before reading it back.
		/// </summary>
		private static MemoryStream GetSkinSpecificData(Character characterIn)
		{
			BladeCharacter instance = (BladeCharacter)characterIn;
			DataSet dsSkinData = GenerateSkinSpecificDataSet(characterIn.TypeName);
			DataTable dtable = dsSkinData.Tables[0];
			DataRow row = dtable.NewRow();
			dtable.Rows.Add(row);

			row["noBlades"] = instance.noBlades;
			row["bladeStrideAngle1st"] = instance.bladeStrideAngle1st;
			row["bladeStrideAngle2nd"] = instance.bladeStrideAngle2nd;

			MemoryStream dataStream = new MemoryStream();
			dsSkinData.WriteXml(dataStream, XmlWriteMode.WriteSchema);
			dsSkinData.Dispose();
			return dataStream;
		}

		/// <summary>
		/// Reads from the stream's current position, without rewinding, and uses only the first
		/// row. An empty table throws at Rows[0]. The casts expect int and float values, as set by
		/// the shared schema.
		/// </summary>
		private static void SetSkinSpecificData(Character characterIn, MemoryStream st)
		{
			BladeCharacter instance = (BladeCharacter)characterIn;
			DataSet dsSkinData = GenerateSkinSpecificDataSet(characterIn.TypeName);
			dsSkinData.ReadXml(CreateSafeXmlReader(st), XmlReadMode.ReadSchema);
			DataTable dtable = dsSkinData.Tables[0];
			DataRow row = dtable.Rows[0];

			instance.noBlades = (int)(row["noBlades"]);
			instance.bladeStrideAngle1st = (float)(row["bladeStrideAngle1st"]);
			instance.bladeStrideAngle2nd = (float)(row["bladeStrideAngle2nd"]);

			dsSkinData.Dispose();
		}

		/// <summary>
		/// 여러 소스중에서 왼쪽을 강하게 처리하여 고려한다.
		/// </summary>
		/// <param name="stCurrent"></param>
		/// <returns></returns>
		override public System.IO.MemoryStream SetSkinCopyInheritanceData(System.IO.MemoryStream stCurrent, System.IO.MemoryStream stFirstSkin)
		{
			return SetSkinCopyInheritanceData(this, stCurrent, stFirstSkin);
		}

		/// <summary>
		/// 여러 소스중에서 왼쪽을 강하게 처리하여 고려한다.
		/// </summary>
		/// <param name="stCurrent"></param>
		/// <returns></returns>
		private static System.IO.MemoryStream SetSkinCopyInheritanceData(Character characterIn, System.IO.MemoryStream stCurrent, System.IO.MemoryStream stFirstSkin)
		{
			stCurrent.Position = 0;
			DataSet dsCurrent = GenerateSkinSpecificDataSet(characterIn.TypeName);
			dsCurrent.ReadXml(CreateSafeXmlReader(stCurrent), XmlReadMode.ReadSchema);
			DataTable dtCurrent = dsCurrent.Tables[0];
			DataRow rowCurrent = dtCurrent.Rows[0];

			stFirstSkin.Position = 0;
			DataSet dsSource = GenerateSkinSpecificDataSet(characterIn.TypeName);
			dsSource.ReadXml(CreateSafeXmlReader(stFirstSkin), XmlReadMode.ReadSchema);
			DataTable dtSource = dsSource.Tables[0];
			DataRow rowSource = dtSource.Rows[0];

			DataSet dsSkinData = GenerateSkinSpecificDataSet(characterIn.TypeName);
			DataTable dtable = dsSkinData.Tables[0];
			DataRow row = dtable.NewRow();
			dtable.Rows.Add(row);

			row["noBlades"] = rowSource["noBlades"];
			row["bladeStrideAngle1st"] = rowSource["bladeStrideAngle1st"];
			row["bladeStrideAngle2nd"] = rowSource["bladeStrideAngle2nd"];

			MemoryStream dataStream = new MemoryStream();
			dsSkinData.WriteXml(dataStream, XmlWriteMode.WriteSchema);
			dsSkinData.Dispose();
			dsCurrent.Dispose();
			dsSource.Dispose();

			return dataStream;
		}

		/// <summary>
		/// Schema shared by the skin read, write and copy methods. The DataSet is named after the
		/// character type, which becomes the root element of the XML that is written.
		/// </summary>
		private static DataSet GenerateSkinSpecificDataSet(string characterTypeName)
		{
			DataSet dsSkinData = new DataSet(characterTypeName);
			DataTable dtable = new DataTable();
			dsSkinData.Tables.Add(dtable);
			dtable.Columns.Add(new DataColumn("noBlades", typeof(int)));
			dtable.Columns.Add(new DataColumn("bladeStrideAngle1st", typeof(float)));
			dtable.Columns.Add(new DataColumn("bladeStrideAngle2nd", typeof(float)));

			return dsSkinData;
		}


		/// <summary>
		/// The animation returned installs a BladeAction, so its step list holds BladeActionStep
		/// entries that the loading and update code cast to that type.
		/// </summary>
		public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
		{
			BoneAction boneAction = new BladeCharacterAnimation(
				this, boneActionType, scale);
			return boneAction;
		}


		/// <summary>
		/// extended action data(rh)
		/// </summary>
		public override System.IO.MemoryStream GetAnimationSepecialDataSetStream()
		{
			return GetAnimationSepecialDataSetStream(this);
		}

		public override void SetSpecialAnimationData(System.IO.MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
		{
			SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
		}

		/// <summary>
		/// extended action data(rh)
		/// </summary>
		/// <param name="st"></param>
		private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction,
		 out IUseTexcturePack txUser,
				  out string txCharacterGuid,
				   out string txMeshGuid)
		{
			txUser = null;
			txCharacterGuid = null;
			txMeshGuid = null;

			DataSet dsAnimationEtc = GenerateAnimationSepecialDataSet(characterIn.TypeName);
			dsAnimationEtc.ReadXml(CreateSafeXmlReader(st), XmlReadMode.ReadSchema);

			BladeCharacter instance = (BladeCharacter)characterIn;

			DataTable table = dsAnimationEtc.Tables["StepTable"];

			foreach (DataRow row in table.Rows)
			{
				BladeActionStep step = new BladeActionStep();
				// Parent is set before the step is added, so each step points to the list that
				// holds it.
				step.parent = boneAction.additionalAction;
				step.timeScaleReading = (int)(row["TimeScaleReading"]);
				step.softingStart = (bool)(row["SoftingStart"]);
				step.softingFinish = (bool)(row["SoftingFinish"]);
				step.smothStart = (bool)(row["SmothStart"]);
				step.smothFinish = (bool)(row["SmothFinish"]);
				step.softTf = (float)(row["SoftTf"]);
				step.softTfm = (float)(row["SoftTfm"]);
				step.softTr = (float)(row["SoftTr"]);
				step.softTrm = (float)(row["SoftTrm"]);

				step.bladeCurveRate = (float)(row["CurveRate"]);
				step.bladeSpreadRate = (float)(row["SpreadRate"]);
				step.bladeSwingAngle = (float)(row["SwingAngle"]);
				step.bladeBlurAllRate = (float)(row["BlurAllRate"]);
				step.bladeBlurWidthRate = (float)(row["BlurWidthRate"]);
				step.bladeBlurRadiusRate = (float)(row["BlurRadiusRate"]);
				step.bladeEdgeBlurRate = (float)(row["EdgeBlurRate"]);

				step.parent.steps.Add(step);
			}
			dsAnimationEtc.Dispose();
		}

		/// <summary>
		/// Writes one row per step of the current boneAction. The cast throws if boneAction is not
		/// a BladeCharacterAnimation. The returned stream is positioned at its end.
		/// </summary>
		private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
		{
			BladeCharacter instance = (BladeCharacter)characterIn;
			BladeCharacter.BladeCharacterAnimation action = (BladeCharacter.BladeCharacterAnimation)instance.boneAction;

			DataSet dataset = GenerateAnimationSepecialDataSet(characterIn.TypeName);
			DataTable table = dataset.Tables["StepTable"];
			DataRow row;
			foreach (BladeActionStep step in action.additionalAction.steps)
			{
				row = table.NewRow();
				table.Rows.Add(row);

				row["TimeScaleReading"] = step.timeScaleReading;
				row["SoftingStart"] = step.softingStart;
				row["SoftingFinish"] = step.softingFinish;
				row["SmothStart"] = step.smothStart;
				row["SmothFinish"] = step.smothFinish;
				row["SoftTf"] = step.softTf;
				row["SoftTfm"] = step.softTfm;
				row["SoftTr"] = step.softTr;
				row["SoftTrm"] = step.softTrm;

				row["CurveRate"] = step.bladeCurveRate;
				row["SpreadRate"] = step.bladeSpreadRate;
				row["SwingAngle"] = step.bladeSwingAngle;
				row["BlurAllRate"] = step.bladeBlurAllRate;
				row["BlurWidthRate"] = step.bladeBlurWidthRate;
				row["BlurRadiusRate"] = step.bladeBlurRadiusRate;
				row["EdgeBlurRate"] = step.bladeEdgeBlurRate;
			}

			MemoryStream dataStream = new MemoryStream();
			dataset.WriteXml(dataStream, XmlWriteMode.WriteSchema);
			return dataStream;
		}

		/// <summary>
		/// These column names and types are the stored format. Reading and writing both use them,
		/// so renaming a column would stop existing streams from loading.
		/// </summary>
		private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
		{
			DataSet dataset = new DataSet(characterTypeName);
			DataTable table = new DataTable("StepTable");
			dataset.Tables.Add(table);

			table.Columns.Add(new DataColumn("TimeScaleReading", typeof(System.Int32)));
			table.Columns.Add(new DataColumn("SoftingStart", typeof(System.Boolean)));
			table.Columns.Add(new DataColumn("SoftingFinish", typeof(System.Boolean)));
			table.Columns.Add(new DataColumn("SmothStart", typeof(System.Boolean)));
			table.Columns.Add(new DataColumn("SmothFinish", typeof(System.Boolean)));
			table.Columns.Add(new DataColumn("SoftTf", typeof(System.Single)));
			table.Columns.Add(new DataColumn("SoftTfm", typeof(System.Single)));
			table.Columns.Add(new DataColumn("SoftTr", typeof(System.Single)));
			table.Columns.Add(new DataColumn("SoftTrm", typeof(System.Single)));
			table.Columns.Add(new DataColumn("CurveRate", typeof(float)));
			table.Columns.Add(new DataColumn("SpreadRate", typeof(float)));
			table.Columns.Add(new DataColumn("SwingAngle", typeof(float)));
			table.Columns.Add(new DataColumn("BlurAllRate", typeof(float)));
			table.Columns.Add(new DataColumn("BlurWidthRate", typeof(float)));
			table.Columns.Add(new DataColumn("BlurRadiusRate", typeof(float)));
			table.Columns.Add(new DataColumn("EdgeBlurRate", typeof(float)));

			return dataset;
		}

		/// <summary>
		/// initize a typical blade character 블레이드어린 문자 초기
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
		/// Clone an instance of a blade character from existing instance.
		/// </summary>
		/// <returns></returns>
		public override Character Clone()
		{
			BladeCharacter clonedCharacter = new BladeCharacter();

			clonedCharacter.noBlades = this.noBlades;
			clonedCharacter.bladeStrideAngle1st = this.bladeStrideAngle1st;
			clonedCharacter.bladeStrideAngle2nd = this.bladeStrideAngle2nd;
			clonedCharacter.maxZ = this.maxZ;
			clonedCharacter.minZ = this.minZ;

			clonedCharacter = (BladeCharacter)(this.Clone(clonedCharacter));
			clonedCharacter.bladeFrames = FrameDerived.GetContainingFrames(clonedCharacter.frameRoot);
			return clonedCharacter;
		}


		/// <summary>
		/// Creates the animation.
		/// </summary>
		protected override void CreateAnimation(string file)
		{
			Mesh meshOrignal = null;
			GraphicsStream adjacencyBuffer;
			ExtendedMaterial[] mtrl;

			CreateAnimationSingleMesh(file, true, out meshOrignal, out adjacencyBuffer, out mtrl);

			this.EmptyMeshContainers();

			if (skeletonObjectOnly == false)
			{
				// Both names refer to the same mesh. SetupBladeGeometry measures a position-only
				// clone, so the mesh stored on the root keeps its own vertex format.
				Mesh meshCurrent = meshOrignal;
				Mesh meshOriginal = meshOrignal;

				this.SetupBladeGeometry(meshOriginal);
				MeshData meshData = frameRoot.MeshContainer.MeshData;
				meshData.Mesh = meshCurrent;
				frameRoot.MeshContainer.MeshData = meshData;

				//update material color
				for (int i = 0; i < mtrl.Length; i++)
				{
					Material objMaterial = mtrl[i].Material3D;
					objMaterial.AmbientColor = objMaterial.DiffuseColor;
					mtrl[i].Material3D = objMaterial;
					hasTransparentMaterial = true;
				}
				frameRoot.MeshContainer.SetMaterials(mtrl);
				((MeshContainerDerived)(frameRoot.MeshContainer)).SetOriginalMaterial(mtrl);

				//set textures alpha state see if they really has alpha blending
				if (this.isImportingCharacter == true)
				{
					// One false entry per material during import, so the indexed write below stays
					// inside the list.
					this.textureAlphaStates = new ArrayList();
					for (int i = 0; i < mtrl.Length; i++)
					{
						this.textureAlphaStates.Add(false);
					}
				}

				//create foe the character
				Texture[] meshTextures = new Texture[mtrl.Length];
				for (int i = 0; i < mtrl.Length; i++)
				{
					if (mtrl[i].TextureFilename != null)
					{
						if (this.isImportingCharacter == true)
						{
							// During import, texture paths are the mesh folder plus the material's
							// file name. A missing or unreadable file shows a message box and then
							// throws FileNotFoundException, which ends the load.
							string textureFileWholeName = this.bodyMeshPath + mtrl[i].TextureFilename;
							try
							{
								meshTextures[i] = TextureLoader.FromFile(device, textureFileWholeName);
								bool result = My3DUtil.TextureContainesAlpha(meshTextures[i]);
								if (this.textureAlphaStates == null)
								{
									this.textureAlphaStates = new ArrayList();
								}
								this.textureAlphaStates[i] = result;
								if (this.textureFileNames == null)
									this.textureFileNames = new ArrayList();
								this.textureFileNames.Add(textureFileWholeName);
							}
							catch
							{
								System.Windows.Forms.MessageBox.Show("Can not find file: " + textureFileWholeName);
								throw new FileNotFoundException(textureFileWholeName);
							}
						}
						else
						{
							// Outside import, a texture is loaded from the stream whose stored
							// file name equals the material's. If that load fails, the slot stays
							// null and the subset draws without a texture.
							if (this.textureFileNames_FromSourceFile != null
								&& this.textureStreams != null
								&& this.textureStreams.Count > 0)
							{
								for (int j = 0; j < textureFileNames_FromSourceFile.Count; j++)
								{
									if (mtrl[i].TextureFilename == (string)textureFileNames_FromSourceFile[j])
									{
										try
										{
											meshTextures[i] = TextureLoader.FromStream(device, (Stream)textureStreams[j]);
										}
										catch
										{
											//Example: 	Meshes\\Blade3\\Round2\\Figure_mark_round2_razor_shining.dds' 
											//is not a valid file name  텍스쳐가 없는경우입니다.

										}
									}
								}
							}
						}
					}
				}
				((MeshContainerDerived)frameRoot.MeshContainer).SetTextures(meshTextures);

				// Stops at the first material whose diffuse alpha is below 255, or whose loaded
				// texture was recorded as having alpha, and marks the character transparent.
				for (int i = 0; i < mtrl.Length; i++)
				{
					Material material = mtrl[i].Material3D;
					Color colorTemp = material.Diffuse;
					if (colorTemp.A < 255)
					{
						hasTransparentMaterial = true;
						break;
					}
					else
					{
						if (meshTextures[i] != null)
						{
							if ((bool)(this.textureAlphaStates[i]) == true)
							{
								hasTransparentMaterial = true;
								break;
							}
						}
					}
				}
				//clean
				adjacencyBuffer.Close();
				//dispose according mesh
				if (xFileStream != null) { xFileStream.Close(); xFileStream = null; }

				// The source texture streams are closed and released once the textures exist, so a
				// later reload needs new streams.
				this.textureFileNames_FromSourceFile = null;
				if (this.textureStreams != null)
				{
					for (int i = 0; i < textureStreams.Count; i++)
					{
						Stream texturStream = (Stream)(textureStreams[i]);
						texturStream.Close();
						texturStream = null;

					}
					this.textureStreams = null;
				}
			}

			// Runs even for skeleton-only loads, so the blade frames exist whether or not a mesh
			// was attached.
			this.AddBladeFrames(this.noBlades);
		}

		/// <summary>
		/// The root bone is given a length of twice its width; every other bone keeps the length
		/// passed in.
		/// </summary>
		protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
		{
			if (frame == frameRoot)
			{
				return 2 * boneWidth;
			}
			else
			{
				return boneLength;
			}
		}

		/// <summary>
		/// Only update it with the same bone number
		/// 동일본 넘버를 갖는 경우에만 갱신합니다.
		/// </summary>
		/// <param name="characterWithNewSkin"></param>
		public override void ChangeCharacterSkin(Character characterWithNewSkin)
		{

			// The Z range is taken from the new skin before the base swap, so the blade effect
			// uses the new mesh's extent. Blade count and stride angles are not copied here.
			this.minZ = ((BladeCharacter)characterWithNewSkin).minZ;
			this.maxZ = ((BladeCharacter)characterWithNewSkin).maxZ;
			base.ChangeCharacterSkin(characterWithNewSkin);
		}

		public override void TransplantMesh(MeshContainerSet meshContainerSet)
		{
			base.TransplantMesh(meshContainerSet);
		}
		#endregion

		#region Mine methods
		/// <summary>
		/// Measures the blade mesh: the object radius from the largest absolute X
		/// and the Z range used by the blade effect.
		/// </summary>
		private void SetupBladeGeometry(Mesh meshOriginal)
		{
			this.maxZ = float.MinValue;
			this.minZ = float.MaxValue;

			Mesh meshCur = meshOriginal.Clone(
				meshOriginal.Options.Value,
				CustomVertex.PositionOnly.Format,
				device);
			VertexBuffer buffer = (VertexBuffer)(meshCur.VertexBuffer);

			CustomVertex.PositionOnly[] vertices = (CustomVertex.PositionOnly[])buffer.Lock(0, typeof(CustomVertex.PositionOnly),
				LockFlags.None, new int[] { meshCur.NumberVertices });

			float absoluteMaxx = float.MinValue;
			foreach (CustomVertex.PositionOnly vertex in vertices)
			{
				if (absoluteMaxx < System.Math.Abs(vertex.X))
				{
					absoluteMaxx = System.Math.Abs(vertex.X);
				}
				if (this.maxZ < vertex.Z)
				{
					this.maxZ = vertex.Z;
				}
				if (this.minZ > vertex.Z)
				{
					this.minZ = vertex.Z;
				}
			}
			this.objectRadius = absoluteMaxx;

			meshCur.VertexBuffer.Unlock();
			meshCur.Dispose();
		}

		/// <summary>
		/// add blade frames for intial rendering cc
		/// </summary>
		/// <param name="numBlades"></param>
		public void AddBladeFrames(int numBlades)
		{
			this.frameRoot.Name = FrameRootDefaultName;
			for (int i = 0; i < numBlades; i++)
			{
				FrameDerived child = new FrameDerived();
				child.character = this;
				child.Name = "blade_" + (i + 1).ToString();
				child.isBoneFrame = true;
				child.MeshContainer =
					(MeshContainer)new MeshContainerDerived();

				// Every blade starts with a 90 degree Z rotation. In DirectX's row-vector order,
				// the Y rotation multiplied on the left below is applied before it.
				Matrix leftTrans = Matrix.RotationZ(Geometry.DegreeToRadian(90.0f));

				float rotationY = this.bladeStrideAngle1st * i;
				rotationY = 0.0f;
				// Builds the blade's angle by adding the first stride for even j and the second
				// for odd j. Example with 180 and 90: i=2 adds 180+90 for 270, and i=3 adds
				// 180+90+180 for 450.
				for (int j = 0; j < i; j++)
				{
					if (j % 2 == 0)
					{
						rotationY += this.bladeStrideAngle1st;
					}
					else
					{
						rotationY += this.bladeStrideAngle2nd;
					}
				}
				leftTrans = Matrix.RotationY(Geometry.DegreeToRadian(rotationY)) * leftTrans;
				child.TransformationMatrix = leftTrans;
				// The current and previous transforms start equal.
				child.TransformMatrixPrev = leftTrans;

				Frame.AppendChild(this.frameRoot, child);
			}
			this.bladeFrames = FrameDerived.GetContainingFrames(this.frameRoot);
		}


		/// <summary>
		/// Generates the thumbneil image.
		/// </summary>
		/// <param name="noBlades">Number of blades.</param>
		/// <param name="bladeStrideAngle1st">First stride angle.</param>
		/// <param name="bladeStrideAngle2nd">Second stride angle.</param>
		public Bitmap GenerateThumbneilImage(int noBlades, float bladeStrideAngle1st, float bladeStrideAngle2nd)
		{
			// Blocks the window's own rendering and waits for the frame in progress, so the
			// device's targets and transforms are not changed while another render is using them.
			this.graphicWindow.renderBlocked = true;
			this.graphicWindow.WaitUntilCurrentRenderingFinish();

			if (GetDeviceIndex(device) == -1)
			{
				SetStaticProperties(device);
			}

			this.graphicWindow.SetThumneilLighting();
			this.graphicWindow.SaveRenderStates();

			Bitmap bmp = null;
			// View and projection are saved here and restored after the try. The catch is empty,
			// so restoring also happens when rendering fails.
			Matrix matViewBackup = this.device.Transform.View;
			Matrix matProjectBackup = this.device.Transform.Projection;
			try
			{
				// Mesh, materials and textures are taken before frameRoot is replaced by the
				// loaded dummy hierarchy, then attached to the new root below.
				Mesh meshOrignal = this.frameRoot.MeshContainer.MeshData.Mesh;
				ExtendedMaterial[] materials = this.frameRoot.MeshContainer.GetMaterials();
				Texture[] meshTextures = ((MeshContainerDerived)(this.frameRoot.MeshContainer)).GetTextures();

				AllocateHierarchyDerived boneHierarchy = new AllocateHierarchyDerived(this);
				string hierarchyFile = Application.StartupPath + "\\Media\\Character\\Mis\\dummy.x";

				animationRootFrame =
					Mesh.LoadHierarchyFromFile(
					hierarchyFile,
					MeshFlags.SystemMemory,
					device,//device,
					boneHierarchy,
					null);
				this.frameRoot = (FrameDerived)animationRootFrame.FrameHierarchy;

				// Clears the root's translation so the blades are centred on the origin the camera
				// looks at.
				Matrix mat = this.frameRoot.TransformationMatrix;
				mat.M41 = 0;
				mat.M42 = 0;
				mat.M43 = 0;
				this.frameRoot.TransformationMatrix = mat;

				this.SetupBoneMatrices(this.frameRoot);

				// The arguments overwrite the instance's fields, so the character keeps these
				// blade settings and the new frames after the method returns.
				this.noBlades = noBlades;
				this.bladeStrideAngle1st = bladeStrideAngle1st;
				this.bladeStrideAngle2nd = bladeStrideAngle2nd;
				this.AddBladeFrames(this.noBlades);

				this.EmptyMeshContainers();
				MeshData meshData = this.frameRoot.MeshContainer.MeshData;
				meshData.Mesh = meshOrignal;
				((MeshContainerDerived)(frameRoot.MeshContainer)).SetMaterials(materials);
				((MeshContainerDerived)(frameRoot.MeshContainer)).SetTextures(meshTextures);
				frameRoot.MeshContainer.MeshData = meshData;
				this.Position = new Vector3(0, 0, 0);

				this.isRenderingThumbNeil = true;

				// A 128x128 A8R8G8B8 target with a 16-bit depth buffer. The copy texture is in the
				// managed pool so it can be locked after the scene ends.
				int size = 128;
				Texture texture = null;
				Surface surface = null;
				RenderToSurface renderer = null;
				renderer = new RenderToSurface(this.device, size, size,
					Format.A8R8G8B8, true, DepthFormat.D16);

				texture = new Texture(this.device,
					size, size,
					1, Usage.None,
					Format.A8R8G8B8,
					Pool.Managed);
				surface = texture.GetSurfaceLevel(0);

				Viewport vpView = new Viewport();
				vpView.Width = size;
				vpView.Height = size;
				vpView.MaxZ = 1.0f;

				renderer.BeginScene(surface, vpView);
				{
					try
					{
						this.device.Clear(ClearFlags.Target | ClearFlags.ZBuffer,
							System.Drawing.Color.Gray, 1.0f, 0);

						this.device.Transform.World = Matrix.Identity;
						this.device.RenderState.FillMode = FillMode.Solid;

						//1. inigiailze 3dviewer data
						//adjust accroding chararcter
						Vector3 eyePos = new Vector3(-1, 0, 0);
						eyePos.Normalize();
						// Camera distance is objectRadius / sin(22.5 degrees), so a sphere of that
						// radius fits the 45 degree field of view. Example: radius 1 gives about
						// 2.613, with the near plane at about 0.261 and the far plane at about
						// 7.84.
						eyePos *= this.objectRadius / (float)(Math.Sin(Geometry.DegreeToRadian(45f / 2)));
						Matrix matView = Matrix.LookAtLH(
							eyePos,
							Vector3.Empty,
							new Vector3(0, 1, 0));
						this.device.Transform.View = matView;

						Matrix matProj = Matrix.PerspectiveFovLH(
							(float)(Math.PI / 4),
							1.0f,
							eyePos.Length() / 10,
							eyePos.Length() * 3);
						this.device.Transform.Projection = matProj;

						// RenderBegin reaches DrawMesh, which takes its fixed-function path
						// because isRenderingThumbNeil is set.
						this.RenderBegin();
					}
					catch
					{
						// On failure the scene is ended and all three objects are disposed. The
						// plain Exception then reaches the outer empty catch, so the method
						// returns null.
						renderer.EndScene(Filter.Point);
						texture.Dispose();
						surface.Dispose();
						renderer.Dispose();
						throw new Exception();
					}
				}
				renderer.EndScene(Filter.Point);


				// Save the bits out
				SurfaceDescription surfaceDesc = texture.GetLevelDescription(0);

				bmp = new Bitmap(size, size);
				// The locked array is indexed [row, column]. Each 32-bit value is passed to
				// Color.FromArgb as a packed ARGB colour.
				uint[,] lockedColor = (uint[,])texture.LockRectangle(
					typeof(uint), 0, LockFlags.None, new int[] { surfaceDesc.Width, surfaceDesc.Height });

				for (int h = 0; h < size; ++h)
				{
					for (int w = 0; w < size; ++w)
					{
						bmp.SetPixel(w, h, Color.FromArgb((int)lockedColor[h, w]));
					}
				}
				texture.UnlockRectangle(0);

				texture.Dispose();
				surface.Dispose();
				renderer.Dispose();
			}
			catch
			{ }

			// Runs whether rendering succeeded or not, putting back lighting, render states, the
			// saved view and projection, and the render flags.
			this.graphicWindow.RestoreLighting();
			this.graphicWindow.RestoreRenderStates();
			this.device.Transform.View = matViewBackup;
			this.device.Transform.Projection = matProjectBackup;
			this.isRenderingThumbNeil = false;

			this.graphicWindow.renderBlocked = false;

			return bmp;
		}

		/// <summary>
		/// After the base ground placement, the position is raised by ObjectRadius. ObjectCenter is
		/// Position, so a blade spinning about its centre sits fully above the ground.
		/// </summary>
		public override void SetOnGroundPosition(Vector3 vPos)
		{
			base.SetOnGroundPosition(vPos);

			this.Position = this.Position
				+ new Microsoft.DirectX.Vector3(
				0, this.ObjectRadius, 0);
		}
		#endregion

		#region Render methods
		/// <summary>
		/// Between the current and next steps, the fraction of time elapsed is passed through
		/// GetSoftedElapseTime with the current step's softing settings, and each setting is
		/// blended linearly. Example: steps at 10 and 20 with curve 0 and 1, reading 15, gives 0.5
		/// before softing; if that comes back as 0.5, curveRate is 0.5. With no next step, the
		/// current step's values are held. With no current step, the fields keep their last values.
		/// </summary>
		public override void UpdateCharacterDetail(float timeScaleReading,
			int currentTimeScalerReading,
			ref int timeScalerReadingSaved,
			bool isUpdateStepPositionToo,
			bool withFreeFallEffect,
			bool isPlayingAnimation,
			bool isGoFreeAnimation,
			bool isSettingDynamicStepPosition,
			bool isSettingFreeFall)
		{
			AdditionalAction additionalAction = this.boneAction.additionalAction;
			BaseStep curStep;
			BaseStep preStep;
			BaseStep nextStep;
			int curStepIndex = 0;
			int prevStepIndex = 0;
			int nextStepIndex = 0;

			float readingTimeScale = timeScaleReading;
			additionalAction.GetPrevAndCurrentAndNextSteps(
				readingTimeScale,
				out preStep,
				out curStepIndex,
				out curStep,
				out prevStepIndex,
				out nextStep,
				out nextStepIndex);
			BladeActionStep preStepBlade = (BladeActionStep)preStep;
			BladeActionStep curStepBlade = (BladeActionStep)curStep;
			BladeActionStep nextStepBlade = (BladeActionStep)nextStep;

			if (curStepBlade != null)
			{
				if (nextStepBlade != null)
				{
					//timeScaleReading blade

					float elapseTime =
						My3DUtil.GetSoftedElapseTime(
						(timeScaleReading - curStepBlade.timeScaleReading) /
						(nextStepBlade.timeScaleReading - curStepBlade.timeScaleReading),
						curStepBlade);

					this.curveRate =
						curStepBlade.bladeCurveRate
						+ (nextStepBlade.bladeCurveRate - curStepBlade.bladeCurveRate) * elapseTime;
					this.spreadRate =
						curStepBlade.bladeSpreadRate
						+ (nextStepBlade.bladeSpreadRate - curStepBlade.bladeSpreadRate) * elapseTime;
					this.swingAngle =
						curStepBlade.bladeSwingAngle
						+ (nextStepBlade.bladeSwingAngle - curStepBlade.bladeSwingAngle) * elapseTime;
					this.blurAllRate =
						curStepBlade.bladeBlurAllRate
						+ (nextStepBlade.bladeBlurAllRate - curStepBlade.bladeBlurAllRate) * elapseTime;
					this.blurWidthRate =
						curStepBlade.bladeBlurWidthRate
						+ (nextStepBlade.bladeBlurWidthRate - curStepBlade.bladeBlurWidthRate) * elapseTime;
					this.blurRadiusRate =
						curStepBlade.bladeBlurRadiusRate
						+ (nextStepBlade.bladeBlurRadiusRate - curStepBlade.bladeBlurRadiusRate) * elapseTime;
					this.edgeBlurRate =
						curStepBlade.bladeEdgeBlurRate
						+ (nextStepBlade.bladeEdgeBlurRate - curStepBlade.bladeEdgeBlurRate) * elapseTime;
				}
				else
				{
					this.curveRate = curStepBlade.bladeCurveRate;
					this.spreadRate = curStepBlade.bladeSpreadRate;
					this.swingAngle = curStepBlade.bladeSwingAngle;
					this.blurAllRate = curStepBlade.bladeBlurAllRate;
					this.blurWidthRate = curStepBlade.bladeBlurWidthRate;
					this.blurRadiusRate = curStepBlade.bladeBlurRadiusRate;
					this.edgeBlurRate = curStepBlade.bladeEdgeBlurRate;
				}
			}

			base.UpdateCharacterDetail(
				timeScaleReading,
				currentTimeScalerReading,
				ref timeScalerReadingSaved,
				isUpdateStepPositionToo,
				withFreeFallEffect,
				isPlayingAnimation,
				isGoFreeAnimation,
				isSettingDynamicStepPosition,
				isSettingFreeFall);

		}
		/// <summary>
		/// Blade drawing happens only when solid materials are not being rendered. The frames are
		/// sorted by the eye vector first so that DrawMesh draws them in that order, and then the
		/// action's own effect is drawn.
		/// </summary>
		protected override void RenderBegin()
		{
			if (this.renderSolidMaterials == false)
			{
				//set order blade imaged
				Vector3 eyePt = this.graphicWindow.vEyePt - this.Position;
				this.bladeFrames.Sort(new FrameSortClass(eyePt));
				this.DrawMesh();

				if (this.boneAction != null)
				{
					boneAction.RenderEffect();
				}
			}
		}

		/// <summary>
		/// For each of the first noBlades sorted frames and each material subset, sets the effect
		/// parameters and draws the shared mesh with that blade's transform. Nothing is drawn when
		/// no effect exists for the device.
		/// </summary>
		public void DrawMesh()
		{
			//유니폼한 엮을 생성합니다.

			if (this.bladeEffect == null)
			{
				this.bladeEffect = effectContainer.GetEffect(this.device);
			}
			if (this.bladeEffect == null)
			{
				return;
			}

			Mesh meshOrginal = this.frameRoot.MeshContainer.MeshData.Mesh;

			for (int i = 0; i < this.noBlades; i++)
			{
				//drawSubset per blade
				FrameDerived bladeFrame = (FrameDerived)(bladeFrames[i]);
				MeshContainerDerived meshContainer = (MeshContainerDerived)(bladeFrame.MeshContainer);

				Matrix retVal;
				//Trans Matrix Building..., because of explosions :)
				//just CombinedMatrix
				if (meshContainer.explosionSize != 0.0f)
				{
					// During an explosion, the character's world matrix is removed, the explode
					// matrix is applied in character-local space, and the world matrix is applied
					// again, following DirectX's row-vector order.
					retVal = bladeFrame.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * meshContainer.explodeMatrice * this.Matrix;
				}
				else
				{
					retVal = bladeFrame.CombinedTransformationMatrix;
				}

				if (this.drawInTransparent == false)
				{
					ExtendedMaterial[] meshMaterials = this.frameRoot.MeshContainer.GetMaterials();
					Texture[] meshTextures = ((MeshContainerDerived)(this.frameRoot.MeshContainer)).GetTextures();

					// Alpha blending is switched on in both branches and is not switched off again
					// in this method.
					this.device.RenderState.AlphaBlendEnable = true;
					this.device.RenderState.SourceBlend = Blend.SourceAlpha;
					this.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
					for (int j = 0; j < meshMaterials.Length; j++)
					{
						Material objMaterial = meshMaterials[j].Material3D;
						// Specular is turned on only for materials with a non-zero specular
						// colour. It is reset to false when the method ends.
						if (objMaterial.Specular.R != 0
							|| objMaterial.Specular.G != 0
							|| objMaterial.Specular.B != 0)
						{
							this.device.RenderState.SpecularEnable = true;
						}
						else
						{
							this.device.RenderState.SpecularEnable = false;
						}
						this.device.SetTexture(0, meshTextures[j]);

						Microsoft.DirectX.Direct3D.Effect blade = this.bladeEffect;

						Vector3 vLight0;
						Vector3 vLight1;

						if (lightingEnabled)
						{
							vLight0 = device.Lights[0].Direction;
							vLight0.Normalize();
							vLight1 = device.Lights[1].Direction;
							vLight1.Normalize();
						}
						else
						{
							vLight0 = Vector3.Empty;
							vLight1 = Vector3.Empty;
						}

						try
						{
							blade.SetValue("World", retVal);
							blade.SetValue("View", this.graphicWindow.matView);
							blade.SetValue("Proj", this.graphicWindow.matProj);
							blade.SetValue("LightDir0", new Vector4(-vLight0.X, -vLight0.Y, -vLight0.Z, 0.0f));
							blade.SetValue("LightDir1", new Vector4(-vLight1.X, -vLight1.Y, -vLight1.Z, 0.0f));
							blade.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 1.0f));
							blade.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, 1.0f));

							blade.SetValue("EyeLocation", new Vector4(this.graphicWindow.vEyePt.X, this.graphicWindow.vEyePt.Y, this.graphicWindow.vEyePt.Z, 1.0f));

							// The device's ambient render state is scaled to 0..1 and multiplied
							// into the material's ambient colour. Example: ambient 128 and
							// material red 1.0 give about 0.502.
							System.Drawing.Color ambientBefore = device.RenderState.Ambient;
							ColorValue colorValueA = new ColorValue((float)ambientBefore.R / 255, (float)ambientBefore.G / 255, (float)ambientBefore.B / 255);

							blade.SetValue("AmbientColor", new Vector4(objMaterial.AmbientColor.Red * colorValueA.Red, objMaterial.AmbientColor.Green * colorValueA.Green, objMaterial.AmbientColor.Blue * colorValueA.Blue, objMaterial.AmbientColor.Alpha));
							blade.SetValue("DiffuseColor", new Vector4(objMaterial.DiffuseColor.Red, objMaterial.DiffuseColor.Green, objMaterial.DiffuseColor.Blue, objMaterial.DiffuseColor.Alpha));
							blade.SetValue("SpecularColor", new Vector4(objMaterial.SpecularColor.Red, objMaterial.SpecularColor.Green, objMaterial.SpecularColor.Blue, objMaterial.SpecularColor.Alpha));
							blade.SetValue("SpecularPower", objMaterial.SpecularSharpness);
							blade.SetValue("Radius", this.objectRadius);

							blade.SetValue("CurvRate", this.curveRate);
							blade.SetValue("SpreadRate", this.spreadRate);
							blade.SetValue("SwingAngle", this.swingAngle);
							blade.SetValue("MaxZ", this.maxZ * this.edgeBlurRate);
							blade.SetValue("MinZ", this.minZ * this.edgeBlurRate);
							blade.SetValue("BlurAllRate", this.blurAllRate);
							blade.SetValue("BlurWidthRate", this.blurWidthRate);
							blade.SetValue("BlurRadiusRate", this.blurRadiusRate);
						}
						catch
						{
							// If any parameter cannot be set, the effect is dropped and rebuilt
							// for the device, specular is turned off and the rest of this draw is
							// skipped. The next DrawMesh fetches the rebuilt effect.
							this.bladeEffect = null;
							effectContainer.BuildEffect(this.device);
							this.device.RenderState.SpecularEnable = false;
							return;
						}

						blade.Technique = "BladeBlur";
						// Thumbnail path: the effect parameters are set, but the subset is drawn
						// with the device's world matrix and material instead of effect passes.
						if (this.isRenderingThumbNeil == true)
						{
							this.device.Transform.World = retVal;
							this.device.Material = objMaterial;
							try
							{
								meshOrginal.DrawSubset(j);
							}
							catch
							{ }
						}
						else
						{
							int passes = blade.Begin(0);
							for (int pass = 0; pass < passes; pass++)
							{
								blade.Pass(pass);

								try
								{
									meshOrginal.DrawSubset(j);
								}
								catch
								{ }
							}
							blade.End();
						}
					}
				}
				else
				{
					// Transparent path: no texture is bound. The material is the selected or
					// unselected highlight, or plain white in wireframe mode, and its ambient
					// colour is sent without the device ambient scaling.
					this.device.RenderState.AlphaBlendEnable = true;
					this.device.RenderState.SourceBlend = Blend.SourceAlpha;
					this.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
					//no need for textures
					this.device.SetTexture(0, null);

					Material material;
					if (this.drawInWireFrame == false)
					{
						if (this.isSelectedForAnimationDesign)
						{
							material = Character.transParentMaterialSelected;
						}
						else
						{
							material = Character.transparentMaterialUnselected;
						}
					}
					else
					{
						material = new Material();
						material.Diffuse = System.Drawing.Color.White;
						material.Emissive = material.Diffuse;
						material.Ambient = material.Diffuse;
					}

					ExtendedMaterial[] meshMaterials = this.frameRoot.MeshContainer.GetMaterials();
					for (int j = 0; j < meshMaterials.Length; j++)
					{

						Microsoft.DirectX.Direct3D.Effect blade = this.bladeEffect;

						Vector3 vLight0;
						Vector3 vLight1;

						if (lightingEnabled)
						{
							vLight0 = device.Lights[0].Direction;
							vLight0.Normalize();
							vLight1 = device.Lights[1].Direction;
							vLight1.Normalize();
						}
						else
						{
							vLight0 = Vector3.Empty;
							vLight1 = Vector3.Empty;
						}

						try
						{
							blade.SetValue("World", retVal);
							blade.SetValue("View", this.graphicWindow.matView);
							blade.SetValue("Proj", this.graphicWindow.matProj);
							blade.SetValue("LightDir0", new Vector4(-vLight0.X, -vLight0.Y, -vLight0.Z, 0.0f));
							blade.SetValue("LightDir1", new Vector4(-vLight1.X, -vLight1.Y, -vLight1.Z, 0.0f));
							blade.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 1.0f));
							blade.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, 1.0f));
							blade.SetValue("EyeLocation", new Vector4(this.graphicWindow.vEyePt.X, this.graphicWindow.vEyePt.Y, this.graphicWindow.vEyePt.Z, 1.0f));

							blade.SetValue("DiffuseColor", new Vector4(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));
							blade.SetValue("AmbientColor", new Vector4(material.AmbientColor.Red, material.AmbientColor.Green, material.AmbientColor.Blue, material.AmbientColor.Alpha));
							blade.SetValue("SpecularColor", new Vector4(material.SpecularColor.Red, material.SpecularColor.Green, material.SpecularColor.Blue, material.SpecularColor.Alpha));
							blade.SetValue("SpecularPower", material.SpecularSharpness);
							blade.SetValue("Radius", this.objectRadius);

							blade.SetValue("CurvRate", this.curveRate);
							blade.SetValue("SpreadRate", this.spreadRate);
							blade.SetValue("SwingAngle", this.swingAngle);
							blade.SetValue("MaxZ", this.maxZ * this.edgeBlurRate);
							blade.SetValue("MinZ", this.minZ * this.edgeBlurRate);
							blade.SetValue("BlurAllRate", this.blurAllRate);
							blade.SetValue("BlurWidthRate", this.blurWidthRate);
							blade.SetValue("BlurRadiusRate", this.blurRadiusRate);

						}
						catch
						{
							this.bladeEffect = null;
							effectContainer.BuildEffect(this.device);
							this.device.RenderState.SpecularEnable = false;
							return;
						}
						blade.Technique = "BladeBlur";
						int passes = blade.Begin(0);
						for (int pass = 0; pass < passes; pass++)
						{
							blade.Pass(pass);

							try
							{
								meshOrginal.DrawSubset(j);
							}
							catch
							{ }
						}
						blade.End();
					}
				}
			}

			// Resets specular so that later draws of other objects do not inherit the last
			// material's setting.
			this.device.RenderState.SpecularEnable = false;
		}

		/// <summary>
		/// draw glow for blade
		/// </summary>
		public override void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
		{
			if (this.drawInTransparent == false)
			{
				if (this.FaceCullMode == Cull.None)
				{
					device.RenderState.CullMode = Cull.CounterClockwise;
				}
				else
				{
					device.RenderState.CullMode = this.FaceCullMode;
				}
				device.Material = glowMaterial;
				device.SetTexture(0, null);
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha;
				if (isGlowBright)
				{
					device.RenderState.DestinationBlend = Blend.One;
				}
				else
				{
					device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
				}
				this.RenderGlow(glowMaterial, glowSize);
				device.RenderState.AlphaBlendEnable = false;
			}
		}

		/// <summary>
		/// draw glow for blade
		/// </summary>
		private void RenderGlow(Material glowMaterial, float glowSize)
		{
			Mesh meshOrginal = this.frameRoot.MeshContainer.MeshData.Mesh;
			MeshContainerDerived meshContainer = (MeshContainerDerived)(this.frameRoot.MeshContainer);

			for (int i = 0; i < this.noBlades; i++)
			{
				//drawSubset per blade
				FrameDerived blade = (FrameDerived)(bladeFrames[i]);
				MeshContainerDerived meshContainerDerived = (MeshContainerDerived)(blade.MeshContainer);

				Matrix retVal;
				//Trans Matrix Building..., because of explosions :)
				//just CombinedMatrix
				if (meshContainerDerived.explosionSize != 0.0f)
				{
					retVal = blade.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * meshContainerDerived.explodeMatrice * this.Matrix;
				}
				else
				{
					retVal = blade.CombinedTransformationMatrix;
				}

				ExtendedMaterial[] meshMaterials = meshContainer.GetMaterials();
				for (int j = 0; j < meshMaterials.Length; j++)
				{
					Material objMaterial = glowMaterial;

					Microsoft.DirectX.Direct3D.Effect FXBlade = bladeEffect;

					Vector3 vLight0 = device.Lights[0].Direction;
					vLight0.Normalize();

					try
					{
						FXBlade.SetValue("World", retVal);
						FXBlade.SetValue("View", this.graphicWindow.matView);
						FXBlade.SetValue("Proj", this.graphicWindow.matProj);

						FXBlade.SetValue("DiffuseColor", new Vector4(objMaterial.EmissiveColor.Red, objMaterial.EmissiveColor.Green, objMaterial.EmissiveColor.Blue, objMaterial.EmissiveColor.Alpha));
						FXBlade.SetValue("Radius", this.objectRadius);

						FXBlade.SetValue("CurvRate", this.curveRate);
						FXBlade.SetValue("SpreadRate", this.spreadRate);

						FXBlade.SetValue("MaxZ", this.maxZ * this.edgeBlurRate);
						FXBlade.SetValue("MinZ", this.minZ * this.edgeBlurRate);
						FXBlade.SetValue("BlurAllRate", this.blurAllRate);
						FXBlade.SetValue("BlurWidthRate", this.blurWidthRate);
						FXBlade.SetValue("BlurRadiusRate", this.blurRadiusRate);
						FXBlade.SetValue("SwingAngle", this.swingAngle);
						//control by size the size of glow
						FXBlade.SetValue("GlowSize", this.ObjectRadius * (glowSize - 1));
					}
					catch
					{
						// On a parameter failure, the same recovery is used as in DrawMesh: drop
						// the effect, rebuild it, turn off specular and stop.
						this.bladeEffect = null;
						effectContainer.BuildEffect(this.device);
						this.device.RenderState.SpecularEnable = false;
						return;
					}

					FXBlade.Technique = "BladeGlow";
					int passes = FXBlade.Begin(0);
					for (int pass = 0; pass < passes; pass++)
					{
						FXBlade.Pass(pass);

						try
						{
							meshOrginal.DrawSubset(j);
						}
						catch
						{ }
					}
					FXBlade.End();
				}
			}
		}
		#endregion
		#region Animation methods/classes
		/// <summary>
		/// Animation type for blade characters. Its constructor installs a BladeAction, so every
		/// instance, including those from CreateNewInstance and the base clones cast below, carries
		/// blade steps.
		/// </summary>
		public class BladeCharacterAnimation : BoneAction
		{

			public BladeCharacterAnimation(Character character, BoneAction.Type type, float scale)
				: base(character, type, scale)
			{
				this.additionalAction = new BladeAction(this);
			}

			public override BoneAction CreateNewInstance()
			{
				// The new instance has the same character, type and scale but no copied steps.
				BoneAction boneAction = new BladeCharacterAnimation(
					this.character, this.type, this.scale);
				return boneAction;
			}

			protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
			{
				base.TransplantCommonProperties(sourceAction, targetAction, changeDefaultData);
			}

			public override BoneAction Clone()
			{
				BoneAction boneActionClone = base.Clone();
				BladeCharacterAnimation boneAction = (BladeCharacterAnimation)boneActionClone;
				return boneAction;
			}

			public override void Transplant(BoneAction boneAction, bool changeDefaultData)
			{
				base.Transplant(boneAction, changeDefaultData);

				BladeCharacterAnimation action = (BladeCharacterAnimation)boneAction;
			}

			public override BoneAction Clone(Character character, BaseSoundManager soundManager)
			{
				BoneAction boneActionClone = base.Clone(character, soundManager);
				BladeCharacterAnimation boneAction = (BladeCharacterAnimation)boneActionClone;

				return boneAction;
			}
		}

		/// <summary>
		/// Step container for blade animations. It adds nothing to AdditionalAction except fixing
		/// the type that the casts in this file expect.
		/// </summary>
		public class BladeAction : AdditionalAction
		{
			public BladeAction(BoneAction action)
				: base(action)
			{
			}
		}

		/// <summary>
		/// Key for one animation step holding the blade effect settings. Edge blur starts at 1 so a
		/// new step leaves the Z range unscaled; the other settings start at 0.
		/// </summary>
		public class BladeActionStep : BaseStep
		{
			public float bladeCurveRate = 0.0f;
			public float bladeSpreadRate = 0.0f;
			public float bladeSwingAngle = 0.0f;
			public float bladeBlurAllRate = 0.0f;
			public float bladeBlurWidthRate = 0.0f;
			public float bladeBlurRadiusRate = 0.0f;
			public float bladeEdgeBlurRate = 1.0f;

			#region Clone
			/// <summary>
			/// A full copy placed at a different time on the timeline.
			/// </summary>
			public override BasicStep Clone(int timeScaleReading)
			{
				BasicStep stepClone = this.Clone();
				stepClone.timeScaleReading = timeScaleReading;
				return stepClone;
			}

			/// <summary>
			/// Copies every base and blade field, including parent. Clone(parent) replaces the
			/// parent afterwards so the copy can go into another container.
			/// </summary>
			public override BasicStep Clone()
			{
				BladeActionStep stepClone = new BladeActionStep();
				stepClone.softingStart = this.softingStart;
				stepClone.softingFinish = this.softingFinish;
				stepClone.smothStart = this.smothStart;
				stepClone.smothFinish = this.smothFinish;
				stepClone.softTf = this.softTf;
				stepClone.softTfm = this.softTfm;
				stepClone.softTr = this.softTr;
				stepClone.softTrm = this.softTrm;

				stepClone.timeScaleReading = this.timeScaleReading;
				stepClone.parent = this.parent;

				stepClone.bladeCurveRate = this.bladeCurveRate;
				stepClone.bladeSpreadRate = this.bladeSpreadRate;
				stepClone.bladeSwingAngle = this.bladeSwingAngle;
				stepClone.bladeBlurAllRate = this.bladeBlurAllRate;
				stepClone.bladeBlurWidthRate = this.bladeBlurWidthRate;
				stepClone.bladeBlurRadiusRate = this.bladeBlurRadiusRate;
				stepClone.bladeEdgeBlurRate = this.bladeEdgeBlurRate;

				return stepClone;
			}

			public override BasicStep Clone(BaseStepContainer parent)
			{
				BasicStep stepClone = this.Clone();
				stepClone.parent = parent;

				return stepClone;
			}
			#endregion

		}
		#endregion
	}

}
