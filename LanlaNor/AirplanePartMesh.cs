/*
 * Loads one .x mesh part, measures its bounding-sphere radius, and keeps a copy of its vertices
 * and 16-bit indices in the ShadowVolume.MeshVertex layout for BuildShadow. Drawing uses the
 * shared effects on AirplaneType. A blade part keeps its format-converted clone as the render
 * mesh, plus an untouched vertex copy, so that RenderBlurBlade can bend its tips on every call.
 * Other parts may be turned into a progressive mesh at full detail. LoadMesh must run before
 * BuildShadow, Render or RenderBlurBlade, because they read the meshes and arrays it fills.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace LanlaNor
{
	/// <summary>
	/// Summary description for AirplanePartMesh.
	/// </summary>
	public class AirplanePartMesh
	{
		private bool isBlade;
		private bool isProgresive=true;
		private string fileName=null;
		private Mesh mesh=null;
		/// <summary>
		/// Set only when isProgresive is true. In that case mesh is disposed and set to null, so
		/// the render methods choose between the two by that flag.
		/// </summary>
		private ProgressiveMesh pMesh=null;
		private Material[] materials=null;
		private Texture[] textures=null;

		private float objectRadius;
		private int	numFaces; // number of faces (triangles) in mesh
		private int	numVerts; // number of vertices in mesh
		/// <summary>
		/// Read by BuildShadow. For blades, UpdateBladeMesh also rewrites it and uploads it into
		/// the mesh's vertex buffer.
		/// </summary>
		private ShadowVolume.MeshVertex[] theVertices;
		/// <summary>
		/// Rest pose for blades. Each bend starts from these positions, so the offsets from
		/// successive calls do not add up.
		/// </summary>
		private ShadowVolume.MeshVertex[] bladeVertices;
		private short[] indices;

		private void InvalidateDeviceObjects(object sender, EventArgs e)
		{
		}

		private void RestoreDeviceObjects(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Load .x mesh file.
		/// </summary>
		public float LoadMesh(Device device, string fileName, string folderPath, bool isProgresive, bool isBlade, bool isRadiusNeeded)
		{
			// Blades stay non-progressive: UpdateBladeMesh rewrites this.mesh vertex for vertex
			// from theVertices.
			this.isProgresive=isProgresive && !isBlade;
			this.isBlade=isBlade;

			if (device!=null)
			{
				device.DeviceLost+=new EventHandler(this.InvalidateDeviceObjects);
				device.Disposing += new EventHandler(this.InvalidateDeviceObjects);
				device.DeviceReset+=new EventHandler(this.RestoreDeviceObjects);
			}

			// Paths are joined with a backslash, and texture files are looked up in the same
			// folder.
			this.fileName=folderPath+"\\"+fileName;
			GraphicsStream adjacency;
			ExtendedMaterial[] meshMaterials;
			Mesh loadedMesh=Mesh.FromFile(this.fileName, MeshFlags.Managed, device, out adjacency, out meshMaterials);
			VertexBuffer vetexBuffer=loadedMesh.VertexBuffer;
			Vector3 center;
			// Locking with offset 0 and size 0 locks the whole buffer. Only the radius is kept;
			// the computed center is not used.
			GraphicsStream stream=vetexBuffer.Lock(0,0, LockFlags.NoSystemLock);
			this.objectRadius=Geometry.ComputeBoundingSphere(stream, loadedMesh.NumberVertices, loadedMesh.VertexFormat, out center);
			vetexBuffer.Unlock();
			vetexBuffer.Dispose();

			//restore vertex and index
			Mesh cmesh=loadedMesh;

			// Cloning to ShadowVolume.MeshVertex.Format makes the locked buffer castable to
			// MeshVertex[]. The counts come from this clone.
			Mesh clone=cmesh.Clone(cmesh.Options.Value, ShadowVolume.MeshVertex.Format, device);
			this.numFaces=clone.NumberFaces;
			this.numVerts=clone.NumberVertices;
			this.theVertices=(ShadowVolume.MeshVertex[])clone.LockVertexBuffer (typeof(ShadowVolume.MeshVertex), LockFlags.None, new int[]{this.numVerts});
			clone.UnlockVertexBuffer ();

			// Three indices per face, read as a triangle list of shorts.
			this.indices=(short[])clone.LockIndexBuffer(typeof (short), LockFlags.None, new int[]{this.numFaces*3});
			clone.UnlockIndexBuffer ();

			// A blade renders from the clone, because UpdateBladeMesh writes MeshVertex data into
			// the render mesh's buffer, and the two layouts must match.
			if (this.isBlade)
			{
				loadedMesh.Dispose();
				this.mesh=clone;
				this.bladeVertices=(ShadowVolume.MeshVertex[])this.theVertices.Clone();
			}
			else
			{
				this.mesh=loadedMesh;
				clone.Dispose();
			}

			if (this.isProgresive)
			{
				// Mesh.Clean uses and updates adjacency, which ProgressiveMesh then needs. Setting
				// NumberVertices and NumberFaces to their maxima draws the part at full detail.
				using (Mesh sharedMesh=Mesh.Clean(this.mesh, adjacency, adjacency))
				{
					this.mesh.Dispose();
					this.mesh=null;
					this.pMesh=new ProgressiveMesh(sharedMesh, adjacency, null, 1, MeshFlags.SimplifyVertex);
					this.pMesh.Optimize (MeshFlags.OptimizeVertexCache |
						MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeCompact);
					this.pMesh.NumberVertices=this.pMesh.MaxVertices;
					this.pMesh.NumberFaces=this.pMesh.MaxFaces;
				}
			}

			adjacency.Close();
			adjacency=null;

			//get Material and texture
			this.textures=new Texture[meshMaterials.Length];
			this.materials=new Material[meshMaterials.Length];
			for (int i=0; i<meshMaterials.Length; i++)
			{
				this.materials[i]=meshMaterials[i].Material3D ;
				// Each material's ambient colour is copied from its diffuse colour. When a
				// material has no texture file name, its texture slot stays null.
				this.materials[i].Ambient=this.materials[i].Diffuse;
				if (meshMaterials[i].TextureFilename!=null)
					this.textures[i]=TextureLoader.FromFile (device, folderPath+"\\"+meshMaterials[i].TextureFilename);
			}
			return this.objectRadius;
		}

		/// <summary>
		/// Bends each blade vertex that lies farther than objectRadius/8 from the Y axis, measured
		/// in the XZ plane. Its Y drops by bladeReverseness*(span-objectRadius/8)². Below power 0.1
		/// the factor is 0.0002*(1-p/0.1): at p=0 it is 0.0002, and with radius 80 and span 30 the
		/// drop is 0.0002*20²=0.08. At p=0.1 the factor is 0. Above that the factor turns negative
		/// (p=0.5 gives -0.000004), so the tips rise instead.
		/// </summary>
		private void UpdateBladeMesh(float powerStrength)
		{
			float bladeReverseness;
			if (powerStrength<0.1f)
			{
				bladeReverseness=0.0002f*(1-powerStrength/0.1f);
			}
			else
			{
				bladeReverseness=0.000001f*(1-powerStrength/0.1f);
			}

			for (int i=0; i<this.numVerts; i++)
			{
				float wingSpan=(float)Math.Sqrt(this.bladeVertices[i].p.X*this.bladeVertices[i].p.X+this.bladeVertices[i].p.Z*this.bladeVertices[i].p.Z);
				float wingFixedParameter=this.objectRadius/8;
				if (wingSpan>wingFixedParameter)
				{
					this.theVertices[i].p.Y=this.bladeVertices[i].p.Y-bladeReverseness*(wingSpan-wingFixedParameter)*(wingSpan-wingFixedParameter);
				}
			}

			// Uploads the whole array with Discard. For blades, mesh is the MeshVertex clone kept
			// by LoadMesh.
			mesh.VertexBuffer.SetData (theVertices, 0, LockFlags.Discard);
		}

		/// <summary>
		/// You could only prepare a built shadow between Device.BeginScene and Device.EndScene.
		/// </summary>
		public void BuildShadow(ShadowVolume shadowVolume, Vector3 light, float maxShadowDistance, Vector3 shadowCenter)
		{
			// Uses the vertex copy, so a blade's shadow follows the bend from its last
			// RenderBlurBlade call.
			shadowVolume.BuildFromMesh (this.theVertices, this.indices, this.numFaces, this.numVerts, light, maxShadowDistance, shadowCenter, this.objectRadius);
		}

		public void Render(Device device, Matrix matWorld, int alpha)
		{
			RenderShiny(device);
		}

		/// <summary>
		/// In each pass, the subsets whose diffuse alpha is 255 are drawn first without blending.
		/// The rest are then drawn with SourceAlpha/InvSourceAlpha blending, so they blend over the
		/// opaque parts. Because alpha is a byte, the two tests split the subsets with no overlap.
		/// Colour bytes are scaled to 0..1, so 128 becomes about 0.502.
		/// </summary>
		private void RenderShiny(Device device)
		{
			BaseMesh renderMesh;
			if (this.isProgresive)
			{
				renderMesh=this.pMesh;
			}
			else
			{
				renderMesh=this.mesh;
			}

			float[] metallicColor=new float[4];
			float[] myAmbientColor=new float[4];
			AirplaneType.efPart.Technique=AirplaneType.efHandlePartNoBlur;
			int numPasses=AirplaneType.efPart.Begin(0);

			for (int iPass=0; iPass<numPasses; iPass++)
			{
				AirplaneType.efPart.Pass(iPass);
				for (int i=0; i<this.materials.Length; i++)
				{
					if (this.materials[i].Diffuse.A>=255)
					{
						device.SetTexture (0, this.textures[i]);

						metallicColor[0]=this.materials[i].Diffuse.R/255f;
						metallicColor[1]=this.materials[i].Diffuse.G/255f;
						metallicColor[2]=this.materials[i].Diffuse.B/255f;
						metallicColor[3]=this.materials[i].Diffuse.A/255f;

						myAmbientColor[0]=this.materials[i].Ambient.R/255f;
						myAmbientColor[1]=this.materials[i].Ambient.G/255f;
						myAmbientColor[2]=this.materials[i].Ambient.B/255f;
						myAmbientColor[3]=this.materials[i].Ambient.A/255f;

						AirplaneType.efPart.SetValue ("MetallicColor", new Vector4(metallicColor[0], metallicColor[1], metallicColor[2], metallicColor[3]));
						AirplaneType.efPart.SetValue ("AmbientColor", new Vector4(myAmbientColor[0], myAmbientColor[1], myAmbientColor[2], myAmbientColor[3]));

						renderMesh.DrawSubset (i);
					}
				}

				// Blending is switched on only for the translucent loop and switched off again
				// before the next pass.
				device.RenderState.AlphaBlendEnable=true;
				device.RenderState.SourceBlend=Blend.SourceAlpha;
				device.RenderState.DestinationBlend=Blend.InvSourceAlpha;

				for (int i=0; i<this.materials.Length; i++)
				{
					if (this.materials[i].Diffuse.A!=255)
					{
						device.SetTexture (0, this.textures[i]);

						metallicColor[0]=this.materials[i].Diffuse.R/255f;
						metallicColor[1]=this.materials[i].Diffuse.G/255f;
						metallicColor[2]=this.materials[i].Diffuse.B/255f;
						metallicColor[3]=this.materials[i].Diffuse.A/255f;

						myAmbientColor[0]=this.materials[i].Ambient.R/255f;
						myAmbientColor[1]=this.materials[i].Ambient.G/255f;
						myAmbientColor[2]=this.materials[i].Ambient.B/255f;
						myAmbientColor[3]=this.materials[i].Ambient.A/255f;

						AirplaneType.efPart.SetValue ("MetallicColor", new Vector4(metallicColor[0], metallicColor[1], metallicColor[2], metallicColor[3]));
						AirplaneType.efPart.SetValue ("AmbientColor", new Vector4(myAmbientColor[0], myAmbientColor[1], myAmbientColor[2], myAmbientColor[3]));

						renderMesh.DrawSubset (i);
					}
				}

				device.RenderState.AlphaBlendEnable=false;
			}
			AirplaneType.efPart.End();
		}

		/// <summary>
		/// Bends blade vertices first, then picks a technique. Values 0 and 2 draw without blur.
		/// Values 1 and 3 select the blur techniques and turn off depth writes. Any other value
		/// keeps the effect's current technique. Depth writes are switched back on at the end in
		/// every case.
		/// </summary>
		public void RenderBlurBlade(Device device, Matrix matWorld, Matrix matView, Matrix matProj, Vector3 vEyePt, float powerStrength, int technique, float radius, int divides, float positiveWidth, float negativeWidth)
		{
			BaseMesh renderMesh;
			if (this.isProgresive)
			{
				renderMesh=this.pMesh;
			}
			else
			{
				renderMesh=this.mesh;
			}

			if (this.isBlade)
			{
				UpdateBladeMesh(powerStrength);
			}

			//Effect
			switch (technique)
			{
				case 0:
					AirplaneType.efBlade.Technique=AirplaneType.efHandleNoBlur;
					break;
				case 1:
					device.RenderState.ZBufferWriteEnable=false;
					AirplaneType.efBlade.Technique=AirplaneType.efHandleRotarBlur;
					break;
				case 2:
					AirplaneType.efBlade.Technique=AirplaneType.efHandleBladeNoBlur;
					break;
				case 3:
					device.RenderState.ZBufferWriteEnable=false;
					AirplaneType.efBlade.Technique=AirplaneType.efHandleBladeBlur;
					break;
			}

			int numPasses=AirplaneType.efBlade.Begin(0);

			for (int iPass=0; iPass<numPasses; iPass++)
			{
				AirplaneType.efBlade.Pass (iPass);
				for (int i=0; i<this.materials.Length; i++)
				{
					// Unlike RenderShiny, this path sets the device material and texture per
					// subset and passes no colours to the effect.
					device.Material=this.materials[i];
					device.SetTexture (0, this.textures[i]);
					renderMesh.DrawSubset (i);
				}
			}

			device.RenderState.ZBufferWriteEnable=true;
			AirplaneType.efBlade.End();
		}

		/// <summary>
		/// Releases the progressive mesh when one was built.
		/// </summary>
		public void Dispose()
		{
			// Destroy all data when device destroyed.
			if (this.pMesh!=null)
				this.pMesh.Dispose();
		}
	}
}
