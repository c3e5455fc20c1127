using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace LanlaNor.Tests.Engine
{
	[Collection("Engine")]
	public class TerrainTests
	{
		/// <summary>A 3 by 3 grid of points rising along X as y = x / 2 over x, z in 0..20.</summary>
		const string Slope = @"xof 0303txt 0032
Mesh {
 9;
 0;0;0;, 10;5;0;, 20;10;0;,
 0;0;10;, 10;5;10;, 20;10;10;,
 0;0;20;, 10;5;20;, 20;10;20;;
 8;
 3;0,3,1;, 3;1,3,4;, 3;1,4,2;, 3;2,4,5;,
 3;3,6,4;, 3;4,6,7;, 3;4,7,5;, 3;5,7,8;;
}
";

		/// <summary>A flat 4 by 3 grid at height 1 whose X step, 1.45, divides its span only up to float error.</summary>
		const string OddStep = @"xof 0303txt 0032
Mesh {
 12;
 0.3;1;0;, 1.75;1;0;, 3.2;1;0;, 4.65;1;0;,
 0.3;1;10;, 1.75;1;10;, 3.2;1;10;, 4.65;1;10;,
 0.3;1;20;, 1.75;1;20;, 3.2;1;20;, 4.65;1;20;;
 12;
 3;0,4,1;, 3;1,4,5;, 3;1,5,2;, 3;2,5,6;, 3;2,6,3;, 3;3,6,7;,
 3;4,8,5;, 3;5,8,9;, 3;5,9,6;, 3;6,9,10;, 3;6,10,7;, 3;7,10,11;;
}
";

		[Fact]
		public void GridWhoseStepDividesItsSpanUpToFloatErrorKeepsEveryColumn()
		{
			using (EngineWindow w = new EngineWindow())
			{
				TerrainCharacter terrain = new TerrainCharacter();
				terrain.graphicWindow = w.Window;
				terrain.frameRoot = new FrameDerived();
				terrain.frameRoot.character = terrain;
				Mesh mesh = Mesh.FromFile(System.IO.Path.Combine(w.Folder, w.WriteFile("odd.x", OddStep)), MeshFlags.Managed, w.Device);
				TerrainCharacter.GenerateHeightsData(terrain, mesh, false, 3, 3);

				Assert.Equal(4, terrain.numColumns);
				Assert.Equal(3, terrain.numRows);
				terrain.UpdateFrameMatrices();
				Assert.Equal(1f, terrain.GetPhisicalPtForWorldPt(new Vector3(4.5f, 100f, 15f)).height, 3);
			}
		}

		[Fact]
		public void HeightUnderAPointFollowsTheGroundAndItsPlacement()
		{
			using (EngineWindow w = new EngineWindow())
			{
				TerrainCharacter terrain = new TerrainCharacter();
				terrain.graphicWindow = w.Window;
				terrain.frameRoot = new FrameDerived();
				terrain.frameRoot.character = terrain;
				Mesh mesh = Mesh.FromFile(System.IO.Path.Combine(w.Folder, w.WriteFile("slope.x", Slope)), MeshFlags.Managed, w.Device);
				TerrainCharacter.GenerateHeightsData(terrain, mesh, false, 3, 3);

				terrain.UpdateFrameMatrices();
				PhisicalPoint p = terrain.GetPhisicalPtForWorldPt(new Vector3(13f, 100f, 7f));
				Assert.Equal(6.5f, p.height, 3);
				Assert.True(p.normal.Y > 0f && p.normal.X < 0f);
				Assert.True(float.IsNaN(terrain.GetPhisicalPtForWorldPt(new Vector3(30f, 0f, 5f)).height));

				// Raised by 4: the same ground point is 4 higher in the world.
				terrain.Position = new Vector3(0f, 4f, 0f);
				Assert.Equal(10.5f, terrain.GetPhisicalPtForWorldPt(new Vector3(13f, 100f, 7f)).height, 3);
			}
		}
	}
}
