/*
 * Draws a compass mesh into an off-screen 256×256 render-target texture, which is exposed as
 * renderTexture. InitializeDeviceObjects loads Compass.x and its materials and textures from
 * Media\Aircraft\Compass under the startup folder, then creates the target. The DeviceReset
 * handler rebuilds that target. Render redraws the mesh, turned by the inverse of the aircraft's
 * rotation, from a fixed camera, and then restores the projection, view and lighting it changed.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;


namespace LanlaNor
{
	/// <summary>
	/// Summary description for Compass.
	/// </summary>
	public class Compass
	{
		private BaseGraphicWindow graphicWindow;
		private Material[] meshMaterials;
		private Texture[] meshTextures;
		private Mesh mesh=null;
		public Texture renderTexture=null;
		private Surface renderSurface=null;
		private RenderToSurface rts=null;

		/// <summary>
		/// Side length in pixels for both the RenderToSurface helper and the texture, which must
		/// match.
		/// </summary>
		private int RenderSurfaceSize=256;

		public Compass(BaseGraphicWindow graphicWindow)
		{
			this.graphicWindow=graphicWindow;
		}

		public void InitializeDeviceObjects(Device device)
		{
			device.DeviceReset+=new EventHandler(this.RestoreDeviceObjects);

			string meshPath=System.Windows.Forms.Application.StartupPath+"\\Media\\Aircraft\\Compass";
			ExtendedMaterial[] compassMaterials;
			GraphicsStream adjacency;
			this.mesh=Mesh.FromFile(meshPath+"\\Compass.x", MeshFlags.Managed, device, out adjacency, out compassMaterials);
			this.mesh.OptimizeInPlace (MeshFlags.OptimizeVertexCache |
				MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeCompact,
				adjacency);

			//get Material and texture
			if (compassMaterials!=null && compassMaterials.Length>0)
			{
				this.meshMaterials=new Material[compassMaterials.Length];
				this.meshTextures=new Texture[compassMaterials.Length];

				for (int i=0; i<compassMaterials.Length; i++)
				{
					this.meshMaterials[i]=compassMaterials[i].Material3D ;
					this.meshMaterials[i].Ambient=this.meshMaterials[i].Diffuse;
					if (compassMaterials[i].TextureFilename!=null && compassMaterials[i].TextureFilename!=string.Empty)
						this.meshTextures[i]=TextureLoader.FromFile (device, meshPath+"\\"+compassMaterials[i].TextureFilename);
				}
			}

			adjacency.Close();
			adjacency=null;
			this.RestoreDeviceObjects(device,null);
		}

		public void RestoreDeviceObjects(object sender, EventArgs e)
		{
			// The texture is in Pool.Default, which is why the reset handler creates it again. The
			// RenderToSurface helper brings its own D16 depth buffer.
			this.rts=new RenderToSurface((Device)sender, RenderSurfaceSize, RenderSurfaceSize, Format.A8R8G8B8, true, DepthFormat.D16);
			this.renderTexture =new Texture((Device)sender, RenderSurfaceSize, RenderSurfaceSize, 1,
				Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
			this.renderSurface=this.renderTexture.GetSurfaceLevel(0);
		}

		private void RenderIntoSurface(Device device, Matrix aircraftMatrix)
		{
			Viewport viewport=new Viewport();
			viewport.Width=this.RenderSurfaceSize;
			viewport.Height=this.RenderSurfaceSize;
			viewport.MaxZ=1.0f;
			this.rts.BeginScene (this.renderSurface, viewport);
			// Color.Empty has alpha 0, so every pixel the compass does not cover stays
			// transparent.
			device.Clear (ClearFlags.Target|ClearFlags.ZBuffer, Color.Empty, 1.0f, 0);

			Matrix originalProjectionmatrix=device.Transform.Projection;
			Matrix originalViewMatrix=device.Transform.View;
			// A square 45° view for the square target, with the camera at z=900 looking at the
			// origin.
			device.Transform.Projection=Matrix.PerspectiveFovLH((float)Math.PI/4, 1f, 1f, 10000f);
			device.Transform.View=Matrix.LookAtLH(new Vector3(0, 0, 900), new Vector3(0,0,0), new Vector3(0,1,0));

			// Inverting the aircraft matrix and zeroing its translation row leaves only the
			// opposite rotation, so the compass is drawn turned against the aircraft's
			// orientation.
			Matrix rotateMatrix=Matrix.Invert(aircraftMatrix);
			rotateMatrix.M41=0;
			rotateMatrix.M42=0;
			rotateMatrix.M43=0;
			device.Transform.World=rotateMatrix;
			bool lightingBeforeRender=device.RenderState.Lighting;
			device.RenderState.Lighting=true;
			for (int i=0; i<this.meshMaterials.Length; i++)
			{
				device.Material=this.meshMaterials[i];
				device.SetTexture (0, this.meshTextures[i]);
				this.mesh.DrawSubset (i);
			}
			device.RenderState.Lighting=lightingBeforeRender;

			// The scene on the surface is ended before the saved projection and view are put back.
			this.rts.EndScene (Filter.None);
			device.Transform.Projection=originalProjectionmatrix;
			device.Transform.View=originalViewMatrix;
		}

		public void Render(Device device, Matrix aircraftMatrix)
		{
			this.RenderIntoSurface(device, aircraftMatrix);
		}

		public void Dispose()
		{
			this.mesh.Dispose();
		}
	}
}
