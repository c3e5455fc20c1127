/*
 * Holds small data types used for geometry and terrain. SurfaceTriangle keeps three corners and,
 * through SetProperties, derives a unit normal, a centroid and a radius, or marks itself invalid
 * when corners coincide or the edges are reported aligned. PhisicalPoint and FullPhisicalPoint
 * carry a sampled height or position together with a normal. The Reference classes each wrap one
 * struct value in a class, so several holders can share and change a single instance.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;

namespace LanlaNor
{
    public class SurfaceTriangle
    {
        public Vector3 vPt0;
        public Vector3 vPt1;
        public Vector3 vPt2;
        public bool isValid = true;
        public Vector3 vNormal;
        public Vector3 vCenterPt;
        public float radius;

        /// <summary>
        /// Fills the derived fields in place and returns early on degenerate input with isValid
        /// false, so those fields stay unset.
        /// </summary>
        public static void SetProperties(SurfaceTriangle triangle)
        {
            // Equal corners give a zero-length edge, so no plane or normal exists.
            if (
                (triangle.vPt0 == triangle.vPt1) ||
                (triangle.vPt0 == triangle.vPt2) ||
                (triangle.vPt1 == triangle.vPt2) 
                )
            {
                triangle.isValid = false;
                return;
            }

            // The cross product of the two edges from vPt0 points along the normal, with its
            // direction set by the winding order vPt0, vPt1, vPt2.
            triangle.vNormal = Vector3.Cross(triangle.vPt1 - triangle.vPt0, triangle.vPt2 - triangle.vPt0);
            // When My3DUtil reports the edges aligned, the triangle becomes invalid and vNormal
            // keeps the raw, unnormalized cross product from above.
            if (My3DUtil.TwoVectorsAlligned(triangle.vPt1 - triangle.vPt0, triangle.vPt2 - triangle.vPt0))
            {
                triangle.isValid = false;
                return;
            }            
            triangle.vNormal.Normalize();
            // Centroid example: corners (0,0,0), (3,0,0) and (0,3,0) give (1,1,0).
            triangle.vCenterPt = (triangle.vPt0 + triangle.vPt1 + triangle.vPt2) * (1f / 3f);
            triangle.radius = My3DUtil.GetObjectRadius(triangle.vCenterPt, new Vector3[] 
            { triangle.vPt0, triangle.vPt1, triangle.vPt2 });

        }

        public SurfaceTriangle()
        {
        }

        /// <summary>
        /// Derived fields are computed only when isValid is passed as true; passing false keeps the
        /// triangle invalid without them.
        /// </summary>
        public SurfaceTriangle(Vector3 vPt0, Vector3 vPt1, Vector3 vPt2, bool isValid)
        {
            this.vPt0 = vPt0;
            this.vPt1 = vPt1;
            this.vPt2 = vPt2;
            this.isValid = isValid;
            if (isValid)
            {
                SetProperties(this);
            }
        }

        /// <summary>
        /// Goes through the constructor, so derived fields are recomputed rather than copied, and
        /// an invalid source stays invalid.
        /// </summary>
        public SurfaceTriangle Clone()
        {
            SurfaceTriangle result = new SurfaceTriangle(vPt0, vPt1, vPt2, isValid);
            return result;
        }
    }

    public class PhisicalPoint
    {
        public TerrainCharacter character;
        /// <summary>
        /// Defaults to NaN when the parameterless constructor is used; NaN compares unequal to
        /// every value, itself included.
        /// </summary>
        public float height = float.NaN;
        public Vector3 normal = Vector3.Empty;

        public PhisicalPoint()
        {
        }
        public PhisicalPoint(float height, Vector3 normal, TerrainCharacter character)
        {
            this.height = height;
            this.normal = normal;
            this.character = character;
        }
    }

    /// <summary>
    /// As a struct it is copied on assignment, unlike the class PhisicalPoint.
    /// </summary>
    public struct FullPhisicalPoint
    {
        public Vector3 position;
        public Vector3 normal;
        public FullPhisicalPoint(Vector3 position, Vector3 normal)
        {
            this.position = position;
            this.normal = normal;
        }
    }

    /// <summary>
    /// Copying a ReferenceMatrix copies only the reference, so every holder sees changes made to
    /// matrix.
    /// </summary>
    public class ReferenceMatrix
    {
        public Matrix matrix;
        public ReferenceMatrix(Matrix matrix)
        {
            this.matrix = matrix;
        }
    }

    public class ReferenceVector3
    {
        public Vector3 v;
        public ReferenceVector3(Vector3 v)
        {
            this.v = v;
        }
    }

    public class ReferenceVector2
    {
        public Vector2 v;
        public ReferenceVector2(Vector2 v)
        {
            this.v = v;
        }
    }

    public class ReferenceFloat
    {
        public float f;
        public ReferenceFloat(float f)
        {
            this.f = f;
        }
    }

    public class ReferencePoint
    {
        public int x;
        public int y;
        public ReferencePoint(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Wraps a System.Drawing RectangleF the same way, so a change to rect through any holder is
    /// seen by all.
    /// </summary>
    public class ReferenceRectangleF
    {
        public RectangleF rect;
        public ReferenceRectangleF(RectangleF rect)
        {
            this.rect = rect;
        }
    }
}
