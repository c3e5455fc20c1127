/*
 * Holds Direct3D resources for particle effects: twenty smoke textures of graded transparency, a
 * flame texture, four muzzle-flash textures, a 4000-vertex buffer of colored textured vertices and
 * a 100-vertex point buffer. InitializeDeviceObjects creates all of them on a device and must run
 * before any of these fields is used. Dispose releases the smoke textures and the 4000-vertex
 * buffer.
 */
using System.Windows.Forms;
using System.Drawing.Text;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor;

namespace LanlaNor
{
	/// <summary>
	/// Particles rendering.
	/// </summary>
	public class Particles
	{
        public Texture[] particleTextures = new Texture[20];
        public Microsoft.DirectX.Direct3D.Texture flameTexture;
        public Microsoft.DirectX.Direct3D.VertexBuffer particleVertexBuffer;
        /// <summary>
        /// Its length matches the 4000-vertex capacity of particleVertexBuffer.
        /// </summary>
        public Microsoft.DirectX.Direct3D.CustomVertex.PositionColoredTextured[] verts = new CustomVertex.PositionColoredTextured[4000];

        public Texture[] bulletFireOutTextures = new Texture[4];
        public Microsoft.DirectX.Direct3D.VertexBuffer machineGunVertexBuffer;

        /// <summary>
        /// Position plus packed diffuse color; Format gives the matching flexible vertex format
        /// used to create machineGunVertexBuffer.
        /// </summary>
        struct PointVertex
        {
            public Vector3 v;
            public int color;
            public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
        };	

        public void InitializeDeviceObjects(Device device)
        {
            // Index i yields a smoke texture whose alpha is scaled to (i + 1)/20 of the source.
            for (int i = 0; i < 20; i++)
            {
                particleTextures[i] = GenerateTexture(device, i);
            }

            //flame textures
            flameTexture = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\Particle.bmp",
                Format.Unknown);

            //bullet fire out texture
            bulletFireOutTextures[0] = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\shine0.bmp",
                Format.Unknown);
            bulletFireOutTextures[1] = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\shine1.bmp",
                Format.Unknown);
            bulletFireOutTextures[2] = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\shine2.bmp",
                Format.Unknown);
            bulletFireOutTextures[3] = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\shine3.bmp",
                Format.Unknown);        
        

			// Created in Pool.Default with Dynamic and WriteOnly usage, which suits frequent CPU
			// writes; resources in this pool must be recreated if the device is reset.
			particleVertexBuffer = new VertexBuffer(typeof (CustomVertex.PositionColoredTextured), 4000,
				device, Usage.Dynamic | Usage.WriteOnly, CustomVertex.PositionColoredTextured.Format, Pool.Default);

            machineGunVertexBuffer = new VertexBuffer(typeof(PointVertex), 100, device,
                Usage.Dynamic | Usage.WriteOnly | Usage.Points, PointVertex.Format, Pool.Default);
        }

        private Texture GenerateTexture(Device device, int index)
        {           
            // The file is loaded anew for each index, giving separate textures that can each be
            // altered on their own.
            Texture tex = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Particle\\Smoke.dds");
            // Every mip level is rewritten, so all levels keep the same fade.
            for (int l = 0; l < tex.LevelCount; l++)
            {
                SurfaceDescription desc = tex.GetLevelDescription(l);
                int[,] texData = (int[,]) tex.LockRectangle(typeof (int), l, LockFlags.None, desc.Width, desc.Height);
                for (int i = 0; i < desc.Width; i++)
                {
                    for (int j = 0; j < desc.Height; j++)
                    {
                        System.Drawing.Color col = System.Drawing.Color.FromArgb(texData[i, j]);
                        int alpha = col.A;
                        // For alpha 200 and index 9 this gives 200 * 10 / 20 = 100; index 19 keeps
                        // the original alpha.
                        alpha = (int) (alpha*(index + 1.0f)/20.0f);
                        System.Drawing.Color newCol = 
                            System.Drawing.Color.FromArgb(alpha, col.R, col.G, col.B);
                        texData[i, j] = newCol.ToArgb();
                    }
                }
                tex.UnlockRectangle(l);
            }
            
                
            return tex;
        }

        public void Dispose()
        {
            foreach (var texture in particleTextures)
            {
                texture.Dispose();
            }

            particleVertexBuffer.Dispose();
        }

	}

}
