// Stand-in for the XNA Framework's math types (Microsoft.Xna.Framework), which can't be had here:
// only the members that the project calls, computed for real. Matrix keeps XNA's row-vector
// layout, the same as System.Numerics.Matrix4x4, which does the inverse.
using System;
using System.Numerics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero
        {
            get { return new Vector3(); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator *(float k, Vector3 v)
        {
            return new Vector3(k * v.X, k * v.Y, k * v.Z);
        }

        public static Vector3 operator *(Vector3 v, float k)
        {
            return k * v;
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public float LengthSquared()
        {
            return Dot(this, this);
        }

        public void Normalize()
        {
            this = (1.0f / (float)Math.Sqrt(LengthSquared())) * this;
        }

        /// <summary>
        /// Transforms a point: the matrix's translation is added.
        /// </summary>
        public static Vector3 Transform(Vector3 v, Matrix m)
        {
            return TransformNormal(v, m) + m.Translation;
        }

        /// <summary>
        /// Transforms a direction: the matrix's translation is left out.
        /// </summary>
        public static Vector3 TransformNormal(Vector3 v, Matrix m)
        {
            Matrix4x4 n = m._m;
            return new Vector3(v.X * n.M11 + v.Y * n.M21 + v.Z * n.M31,
                v.X * n.M12 + v.Y * n.M22 + v.Z * n.M32,
                v.X * n.M13 + v.Y * n.M23 + v.Z * n.M33);
        }

        /// <summary>
        /// Formats as "(x, y, z)" to three decimals, unlike XNA, whose Vector3.ToString gives "{X:x
        /// Y:y Z:z}".
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Formats as "(x, y, z, w)", unlike XNA's "{X:x Y:y Z:z W:w}".
        /// </summary>
        public override string ToString()
        {
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", X, Y, Z, W);
        }
    }

    /// <summary>
    /// An empty struct in this stub, unlike XNA, whose Quaternion holds X, Y, Z and W fields.
    /// </summary>
    public struct Quaternion
    {
    }

    public struct Matrix
    {
        /// <summary>
        /// Holds the elements in a hidden System.Numerics matrix, unlike XNA, whose Matrix exposes
        /// public fields M11 to M44.
        /// </summary>
        internal Matrix4x4 _m;

        public static Matrix Identity
        {
            get { return new Matrix { _m = Matrix4x4.Identity }; }
        }

        public Vector3 Translation
        {
            get { return new Vector3(_m.M41, _m.M42, _m.M43); }
            set { _m.Translation = new System.Numerics.Vector3(value.X, value.Y, value.Z); }
        }

        public static Matrix CreateRotationZ(float radians)
        {
            return new Matrix { _m = Matrix4x4.CreateRotationZ(radians) };
        }

        public static Matrix Invert(Matrix m)
        {
            Matrix result;
            Matrix4x4.Invert(m._m, out result._m);
            return result;
        }
    }
}
