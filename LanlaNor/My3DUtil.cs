using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    /// <summary>
    /// Shared 3D, naming and control helpers of the engine and the programs built on it.
    /// Angles are in radians. Matrices follow Direct3D: row vectors, v * M, and
    /// Matrix.RotationAxis(axis, a) turns a vector a radians so that Cross(v, v') points along axis.
    /// </summary>
    public static class My3DUtil
    {
        const float Epsilon = 1e-6f;

        #region vectors and angles
        /// <summary>Unit copy of v; Vector3.Empty for a zero vector.</summary>
        public static Vector3 NormalizeVector3(Vector3 v)
        {
            float length = v.Length();
            if (length < Epsilon || float.IsNaN(length))
                return Vector3.Empty;
            return v * (1f / length);
        }

        /// <summary>True when the two vectors are parallel or opposite, or one is zero: their cross product gives no axis.</summary>
        public static bool TwoVectorsAlligned(Vector3 v1, Vector3 v2)
        {
            float l1 = v1.Length();
            float l2 = v2.Length();
            if (l1 < Epsilon || l2 < Epsilon)
                return true;
            return Vector3.Cross(v1, v2).Length() / (l1 * l2) < 1e-5f;
        }

        /// <summary>The normalized cross product v1 x v2; Vector3.Empty when the two are aligned.</summary>
        public static Vector3 GetUnitVectorFromTwoVectorsByMultyPlying(Vector3 v1, Vector3 v2)
        {
            if (TwoVectorsAlligned(v1, v2))
                return Vector3.Empty;
            return NormalizeVector3(Vector3.Cross(v1, v2));
        }

        /// <summary>Unsigned angle between the two vectors, 0..pi; 0 when one is zero.</summary>
        public static float GetAngleBetweenTwoVectors(Vector3 v1, Vector3 v2)
        {
            Vector3 n1 = NormalizeVector3(v1);
            Vector3 n2 = NormalizeVector3(v2);
            if (n1 == Vector3.Empty || n2 == Vector3.Empty)
                return 0f;
            float cos = Vector3.Dot(n1, n2);
            if (cos > 1f) cos = 1f;
            if (cos < -1f) cos = -1f;
            return (float)Math.Acos(cos);
        }

        /// <summary>
        /// Angle that turns v1 onto v2 about axis: Matrix.RotationAxis(axis, angle) brings v1 toward v2.
        /// It is negative when Cross(v1, v2) points against axis. An empty axis gives the unsigned angle.
        /// </summary>
        public static float GetAngleBetweenTwoVectors(Vector3 v1, Vector3 v2, Vector3 axis)
        {
            return GetAngleBetweenTwoVectors(v1, v2, axis, true);
        }

        /// <summary>As the 3-argument form; signedByAxis false always gives the unsigned angle.</summary>
        public static float GetAngleBetweenTwoVectors(Vector3 v1, Vector3 v2, Vector3 axis, bool signedByAxis)
        {
            float angle = GetAngleBetweenTwoVectors(v1, v2);
            if (signedByAxis && axis != Vector3.Empty && Vector3.Dot(Vector3.Cross(v1, v2), axis) < 0)
                angle = -angle;
            return angle;
        }

        /// <summary>
        /// Angle about axis from target to v, both seen in the plane normal to axis (the caller turns
        /// by its negative to line v up with target). False when either lies along axis, or the angle
        /// is larger than maxAngle (NaN: no limit).
        /// </summary>
        public static bool GetVectorAlignmentAngle(Vector3 v, Vector3 target, Vector3 axis, float maxAngle, out float angle)
        {
            angle = 0f;
            Vector3 n = NormalizeVector3(axis);
            if (n == Vector3.Empty)
                return false;
            Vector3 vp = v - Vector3.Dot(v, n) * n;
            Vector3 tp = target - Vector3.Dot(target, n) * n;
            if (vp.Length() < Epsilon || tp.Length() < Epsilon)
                return false;
            angle = GetAngleBetweenTwoVectors(tp, vp, n);
            if (!float.IsNaN(maxAngle) && Math.Abs(angle) > maxAngle)
                return false;
            return true;
        }

        /// <summary>Polar angle of the point (x, y): 0 along +x, pi/2 along +y. Range -pi..pi.</summary>
        public static float GetPositionAngleByTwoAxisValues(float x, float y)
        {
            return GetPositionAngleByTwoAxisValues(x, y, false);
        }

        /// <summary>As the 2-argument form; positiveRange gives 0..2pi instead of -pi..pi.</summary>
        public static float GetPositionAngleByTwoAxisValues(float x, float y, bool positiveRange)
        {
            float angle = (float)Math.Atan2(y, x);
            if (positiveRange)
                angle = ClampAngle0To360(angle);
            return angle;
        }

        /// <summary>Wraps an angle into -pi..pi.</summary>
        public static float ClampAngle(float angle)
        {
            float twoPi = (float)(2 * Math.PI);
            angle = (float)Math.IEEERemainder(angle, twoPi);
            if (angle <= -Math.PI)
                angle += twoPi;
            return angle;
        }

        /// <summary>Wraps an angle into 0..2pi (the full turn, "360").</summary>
        public static float ClampAngle0To360(float angle)
        {
            float twoPi = (float)(2 * Math.PI);
            angle = angle % twoPi;
            if (angle < 0)
                angle += twoPi;
            if (angle >= twoPi)
                angle -= twoPi;
            return angle;
        }

        /// <summary>v turned by angle about axis (through the origin).</summary>
        public static Vector3 GetNewVectorBySpinAVectorArounAnotherVector(Vector3 v, Vector3 axis, float angle)
        {
            if (axis == Vector3.Empty)
                return v;
            return Vector3.TransformNormal(v, Matrix.RotationAxis(axis, angle));
        }

        /// <summary>Largest distance from center to the points.</summary>
        public static float GetObjectRadius(Vector3 center, Vector3[] points)
        {
            float radius = 0f;
            foreach (Vector3 pt in points)
                radius = Math.Max(radius, (pt - center).Length());
            return radius;
        }

        /// <summary>True when a and b are closer than a thousandth of objectRadius.</summary>
        public static bool IsTwoVectorsIdentical(Vector3 a, Vector3 b, float objectRadius)
        {
            return (a - b).Length() <= Math.Max(objectRadius, Epsilon) * 0.001f;
        }
        #endregion

        #region matrices
        /// <summary>
        /// m turned by angle about axis through m's own origin (translation kept). isLocalAxis: the axis is
        /// in m's own space (RotationAxis * m); otherwise it is in the space m is placed in.
        /// </summary>
        public static Matrix GetRotatedMatrix(Matrix m, Vector3 axis, bool isLocalAxis, float angle)
        {
            if (axis == Vector3.Empty || angle == 0f || float.IsNaN(angle))
                return m;
            Matrix rotation = Matrix.RotationAxis(axis, angle);
            if (isLocalAxis)
                return rotation * m;
            Vector3 translation = new Vector3(m.M41, m.M42, m.M43);
            m.M41 = 0; m.M42 = 0; m.M43 = 0;
            Matrix result = m * rotation;
            result.M41 = translation.X; result.M42 = translation.Y; result.M43 = translation.Z;
            return result;
        }

        /// <summary>m turned by angle about axis through point; axis and point are in m's own space.</summary>
        public static Matrix GetNewMatrixAfterSpinningArounAnVectorByAnAngleAtOnePoint(Vector3 axis, float angle, Matrix m, Vector3 point)
        {
            if (axis == Vector3.Empty)
                return m;
            return Matrix.Translation(-point) * Matrix.RotationAxis(axis, angle) * Matrix.Translation(point) * m;
        }

        /// <summary>m turned (in the space it is placed in, about its origin) by the turn that brings oldDir onto newDir.</summary>
        public static Matrix GetNewMatrixAfterOldVectorSpinned(Vector3 oldDir, Vector3 newDir, Matrix m)
        {
            Vector3 axis = GetUnitVectorFromTwoVectorsByMultyPlying(oldDir, newDir);
            if (axis == Vector3.Empty)
            {
                if (Vector3.Dot(oldDir, newDir) >= 0)
                    return m;
                axis = GetUnitVectorFromTwoVectorsByMultyPlying(oldDir, new Vector3(0, 1, 0));
                if (axis == Vector3.Empty)
                    axis = GetUnitVectorFromTwoVectorsByMultyPlying(oldDir, new Vector3(1, 0, 0));
                return GetRotatedMatrix(m, axis, false, (float)Math.PI);
            }
            return GetRotatedMatrix(m, axis, false, GetAngleBetweenTwoVectors(oldDir, newDir));
        }

        /// <summary>
        /// m after turns about its own axes, in order: roll1 about Z (the nose), swing about Y, pitch1 about X,
        /// roll2 about Z, pitch2 about X.
        /// </summary>
        public static Matrix GetNewMatrixAfterMatrixRotations(Matrix m, float roll1, float swing, float pitch1, float roll2, float pitch2)
        {
            return Matrix.RotationX(pitch2) * Matrix.RotationZ(roll2) * Matrix.RotationX(pitch1) * Matrix.RotationY(swing) * Matrix.RotationZ(roll1) * m;
        }

        /// <summary>Rows scaled to unit length, translation kept.</summary>
        public static Matrix NormalizeMatrix(Matrix m)
        {
            Vector3 x = NormalizeVector3(new Vector3(m.M11, m.M12, m.M13));
            Vector3 y = NormalizeVector3(new Vector3(m.M21, m.M22, m.M23));
            Vector3 z = NormalizeVector3(new Vector3(m.M31, m.M32, m.M33));
            return BuildMatrix(x, y, z, new Vector3(m.M41, m.M42, m.M43));
        }

        /// <summary>
        /// Makes the three axes perpendicular again (X kept, Y then Z straightened) with their lengths and
        /// handedness kept, so rounding drift does not skew a frame.
        /// </summary>
        public static Matrix RegulateMatrix(Matrix m)
        {
            Vector3 x = new Vector3(m.M11, m.M12, m.M13);
            Vector3 y = new Vector3(m.M21, m.M22, m.M23);
            Vector3 z = new Vector3(m.M31, m.M32, m.M33);
            float lx = x.Length(), ly = y.Length(), lz = z.Length();
            if (lx < Epsilon || ly < Epsilon || lz < Epsilon)
                return m;
            bool leftHanded = IsMatrixLeftHanded(m);
            Vector3 nx = x * (1f / lx);
            Vector3 ny = NormalizeVector3(y - Vector3.Dot(y, nx) * nx);
            if (ny == Vector3.Empty)
                return m;
            Vector3 nz = Vector3.Cross(nx, ny);
            if (!leftHanded)
                nz = -nz;
            return BuildMatrix(nx * lx, ny * ly, nz * lz, new Vector3(m.M41, m.M42, m.M43));
        }

        /// <summary>
        /// True when the 3x3 part keeps Direct3D's own (left-handed) orientation: Cross(X, Y) points along Z,
        /// as in the identity. A mirrored matrix gives false.
        /// </summary>
        public static bool IsMatrixLeftHanded(Matrix m)
        {
            Vector3 x = new Vector3(m.M11, m.M12, m.M13);
            Vector3 y = new Vector3(m.M21, m.M22, m.M23);
            Vector3 z = new Vector3(m.M31, m.M32, m.M33);
            return Vector3.Dot(Vector3.Cross(x, y), z) >= 0f;
        }

        /// <summary>
        /// True when the two matrices place things alike: axes within 0.001 and origins within a thousandth
        /// of objectRadius.
        /// </summary>
        public static bool IsTwoMatricesIdentical(Matrix a, Matrix b, float objectRadius)
        {
            float[] ea = { a.M11, a.M12, a.M13, a.M21, a.M22, a.M23, a.M31, a.M32, a.M33 };
            float[] eb = { b.M11, b.M12, b.M13, b.M21, b.M22, b.M23, b.M31, b.M32, b.M33 };
            for (int i = 0; i < ea.Length; i++)
            {
                if (Math.Abs(ea[i] - eb[i]) > 0.001f * Math.Max(1f, Math.Abs(ea[i])))
                    return false;
            }
            return IsTwoVectorsIdentical(new Vector3(a.M41, a.M42, a.M43), new Vector3(b.M41, b.M42, b.M43), objectRadius);
        }

        /// <summary>
        /// Blend of two placements: the rotations are slerped, the origins moved in a line. withScale: the
        /// matrices may carry scale (and a mirror), which is taken out, blended and put back; otherwise the
        /// axes are taken as unit length.
        /// </summary>
        public static Matrix InterpulateBetween2Matrices(Matrix m1, Matrix m2, float weight, bool withScale)
        {
            Vector3 s1, s2, t1, t2;
            Quaternion q1 = DecomposeMatrix(m1, withScale, out s1, out t1);
            Quaternion q2 = DecomposeMatrix(m2, withScale, out s2, out t2);
            if (q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z + q1.W * q2.W < 0)
                q2 = new Quaternion(-q2.X, -q2.Y, -q2.Z, -q2.W);
            Quaternion q = Quaternion.Slerp(q1, q2, weight);
            Matrix result = Matrix.RotationQuaternion(q);
            if (withScale)
                result = Matrix.Scaling(s1 + (s2 - s1) * weight) * result;
            Vector3 t = t1 + (t2 - t1) * weight;
            result.M41 = t.X; result.M42 = t.Y; result.M43 = t.Z;
            return result;
        }

        static Quaternion DecomposeMatrix(Matrix m, bool withScale, out Vector3 scale, out Vector3 translation)
        {
            translation = new Vector3(m.M41, m.M42, m.M43);
            Vector3 x = new Vector3(m.M11, m.M12, m.M13);
            Vector3 y = new Vector3(m.M21, m.M22, m.M23);
            Vector3 z = new Vector3(m.M31, m.M32, m.M33);
            scale = new Vector3(1, 1, 1);
            if (withScale)
            {
                scale = new Vector3(x.Length(), y.Length(), z.Length());
                if (!IsMatrixLeftHanded(m))
                    scale.X = -scale.X;
            }
            Matrix rotation = BuildMatrix(
                NormalizeVector3(withScale && scale.X < 0 ? -x : x), NormalizeVector3(y), NormalizeVector3(z), Vector3.Empty);
            Quaternion q = Quaternion.RotationMatrix(rotation);
            q.Normalize();
            return q;
        }

        static Matrix BuildMatrix(Vector3 x, Vector3 y, Vector3 z, Vector3 t)
        {
            Matrix m = Matrix.Identity;
            m.M11 = x.X; m.M12 = x.Y; m.M13 = x.Z;
            m.M21 = y.X; m.M22 = y.Y; m.M23 = y.Z;
            m.M31 = z.X; m.M32 = z.Y; m.M33 = z.Z;
            m.M41 = t.X; m.M42 = t.Y; m.M43 = t.Z;
            return m;
        }

        /// <summary>A rotation whose X axis is dir; Y and Z are perpendicular, Y as near world up as can be.</summary>
        public static Matrix BuildMatrixFromXAxis(Vector3 dir)
        {
            Vector3 x = NormalizeVector3(dir);
            if (x == Vector3.Empty)
                return Matrix.Identity;
            Vector3 z = GetUnitVectorFromTwoVectorsByMultyPlying(x, new Vector3(0, 1, 0));
            if (z == Vector3.Empty)
                z = GetUnitVectorFromTwoVectorsByMultyPlying(x, new Vector3(0, 0, 1));
            Vector3 y = Vector3.Cross(z, x);
            return BuildMatrix(x, y, z, Vector3.Empty);
        }

        /// <summary>A rotation whose Z axis points along dir (as a light's arrow), Y as near world up as can be.</summary>
        public static Matrix CreateDirectionalMatrix(Vector3 dir)
        {
            Vector3 z = NormalizeVector3(dir);
            if (z == Vector3.Empty)
                return Matrix.Identity;
            Vector3 x = GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), z);
            if (x == Vector3.Empty)
                x = GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 0, 1), z);
            Vector3 y = Vector3.Cross(z, x);
            return BuildMatrix(x, y, z, Vector3.Empty);
        }

        /// <summary>Axis (unit) and angle of a rotation quaternion; the axis is left as given for no rotation.</summary>
        public static void QuaternionToAxisAngle(Quaternion q, ref Vector3 axis, ref float angle)
        {
            float length = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            if (length < Epsilon)
            {
                angle = 0;
                return;
            }
            float w = q.W / length;
            if (w > 1f) w = 1f;
            if (w < -1f) w = -1f;
            angle = 2f * (float)Math.Acos(w);
            Vector3 v = NormalizeVector3(new Vector3(q.X, q.Y, q.Z));
            if (v != Vector3.Empty)
                axis = v;
        }

        /// <summary>
        /// Angles for m = RotationZ(z) * RotationY(y) * RotationX(x), that is rotate elements written X, Y, Z
        /// in a column-vector file. useReference picks, of the two answers, the one nearer the reference angles.
        /// </summary>
        public static void GetMatrixRotationRepresentationXYZ(Matrix m, float referenceX, float referenceY, float referenceZ,
            bool useReference, out float angleX, out float angleY, out float angleZ)
        {
            m = NormalizeMatrix(m);
            float s = Math.Max(-1f, Math.Min(1f, m.M31));
            angleY = (float)Math.Asin(s);
            if (Math.Abs(s) > 0.99999f)
            {
                angleX = 0;
                angleZ = (float)Math.Atan2(m.M12, m.M22);
            }
            else
            {
                angleX = (float)Math.Atan2(-m.M32, m.M33);
                angleZ = (float)Math.Atan2(-m.M21, m.M11);
            }
            PickNearerEulerSolution(referenceX, referenceY, referenceZ, useReference, ref angleX, ref angleY, ref angleZ);
        }

        /// <summary>
        /// Angles for m = RotationX(x) * RotationY(y) * RotationZ(z), that is rotate elements written Z, Y, X
        /// in a column-vector file. useReference as in the XYZ form.
        /// </summary>
        public static void GetMatrixRotationRepresentationZYX(Matrix m, float referenceX, float referenceY, float referenceZ,
            bool useReference, out float angleX, out float angleY, out float angleZ)
        {
            m = NormalizeMatrix(m);
            float s = Math.Max(-1f, Math.Min(1f, -m.M13));
            angleY = (float)Math.Asin(s);
            if (Math.Abs(s) > 0.99999f)
            {
                angleX = 0;
                angleZ = (float)Math.Atan2(-m.M21, m.M22);
            }
            else
            {
                angleX = (float)Math.Atan2(m.M23, m.M33);
                angleZ = (float)Math.Atan2(m.M12, m.M11);
            }
            PickNearerEulerSolution(referenceX, referenceY, referenceZ, useReference, ref angleX, ref angleY, ref angleZ);
        }

        static void PickNearerEulerSolution(float rx, float ry, float rz, bool useReference, ref float x, ref float y, ref float z)
        {
            if (!useReference)
                return;
            float x2 = ClampAngle(x + (float)Math.PI), y2 = ClampAngle((float)Math.PI - y), z2 = ClampAngle(z + (float)Math.PI);
            float d1 = Math.Abs(ClampAngle(x - rx)) + Math.Abs(ClampAngle(y - ry)) + Math.Abs(ClampAngle(z - rz));
            float d2 = Math.Abs(ClampAngle(x2 - rx)) + Math.Abs(ClampAngle(y2 - ry)) + Math.Abs(ClampAngle(z2 - rz));
            if (d2 < d1)
            {
                x = x2; y = y2; z = z2;
            }
            x = rx + ClampAngle(x - rx);
            y = ry + ClampAngle(y - ry);
            z = rz + ClampAngle(z - rz);
        }
        #endregion

        #region object placement (yaw/pitch/roll and axes)
        /// <summary>
        /// World point of a point given in an object's space, the object placed at position and turned by
        /// yAngle about Y, pitch xAngle about X and roll zAngle about Z (Matrix.RotationYawPitchRoll).
        /// </summary>
        public static Vector3 GetAbsoluteVector(Vector3 relative, Vector3 position, float yAngle, float zAngle, float xAngle)
        {
            return Vector3.TransformCoordinate(relative, Matrix.RotationYawPitchRoll(yAngle, xAngle, zAngle)) + position;
        }

        /// <summary>World point of a point given in the space of the axes xAxis, yAxis, zAxis placed at origin.</summary>
        public static Vector3 GetAbsoluteVector(Vector3 relative, Vector3 origin, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            return origin + relative.X * xAxis + relative.Y * yAxis + relative.Z * zAxis;
        }

        /// <summary>World point of a point given in the space of matrix.</summary>
        public static Vector3 GetAbsoluteVector(Vector3 relative, Matrix matrix)
        {
            return Vector3.TransformCoordinate(relative, matrix);
        }

        /// <summary>The reverse of GetAbsoluteVector for a direction: v seen in the space turned by the three angles.</summary>
        public static Vector3 GetRelatedVector(Vector3 v, float yAngle, float zAngle, float xAngle)
        {
            return Vector3.TransformNormal(v, Matrix.Invert(Matrix.RotationYawPitchRoll(yAngle, xAngle, zAngle)));
        }

        /// <summary>v in the space of the three (unit, perpendicular) axes: its components along each.</summary>
        public static Vector3 GetRelatedVector(Vector3 v, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            return new Vector3(Vector3.Dot(v, xAxis), Vector3.Dot(v, yAxis), Vector3.Dot(v, zAxis));
        }

        /// <summary>
        /// The turn about the line (pivot, spinAxis) that puts point on the plane through anchor with normal
        /// planeNormal; of the two, the smaller one. False when the circle of radius (point to axis) never meets
        /// the plane.
        /// </summary>
        public static bool GetBindingSpinAngle(Vector3 anchor, Vector3 planeNormal, Vector3 pivot, Vector3 point,
            Vector3 spinAxis, float radius, out float spinAngle)
        {
            spinAngle = 0f;
            Vector3 a = NormalizeVector3(spinAxis);
            Vector3 n = NormalizeVector3(planeNormal);
            if (a == Vector3.Empty || n == Vector3.Empty)
                return false;
            Vector3 r = point - pivot;
            Vector3 along = Vector3.Dot(r, a) * a;
            Vector3 u = r - along;
            if (u.Length() < Epsilon)
                return false;
            Vector3 w = Vector3.Cross(a, u);
            float k = Vector3.Dot(pivot + along - anchor, n);
            float A = Vector3.Dot(u, n);
            float B = Vector3.Dot(w, n);
            float R = (float)Math.Sqrt(A * A + B * B);
            if (R < Epsilon || Math.Abs(k) > R)
                return false;
            float phi = (float)Math.Atan2(B, A);
            float delta = (float)Math.Acos(-k / R);
            float t1 = ClampAngle(phi + delta);
            float t2 = ClampAngle(phi - delta);
            spinAngle = Math.Abs(t1) < Math.Abs(t2) ? t1 : t2;
            return true;
        }

        /// <summary>km/h to cm/s.</summary>
        public static float KMPH2CMPS(float kmph)
        {
            return kmph * 100000f / 3600f;
        }
        #endregion

        #region lines, planes, spheres and triangles
        /// <summary>
        /// True when the line through pt along dir passes within radius of center, in front of pt
        /// (maxDistance > 0: and no farther than maxDistance from it).
        /// </summary>
        public static bool IsProjectionLineGoesThroughObject(float maxDistance, Vector3 center, float radius, Vector3 pt, Vector3 dir)
        {
            Vector3 d = NormalizeVector3(dir);
            if (d == Vector3.Empty)
                return false;
            Vector3 toCenter = center - pt;
            float t = Vector3.Dot(toCenter, d);
            if (t < -radius)
                return false;
            if (maxDistance > 0 && t - radius > maxDistance)
                return false;
            float distSq = toCenter.LengthSq() - t * t;
            return distSq <= radius * radius;
        }

        /// <summary>Where the line through pt along dir meets the plane (planePt, planeNormal); false when parallel.</summary>
        public static bool GetLineIntersectionPointOnPlane(Vector3 pt, Vector3 dir, Vector3 planePt, Vector3 planeNormal, out Vector3 intersection)
        {
            intersection = Vector3.Empty;
            float denominator = Vector3.Dot(dir, planeNormal);
            if (Math.Abs(denominator) < Epsilon)
                return false;
            float t = Vector3.Dot(planePt - pt, planeNormal) / denominator;
            intersection = pt + t * dir;
            return true;
        }

        /// <summary>Real roots of a*k*k + b*k + c = 0, k1 &lt;= k2 for a &gt; 0; false when there is none.</summary>
        public static bool SqareSolution(float a, float b, float c, out float k1, out float k2)
        {
            k1 = k2 = 0f;
            if (Math.Abs(a) < Epsilon)
            {
                if (Math.Abs(b) < Epsilon)
                    return false;
                k1 = k2 = -c / b;
                return true;
            }
            float discriminant = b * b - 4 * a * c;
            if (discriminant < 0)
                return false;
            float root = (float)Math.Sqrt(discriminant);
            k1 = (-b - root) / (2 * a);
            k2 = (-b + root) / (2 * a);
            return true;
        }

        /// <summary>Where the line through pt along dir meets the sphere; first is the one reached first along dir.</summary>
        public static bool FindSpereInterSectionPoint(Vector3 pt, Vector3 dir, Vector3 center, float radius, out Vector3 first, out Vector3 second)
        {
            first = second = Vector3.Empty;
            Vector3 p = pt - center;
            float k1, k2;
            if (!SqareSolution(Vector3.Dot(dir, dir), 2 * Vector3.Dot(p, dir), Vector3.Dot(p, p) - radius * radius, out k1, out k2))
                return false;
            first = pt + k1 * dir;
            second = pt + k2 * dir;
            return true;
        }

        /// <summary>True when the line through pt along dir crosses the triangle (edges included).</summary>
        public static bool IsSurfaceTriangleUnderProjection(Vector3 pt, Vector3 dir, SurfaceTriangle triangle)
        {
            if (!triangle.isValid)
                return false;
            Vector3 hit = GetSurfaceTriangleProjectionPoint(pt, dir, triangle);
            if (float.IsNaN(hit.X))
                return false;
            Vector3 n = Vector3.Cross(triangle.vPt1 - triangle.vPt0, triangle.vPt2 - triangle.vPt0);
            float tolerance = -1e-4f * n.LengthSq();
            return Vector3.Dot(Vector3.Cross(triangle.vPt1 - triangle.vPt0, hit - triangle.vPt0), n) >= tolerance
                && Vector3.Dot(Vector3.Cross(triangle.vPt2 - triangle.vPt1, hit - triangle.vPt1), n) >= tolerance
                && Vector3.Dot(Vector3.Cross(triangle.vPt0 - triangle.vPt2, hit - triangle.vPt2), n) >= tolerance;
        }

        /// <summary>Where the line through pt along dir meets the triangle's plane; NaN components when parallel.</summary>
        public static Vector3 GetSurfaceTriangleProjectionPoint(Vector3 pt, Vector3 dir, SurfaceTriangle triangle)
        {
            Vector3 normal = Vector3.Cross(triangle.vPt1 - triangle.vPt0, triangle.vPt2 - triangle.vPt0);
            Vector3 hit;
            if (!GetLineIntersectionPointOnPlane(pt, dir, triangle.vPt0, normal, out hit))
                return new Vector3(float.NaN, float.NaN, float.NaN);
            return hit;
        }

        /// <summary>True when p lies in the 2D triangle a, b, c (edges included), whatever its winding.</summary>
        public static bool IsTriangleContainsPoint(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
            float d2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
            float d3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
            bool hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNegative && hasPositive);
        }

        /// <summary>Tangent (along u) and bitangent (along v) of a textured triangle.</summary>
        public static void ComputeTextureTangent(Vector3 p0, Vector3 p1, Vector3 p2,
            float u0, float u1, float u2, float v0, float v1, float v2, out Vector3 tangent, out Vector3 bitangent)
        {
            Vector3 e1 = p1 - p0;
            Vector3 e2 = p2 - p0;
            float du1 = u1 - u0, du2 = u2 - u0, dv1 = v1 - v0, dv2 = v2 - v0;
            float det = du1 * dv2 - du2 * dv1;
            if (Math.Abs(det) < 1e-12f)
            {
                tangent = NormalizeVector3(e1);
                bitangent = NormalizeVector3(Vector3.Cross(Vector3.Cross(e1, e2), e1));
                return;
            }
            float r = 1f / det;
            tangent = (e1 * dv2 - e2 * dv1) * r;
            bitangent = (e2 * du1 - e1 * du2) * r;
        }

        /// <summary>
        /// The mesh's triangles with their positions. tempMesh is a position+normal copy of mesh (the caller
        /// disposes it); vertices are its vertices.
        /// </summary>
        public static SurfaceTriangle[] GetPositionNormalMeshTriangleList(Mesh mesh, out Mesh tempMesh, out CustomVertex.PositionNormal[] vertices)
        {
            tempMesh = mesh.Clone(mesh.Options.Value, CustomVertex.PositionNormal.Format, mesh.Device);
            vertices = (CustomVertex.PositionNormal[])tempMesh.LockVertexBuffer(typeof(CustomVertex.PositionNormal), LockFlags.None, tempMesh.NumberVertices);
            tempMesh.UnlockVertexBuffer();
            int numberFaces = tempMesh.NumberFaces;
            int[] indices = new int[numberFaces * 3];
            if ((tempMesh.Options.Value & MeshFlags.Use32Bit) != 0)
            {
                int[] source = (int[])tempMesh.LockIndexBuffer(typeof(int), LockFlags.None, numberFaces * 3);
                Array.Copy(source, indices, indices.Length);
            }
            else
            {
                short[] source = (short[])tempMesh.LockIndexBuffer(typeof(short), LockFlags.None, numberFaces * 3);
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = (ushort)source[i];
            }
            tempMesh.UnlockIndexBuffer();
            SurfaceTriangle[] triangles = new SurfaceTriangle[numberFaces];
            for (int i = 0; i < numberFaces; i++)
            {
                triangles[i] = new SurfaceTriangle(vertices[indices[3 * i]].Position, vertices[indices[3 * i + 1]].Position,
                    vertices[indices[3 * i + 2]].Position, true);
            }
            return triangles;
        }

        /// <summary>
        /// World length that screenOffset pixels span at worldPt's depth in the window's current view, the
        /// half size of a gismo drawn there at a fixed screen size.
        /// </summary>
        public static float GetGismoWroldSpaceHalfSizeStatic(AbstractGraphicWindow graphicWindow, Vector3 worldPt, Vector2 screenOffset)
        {
            AbstractGraphicWindow.PresentTarget target = graphicWindow.currentPresentTargetInternal != null
                ? graphicWindow.currentPresentTargetInternal : graphicWindow.defaultPresentTarget;
            if (target == null || target.cursorClerk == null)
                return screenOffset.Length();
            float pixelsPerUnit = target.cursorClerk.GetScrSizeFromWorldSize(worldPt, 1f);
            if (pixelsPerUnit <= 0 || float.IsNaN(pixelsPerUnit) || float.IsInfinity(pixelsPerUnit))
                return screenOffset.Length();
            return screenOffset.Length() / pixelsPerUnit;
        }
        #endregion

        #region curves and timing
        /// <summary>
        /// Reshapes a linear fraction 0..1 of a step into eased progress (still 0 at 0 and 1 at 1) by the
        /// step's softing settings.
        /// </summary>
        public static float GetSoftedElapseTime(float elapseTime, BaseStep step)
        {
            return GetSoftedElapseTime(elapseTime, step.softingStart, step.softingFinish, step.smothStart, step.smothFinish,
                step.softTf, step.softTfm, step.softTr, step.softTrm);
        }

        /// <summary>
        /// Eased progress for a linear fraction t. The speed rises linearly from 0 over the start part and
        /// falls to 0 over the finish part, and is even between. A softing start lasts tf of the time; a
        /// smooth (only) start lasts tf - tfm, a short blend; neither: no easing. Likewise tr/trm at the finish.
        /// Outside 0..1 t is returned as it is.
        /// </summary>
        public static float GetSoftedElapseTime(float t, bool softingStart, bool softingFinish, bool smothStart, bool smothFinish,
            float tf, float tfm, float tr, float trm)
        {
            if (float.IsNaN(t) || t <= 0f || t >= 1f)
                return t;
            float a = softingStart ? tf : (smothStart ? tf - tfm : 0f);
            float b = softingFinish ? tr : (smothFinish ? tr - trm : 0f);
            a = Math.Max(0f, a);
            b = Math.Max(0f, b);
            if (a + b > 1f)
            {
                float scale = 1f / (a + b);
                a *= scale;
                b *= scale;
            }
            if (a + b <= 0f)
                return t;
            float vmax = 1f / (1f - (a + b) / 2f);
            if (t < a)
                return vmax * t * t / (2f * a);
            if (t > 1f - b)
                return 1f - vmax * (1f - t) * (1f - t) / (2f * b);
            return vmax * (a / 2f + (t - a));
        }

        /// <summary>
        /// Value on the cubic Bezier from p1 to p2 with control points c1 (p1's out tangent) and c2 (p2's in
        /// tangent), all as (time, value), at the time fraction of the way from p1.X to p2.X.
        /// </summary>
        public static float InterpolateFloatBEZIER(Vector2 p1, Vector2 p2, Vector2 c1, Vector2 c2, float fraction)
        {
            float time = p1.X + (p2.X - p1.X) * fraction;
            float lo = 0f, hi = 1f, s = fraction;
            for (int i = 0; i < 40; i++)
            {
                s = (lo + hi) / 2f;
                float x = Bezier(p1.X, c1.X, c2.X, p2.X, s);
                if ((x < time) == (p2.X >= p1.X))
                    lo = s;
                else
                    hi = s;
            }
            return Bezier(p1.Y, c1.Y, c2.Y, p2.Y, s);
        }

        static float Bezier(float a, float b, float c, float d, float s)
        {
            float r = 1f - s;
            return r * r * r * a + 3 * r * r * s * b + 3 * r * s * s * c + s * s * s * d;
        }

        /// <summary>Value on the Hermite curve from p1 to p2 (time, value) with tangents t1, t2 (their Y) at fraction s.</summary>
        public static float InterpolateFloatHERMITE(Vector2 p1, Vector2 p2, Vector2 t1, Vector2 t2, float s)
        {
            float s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * p1.Y + (s3 - 2 * s2 + s) * t1.Y + (-2 * s3 + 3 * s2) * p2.Y + (s3 - s2) * t2.Y;
        }
        #endregion

        #region numbers and text
        /// <summary>A read or parsed float made safe to use: NaN and infinities become 0, and so do tiny values.</summary>
        public static float CorrectFloatValue(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) < 1e-30f)
                return 0f;
            return value;
        }

        /// <summary>As CorrectFloatValue, for a double.</summary>
        public static double CorrectDoubleValue(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) < 1e-300)
                return 0.0;
            return value;
        }

        /// <summary>The value with up to three decimals, trailing zeros dropped.</summary>
        public static string GetFloatString(float value)
        {
            return value.ToString("0.###");
        }

        /// <summary>The value with up to decimals decimals, trailing zeros (and a bare point) dropped.</summary>
        public static string GetTrimedFloatString(float value, int decimals)
        {
            string s = value.ToString("F" + decimals);
            string separator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            if (s.Contains(separator))
            {
                s = s.TrimEnd('0');
                if (s.EndsWith(separator))
                    s = s.Substring(0, s.Length - separator.Length);
            }
            if (s == "-0")
                s = "0";
            return s;
        }

        /// <summary>name when the list does not hold it, else name_1, name_2, ... the first one free.</summary>
        public static string GetUniqueName(ArrayList existingNames, string name)
        {
            if (existingNames == null || !existingNames.Contains(name))
                return name;
            int i = 1;
            while (existingNames.Contains(name + "_" + i))
                i++;
            return name + "_" + i;
        }

        /// <summary>GetUniqueName of the name without white space.</summary>
        public static string GetUniqueNoWhiteSpaceName(string name, ArrayList existingNames)
        {
            return GetUniqueName(existingNames, RemoveWhiteSpaceInName(name));
        }

        /// <summary>
        /// A new name from name: a trailing number is counted up ("Walk_2" gives "Walk_3"), else "_1" is
        /// added ("Walk" gives "Walk_1").
        /// </summary>
        public static string CreateUniqueName(string name)
        {
            int end = name.Length;
            int start = end;
            while (start > 0 && char.IsDigit(name[start - 1]))
                start--;
            if (start < end && start > 0 && name[start - 1] == '_')
            {
                long number;
                if (long.TryParse(name.Substring(start), out number))
                    return name.Substring(0, start) + (number + 1);
            }
            return name + "_1";
        }

        /// <summary>The name without white space characters.</summary>
        public static string RemoveWhiteSpaceInName(string name)
        {
            if (name == null)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The name with only letters, digits and '_' left, as model formats take for names.</summary>
        public static string RemoveInvalidTextCharactersInName(string name)
        {
            if (name == null)
                return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each name cut to at most maxLength characters, kept unique (a cut name that repeats gets a number
        /// at its end), in the same order.
        /// </summary>
        public static ArrayList SortNamesToRangeNUnique(int maxLength, ArrayList names)
        {
            ArrayList result = new ArrayList();
            foreach (string name in names)
            {
                string cut = name.Length > maxLength ? name.Substring(0, maxLength) : name;
                int i = 1;
                string candidate = cut;
                while (ContainsIgnoreCase(result, candidate))
                {
                    string suffix = i.ToString();
                    candidate = (cut.Length + suffix.Length > maxLength ? cut.Substring(0, Math.Max(0, maxLength - suffix.Length)) : cut) + suffix;
                    i++;
                }
                result.Add(candidate);
            }
            return result;
        }

        static bool ContainsIgnoreCase(ArrayList names, string name)
        {
            foreach (object o in names)
            {
                if (o is string && string.Compare((string)o, name, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>Splits "body.ext" into "body" and ".ext" (empty when there is no extension).</summary>
        public static void GetFileBodyAndFileExtensionFromFileName(string fileName, out string fileBody, out string fileExtension)
        {
            int dot = fileName.LastIndexOf('.');
            int slash = Math.Max(fileName.LastIndexOf('\\'), fileName.LastIndexOf('/'));
            if (dot < 0 || dot < slash)
            {
                fileBody = fileName;
                fileExtension = string.Empty;
            }
            else
            {
                fileBody = fileName.Substring(0, dot);
                fileExtension = fileName.Substring(dot);
            }
        }

        /// <summary>
        /// fileName when no existing name matches it (case ignored) or it is exceptionFileName, else
        /// body_1.ext, body_2.ext, ... the first one free.
        /// </summary>
        public static string GetUniqueFileName(string fileName, ArrayList existingFileNames, string exceptionFileName)
        {
            if (exceptionFileName != null && string.Compare(fileName, exceptionFileName, true) == 0)
                return fileName;
            if (existingFileNames == null || !ContainsIgnoreCase(existingFileNames, fileName))
                return fileName;
            string body, extension;
            GetFileBodyAndFileExtensionFromFileName(fileName, out body, out extension);
            int i = 1;
            string candidate;
            do
            {
                candidate = body + "_" + i + extension;
                i++;
            }
            while (ContainsIgnoreCase(existingFileNames, candidate)
                && (exceptionFileName == null || string.Compare(candidate, exceptionFileName, true) != 0));
            return candidate;
        }

        /// <summary>The power of two nearest to size (at least 1).</summary>
        public static int GetBestTextureSize(int size)
        {
            int lower = 1;
            while (lower * 2 <= size)
                lower *= 2;
            int upper = lower * 2;
            return (size - lower <= upper - size) ? lower : upper;
        }
        #endregion

        #region data and controls
        /// <summary>Copies every column value of source into the column of the same name in dest.</summary>
        public static void CopyDataRowContents(DataRow dest, DataRow source)
        {
            foreach (DataColumn column in source.Table.Columns)
            {
                if (dest.Table.Columns.Contains(column.ColumnName))
                    dest[column.ColumnName] = source[column];
            }
        }

        /// <summary>Sets the track bar to value, kept within its range.</summary>
        public static void SetTrackBarValue(int value, TrackBar trackBar)
        {
            trackBar.Value = Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, value));
        }

        /// <summary>Sets the up-down control to value, kept within its range.</summary>
        public static void SetNudControlValue(decimal value, NumericUpDown control)
        {
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));
        }

        /// <summary>
        /// Lets through only what keeps the text box a number with at most one point, maxIntegerDigits
        /// before it and maxDecimalDigits after it (and a leading '-' when negativeAllowed). Control keys pass.
        /// </summary>
        public static void HandleKeyInputForSingledotDigitTextBox(TextBox textBox, KeyPressEventArgs e,
            int maxIntegerDigits, int maxDecimalDigits, bool negativeAllowed)
        {
            if (char.IsControl(e.KeyChar))
                return;
            string text = textBox.Text.Substring(0, textBox.SelectionStart) + e.KeyChar
                + textBox.Text.Substring(textBox.SelectionStart + textBox.SelectionLength);
            if (negativeAllowed && text.StartsWith("-"))
                text = text.Substring(1);
            bool valid = true;
            int dot = text.IndexOf('.');
            if (dot != text.LastIndexOf('.'))
                valid = false;
            foreach (char c in text)
            {
                if (c != '.' && !char.IsDigit(c))
                    valid = false;
            }
            string integerPart = dot < 0 ? text : text.Substring(0, dot);
            string decimalPart = dot < 0 ? string.Empty : text.Substring(dot + 1);
            if (integerPart.Length > maxIntegerDigits || decimalPart.Length > maxDecimalDigits)
                valid = false;
            if (!valid)
                e.Handled = true;
        }
        #endregion

        #region colours, bitmaps and textures
        /// <summary>A packed ARGB colour with its red, green and blue scaled by factor (clamped), alpha kept.</summary>
        public static uint ScaleColor(uint color, float factor)
        {
            Color c = Color.FromArgb((int)color);
            return (uint)Color.FromArgb(c.A, ClampByte(c.R * factor), ClampByte(c.G * factor), ClampByte(c.B * factor)).ToArgb();
        }

        /// <summary>A packed ARGB colour with its alpha replaced.</summary>
        public static uint AlphaColor(uint color, int alpha)
        {
            Color c = Color.FromArgb((int)color);
            return (uint)Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), c.R, c.G, c.B).ToArgb();
        }

        static int ClampByte(float value)
        {
            return (int)Math.Max(0f, Math.Min(255f, value + 0.5f));
        }

        /// <summary>The hue of colour at full strength: scaled so its largest channel is 255 (black gives white).</summary>
        public static Color GetTuningPointColor(Color color)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            if (max == 0)
                return Color.FromArgb(color.A, 255, 255, 255);
            float factor = 255f / max;
            return Color.FromArgb(color.A, ClampByte(color.R * factor), ClampByte(color.G * factor), ClampByte(color.B * factor));
        }

        /// <summary>colour with its channels scaled by brightness (clamped).</summary>
        public static Color GetLinearColorByBrightness(Color color, float brightness)
        {
            return Color.FromArgb(color.A, ClampByte(color.R * brightness), ClampByte(color.G * brightness), ClampByte(color.B * brightness));
        }

        /// <summary>Brightness 0..1 of every pixel of an image file, indexed [x, y].</summary>
        public static float[,] BitMapHeights(string fileName)
        {
            using (Bitmap bitmap = new Bitmap(fileName.Replace('\\', System.IO.Path.DirectorySeparatorChar)))
            {
                float[,] heights = new float[bitmap.Width, bitmap.Height];
                for (int x = 0; x < bitmap.Width; x++)
                {
                    for (int y = 0; y < bitmap.Height; y++)
                        heights[x, y] = bitmap.GetPixel(x, y).GetBrightness();
                }
                return heights;
            }
        }

        /// <summary>The top level's texels, indexed [y, x] as they lie in memory row by row.</summary>
        static int[,] ReadTexturePixels(Texture texture, out SurfaceDescription description)
        {
            description = texture.GetLevelDescription(0);
            int[,] pixels = (int[,])texture.LockRectangle(typeof(int), 0, LockFlags.None, description.Height, description.Width);
            texture.UnlockRectangle(0);
            return pixels;
        }

        /// <summary>True when any texel of the texture's top level is not fully opaque.</summary>
        public static bool TextureContainesAlpha(Texture texture)
        {
            if (texture == null)
                return false;
            SurfaceDescription description;
            int[,] pixels = ReadTexturePixels(texture, out description);
            foreach (int pixel in pixels)
            {
                if (((uint)pixel >> 24) != 0xFF)
                    return true;
            }
            return false;
        }

        /// <summary>GetBitmapFromTexture keeping the texture's alpha in the bitmap.</summary>
        public static void GetBitmapFromTexture(Texture texture, Color backColor, ref Bitmap bitmap, out bool hasAlpha)
        {
            GetBitmapFromTexture(backColor.IsEmpty, texture, backColor, ref bitmap, out hasAlpha);
        }

        /// <summary>
        /// Copies the texture's top level into bitmap (a new bitmap of the texture's size when null, else
        /// scaled into the given one). keepAlpha: texels keep their alpha; otherwise they are laid over
        /// backColor. hasAlpha tells whether any texel is not fully opaque.
        /// </summary>
        public static void GetBitmapFromTexture(bool keepAlpha, Texture texture, Color backColor, ref Bitmap bitmap, out bool hasAlpha)
        {
            SurfaceDescription description;
            int[,] pixels = ReadTexturePixels(texture, out description);
            int width = pixels.GetLength(1);
            int height = pixels.GetLength(0);
            hasAlpha = false;
            Bitmap source = new Bitmap(Math.Max(1, width), Math.Max(1, height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Color back = backColor.IsEmpty ? Color.Black : backColor;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = Color.FromArgb(pixels[y, x]);
                    // An A8B8G8R8 texel holds red in its lowest byte, where ARGB holds blue.
                    if (description.Format == Format.A8B8G8R8)
                        c = Color.FromArgb(c.A, c.B, c.G, c.R);
                    if (c.A != 255)
                        hasAlpha = true;
                    if (!keepAlpha)
                    {
                        float a = c.A / 255f;
                        c = Color.FromArgb(255, ClampByte(c.R * a + back.R * (1 - a)), ClampByte(c.G * a + back.G * (1 - a)),
                            ClampByte(c.B * a + back.B * (1 - a)));
                    }
                    source.SetPixel(x, y, c);
                }
            }
            if (bitmap == null)
            {
                bitmap = source;
                return;
            }
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                if (!backColor.IsEmpty)
                    g.Clear(backColor);
                g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            source.Dispose();
        }
        #endregion
    }
}
