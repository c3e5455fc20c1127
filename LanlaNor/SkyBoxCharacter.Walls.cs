using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public partial class SkyBoxCharacter : Character
	{
		/// <summary>
		/// The box: the textures from the loaded streams size it (width, height, depth are its half
		/// sizes), then a root frame holds six wall frames placing the wall quads of CreateVB on the
		/// box's faces: 0 front (-Z), 1 left (-X), 2 bottom (its quad already lies there), 3 right
		/// (+X), 4 top (+Y), 5 back (+Z). Each wall's centre is kept for the back-to-front sort.
		/// </summary>
		protected override void CreateAnimation(string file)
		{
			createTexuresAndGeometryData();

			PictureBoxFrame root = new PictureBoxFrame();
			root.character = this;
			root.isBoneFrame = true;
			root.Name = FrameRootDefaultName;
			root.TransformationMatrix = Matrix.Identity;
			root.TransformMatrixPrev = root.TransformationMatrix;
			frameRoot = root;

			Matrix[] placements = new Matrix[]
			{
				Matrix.Translation(-width, -height, -depth),
				Matrix.RotationY(-(float)Math.PI / 2) * Matrix.Translation(-width, -height, -depth),
				Matrix.Identity,
				Matrix.RotationY((float)Math.PI / 2) * Matrix.Translation(width, -height, depth),
				AxesMatrix(new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)) * Matrix.Translation(-width, height, -depth),
				Matrix.RotationY((float)Math.PI) * Matrix.Translation(width, -height, depth),
			};
			Vector3[] centers = new Vector3[]
			{
				new Vector3(width, height, 0), new Vector3(depth, height, 0), new Vector3(0, -height, 0),
				new Vector3(depth, height, 0), new Vector3(depth, width, 0), new Vector3(width, height, 0),
			};
			for (int i = 0; i < 6; i++)
			{
				PictureBoxFrame wall = new PictureBoxFrame();
				wall.character = this;
				wall.isBoneFrame = true;
				wall.Name = "Wall_" + i;
				wall.TransformationMatrix = placements[i];
				wall.TransformMatrixPrev = wall.TransformationMatrix;
				FrameDerived.AppendChild(root, wall);
				wallFrames[i] = wall;
				wallCenters[i] = centers[i];
			}

			objectCenter = Vector3.Empty;
			objectRadius = (float)Math.Sqrt(width * width + height * height + depth * depth);
			SetupBoneMatrices(frameRoot);
		}

		private static Matrix AxesMatrix(Vector3 x, Vector3 y, Vector3 z)
		{
			Matrix m = Matrix.Identity;
			m.M11 = x.X; m.M12 = x.Y; m.M13 = x.Z;
			m.M21 = y.X; m.M22 = y.Y; m.M23 = y.Z;
			m.M31 = z.X; m.M32 = z.Y; m.M33 = z.Z;
			return m;
		}

		/// <summary>The six wall quads, made once per device and filled from the box's size.</summary>
		protected override void RestoreDeviceObjects(object sender, EventArgs e)
		{
			if (device == null)
			{
				return;
			}
			for (int i = 0; i < vbs.Length; i++)
			{
				if (vbs[i] == null || vbs[i].Disposed)
				{
					vbs[i] = new VertexBuffer(typeof(PositionNormalColoredTexturedVertex), 4, device, Usage.WriteOnly,
						PositionNormalColoredTexturedVertex.Format, Pool.Managed);
				}
			}
			CreateVB(null, null);
		}
	}
}
