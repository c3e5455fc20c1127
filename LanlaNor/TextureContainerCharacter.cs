/*
 * Character subclass that loads no mesh and instead stores Direct3D textures as TexturePack
 * objects keyed by mesh GUID. Each pack loads its texture from a memory stream and squares
 * non-square images. A pack may also hold an alphaed copy whose pixels are white, with alpha taken
 * from brightness. Removing the last pack through RemoveTexturePack drops the container from the
 * graphic window's textureContainers list, and Dispose releases all packs.
 */
using System;

namespace LanlaNor
{
	[CharacterAttribute("TextureContainerObject", IsTextureContainerObject=true, IsPlayVisible=false)]
	public class TextureContainerCharacter : Character
	{
		public byte[] textureFileBytes;
		/// <summary>
		/// Holds TexturePack objects, at most one per meshGuid when they are added through
		/// AddTexturePack.
		/// </summary>
		public System.Collections.ArrayList texturePacks = new System.Collections.ArrayList();

		public TextureContainerCharacter(int characterID,int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
		{
		}

		protected override void CreateAnimation(string file)
		{
			this.frameRoot = new FrameDerived();
			this.frameRoot.character = this;
			this.frameRoot.isBoneFrame = true;
			this.frameRoot.Name = Character.FrameRootDefaultName;
			this.frameRoot.TransformationMatrix = Microsoft.DirectX.Matrix.Identity;
			this.frameRoot.TransformMatrixPrev = this.frameRoot.TransformationMatrix;
		}

		public class TexturePack
		{
			public TextureContainerCharacter container;
		
			public string meshGuid;

			bool hasAlpha;

			public Microsoft.DirectX.Direct3D.Texture normalTexture = null;
			public Microsoft.DirectX.Direct3D.Texture alphaedTexture = null;

			public bool disposed;

			#region Alpha Building
			/// <summary>
			/// Builds a new managed texture in which every pixel of normalTexture becomes white,
			/// with alpha equal to its brightness scaled and rounded to 0..255; for example,
			/// brightness 0.5 gives (int)(127.5+0.5)=128. Returns null when normalTexture is null
			/// or when any step throws, since the catch swallows the error.
			/// </summary>
			public static Microsoft.DirectX.Direct3D.Texture GetAlphaedTextureNormalTexture(Microsoft.DirectX.Direct3D.Device device, Microsoft.DirectX.Direct3D.Texture normalTexture)
			{
				if (normalTexture != null)
				{
					try
					{
						System.Drawing.Bitmap bitmap = null;
						bool formatHasAlpha;
						My3DUtil.GetBitmapFromTexture(normalTexture, System.Drawing.Color.Empty, ref bitmap, out formatHasAlpha);
						for (int a=0;a<bitmap.Size.Width;a++)
						{
							for (int b=0;b<bitmap.Size.Height;b++)
							{
								System.Drawing.Color currentColor = bitmap.GetPixel(a,b);
								float brightness = currentColor.GetBrightness();
								int alpha = (int)(brightness*255+.5f);
								if (alpha < 0)
								{
									alpha = 0;
								}
								if (alpha > 255)
								{
									alpha = 255;
								}
								System.Drawing.Color alphaedColor = System.Drawing.Color.FromArgb((byte)alpha,255,255,255);
								bitmap.SetPixel(a,b,alphaedColor);
							}
						}
						Microsoft.DirectX.Direct3D.Texture alphaedTexture = Microsoft.DirectX.Direct3D.Texture.FromBitmap(device, bitmap, Microsoft.DirectX.Direct3D.Usage.AutoGenerateMipMap, Microsoft.DirectX.Direct3D.Pool.Managed);
						bitmap.Dispose();
						bitmap = null;
						return alphaedTexture;
					}
					catch
					{
					}
				}
				return null;
			}
			#endregion

			/// <summary>
			/// Loads the texture and then closes textureFileStream, so the caller cannot reuse the
			/// stream. Any failure is swallowed, which can leave normalTexture null and
			/// alphaedTexture unset.
			/// </summary>
			public TexturePack(TextureContainerCharacter container, string meshGuid, bool hasAlpha, System.IO.MemoryStream textureFileStream, bool setAlphaedTexture)
			{
				this.container = container;
				this.meshGuid = meshGuid;
				this.hasAlpha = hasAlpha;
				try
				{
					// The -1 sizes leave width, height and mip count to the loader defaults, and
					// the format is forced to A8B8G8R8.
					this.normalTexture = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(this.container.graphicWindow.DefaultDevice,textureFileStream,-1,-1,-1,Microsoft.DirectX.Direct3D.Usage.None,Microsoft.DirectX.Direct3D.Format.A8B8G8R8,Microsoft.DirectX.Direct3D.Pool.Managed,Microsoft.DirectX.Direct3D.Filter.Triangle | Microsoft.DirectX.Direct3D.Filter.Mirror,Microsoft.DirectX.Direct3D.Filter.Triangle | Microsoft.DirectX.Direct3D.Filter.Mirror,0);
					Microsoft.DirectX.Direct3D.Surface normalSurface = this.normalTexture.GetSurfaceLevel(0);
					int origWidth = normalSurface.Description.Width;
					int origHeight = normalSurface.Description.Height;
					normalSurface.Dispose();
					// A non-square image is loaded again at a square size taken from its larger
					// side; for example, 256x128 becomes 256x256.
					if (origWidth != origHeight)
					{
						// Rewind first, because the first load moved the stream position.
						textureFileStream.Position = 0;
						this.normalTexture.Dispose();
						int maxSize = Math.Max(origWidth,origHeight);
						this.normalTexture = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(this.container.graphicWindow.DefaultDevice,textureFileStream,maxSize,maxSize,-1,Microsoft.DirectX.Direct3D.Usage.None,Microsoft.DirectX.Direct3D.Format.A8B8G8R8,Microsoft.DirectX.Direct3D.Pool.Managed,Microsoft.DirectX.Direct3D.Filter.Triangle | Microsoft.DirectX.Direct3D.Filter.Mirror,Microsoft.DirectX.Direct3D.Filter.Triangle | Microsoft.DirectX.Direct3D.Filter.Mirror,0);
					}

					textureFileStream.Close();
					textureFileStream = null;
						
					// The alphaed texture is built now when it is asked for or when hasAlpha is
					// true; otherwise GetAlphaedTexture builds it on demand.
					if (setAlphaedTexture)
					{
						this.SetAlphaedTexture(); 
					}

					else if (this.hasAlpha)
					{
						this.SetAlphaedTexture(); 
					}
				}
				catch
				{
				}
			}
			/// <summary>
			/// With hasAlpha, the normal texture itself is reused as the alphaed one. Otherwise a
			/// brightness-derived copy is built, and a null result leaves alphaedTexture null, so
			/// the next GetAlphaedTexture call tries again.
			/// </summary>
			private void SetAlphaedTexture()
			{
				if (!this.hasAlpha)
				{
					try
					{
						this.alphaedTexture = TexturePack.GetAlphaedTextureNormalTexture(this.container.graphicWindow.DefaultDevice,this.normalTexture);
					}
					catch (System.Exception)
					{
						this.alphaedTexture = this.normalTexture;
					}
				}
				else
				{
					this.alphaedTexture = this.normalTexture;
				}
			}

			public Microsoft.DirectX.Direct3D.Texture GetTexture(bool isNormal)
			{
				if (isNormal)
				{
					return this.normalTexture;
				}
				return this.GetAlphaedTexture();
			}

			public Microsoft.DirectX.Direct3D.Texture GetNormalTexture()
			{
				return this.normalTexture;
			}

			/// <summary>
			/// Returns the cached alphaed texture and builds it on first use. It returns null only
			/// when no normal texture was loaded or the build failed.
			/// </summary>
			public Microsoft.DirectX.Direct3D.Texture GetAlphaedTexture()
			{
				if (this.alphaedTexture != null)
				{
					return this.alphaedTexture;
				}
				if (this.normalTexture != null)
				{
					this.SetAlphaedTexture();
					return this.alphaedTexture;
				}
				return null;
			}
		
			public void Remove()
			{
				this.container.RemoveTexturePack(this);
			}

			public void Dispose()
			{
				if (this.normalTexture != null)
				{
					this.normalTexture.Dispose();
				}
				if (this.alphaedTexture != null)
				{
					this.alphaedTexture.Dispose();
				}
				this.disposed = true;
			}
		}

		/// <summary>
		/// For a meshGuid that is already present, the existing pack is returned with its hasAlpha
		/// kept, and textureFileStream is left untouched and open. In that case setAlphaedTexture
		/// only forces the alphaed texture to exist.
		/// </summary>
		public TexturePack AddTexturePack(string meshGuid, bool hasAlpha, System.IO.MemoryStream textureFileStream, bool setAlphaedTexture)
		{
			TexturePack texturePack = this.GetTexturePack(meshGuid);
			if (texturePack != null)
			{
				if (setAlphaedTexture)
				{
					texturePack.GetAlphaedTexture();
				}
				return texturePack;
			}
			texturePack = new TexturePack(this,meshGuid,hasAlpha,textureFileStream,setAlphaedTexture);
			this.texturePacks.Add(texturePack);
			return texturePack;
		}

		public TexturePack GetTexturePack(string meshGuid)
		{
			// Linear search that returns the first pack whose meshGuid matches by string equality,
			// or null if none does.
			foreach (TexturePack texPack in this.texturePacks)
			{
				if (texPack.meshGuid == meshGuid)
				{
					return texPack;
				}
			}
			return null;
		}

		public void RemoveTexturePack(TexturePack txPack)
		{
			// Disposal follows removal. If this was the last pack, the container removes itself
			// from the graphic window's textureContainers.
			this.texturePacks.Remove(txPack);
			txPack.Dispose();
			if (this.texturePacks.Count == 0)
			{
				this.graphicWindow.textureContainers.Remove(this);
			}
		}

		/// <summary>
		/// Releases every pack and empties the list but, unlike RemoveTexturePack, leaves the
		/// graphic window's textureContainers unchanged.
		/// </summary>
		public override void Dispose()
		{
			foreach (TexturePack texPack in this.texturePacks)
			{
				texPack.Dispose();
			}
			this.texturePacks.Clear();
		}

	}
}
