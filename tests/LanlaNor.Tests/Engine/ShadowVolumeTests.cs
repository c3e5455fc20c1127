using System;
using Microsoft.DirectX;
using Xunit;

namespace LanlaNor.Tests.Engine
{
	[Collection("Engine")]
	public class ShadowVolumeTests
	{
		static CharacterVertex_00 At(float x, float y, float z)
		{
			CharacterVertex_00 v = new CharacterVertex_00();
			v.p = new Vector3(x, y, z);
			return v;
		}

		[Fact]
		public void DegenerateFaceIsSkippedAndTheOtherFacesStillCastTheVolume()
		{
			// Vertex 3 repeats vertex 0, so face 3,0,1 has no area; face 0,1,2 faces away from the light.
			CharacterVertex_00[] vertices = { At(0, 0, 0), At(1, 0, 0), At(0, 1, 0), At(0, 0, 0) };
			short[] indices = { 3, 0, 1, 0, 1, 2 };
			CharacterShadowVolume volume = new CharacterShadowVolume(null, false);

			volume.BuildFromMesh_00(vertices, indices, 2, 4, new Vector3(0, 0, -1), 100f, Vector3.Empty, 1f);

			// The triangle's three silhouette edges, each extruded into a quad of six vertices.
			Assert.Equal(18, volume.numVertices);
		}
	}
}
