/*
 * Draws a fading trail of one mesh with a shader effect. InitializeDeviceObjects loads the effect,
 * the mesh and its materials and textures into static fields that every instance shares. Render
 * reuses them to draw the mesh ten times along its local z axis, each copy more transparent than
 * the last. InitializeDeviceObjects has to run on a device before Render, because Render reads the
 * effect, the mesh and the material array that it fills.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;
using Microsoft.DirectX;

namespace LanlaNor
{
	public class BulletsBlur
	{
		private static Microsoft.DirectX.Direct3D.Mesh mesh = null;
        private static Material[] meshMaterials;
        private static Texture[] meshTextures;

        private static Effect effect;

		public BulletsBlur(){}

        public static void InitializeDeviceObjects(Device device)
        {
            effect = Effect.FromFile(device, Application.StartupPath + @"\Media\Miscellanea\BulletsBlur.fx",
                null, ShaderFlags.None, null);

            string path = Application.StartupPath + @"\Media\Miscellanea";

            Microsoft.DirectX.Direct3D.ExtendedMaterial[] shadingMaterials;
            GraphicsStream adjacency;
            // The mesh goes into the managed pool, and the adjacency stream is requested only to
            // feed OptimizeInPlace.
            mesh = Microsoft.DirectX.Direct3D.Mesh.FromFile(path + @"\BulletsBlur.x",
                Microsoft.DirectX.Direct3D.MeshFlags.Managed, device, out adjacency, out shadingMaterials);
            
            mesh.OptimizeInPlace(MeshFlags.OptimizeCompact | MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache, adjacency);

            if ((shadingMaterials != null) && (shadingMaterials.Length > 0))
            {
                // We need to extract the material properties and texture names
                meshMaterials = new Material[shadingMaterials.Length];
                meshTextures = new Texture[shadingMaterials.Length];
                // There is one Material and one texture slot per subset, so index i here matches
                // the subset index that Render draws.
                for (int i = 0; i < shadingMaterials.Length; i++)
                {
                    meshMaterials[i] = shadingMaterials[i].Material3D;
                    // Set the ambient color for the material (D3DX does not do this)

                    meshMaterials[i].Ambient = meshMaterials[i].Diffuse;

                    // Create the texture if we have one, other wise just alloc the memory

                    if (shadingMaterials[i].TextureFilename != null && shadingMaterials[i].TextureFilename != string.Empty)
                    {
                        // Texture file names are resolved relative to the Miscellanea folder, and
                        // a subset with no file name keeps a null slot.
                        meshTextures[i] = TextureLoader.FromFile(device, path + "\\" + shadingMaterials[i].TextureFilename);
                    }
                }
            }
            
            // The adjacency data is not needed once the mesh is optimized, so its stream is closed
            // here.
            adjacency.Close();
            adjacency = null;
        }

        public static void RestoreDeviceObjects(Device device)
        {
        }
      
        public static void Render(Device device, Matrix matView, Matrix matProj, Matrix matWorldStart, float scale)
        {
            effect.SetValue("View", matView);
            effect.SetValue("Proj", matProj);

            float[] flameColorBlack = { 253.0f / 255.0f, 204.0f / 255.0f, 162.0f / 255.0f, 0f };
            float[] flameColorWhite = { 1f, 1f, 1f, 0f };

            int numSegmnt = 10;

            float scalingDistance = 1.0f * 1000.0f;

            // Scaling is applied in model space before the caller's world matrix, so the whole
            // trail, segment spacing included, shrinks or grows with scale.
            matWorldStart = Matrix.Scaling(scale, scale, scale) * matWorldStart;  
             
            for (int n = 0; n <  numSegmnt; n++)
            {
                // Each segment is shifted n * 1000 along local z before scaling, so with scale 0.5
                // segment 3 sits 1500 units from the start.
                Matrix matTranslation = Matrix.Translation(new Vector3(0.0f, 0.0f, n * scalingDistance)) * matWorldStart;
                for (int i = 0; i < meshMaterials.Length; i++)
                {
                    effect.SetValue("World", matTranslation);
                    // This value fades linearly as 255 * (10 - n) / 10, from 255 at n = 0 to 25.5
                    // at n = 9. The flame alpha is half of it on a 0..1 scale (0.5 down to 0.05),
                    // and the core alpha is the full value (1.0 down to 0.1).
                    float flameColorAlpha = System.Convert.ToSingle(System.Convert.ToDouble(255 * (numSegmnt - n)) / System.Convert.ToDouble(numSegmnt));
                    float alpha = (0.5f * flameColorAlpha) / 255.0f;

                    flameColorWhite[3] = flameColorAlpha / 255.0f;
                    effect.SetValue("FlameColor", new Vector4(flameColorBlack[0], flameColorBlack[1], flameColorBlack[2], alpha));
                    effect.SetValue("CoreColor", new Vector4(flameColorWhite[0], flameColorWhite[1], flameColorWhite[2], flameColorWhite[3]));
                    // All effect values are set before Begin so that every pass of technique 0
                    // sees them, and the subset is drawn once per pass.
                    int numPasses = effect.Begin(0);
                    for (int iPass = 0; iPass < numPasses; iPass++)
                    {
                        effect.Pass(iPass);
                        mesh.DrawSubset(i);
                    }
                    effect.End();
                }
            }
        }

        public void Dispose()
        {
            mesh.Dispose();
        }
	}
}
