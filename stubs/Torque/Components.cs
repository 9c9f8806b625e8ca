// Stand-in for the game engine's scene components and collision types (GarageGames.Torque.T3D,
// GarageGames.Torque.Components), which can't be had here: static triangle geometry that a moving
// sphere is tested against, and a body that gives an object its place, velocity and bounds.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.MathUtil;
using GarageGames.Torque.SceneGraph;

namespace GarageGames.Torque.T3D
{
    public class CollisionResponseInterface : TorqueInterface
    {
    }

    /// <summary>
    /// Moves an object's shape through the scene and finds what it touches.
    /// </summary>
    public abstract class CollisionInterface : TorqueInterface
    {
        public abstract float update(ref Vector3 pos1, Vector3 pos0, ref Quaternion rot1, Quaternion rot0, float dt, List<CollisionInfo> contacts);

        public abstract void FindContacts(Vector3 pos, Quaternion rot, List<CollisionInfo> contacts);
    }

    public class CollisionInfo
    {
        public CollisionResponseInterface collider;
        public Vector3 velocity;
        public Vector3 normal;
        public Vector3 point;
        public float penetration;
        public float restitution;
        public float friction;
    }

    /// <summary>
    /// A mesh of triangles in world space that never moves, given by the program.
    /// </summary>
    public class StaticGeometryComponent : TorqueComponent, ISceneObject3D
    {
        public struct Triangle
        {
            public int idx0;
            public int idx1;
            public int idx2;
            public int normalIdx;
        }

        public List<Vector3> Points { get; } = new List<Vector3>();

        public List<Vector3> Normals { get; } = new List<Vector3>();

        public List<Triangle> Triangles { get; } = new List<Triangle>();

        public Box3F WorldBox
        {
            get
            {
                Box3F box = new Box3F();
                box.Min = box.Max = Points[0];
                foreach (Vector3 point in Points)
                {
                    box.Extend(point);
                }
                return box;
            }
        }

        public void Render(SceneRenderState srs)
        {
        }

        /// <summary>
        /// The earliest fraction 0..1 of the sweep at which the sphere touches a triangle, 1 for
        /// none.
        /// </summary>
        public float FindIntersectionTime(Vector3 pos0, Vector3 pos1, float radius)
        {
            float time = 1.0f;
            foreach (Triangle tri in Triangles)
            {
                float t;
                Vector3 point;
                if (Collision.IntersectMovingSphereTriangle(pos0, pos1, radius, Points[tri.idx0], Points[tri.idx1], Points[tri.idx2], Normals[tri.normalIdx], out t, out point))
                {
                    time = System.Math.Min(time, t);
                }
            }
            return time;
        }

        /// <summary>
        /// Adds a contact for each triangle within radius of pos, its normal pointing to pos.
        /// </summary>
        public void AddContact(Vector3 pos, float radius, List<CollisionInfo> contacts)
        {
            foreach (Triangle tri in Triangles)
            {
                Vector3 point = Collision.ClosestPointOnTriangle(pos, Points[tri.idx0], Points[tri.idx1], Points[tri.idx2], Normals[tri.normalIdx]);
                Vector3 offset = pos - point;
                float distance = (float)System.Math.Sqrt(offset.LengthSquared());
                if (distance <= radius)
                {
                    CollisionInfo ci = new CollisionInfo();
                    ci.normal = distance > 0.0f ? (1.0f / distance) * offset : Normals[tri.normalIdx];
                    ci.point = point;
                    ci.penetration = radius - distance;
                    contacts.Add(ci);
                }
            }
        }

        /// <summary>
        /// The triangles whose bounds meet the box, with the point and normal lists they index.
        /// </summary>
        public void FindPolys(Box3F box, out List<Triangle> triangles, out List<Vector3> pointList, out List<Vector3> normList)
        {
            triangles = new List<Triangle>();
            foreach (Triangle tri in Triangles)
            {
                Box3F triBox = new Box3F();
                triBox.Min = triBox.Max = Points[tri.idx0];
                triBox.Extend(Points[tri.idx1]);
                triBox.Extend(Points[tri.idx2]);
                if (triBox.Overlaps(box))
                {
                    triangles.Add(tri);
                }
            }
            pointList = Points;
            normList = Normals;
        }

        protected internal override bool _OnRegister(TorqueObject owner)
        {
            base._OnRegister(owner);
            T3DSceneGraph.Instance.Container.AddObject(this);
            return true;
        }
    }
}

namespace GarageGames.Torque.Components
{
    using GarageGames.Torque.T3D;

    /// <summary>
    /// Gives its object a world transform ("transform"/"render"), a velocity ("vector3"/
    /// "velocity"), bounds in object space ("bounds"/"object") and a collision response, and puts
    /// it in the scene container.
    /// </summary>
    public class T3DBodyComponent : TorqueComponent, ISceneObject3D
    {
        private ValueInPlaceInterface<Matrix> _transform = new ValueInPlaceInterface<Matrix>();
        private ValueInPlaceInterface<Vector3> _velocity = new ValueInPlaceInterface<Vector3>();
        private ValueInPlaceInterface<Box3F> _objectBox = new ValueInPlaceInterface<Box3F>();
        private CollisionResponseInterface _collisionResponse = new CollisionResponseInterface();

        public T3DBodyComponent()
        {
            _transform.Value = Matrix.Identity;
        }

        public Matrix Transform
        {
            get { return _transform.Value; }
            set { _transform.Value = value; }
        }

        public Vector3 Position
        {
            get { return _transform.Value.Translation; }
            set
            {
                Matrix transform = _transform.Value;
                transform.Translation = value;
                _transform.Value = transform;
            }
        }

        public Vector3 Velocity
        {
            get { return _velocity.Value; }
            set { _velocity.Value = value; }
        }

        public Box3F ObjectBox
        {
            get { return _objectBox.Value; }
            set { _objectBox.Value = value; }
        }

        public Box3F WorldBox
        {
            get
            {
                Box3F box = ObjectBox;
                box.Min += Position;
                box.Max += Position;
                return box;
            }
        }

        public void Render(SceneRenderState srs)
        {
        }

        public override void CopyTo(TorqueComponent obj)
        {
            base.CopyTo(obj);
            T3DBodyComponent body = (T3DBodyComponent)obj;
            body.Transform = Transform;
            body.Velocity = Velocity;
            body.ObjectBox = ObjectBox;
        }

        protected internal override void _RegisterInterfaces(TorqueObject owner)
        {
            owner.RegisterCachedInterface("transform", "render", this, _transform);
            owner.RegisterCachedInterface("vector3", "velocity", this, _velocity);
            owner.RegisterCachedInterface("bounds", "object", this, _objectBox);
            owner.RegisterCachedInterface("collisionResponse", string.Empty, this, _collisionResponse);
            base._RegisterInterfaces(owner);
        }

        protected internal override bool _OnRegister(TorqueObject owner)
        {
            base._OnRegister(owner);
            T3DSceneGraph.Instance.Container.AddObject(this);
            return true;
        }
    }
}
