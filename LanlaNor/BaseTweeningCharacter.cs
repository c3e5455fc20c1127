/*
 * Holds the Direct3D vertex and index buffers, materials, textures and explosion state of a
 * character built from a single loaded mesh, and turns the tween data of its animation steps to
 * and from XML. SetSpecialAnimationData reads a schema-bearing XML stream into TweenActionStep
 * objects on the action's additionalAction. GetAnimationSepecialDataSetStream writes those steps
 * back in the same two-table layout, and GetExportDataSet reshapes that layout into a table of
 * times and weights. Clone and ChangeCharacterSkin pass the GPU buffers between characters by
 * reference, so ChangeCharacterSkin and Dispose release them only when the code judges them no
 * longer shared. SetMeshExplodeMatrices drives SetTweenExplosion, which sets up random spin once
 * and then recomputes the explosion matrix on each call.
 */
namespace LanlaNor
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;
	using System.IO;
	using System.Data;
	using System.Xml.Serialization;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	public class BaseTweeningCharacter : Character
	{
		/// <summary>
		/// One vertex buffer per array slot, all sharing the single index buffer below; Clone
		/// copies these references, so several characters can hold the same buffers.
		/// </summary>
		public VertexBuffer[] tweenVBs;
		public IndexBuffer tweenIB;
		public int tweenVertexSize;
		public int tweenVertices, numFaces;

		/// <summary>
		/// Unmodified materials; the setter below derives the working copy in tweenMaterials from
		/// them, and ResetSpecular reruns that setter to undo specular edits.
		/// </summary>
		public ExtendedMaterial[] tweenMaterialsOriginal;
		public Texture[] tweenTextures;

		public AttributeRange[] tweenAttributeRanges;
		protected ExtendedMaterial[] tweenMaterials;

		/// <summary>
		/// Set once by SetTweenExplosion after the random spin and influence directions are drawn,
		/// so later calls reuse the same directions.
		/// </summary>
		public bool tweenExplosionInitialezed = false;
		public float tweenExplodeSpinSpeed;
		public Vector3 tweenExplodeSpinDir;
		public Vector3 tweenExplodeInfluenceDir;
		/// <summary>
		/// Result of the last SetTweenExplosion call: a model-local transform that offsets, spins
		/// and drops the mesh.
		/// </summary>
		public Matrix tweenExplodeMatrice;
		public Vector3 tweenExplodeInfluenceCenter;

		protected float tweenExplosionSize;

		/// <summary>
		/// Casts both arguments to the tweening types, so it throws InvalidCastException if given
		/// any other character or action; the three texture-pack outputs are always null here.
		/// </summary>
		static private void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction,
			out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid) 
		{
			txUser = null;
			txCharacterGuid = null;
			txMeshGuid = null;
		
			BaseTweeningCharacter character = (BaseTweeningCharacter)characterIn;
			BaseTweeningCharacter.BaseTweeningCharacterAnimation tweeningBaseTweeningCharacterAction = (BaseTweeningCharacter.BaseTweeningCharacterAnimation)boneAction;
			// The empty tables come from the shared schema builder, so ReadXml fills columns whose
			// names and types match what GetAnimationSepecialDataSetStream writes.
			DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
			dataSet.ReadXml(st, XmlReadMode.ReadSchema);
			DataTable stepTable = dataSet.Tables["StepTable"];
			DataTable tweeningPositionTable = dataSet.Tables["AdvancedTweeningPositionTable"];

			// Positions are read in one forward pass, which relies on the position rows being
			// grouped by StepID in ascending step order, as the writer produces them.
			int offsetTweenPos = 0;
			for (int i = 0; i < stepTable.Rows.Count; i++)
			{
				BaseTweeningCharacter.TweenActionStep tweeningBaseTweeningCharacterStep = new BaseTweeningCharacter.TweenActionStep();
				tweeningBaseTweeningCharacterStep.parent = boneAction.additionalAction;

				DataRow stepRow = stepTable.Rows[i];
				tweeningBaseTweeningCharacterStep.timeScaleReading = (int)stepRow["TimeScaleReading"];
				tweeningBaseTweeningCharacterStep.softingStart = (bool)stepRow["SoftingStart"];
				tweeningBaseTweeningCharacterStep.softingFinish = (bool)stepRow["SoftingFinish"];
				tweeningBaseTweeningCharacterStep.smothStart = (bool)stepRow["SmothStart"];
				tweeningBaseTweeningCharacterStep.smothFinish = (bool)stepRow["SmothFinish"];
				tweeningBaseTweeningCharacterStep.softTf = (float)stepRow["SoftTf"];
				tweeningBaseTweeningCharacterStep.softTfm = (float)stepRow["SoftTfm"];
				tweeningBaseTweeningCharacterStep.softTr = (float)stepRow["SoftTr"];
				tweeningBaseTweeningCharacterStep.softTrm = (float)stepRow["SoftTrm"];
				tweeningBaseTweeningCharacterStep.tweeningPos = (float)stepRow["TweeningPos"];

				ArrayList morePs = new ArrayList();
				// Collects rows whose StepID equals the current step; the first row of another
				// step ends the scan and becomes the start for the next step. Example: StepIDs
				// 0,0,1 give step 0 two positions, and the scan stops at row 2, which step 1 then
				// reads.
				for (int j = offsetTweenPos; j < tweeningPositionTable.Rows.Count; j++)
				{
					DataRow pRow = tweeningPositionTable.Rows[j];
					if ((int)pRow["StepID"] == i) 
					{
						morePs.Add((float)pRow["TweenPosition"]);
					}
					else
					{
						offsetTweenPos = j;
						break;
					}
				}

				// A step with no position rows keeps advancedTweeningPositions null, which the
				// writer and Clone both treat as having no extra positions.
				if (morePs.Count > 0)
				{
					tweeningBaseTweeningCharacterStep.advancedTweeningPositions = new float[morePs.Count];
					for (int j = 0; j < morePs.Count; j++)
					{
						tweeningBaseTweeningCharacterStep.advancedTweeningPositions[j] = (float)morePs[j];
					}
				}

				boneAction.additionalAction.steps.Add(tweeningBaseTweeningCharacterStep);
			}
		
			dataSet.Dispose();
		}


		/// <summary>
		/// Produces the XML that SetSpecialAnimationData reads: one StepTable row per step in list
		/// order, and one position row per extra tween position tagged with that step's index. The
		/// MemoryStream is returned with its position after the written data.
		/// </summary>
		static private MemoryStream GetAnimationSepecialDataSetStream(Character characterIn) 
		{
			BaseTweeningCharacter character = (BaseTweeningCharacter)characterIn;
			BaseTweeningCharacter.BaseTweeningCharacterAnimation characterAction = 
				(BaseTweeningCharacter.BaseTweeningCharacterAnimation)character.boneAction;

			DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
			DataTable stepTable = dataSet.Tables["StepTable"];
			DataTable tweeningPositionTable = dataSet.Tables["AdvancedTweeningPositionTable"];

			for (int i = 0; i < character.boneAction.additionalAction.steps.Count; i++)
			{
				DataRow stepRow = stepTable.NewRow();
				stepTable.Rows.Add(stepRow);

				BaseTweeningCharacter.TweenActionStep characterStep = 
					(BaseTweeningCharacter.TweenActionStep)character.boneAction.additionalAction.steps[i];

				stepRow["TimeScaleReading"] = characterStep.timeScaleReading;
				stepRow["SoftingStart"] = characterStep.softingStart;
				stepRow["SoftingFinish"] = characterStep.softingFinish;
				stepRow["SmothStart"] = characterStep.smothStart;
				stepRow["SmothFinish"] = characterStep.smothFinish;
				stepRow["SoftTf"] = characterStep.softTf;
				stepRow["SoftTfm"] = characterStep.softTfm;
				stepRow["SoftTr"] = characterStep.softTr;
				stepRow["SoftTrm"] = characterStep.softTrm;
				stepRow["TweeningPos"] = characterStep.tweeningPos;

				if (characterStep.advancedTweeningPositions != null)
				{
					for (int j = 0; j < characterStep.advancedTweeningPositions.Length; j++)
					{
						// Each extra position is written as its own row, so a step with three
						// positions adds three rows with the same StepID.
						float tweenPower = (float)characterStep.advancedTweeningPositions[j];
						DataRow ptweenrRow = tweeningPositionTable.NewRow();
						tweeningPositionTable.Rows.Add(ptweenrRow);
						ptweenrRow["StepID"] = i;
						ptweenrRow["TweenPosition"] = tweenPower;
					}
				}
			}

			MemoryStream stream = new MemoryStream();
			dataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
			return stream;
		}

		/// <summary>
		/// Single schema source for reading, writing and exporting; StepTable holds the scalar step
		/// fields and AdvancedTweeningPositionTable holds a variable-length float list per step,
		/// linked by StepID.
		/// </summary>
		static private DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
		{
			DataSet dataSet = new DataSet(characterTypeName);
			DataTable characterStepInfoTable = new DataTable("StepTable");
			DataTable tweeningPositionTable = new DataTable("AdvancedTweeningPositionTable");

			dataSet.Tables.Add(characterStepInfoTable);
			dataSet.Tables.Add(tweeningPositionTable);
		
			characterStepInfoTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
			characterStepInfoTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
			characterStepInfoTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
			characterStepInfoTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));
			characterStepInfoTable.Columns.Add(new DataColumn("TweeningPos", typeof(float)));

			tweeningPositionTable.Columns.Add(new DataColumn("StepID", typeof(int)));
			tweeningPositionTable.Columns.Add(new DataColumn("TweenPosition", typeof(float)));

			return dataSet;
		}

		/// <summary>
		/// Reshapes the stored step data into a morph table: one row per step that has extra
		/// positions, with its time in seconds and one Weight column per position. Steps with no
		/// positions add no row, and morphNames is copied as-is into its own table.
		/// </summary>
		public static DataSet GetExportDataSet(MemoryStream st, float secondsPerTimeScale, ArrayList morphNames)
		{
			DataSet dataSetInternal = GenerateAnimationSepecialDataSet("DataSetName");
			dataSetInternal.ReadXml(st, XmlReadMode.ReadSchema);
			DataTable stepTable = dataSetInternal.Tables["StepTable"];
			DataTable tweeningPositionTable = dataSetInternal.Tables["AdvancedTweeningPositionTable"];

			DataSet dataSetForMorphSettings = new DataSet("MorphSettingDataSet");
			DataTable morphNamesTable = new DataTable("MorphNames");
			dataSetForMorphSettings.Tables.Add(morphNamesTable);
			morphNamesTable.Columns.Add(new DataColumn("MorphName", typeof(string)));

			foreach (string name in morphNames)
			{
				DataRow nameRow = morphNamesTable.NewRow();
				nameRow["MorphName"] = name;
				morphNamesTable.Rows.Add(nameRow);
			}

			DataTable morphSettingsTable = new DataTable("MorphSettingTable");
			morphSettingsTable.Columns.Add(new DataColumn("TimePosition", typeof(float)));

			dataSetForMorphSettings.Tables.Add(morphSettingsTable);
		
			int offsetTweenPos = 0;
			bool columnsAdded = false;
			for (int i = 0; i < stepTable.Rows.Count; i++)
			{
				DataRow stepRow = stepTable.Rows[i];

				int timeScaleReading = (int)stepRow["TimeScaleReading"];
				ArrayList morePs = new ArrayList();
				for (int j = offsetTweenPos; j < tweeningPositionTable.Rows.Count; j++)
				{
					DataRow pRow = tweeningPositionTable.Rows[j];
					if ((int)pRow["StepID"] == i) 
					{
						morePs.Add((float)pRow["TweenPosition"]);
					}
					else
					{
						offsetTweenPos = j;
						break;
					}
				}
				if (morePs.Count > 0)
				{
					// The number of Weight columns is fixed by the first step that has positions;
					// later rows fill Weight0, Weight1 and so on by index.
					if (columnsAdded == false)
					{
						for (int j = 0; j < morePs.Count; j++)
						{
							morphSettingsTable.Columns.Add(new DataColumn("Weight" + j.ToString(), typeof(float)));
						}
						columnsAdded = true;
					}
					DataRow posRow = morphSettingsTable.NewRow();
					morphSettingsTable.Rows.Add(posRow);
					// Converts timeline units to seconds; for example a TimeScaleReading of 30
					// with secondsPerTimeScale 0.04 gives a TimePosition of 1.2.
					posRow["TimePosition"] = (float)((float)timeScaleReading * secondsPerTimeScale);
					
					for (int j = 0; j < morePs.Count; j++)
					{
						posRow["Weight" + j.ToString()] = (float)morePs[j];
					}
				}
			}

			// Marks all added rows as unchanged, so the returned set starts with no pending
			// changes.
			dataSetForMorphSettings.AcceptChanges();
			return dataSetForMorphSettings;
		}

		/// <summary>
		/// Set-only: stores the originals and builds a new working array in which only Material3D
		/// is copied, so texture file names in tweenMaterials stay unset. Because Material is a
		/// value type, later edits to tweenMaterials do not alter the originals.
		/// </summary>
		public ExtendedMaterial[] TweenMaterialsOriginal
		{
			set
			{
				tweenMaterialsOriginal = value;
				tweenMaterials = new ExtendedMaterial[tweenMaterialsOriginal.Length];
				for (int i = 0; i < tweenMaterialsOriginal.Length; i++)
				{
					tweenMaterials[i].Material3D = tweenMaterialsOriginal[i].Material3D;
				}
			}
		}

		public BaseTweeningCharacter()
		{
		}

		public BaseTweeningCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic,
			string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic,
			string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow,
			bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic,
			characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic,
			bodyMeshPath, bodyMeshFileName, graphicWindow,
			isInDesignMode, isInModifying)
		{
		}

		/// <summary>
		/// Reports the tweening mesh's vertex and face counts, not those of the base character's
		/// frames.
		/// </summary>
		public override void GetProperties(out int numVertices, out int numFaces)
		{
			numVertices = this.tweenVertices;
			numFaces = this.numFaces;
		}

		/// <summary>
		/// Every new action gets a TweenAction as its additionalAction, which holds the
		/// TweenActionStep list the serializers read and write.
		/// </summary>
		public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
		{
			return new BaseTweeningCharacter.BaseTweeningCharacterAnimation(this, boneActionType, scale);
		}

		public override MemoryStream GetAnimationSepecialDataSetStream()
		{
			return BaseTweeningCharacter.GetAnimationSepecialDataSetStream(this);
		}

		public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, 
			out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
		{
			BaseTweeningCharacter.SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
		}

		/// <summary>
		/// Copies every tween field by reference or value onto the target before the base clone, so
		/// the clone uses the same buffers, textures and material arrays as this instance.
		/// </summary>
		protected override Character Clone(Character character)
		{
			((BaseTweeningCharacter)character).tweenVBs = this.tweenVBs;
			((BaseTweeningCharacter)character).tweenIB = this.tweenIB;
			((BaseTweeningCharacter)character).tweenVertexSize = this.tweenVertexSize;
			((BaseTweeningCharacter)character).tweenVertices = this.tweenVertices;
			((BaseTweeningCharacter)character).tweenMaterialsOriginal = this.tweenMaterialsOriginal;
			((BaseTweeningCharacter)character).tweenTextures = this.tweenTextures;
			((BaseTweeningCharacter)character).tweenAttributeRanges = this.tweenAttributeRanges;
			((BaseTweeningCharacter)character).tweenMaterials = this.tweenMaterials;
			((BaseTweeningCharacter)character).tweenExplosionInitialezed = this.tweenExplosionInitialezed;
			((BaseTweeningCharacter)character).tweenExplodeSpinSpeed = this.tweenExplodeSpinSpeed;
			((BaseTweeningCharacter)character).tweenExplodeSpinDir = this.tweenExplodeSpinDir;
			((BaseTweeningCharacter)character).tweenExplodeInfluenceDir = this.tweenExplodeInfluenceDir;
			((BaseTweeningCharacter)character).tweenExplodeMatrice = this.tweenExplodeMatrice;
			((BaseTweeningCharacter)character).tweenExplodeInfluenceCenter = this.tweenExplodeInfluenceCenter;
			((BaseTweeningCharacter)character).tweenExplosionSize = this.tweenExplosionSize;

			return base.Clone(character);
		}

		/// <summary>
		/// Adopts the other character's GPU buffers and materials by reference; this character's
		/// own buffers are disposed first only when the graphic window finds no other character of
		/// the same generic type still using them.
		/// </summary>
		public override void ChangeCharacterSkin(Character characterWithNewSkin)
		{
			BaseTweeningCharacter newSkinCharacter = (BaseTweeningCharacter)characterWithNewSkin;

			bool isThereAnyCharacterUsingMe =
				(this.graphicWindow.FindSameGenericTypeCharacter(this.characterID, this.meshID,
				this.meshPaletteEntriesModifier, this) != null);

			if (isThereAnyCharacterUsingMe == false)
			{
				foreach (VertexBuffer tweenVB in this.tweenVBs)
				{
					tweenVB.Dispose();
				}
				this.tweenIB.Dispose();
			}
			this.tweenVBs = newSkinCharacter.tweenVBs;
			this.tweenIB = newSkinCharacter.tweenIB;
			this.tweenVertexSize = newSkinCharacter.tweenVertexSize;
			this.tweenVertices = newSkinCharacter.tweenVertices;
			this.tweenMaterialsOriginal = newSkinCharacter.tweenMaterialsOriginal;
			this.tweenTextures = newSkinCharacter.tweenTextures;
			this.tweenAttributeRanges = newSkinCharacter.tweenAttributeRanges;
			this.tweenMaterials = newSkinCharacter.tweenMaterials;

			base.ChangeCharacterSkin(characterWithNewSkin);
		}

		/// <summary>
		/// Loads the mesh, then throws the mesh itself away; the frame tree keeps the root rotated
		/// by +90 degrees about Y and a child bone frame rotated by -90 degrees, so the two
		/// rotations cancel for anything under the child.
		/// </summary>
		protected override void CreateAnimation(string file)
		{
			Mesh mesh;
			GraphicsStream adjacency;
			ExtendedMaterial[] materialsLocal;
			CreateAnimationSingleMesh(file, isImportingCharacter, out mesh, out adjacency, out materialsLocal);

			this.frameRoot.TransformationMatrix = Matrix.RotationY((float)Math.PI / 2);
			this.frameRoot.TransformMatrixPrev = this.frameRoot.TransformationMatrix;

			FrameDerived dataFrame = new FrameDerived();
			dataFrame.character = this;
			dataFrame.Name = "Bone_Second";
			dataFrame.isBoneFrame = true;
			dataFrame.MeshContainer = new MeshContainerDerived();
			dataFrame.TransformationMatrix = Matrix.RotationY(-((float)Math.PI) / 2);
			dataFrame.TransformMatrixPrev = dataFrame.TransformationMatrix;

			Frame.AppendChild(this.frameRoot, dataFrame);

			mesh.Dispose();
			mesh = null;

			EmptyMeshContainers();

			// Material and texture setup is skipped for skeleton-only objects, and so is closing
			// the adjacency and source streams.
			if (this.skeletonObjectOnly == false)
			{
				for (int i = 0; i < materialsLocal.Length; i++)
				{
					// Ambient is set to diffuse so unlit areas keep the material's own color; any
					// diffuse alpha below 255 marks the character as transparent.
					Material material = materialsLocal[i].Material3D;
					material.AmbientColor = material.DiffuseColor;
					materialsLocal[i].Material3D = material;
					Color dif = material.Diffuse;
					if (dif.A < 255)
					{
						this.hasTransparentMaterial = true;
					}
				}

				// textureAlphaStates gets one false entry per material first, so the index of each
				// loaded texture can overwrite its own slot.
				if (this.isImportingCharacter)
				{
					this.textureAlphaStates = new ArrayList();
					for (int i = 0; i < materialsLocal.Length; i++)
					{
						this.textureAlphaStates.Add(false);
					}

					Texture[] meshTextures = new Texture[materialsLocal.Length];

					for (int i = 0; i < materialsLocal.Length; i++)
					{
						if (materialsLocal[i].TextureFilename != null)
						{
							if (this.isImportingCharacter)
							{
								// Texture names are joined directly to bodyMeshPath, so that path
								// must already end with a directory separator.
								string textureFile = this.bodyMeshPath + materialsLocal[i].TextureFilename;

								try
								{
									// Loads with full mip chains into the managed pool as
									// A8R8G8B8, which keeps an alpha channel that
									// TextureContainesAlpha can inspect.
									meshTextures[i] = TextureLoader.FromFile(this.device, textureFile, -1, -1, -1,
										0, Format.A8R8G8B8, Pool.Managed,
										Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
									bool textureContainesAlpha = My3DUtil.TextureContainesAlpha(meshTextures[i]);
									this.textureAlphaStates[i] = textureContainesAlpha;

									if (this.textureFileNames == null)
									{
										this.textureFileNames = new ArrayList();
									}
									this.textureFileNames.Add(textureFile);
								}
								catch
								{
									// A missing or unreadable texture stops the import: the user
									// sees the path and a FileNotFoundException carrying that path
									// is thrown.
									MessageBox.Show("Can not find file: " + textureFile);
									throw new FileNotFoundException(textureFile);
								}
							}
							else
							{
								if (this.textureFileNames_FromSourceFile != null && this.textureStreams != null && this.textureStreams.Count > 0)
								{
									for (int j = 0; j < this.textureFileNames_FromSourceFile.Count; j++)
									{
										if (materialsLocal[i].TextureFilename == (string)this.textureFileNames_FromSourceFile[j])
										{
											try
											{
												meshTextures[i] = TextureLoader.FromStream(this.device, (Stream)this.textureStreams[j], -1, -1, -1,
													0, Format.A8R8G8B8, Pool.Managed,
													Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
											}
											catch
											{
											}
										}
									}
								}
							}
						}
					}

					// Stops at the first material that is transparent either by diffuse alpha or
					// by a loaded texture with alpha; materials without a texture are judged only
					// on diffuse alpha.
					for (int i = 0; i < materialsLocal.Length; i++)
					{
						Material mtrl = materialsLocal[i].Material3D;
						Color dif = mtrl.Diffuse;
						if (dif.A < 255)
						{
							this.hasTransparentMaterial = true;
							break;
						}

						if (meshTextures[i] != null && (bool)this.textureAlphaStates[i] == true)
						{
							this.hasTransparentMaterial = true;
							break;
						}
					}
				}
			
				if (this.isImportingCharacter)
				{
					// Materials go onto the root frame's mesh container, which is why
					// GetAnimationTextureHoldingFrames returns only the root frame.
					this.frameRoot.MeshContainer.SetMaterials(materialsLocal);
				}

				// Releases the load-time inputs; the texture streams are closed and the lists
				// cleared, so a later call cannot read them again.
				adjacency.Close();
				if (this.xFileStream != null)
				{
					this.xFileStream.Close();
					this.xFileStream = null;
				}
				this.textureFileNames_FromSourceFile = null;

				if (this.textureStreams != null)
				{
					for (int i = 0; i < this.textureStreams.Count; i++)
					{
						Stream stream = (Stream)this.textureStreams[i];
						stream.Close();
						stream = null;
					}
					this.textureStreams = null;
				}
			}
		}

		public override ArrayList GetAnimationTextureHoldingFrames()
		{
			ArrayList list = new ArrayList();
			list.Add(this.frameRoot);

			return list;
		}

		/// <summary>
		/// Every frame of this character is treated as a bone frame, regardless of its contents.
		/// </summary>
		protected override void CheckIfFrameIsBoneFrame(FrameDerived frame)
		{
			frame.isBoneFrame = true;
		}

		/// <summary>
		/// No change is made while this character blends with a main animation character; a
		/// specularPower of -1 means restore the original materials instead of setting specular.
		/// </summary>
		protected override void SetSpecular(Color specularColor, int specularPower)
		{
			if (this.mainAnimationBlendingCharacter == null)
			{
				if (specularPower != -1)
				{
					SetTweenSpecular(specularColor, specularPower);
				}
				else
				{
					ResetSpecular();
				}
			}
		}

		/// <summary>
		/// Writes only into the working copy, leaving tweenMaterialsOriginal available for
		/// ResetSpecular.
		/// </summary>
		private void SetTweenSpecular(Color specularColor, int specularPower)
		{
			ExtendedMaterial[] targetMaterials = this.tweenMaterials;
			for (int i = 0; i < targetMaterials.Length; i++)
			{
				Material mtrl = targetMaterials[i].Material3D;
				mtrl.Specular = specularColor;
				if (specularColor == System.Drawing.Color.Empty)
				{
					mtrl.Specular = System.Drawing.Color.Empty;
				}

				// The integer power becomes the material's SpecularSharpness, for example 20
				// becomes 20.0.
				mtrl.SpecularSharpness = (float)specularPower;
				targetMaterials[i].Material3D = mtrl;
			}
		}

		protected override void ResetSpecular()
		{
			this.TweenMaterialsOriginal = this.tweenMaterialsOriginal;
		}

		/// <summary>
		/// With explosionSize zero after setup, nothing is recomputed and tweenExplodeMatrice keeps
		/// its last value; the first call always runs setup even at size zero.
		/// </summary>
		protected void SetTweenExplosion(float explosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
		{
			this.tweenExplosionSize = explosionSize;

			if (explosionSize != 0 || this.tweenExplosionInitialezed == false)
			{
				if (this.tweenExplosionInitialezed == false)
				{
					// Spin speed falls in [0, 20); each direction component falls in [-0.5, 0.5)
					// before normalizing, and an all-zero vector is replaced by the unit X axis to
					// avoid normalizing zero length.
					this.tweenExplodeSpinSpeed = (float)this.random.NextDouble() * 20.0f;

					float x = (float)this.random.NextDouble() - 0.5f;
					float y = (float)this.random.NextDouble() - 0.5f;
					float z = (float)this.random.NextDouble() - 0.5f;

					Vector3 tweenExplodeSpinDirLocal = new Vector3(x, y, z);

					if (tweenExplodeSpinDirLocal != Vector3.Empty)
					{
						tweenExplodeSpinDirLocal.Normalize();
					}
					else
					{
						tweenExplodeSpinDirLocal = new Vector3(1, 0, 0);
					}

					this.tweenExplodeSpinDir = tweenExplodeSpinDirLocal;

					x = (float)this.random.NextDouble() - 0.5f;
					y = (float)this.random.NextDouble() - 0.5f;
					z = (float)this.random.NextDouble() - 0.5f;

					Vector3 tweenExplodeInfluenceDirLocal = new Vector3(x, y, z);

					if (tweenExplodeInfluenceDirLocal != Vector3.Empty)
					{
						tweenExplodeInfluenceDirLocal.Normalize();
					}
					else
					{
						tweenExplodeInfluenceDirLocal = new Vector3(1, 0, 0);
					}

					this.tweenExplodeInfluenceDir = tweenExplodeInfluenceDirLocal;

					this.tweenExplosionInitialezed = true;
				}

				// Expresses the root frame's combined transform relative to the character's world
				// matrix, so the transformed origin is the root's offset in model space.
				this.tweenExplodeMatrice = this.frameRoot.CombinedTransformationMatrix * Matrix.Invert(this.Matrix);
				this.tweenExplodeInfluenceCenter = Vector3.TransformCoordinate(Vector3.Empty, this.tweenExplodeMatrice);
				// When that offset is longer than 0.001, the pieces fly outward along it instead
				// of along the random direction; for example an offset of (0, 2, 0) gives
				// direction (0, 1, 0).
				if (this.tweenExplodeInfluenceCenter.Length() > 0.001f)
				{
					this.tweenExplodeInfluenceDir = this.tweenExplodeInfluenceCenter;
					this.tweenExplodeInfluenceDir.Normalize();
				}
				if (explosionSize > 0)
				{
					// The size is the distance moved along the influence direction; for example
					// size 3 and direction (0, 1, 0) gives a translation of (0, 3, 0).
					Matrix mtrlResultTransform = Matrix.Translation(explosionSize * this.tweenExplodeInfluenceDir);

					if (isSwirling == true)
					{
						// Moves the influence center to the origin, rotates about the random spin
						// axis by time times speed, then moves back, so the spin is about that
						// center before the outward push.
						mtrlResultTransform = Matrix.Translation(-this.tweenExplodeInfluenceCenter)
							* Matrix.RotationAxis(this.tweenExplodeSpinDir, explosionTime * this.tweenExplodeSpinSpeed)
							* Matrix.Translation(this.tweenExplodeInfluenceCenter)
							* mtrlResultTransform;
					}
					if (explosionGravity > 0)
					{
						// Turns world down into the character's local frame, so the fall stays
						// vertical in the world whatever the character's orientation.
						Vector3 gravityLocal = Vector3.TransformNormal(new Vector3(0, -1, 0), Matrix.Invert(this.Matrix));
						Matrix gravityMatrice = mtrlResultTransform
							* Matrix.Translation(explosionGravity * downTime * gravityLocal);

						Vector3 newPos = Vector3.TransformCoordinate(Vector3.Empty, gravityMatrice * this.Matrix);
						// When the fallen position is below the ground height, the piece is
						// shifted back by its depth below the ground along local down.
						float heightAboveGround = newPos.Y - this.graphicWindow.GroundHeightField(newPos.X, newPos.Y, newPos.Z).height;
						// Example: a fallen Y of 0.5 over ground at 1.2 gives -0.7, and
						// translating by -0.7 times local down lifts the piece 0.7 units back onto
						// the ground.
						if (heightAboveGround < 0)
						{
							gravityMatrice = gravityMatrice * Matrix.Translation(heightAboveGround * gravityLocal);
						}

						this.tweenExplodeMatrice = gravityMatrice;
					}
					else
					{
						this.tweenExplodeMatrice = mtrlResultTransform;
					}
				}
			}
		}

		/// <summary>
		/// Scales the requested size by the object's radius; for example radius 2 and
		/// maxExplosionSize 1.5 give an explosion size of 3.
		/// </summary>
		public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
		{
			base.SetMeshExplodeMatrices(initializing, maxExplosionSize, explosionGravity, explosionTime, downTime, isSwirling);

			float explosionSize = this.objectRadius * maxExplosionSize;

			this.SetTweenExplosion(explosionSize, explosionGravity, explosionTime, downTime, isSwirling);
		}

		/// <summary>
		/// Raises the character by its radius after the base placement, so its center sits one
		/// radius above the given ground point.
		/// </summary>
		public override void SetOnGroundPosition(Vector3 vPos)
		{
			base.SetOnGroundPosition(vPos);

			this.Position += new Vector3(0, this.ObjectRadius, 0);
		}

		/// <summary>
		/// A character marked as skin-changing leaves its tween buffers and textures undisposed, so
		/// characters holding the same references keep working; each freed slot is set to null so a
		/// second call does nothing more.
		/// </summary>
		public override void Dispose()
		{
			if (this.isSkinChangingCharacter == false)
			{
				if (this.tweenVBs != null)
				{
					for (int i = 0; i < this.tweenVBs.Length; i++)
					{
						if (this.tweenVBs[i] != null)
						{
							this.tweenVBs[i].Dispose();
							this.tweenVBs[i] = null;
						}
					}
				}
				if (this.tweenIB != null)
				{
					this.tweenIB.Dispose();
					this.tweenIB = null;
				}

				if (this.tweenTextures != null)
				{
					for (int i = 0; i < this.tweenTextures.Length; i++)
					{
						if (this.tweenTextures[i] != null)
						{
							this.tweenTextures[i].Dispose();
							this.tweenTextures[i] = null;
						}
					}
				}
			}

			base.Dispose();
		}

		/// <summary>
		/// Action type for this character; its constructor attaches the TweenAction whose step list
		/// carries the tween data.
		/// </summary>
		public class BaseTweeningCharacterAnimation : BoneAction
		{
			public BaseTweeningCharacterAnimation(
				Character character, Type type, float scale) : base(character, type, scale)
			{
				this.additionalAction = new BaseTweeningCharacter.TweenAction(this);
			}

			/// <summary>
			/// Builds a fresh action for the same character, type and scale; steps are not copied
			/// here.
			/// </summary>
			public override BoneAction CreateNewInstance()
			{
				return new BaseTweeningCharacter.BaseTweeningCharacterAnimation(this.character, this.type, this.scale);
			}

			protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
			{
				base.TransplantCommonProperties (sourceAction, targetAction, changeDefaultData);
			}

			public override BoneAction Clone()
			{
				BaseTweeningCharacterAnimation boneAction = (BaseTweeningCharacterAnimation)base.Clone();
		
				return boneAction;
			}

			public override void Transplant(BoneAction boneAction, bool changeDefaultData)
			{
				base.Transplant(boneAction, changeDefaultData);
		
				BaseTweeningCharacterAnimation targetAction = (BaseTweeningCharacterAnimation)boneAction;
			}

			public override BoneAction Clone(Character character, BaseSoundManager soundManager)
			{
				BaseTweeningCharacterAnimation boneAction = (BaseTweeningCharacterAnimation)base.Clone(character, soundManager);
		
				return boneAction;
			}
		}

		/// <summary>
		/// Step container for tween actions; all its behavior comes from AdditionalAction.
		/// </summary>
		public class TweenAction : AdditionalAction
		{
			public TweenAction(BoneAction action) : base(action)
			{
			}
		}

		/// <summary>
		/// One animation step: tweeningPos is the main tween value and advancedTweeningPositions an
		/// optional list of extra values, null when the step has none.
		/// </summary>
		public class TweenActionStep : BaseStep
		{
			public float tweeningPos;
			public float[] advancedTweeningPositions;

			/// <summary>
			/// Copies the step and then replaces only its timeline position, for example to place a
			/// copy of a step at a new time.
			/// </summary>
			public override BasicStep Clone(int timeScaleReading)
			{
				BasicStep step = this.Clone();
				step.timeScaleReading = (int)timeScaleReading;
		
				return step;
			}

			/// <summary>
			/// Copies every field; the extra positions array is copied element by element, so
			/// editing the clone's values does not change this step, while parent stays shared.
			/// </summary>
			public override BasicStep Clone()
			{
				BaseTweeningCharacter.TweenActionStep step = new BaseTweeningCharacter.TweenActionStep();
		
				step.softingStart = this.softingStart;
				step.softingFinish = this.softingFinish;
				step.smothStart = this.smothStart;
				step.smothFinish = this.smothFinish;
				step.softTf = this.softTf;
				step.softTfm = this.softTfm;
				step.softTr = this.softTr;
				step.softTrm = this.softTrm;
				step.tweeningPos = tweeningPos;

				if (this.advancedTweeningPositions != null)
				{
					float[] values = new float[this.advancedTweeningPositions.Length];
					for (int i = 0; i < this.advancedTweeningPositions.Length; i++)
					{
						values[i] = this.advancedTweeningPositions[i];
					}
					step.advancedTweeningPositions = values;
				}

				step.timeScaleReading = this.timeScaleReading;
				step.parent = this.parent;

				return step;
			}

			/// <summary>
			/// Same copy, but attached to the given container instead of this step's parent.
			/// </summary>
			public override BasicStep Clone(BaseStepContainer parent)
			{
				BasicStep step = this.Clone();
				step.parent = parent;

				return step;
			}
		}
	}
}
