using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
  public class ConeArrow
  {
		/// <summary>
		/// These static fields are shared by every cone, so clearing triangleList in Dispose
		/// affects all instances.
		/// </summary>
		private static CustomVertex.PositionNormal[] verts = null;
		private static short[] indices;
		private BaseGraphicWindow graphicWindow;
		private static SurfaceTriangle[] triangleList;
		private static Vector3 arrowCenterPt;
		private static float arrowRadius;

    private float scale = 0.9f;
    /// <summary>
    /// The caller passes the same matrix used for Render, so picking and drawing use one transform.
    /// </summary>
    public bool isUnderCursor(Vector3 projectPt, Vector3 projectDir, Matrix matrix)
    {
      // Inverting the full scale-and-world matrix takes the ray into mesh space, where the
      // bounding sphere and triangles are defined.
      Matrix invMatrix = Matrix.Invert(
        Matrix.Scaling(scale, scale, scale)*matrix
        );

      projectPt.TransformCoordinate(invMatrix);
      projectDir.TransformNormal(invMatrix);
      // The inverse scale changes the direction's length, so it is normalized again.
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

        // Which side of the triangle plane the ray origin lies on sets the sign every edge plane
        // must have for a hit.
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



    Material normalMaterial;
    Material hilightedMaterial;

    public void Render(Matrix matrix, bool underCursor)
    {
 			// No override material is passed, so the normal or highlighted material is chosen.
 			Render(matrix, underCursor, new Material(), false);
    }
    public void Render(Matrix matrix, bool underCursor, Material material, bool hasMaterialIn)
		{
			graphicWindow.device.Transform.World = Matrix.Scaling(
        scale, scale, scale)* matrix;
 			// A passed material is ignored while the cone is under the cursor, so the highlight
 			// always takes precedence.
 			if(hasMaterialIn && !underCursor)
			{
				graphicWindow.device.Material = material;
			}
    else if (underCursor)
      graphicWindow.device.Material = hilightedMaterial;
    else
      graphicWindow.device.Material = normalMaterial;

      graphicWindow.device.VertexFormat =
        CustomVertex.PositionNormal.Format;
      graphicWindow.device.SetTexture(0, null); // disable texture
      graphicWindow.device.DrawIndexedUserPrimitives(PrimitiveType.TriangleList,
        0, verts.Length, indices.Length / 3, indices, true, verts);
    }

    public void Dispose()
    {
      triangleList = null;
    }
  }
}
