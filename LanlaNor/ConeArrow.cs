/*
 * Builds a 12-sided cone in code, draws it, and tests whether a picking ray hits it. The first
 * instance fills static triangle, vertex and index arrays plus a bounding sphere, and every later
 * cone shares them. Render and isUnderCursor both apply the uniform scale before the caller's
 * matrix, so picking matches drawing. Each instance keeps its own normal and highlighted
 * materials.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
  public class ConeArrow
  {
		/// <summary>
		/// These static fields are shared by every cone; they are built by the first cone and
		/// kept for all instances.
		/// </summary>
		private static CustomVertex.PositionNormal[] verts = null;
		private static short[] indices;
		private BaseGraphicWindow graphicWindow;
		/// <summary>
		/// Shared, like verts, and read by isUnderCursor for its sphere and triangle tests.
		/// </summary>
		private static SurfaceTriangle[] triangleList;
		private static Vector3 arrowCenterPt;
		private static float arrowRadius;

    /// <summary>
    /// Uniform scale applied first by both Render and isUnderCursor.
    /// </summary>
    private float scale = 0.9f;
    private const int numSegments = 12;

    /// <summary>
    /// A cone of length 1 along +Z, tip at z = 1, base of radius 0.3 at z = 0.
    /// </summary>
    public ConeArrow(BaseGraphicWindow graphicWindow)
    {
      this.graphicWindow = graphicWindow;
      normalMaterial.Diffuse = System.Drawing.Color.LightGray;
      normalMaterial.Ambient = System.Drawing.Color.LightGray;
      hilightedMaterial.Diffuse = System.Drawing.Color.Yellow;
      hilightedMaterial.Ambient = System.Drawing.Color.Yellow;

      // Only the first cone builds the geometry, and later cones find triangleList already set.
      if (triangleList == null)
      {
        Vector3 tip = new Vector3(0, 0, 1);
        Vector3 baseCenter = new Vector3(0, 0, 0);
        Vector3[] rim = new Vector3[numSegments];
        for (int i = 0; i < numSegments; i++)
        {
          // For example, i = 3 gives a = π/2, which puts a rim point at (0, 0.3, 0).
          double a = 2 * Math.PI * i / numSegments;
          rim[i] = new Vector3(0.3f * (float)Math.Cos(a), 0.3f * (float)Math.Sin(a), 0);
        }
        // Two triangles per segment give 24 triangles and 72 vertices. No vertex is shared, so
        // each face keeps its own flat normal.
        triangleList = new SurfaceTriangle[2 * numSegments];
        verts = new CustomVertex.PositionNormal[triangleList.Length * 3];
        indices = new short[verts.Length];
        for (int i = 0; i < numSegments; i++)
        {
          Vector3 r0 = rim[i];
          Vector3 r1 = rim[(i + 1) % numSegments];
          // The side triangle takes r1 before r0 and the base triangle takes r0 before r1, so the
          // two have opposite winding.
          SetTriangle(2 * i, r1, r0, tip);
          SetTriangle(2 * i + 1, r0, r1, baseCenter);
        }
        arrowCenterPt = new Vector3(0, 0, 0.5f);
        // sqrt(0.09 + 0.25) ≈ 0.583, which is exactly the distance from (0, 0, 0.5) to every rim
        // point. The tip lies 0.5 away, so the sphere encloses the whole cone.
        arrowRadius = (float)Math.Sqrt(0.3f * 0.3f + 0.5f * 0.5f);
      }
    }

    /// <summary>
    /// Stores the triangle at slot index and writes its three vertices to positions index*3 to
    /// index*3+2, each with the face normal. The indices simply point at those same positions.
    /// </summary>
    private static void SetTriangle(int index, Vector3 p0, Vector3 p1, Vector3 p2)
    {
      SurfaceTriangle triangle = new SurfaceTriangle();
      triangle.vPt0 = p0;
      triangle.vPt1 = p1;
      triangle.vPt2 = p2;
      SurfaceTriangle.SetProperties(triangle);
      triangleList[index] = triangle;
      Vector3[] pts = { p0, p1, p2 };
      for (int k = 0; k < 3; k++)
      {
        verts[index * 3 + k].SetPosition(pts[k]);
        verts[index * 3 + k].SetNormal(triangle.vNormal);
        indices[index * 3 + k] = (short)(index * 3 + k);
      }
    }
    /// <summary>
    /// The inverse of the scaled world matrix maps the ray into cone space. The arguments are
    /// structs, so the caller's ray is unchanged.
    /// </summary>
    public bool isUnderCursor(Vector3 projectPt, Vector3 projectDir, Matrix matrix)
    {
      Matrix invMatrix = Matrix.Invert(
        Matrix.Scaling(scale, scale, scale)*matrix
        );

      projectPt.TransformCoordinate(invMatrix);
      projectDir.TransformNormal(invMatrix);
      projectDir.Normalize();

      // check with approximate bounding sphere first
      if (!My3DUtil.IsProjectionLineGoesThroughObject(-1, arrowCenterPt, arrowRadius, projectPt, projectDir))
      {
        return false;
      }

      // dont choose if direction is pointing to the behind of the ball
      if(Vector3.Dot(projectDir, arrowCenterPt - projectPt)<0)
      {
        return false;
      }

      // check with actual triangle shape
      for(int i=0; i<triangleList.Length; i++)
      {
        Vector3 t10 = projectPt - triangleList[i].vPt0;
        Vector3 t11 = projectPt - triangleList[i].vPt1;
        Vector3 t12 = projectPt - triangleList[i].vPt2;

        Vector3 n0 = Vector3.Cross(t10, t11);
        n0.Normalize();
        Vector3 n1 = Vector3.Cross(t11, t12);
        n1.Normalize();
        Vector3 n2 = Vector3.Cross(t12, t10);
        n2.Normalize();

        bool isPositive = Vector3.Dot(projectPt - triangleList[i].vCenterPt, triangleList[i].vNormal) > 0;
        if (isPositive)
        {
          if (Vector3.Dot(projectDir, n0) > 0
            || Vector3.Dot(projectDir, n1) > 0
            || Vector3.Dot(projectDir, n2) > 0)
          {
            continue; // this triangle is not it...
          }
          else
          {
            return true; // found it
          }
        }
        else
        {
          if (Vector3.Dot(projectDir, n0) < 0
            || Vector3.Dot(projectDir, n1) < 0
            || Vector3.Dot(projectDir, n2) < 0)
          {
            continue; // this triangle is not it...
          }
          else
          {
            return true; // found it
          }
        }
      }
      // did not find the matched triangle
      return false;
    }



    /// <summary>
    /// Per-instance colours, set in the constructor: light grey normally and yellow when under the
    /// cursor.
    /// </summary>
    Material normalMaterial;
    Material hilightedMaterial;

    public void Render(Matrix matrix, bool underCursor)
    {
 			// Passes a blank material with hasMaterialIn false, so only underCursor decides the
 			// colour.
 			Render(matrix, underCursor, new Material(), false);
    }
    public void Render(Matrix matrix, bool underCursor, Material material, bool hasMaterialIn)
		{
			graphicWindow.device.Transform.World = Matrix.Scaling(
        scale, scale, scale)* matrix;
 			// Highlighting wins: a supplied material is used only while the cone is not under the
 			// cursor.
 			if(hasMaterialIn && !underCursor)
			{
				graphicWindow.device.Material = material;
			}
    else if (underCursor)
      graphicWindow.device.Material = hilightedMaterial;
    else
      graphicWindow.device.Material = normalMaterial;

      // Sets the vertex format to match the PositionNormal arrays drawn below.
      graphicWindow.device.VertexFormat =
        CustomVertex.PositionNormal.Format;
      graphicWindow.device.SetTexture(0, null); // disable texture
      graphicWindow.device.DrawIndexedUserPrimitives(PrimitiveType.TriangleList,
        0, verts.Length, indices.Length / 3, indices, true, verts);
    }

    public void Dispose()
    {
      // The triangle list is shared by every cone, so it is kept for the others.
    }
  }
}
