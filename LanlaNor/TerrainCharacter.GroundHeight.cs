using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class TerrainCharacter : Character
	{
		//----------------------------------------
		//Method:　GetPhisicalPtForLocalPt
		//Summary:　自身の座標上での位置の　地形の高さと法線を取得する
		//Args:	vPt 自身の座標
		//Returns:	PhisicalPoint (height NaN where the grid has no height)
		//------------------------------------------
		/// <summary>
		/// Height and upward normal of the ground under a local point. The point's grid cell is cut
		/// along its diagonal into two triangles, and the height comes from the plane of the one
		/// holding the point. Where a grid point keeps several heights (overhangs), the highest one
		/// not above the point is used, or the lowest when all are above it.
		/// </summary>
		private PhisicalPoint GetPhisicalPtForLocalPt(Vector3 vPt)
		{
			if (landHeights == null || numColumns < 2 || numRows < 2)
			{
				return new PhisicalPoint();
			}
			float cellX = (maxX - minX) / (numColumns - 1);
			float cellZ = (maxZ - minZ) / (numRows - 1);
			float fx = cellX > 0f ? (vPt.X - minX) / cellX : 0f;
			float fz = cellZ > 0f ? (vPt.Z - minZ) / cellZ : 0f;
			int i = Math.Max(0, Math.Min(numColumns - 2, (int)Math.Floor(fx)));
			int j = Math.Max(0, Math.Min(numRows - 2, (int)Math.Floor(fz)));
			fx -= i;
			fz -= j;

			Vector3 v00 = GridPoint(i, j, vPt.Y, cellX, cellZ);
			Vector3 v10 = GridPoint(i + 1, j, vPt.Y, cellX, cellZ);
			Vector3 v01 = GridPoint(i, j + 1, vPt.Y, cellX, cellZ);
			Vector3 v11 = GridPoint(i + 1, j + 1, vPt.Y, cellX, cellZ);
			Vector3[] triangle = (fx + fz <= 1f) ? new Vector3[] { v00, v10, v01 } : new Vector3[] { v11, v01, v10 };
			foreach (Vector3 v in triangle)
			{
				if (float.IsNaN(v.Y))
				{
					return new PhisicalPoint();
				}
			}
			return GetHeightFromTriangle(triangle, vPt.X, vPt.Y, vPt.Z);
		}

		private Vector3 GridPoint(int i, int j, float y, float cellX, float cellZ)
		{
			float[] heights = landHeights[i, j].heights;
			float height = float.NaN;
			if (heights != null)
			{
				foreach (float h in heights)
				{
					if (float.IsNaN(h))
						continue;
					if (float.IsNaN(height) || (h <= y && (height > y || h > height)) || (h > y && height > y && h < height))
						height = h;
				}
			}
			return new Vector3(minX + i * cellX, height, minZ + j * cellZ);
		}
	}
}
