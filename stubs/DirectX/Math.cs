// Stand-in for Managed DirectX 9 (Microsoft.DirectX math): no rendering or audio output.
// Left-handed Direct3D conventions, row vectors (v * M); System.Numerics does the work where it computes the same.
using System;
using SN = System.Numerics;

namespace Microsoft.DirectX
{
    [Serializable]
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Empty => new Vector2();
        public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
        public float Length() => (float)Math.Sqrt(X * X + Y * Y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public override string ToString() => $"X: {X} Y: {Y}";
    }

    [Serializable]
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        internal Vector3(SN.Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        internal SN.Vector3 Num => new SN.Vector3(X, Y, Z);

        public static Vector3 Empty => new Vector3();
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSq() => X * X + Y * Y + Z * Z;
        public static float Length(Vector3 v) => v.Length();
        public void Normalize() { this = Normalize(this); }
        public static Vector3 Normalize(Vector3 v)
        {
            float l = v.Length();
            return l == 0 ? v : new Vector3(v.X / l, v.Y / l, v.Z / l);
        }
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 Subtract(Vector3 a, Vector3 b) => a - b;
        public void Multiply(float s) { X *= s; Y *= s; Z *= s; }

        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            float x = v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41;
            float y = v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42;
            float z = v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43;
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            // When w is 0, this returns x, y and z undivided, whereas D3DX projects every result
            // back to w = 1 by dividing by w.
            if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
            return new Vector3(x, y, z);
        }
        public void TransformCoordinate(Matrix m) { this = TransformCoordinate(this, m); }
        public static Vector3 TransformNormal(Vector3 v, Matrix m) =>
            new Vector3(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
                        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
                        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
        public void TransformNormal(Matrix m) { this = TransformNormal(this, m); }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 7) ^ (Z.GetHashCode() << 14);
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z}";
    }

    [Serializable]
    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z} W: {W}";
    }

    [Serializable]
    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        internal Quaternion(SN.Quaternion q) { X = q.X; Y = q.Y; Z = q.Z; W = q.W; }
        internal SN.Quaternion Num => new SN.Quaternion(X, Y, Z, W);
        public static Quaternion RotationMatrix(Matrix m) => new Quaternion(SN.Quaternion.CreateFromRotationMatrix(m.Num));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion(SN.Quaternion.Slerp(a.Num, b.Num, t));
        public void Normalize() { this = new Quaternion(SN.Quaternion.Normalize(Num)); }
        public static void ToAxisAngle(Quaternion q, ref Vector3 axis, ref float angle)
        {
            float w = Math.Max(-1f, Math.Min(1f, q.W));
            angle = 2f * (float)Math.Acos(w);
            axis = new Vector3(q.X, q.Y, q.Z);
        }
        public override string ToString() => $"X: {X} Y: {Y} Z: {Z} W: {W}";
    }

    [Serializable]
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        internal Matrix(SN.Matrix4x4 m)
        {
            M11 = m.M11; M12 = m.M12; M13 = m.M13; M14 = m.M14; M21 = m.M21; M22 = m.M22; M23 = m.M23; M24 = m.M24;
            M31 = m.M31; M32 = m.M32; M33 = m.M33; M34 = m.M34; M41 = m.M41; M42 = m.M42; M43 = m.M43; M44 = m.M44;
        }
        internal SN.Matrix4x4 Num => new SN.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);

        public static Matrix Identity => new Matrix(SN.Matrix4x4.Identity);
        public static Matrix Zero => new Matrix();
        public float Determinant => Num.GetDeterminant();

        public static Matrix Invert(Matrix m)
        {
            SN.Matrix4x4.Invert(m.Num, out SN.Matrix4x4 r);   // D3DX leaves a singular matrix's result unusable too
            return new Matrix(r);
        }
        public static Matrix Multiply(Matrix a, Matrix b) => new Matrix(a.Num * b.Num);
        public static Matrix Translation(Vector3 v) => Translation(v.X, v.Y, v.Z);
        public static Matrix Translation(float x, float y, float z) => new Matrix(SN.Matrix4x4.CreateTranslation(x, y, z));
        public static Matrix Scaling(Vector3 v) => Scaling(v.X, v.Y, v.Z);
        public static Matrix Scaling(float x, float y, float z) => new Matrix(SN.Matrix4x4.CreateScale(x, y, z));
        public static Matrix RotationX(float a) => new Matrix(SN.Matrix4x4.CreateRotationX(a));
        public static Matrix RotationY(float a) => new Matrix(SN.Matrix4x4.CreateRotationY(a));
        public static Matrix RotationZ(float a) => new Matrix(SN.Matrix4x4.CreateRotationZ(a));
        public static Matrix RotationAxis(Vector3 axis, float a) => new Matrix(SN.Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(axis).Num, a));
        public static Matrix RotationQuaternion(Quaternion q) => new Matrix(SN.Matrix4x4.CreateFromQuaternion(q.Num));
        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) => new Matrix(SN.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll));

        public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(at - eye), x = Vector3.Normalize(Vector3.Cross(up, z)), y = Vector3.Cross(z, x);
            Matrix m = Identity;
            m.M11 = x.X; m.M12 = y.X; m.M13 = z.X;
            m.M21 = x.Y; m.M22 = y.Y; m.M23 = z.Y;
            m.M31 = x.Z; m.M32 = y.Z; m.M33 = z.Z;
            m.M41 = -Vector3.Dot(x, eye); m.M42 = -Vector3.Dot(y, eye); m.M43 = -Vector3.Dot(z, eye);
            return m;
        }
        public static Matrix PerspectiveFovLH(float fovy, float aspect, float zn, float zf)
        {
            float ys = 1f / (float)Math.Tan(fovy / 2), xs = ys / aspect;
            Matrix m = Zero;
            m.M11 = xs; m.M22 = ys; m.M33 = zf / (zf - zn); m.M34 = 1; m.M43 = -zn * zf / (zf - zn);
            return m;
        }

        public static Matrix operator *(Matrix a, Matrix b) => new Matrix(a.Num * b.Num);
        public static bool operator ==(Matrix a, Matrix b) => a.Num == b.Num;
        public static bool operator !=(Matrix a, Matrix b) => !(a == b);
        public override bool Equals(object o) => o is Matrix m && m == this;
        public override int GetHashCode() => Num.GetHashCode();
    }
}
