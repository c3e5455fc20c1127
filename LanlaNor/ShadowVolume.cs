using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// The engine's CharacterShadowVolume under the name the aircraft parts use, with the vertex
	/// layout they read their meshes in. Only the positions take part in the volume.
	/// </summary>
	public class ShadowVolume : CharacterShadowVolume
	{
		public struct MeshVertex
		{
			public Vector3 p;
			public Vector3 n;
			public float tu, tv;
			public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
		}

		public ShadowVolume(AbstractGraphicWindow graphicWindow) : base(graphicWindow, true)
		{
		}

		public void BuildFromMesh(MeshVertex[] meshVertices, short[] indices, int numFaces, int numVerts, Vector3 light, float maxShowDistance, Vector3 objectTransFormCenter, float objectRadius)
		{
			if (meshVertices == null)
			{
				return;
			}
			CharacterVertex_00[] vertices = new CharacterVertex_00[meshVertices.Length];
			for (int i = 0; i < meshVertices.Length; i++)
			{
				vertices[i].p = meshVertices[i].p;
			}
			BuildFromMesh_00(vertices, indices, numFaces, numVerts, light, maxShowDistance, objectTransFormCenter, objectRadius);
		}
	}
}
