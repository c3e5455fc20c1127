/*
 * Draws motion-blur trails as low-poly spheres through the Thrust.fx effect.
 * InitializeDeviceObjects must run before Render, because it stores the device, loads the effect
 * and builds both sphere meshes. Render passes the effect a current and a previous world matrix
 * together with the trail length. Dispose releases the effect and the meshes.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using System;
using System.Windows.Forms;

namespace LanlaNor
{
    public class MotionBlurMeshes
    {
        private Microsoft.DirectX.Direct3D.Device device;
        private Microsoft.DirectX.Direct3D.Effect effect;

        /// <summary>
        /// Two slots, so the index passed to Render must be 0 or 1.
        /// </summary>
        private MotionBlurMesh[] meshes = new MotionBlurMesh[2];

        private Random rand = new Random();

        public MotionBlurMeshes()
        {
            for (int i = 0; i < meshes.Length; i++)
            {
                meshes[i] = new MotionBlurMesh();
            }
        }

        public void InitializeDeviceObjects(Device device)
        {
            this.device = device;
            effect = Effect.FromFile(this.device, Application.StartupPath + "\\Media\\Aircraft\\Thrust.fx",
                null, ShaderFlags.None, null);

            meshes[0].LoadMesh(this.device, 1.0f);
            meshes[1].LoadMesh(this.device, 1.0f);
        }

        public void Dispose()
        {
            effect.Dispose();
            foreach (MotionBlurMesh aMesh in this.meshes)
            {
                aMesh.Dispose();
            }
        }

        public void Render(int index, float trailLength, Matrix matWorld, Matrix matView, Matrix matProj,
            Vector3 vEyePosition, float size, bool isCone, Vector3 vPosition)
        {
            float delScale = size/2;
            // The size/2 scaling comes first in the product, so it acts in mesh space before the
            // translation and the caller's world matrix.
            Matrix _tmp = Matrix.Scaling(delScale, delScale, delScale);
            Matrix matTempMeshWorld = _tmp*Matrix.Translation(vPosition)*matWorld;
            // The previous position is offset by (0, -0.01, 1) times 0.8 of the trail length; a
            // trail length of 10 places it at (0, -0.08, 8) from vPosition.
            Matrix matTempMeshWorldPrev = _tmp*Matrix.Translation(vPosition + new Vector3(0.0f, -0.010f, 1.0f)* (trailLength * 0.8f)) * matWorld;
            if (isCone)
            {
                // For cones the previous-frame copy is scaled again, to 0.3 of its already scaled
                // size, so that end is smaller.
                matTempMeshWorldPrev = Matrix.Scaling(0.3f, 0.3f, 0.3f) * matTempMeshWorldPrev;
            }
            device.SetTexture(0, null);
            effect.SetValue("World", matTempMeshWorld);
            effect.SetValue("View", matView);
            effect.SetValue("Proj", matProj);
            effect.SetValue("WorldPrev", matTempMeshWorldPrev);
            effect.SetValue("Trail", trailLength);
            int nPasses = effect.Begin(FX.None);
            for (int iPass = 0; iPass < nPasses; iPass++)
            {
                effect.Pass(iPass);
                meshes[index].mesh.DrawSubset(0);
            }
            effect.End();
        }

        private class MotionBlurMesh
        //This class contains a mesh for rendering motion blurring.
        {
            public Mesh mesh;

            public void LoadMesh(Device device, float size)
            {
                // Sphere of radius size with 8 slices and 8 stacks.
                mesh = Mesh.Sphere(device, size, 8, 8);
            }

            public void Dispose()
            {
                mesh.Dispose();
            }
        }
    }
}
