// Stand-in for the game engine's math helpers (GarageGames.Torque.MathUtil, GarageGames.Torque.Util),
// which can't be had here: boxes, the sweep tests that collision and shadows rest on, and scratch
// arrays, written from what their callers need.
using System;
using Microsoft.Xna.Framework;

namespace GarageGames.Torque.MathUtil
{
    public struct Box3F
    {
        public Vector3 Min;
        public Vector3 Max;

        public void Extend(Vector3 point)
        {
            Min = new Vector3(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Vector3(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        public bool Overlaps(Box3F box)
        {
            return Min.X <= box.Max.X && box.Min.X <= Max.X && Min.Y <= box.Max.Y && box.Min.Y <= Max.Y
                && Min.Z <= box.Max.Z && box.Min.Z <= Max.Z;
        }
    }

    public static class MatrixUtil
    {
        /// <summary>
        /// Transforms a point.
        /// </summary>
        public static Vector3 MatMulP(ref Vector3 point, ref Matrix matrix)
        {
            return Vector3.Transform(point, matrix);
        }

        /// <summary>
        /// Transforms a direction.
        /// </summary>
        public static Vector3 MatMulV(ref Vector3 vector, ref Matrix matrix)
        {
            return Vector3.TransformNormal(vector, matrix);
        }
    }

    public static class Collision
    {
        /// <summary>
        /// Finds where the segment from start to end first enters the capsule around the axis from
        /// capStart to capEnd: t is the fraction 0..1 of the segment, along the fraction of the
        /// axis at the nearest axis point. A segment that starts inside meets it at t = 0 when it
        /// moves towards the axis, and not at all otherwise.
        /// </summary>
        public static bool IntersectSegmentCapsule(Vector3 start, Vector3 end, Vector3 capStart, Vector3 capEnd, float radius, out float t, out float along)
        {
            t = 1.0f;
            along = 0.0f;
            Vector3 move = end - start;
            Vector3 axis = capEnd - capStart;
            float axisLength2 = axis.LengthSquared();
            float startAlong = _NearestAlong(start, capStart, capEnd);
            Vector3 fromAxis = start - (capStart + startAlong * axis);
            if (fromAxis.LengthSquared() <= radius * radius)
            {
                along = startAlong;
                t = 0.0f;
                return Vector3.Dot(move, fromAxis) < 0.0f;
            }

            bool hit = false;
            // the side of the capsule, found on the segment and axis with their parts along the
            // axis taken out
            if (axisLength2 > 0.0f)
            {
                Vector3 m = start - capStart;
                Vector3 sideMove = move - (Vector3.Dot(move, axis) / axisLength2) * axis;
                Vector3 sideStart = m - (Vector3.Dot(m, axis) / axisLength2) * axis;
                float sideT;
                if (_FirstRoot(sideMove, sideStart, radius, out sideT))
                {
                    float sideAlong = Vector3.Dot(m + sideT * move, axis) / axisLength2;
                    if (sideAlong >= 0.0f && sideAlong <= 1.0f)
                    {
                        hit = true;
                        t = sideT;
                        along = sideAlong;
                    }
                }
            }
            // the two end caps
            float capT;
            if (_FirstRoot(move, start - capStart, radius, out capT) && (!hit || capT < t))
            {
                hit = true;
                t = capT;
                along = 0.0f;
            }
            if (_FirstRoot(move, start - capEnd, radius, out capT) && (!hit || capT < t))
            {
                hit = true;
                t = capT;
                along = 1.0f;
            }
            return hit;
        }

        /// <summary>
        /// Finds where a sphere of the given radius moving from start to end first touches the
        /// triangle p0, p1, p2 with the given unit normal, on its face, an edge or a corner: t is
        /// the fraction 0..1 of the move and point the touched point of the triangle.
        /// </summary>
        public static bool IntersectMovingSphereTriangle(Vector3 start, Vector3 end, float radius, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 normal, out float t, out Vector3 point)
        {
            bool hit = false;
            t = 1.0f;
            point = p0;

            // the face: the sphere's near point reaches the plane inside the triangle
            float d0 = Vector3.Dot(start - p0, normal);
            float d1 = Vector3.Dot(end - p0, normal);
            if (d0 < 0.0f)
            {
                normal = -1.0f * normal;
                d0 = -d0;
                d1 = -d1;
            }
            if (d1 < d0 && d1 <= radius)
            {
                float faceT = d0 <= radius ? 0.0f : (d0 - radius) / (d0 - d1);
                Vector3 center = start + faceT * (end - start);
                Vector3 onPlane = center - Math.Min(d0, radius) * normal;
                if (_InsideTriangle(onPlane, p0, p1, p2, normal))
                {
                    hit = true;
                    t = faceT;
                    point = onPlane;
                }
            }

            // the edges and corners: capsules around the edges
            hit |= _IntersectEdge(start, end, radius, p0, p1, ref t, ref point);
            hit |= _IntersectEdge(start, end, radius, p1, p2, ref t, ref point);
            hit |= _IntersectEdge(start, end, radius, p2, p0, ref t, ref point);
            return hit;
        }

        /// <summary>
        /// The point of the triangle nearest to the given point.
        /// </summary>
        public static Vector3 ClosestPointOnTriangle(Vector3 point, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 normal)
        {
            Vector3 onPlane = point - Vector3.Dot(point - p0, normal) * normal;
            if (_InsideTriangle(onPlane, p0, p1, p2, normal))
            {
                return onPlane;
            }
            Vector3 nearest = p0;
            foreach (Vector3[] edge in new Vector3[][] { new[] { p0, p1 }, new[] { p1, p2 }, new[] { p2, p0 } })
            {
                Vector3 onEdge = edge[0] + _NearestAlong(point, edge[0], edge[1]) * (edge[1] - edge[0]);
                if ((point - onEdge).LengthSquared() < (point - nearest).LengthSquared())
                {
                    nearest = onEdge;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Whether the point lies within the prism that the triangle sweeps along its normal.
        /// </summary>
        private static bool _InsideTriangle(Vector3 point, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 normal)
        {
            float s0 = Vector3.Dot(Vector3.Cross(p1 - p0, point - p0), normal);
            float s1 = Vector3.Dot(Vector3.Cross(p2 - p1, point - p1), normal);
            float s2 = Vector3.Dot(Vector3.Cross(p0 - p2, point - p2), normal);
            return (s0 >= 0.0f && s1 >= 0.0f && s2 >= 0.0f) || (s0 <= 0.0f && s1 <= 0.0f && s2 <= 0.0f);
        }

        /// <summary>
        /// The fraction 0..1 of the segment from a to b at its point nearest to the given point.
        /// </summary>
        private static float _NearestAlong(Vector3 point, Vector3 a, Vector3 b)
        {
            float length2 = (b - a).LengthSquared();
            return length2 > 0.0f ? Math.Clamp(Vector3.Dot(point - a, b - a) / length2, 0.0f, 1.0f) : 0.0f;
        }

        private static bool _IntersectEdge(Vector3 start, Vector3 end, float radius, Vector3 a, Vector3 b, ref float t, ref Vector3 point)
        {
            float edgeT, along;
            if (IntersectSegmentCapsule(start, end, a, b, radius, out edgeT, out along) && edgeT < t)
            {
                t = edgeT;
                point = a + along * (b - a);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The smaller t in 0..1 at which |offset + t move| = radius, for an offset outside the
        /// radius.
        /// </summary>
        private static bool _FirstRoot(Vector3 move, Vector3 offset, float radius, out float t)
        {
            float a = move.LengthSquared();
            float b = Vector3.Dot(offset, move);
            float c = offset.LengthSquared() - radius * radius;
            float discriminant = b * b - a * c;
            t = a > 0.0f && discriminant >= 0.0f ? (-b - (float)Math.Sqrt(discriminant)) / a : -1.0f;
            return t >= 0.0f && t <= 1.0f;
        }
    }
}

namespace GarageGames.Torque.Util
{
    public static class TorqueUtil
    {
        private static class _Scratch<T>
        {
            public static T[] Array = new T[0];
        }

        /// <summary>
        /// A shared array of at least count elements, kept for the next call.
        /// </summary>
        public static T[] GetScratchArray<T>(int count)
        {
            if (_Scratch<T>.Array.Length < count)
            {
                _Scratch<T>.Array = new T[count];
            }
            return _Scratch<T>.Array;
        }

        /// <summary>
        /// The file that a data name means, beside the program, with backslashes taken as
        /// separators.
        /// </summary>
        public static string GetFullPath(string name)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, name.Replace('\\', '/'));
        }
    }
}
