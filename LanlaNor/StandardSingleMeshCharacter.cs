/*
 * Defines a character built from one mesh held in the root frame's mesh container. Loading takes
 * the mesh and materials, copies each diffuse color into ambient, and loads textures. While
 * importing, textures come from files beside the body mesh; otherwise they come from streams
 * matched by file name. Per-material texture alpha is recorded, and the streams are closed
 * afterwards. Rendering splits subsets into opaque and transparent groups by diffuse alpha and
 * texture alpha. It adds a texture-animation overlay, a see-through mode with a fixed material, a
 * wireframe glow effect and a separate glow pass. The opaque/transparent split indexes
 * textureAlphaStates by material index, so that list needs one entry per material.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	[CharacterAttribute("StandardSingleObject",IsMeshObject=true,CanExportToXFile=true)]
	public class StandardSingleMeshCharacter:Character
	{
		public StandardSingleMeshCharacter():base()
		{			
			this.isSingleMesh=true;
			notMaintainBaseMatixOnBindingAtAll=false;
		}		
        public StandardSingleMeshCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName,string typeName,string characterGroupName,string characterGuid,bool isCharacterIntrinsic,string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow,bool isInDesignMode,bool isInModifying)
			:base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName,typeName,characterGroupName,characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow,isInDesignMode,isInModifying)
		{			
			this.isSingleMesh=true;
			notMaintainBaseMatixOnBindingAtAll=false;
		}
		public override Character Clone()
		{			
			StandardSingleMeshCharacter standardMeshCharacter=new StandardSingleMeshCharacter();
			return this.Clone(standardMeshCharacter);			
		}
		/// <summary>
		/// Only the first container of the root frame is counted; both results stay zero when there
		/// is no container or no mesh.
		/// </summary>
		public override void GetProperties(out int numVertices,out int numFaces)
		{
			FrameDerived root=this.frameRoot;
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;
			numVertices=0;
			numFaces=0;
			if(mesh!=null)
            {
                if( mesh.MeshData.Mesh != null )
                {
                    numVertices          = mesh.MeshData.Mesh.NumberVertices;
				    numFaces             = mesh.MeshData.Mesh.NumberFaces;
                }
			}
		}		
		protected override void CreateAnimation(string file)
		{
			Mesh m;
			ExtendedMaterial[] materials;
			GraphicsStream verticesGS;			
            this.CreateAnimationSingleMesh(file,true, out m,out verticesGS,out materials);

			this.EmptyMeshContainers();
			Mesh meshNew = m;
			// MeshData is a value type, so it is copied to a local, its Mesh replaced, and the
			// copy written back; otherwise the container would keep the old mesh.
			MeshData meshData = frameRoot.MeshContainer.MeshData;
			meshData.Mesh = meshNew;
			frameRoot.MeshContainer.MeshData = meshData;

			// Material is also a value type, hence the write-back into the array after copying
			// diffuse into ambient. Any diffuse alpha below 255, such as 128, marks the character
			// as having a transparent material.
			for(int index=0;index<materials.Length;index++)
			{
				Material material=materials[index].Material3D;
				material.AmbientColor=material.DiffuseColor;
				materials[index].Material3D=material;
				Color materialColor=material.Diffuse;
				if(materialColor.A<255)
				{
					this.hasTransparentMaterial=true;
				}
			}
			frameRoot.MeshContainer.SetMaterials(materials);
            ((MeshContainerDerived)frameRoot.MeshContainer).SetOriginalMaterial(materials);

			// When importing, one false entry per material is added first, and each texture that
			// loads stores its alpha state at its material's index below.
			if(isImportingCharacter)
			{
				textureAlphaStates=new ArrayList();
				for(int textureIndex=0;textureIndex<materials.Length;textureIndex++)
				{									
					textureAlphaStates.Add(false);
					
				}
			}
			
			Texture[] textures=new Texture[materials.Length];
			for(int index=0;index<materials.Length;index++)
			{
				if(materials[index].TextureFilename!=null)
				{					
					if(this.isImportingCharacter)
					{
						// The path is a plain concatenation, so bodyMeshPath needs its own
						// trailing separator.
						string texturePath=bodyMeshPath+materials[index].TextureFilename;
						try
						{
							textures[index]=TextureLoader.FromFile(this.device,texturePath);

							bool textureContainesAlpha=My3DUtil.TextureContainesAlpha(textures[index]);

							if(this.textureAlphaStates==null)
							{
								this.textureAlphaStates=new ArrayList();
							}
							
							// Indexed assignment works because the list was pre-filled with one
							// false per material above.
							this.textureAlphaStates[index]=textureContainesAlpha;
							
							if(this.textureFileNames==null)
							{
								this.textureFileNames=new ArrayList();
							}								
							// The names are appended in load order, as the source file stores
							// them; textures are matched back by name.
							this.textureFileNames.Add(texturePath);								
						}
						catch
						{
							// Any failure in loading the texture or testing its alpha shows the
							// path and rethrows as FileNotFoundException, which aborts the whole
							// load.
							MessageBox.Show("Can not find file: "+texturePath);
							throw(new System.IO.FileNotFoundException(texturePath));
						}
					}
					else if(this.textureFileNames_FromSourceFile!=null&&this.textureStreams!=null)
					{
						if(this.textureStreams.Count>0)
						{
							for(int textureIndex=0;textureIndex<this.textureFileNames_FromSourceFile.Count;textureIndex++)
							{
								if(materials[index].TextureFilename==(string)this.textureFileNames_FromSourceFile[textureIndex])
								{								
									try
									{
										// A stream that fails to load leaves this material's
										// texture null. The break still stops the search at the
										// first matching name.
										textures[index]=TextureLoader.FromStream(this.device,(Stream)this.textureStreams[textureIndex]);										
									}
									catch
									{
									}
									break;									
								}
							}
						}
					}
				}
			}
			((MeshContainerDerived)frameRoot.MeshContainer).SetTextures(textures);
																		
			// Transparency is also set when a material has a loaded texture with alpha. Because of
			// short-circuiting, the alpha list is only read for materials whose texture is
			// non-null.
			for(int index=0;index<materials.Length;index++)
			{
				Material material=materials[index].Material3D;
				Color materialColor=material.Diffuse;
				if(materialColor.A<255)
				{
					this.hasTransparentMaterial=true;
					break;
				}
				else if(textures[index]!=null&&(bool)this.textureAlphaStates[index])
				{
					this.hasTransparentMaterial=true;
					break;
				}
			}
			
			// With the mesh built, the vertex stream, X file stream and texture streams are closed
			// and the source names dropped. A later load therefore needs freshly supplied streams.
			verticesGS.Close();
			if(this.xFileStream!=null)
			{
				this.xFileStream.Close();
				this.xFileStream=null;
			}
			this.textureFileNames_FromSourceFile=null;
			if(this.textureStreams!=null)
			{
				for(int textureIndex=0;textureIndex<this.textureStreams.Count;textureIndex++)
				{
					Stream stream=(Stream)this.textureStreams[textureIndex];
					stream.Close();
					stream=null;
				}
				this.textureStreams=null;
			}
		}				
		
		/// <summary>
		/// The solid pass draws only opaque subsets. The non-solid pass draws transparent subsets,
		/// then the bone action's effect.
		/// </summary>
		protected override void RenderBegin()
		{
			if(this.skinVisible)
			{
				if(this.renderSolidMaterials==true)
				{
					this.DrawMesh(false);				
				}
				if(this.renderSolidMaterials==false)
				{
					this.DrawMesh(true);
                    if( boneAction != null )
                        boneAction.RenderEffect();
				}
			}
		}
		/// <summary>
		/// When not modifying without bones: normal drawing runs unless drawInTransparent is set;
		/// see-through drawing runs only for transparent-only mode in the transparent pass. When
		/// modifying without bones, normal drawing runs unless both flags are set.
		/// </summary>
		private void DrawMesh(bool drawMaterialWithTransparent)
		{
			FrameDerived root=this.frameRoot;			
            bool isModifyingWithoutBones=this.isInModifying==true&&this.isInBoneModifying==false;
			if(isModifyingWithoutBones==false)
			{
                if( (this.drawInTransparent == false && this.drawInWireFrame == false) ||
                    (this.drawInTransparent == false && this.drawInWireFrame == true))
                {
                    this.DrawMeshInNormal(drawMaterialWithTransparent);				
                }
                if(  (this.drawInTransparent == true && this.drawInWireFrame == false)  )
				{
					if(drawMaterialWithTransparent==true)
					{
						this.DrawMeshInTransparent();
					}
				}
			}
			else
			{
				if((this.drawInTransparent==false&&this.drawInWireFrame==false)||
                    (this.drawInTransparent==true&&this.drawInWireFrame==false)||
                    (this.drawInTransparent==false&&this.drawInWireFrame==true))
				{
					this.DrawMeshInNormal(drawMaterialWithTransparent);
				}
			}

            
            if(drawMaterialWithTransparent==false)
			{
                // Glow is drawn in the opaque pass only. The second clause reduces to
                // drawInTransparent alone, because wireframe-and-transparent implies transparent.
                if ((!isModifyingWithoutBones && this.drawInWireFrame && this.drawInTransparent) ||
                    (isModifyingWithoutBones && (this.drawInTransparent || (this.drawInWireFrame && this.drawInTransparent))))
                {
                    //WireFrame & Glow
					this.DrawMeshInWireGlow();
				}
			}
		}
		private void DrawMeshInNormal(bool drawMaterialWithTransparent)
		{
			FrameDerived root=this.frameRoot;			
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;
			
            if(mesh.visible)
			{
                // With explosion, the combined matrix is taken back out of the character's Matrix,
                // offset by the explode matrix in that space, then Matrix is reapplied.
                if (this.isMeshMoveDisabled == true)
                {                    
                    this.device.Transform.World = root.swingPivotMat.matrix;                    
                }
                else if (mesh.explosionSize != 0)
                {
                    this.device.Transform.World = root.CombinedTransformationMatrix * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
                }
                else
                {
                    this.device.Transform.World = root.CombinedTransformationMatrix;
                }
                ExtendedMaterial[] materials=mesh.GetMaterials();					
                                                                
				// The opaque pass draws subsets with diffuse alpha 255 and no texture alpha. The
				// other branch draws exactly the rest, since alpha cannot exceed 255.
				if(drawMaterialWithTransparent==false)
				{
					for(int index=0;index<materials.Length;index++)
					{						
                        Material material=materials[index].Material3D;

						if(material.Diffuse.A>=255&&!(bool)this.textureAlphaStates[index])
						{
                            // Gray mode replaces both material and texture. Otherwise specular is
                            // enabled only when the material's specular color is not pure black.
                            if (RenderingInGrayMaterial)
                            {
                                this.device.Material = GetGrayMaterial(this);
                                this.device.SetTexture(0, null);
                            }
                            else
                            {
                                this.device.Material = material;
                                this.device.SetTexture(0, (Texture)mesh.GetTextures()[index]);
                                if (material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0)
                                {
                                    this.device.RenderState.SpecularEnable = false;
                                }
                                else
                                {
                                    this.device.RenderState.SpecularEnable = true;
                                }
                            }
							

							// A subset that throws while drawing is skipped so the remaining
							// subsets still draw.
							try
							{
                                mesh.MeshData.Mesh.DrawSubset(index);
							}
							catch
							{								
							}
						}
					}
				}
				else
				{							
					this.device.RenderState.AlphaBlendEnable=true;			
					this.device.RenderState.SourceBlend=Blend.SourceAlpha;
					this.device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
					
					for(int index=0;index<materials.Length;index++)
					{																		
						Material material=materials[index].Material3D;

						if(material.Diffuse.A!=255||(bool)this.textureAlphaStates[index])
						{
                            if (RenderingInGrayMaterial)
                            {
                                this.device.Material = GetGrayMaterial(this);
                                this.device.SetTexture(0, null);
                            }
                            else
                            {
                                this.device.Material = material;

                                this.device.SetTexture(0, (Texture)mesh.GetTextures()[index]);
                                if (material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0)
                                {
                                    this.device.RenderState.SpecularEnable = false;
                                }
                                else
                                {
                                    this.device.RenderState.SpecularEnable = true;
                                }
                            }
							
							try
							{
                                mesh.MeshData.Mesh.DrawSubset(index);
							}
							catch
							{								
							}
						}
					}
					// The texture-animation overlay is drawn only after the transparent subsets.
					DrawMeshSecondPass(mesh);					
				}
                // Reset here so later draws do not inherit specular or blending from the last
                // subset.
                this.device.RenderState.SpecularEnable = false;
                this.device.RenderState.AlphaBlendEnable = false;
			}
		}
		
		/// <summary>
		/// Draws only when not see-through and the bone action supplies an animated texture for
		/// this mesh GUID, container name and animationTexturePos. Every subset is then redrawn
		/// with that texture on a white material.
		/// </summary>
		private void DrawMeshSecondPass(MeshContainerDerived mesh)
        {
            if (this.drawInTransparent == false)
            {
                if (this.boneAction != null && this.boneAction.textureAnimationObject != null)
                {
                    Texture texture;
                    bool allowZBuffer;
                    bool allowLighten;
                    float alpha;
                    ExtendedMaterial[] materials = mesh.GetMaterials();
                    bool result = this.boneAction.textureAnimationObject.GetTextureAnimation(this.meshGUID, mesh.Name, this.animationTexturePos, out texture, out allowZBuffer, out allowLighten, out alpha);
                    if (result == true)
                    {
                        this.device.RenderState.AlphaBlendEnable = true;
                        this.device.RenderState.SourceBlend = Blend.SourceAlpha;
                        this.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

                        for (int index = 0; index < materials.Length; index++)
                        {
                            Material material = materials[index].Material3D;
                            Material materialTransparent = new Material();
                            // Alpha is rounded to 0–255: 0.5 gives (int)128.0 = 128, and 1.2 gives
                            // 306, clamped to 255.
                            materialTransparent.Diffuse = Color.FromArgb(Math.Min((int)(alpha * 255 + 0.5f), 255), Color.White);
                            // allowZBuffer switches to additive blending with a destination factor
                            // of One; otherwise standard alpha blending is used.
                            if (allowZBuffer == true)
                            {
                                device.RenderState.SourceBlend = Blend.SourceAlpha;
                                device.RenderState.DestinationBlend = Blend.One;

                            }
                            else
                            {
                                device.RenderState.SourceBlend = Blend.SourceAlpha;
                                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                            }
                            // allowLighten gives a black ambient and switches device lights 1 and
                            // 2 off.
                            if (allowLighten == true)
                            {
                                materialTransparent.Ambient = Color.Black;
                                device.Lights[1].Enabled = false;
                                device.Lights[2].Enabled = false;
                            }
                            else
                            {
                                materialTransparent.Ambient = Color.White;
                            }

                            // Specular is carried over from the subset's own material so
                            // highlights match the normal pass.
                            materialTransparent.SpecularColor = material.SpecularColor;
                            materialTransparent.SpecularSharpness = material.SpecularSharpness;

                            device.Material = materialTransparent;
                            device.SetTexture(0, (Texture)texture);
                            if (material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0)
                            {
                                this.device.RenderState.SpecularEnable = false;
                            }
                            else
                            {
                                this.device.RenderState.SpecularEnable = true;
                            }
                            try
                            {
                                mesh.MeshData.Mesh.DrawSubset(index);
                            }
                            catch
                            {
                            }
                        }
                        this.device.RenderState.SpecularEnable = false;
                        this.device.RenderState.AlphaBlendEnable = false;
                    }
                }
            }
        }

		private void DrawMeshInTransparent()
		{
			FrameDerived root=this.frameRoot;
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;

            this.device.RenderState.AlphaBlendEnable=true;
			this.device.RenderState.SourceBlend=Blend.SourceAlpha;
			this.device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
			// See-through mode ignores textures and draws every subset blended, with one material
			// chosen by selection state.
			this.device.SetTexture(0,null);

            Material transParentMaterial;
			if(this.isSelectedForAnimationDesign==true)
			{
				transParentMaterial=transParentMaterialSelected;
			}
			else
			{
				transParentMaterial=transparentMaterialUnselected;			
			}
            	
			this.device.Material=transParentMaterial;			
			ExtendedMaterial[] materials=frameRoot.MeshContainer.GetMaterials();
			for(int index=0;index<materials.Length;index++)
			{									
				try
				{
                    mesh.MeshData.Mesh.DrawSubset(index);
				}
				catch
				{					
				}
			}	                        			
			                        
            this.device.RenderState.AlphaBlendEnable=false;
		}
				
		//uses hardware wire
		private void DrawMeshInWire_Obselete()
		{
			FrameDerived root=this.frameRoot;			
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;

			// The fill mode is saved so it can be restored after the wireframe draw.
			FillMode originalFillMode=device.RenderState.FillMode;
			device.RenderState.FillMode=FillMode.WireFrame;


			if(this.drawInTransparent==true)			
			{
				device.RenderState.AlphaBlendEnable=true;			
				device.RenderState.SourceBlend=Blend.SourceAlpha;
				device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
			}
				
			
            ExtendedMaterial[] materials=mesh.GetMaterials();
			for(int index=0;index<materials.Length;index++)
			{
				this.device.Material=WireFrameMaterial;
				this.device.SetTexture(0,null);
				try
				{
                    mesh.MeshData.Mesh.DrawSubset(index);
                    
				}
				catch
				{					
				}
			}
			
			device.RenderState.FillMode=originalFillMode;			
			this.device.RenderState.AlphaBlendEnable=false;
		}

		
		private void DrawMeshInWireGlow()
		{
			FrameDerived root=this.frameRoot;			
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;
			FillMode originalFillMode=device.RenderState.FillMode;
			// The glow effect draws in wireframe; the original fill mode is restored at the end.
			device.RenderState.FillMode=FillMode.WireFrame;

			Material material=new Material();
			material.Emissive=Color.White;

            // The world matrix is chosen by the same three cases as the normal draw and also
            // passed to the effect.
            Matrix worldMatrix;
            if (this.isMeshMoveDisabled == true)
            {
                worldMatrix = root.swingPivotMat.matrix;
            }
            else if (mesh.explosionSize != 0)
            {
                worldMatrix = root.CombinedTransformationMatrix * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
            }
            else
            {
                worldMatrix = root.CombinedTransformationMatrix;
            }

            this.device.Transform.World = worldMatrix;
            this.device.SetTexture(0, null);
            ExtendedMaterial[] materials = mesh.GetMaterials();
            for (int index = 0; index < materials.Length; index++)
			{
				try
				{
                    staticSkinGlowEffect.SetValue("World", worldMatrix);
                    staticSkinGlowEffect.SetValue("ViewProj", this.graphicWindow.matView * this.graphicWindow.matProj);                                        
                    // A white emissive color reaches the effect as the diffuse vector (1,1,1,1).
                    staticSkinGlowEffect.SetValue("Diffuse", new Vector4(material.EmissiveColor.Red, material.EmissiveColor.Green, material.EmissiveColor.Blue, material.EmissiveColor.Alpha));
                    staticSkinGlowEffect.SetValue("ObjectRadius", ObjectRadius);
                    staticSkinGlowEffect.SetValue("OrthographicView", this.graphicWindow.orthographicView);
                    staticSkinGlowEffect.SetValue("NearPlane", this.graphicWindow.nearViewPlanePos);
                    staticSkinGlowEffect.SetValue("FarPlane", this.graphicWindow.farViewPlanePos);
                    float glowSize = 0f;
                    this.staticSkinGlowEffect.SetValue("GlowSize", glowSize);                    
				}
				catch
				{                    
                    // If any parameter fails to set, the effect is dropped and rebuilt through its
                    // container. Drawing stops for this frame without using the rebuilt effect.
                    this.staticSkinGlowEffect = null;
                    staticSkinGlowEffectContainer.BuildEffect(this.device);
					break;
				}
                this.staticSkinGlowEffect.Technique = staticSkinGlowEffectHandle;

                // Begin returns the technique's pass count, and each pass redraws the current
                // subset.
                int passes = this.staticSkinGlowEffect.Begin(FX.None);
                for (int passIndex = 0; passIndex < passes; passIndex++)
                {
                    this.staticSkinGlowEffect.Pass(passIndex);
                    try
                    {
                        mesh.MeshData.Mesh.DrawSubset(index);
                    }
                    catch
                    {
                    }
                }
                this.staticSkinGlowEffect.End();
			}
			device.RenderState.FillMode=originalFillMode;			
			this.device.RenderState.AlphaBlendEnable=false;
		}
        
		/// <summary>
		/// Glow is skipped in see-through mode. A cull mode of None is replaced by
		/// counter-clockwise culling for this pass.
		/// </summary>
		public override void DrawGlow(Material glowMaterial,float glowSize, bool isGlowBright)
		{
            if (this.drawInTransparent == false)
			{
                if (this.FaceCullMode == Cull.None)
				{
					device.RenderState.CullMode=Cull.CounterClockwise;
				}
				else
				{
					device.RenderState.CullMode=this.FaceCullMode;
				}				
				device.Material=glowMaterial;
				device.SetTexture(0,null);
				device.RenderState.Lighting=true;
				device.RenderState.AlphaBlendEnable=true;
				device.RenderState.SourceBlend=Blend.SourceAlpha;
				// Bright glow blends additively; otherwise standard alpha blending is used.
				if(isGlowBright)
				{					
					device.RenderState.DestinationBlend=Blend.One;
				}
				else
				{					
					device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
				}					
				this.RenderGlow(glowMaterial);
				device.RenderState.AlphaBlendEnable=false;			
			
			}						
		}
		
		/// <summary>
		/// Draws every subset with whatever material the caller set on the device. The world matrix
		/// covers only the explosion case, not the swing pivot.
		/// </summary>
		private void RenderGlow(Material glowMaterial)
		{						
			FrameDerived root=this.frameRoot;
            MeshContainerDerived mesh = (MeshContainerDerived)root.MeshContainer;
            Matrix worldMatrix;
            if (mesh.explosionSize != 0)
            {
                worldMatrix = root.CombinedTransformationMatrix * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
            }
            else
            {
                worldMatrix = root.CombinedTransformationMatrix;
            }
			
			this.device.Transform.World=worldMatrix;		
			ExtendedMaterial[] materials=frameRoot.MeshContainer.GetMaterials();
			for(int index=0;index<materials.Length;index++)
			{								
				try
				{
                    mesh.MeshData.Mesh.DrawSubset(index);
				}
				catch
				{					
				}
			}			
		}
	}
}
