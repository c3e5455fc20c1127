using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class Island
	{
		/// <summary>
		/// Ground height and normal under a point in island space, from the height grid: the grid
		/// cell holding (x, z) is split into the triangles (0,0)-(0,1)-(1,1) and (0,0)-(1,1)-(1,0),
		/// the split terrain.x uses. Where a grid point has several heights, the highest one not
		/// above y is taken (the lowest when all are above). Outside the grid isContained is false
		/// and the sea bed is returned.
		/// </summary>
		private PhisicalPoint GetPhisicalPointLocalSpaceIn(float x, float y, float z, out bool isContained)
		{
			isContained = this.landHeights != null && this.ContainsLocalSpaceIn(x, z);
			if (!isContained)
			{
				return new PhisicalPoint(islandsContainer.loweastSeaBedHeight, new Vector3(0.0f, 1.0f, 0.0f), null);
			}

			int lastI = this.landHeights.GetLength(0) - 1;
			int lastJ = this.landHeights.GetLength(1) - 1;
			int i = Math.Min((int)((x - this.minX) / this.intervalX), Math.Max(lastI - 1, 0));
			int j = Math.Min((int)((z - this.minZ) / this.intervalZ), Math.Max(lastJ - 1, 0));
			int i1 = Math.Min(i + 1, lastI);
			int j1 = Math.Min(j + 1, lastJ);

			Vector3 v00 = GridPoint(i, j, y);
			Vector3 v01 = GridPoint(i, j1, y);
			Vector3 v11 = GridPoint(i1, j1, y);
			Vector3 v10 = GridPoint(i1, j, y);

			// A grid one cell wide along an axis has no triangle to interpolate in.
			if (i1 == i || j1 == j)
			{
				return new PhisicalPoint(v00.Y, new Vector3(0.0f, 1.0f, 0.0f), null);
			}
			if ((z - v00.Z) * this.intervalX >= (x - v00.X) * this.intervalZ)
			{
				return this.GetHeightFromTriangle(new Vector3[] { v00, v01, v11 }, x, y, z);
			}
			return this.GetHeightFromTriangle(new Vector3[] { v00, v11, v10 }, x, y, z);
		}

		private Vector3 GridPoint(int i, int j, float y)
		{
			float[] heights = this.landHeights[i, j].heights;
			float height = heights[0];
			for (int n = 1; n < heights.Length; n++)
			{
				if (heights[n] <= y)
				{
					height = heights[n];
				}
			}
			return new Vector3(this.minX + i * this.intervalX, height, this.minZ + j * this.intervalZ);
		}
	}
}
