/*
 * Holds a character model's editor data around a Character object. Name, IDs, mass center and
 * bounding center pass straight through to the character, while sizes, components, skin materials,
 * background image sets and UV and paint colors live on the holder. Static helpers prepare export
 * data: unique, digit-safe names, texture-file tables, mesh data loaded from a dummy .x file, and
 * skin-to-component offset matrices. The frame-matrix helpers rewrite a parent's local matrix and
 * then recompute its direct child bones so they keep their placement; NormalizeFrameMatrix also
 * moves component vertices and normals to match.
 */
using System;
using System.Collections;
using System.Drawing; 
using System.Windows.Forms;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public partial class BaseCharacterHolder
	{
		/// <summary>
		/// Node of a tree built by BuildFrameInfos that mirrors a Direct3D frame hierarchy, with
		/// each node's children kept in childFrameInfos.
		/// </summary>
		public class FrameInfo
		{
			public Microsoft.DirectX.Direct3D.Frame frame;
			public int index;
			public ArrayList childFrameInfos = new ArrayList();
			public FrameInfo(Microsoft.DirectX.Direct3D.Frame frame)
			{
				this.frame = frame;
			}
		}
		
		public class ViewBackgroundImage
		{
			public  DeviceTextureBundle textureBundle;
	        public string fileNameOnMachine;
	        
	        public string imageSetNameOnSource;

	     	public Microsoft.DirectX.Vector3 vPos;
	     	public Microsoft.DirectX.Vector3 vScale;
	     	public int color;
	     	
	     	/// <summary>
	     	/// Reads the whole file at fileNameOnMachine on every access. Any failure, including a
	     	/// null or missing path, is swallowed and yields null.
	     	/// </summary>
	     	public byte[] fileBytes
	     	{
	     		get
	     		{
	     			try
	     			{
         				using(System.IO.FileStream sourceFile = new System.IO.FileStream(fileNameOnMachine, System.IO.FileMode.Open, System.IO.FileAccess.Read))
         				{
		             		byte[] bytes = new byte[(int)sourceFile.Length];
			            	sourceFile.Position = 0; sourceFile.Read(bytes, 0, bytes.Length);
         					return bytes;
         				}
	     			}
	     			catch
	     			{
	     			}
	     			return null;
	     		}
	     	}
	     	
	     	/// <summary>
	     	/// Deletes the file at fileNameOnMachine from disk as well as releasing the texture, so
	     	/// that file belongs to this image once set.
	     	/// </summary>
	     	public void Dispose()
	     	{
	     		textureBundle.Dispose();
	     		if(fileNameOnMachine!=null)
	     		{
	     			System.IO.FileInfo file = new System.IO.FileInfo(fileNameOnMachine);
	     			if(file.Exists)
	     			{
	     				file.Delete();
	     			}
	     		}
	     	}
		}
		
		static private Microsoft.DirectX.Direct3D.MeshData baseMeshData; 
		static private bool hasBaseMeshData = false;

		public static Color UVWrapingLineColorStaticDefault = Color.White;
		public static Color UVWrapingSeamColorStaticDefault = Color.Lime;
		public static Color UVWrapingBgColorStaticDefault = Color.DimGray;
		public static Color UVWrapingSelectionColorStaticDefault = Color.Red;
		public static Color UVWrapingUnselectionColorStaticDefault = Color.DodgerBlue;
		public static Color UVWrapingGridColorStaticDefault = Color.Blue;
		public static Color UVWrapingPeltControlColorStaticDefault = Color.Red;
		public static Color UVWrapingPeltEdgeTensionColorStaticDefault = Color.Orange;
		public static Color UVWrapingPeltEdgeTensionShrunkColorStaticDefault = Color.FromArgb(255, 0 , 255);

		public static Color UVWrapingLineColorStatic = Color.White;
		public static Color UVWrapingSeamColorStatic = Color.Lime;
		public static Color UVWrapingBgColorStatic = Color.DimGray;
		public static Color UVWrapingSelectionColorStatic = Color.Red;
		public static Color UVWrapingUnselectionColorStatic = Color.DodgerBlue;
		public static Color UVWrapingGridColorStatic = Color.Blue;
		public static Color UVWrapingPeltControlColorStatic = Color.Red;
		public static Color UVWrapingPeltEdgeTensionColorStatic = Color.Orange;
		public static Color UVWrapingPeltEdgeTensionShrunkColorStatic = Color.FromArgb(255, 0 , 255);
  
		/// <summary>
		/// Static field initializers run before this constructor, which then copies each *Default
		/// color into its matching current color.
		/// </summary>
		static BaseCharacterHolder()
		{
			UVWrapingLineColorStatic = UVWrapingLineColorStaticDefault;
			UVWrapingSeamColorStatic = UVWrapingSeamColorStaticDefault;
			UVWrapingBgColorStatic = UVWrapingBgColorStaticDefault;
			UVWrapingSelectionColorStatic = UVWrapingSelectionColorStaticDefault;
			UVWrapingUnselectionColorStatic = UVWrapingUnselectionColorStaticDefault;
			UVWrapingGridColorStatic = UVWrapingGridColorStaticDefault;
			UVWrapingPeltControlColorStatic = UVWrapingPeltControlColorStaticDefault;
			UVWrapingPeltEdgeTensionColorStatic = UVWrapingPeltEdgeTensionColorStaticDefault;
			UVWrapingPeltEdgeTensionShrunkColorStatic = UVWrapingPeltEdgeTensionShrunkColorStaticDefault;
		}
		
		protected Character character;
		public Character CharacterObject 
		{
			get
			{
				return character;
			}
			set
			{
				character = value;
			}
		}
		
		/// <summary>
		/// These accessors read and write fields of the character, so they throw
		/// NullReferenceException while CharacterObject is null.
		/// </summary>
		public int characterID 
		{
			get
			{
				return character.characterID;
			}
			set
			{
				character.characterID = value;
			}
		}
		
		public int meshID
		{
			get
			{
				return character.meshID;
			}
			set
			{
				character.meshID = value;
			}
		}

		public  string name
		{
			get
			{
				return character.characterName;
			}
			set
			{
				character.characterName = value;
			}
		}
		
		public  string genericName
		{
			get
			{
				return character.genericName;
			}
			set
			{
				character.genericName = value;
			}
		}
 
   		/// <summary>
   		/// Kept on the holder, unlike massCenter below, which is stored on the character.
   		/// </summary>
   		protected Microsoft.DirectX.Vector3 meshMassCenter;
   		
   		protected Microsoft.DirectX.Vector3 massCenter
   		{
   			get
   			{
   				return character.massCenter;
   			}
   			set
   			{
   				character.massCenter = value;
   			}
   		}
   		
		public float boundingRadius; 
		protected Microsoft.DirectX.Vector3 boundingBoxCenterPoint
		{
   			get
   			{
   				return character.boundingCenter;
   			}
   			set
   			{
   				character.boundingCenter = value;
   			}
		}
		protected float boundingBoxWidth;//model width
		protected float boundingBoxLength;//model length
		protected float boundingBoxHeight;// model height
		
		/// <summary>
		/// Order is width x height x length. If formatting throws, the raw values are shown in a
		/// message box and an empty string is returned.
		/// </summary>
		public string SizeString
		{
			get
			{
				try
				{
					return My3DUtil.GetFloatString(boundingBoxWidth) + " x " + My3DUtil.GetFloatString(boundingBoxHeight) + " x " + My3DUtil.GetFloatString(boundingBoxLength);
				}
				catch
				{
					MessageBox.Show(boundingBoxWidth + "\r" + boundingBoxHeight + "\r" + boundingBoxLength);
				}
				return string.Empty;
			}
		}
		
		public ArrayList components = new ArrayList();
		public ArrayList isolatedVertices = new ArrayList(); 
		public ArrayList skinMaterials = new ArrayList();
 
		public float normalModifier = 0.1f;
		public bool renderInSharpEdges;
		public bool modified = false;
		public bool exporting = false;
		public bool exportingToXNew = false;
		public bool exportToMD5 = false;
		public bool exportTexture = false;
		
		public bool isMeshObject = true;//true=mesh object, false=curve object
 
		public bool trimSkinFramesOnExporting = true;
		
		
		public Color UVWrapingLineColor = Color.White;
		public Color UVWrapingBgColor = Color.DimGray;
		public Color UVWrapingSelectionColor = Color.Red;
		public Color UVWrapingUnselectionColor = Color.DodgerBlue;
		public Color UVWrpingGridColor = Color.Blue;

		/// <summary>
		/// Holds 24 ARGB slots. The constructor fills them all with gray and then sets the first
		/// nine to distinct colors.
		/// </summary>
		public int[] paintColors = new int[24];
		
		public ArrayList backGroundImageSets = new ArrayList();
		
		public class ViewBackgroundImageSet
		{
			public string name;
			public bool selected = false;
			public bool visible = true;
			public ViewBackgroundImage backgroundImageFrontBack; 
			public ViewBackgroundImage backgroundImageTopBottom;
			public ViewBackgroundImage backgroundImageRightLeft;
			public ViewBackgroundImageSet(string name)
			{
				this.name = name;
			}
			
			/// <summary>
			/// Each of the three view images is optional, and disposing one also deletes its file
			/// on disk.
			/// </summary>
			public void Dispose()
			{
				if(backgroundImageFrontBack!=null)
				{
					backgroundImageFrontBack.Dispose();
				}
				if(backgroundImageRightLeft!=null)
				{
					backgroundImageRightLeft.Dispose();
				}
				if(backgroundImageTopBottom!=null)
				{
					backgroundImageTopBottom.Dispose();
				}
			}
		}
		
		public BaseCharacterHolder()
		{
			for(int i=0; i<paintColors.Length; i++)
			{
				paintColors[i] = Color.Gray.ToArgb();
			}
			paintColors[0] = Color.MediumSeaGreen.ToArgb();
			paintColors[1] = Color.Blue.ToArgb();
			paintColors[2] = Color.Green.ToArgb();
			paintColors[3] = Color.Yellow.ToArgb();
			paintColors[4] = Color.Purple.ToArgb();
			paintColors[5] = Color.DarkSlateBlue.ToArgb();
			paintColors[6] = Color.Fuchsia.ToArgb();
			paintColors[7] = Color.Lime.ToArgb();
			paintColors[8] = Color.Red.ToArgb();
		}

		/// <summary>
		/// Builds every lookup table an exporter needs in one pass. Frames, components and skin
		/// materials get names with invalid characters removed, made unique within their own kind,
		/// and prefixed with "L_" if they begin with a digit. Only materials used by some polygon
		/// go into usedMaterials, and each of their texture files gets a whitespace-free unique new
		/// name and a "fileN" image name. Hashtable.Add throws ArgumentException if two components
		/// share one frame.
		/// </summary>
		public static void CollectCommonExportingData(BaseCharacterHolder characterHolder, out Hashtable frame_name_talble, out Hashtable frame_component_table,
		                                              out Hashtable component_name_talble, out Hashtable skinMaterial_name_talble,
		                                              out Hashtable txFileName_imageName_table, out Hashtable txFileName_txFilenameNew_table,
		                                              out ArrayList usedMaterials)
		{
			frame_name_talble = new Hashtable();
			frame_component_table = new Hashtable();
			component_name_talble = new Hashtable();
			skinMaterial_name_talble = new Hashtable();
			txFileName_imageName_table = new Hashtable();
			txFileName_txFilenameNew_table = new Hashtable();
			usedMaterials = new ArrayList();

			ArrayList frameNames = new ArrayList();
			foreach(FrameDerived frame in characterHolder.CharacterObject.allFrames)
			{ 
				string frameName = My3DUtil.RemoveInvalidTextCharactersInName(frame.Name);
				// Uniqueness is checked before the "L_" prefix is added, and the prefixed name is
				// what gets stored for later checks.
				frameName = My3DUtil.GetUniqueName(frameNames, frameName);
				// A name that is empty after cleaning gets no prefix.
				if(frameName.Length>0 && Char.IsDigit(frameName[0]))
				{
					frameName = "L_"+frameName;
				}
				frameNames.Add(frameName);
  
				frame_name_talble.Add(frame, frameName);
			}
 
			ArrayList componentNames = new ArrayList();
			foreach(BaseComponent component in characterHolder.components)
			{
				string componentName = My3DUtil.RemoveInvalidTextCharactersInName(component.Name);
				componentName = My3DUtil.GetUniqueName(componentNames, componentName);
				if(componentName.Length>0 && Char.IsDigit(componentName[0]))
				{
					componentName = "L_"+componentName;
				}
				componentNames.Add(componentName);
 
				component_name_talble.Add(component, componentName);
	  			frame_component_table.Add(component.frame, component);
			}
 
			ArrayList usedSkinMaterialNames = new ArrayList();
			foreach(SkinMaterial skinMaterial in characterHolder.skinMaterials)
			{  
				// Clears the used mark here so that only the polygon scan below can set it again.
				skinMaterial.generalFlag = false;
				
				string skinMaterialName = My3DUtil.RemoveInvalidTextCharactersInName(skinMaterial.name);
				skinMaterialName = My3DUtil.GetUniqueName(usedSkinMaterialNames, skinMaterialName);
				if(Char.IsDigit(skinMaterialName[0]))
				{
					skinMaterialName = "L_"+skinMaterialName;
				}
				usedSkinMaterialNames.Add(skinMaterialName);
 
				skinMaterial_name_talble.Add(skinMaterial, skinMaterialName);
			}
			
			// Marks every material that at least one polygon of any component references.
			foreach(BaseComponent component in characterHolder.components)
			{
				foreach(BasePolygon baseFace in component.polys)
				{
					if(baseFace.skinMaterial!=null)
					{
						baseFace.skinMaterial.generalFlag = true;
					}
				}
			}
 
			foreach(SkinMaterial skinMaterial in characterHolder.skinMaterials)
			{
				if(skinMaterial.generalFlag)
				{
					usedMaterials.Add(skinMaterial);
				}
			}
			// Materials without a texture file are skipped. Two materials sharing one file each
			// add it, and the later entry overwrites the earlier one in both tables.
			ArrayList usedTexturesFiles = new ArrayList();
			ArrayList usedTexturesNewNames = new ArrayList(); 
			foreach(SkinMaterial skinMaterial in usedMaterials)
			{
				if(skinMaterial.fileNameOnObject !=null)
				{
					usedTexturesFiles.Add(skinMaterial.fileNameOnObject);
					
					string txFilenameNew = My3DUtil.RemoveWhiteSpaceInName(skinMaterial.fileNameOnObject);
					txFilenameNew = My3DUtil.GetUniqueFileName(txFilenameNew, usedTexturesNewNames, null);
					usedTexturesNewNames.Add(txFilenameNew);
					txFileName_txFilenameNew_table[skinMaterial.fileNameOnObject] = txFilenameNew;
				}
			}
 
			// Image names follow list position: three used textures map to "file0", "file1" and
			// "file2". A file listed twice keeps the name of its last position.
			if(usedTexturesFiles.Count>0)
			{
				for(int i=0; i<usedTexturesFiles.Count; i++)
				{
					string picNameInFile = "file"+i.ToString();
					string fileName = (string)usedTexturesFiles[i];
					txFileName_imageName_table[fileName] = picNameInFile;
				}
			}
		}
		
		public ArrayList GetTexutureFileNames()
		{
			return GetTexutureFileNames(true);
		}
		
		/// <summary>
		/// Duplicate names are dropped by ArrayList.Contains, and a null name can be added once.
		/// With the flag set, each material contributes both its on-object and its on-source file
		/// name.
		/// </summary>
		public ArrayList GetTexutureFileNames(bool includeNameOnFileSource)
		{
			ArrayList texFileNames =  new ArrayList();
			foreach(SkinMaterial skinMaterial in skinMaterials)
			{
				if(!texFileNames.Contains(skinMaterial.fileNameOnObject))
				{
					texFileNames.Add(skinMaterial.fileNameOnObject);
				}
				if(includeNameOnFileSource)
				{
					if(!texFileNames.Contains(skinMaterial.fileNameOnSource))
					{
						texFileNames.Add(skinMaterial.fileNameOnSource);
					}
				}
			}
			return 	texFileNames;
		}
		
		
		/// <summary>
		/// Clone
		/// </summary>
		public void Clone(BaseCharacterHolder characterHolder)
		{  
			characterHolder.character = this.character.Clone();
 
			characterHolder.meshMassCenter = meshMassCenter; 
			characterHolder.boundingRadius = this.boundingRadius;
			characterHolder.boundingBoxCenterPoint = this.boundingBoxCenterPoint;
			characterHolder.boundingBoxWidth = this.boundingBoxWidth; 
			characterHolder.boundingBoxLength = this.boundingBoxLength; 
			characterHolder.boundingBoxHeight = this.boundingBoxHeight;

			characterHolder.renderInSharpEdges = this.renderInSharpEdges; 
			characterHolder.normalModifier = this.normalModifier; 
			// The copy always starts unmodified, whatever the state of this holder.
			characterHolder.modified = false; 
			characterHolder.isMeshObject = this.isMeshObject;
			characterHolder.UVWrapingLineColor = UVWrapingLineColor;
			characterHolder.UVWrapingBgColor = UVWrapingBgColor;
			characterHolder.UVWrapingSelectionColor = UVWrapingSelectionColor;
			characterHolder.UVWrapingUnselectionColor = UVWrapingUnselectionColor;
			characterHolder.UVWrpingGridColor = UVWrpingGridColor;
			
			// The target's paintColors must have at least 24 slots, which the holder constructor
			// guarantees.
			paintColors.CopyTo(characterHolder.paintColors, 0);
		}
		
 
		/// <summary>
		/// MeshData is only loaded when exporting; otherwise the container is returned with no mesh
		/// data assigned.
		/// </summary>
		public static MeshContainerDerived CreateNewMeshContainer(bool exporting, AbstractGraphicWindow graphicWindow)
		{
			MeshContainerDerived Mydecl = new MeshContainerDerived();
			
			if(exporting)
			{
				MeshData mdata = CreateNewMeshData(graphicWindow);
				Mydecl.MeshData = mdata;
			}
			return Mydecl;
		}
		
		/// <summary>
		/// Loads Media\Character\Mis\dummy.x from the application folder through a throwaway
		/// StandardCharacter and keeps only the mesh data of the root frame's mesh container. A
		/// missing file or a root with no mesh container makes this throw.
		/// </summary>
		private static MeshData CreateNewMeshData(AbstractGraphicWindow graphicWindow)
		{ 
			StandardCharacter newStandardCharacter = new StandardCharacter(-1, -1,  null, false,  null,  null,  null,  Guid.NewGuid().ToString(),  false,  null, null, graphicWindow,  false,  false); 
			string appPath = Application.StartupPath + "\\Media\\Character\\Mis";
			string meshPath = appPath +  "\\" + "dummy" + ".x"; 
			
			AllocateHierarchyDerived myAH = new AllocateHierarchyDerived(newStandardCharacter);  
			
			AnimationRootFrame root = Mesh.LoadHierarchyFromFile(meshPath, Microsoft.DirectX.Direct3D.MeshFlags.Managed, graphicWindow.device, myAH, null);
			
			return root.FrameHierarchy.MeshContainer.MeshData;
		}
	
		public static  void ConstraintRootFrameMatrix(BaseCharacterHolder characterHolder)
		{
			ConstraintRootFrameMatrix(characterHolder.CharacterObject);
		}
		
		/// <summary>
		/// Forces the root frame's local matrix to a quarter turn about the Y axis with no
		/// translation, then rewrites each direct child bone so that its combined matrix stays as
		/// it was. Deeper frames keep their local matrices and follow their parents once the final
		/// update runs.
		/// </summary>
		public static  void ConstraintRootFrameMatrix(Character character)
		{ 
			// Brings combined matrices up to date first, because the children's new local matrices
			// are derived from them.
			character.UpdateFrameMatrices();
			
			FrameDerived rootFrame = character.frameRoot;
			rootFrame.transformPrev = Microsoft.DirectX.Matrix.Identity;
 
			// These three rows equal Matrix.RotationY of 90 degrees: the X axis maps to -Z and the
			// Z axis maps to X.
			rootFrame.transformPrev.M11=0; rootFrame.transformPrev.M12=0; rootFrame.transformPrev.M13=-1;
			rootFrame.transformPrev.M21=0; rootFrame.transformPrev.M22=1; rootFrame.transformPrev.M23=0;
			rootFrame.transformPrev.M31=1; rootFrame.transformPrev.M32=0; rootFrame.transformPrev.M33=0;
			
			rootFrame.TransformationMatrix  = rootFrame.transformPrev;
			rootFrame.CombinedTransformationMatrix = rootFrame.transformPrev * character.Matrix;

			FrameDerived[] rootChildren = FrameDerived.FindDirectChildBoneFrames(rootFrame, false);
			
			if(rootChildren!=null)
			{
				Microsoft.DirectX.Matrix rootMatrixInv = Matrix.Invert(rootFrame.CombinedTransformationMatrix);
				foreach(FrameDerived child in rootChildren)
				{
					// New local matrix = old world matrix times the inverse of the root's new
					// world matrix, so local times root gives back the old world matrix.
					child.transformPrev =  My3DUtil.RegulateMatrix( child.CombinedTransformationMatrix * rootMatrixInv);
					child.TransformationMatrix = child.transformPrev;
				}
			}
			character.UpdateFrameMatrices(); 
		}
		
		/// <summary>
		/// Compute the array of offset matrix of skinFrames to componentFrame
		/// </summary>
		public static Matrix[] ComputeOffsetMatrices(FrameDerived[] skinFrames, FrameDerived componentFrame)
		{
			ArrayList allFrames = new ArrayList();
			foreach(FrameDerived skinFrame in skinFrames)
			{
				allFrames.Add(skinFrame);
			}
			allFrames.Add(componentFrame);
			
			ArrayList combinedTransfMatrices = new ArrayList();
			foreach(FrameDerived frame in allFrames)
			{ 
				Microsoft.DirectX.Matrix m = Matrix.Identity;
				FrameDerived target = frame;
				while(Object.ReferenceEquals(target, null)==false)
				{
					Microsoft.DirectX.Matrix tMatrix = target.TransformationMatrix;
					if(!Object.ReferenceEquals(target.parentFrame, null))
					{
						// Replaces the translation row with the frame's translation scaled by its
						// parent's vScale, while rotation and scale rows stay as they are.
						Vector3 adjustment = Vector3.TransformCoordinate(Vector3.Empty, target.TransformationMatrix * Matrix.Scaling(target.parentFrame.vScale));
						tMatrix.M41 = adjustment.X;
						tMatrix.M42 = adjustment.Y;
						tMatrix.M43 = adjustment.Z;
					} 
					m = m * tMatrix;
					target = target.parentFrame;
				} 
				combinedTransfMatrices.Add(m);
			}
			 
			Matrix[] offMatrices = new Matrix[skinFrames.Length];
			for(int i=0; i<skinFrames.Length; i++)
			{
				offMatrices[i] =(Microsoft.DirectX.Matrix)combinedTransfMatrices[combinedTransfMatrices.Count-1] * Matrix.Invert((Microsoft.DirectX.Matrix)combinedTransfMatrices[i]);
			}
			return offMatrices;
		}
		
		/// <summary>
		/// Repeats normalization passes until every frame's transformPrev matches its normalized
		/// form within a tolerance of the object radius. A pass can change child bones, so it runs
		/// again, stopping after 101 passes at most. Components are then moved so their vertices
		/// keep their world position.
		/// </summary>
		public static void NormalizeFrameMatrix(BaseCharacterHolder characterHolder)
		{
			
			ArrayList components = new ArrayList();
			Hashtable frame_combinedMatrix_table =  new Hashtable();
			foreach(BaseComponent component in characterHolder.components)
			{
				components.Add(component);
				// Records each component frame's world matrix before any change. Hashtable.Add
				// throws if two components share one frame.
				frame_combinedMatrix_table.Add(component.frame, component.frame.CombinedTransformationMatrix);
			}
 
			int counter = 0;
			ArrayList unNormalizedFrames =  new ArrayList();
			while(true)
			{
				ArrayList unNormalizedFramesOnce = new ArrayList();
				foreach(FrameDerived frame in characterHolder.CharacterObject.allFrames)
				{
					Matrix normalizedMatrix = My3DUtil.NormalizeMatrix(frame.transformPrev);
					
					if(!My3DUtil.IsTwoMatricesIdentical(normalizedMatrix, frame.transformPrev, frame.character.ObjectRadius ))
					{ 
						unNormalizedFramesOnce.Add(frame);
						
						if(!unNormalizedFrames.Contains(frame))
						{
							unNormalizedFrames.Add(frame);
						}
					}
				}
				
				if(unNormalizedFramesOnce.Count<=0)
				{
					break;
				}

				NormalizeFrameMatrix(unNormalizedFramesOnce, characterHolder);

				counter++;
				if(counter>100)
				{
					break;
				}
			}
			
			
			
			if(unNormalizedFrames.Count>0)
			{
				// Frame matrices must be current before the skin offset matrices are recomputed
				// from them.
				characterHolder.CharacterObject.UpdateFrameMatrices();
				characterHolder.UpdateSkinFrameOffSetMatrices();
 
				for(int i=0; i<components.Count; i++)
				{ 
					BaseComponent component = (BaseComponent)components[i];
					ArrayList nor = component.RetrieveNormals();
					
					Matrix mat = (Matrix)frame_combinedMatrix_table[component.frame];
					// Old world times inverse new world: a vertex v with v*new = v'*old becomes v'
					// = v*old*inv(new).
					mat = mat * Matrix.Invert(component.frame.CombinedTransformationMatrix);

					foreach(BaseVertex vertex in component.isolatedVertices)
					{
						vertex.vPos = Vector3.TransformCoordinate(vertex.vPos, mat);
					}
					foreach(BaseVertex vertex in component.vertices)
					{ 
						vertex.vPos = Vector3.TransformCoordinate(vertex.vPos, mat); 
					}
					
					if(!Object.ReferenceEquals(nor, null))
					{						
						// Normals were read before the vertices moved. TransformNormal can carry
						// scale from the matrix, so each normal is renormalized.
						for(int j=0; j<nor.Count; j++)
						{
							Microsoft.DirectX.Vector3 oNor = (Microsoft.DirectX.Vector3)nor[j];
							Microsoft.DirectX.Vector3 nNor = Vector3.TransformNormal(oNor, mat);
							nNor.Normalize();
							nor[j] = nNor;
						}
					}
					
					if(!Object.ReferenceEquals(nor, null))
					{
						component.ApplyNormals(nor);
					} 
				}
			}
		}
		
		/// <summary>
		/// NormalizeFrameMatrix for frames which have not been undergone NormalizeFrameMatrix(). 
		/// </summary>
		public static void NormalizeFrameMatrix(ArrayList frames, BaseCharacterHolder character)
		{ 
			if(frames.Count>0)
			{ 
				foreach(FrameDerived frame in frames)
				{
					FrameDerived[] directChildBones = FrameDerived.FindDirectChildBoneFrames(frame, false);
					
					Microsoft.DirectX.Matrix oldParentMatrix = frame.transformPrev;
					Microsoft.DirectX.Matrix preciseParentMatrix = My3DUtil.NormalizeMatrix(frame.transformPrev);

					frame.transformPrev = preciseParentMatrix;
					frame.TransformationMatrix = preciseParentMatrix;
 
					if(directChildBones!=null)
					{ 
						Microsoft.DirectX.Matrix parentMatrixInv = Matrix.Invert(preciseParentMatrix);
						foreach(FrameDerived bone in directChildBones)
						{
							
							Microsoft.DirectX.Matrix preciseChildMatrix = bone.transformPrev * oldParentMatrix * parentMatrixInv;
							bone.transformPrev = bone.TransformationMatrix = preciseChildMatrix;
						}
					} 
				}
			}
		}
 
		public void UpdateSkinFrameOffSetMatrices()
		{
			foreach(BaseComponent component in components)
			{
				component.UpdateSkinFrameOffSetMatrices();
			}
		}
		
		/// <summary>
		/// Walks the Direct3D tree depth first, adding nodes in pre-order. A sibling is attached to
		/// the same parent node as the frame it follows, and recursion depth grows with sibling
		/// chains as well as tree depth.
		/// </summary>
		public void BuildFrameInfos(Microsoft.DirectX.Direct3D.Frame frame, FrameInfo parentFrameInfo, ArrayList frameInfos)
		{ 
			FrameInfo frameInfo = new FrameInfo(frame);
			frameInfos.Add(frameInfo);
			
			if(parentFrameInfo!=null)
			{
				parentFrameInfo.childFrameInfos.Add(frameInfo);
			}
			
			if(frame.FrameFirstChild!=null)
			{
				BuildFrameInfos(frame.FrameFirstChild, frameInfo, frameInfos);
			} 
			if(frame.FrameSibling!=null)
			{
				BuildFrameInfos(frame.FrameSibling, parentFrameInfo, frameInfos);
			} 
		}
		
		/// <summary>
		/// let every bone have a thickness of 1/40 of model's bounding radius, and this length of set bones as virtual.
		/// </summary>
		public void SetBoneProperties()
		{	
 			// Builds the frame array if it has not been built yet, so the loop below has frames to
 			// visit.
 			if(character.allFrames==null)
 			{
 				character.allFrames = Character.GetAllFramesArray(character);
 			}
			foreach(FrameDerived frame in character.allFrames)
			{
				// Uses objectRadiusStatic: a radius of 20 gives every frame a thickness of 0.5.
				// Thickness is set before drawing data is set up.
				frame.freshThicknessStatic  =  character.objectRadiusStatic/40f; 
			}
			character.SetupAnimationDrawingData(false);
			Character.SetBoneNature(character);
			Character.SetVirtualBone(character);	
		}

		
		/// <summary>
		/// Mesh vertex count includes the holder's and each component's isolated vertices. Faces
		/// are triangles in a fan, so a quad counts 2 and a pentagon counts 3. For curve objects
		/// only numVertices is set, and a character that is not a CurveCharacter throws
		/// InvalidCastException.
		/// </summary>
		public void GetProperties(out  int numVertices, out  int numPolys, out  int numFaces)
		{
			numVertices = 0;
			numPolys = 0;
			numFaces = 0;
			
			if(isMeshObject)
			{
				numVertices = this.isolatedVertices.Count;
				foreach(BaseComponent component in this.components)
				{
					numVertices += component.isolatedVertices.Count;
					numVertices += component.vertices.Count;
					
					numPolys += component.polys.Count;
					
					foreach(BasePolygon polygon in component.polys)
					{
						numFaces += (polygon.vertices.Length-2);
					}
				}  
			}
			else
			{
				numVertices = ((CurveCharacter)character).NumPoints;
			}
		}
		
		/// <summary>
		/// Unlike GetProperties, this counts only component vertices, leaving out isolated ones.
		/// For curves it returns the point count of the first curve only, or 0 if there are no
		/// curves or the character is null.
		/// </summary>
		public int NumVertices
		{
			get
			{ 
				if(isMeshObject) 
				{
					int numVertices = 0;
					foreach(BaseComponent component in this.components)
					{
						numVertices += component.vertices.Count;
					}
					return numVertices;
				}
				else 
				{
					CurveCharacter curvCharacter = (CurveCharacter)character;
					if(curvCharacter!=null && curvCharacter.curves!=null && curvCharacter.curves.Count>0)
					{
						return ((Curve)curvCharacter.curves[0]).points.Count;
					}
				}
				return 0;
			}
		}
		
		/// <summary>
		/// Same fan triangle count as GetProperties; curve objects report 0.
		/// </summary>
		public int NumFaces
		{
			get
			{ 
				if(isMeshObject) 
				{
					int numFaces = 0;
					foreach(BaseComponent component in this.components)
					{
						foreach(BasePolygon polygon in component.polys)
						{
							numFaces += (polygon.vertices.Length-2);
						}
					}
					return numFaces;
				}
				return 0;
			}
		}
		
		/// <summary>
		/// Releases skin textures, the character and every background image set. Disposing the
		/// image sets also deletes their image files from disk.
		/// </summary>
		public virtual void Dispose()
		{
			foreach(SkinMaterial skinMaterial in skinMaterials)
			{ 
				if(skinMaterial.textureBundle!=null)
				{
					skinMaterial.textureBundle.Dispose();
				}
			}
			if(this.character!=null)
			{
				character.Dispose(false);
			}
			foreach(ViewBackgroundImageSet imageSet in backGroundImageSets)
			{
				imageSet.Dispose();
			}
		}
	}
}
