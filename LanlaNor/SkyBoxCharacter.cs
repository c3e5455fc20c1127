/*
 * Draws a box of up to six textured quads ("walls"), each placed by its own frame, through a
 * billboard shader effect that every instance shares per Direct3D device. InitializeCharacter
 * registers each device once in the static list and hooks its Disposing event, which deletes that
 * device's effect and unregisters it. createTexuresAndGeometryData loads one texture per wall,
 * sizes the box from the texture aspect ratios and closes the source streams; CreateVB then writes
 * the quads into the six vertex buffers. RenderImage sorts the walls from farthest to nearest and
 * draws each through the effect, with an optional texture-animation pass. Explosion matrices
 * stored on the wall frames move walls at draw time, and GenerateBitmap renders a 128x128
 * thumbnail off-screen.
 */
using System;
using System.Collections ;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Security.Cryptography;


using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace LanlaNor
{
	/// <summary>
	/// Summary description for SkyBoxCharacter.
	/// </summary>
	[Character("SkyBoxObject", IsPictureObject = true)]
	public partial class SkyBoxCharacter : Character
	{

		/// <summary>
		/// Shared by every instance and created once in the static constructor; it holds one built
		/// effect per device, added by SetStaticProperties and removed when that device is
		/// disposed.
		/// </summary>
		private static EffectContainer effectContainer;
		/// <summary>
		/// Devices that already have a built effect and a Disposing handler; SetStaticProperties
		/// checks GetDeviceIndex before adding, so a device is listed at most once.
		/// </summary>
		private static ArrayList devices;

        /// <summary>
        /// Fetched lazily in RenderBegin and set back to null when a parameter update fails, so the
        /// next RenderBegin fetches the rebuilt effect.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Effect billBoardEffect;
        private Microsoft.DirectX.Direct3D.EffectHandle billBoardEffectHandle;
        /// <summary>
        /// Sign of every wall normal written by CreateVB0 to CreateVB5: true gives +Z normals,
        /// false gives -Z.
        /// </summary>
        private bool inwardFacing;

        /// <summary>
        /// One texture per wall, indexed 0 to 5 like vbs and wallFrames; a null slot means the
        /// wall's base pass is not drawn.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Texture[] textures = new Texture[6];
        /// <summary>
        /// Single image drawn only on the import path of RenderImage, which disposes it and sets it
        /// to null after one draw.
        /// </summary>
        private Texture texture;
		/// <summary>
		/// One four-vertex buffer per wall, drawn as a two-triangle strip; freed in Dispose.
		/// </summary>
		private Microsoft.DirectX.Direct3D.VertexBuffer[] vbs = new Microsoft.DirectX.Direct3D.VertexBuffer[6];

		public byte[][] arTextureFileBytes = new byte[6][] ;

		/// <summary>
		/// Frames whose CombinedTransformationMatrix places each wall; they also carry the
		/// explosion state that RenderImage applies.
		/// </summary>
		private PictureBoxFrame[] wallFrames = new PictureBoxFrame[6] ;
		/// <summary>
		/// Local-space points that RenderImage transforms by each wall's matrix to measure the
		/// wall's distance to the eye for sorting.
		/// </summary>
		private Vector3[] wallCenters = new Vector3[6] ;

		/// <summary>
		/// Last ARGB value applied by UpdateVB, kept so an unchanged colour skips the material
		/// update.
		/// </summary>
		private int color = Color.White.ToArgb();
		/// <summary>
		/// Alpha 0 to 255 taken from the colour; the texture-animation pass scales it by
		/// transparencyRate.
		/// </summary>
		private int colorAlpha = 255;
		/// <summary>
		/// Chooses additive blending (SourceAlpha, One) when true, and ordinary alpha blending
		/// (SourceAlpha, InvSourceAlpha) when false.
		/// </summary>
		private bool brightened;
		private int colorAniTexture = Color.White.ToArgb();

		/// <summary>
		/// Its diffuse and ambient colours are fed to the effect as DiffuseColor and AmbientColor
		/// for every wall.
		/// </summary>
		private Microsoft.DirectX.Direct3D.Material material;

		/// <summary>
		/// Half extents of the box: CreateVB2 spans -width to width, and the other quads use 2 *
		/// width, 2 * height and 2 * depth, so the defaults give a box 100 units on each side.
		/// </summary>
		private float width = 50, height = 50, depth = 50;

		public SkyBoxCharacter ()
		{
		}

		/// <summary>
		/// Clears both inherited none-cull-mode ordering flags, so neither face is given a first
		/// pass.
		/// </summary>
		public SkyBoxCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
		{
			renderBackFaceFirstInNoneCullMode = false;
			renderFrontFaceFirstInNoneCullMode = false;
		}

		/// <summary>
		/// Runs once before first use; it only records the effect file path and the technique name
		/// "T", and builds no per-device effect yet.
		/// </summary>
		static SkyBoxCharacter()
		{
			string relativeFxPath = @"Media\Character\Effects\BillBoard.fx";
			string[] defaultTechniqueNames = new string[1];
			defaultTechniqueNames[0] = "T";
			effectContainer = new EffectContainer(relativeFxPath, defaultTechniqueNames);
            devices = new ArrayList();
		}



        /// <summary>
        /// Sets every out value to null, then reads the stream (which must hold XML with an inline
        /// schema or ReadXml throws) into an empty DataSet named after the type and discards it, so
        /// no skybox-specific animation data is applied; the casts throw if the arguments are of
        /// other types.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;
            SkyBoxCharacter ch = (SkyBoxCharacter)characterIn;
            SkyBoxCharacterAnimation ba = (SkyBoxCharacterAnimation)boneAction;

            DataSet dataSetBack = GenerateAnimationSepecialDataSet(ch.TypeName);
            dataSetBack.ReadXml(st, XmlReadMode.ReadSchema);

            dataSetBack.Dispose();
        }

		/// <summary>
		/// Writes an empty, schema-only DataSet to a new MemoryStream; after WriteXml the stream
		/// position is at its end, so a reader must rewind it before reading.
		/// </summary>
		private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
		{
			SkyBoxCharacter ch = (SkyBoxCharacter)characterIn ;
			SkyBoxCharacterAnimation ba = (SkyBoxCharacterAnimation)ch.boneAction ;

			DataSet ds = GenerateAnimationSepecialDataSet(ch.TypeName);

			MemoryStream st = new MemoryStream();
			ds.WriteXml(st, XmlWriteMode.WriteSchema);

			return st;
		}

		/// <summary>
		/// Both the save and the load side call this, so the written and the expected XML share the
		/// same DataSet name and an empty set of tables.
		/// </summary>
		private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
		{
			DataSet ds = new DataSet(characterTypeName) ;

			return ds ;
		}


		/// <summary>
		/// Linear search over the registered devices; returns the position of device, or -1 when it
		/// is not registered.
		/// </summary>
		private static int GetDeviceIndex(Device device)
		{
			for(int i=0; i<devices.Count; i++)
			{
				if((Device)devices[i]==device)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Treats objects as a list kept parallel to devices; returns null when the device is
		/// unregistered, its index is past the end of objects, or the entry is null.
		/// </summary>
		private static object GetStaticDeviceObject(ArrayList objects, Device device)
		{
			int index = GetDeviceIndex(device);
			if(index>-1 && index <objects.Count && objects[index]!=null)
			{				
				return objects[index];
			}
			return null;
		}

		/// <summary>
		/// The effect is built on every call, which lets RenderImage call BuildEffect directly to
		/// rebuild after a failure, but the device is registered and its Disposing handler attached
		/// only the first time, so teardown runs once per device.
		/// </summary>
		private static void SetStaticProperties(Device device)
		{			
			effectContainer.BuildEffect(device);

			if(GetDeviceIndex(device)==-1)
			{
				devices.Add(device);
				device.Disposing+=new EventHandler(device_Disposing);				
			}
		}


		/// <summary>
		/// Drops the effect and the registration together, so a later InitializeCharacter on a
		/// fresh device builds and registers again.
		/// </summary>
		private static void device_Disposing(object sender, EventArgs e)
		{
			Device device = (Device)sender;

			effectContainer.DeleteEffect(device);

			devices.Remove(device);			
		}


		/// <summary>
		/// The new animation is bound to this character with the given type and scale.
		/// </summary>
		public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
		{
			return new SkyBoxCharacterAnimation(this, boneActionType, scale);
		}
		

		public override MemoryStream GetAnimationSepecialDataSetStream()
		{
			return GetAnimationSepecialDataSetStream((Character)this) ;
		}


		public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
		{
			SetSpecialAnimationData((Character)this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid) ;
		}


        /// <summary>
        /// Registers the device and builds its effect before base initialization runs, so the
        /// effect exists by the time rendering needs it.
        /// </summary>
        public override bool InitializeCharacter(Device device)
		{
			if(GetDeviceIndex(device)==-1)
			{
				SetStaticProperties(device);
			}
			return base.InitializeCharacter(device);
		}



		/// <summary>
		/// make a cloned Character according to the current Character, the new Character has all the properties as the original Character, but shares the mesh reference data such as mesh geometry data, bone animations .etc
		/// </summary>
		/// <returns>a cloned Character</returns>
		public override Character Clone()
		{
			// Copies the skybox fields first; base Clone then fills in the inherited state of the
			// same object.
			SkyBoxCharacter clonedCharacter = new SkyBoxCharacter();
			clonedCharacter.texture = this.texture;
			// The texture array is shared rather than copied, so both characters draw the same
			// Texture objects; Dispose skips freeing them while another character of the same type
			// still exists.
			clonedCharacter.textures = this.textures;
			clonedCharacter.color = this.color;
			clonedCharacter.brightened = this.brightened;
			clonedCharacter.material = this.material;
			clonedCharacter.width = this.width;
			clonedCharacter.height = this.height;
			clonedCharacter.depth = this.depth;
			clonedCharacter.material = material;

			clonedCharacter = (SkyBoxCharacter)this.Clone(clonedCharacter);

			// Initialized on this character's device, which also registers that device for the
			// shared effect if needed.
			clonedCharacter.InitializeCharacter(device);

			return clonedCharacter;
		}

		/// <summary>
		/// changes the current Character's skin to the Character passed in, and the mesh data of the current Character will be replaced by the mesh data of the Character passed in 
		/// the Character passed in is usually a newly import full data Character
		/// the current skin is keep intact
		/// </summary>
		/// <param name="characterWithNewSkin">another Character</param>
		public override void ChangeCharacterSkin(Character characterWithNewSkin)
		{
			// Takes the other character's texture array by reference; the cast throws if the
			// argument is not a SkyBoxCharacter.
			this.textures = ((SkyBoxCharacter)characterWithNewSkin).textures;
			base.ChangeCharacterSkin(characterWithNewSkin);
		}

		/// <summary>
		/// Returns a new list holding every frame, so callers can change the list without touching
		/// allFrames.
		/// </summary>
		public override ArrayList GetAnimationTextureHoldingFrames()
		{
			ArrayList holdingAnimationTextureFrames = new ArrayList();
			foreach(FrameDerived frame in allFrames)
			{
				holdingAnimationTextureFrames.Add(frame);
			}
			return holdingAnimationTextureFrames;
		}

		/// <summary>
		/// After streams are loaded for the Texture Collection and the XFile Data, this sets up the Texture Collection
		/// and sizes the box from the textures
		/// </summary>
		void createTexuresAndGeometryData() 
		{
			// Does nothing unless texture streams are present; once it has run, the streams are
			// closed and the list is nulled, so a second call is a no-op.
			if(textureStreams!=null && textureStreams.Count>0)
			{
				ArrayList textureStreamsTemp = new ArrayList() ;
				foreach(Stream textureStream in textureStreams)
				{
					// Copied into a separate list so the walls can be read by index; wall i takes
					// stream i.
					textureStreamsTemp.Add(textureStream) ;
				}

				for ( int i=0 ; i < textures.Length ; i++)
				{
					if( textureStreamsTemp[i] != null )
					{
						try
						{
							// A stream that fails to load is skipped by the empty catch, so that
							// wall keeps whatever texture its slot already held; the Managed pool
							// lets Direct3D restore the texture after a device loss.
							textures[i] = TextureLoader.FromStream(device, (Stream)textureStreamsTemp[i], -1, -1, -1, Usage.None, Format.Unknown, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
						}
						catch
						{
						}
					}
				}

				// assign dynamic size by the size of texture
				// default size is 50 * 50 * 50
				if( textures[0]!=null || textures[5]!= null ) // uses width and height
				{

					// Box width always maps to texture width and box height to texture height; for
					// example, a 256x128 texture 0 gives width 50 and height 128 * 50 / 256 = 25.
					Microsoft.DirectX.Direct3D.Texture sampleTexture = null;
					sampleTexture = textures[0] != null ? textures[0] : textures[5];
					SurfaceDescription d = sampleTexture.GetLevelDescription(0);

					width = 50f;
					height = d.Height * 50f / d.Width;

					// Walls 1 and 3 map texture width to depth and texture height to height; for
					// example, with height 25 a 256x512 texture gives depth = 256 * 25 / 512 =
					// 12.5.
					if( textures[1]!=null || textures[3] != null ) // uses width and depth
					{
						sampleTexture = textures[1] != null ? textures[1] : textures[3];
						d = sampleTexture.GetLevelDescription(0);

						depth = d.Width * height /d.Height;
					}
					else if( textures[2] != null || textures[4] != null ) // uses height and depth
					{
						// Walls 2 and 4 map texture width to box width and texture height to
						// depth.
						sampleTexture = textures[2]!=null ? textures[2] : textures[4];
						d = sampleTexture.GetLevelDescription(0);

						depth = d.Height * width /d.Width;
					}
					else //if no exist, set default
					{
						depth = 50;
					}
				}	
				else if( textures[1]!=null || textures[3] != null ) // uses depth and height
				{
					// Without wall 0 or 5, depth is fixed at 50 and height follows the aspect
					// ratio of wall 1 or 3; for example, a 512x256 texture gives height = 256 * 50
					// / 512 = 25.
					Microsoft.DirectX.Direct3D.Texture sampleTexture = textures[1]!=null ? textures[1] : textures[3];
					SurfaceDescription d = sampleTexture.GetLevelDescription(0);
					depth = 50;
					height = d.Height * depth / d.Width;

					if( textures[2]!=null || textures[4]!= null) // use height and width,
					{
						sampleTexture = textures[2]!=null ? textures[2] : textures[4];
						d = sampleTexture.GetLevelDescription(0);

						width = d.Width * depth / d.Height;
					}
					else // set default
					{
						width = 50f;
					}
				}
				else if( textures[2]!=null || textures[4] != null) // uses width and depth
				{				
					// Only walls 2 or 4 are present, so height stays at 50 and depth follows their
					// aspect ratio; if no texture loaded at all, none of these branches runs and
					// the previous sizes are kept.
					Microsoft.DirectX.Direct3D.Texture sampleTexture = textures[2]!=null ? textures[2] : textures[4];
					SurfaceDescription d = sampleTexture.GetLevelDescription(0);
					width = 50f;
					height = 50f;
					depth = d.Height * width /d.Width;
				}	
		
		
				// Closes every stream only after sizing, since the textures were read from these
				// streams above.
				if(textureStreams!=null)
				{
					for(int i=0; i<textureStreams.Count; i++)
					{
						Stream textureStream = (Stream)textureStreams[i];
						if(textureStream!=null)
						{
							textureStream.Close() ;
						}
					}
					textureStreams = null ;
				}
				textureStreamsTemp = null ;
								
				// The X-file stream is closed only inside this branch, so it stays open when there
				// were no texture streams.
				if(xFileStream!=null)
				{
					xFileStream.Close() ;
					xFileStream = null ;
				}
			}
			
		}

		/// <summary>
		/// Takes event-handler parameters but ignores them; it rewrites all six buffers from the
		/// current width, height, depth and inwardFacing, so it must run after sizing and after
		/// every vbs entry exists, because SetData on a null buffer throws.
		/// </summary>
		public void CreateVB(object sender,EventArgs e) 
		{
            CreateVB0(null, null);

            CreateVB1(null, null);

            CreateVB2(null, null);
            
            CreateVB3(null, null);

            CreateVB4(null, null);

            CreateVB5(null, null);
        }

		/// <summary>
		/// Vertical quad in the z = 0 plane from the origin to (2 * width, 2 * height), in
		/// triangle-strip order; u runs from 1 at x = 0 to 0 at x = 2 * width, and v is 1 along the
		/// bottom edge; the wall frame's matrix places the quad in the box.
		/// </summary>
		private void CreateVB0( object sender , EventArgs e )
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

            verts[0].SetPosition(new Vector3(2 * width, 0, 0));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(2 * width, 2 * height, 0));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(0, 0, 0));
            verts[2].SetNormal( new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(0, 2 * height, 0));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[0].SetData(verts, 0, LockFlags.None);
		}

		/// <summary>
		/// Same layout as CreateVB0, but the horizontal extent is 2 * depth, so the quad matches a
		/// side of the box.
		/// </summary>
		private void CreateVB1(object sender, EventArgs e)
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

            verts[0].SetPosition(new Vector3(2 * depth, 0, 0));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(2 * depth, 2 * height, 0));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(0, 0, 0));
            verts[2].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(0, 2 * height, 0));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[1].SetData(verts, 0, LockFlags.None);
		}

		/// <summary>
		/// The only quad centred on the origin: a horizontal square at y = -height spanning -width
		/// to width in x and -depth to depth in z; its normals are set along Z like the other
		/// walls.
		/// </summary>
		private void CreateVB2(object sender, EventArgs e)
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

            verts[0].SetPosition(new Vector3(-width, -height, -depth));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(-width, -height, depth));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(width, -height, -depth));
            verts[2].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(width, -height, depth));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[2].SetData(verts, 0, LockFlags.None);
		}
		/// <summary>
		/// Same geometry and texture mapping as CreateVB1.
		/// </summary>
		private void CreateVB3(object sender, EventArgs e)
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];
            verts[0].SetPosition(new Vector3(2 * depth, 0, 0));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1)) ; 
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(2 * depth, 2 * height, 0));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(0, 0, 0));
            verts[2].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(0, 2 * height, 0));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[3].SetData(verts, 0, LockFlags.None);
		}

		/// <summary>
		/// Quad spanning 2 * depth in x and 2 * width in y; the vertex order rotates the mapping so
		/// that u varies along y (0 at y = 2 * width) and v along x (1 at x = 2 * depth).
		/// </summary>
		private void CreateVB4(object sender, EventArgs e)
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

            verts[0].SetPosition(new Vector3(2 * depth, 2 * width, 0));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(0, 2 * width, 0));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(2 * depth, 0, 0));
            verts[2].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(0, 0, 0));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[4].SetData(verts, 0, LockFlags.None);
		}

		/// <summary>
		/// Same geometry and texture mapping as CreateVB0.
		/// </summary>
		private void CreateVB5(object sender, EventArgs e) 
		{
            PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

            verts[0].SetPosition(new Vector3(2 * width, 0, 0));
            verts[0].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[0].Tu = 0;
            verts[0].Tv = 1;

            verts[1].SetPosition(new Vector3(2 * width, 2 * height, 0));
            verts[1].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[1].Tu = 0;
            verts[1].Tv = 0;

            verts[2].SetPosition(new Vector3(0, 0, 0));
            verts[2].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[2].Tu = 1;
            verts[2].Tv = 1;

            verts[3].SetPosition(new Vector3(0, 2 * height, 0));
            verts[3].SetNormal(new Vector3(0.0f, 0.0f, 1.0f) * (inwardFacing ? 1 : -1));
            verts[3].Tu = 1;
            verts[3].Tv = 0;

            vbs[5].SetData(verts, 0, LockFlags.None);
        }


		/// <summary>
		/// Every bone length is fixed at 50, whatever length and width are passed in.
		/// </summary>
		protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
		{
			return 50f;
		}

		/// <summary>
		/// Every frame of this character is treated as a bone frame.
		/// </summary>
		protected override void CheckIfFrameIsBoneFrame(FrameDerived frame) 
		{ 
			frame.isBoneFrame = true; 
		}

		/// <summary>
		/// brightened is always stored, but the material changes only when the ARGB differs from
		/// the last one; an ARGB of 0 resets to opaque white, and, for example, Color.FromArgb(128,
		/// 255, 0, 0) sets colorAlpha to 128 and the diffuse and ambient colours to that
		/// half-transparent red.
		/// </summary>
		public void UpdateVB(Color colorIn, bool brightened)
		{
			this.brightened = brightened;

			int newColor = colorIn.ToArgb() ;
			if (color != newColor)
			{
				newColor = colorIn.ToArgb() ;
	
				if (newColor == 0)
				{ 
					this.colorAlpha = 255;
					material.Diffuse = Color.White;
					material.Ambient = material.Diffuse;
					color = Color.White.ToArgb();
				}
				else
				{
					this.colorAlpha = colorIn.A;
					material.Diffuse = colorIn;
					material.Ambient = material.Diffuse;
					color = newColor;
				}
			}
		}

		public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
		{
			// The size is relative to the object: for example, maxExplosionSize 2 and objectRadius
			// 100 give an explosion size of 200 units.
			float explosionSize = maxExplosionSize*objectRadius;
			this.SetMeshExplodeMatricesCascade(initializing, frameRoot, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
		}

		/// <summary>
		/// Visits the frame, then its whole sibling chain, then its children, recursing for
		/// siblings as well, so the recursion depth grows with the sibling count as well as the
		/// tree depth.
		/// </summary>
		private void SetMeshExplodeMatricesCascade(bool initializing, FrameDerived frame, float explosionSize, float explosionGravity, float downTime, float explosionTime, bool isSwirling)
		{
			this.SetMeshExplodeMatricesFinal(initializing, frame, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
			if(frame.FrameSibling!=null)
			{
				this.SetMeshExplodeMatricesCascade(initializing, (FrameDerived)frame.FrameSibling, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
			}
			if(frame.FrameFirstChild!=null)
			{
				this.SetMeshExplodeMatricesCascade(initializing, (FrameDerived)frame.FrameFirstChild, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
			}
		}

		private void SetMeshExplodeMatricesFinal(bool initializing, FrameDerived frame, float explosionSize, float explosionGravity, float downTime, float explosionTime, bool isSwirling)
		{
			// Every frame in the tree must be a PictureBoxFrame or the cast throws; when the size
			// is 0 and not initializing, only the size is stored and the rest of the explosion
			// state is left as it was.
			PictureBoxFrame selectedFrame = (PictureBoxFrame)frame;
			selectedFrame.explosionSize = explosionSize;

			if(explosionSize!=0 || initializing)
			{
				selectedFrame.explosionTime = explosionTime;

				selectedFrame.isSwirling = isSwirling;
				
				if(initializing)
				{
					// The spin speed is random in [0, 20), used as radians per unit of
					// explosionTime in the swirl rotation.
					selectedFrame.explodeSpinSpeed = ((float)random.NextDouble())*10*2;

					float x = ((float)random.NextDouble()-0.5f);
					float y = ((float)random.NextDouble()-0.5f);
					float z = ((float)random.NextDouble()-0.5f);

					Vector3 normalizeVector = new Vector3(x,y,z);

					// A random vector from the [-0.5, 0.5) cube can be exactly zero, which cannot
					// be normalized, so (1, 0, 0) is used instead; the same guard applies to the
					// second vector.
					if(normalizeVector!=Vector3.Empty)
					{
						normalizeVector.Normalize();
					}
					else
					{
						normalizeVector = new Vector3(1,0,0);
					}

					selectedFrame.explodeSpinDir = normalizeVector;
					
					x = ((float)random.NextDouble()-0.5f);
					y = ((float)random.NextDouble()-0.5f);
					z = ((float)random.NextDouble()-0.5f);

					Vector3 secondNormalizeVector = new Vector3(x,y,z);

					if(secondNormalizeVector!=Vector3.Empty)
					{
						secondNormalizeVector.Normalize();
					}
					else
					{
						secondNormalizeVector = new Vector3(1,0,0);
					}

					selectedFrame.explodeInfluenceDir = secondNormalizeVector;
				}

				
				// Offset of the frame relative to this character's matrix; with DirectX row
				// vectors, M41, M42 and M43 hold the translation.
				Matrix distanceToRootMatrix = frame.CombinedTransformationMatrix * Matrix.Invert(this.Matrix);
		
				Vector3 distanceToRoot = new Vector3(distanceToRootMatrix.M41, distanceToRootMatrix.M42, distanceToRootMatrix.M43);

				Matrix distanceToFrameRootMatrix = frame.CombinedTransformationMatrix * Matrix.Invert(this.frameRoot.CombinedTransformationMatrix);

				Vector3 distanceToFrameRoot = new Vector3(distanceToFrameRootMatrix.M41, distanceToFrameRootMatrix.M42, distanceToFrameRootMatrix.M43);
				
				// The offset from the frame root, turned by the root's previous transform, becomes
				// the outward direction; it replaces the random direction only when it is longer
				// than objectRadius / 10, so walls near the root keep the random one.
				Vector3 normalInfluenceDir = Vector3.TransformNormal(distanceToFrameRoot, this.frameRoot.TransformMatrixPrev);

				if(normalInfluenceDir.Length()>this.objectRadius/10f)
				{
					selectedFrame.explodeInfluenceDir = normalInfluenceDir;
					selectedFrame.explodeInfluenceDir.Normalize();
				}

				if(explosionSize>0)
				{
					// Explosion sizes below zero leave explodeMatrice unchanged.
					Matrix transMatrix = Matrix.Translation(explosionSize*selectedFrame.explodeInfluenceDir);
				
					if(isSwirling)
					{
						// Moves the frame to the character origin, spins it about explodeSpinDir
						// by explosionTime * explodeSpinSpeed radians, moves it back, then applies
						// the outward push.
						transMatrix = Matrix.Translation(-distanceToRoot) * Matrix.RotationAxis(selectedFrame.explodeSpinDir, selectedFrame.explosionTime*selectedFrame.explodeSpinSpeed) * Matrix.Translation(distanceToRoot) * transMatrix ;
					}

					if(explosionGravity>0)
					{
						// World down (0, -1, 0) expressed in character-local space, so the drop
						// follows world gravity whatever the character's rotation; the drop
						// distance is explosionGravity * downTime.
						Vector3 gravityDirVector = Vector3.TransformNormal(new Vector3(0,-1,0), Matrix.Invert(this.Matrix));
						Matrix downTransMatrix = transMatrix * Matrix.Translation(explosionGravity*downTime*gravityDirVector);

						Vector3 centerPos = Vector3.TransformCoordinate(Vector3.Empty, downTransMatrix * this.Matrix);
						float groundHeight = this.graphicWindow.GroundHeightField(centerPos.X, centerPos.Y, centerPos.Z).height;
						// When the wall's centre falls below the ground height, it is shifted
						// along the local down direction by its depth below the ground.
						if(centerPos.Y-groundHeight<0)
						{
							downTransMatrix = downTransMatrix*Matrix.Translation((centerPos.Y-groundHeight)*gravityDirVector);
						}
						selectedFrame.explodeMatrice = downTransMatrix;
					}
					else
					{
						selectedFrame.explodeMatrice = transMatrix;
					}
				}
			}
		}

		public Bitmap GenerateThumbNeilImageSpecial()
		{
			if(GetDeviceIndex(device)==-1)
			{
				SetStaticProperties(device);
			}

			SaveRenderStates();

			Vector3 orgUpVector = new Vector3(-1,0.5f,-0.5f);
			orgUpVector.Normalize();

			// 22.5 degrees is half of the 45-degree field of view used below, so a sphere of 1.2 *
			// objectRadius fits the frame; for example, a radius of 100 gives 120 / sin(22.5°) ≈
			// 313.6 units from the origin.
			float distToEye = 1.2f*this.objectRadius/(float)(System.Math.Sin(22.5*2*System.Math.PI/360));
			Vector3 eyePt = distToEye*orgUpVector;

			Vector3 originPoint = Vector3.Empty;
			Vector3 upVector = eyePt - originPoint;
			Vector3 yAxis = new Vector3(0,1,0);
			Matrix matView = Matrix.LookAtLH(eyePt, originPoint, yAxis);
			// Square aspect for the 128x128 target; the near and far planes are one tenth and
			// three times the eye distance.
			Matrix matProj = Matrix.PerspectiveFovLH((float)(System.Math.PI/4), 1, upVector.Length()/10, upVector.Length()*3);

			RestoreRenderStates();

			return this.GenerateBitmap(matView, matProj);
		}

		/// <summary>
		/// Blocks and waits for the window's own rendering so the device is not used twice at once;
		/// the lighting and renderBlocked are restored after the catch-all, so they are reset even
		/// when rendering throws, and a failure before the bitmap is made returns null.
		/// </summary>
		private Bitmap GenerateBitmap(Matrix matView, Matrix matProj)
		{
			this.graphicWindow.renderBlocked = true;
			this.graphicWindow.WaitUntilCurrentRenderingFinish();
			
			this.graphicWindow.SetThumneilLighting();

			Bitmap bm=null;
			
			try
			{
				// Moves the character to the origin, where the thumbnail camera looks; the
				// position is not restored afterwards.
				Position = Vector3.Empty;
				SetSpecular(Color.White, 0);

				int thumbNeilSize = 128;
				Texture tex = null;

				Surface texSurface = null;
				RenderToSurface renderToSurface = null;

				renderToSurface = new RenderToSurface(this.device, thumbNeilSize, thumbNeilSize, Format.A8R8G8B8, true, DepthFormat.D16);
                tex = new Texture(this.device, thumbNeilSize, thumbNeilSize, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
				texSurface = tex.GetSurfaceLevel(0);

				Viewport viewport = new Viewport();
				viewport.Width = thumbNeilSize;
				viewport.Height = thumbNeilSize;
				viewport.MaxZ = 1.0f ;

				renderToSurface.BeginScene(texSurface, viewport);

				this.device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Gray, 1.0f, 0);		

				Matrix originalViewMatrix = graphicWindow.matView ;
				Matrix originalProjectionMatrix = graphicWindow.matProj ;

				FillMode originalFillMode = device.RenderState.FillMode ;
				bool originalLighting = device.RenderState.Lighting;
				device.RenderState.FillMode = FillMode.Solid;
				device.RenderState.Lighting = true;

				// RenderImage reads the window's view and projection matrices, so they are swapped
				// for the thumbnail camera and put back right after EndScene.
				graphicWindow.matView = matView;
				graphicWindow.matProj = matProj;

				device.Material = material;
				RenderBegin();

				renderToSurface.EndScene(Filter.None );


				graphicWindow.matView = originalViewMatrix ;
				graphicWindow.matProj = originalProjectionMatrix ;
				device.RenderState.FillMode = originalFillMode ;
				device.RenderState.Lighting = originalLighting ;

				SurfaceDescription desc = tex.GetLevelDescription(0);
				bm = new Bitmap(thumbNeilSize, thumbNeilSize);
				uint[,] data = (uint[,])tex.LockRectangle(typeof(uint), 0, LockFlags.None, new int[] {desc.Width, desc.Height});
				// Copies the locked texels one pixel at a time into the bitmap, reading each
				// 32-bit value as ARGB.
				for(int y=0;y<thumbNeilSize;y++)
				{
					for(int x=0;x<thumbNeilSize;x++)
					{
						bm.SetPixel(x,y, Color.FromArgb((int)data[y,x]));
					}
				}
				tex.UnlockRectangle(0);

				tex.Dispose();
				texSurface.Dispose();
				renderToSurface.Dispose();
			}
			catch{}

			this.graphicWindow.RestoreLighting();
			this.graphicWindow.renderBlocked = false;

			return bm;
		}

        /// <summary>
        /// Draws nothing when solid materials are being rendered; if the effect for this device is
        /// not built yet, the character is skipped for this frame.
        /// </summary>
        protected override void RenderBegin()
        {
            if (!renderSolidMaterials)
            {
                if (this.billBoardEffect == null)
                {
                    this.billBoardEffect = effectContainer.GetEffect(this.device);
                    this.billBoardEffectHandle = effectContainer.GetEffectHandle("T", this.device);
                }

                if (this.billBoardEffect == null)
                {
                    return;
                }

                this.RenderImage();

                if (this.boneAction != null)
                {
                    this.boneAction.RenderEffect();
                }
            }
        }

        /// <summary>
        /// Sets up blending, alpha testing and the per-wall passes; both paths end by turning
        /// blending and alpha testing off, except the early returns after an effect failure.
        /// </summary>
        private void RenderImage()
		{
			device.VertexFormat = PositionNormalColoredTexturedVertex.Format;

			device.RenderState.AlphaBlendEnable = true;

			if(brightened)
			{
				// render with additive for brighter result
				device.RenderState.SourceBlend=Blend.SourceAlpha;
				device.RenderState.DestinationBlend=Blend.One;
			}
			else
			{
				// render with alpha-blend for dimmer result
				device.RenderState.SourceBlend=Blend.SourceAlpha;
				device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
			}

			// Texels with alpha below 8 are discarded, when the device supports this comparison.
			if(device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
			{
				device.RenderState.AlphaTestEnable = true;
				device.RenderState.ReferenceAlpha = 8;
				device.RenderState.AlphaFunction = Compare.GreaterEqual;
			}

			// The import preview draws one quad spanning x 0 to 2 * height and y -width to width
			// with lighting off, then disposes the texture, so it is shown for a single frame and
			// later frames use the wall path.
			if(isImportingCharacter && this.texture!=null)
			{
				Microsoft.DirectX.Direct3D.VertexBuffer vb = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(CustomVertex.PositionNormalTextured), 4, device, Usage.WriteOnly, PositionNormalColoredTexturedVertex.Format, Pool.Default );

                PositionNormalColoredTexturedVertex[] verts = new PositionNormalColoredTexturedVertex[4];

                verts[0].SetPosition(new Vector3(0 * height, width, 0));
                verts[0].SetNormal(new Vector3(0.0f, 0.0f, -1.0f));
                verts[0].Tu = 0;
                verts[0].Tv = 1;

                verts[1].SetPosition(new Vector3(2 * height, width, 0));
                verts[1].SetNormal(new Vector3(0.0f, 0.0f, -1.0f));
                verts[1].Tu = 0;
                verts[1].Tv = 0;

                verts[2].SetPosition(new Vector3(0 * height, -width, 0));
                verts[2].SetNormal(new Vector3(0.0f, 0.0f, -1.0f));
                verts[2].Tu = 1;
                verts[2].Tv = 1;

                verts[3].SetPosition(new Vector3(2 * height, -width, 0));
                verts[3].SetNormal( new Vector3(0.0f, 0.0f, -1.0f));
                verts[3].Tu = 1;
                verts[3].Tv = 0;

				vb.SetData(verts, 0, LockFlags.None);

				device.RenderState.Lighting = false;
				device.RenderState.CullMode = Cull.None;

				device.RenderState.SourceBlend = Blend.SourceAlpha;
				device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

				Material mateAbove = new Material();
				mateAbove.Diffuse = Color.White;
				mateAbove.Ambient = mateAbove.Diffuse;
				device.Material = mateAbove;

				device.Transform.World = this.frameRoot.CombinedTransformationMatrix;
				device.SetStreamSource(0, vb, 0);
				device.SetTexture(0, this.texture);
				device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

				vb.Dispose();
				this.texture.Dispose();
				this.texture = null;
			}
			else
			{
				if(isImportingCharacter)
				{
					device.RenderState.Lighting = true;
					device.RenderState.CullMode = Cull.None;
					device.Material = this.material;
				}
				// Exploded walls are moved into character space, have the explosion applied, and
				// are moved back to world space; unexploded walls use their frame matrix directly.
				Matrix[] wallMatrix = new Matrix[6];
				System.Collections.ArrayList sortInfoPackList = new ArrayList();

				for(int i=0; i<6; i++)
				{
					if(wallFrames[i].explosionSize!=0)
					{
						wallMatrix[i] = this.wallFrames[i].CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * this.wallFrames[i].explodeMatrice * this.Matrix;
					}
					else
					{
						wallMatrix[i] = this.wallFrames[i].CombinedTransformationMatrix;
					}
					Vector3 wallPosition = Vector3.TransformCoordinate(wallCenters[i], wallMatrix[i]);
					Vector3 dirToEye = this.graphicWindow.vEyePt-wallPosition;
					sortInfoPackList.Add(new SortInfoPack(i, dirToEye.Length()));
				}
				// The comparer sorts by descending distance, so walls are drawn from far to near
				// and each translucent wall blends over the farther ones.
				sortInfoPackList.Sort(new WallPositionSortClass());
        
				foreach(SortInfoPack package in sortInfoPackList)
				{
					int index = package.index;
					// Blend states are set again for each wall because the animation pass of the
					// previous wall may have changed them.
					if(brightened)
					{
						// render with additive for brighter result
						device.RenderState.SourceBlend=Blend.SourceAlpha;
						device.RenderState.DestinationBlend=Blend.One;
						
					}
					else
					{
						// render with alpha-blend for dimmer result
						device.RenderState.SourceBlend=Blend.SourceAlpha;
						device.RenderState.DestinationBlend=Blend.InvSourceAlpha;			
					}

					Matrix matrix;

					if(wallFrames[index].explosionSize!=0)
					{
						matrix = this.wallFrames[index].CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * this.wallFrames[index].explodeMatrice * this.Matrix;
					}
					else
					{
						matrix = this.wallFrames[index].CombinedTransformationMatrix;
					}

					device.Transform.World = matrix;

					device.SetStreamSource(0, this.vbs[index], 0);
					device.SetTexture(0, this.textures[index]);

					Microsoft.DirectX.Direct3D.Effect effect;

					effect = this.billBoardEffect;

					Vector3 keyDirLight0;
					Vector3 keyDirLight1;
					
					// With lighting off, zero light directions are sent; otherwise the first two
					// device lights are normalized and passed negated, with w set to 0.
					if(lightingEnabled)
					{
						keyDirLight0 = device.Lights[0].Direction;
						keyDirLight0.Normalize();

						keyDirLight1 = device.Lights[1].Direction;
						keyDirLight1.Normalize();
					}
					else
					{
						keyDirLight0 = Vector3.Empty;
						keyDirLight1 = Vector3.Empty;
					}

					try
					{
						effect.SetValue("World", matrix);
						effect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj);
						effect.SetValue("IsForAnimtionTexture", false);
						effect.SetValue("LightingEnabled", lightingEnabled);
                        effect.SetValue("LightDir0", new Vector4(-keyDirLight0.X, -keyDirLight0.Y, -keyDirLight0.Z, 0));
                        effect.SetValue("LightDir1", new Vector4(-keyDirLight1.X, -keyDirLight1.Y, -keyDirLight1.Z, 0));
                        effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 1));
                        effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, 1));
						
						// In transparent mode the wall texture is unbound and a shared material is
						// used, chosen by whether the character is selected for animation design.
						if(drawInTransparent==true)
						{
							device.SetTexture(0, null);

							Microsoft.DirectX.Direct3D.Material mat;
							if(this.isSelectedForAnimationDesign)
							{
								mat = Character.transParentMaterialSelected;
							}
							else
							{
								mat = Character.transparentMaterialUnselected;
							}
							effect.SetValue("DiffuseColor",  new Vector4( mat.DiffuseColor.Red, mat.DiffuseColor.Green, mat.DiffuseColor.Blue, mat.DiffuseColor.Alpha));

							effect.SetValue("AmbientColor", new Vector4( 0f, 0f, 0f, 0f));

						}
						else
						{
							device.SetTexture(0, textures[index]);

							effect.SetValue("DiffuseColor",  new Vector4( material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));

							// The ambient sent to the shader is the material ambient multiplied
							// per channel by the device's ambient render state scaled to 0..1.
							Color amb = device.RenderState.Ambient;
							Microsoft.DirectX.Direct3D.ColorValue colorValue = new ColorValue(amb.R/255f, amb.G/255f, amb.B/255f);
							effect.SetValue("AmbientColor", new Vector4(material.AmbientColor.Red*colorValue.Red, material.AmbientColor.Green*colorValue.Green, material.AmbientColor.Blue*colorValue.Blue, material.AmbientColor.Alpha));
						}
					}
					catch
					{
						// Begin has not been called yet, so no End is needed; the effect is
						// rebuilt and the field cleared so the next RenderBegin fetches it again,
						// and the remaining walls are skipped this frame.
						this.billBoardEffect = null;
						effectContainer.BuildEffect(device);

						device.RenderState.AlphaBlendEnable = false;
						device.RenderState.AlphaTestEnable = false;

						return;
					}
					
					effect.Technique = this.billBoardEffectHandle;
					int passes = effect.Begin(0);

					// The base pass is drawn only for walls with a texture; untextured walls can
					// still show the animation overlay below.
					if(textures[index] != null)
					{
						for(int currentPass = 0; currentPass < passes; currentPass++)
						{
							effect.Pass(currentPass);
                            device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                        }
					}

					// texture animation
					// find the animation texture data
					Texture animationTexture = null;
					bool isBright;
					bool isBlack;
					float transparencyRate;
					if(boneAction!=null 
						&& boneAction.textureAnimationObject!=null
						&& boneAction.textureAnimationObject.GetTextureAnimation(this.meshGUID, this.wallFrames[index].Name, animationTexturePos, out animationTexture, out isBright, out isBlack, out transparencyRate))
					{

						// Set up texture animation material
						device.RenderState.AlphaBlendEnable=true;
						if(isBright)
						{
							device.RenderState.SourceBlend=Blend.SourceAlpha;
							device.RenderState.DestinationBlend=Blend.One;
						}
						else
						{
							device.RenderState.SourceBlend=Blend.SourceAlpha;
							device.RenderState.DestinationBlend=Blend.InvSourceAlpha;
						}

						Microsoft.DirectX.Direct3D.Material mat = new Microsoft.DirectX.Direct3D.Material();
						if(textures[index] != null)
						{
							// Alpha is transparencyRate * colorAlpha, rounded and capped at 255;
							// for example, 0.5 * 255 + 0.5 gives 128. A textured wall tints the
							// overlay white, and an untextured one uses the material colour.
							mat.Diffuse = Color.FromArgb(System.Math.Min((int)(transparencyRate*this.colorAlpha + 0.5f), 255), Color.White);
						}
						else
						{
							mat.Diffuse = Color.FromArgb(System.Math.Min((int)(transparencyRate*this.colorAlpha + 0.5f), 255), material.Diffuse);
						}

						device.SetTexture(0, animationTexture);
						bool success = true;
						try
						{
							
							// A black animation texture gets black ambient and a zeroed second
							// light.
							if(isBlack)
							{
								mat.Ambient = Color.Black;
								
								effect.SetValue("LightDir1", new Vector4(0, 0, 0, 0));
							}
							else
							{
								mat.Ambient = Color.White;
							}

							effect.SetValue("IsForAnimtionTexture", true);
							effect.SetValue("DiffuseColor",  new Vector4( mat.DiffuseColor.Red, mat.DiffuseColor.Green, mat.DiffuseColor.Blue, mat.DiffuseColor.Alpha));
							
							Color amb = device.RenderState.Ambient;
							Microsoft.DirectX.Direct3D.ColorValue colorValue = new ColorValue(amb.R/255f, amb.G/255f, amb.B/255f);
							effect.SetValue("AmbientColor", new Vector4(mat.AmbientColor.Red*colorValue.Red, mat.AmbientColor.Green*colorValue.Green, mat.AmbientColor.Blue*colorValue.Blue, mat.AmbientColor.Alpha));
						}
						catch
						{
							success = false;
						}

						if(success)
						{
							for(int currentPass = 0; currentPass < passes; currentPass++)
							{
								effect.Pass(currentPass);
								device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);						
							}
						}
						else
						{
							this.billBoardEffect = null;
							effectContainer.BuildEffect(device);
							return;
						}
					}
					// End closes the Begin for this wall after both the base pass and the optional
					// animation pass.
					effect.End();
				}
			}

			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.AlphaTestEnable = false;
		}


		/// <summary>
		/// This character draws no glow.
		/// </summary>
		public override void DrawGlow(Microsoft.DirectX.Direct3D.Material glowMaterial, float glowSize, bool isGlowBright)
		{
		}

		public override void DrawHighlitedGlow(Color highlightedColor)
		{
			// Uses the highlight's RGB at alpha 150 for the cube outline.
			int wallColor = Color.FromArgb(150, highlightedColor).ToArgb();
			Character.DrawObjectCubicLines(wallColor, this);
		}	

		public override void Dispose()
		{
			// Vertex buffers belong to each instance and are always freed.
			if(vbs!=null)
			{
				for(int i=0; i<vbs.Length; i++)
				{
					if(vbs[i]!=null)
					{
						vbs[i].Dispose();
					}
				}
			}

			// When another character of the same type still exists, the shared textures are left
			// for it and only base cleanup runs.
			if(graphicWindow.FindSameGenericTypeCharacter(characterID, meshID, meshPaletteEntriesModifier, this)!=null)
			{
				base.Dispose();
				return;
			}

			if(texture!=null)
			{
				texture.Dispose();
				texture = null;
			}

			// Characters marked as skin-changing keep their wall textures, since
			// ChangeCharacterSkin makes this array refer to another character's textures.
			if(!isSkinChangingCharacter && textures!=null)
			{
				for(int i=0; i<textures.Length; i++)
				{
					if(textures[i]!=null)
					{
						textures[i].Dispose();
					}
				}
			}

			base.Dispose();
		}

		/// <summary>
		/// Pairs a wall index with its distance to the eye for sorting.
		/// </summary>
		private class SortInfoPack
		{
			public int index;
			public float disToEye;

			public SortInfoPack(int index, float disToEye)
			{
				this.index = index;
				this.disToEye = disToEye;
			}
		}

		private class WallPositionSortClass : IComparer  
		{
			/// <summary>
			/// Orders by descending distance, so distances 10 and 30 put 30 first; equal distances
			/// compare as 0, and ArrayList.Sort is not stable, so the order of equal walls is
			/// unspecified.
			/// </summary>
			public int Compare( object left , object right )
			{
				SortInfoPack l = (SortInfoPack)left ;
				SortInfoPack r = (SortInfoPack)right ;

				if(l.disToEye == r.disToEye)
				{
					return 0;
				}
				else if(l.disToEye < r.disToEye)
				{
					return 1;
				}

				return -1 ;
			}
		}

	    private class PictureBoxFrame : FrameDerived
	    {
	        /// <summary>
	        /// used to rotate and translate each mesh container during the explosion
	        /// </summary>
	        public Matrix explodeMatrice;
	        /// <summary>
	        /// Unit outward direction the wall is pushed along; random at initialization, then
	        /// replaced by the offset from the frame root when that offset is long enough.
	        /// </summary>
	        public Vector3 explodeInfluenceDir;
	        /// <summary>
	        /// Unit axis for the swirl rotation, chosen at initialization.
	        /// </summary>
	        public Vector3 explodeSpinDir;
	        /// <summary>
	        /// Radians per unit of explosionTime, in [0, 20).
	        /// </summary>
	        public float explodeSpinSpeed;
	        /// <summary>
	        /// Zero means the wall is not exploded, and RenderImage then uses its plain frame
	        /// matrix.
	        /// </summary>
	        public float explosionSize;
	        public float explosionTime;
	        public bool isSwirling;
	    }

	    #region VertexBuffer Declaration

	    /// <summary>
	    /// The field order (position, normal, one texture coordinate) must match the Format flags,
	    /// since Direct3D reads the vertex buffer by that layout.
	    /// </summary>
	    private struct PositionNormalColoredTexturedVertex
	    {
	        public Vector3 Position;
	        public Vector3 Normal;
	        public float Tu, Tv;

	        public void SetPosition(Vector3 vPos)
	        {
	            Position = vPos;
	        }

	        public void SetNormal(Vector3 n)
	        {
	            Normal = n;
	        }

	        public static readonly VertexFormats Format =
	            VertexFormats.Position |
	            VertexFormats.Normal |
	            VertexFormats.Texture1;
	    }
	    #endregion


	    /// <summary>
	    /// Every override only forwards to BoneAction; CreateNewInstance makes a fresh animation
	    /// for the same character, type and scale.
	    /// </summary>
	    public class SkyBoxCharacterAnimation : BoneAction
		{
			public SkyBoxCharacterAnimation(Character character, BoneAction.Type type, float scale) : base( character, type, scale)
			{
			}

			public override BoneAction CreateNewInstance()
			{
				return new SkyBoxCharacterAnimation(character, this.type, scale) ;
			}


			protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
			{
				base.TransplantCommonProperties (sourceAction, targetAction, changeDefaultData);
			}

			public override BoneAction Clone()
			{
				// The cast requires base.Clone to return a SkyBoxCharacterAnimation.
				SkyBoxCharacterAnimation target = (SkyBoxCharacterAnimation)base.Clone() ;

				return target ;
			}

			public override void Transplant(BoneAction boneAction, bool changeDefaultData)
			{
				base.Transplant(boneAction, changeDefaultData);
				// base.Transplant has already run when this cast executes; it throws for any
				// BoneAction that is not a SkyBoxCharacterAnimation.
				SkyBoxCharacterAnimation source = (SkyBoxCharacterAnimation)boneAction ;
			}

			
			public override BoneAction Clone(Character character, BaseSoundManager soundManager)
			{
				SkyBoxCharacterAnimation target = (SkyBoxCharacterAnimation)base.Clone(character, soundManager) ;

				return target ;			
			}
		}
	}

}
