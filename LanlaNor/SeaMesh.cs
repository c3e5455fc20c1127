/*
 * Animates a sea surface mesh with a moving radial wave and marks its texture where ground lies
 * beneath it. InitializeDeviceObjects loads the mesh, keeps its vertices in an array, measures its
 * X and Z extent and hands that extent to ModifyTexture. Update rewrites vertex heights from that
 * array each frame, and Render draws the mesh alpha-blended at center. pVertices is filled only in
 * InitializeDeviceObjects, so that call must come before Update.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    public class SeaMesh
    {
        private BaseGraphicWindow graphicWindow;
        private Vector3 center;
        private int numberVertices;
        private CustomVertex.PositionNormalTextured[] pVertices;
        private float waveWidth;
        private GraphicsMesh mesh;
        private string meshFileName;
        private string mediaPath;

        public void InitializeDeviceObjects(Device device)
        {   
            mesh.Create(device, MeshFlags.Dynamic, this.mediaPath, meshFileName);	
            VertexBuffer vb = this.mesh.SystemVertexBuffer;
            numberVertices = this.mesh.SystemMesh.NumberVertices;
            // These vertex positions are the base that Update writes new heights into each frame.
            this.pVertices = (CustomVertex.PositionNormalTextured[])(vb.Lock(0, typeof(CustomVertex.PositionNormalTextured), LockFlags.None, numberVertices));
            vb.Unlock();

            //compute mesh length;
            float xMax = float.MinValue, xMin = float.MaxValue;
            float zMax = float.MinValue, zMin = float.MaxValue;
            // Finds the mesh's extent along X and Z, which ModifyTexture uses as the world size
            // the texture covers.
            for (int i = 0; i < numberVertices; i++)
            {
                if (xMax < this.pVertices[i].X) xMax = this.pVertices[i].X;
                if (xMin > this.pVertices[i].X) xMin = this.pVertices[i].X;
                if (zMax < this.pVertices[i].Z) zMax = this.pVertices[i].Z;
                if (zMin > this.pVertices[i].Z) zMin = this.pVertices[i].Z;
            }

            Vector3 temp;
            waveWidth = (float)Geometry.ComputeBoundingSphere(
                vb.Lock(0, 0, LockFlags.NoSystemLock),
                numberVertices,
                this.mesh.SystemMesh.VertexFormat,
                out temp);
            
            waveWidth /= 2.0f;
            vb.Unlock();
            vb.Dispose();

            this.ModifyTexture(xMax - xMin, zMax - zMin);
        }

        public void ModifyTexture(float meshXLength, float meshZLength)
        {
            //compute UV position in the mesh.
            float UAxis = meshXLength;
            float VAxis = meshZLength;
            // Corner is the starting point of the texture: half the X length to the negative side
            // of center and half the Z length to the positive side.
            Vector3 Corner = new Vector3(-UAxis/2.0f, 0.0f, VAxis/2.0f) + this.center;
            SurfaceDescription desc = mesh.Textures[0].GetLevelDescription(0);
            uint[,] texData = (uint[,])this.mesh.Textures[0].LockRectangle(typeof(uint), 0, LockFlags.None, desc.Width, desc.Height);
            float posZ = 0.0f;
            float posX = 0.0f;
            for (int j = 0; j < desc.Width; j++)
            {
                for (int i = 0; i < desc.Height; i++)
                {
                    // The column fraction runs from 0 at j = 0 to 1 at the last column; with a
                    // width of 256, column 255 gives posX = -UAxis before the corner offset.
                    posX = -UAxis *((float)j / (desc.Width-1));
                    posZ = VAxis* ((float)i / (desc.Height - 1));
                    // The X and Z parts of Corner are added crosswise, and the ground height is
                    // then looked up at (posZ, -10000, posX).
                    posZ += Corner.X;
                    posX += Corner.Z;
                    // render the pattern at places where ground is higher than -100 
                    float height = this.graphicWindow.GroundHeightField(posZ, -10000.0f, posX).height;		                    
                    if (height > -100.0f)
                    {      
                        // modify mesh color                        
                        for (int k = 0; k < 3; k++)
                        {
                            for (int l = 0; l < 3; l++)
                            {
                                int indexK = j - 1 + k;
                                int indexL = i - 1 + l;
                                // The bounds check keeps the 3x3 block around the texel inside the
                                // texture, so texels on the edge touch fewer neighbours.
                                if (indexK >= 0 && indexK < desc.Width && indexL >= 0  && indexL < desc.Height)
                                {
                                    texData[indexK, indexL] = LanlaNor.My3DUtil.AlphaColor(texData[indexK, indexL], 150);
                                }
                            }
                        }
                    }
                }
            }
            this.mesh.Textures[0].UnlockRectangle(0);
        }

        public void Update(float appTime)
        {
            for (int i = 0; i < numberVertices; i++)
            {
                // The wave phase depends only on horizontal distance from the mesh's local origin,
                // not on Y.
                float dist = (float)System.Math.Sqrt(this.pVertices[i].X * this.pVertices[i].X + this.pVertices[i].Z * this.pVertices[i].Z);
                dist += appTime * 10.0f;
                // Taking dist modulo 20 gives a wavelength of 20 units; adding appTime * 10 shifts
                // the phase so crests move toward the origin by 10 units per unit of appTime.
                float phi = (dist % 20.0f) / 20.0f;
                float phaseInRadians = phi * 2.0f * (float)System.Math.PI - (float)System.Math.PI;
                // Height spans 1000 * (-1 + 1.3) = 300 up to 1000 * 2.3 = 2300; for dist 5 at
                // appTime 0, phi is 0.25, the phase is -π/2 and Y is 300.
                this.pVertices[i].Y = (float)(1000.0f*(System.Math.Sin(phaseInRadians) + 1.3));
            }
            this.mesh.LocalMesh.VertexBuffer.SetData(this.pVertices, 0, LockFlags.Discard);		
        }
        public void Render(Device device)
        {
            device.RenderState.CullMode = Cull.CounterClockwise;
            device.RenderState.Lighting = false;
            device.Transform.World = Matrix.Translation(this.center);
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;      
            this.mesh.Render(device);     
            // Only alpha blending is switched back; cull mode, lighting and the world transform
            // stay as set here.
            device.RenderState.AlphaBlendEnable = false;
        }

        public void Dispose()
        {
            this.mesh.Dispose();
        }
    }
}
