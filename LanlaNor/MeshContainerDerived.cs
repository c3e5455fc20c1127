/*
 * Extends the Direct3D mesh container with the per-mesh state a character needs: textures and
 * per-device texture bundles, working and original materials, bone combinations, offset matrices,
 * skinned frames, and CPU-side vertex and index arrays in several vertex formats. Most members are
 * plain getters and setters that other code fills in. UpdateOnDesignMode does the main
 * computation, turning source vertices into world-space render vertices through a frame's combined
 * matrix. CloneDeep copies materials, adjacency and alpha states while sharing the mesh and
 * texture objects, and Dispose drops the arrays and disposes the textures and the mesh.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// Mesh container class, derived from mesh container.
	public partial class MeshContainerDerived:Microsoft.DirectX.Direct3D.MeshContainer
	{
		/// <summary>
		/// The owning character. CloneDeep assigns it, CreateShadowObject overwrites it when a mesh
		/// exists, and UpdateMesh sets it only while it is still null.
		/// </summary>
		public Character character;
		
		public bool visible = true;

		public FrameDerived frame;
		public bool modelMeshHidden;
		public bool isMeshInSkiningMode;
		
		private MeshcontainerShadow showdowObject;

	    /// <summary>
	    /// These bundles are disposed by EmptyTextures, not by Dispose.
	    /// </summary>
	    private DeviceTextureBundle[] textureBundles;
	    private int numAttr = 0;
	    private int numInfl = 0;
	    /// <summary>
	    /// Per-texture alpha flags. CloneDeep copies them by value, and EmptyTextures sets each to
	    /// false without resizing the array.
	    /// </summary>
	    private bool[] meshTextureAlphaStates;
	    /// <summary>
	    /// A separate copy of the materials made by CloneDeep, so later edits to the working
	    /// materials leave these values unchanged.
	    /// </summary>
	    private Microsoft.DirectX.Direct3D.ExtendedMaterial[] originalMaterials;
	    private Microsoft.DirectX.Direct3D.Texture[] meshTextures = null;

	    public bool hasTransparentMaterial = false;
	    private Microsoft.DirectX.Direct3D.BoneCombination[] bones;
	
	    private FrameDerived[] skinnedFrames;
	
	    private string[] frameNames;
	
	    private Microsoft.DirectX.Matrix[] offsetMatrices;
		private int numPal;
		
		public Matrix[] explodeMatrices;
		public Vector3[] explodeInfluenceCenters;
		public Vector3[] explodeInfluenceDirs;
		public Vector3[] explodeSpinDirs;
		public float[] explodeSpinSpeeds;
		public Matrix explodeMatrice;
		public Vector3 explodeInfluenceDir;
		public Vector3 explodeSpinDir;
		public float explodeSpinSpeed;
		public float explosionSize;
		public float explosionTime;
		public bool isSwirling;
		
		
		
	    /// <summary>
	    /// Written only by CheckIfSkinInfoValid, so it stays false until that method runs.
	    /// </summary>
	    private bool isSkinValid = false;
	
	    public int[] vertexRemap;
	    /// <summary>
	    /// When set, NextMeshContainder returns this link instead of the base NextContainer link.
	    /// </summary>
	    public MeshContainerDerived nextMeshContainer;

		/// <summary>
		/// Each vertex format has a source array and a ToRender array. UpdateOnDesignMode reads the
		/// first non-null source, in the order PositionNormalTextured, PositionNormal,
		/// PositionNormalColored, PositionNormalColoredTextured, and writes only the matching
		/// ToRender array.
		/// </summary>
		public CustomVertex.PositionNormalTextured[] vertsPositionNormalTextured;
		public CustomVertex.PositionNormalTextured[] vertsToRenderPositionNormalTextured;
		
		public CustomVertex.PositionNormal[] vertsPositionNormal;
		public Hashtable device_vertsToRenderPositionNormalVB_table=null;
		public CustomVertex.PositionNormal[] vertsToRenderPositionNormal;
		
		public CustomVertex.PositionNormalColored[] vertsPositionNormalColored;
		public CustomVertex.PositionNormalColored[] vertsToRenderPositionNormalColored;
		
		public Character.PositionNormalColoredTextured[] vertsPositionNormalColoredTextured;
		public Character.PositionNormalColoredTextured[] vertsToRenderPositionNormalColoredTextured;
		
		/// <summary>
		/// Filled alongside the chosen ToRender array with the world position and
		/// Character.backFacingFaceColor.
		/// </summary>
		public CustomVertex.PositionColored[] vertsToRenderBackFace;

	    /// <summary>
	    /// World-space positions and normals. The length of vertWDPoses sets how many vertices
	    /// UpdateOnDesignMode processes, so every source, ToRender and back-face array it touches
	    /// must be at least that long.
	    /// </summary>
	    public Vector3[] vertWDPoses;
	    public Vector3[] vertWDNormals;
	    public ushort[] faceIndicesShort;
		
		public Hashtable device_frontFaceIndicesShortIB_table=null;
		
	    public ushort[] frontFaceIndicesShort;
	    public ushort[] backFaceIndicesShort;
	    public int[] faceIndicesInt;
		
		public Hashtable device_frontFaceIndicesIntIB_table=null;
		
	    public int[] frontFaceIndicesInt;
	    public int[] backFaceIndicesInt;
	    public bool[] backFaceStates;
	    public AttributeRange[] attrTable;
	    public int[] adj;
		
		/// <summary>
		/// Returns true when at least one bone in SkinInformation influences one or more vertices,
		/// and stores the result in isSkinValid. Every bone is checked with no early exit, and a
		/// bone whose influence lookup throws is treated as having none. For example, with three
		/// bones where only bone 2 lists vertices, the result is true. With no SkinInformation the
		/// result is false.
		/// </summary>
		public static bool CheckIfSkinInfoValid(MeshContainerDerived meshContainer)
		{
			meshContainer.isSkinValid = false;
			if(meshContainer.SkinInformation != null)
			{
				for(int i=0; i<meshContainer.SkinInformation.NumberBones; i++)
				{
					try
					{
						BoneInfluences bi = meshContainer.SkinInformation.GetBoneInfluence(i);
						int[]vertIDs = bi.GetVertices();
						if(vertIDs != null && vertIDs.Length > 0)
						{
							meshContainer.isSkinValid = true;
						}
					}
					catch
					{
					}
				}
			}
			return meshContainer.isSkinValid;
		}

		/// Get or set number of palette entries.
		public int NumberPaletteEntries
		{
		    get
		    {
		        return this.numPal;
		    }
		    set
		    {
		        this.numPal = value;
		    }
		}
		
	    public DeviceTextureBundle[] GetTextureBundles()
	    {
	        return this.textureBundles;
	    }
	    
	    public void SetTextureBundles(DeviceTextureBundle[] textureBundles)
	    {
			this.textureBundles = textureBundles;
	    }
	    
	    public Microsoft.DirectX.Direct3D.Texture[] GetTextures()
	    {
	        return this.meshTextures;
	    }
	    
	    public void SetTextures(Microsoft.DirectX.Direct3D.Texture[] textures)
	    {
			this.meshTextures = textures;
	    }
		
		/// <summary>
		/// Disposes the loose textures and every texture bundle, then sets meshTextures to null;
		/// the textureBundles array keeps its references. Because CloneDeep shares Texture objects,
		/// this also disposes textures that clones or the source container still list.
		/// </summary>
		public void EmptyTextures()
		{
			if(this.meshTextures != null)
			{
				foreach(Microsoft.DirectX.Direct3D.Texture texture in this.meshTextures)
				{
					if(texture != null)
					{
						texture.Dispose();
					}
				}
			}
			
			if(this.textureBundles != null)
			{
				foreach(DeviceTextureBundle texBundle in this.textureBundles)
				{
					if(texBundle != null)
					{
						texBundle.Dispose();
					}
				}
				
			}
			
			this.meshTextures = null;

			// The alpha flags are set to false, but the array is kept at its current length.
			if(this.meshTextureAlphaStates != null)
			{
				for(int i=0; i<this.meshTextureAlphaStates.Length; i++)
				{
					this.meshTextureAlphaStates[i] = false;
				}
			}
		}

		public void SetTextureAlphaStates(bool[] textureAlphaStates)
		{
			this.meshTextureAlphaStates = textureAlphaStates;
		}

		public bool[] GetTextureAlphaStates()
		{
			return this.meshTextureAlphaStates;
		}
		
	    public  Microsoft.DirectX.Direct3D.ExtendedMaterial[] GetOriginalMaterials()
	    {
	        return this.originalMaterials;
	    }
		
	    public void SetOriginalMaterial(Microsoft.DirectX.Direct3D.ExtendedMaterial[] originalMaterials)
	    {
			this.originalMaterials = originalMaterials;
	    }

		public Microsoft.DirectX.Direct3D.BoneCombination[] GetBones()
		{
			return this.bones;
		}

		public void SetBones(Microsoft.DirectX.Direct3D.BoneCombination[] b)
		{
			this.bones = b;
		}

		/// Is skininfo valid
		public bool IsSkinInfoValid
		{
			get
			{
				return this.isSkinValid;
			}
		}

	    public FrameDerived[] GetFrames()
	    {
	        return this.skinnedFrames;
	    }

	    /// <summary>
	    /// Besides storing the array, marks every frame in it as a bone frame that has skin. A null
	    /// array only clears the stored frames.
	    /// </summary>
	    public void SetFrames(FrameDerived[] frames)
	    {
	        this.skinnedFrames = frames;
			if(frames != null)
			{
				foreach(FrameDerived frame in frames)
				{
					frame.isBoneFrame = true;
					frame.hasSkin = true;
				}
			}
	    }

	    public string[] FrameNames
	    {
	        get
	        {
	            return this.frameNames;
	        }
	    }

	    public Microsoft.DirectX.Matrix[] GetOffsetMatrices()
	    {
	        return this.offsetMatrices;
	    }

	    public void SetOffsetMatrices(Microsoft.DirectX.Matrix[] matrices)
	    {
			this.offsetMatrices = matrices;
	    }

		/// <summary>
		/// Replaces one entry in place, so SetOffsetMatrices must first have supplied an array in
		/// which index i is in range.
		/// </summary>
		public void SetBoneOffsetMatrix(int i, Matrix offSetMatNew)
		{
			this.offsetMatrices[i] = offSetMatNew;
		}

		/// Get or set number of attributes.
		public int NumberAttributes
		{
		    get
		    {
		        return this.numAttr;
		    }
		    set
		    {
		        this.numAttr = value;
		    }
		}
		/// Get or set number of influences.
		public int NumberInfluences
		{
		    get
		    {
		        return this.numInfl;
		    }
		    set
		    {
		        this.numInfl = value;
		    }
		}
		
		/// <summary>
		/// Builds a container for another character that shares this one's MeshData. Both then
		/// refer to the same Mesh, and disposing either container disposes that Mesh for both.
		/// </summary>
		public MeshContainerDerived CloneDeep(Character character)
	    {
	        MeshContainerDerived mesh = new MeshContainerDerived();
			
			mesh.character = character;
		
            mesh.MeshData = this.MeshData;

            int[] adj = this.GetAdjacency();
            if (adj != null)
            {
                // Adjacency is copied into a fresh array so the clone can change it independently.
                int[] adjacency = new int[adj.Length];
                adj.CopyTo(adjacency, 0);
                mesh.SetAdjacency(adjacency);
            }

			//Make a copy of each material's colors and texture file name
            Microsoft.DirectX.Direct3D.ExtendedMaterial [] mats = this.GetMaterials();
            if (mats != null)
            {
                // Two independent copies are built from each source material. matsX becomes the
                // clone's working materials, and originalMaterials keeps an unchanged reference
                // copy with the same texture file name.
                Microsoft.DirectX.Direct3D.ExtendedMaterial[] matsX = new Microsoft.DirectX.Direct3D.ExtendedMaterial[mats.Length];
                Microsoft.DirectX.Direct3D.ExtendedMaterial[] originalMaterials = new Microsoft.DirectX.Direct3D.ExtendedMaterial[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    Microsoft.DirectX.Direct3D.Material mat = mats[i].Material3D;
                    string tFile = mats[i].TextureFilename;

                    Microsoft.DirectX.Direct3D.Material mNew = new Microsoft.DirectX.Direct3D.Material();
                    mNew.Diffuse = mat.Diffuse;
			        mNew.Ambient = mat.Ambient;
			        mNew.Emissive = mat.Emissive;
			        mNew.Specular = mat.Specular;
			        mNew.SpecularSharpness = mat.SpecularSharpness;
                    matsX[i].Material3D = mNew;
					
                    matsX[i].TextureFilename = tFile;
					
			        Microsoft.DirectX.Direct3D.Material originalMaterial = new Microsoft.DirectX.Direct3D.Material();
                    originalMaterial.Diffuse = mat.Diffuse;
			        originalMaterial.Ambient = mat.Ambient;
			        originalMaterial.Emissive = mat.Emissive;
			        originalMaterial.Specular = mat.Specular;
			        originalMaterial.SpecularSharpness = mat.SpecularSharpness;
			        
			        originalMaterials[i].Material3D = originalMaterial;
			        originalMaterials[i].TextureFilename = tFile;
	            }
	            mesh.SetMaterials(matsX);
	            
	            mesh.originalMaterials = originalMaterials;
	        }
			
	        Microsoft.DirectX.Direct3D.Texture[] textures = this.GetTextures();
	        if(textures != null)
	        {
	            // Only the array is new: each slot points at the same Texture object as the
	            // source. Dispose or EmptyTextures on either container therefore disposes textures
	            // the other still holds.
	            Microsoft.DirectX.Direct3D.Texture[] newTextures = new Microsoft.DirectX.Direct3D.Texture[textures.Length];
	            for (int i=0; i<textures.Length; i++)
	            {
	                newTextures[i] = textures[i];
	            }
				mesh.SetTextures(newTextures);
			}
	        
			//Texture Alpha States	
			bool[] textureAlphaStates = this.GetTextureAlphaStates();
			if(textureAlphaStates != null)
			{
			bool[] textureAlphaStatesNew = new bool[textureAlphaStates.Length];
			for (int ia = 0; ia < textureAlphaStates.Length; ia++)
			{
				textureAlphaStatesNew[ia] = textureAlphaStates[ia];
			}
			mesh.SetTextureAlphaStates(textureAlphaStatesNew);
			}
            
    		//Transparency
			mesh.hasTransparentMaterial = this.hasTransparentMaterial;
							
			// Bone combinations, skinned frames, offset matrices, texture bundles, skin
			// information and vertex arrays are not copied, so the clone leaves them at their
			// defaults.
			return mesh;
	    }

		/// <summary>
		/// Returns the explicit nextMeshContainer link when it is set. Otherwise it returns the
		/// base NextContainer cast to MeshContainerDerived, which is null at the end of the chain.
		/// </summary>
		public MeshContainerDerived NextMeshContainder()
		{
			if(this.nextMeshContainer == null)
			{
				return (MeshContainerDerived)(this.NextContainer);
			}
			else
			{
				return this.nextMeshContainer;
			}
		}		
					
		/// <summary>
		/// Recomputes world-space vertices from the source arrays using
		/// frame.CombinedTransformationMatrix. This runs only when the world buffers exist and
		/// either skinMode is off or no skinned frames are set; otherwise nothing is changed.
		/// </summary>
		public void UpdateOnDesignMode(FrameDerived frame, bool skinMode)
		{
			if(this.vertWDPoses != null)
			{
                if(!skinMode || GetFrames() == null || GetFrames().Length <= 0)
				{
					for (int i=0; i < this.vertWDPoses.Length; i ++)
					{
						if(this.vertsPositionNormalTextured != null)
						{
							this.vertWDPoses[i] = this.vertsPositionNormalTextured[i].GetPosition();
							this.vertWDNormals[i] = this.vertsPositionNormalTextured[i].GetNormal();
						}
						else if(this.vertsPositionNormal != null)
						{
							this.vertWDPoses[i] = this.vertsPositionNormal[i].GetPosition();
							this.vertWDNormals[i] = this.vertsPositionNormal[i].GetNormal();
						}
						else if(this.vertsPositionNormalColored != null)
						{
							this.vertWDPoses[i] = this.vertsPositionNormalColored[i].GetPosition();
							this.vertWDNormals[i] = this.vertsPositionNormalColored[i].GetNormal();
						}
						else if(this.vertsPositionNormalColoredTextured != null)
						{
							this.vertWDPoses[i] = this.vertsPositionNormalColoredTextured[i].GetPosition();
							this.vertWDNormals[i] = this.vertsPositionNormalColoredTextured[i].GetNormal();
						}
															
						// Positions take the full matrix, including translation, while normals
						// take only its rotation and scale and are then renormalized. For example,
						// with a pure translation by (0, 2, 0), a vertex at (1, 0, 0) becomes (1,
						// 2, 0) and its normal is unchanged.
						this.vertWDPoses[i].TransformCoordinate(frame.CombinedTransformationMatrix);
						this.vertWDNormals[i].TransformNormal(frame.CombinedTransformationMatrix);
						this.vertWDNormals[i].Normalize();
						
						if(this.vertsPositionNormalTextured != null)
						{
							this.vertsToRenderPositionNormalTextured[i].SetPosition(this.vertWDPoses[i]);
							this.vertsToRenderPositionNormalTextured[i].SetNormal(this.vertWDNormals[i]);
							// Texture coordinates are copied from the source vertex without being
							// transformed.
							this.vertsToRenderPositionNormalTextured[i].Tu = this.vertsPositionNormalTextured[i].Tu;
							this.vertsToRenderPositionNormalTextured[i].Tv = this.vertsPositionNormalTextured[i].Tv;
						}
						else if(this.vertsPositionNormal != null)
						{
							this.vertsToRenderPositionNormal[i].SetPosition(this.vertWDPoses[i]);
							this.vertsToRenderPositionNormal[i].SetNormal(this.vertWDNormals[i]);
						}
						else if(this.vertsPositionNormalColored != null)
						{
							this.vertsToRenderPositionNormalColored[i].SetPosition(this.vertWDPoses[i]);
							this.vertsToRenderPositionNormalColored[i].SetNormal(this.vertWDNormals[i]);
							this.vertsToRenderPositionNormalColored[i].Color = this.vertsPositionNormalColored[i].Color;
						}
						else if(this.vertsPositionNormalColoredTextured != null)
						{
							this.vertsToRenderPositionNormalColoredTextured[i].SetPosition(this.vertWDPoses[i]);
							this.vertsToRenderPositionNormalColoredTextured[i].SetNormal(this.vertWDNormals[i]);
							this.vertsToRenderPositionNormalColoredTextured[i].color = this.vertsPositionNormalColoredTextured[i].color;
							
							this.vertsToRenderPositionNormalColoredTextured[i].tu = this.vertsPositionNormalColoredTextured[i].tu;
							this.vertsToRenderPositionNormalColoredTextured[i].tv = this.vertsPositionNormalColoredTextured[i].tv;
						}
						this.vertsToRenderBackFace[i].SetPosition(this.vertWDPoses[i]);
						this.vertsToRenderBackFace[i].Color = Character.backFacingFaceColor;
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when MeshData holds no Mesh. Otherwise it records the character and, if
		/// this container has a transparent material, sets the character's transparency flag, which
		/// this method never clears.
		/// </summary>
		public void CreateShadowObject(Character character)
		{
			if(this.MeshData.Mesh != null)
			{
				this.character = character;
				 if(this.hasTransparentMaterial)
				 {
					character.hasTransparentMaterial = true;
				 }
			}
		}
		
		public void UpdateMesh(Character character)
		{
			if(this.character == null)
			{
				this.character = character;
			}
		}
		
		public void RenderShadow(Microsoft.DirectX.Direct3D.Device device, Microsoft.DirectX.Matrix matWorld)
		{
		}
		public void ResetMesh()
		{
		}
		
		/// <summary>
		/// Drops the vertex, index and face arrays so they can be collected, disposes each texture,
		/// and disposes the Mesh. Texture bundles are left to EmptyTextures.
		/// </summary>
		public void Dispose()
		{
			this.vertsPositionNormalTextured = null;
			this.vertsToRenderPositionNormalTextured = null;
			
			this.vertsPositionNormal = null;
			this.vertsToRenderPositionNormal = null;
			
			this.vertsPositionNormalColored = null;
			this.vertsToRenderPositionNormalColored = null;

			this.vertsPositionNormalColoredTextured = null;
			this.vertsToRenderPositionNormalColoredTextured = null;

			this.vertsToRenderBackFace = null;
			
			this.vertWDPoses = null;
			this.vertWDNormals = null;
			this.faceIndicesShort = null;
			this.frontFaceIndicesShort = null;
			this.backFaceIndicesShort = null;
			this.faceIndicesInt = null;
			this.frontFaceIndicesInt = null;
			this.backFaceIndicesInt = null;
			this.backFaceStates = null;
			this.attrTable = null;
			
			if(this.meshTextures != null)
			{
				foreach(Microsoft.DirectX.Direct3D.Texture texture in this.meshTextures)
				{
					if(texture != null)
					{
						texture.Dispose();
					}
				}
				this.meshTextures = null;
			}
			
			if(this.MeshData.Mesh != null)
			{
				this.MeshData.Mesh.Dispose();
			}
		}
	}
}
