/*
 * Loads the sea floor mesh with its materials and textures once, then draws it each frame as an
 * unlit, unblended layer centred under the viewer. InitializeDeviceObjects must run before Render,
 * which draws one subset per loaded material.
 */
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;
using Microsoft.DirectX;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace LanlaNor
{
	public class DeepSea
	{
        private Material[] meshMaterials;
        private Texture[] meshTextures;
        private int numberVertices;
        private Microsoft.DirectX.Direct3D.Mesh deepSeaMesh = null;

		public DeepSea()
        {
        }
      
        public void InitializeDeviceObjects(Device device)
        {
            Microsoft.DirectX.Direct3D.ExtendedMaterial[] shadingMaterials;
            GraphicsStream adjacency;
            deepSeaMesh = Microsoft.DirectX.Direct3D.Mesh.FromFile(Application.StartupPath + @"\Media\Scene\Sea\DeepSea.x",
                Microsoft.DirectX.Direct3D.MeshFlags.Managed, device, out adjacency, out shadingMaterials);
            
            deepSeaMesh.OptimizeInPlace(MeshFlags.OptimizeCompact | MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache, adjacency);

            // Each material keeps its index, so subset i is later drawn with meshMaterials[i] and
            // meshTextures[i], and a material without a texture file leaves a null slot.
            if ((shadingMaterials != null) && (shadingMaterials.Length > 0))
            {
                // We need to extract the material properties and texture names
                meshMaterials = new Material[shadingMaterials.Length];
                meshTextures = new Texture[shadingMaterials.Length];
                for (int i = 0; i < shadingMaterials.Length; i++)
                {
                    meshMaterials[i] = shadingMaterials[i].Material3D;
                   
                    // Create the texture if we have one, other wise just alloc the memory

                    if (shadingMaterials[i].TextureFilename != null && shadingMaterials[i].TextureFilename != string.Empty)
                    {
                        meshTextures[i] = TextureLoader.FromFile(device, Application.StartupPath + @"\Media\Scene\Sea\" + shadingMaterials[i].TextureFilename);
                    }
                }
            }
            
            // Adjacency is used only by OptimizeInPlace above, so the stream is closed once that
            // is done.
            adjacency.Close();
            adjacency = null;
        }

        public void RestoreDeviceObjects(Device device)
        {
        }
      
        public void Render(Device device, Microsoft.DirectX.Vector3 vEyePostion)
        {
            device.RenderState.Lighting = false;
            device.RenderState.AlphaBlendEnable = false;
            // Halves the mesh, then moves it to the eye's x and z at height -5. Because
            // translation comes after scaling, the offset itself is not halved, so the sea stays
            // directly under the viewer horizontally.
            device.Transform.World = Matrix.Scaling(0.5f, 0.5f, 0.5f) * Matrix.Translation(vEyePostion.X, -5, vEyePostion.Z);
            for (int i = 0; i < meshMaterials.Length; i++)
            {
                device.Material = meshMaterials[i];
                // A null slot unbinds texture stage 0, so untextured subsets are not drawn with
                // the previous subset's texture.
                device.SetTexture(0, meshTextures[i]);
                deepSeaMesh.DrawSubset(i);
            }
        }
  
        public void Dispose()
        {
            deepSeaMesh.Dispose();
        }
	}
}
