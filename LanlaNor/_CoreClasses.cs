/*
 * Defines fixed-layout vertex structs for skinned meshes, each with a matching VertexFormats
 * value, and a class that builds and draws a stencil shadow volume for a character mesh. A
 * BuildFromMesh method finds the boundary edges of the faces turned away from the light. It
 * extrudes each such edge into a quad along the light direction and appends the quads to a shared
 * vertex array. It can also place a square cap at the far end. Render then draws these into the
 * stencil buffer. Vertices accumulate across builds until Reset sets the count back to zero, so
 * the expected order is Reset, one or more builds, then Render.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	#region Skinning Vertex Shader Structure Definitions

	/// <summary>
	/// PositionBlend1 gives a single beta slot, and LastBetaUByte4 turns that last slot into the
	/// four byte matrix indices, so this layout stores no float weight.
	/// </summary>
	public struct Vertex_PB1N		// Position, blend and normal
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend1|VertexFormats.LastBetaUByte4|VertexFormats.Normal;
		public Vector3 pos;
		/// <summary>
		/// The four bytes fill one 4-byte beta slot; the field order and sizes must match the flags
		/// in Format, or the device reads the vertex stream at wrong offsets.
		/// </summary>
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
	};

	/// <summary>
	/// With two betas, one float weight is stored and the last beta holds the packed indices; the
	/// device derives the remaining weight as one minus the stored weights.
	/// </summary>
	public struct Vertex_PB2N		// Position, blend and normal
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend2|VertexFormats.LastBetaUByte4|VertexFormats.Normal;
		public Vector3 pos;
		public float   blend1;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
	};

	public struct Vertex_PB3N		// Position, blend and normal
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend3|VertexFormats.LastBetaUByte4|VertexFormats.Normal;
		public Vector3 pos;
		public float   blend1, blend2;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
	};

	/// <summary>
	/// Four betas give three stored float weights plus the index slot, the most this family of
	/// layouts uses.
	/// </summary>
	public struct Vertex_PB4N		// Position, blend and normal
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend4|VertexFormats.LastBetaUByte4|VertexFormats.Normal;
		public Vector3 pos;
		public float   blend1, blend2, blend3;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
	};

	public struct Vertex_PB1NC		// Position, blend, normal and diffuse color
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend1|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse;
		public Vector3 pos;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public int     color;
	};

	public struct Vertex_PB2NC		// Position, blend, normal and diffuse color
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend2|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse;
		public Vector3 pos;
		public float   blend1;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public int     color;
	};

	public struct Vertex_PB3NC		// Position, blend, normal and diffuse color
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend3|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse;
		public Vector3 pos;
		public float   blend1, blend2;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public int     color;
	};

	public struct Vertex_PB4NC		// Position, blend, normal and diffuse color
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend4|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse;
		public Vector3 pos;
		public float   blend1, blend2, blend3;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public int     color;
	};

	public struct Vertex_PB1NT		// Position, blend, normal and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend1|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Texture1;
		public Vector3 pos;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
	};

	public struct Vertex_PB2NT		// Position, blend, normal and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend2|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
	};

	public struct Vertex_PB3NT		// Position, blend, normal and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend3|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1, blend2;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
	};

	public struct Vertex_PB4NT		// Position, blend, normal and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend4|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1, blend2, blend3;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
	};

	public struct Vertex_PB1NCT		// Position, blend, normal, diffuse color and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend1|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse|VertexFormats.Texture1;
		public Vector3 pos;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
		public int     color;
	};

	public struct Vertex_PB2NCT		// Position, blend, normal, diffuse color and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend2|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
		public int     color;
	};

	public struct Vertex_PB3NCT		// Position, blend, normal, diffuse color and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend3|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1, blend2;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
		public int     color;
	};

	public struct Vertex_PB4NCT		// Position, blend, normal, diffuse color and one texture pair
	{
		public static readonly VertexFormats Format = VertexFormats.PositionBlend4|VertexFormats.LastBetaUByte4|VertexFormats.Normal|VertexFormats.Diffuse|VertexFormats.Texture1;
		public Vector3 pos;
		public float   blend1, blend2, blend3;
		public byte    index1, index2, index3, index4;
		public Vector3 normal;
		public float   tu, tv;
		public int     color;
	};

	#endregion


	#region Mesh Container Support Class

	/// <summary>
	/// Summary description for CharacterShadowVolume.
	/// </summary>
	public class CharacterShadowVolume
    {
		/// <summary>
		/// Supplies the device caps that Render checks for two-sided stencil support.
		/// </summary>
		AbstractGraphicWindow graphicWindow;

		/// <summary>
		/// When false, BuildEndPlaneShodow does nothing and Render skips the cap.
		/// </summary>
		bool         candDrawEndPlane;
		
		/// <summary>
		/// Triangle list of extruded edge quads. It grows on demand and is never shrunk, and only
		/// the first numVertices entries are valid.
		/// </summary>
		Vector3[]    vertices                  = null;
		/// <summary>
		/// Four cap corners stored in triangle-strip order.
		/// </summary>
		Vector3[]    verticesPlane             = new Vector3[4];

		public MeshContainerDerived mesh;

		/// <summary>
		/// Count of valid entries in vertices. Each build appends to it, and it is always a
		/// multiple of 6 because each edge adds six vertices.
		/// </summary>
		public int   numVertices               = 0;


		/// <summary>
		/// The constructor for this class.
		/// </summary>
		public CharacterShadowVolume(AbstractGraphicWindow graphicWindow, bool candDrawEndPlane)
		{
			this.graphicWindow   = graphicWindow;
			this.candDrawEndPlane = candDrawEndPlane;
		}

		/// <summary>
		/// Keeps the allocated array so later builds can reuse it.
		/// </summary>
		public void Reset()
		{
			numVertices    = 0;
		}

		private void RenderShadow(Device device)
		{			
			// Draw the shadow volume
			device.VertexFormat = CustomVertex.PositionOnly.Format;
			// Six vertices per edge give two triangles per edge; numVertices/3 is exact.
			device.DrawUserPrimitives(PrimitiveType.TriangleList, numVertices/3, vertices);
		}


		private void RenderEndplane(Device device)
		{
			// Draw the shadow volume
			device.VertexFormat = CustomVertex.PositionOnly.Format;
			// Four strip vertices make the two triangles of the square cap.
			device.DrawUserPrimitives(PrimitiveType.TriangleStrip, 2, verticesPlane);
		}


		public void Render(Device device, Matrix objectMatrix)
		{
			// With nothing built, the method returns before touching any device state.
			if (numVertices == 0 )
			{
				return;
			}

			// Depth writes are off so the volume does not occlude later geometry, while the depth
			// test still decides which faces pass.
			device.RenderState.ZBufferWriteEnable = false;

			// Enable the stencil buffer and setup the various device states
			device.RenderState.StencilEnable      = true;
			device.RenderState.ShadeMode          = ShadeMode.Flat;
			device.RenderState.StencilFunction    = Compare.Always;
			device.RenderState.StencilZBufferFail = StencilOperation.Keep;
			device.RenderState.StencilFail        = StencilOperation.Keep;
			device.RenderState.ReferenceStencil   = 1;
			// All stencil bits are compared and written.
			device.RenderState.StencilMask        = unchecked ((int) 0xffffffff) ; // 0xffffffff
			device.RenderState.StencilWriteMask   = unchecked ((int) 0xffffffff) ; // 0xffffffff
			device.RenderState.StencilPass        = StencilOperation.Increment;

			// A blend of Zero source and One destination leaves the colour buffer unchanged, so
			// only the stencil buffer is affected.
			device.RenderState.AlphaBlendEnable   = true;
			device.RenderState.SourceBlend        = Blend.Zero;
			device.RenderState.DestinationBlend   = Blend.One;


			// Render the shadow volumes, using two-sided stenciling if available.
			if( graphicWindow.Caps.StencilCaps.SupportsTwoSided )
			{
				// In a single draw with culling off, clockwise faces use the Increment set above
				// and counter-clockwise faces use the Decrement set below.
				device.RenderState.TwoSidedStencilMode             = true;

				device.RenderState.CounterClockwiseStencilFunction    = Compare.Always;
				device.RenderState.CounterClockwiseStencilZBufferFail = StencilOperation.Keep;
				device.RenderState.CounterClockwiseStencilFail        = StencilOperation.Keep;
				device.RenderState.CounterClockwiseStencilPass        = StencilOperation.Decrement;

				device.RenderState.CullMode = Cull.None;
			
				device.Transform.World = objectMatrix;
				RenderShadow(device);

				// Turned back off so later draws use one-sided stencil again.
				device.RenderState.TwoSidedStencilMode = false;
			} 
			else 
			{
				// First pass: increment stencil buffer value
				device.Transform.World = objectMatrix;
				// This pass uses whatever cull mode the device already has. With counter-clockwise
				// culling, which the end of this method restores, only clockwise faces increment.
				RenderShadow(device);

				// Second pass: decrement stencil buffer value where front faces are visible
				device.RenderState.CullMode = Cull.Clockwise;
				device.RenderState.StencilPass = StencilOperation.Decrement;
				device.Transform.World = objectMatrix;
				RenderShadow(device);
			}

			// Where the cap passes the depth test, the stencil is set to zero.
			if (candDrawEndPlane)
			{
				device.RenderState.CullMode = Cull.None;
				device.RenderState.StencilPass = StencilOperation.Zero;
				device.Transform.World = objectMatrix;

				RenderEndplane(device);
			}

			// States are restored to fixed values, not to the ones in place before the call.
			device.RenderState.ShadeMode           = ShadeMode.Gouraud;

			device.RenderState.CullMode = Cull.CounterClockwise;

			device.RenderState.ZBufferWriteEnable  = true;
			device.RenderState.StencilEnable       = false;
			device.RenderState.AlphaBlendEnable    = false;
		}

		/// <summary>
		/// Builds a square in the XZ plane with half-size 1.5 times objectRadius. It is lifted
		/// maxShowDistance along +Y, rotated by angle about upVector, then moved to
		/// objectTransFormCenter. For example, a radius of 2 gives corners at (±3, 0, ±3) before
		/// the transform.
		/// </summary>
		public void BuildEndPlaneShodow(Vector3 light, float maxShowDistance, Vector3 objectTransFormCenter, float objectRadius)
		{
			if (candDrawEndPlane)
			{
				Vector3	lightUnitVector          = light;

				Vector3 upVector                 = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), lightUnitVector);
				
				// If My3DUtil returns an empty axis, the X axis is used for the rotation instead.
				if (upVector == Vector3.Empty)
				{
					upVector                 = new Vector3(1, 0, 0);
				}

				// angle in radians
				float angle                      = My3DUtil.GetAngleBetweenTwoVectors(new Vector3(0, 1, 0), lightUnitVector, upVector);

				Matrix worldMatrixPlane          = 
					Matrix.Translation(0, maxShowDistance, 0) *
					Matrix.RotationAxis(upVector, angle)*
					Matrix.Translation(objectTransFormCenter);

				objectRadius *= 1.5f;
				// The corner order (-,-), (-,+), (+,-), (+,+) makes a triangle strip that covers
				// the whole square.
				Vector3 v1 = new Vector3(-objectRadius, 0f,-objectRadius);
				Vector3 v2 = new Vector3(-objectRadius, 0f, objectRadius);
				Vector3 v3 = new Vector3( objectRadius, 0f,-objectRadius);
				Vector3 v4 = new Vector3( objectRadius, 0f, objectRadius);
	          
				v1.TransformCoordinate(worldMatrixPlane);
				v2.TransformCoordinate(worldMatrixPlane);
				v3.TransformCoordinate(worldMatrixPlane);
				v4.TransformCoordinate(worldMatrixPlane);

				verticesPlane[0] = v1;
				verticesPlane[1] = v2;
				verticesPlane[2] = v3;
				verticesPlane[3] = v4;
			}
		}
		
		/// <summary>
		/// Appends the shadow quads for one mesh of CharacterVertex_00 to vertices and then
		/// rebuilds the cap. Returns without changes on a null or empty vertex array.
		/// </summary>
		public void BuildFromMesh_00(CharacterVertex_00[] meshVertices, Int16[] indices, Int32 numFaces, Int32 numVerts, Vector3 light, float maxShowDistance, Vector3 objectTransFormCenter, float objectRadius)
		{

			if (meshVertices == null)
			{
				return;
			}

			if (meshVertices.Length == 0)
			{
				return;
			}
			
			Int16[] edges    = null;
			Int32   numEdges = 0;

			// Worst case sizing: every face adds three edges of two indices each.
			edges = new Int16[numFaces * 3 * 2];


			for( int i=0; i < numFaces; i++ )
			{
				// Indices are read as a triangle list, three per face, so indices must hold at
				// least 3*numFaces entries.
				Int16 wFace0 = indices[3*i+0];
				Int16 wFace1 = indices[3*i+1];
				Int16 wFace2 = indices[3*i+2];

				Vector3 v0 = meshVertices[wFace0].p;
				Vector3 v1 = meshVertices[wFace1].p;
				Vector3 v2 = meshVertices[wFace2].p;
				
				// A face with two equal positions has no usable normal, so it is skipped.
				if (v0 == v1 || v0 == v2 || v1 == v2)
				{
					continue;
				}
				// The sign of the normal follows the winding of the face.
				Vector3 vEdge0   = v2-v1;
				Vector3 vEdge1   = v1-v0;
				Vector3 vNormal  = Vector3.Cross( vEdge0, vEdge1 );

				// Back face
				if (Vector3.Dot(vNormal, light) >= 0.0f)
				{
					// Add (if not already in list) or cancel
					// out (if already in list) the three edges
					// of the triangle.
					AddEdge(edges, ref numEdges, wFace0, wFace1 );
					AddEdge(edges, ref numEdges, wFace1, wFace2 );
					AddEdge(edges, ref numEdges, wFace2, wFace0 );
				}
			}

			// Grows to the exact size needed, copying the numVertices entries already built, so a
			// later build that adds edges reallocates again.
			if (vertices == null || vertices.Length < numVertices + numEdges * 6)
			{
				Vector3[] grown = new Vector3[numVertices + numEdges * 6];
				if (vertices != null)
					Array.Copy(vertices, grown, numVertices);
				vertices = grown;
			}

			for( int i=0; i < numEdges; i++ )
			{
				Vector3 vVert0 = meshVertices[edges[2*i+0]].p;
				Vector3 vVert1 = meshVertices[edges[2*i+1]].p;
				// Normalizing the by-value parameter does not affect the caller. From the first
				// edge on, the cap also gets the normalized direction.
				light.Normalize();
				Vector3 vLight = light;

				// Moves the vertex along the light until its projection onto the light, measured
				// from the centre, equals maxShowDistance. For light (0,-1,0), centre at the
				// origin, vertex (0,1,0) and distance 10: the dot is -1, the scale is 11, and the
				// result is (0,-10,0).
				Vector3 vExtrudedVert0 = vVert0 + vLight * (maxShowDistance - Vector3.Dot(vLight, vVert0 - objectTransFormCenter ));
				Vector3 vExtrudedVert1 = vVert1 + vLight * (maxShowDistance - Vector3.Dot(vLight, vVert1 - objectTransFormCenter ));

				// Add a quad (two triangles) for this edge.
				vertices[numVertices] = vVert0;
				numVertices++;
				vertices[numVertices] = vVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert0;
				numVertices++;

				vertices[numVertices] = vVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert0;
				numVertices++;
			}

			BuildEndPlaneShodow(light, maxShowDistance, objectTransFormCenter, objectRadius);
		}


		/// <summary>
		/// Same algorithm as BuildFromMesh_00, applied to CharacterVertex_01 data.
		/// </summary>
		public void BuildFromMesh_01(CharacterVertex_01[] meshVertices, Int16[] indices, Int32 numFaces, Int32 numVerts, Vector3 light, float maxShowDistance, Vector3 objectTransFormCenter, float objectRadius)
		{

			if (meshVertices == null)
			{
				return;
			}

			if (meshVertices.Length == 0)
			{
				return;
			}
			
			Int16[] edges    = null;
			Int32   numEdges = 0;

			edges = new Int16[numFaces * 3 * 2];


			for( int i=0; i < numFaces; i++ )
			{
				Int16 wFace0 = indices[3*i+0];
				Int16 wFace1 = indices[3*i+1];
				Int16 wFace2 = indices[3*i+2];

				Vector3 v0 = meshVertices[wFace0].p;
				Vector3 v1 = meshVertices[wFace1].p;
				Vector3 v2 = meshVertices[wFace2].p;
				
				if (v0 == v1 || v0 == v2 || v1 == v2)
				{
					continue;
				}
				Vector3 vEdge0   = v2-v1;
				Vector3 vEdge1   = v1-v0;
				Vector3 vNormal  = Vector3.Cross( vEdge0, vEdge1 );

				// Back face
				if (Vector3.Dot(vNormal, light) >= 0.0f)
				{
					// Add (if not already in list) or cancel
					// out (if already in list) the three edges
					// of the triangle.
					AddEdge(edges, ref numEdges, wFace0, wFace1 );
					AddEdge(edges, ref numEdges, wFace1, wFace2 );
					AddEdge(edges, ref numEdges, wFace2, wFace0 );
				}
			}

			if (vertices == null || vertices.Length < numVertices + numEdges * 6)
			{
				Vector3[] grown = new Vector3[numVertices + numEdges * 6];
				if (vertices != null)
					Array.Copy(vertices, grown, numVertices);
				vertices = grown;
			}

			for( int i=0; i < numEdges; i++ )
			{
				Vector3 vVert0 = meshVertices[edges[2*i+0]].p;
				Vector3 vVert1 = meshVertices[edges[2*i+1]].p;
				light.Normalize();
				Vector3 vLight = light;

				Vector3 vExtrudedVert0 = vVert0 + vLight * (maxShowDistance - Vector3.Dot(vLight, vVert0 - objectTransFormCenter ));
				Vector3 vExtrudedVert1 = vVert1 + vLight * (maxShowDistance - Vector3.Dot(vLight, vVert1 - objectTransFormCenter ));

				// Add a quad (two triangles) for this edge.
				vertices[numVertices] = vVert0;
				numVertices++;
				vertices[numVertices] = vVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert0;
				numVertices++;

				vertices[numVertices] = vVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert1;
				numVertices++;
				vertices[numVertices] = vExtrudedVert0;
				numVertices++;
			}

			BuildEndPlaneShodow(light, maxShowDistance, objectTransFormCenter, objectRadius);
		}


		/// <summary>
		/// Keeps an unordered list of index pairs. An edge already present in either direction is
		/// removed by moving the last pair into its slot; otherwise the edge is appended. An edge
		/// shared by two facing-away triangles therefore cancels, and the boundary of that region
		/// remains. An edge seen a third time is added again.
		/// </summary>
		private void AddEdge(Int16[] edges, ref Int32 numEdges, Int16 v0, Int16 v1 )
		{
			for( int i=0; i < numEdges; i++ )
				if( (edges[2*i+0] == v0 && edges[2*i+1] == v1) ||
					(edges[2*i+0] == v1 && edges[2*i+1] == v0) )
				{
					// When only one edge exists it is the last one, so no move is needed before
					// the count drops.
					if( numEdges > 1 )
					{
						edges[2*i+0] = edges[2*(numEdges-1)+0];
						edges[2*i+1] = edges[2*(numEdges-1)+1];
					}
					numEdges--;
					return;
				}

			edges[2*numEdges+0] = v0;
			edges[2*numEdges+1] = v1;
			numEdges++;
		}

    }

	#endregion

}
