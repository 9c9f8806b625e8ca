/*
 * Sweeps a marble sphere through the scene during a physics step and lists the surfaces it touches
 * at rest. Physics code reaches the component through the nested interface registered under
 * "collision". Update clips a move from pos0 to pos1 at the earliest hit against static geometry
 * or another marble. FindContacts lists touching surfaces at a single position. Both run a box
 * query into one pair of static fields shared by every instance. Both need _OnRegister to have
 * fetched the owner's bounds, transform, velocity and response interfaces first.
 */
using System;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Components;
using GarageGames.Torque.T3D;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.Util;
using GarageGames.Torque.MathUtil;
using System.Collections.Generic;

namespace GarageGames.Torque.Examples.MarbleDemo
{
    public class MarbleCollisionComponent : TorqueComponent
    {
        /// <summary>
        /// Adapter that forwards each call to the owning MarbleCollisionComponent, so physics code
        /// only needs the CollisionInterface type.
        /// </summary>
        public class MarbleCollisionInterface : CollisionInterface
        {
            public override float update(ref Vector3 pos1, Vector3 pos0, ref Quaternion rot1, Quaternion rot0, float dt, List<CollisionInfo> contacts)
            {
                // The cast on the next line fails for any other owner type, so the assertion
                // reports that case with a clear message first.
                Assert.Fatal(Owner is MarbleCollisionComponent, "Wrong component type");
                return ((MarbleCollisionComponent)Owner).Update(ref pos1, pos0, ref rot1, rot0, dt, contacts);
            }
            public override void FindContacts(Vector3 pos, Quaternion rot, List<CollisionInfo> contacts)
            {
                Assert.Fatal(Owner is MarbleCollisionComponent, "Wrong component type");
                ((MarbleCollisionComponent)Owner).FindContacts(pos, rot, contacts);
            }
        }

        /// <summary>
        /// Shared by all instances. Each query clears the result list before filling it, so the
        /// results only last until the next Update or FindContacts call on any marble.
        /// </summary>
        private static T3DSceneContainerQueryData _query = new T3DSceneContainerQueryData();
        private static List<ISceneContainerObject> _queryResult = new List<ISceneContainerObject>();

        private MarbleCollisionInterface _collisionInterface;

        private CollisionResponseInterface _collisionResponseInterface;
        private ValueInterface<Vector3> _velocityInterface;
        private ValueInterface<Matrix> _worldTransformInterface;
        private ValueInterface<Box3F> _objectBoxInterface;

        /// <summary>
        /// Object type looked up by name at registration. Query hits whose owner has this type are
        /// treated as marbles.
        /// </summary>
        private TorqueObjectType _marbleType;

        /// <summary>
        /// Sphere radius used for sweeps and contacts. It is also added around the owner's object
        /// bounds when the query box is formed.
        /// </summary>
        private float _radius = 0.2f;
        /// <summary>
        /// When set, other marbles are neither swept against nor reported as contacts, but static
        /// geometry still is.
        /// </summary>
        private bool _ignoreMarbles;

        public MarbleCollisionComponent()
        {
            _collisionInterface = new MarbleCollisionInterface();
        }

        public float Radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        public bool IgnoreMarbles
        {
            get { return _ignoreMarbles; }
            set { _ignoreMarbles = value; }
        }

        /// <summary>
        /// Returns the part of dt left unused after a hit, and moves pos1 back to where the marble
        /// stops. Rotations and contacts are not read here. Example: dt 0.016 with a static hit
        /// halfway gives step 0.008, so pos1 moves to the midpoint and 0.008 is returned.
        /// </summary>
        public float Update(ref Vector3 pos1, Vector3 pos0, ref Quaternion rot1, Quaternion rot0, float dt, List<CollisionInfo> contacts)
        {
            float step = dt;

            // generate query box to test for collisions against static geo
            Box3F queryBox = _objectBoxInterface.Value;
            Box3F box0 = queryBox;
            Vector3 radius = new Vector3(_radius, _radius, _radius);
            box0.Min += pos0 - radius;
            box0.Max += pos0 + radius;
            Box3F box1 = queryBox;
            box1.Min += pos1 - radius;
            box1.Max += pos1 + radius;
            // The union of the start and end boxes covers the object bounds plus radius along the
            // whole move, so anything the sphere could touch on the way is found.
            queryBox = box0;
            queryBox.Extend(box1.Min);
            queryBox.Extend(box1.Max);

            // execute query and test collisions
            _query.WorldBox = queryBox;
            _query.ResultList = _queryResult;
            _query.ResultList.Clear();
            T3DSceneGraph.Instance.Container.FindObjects(_query);
            foreach (ISceneObject obj in _queryResult)
            {
                StaticGeometryComponent staticGeometry = obj as StaticGeometryComponent;
                TorqueComponent objComponent = obj as TorqueComponent;
                // Each hit time is a fraction of the move, which is scaled by dt here. step keeps
                // the earliest hit and stays at the full dt when nothing is hit.
                if (staticGeometry != null)
                {
                    // don't believe in doing this sort of collision with other marbles
                    step = Math.Min(step, dt * staticGeometry.FindIntersectionTime(pos0, pos1, _radius));
                }
                else if (!_ignoreMarbles && objComponent != null && objComponent.Owner.TestObjectType(_marbleType))
                {
                    MarbleCollisionComponent otherComponent = objComponent.Owner.Components.FindComponent<MarbleCollisionComponent>();
                    // The query can return this marble's own object, which must not collide with
                    // itself.
                    if (otherComponent != null && otherComponent != this)
                    {
                        step = Math.Min(step, dt * otherComponent._FindMarbleCollisionTime(pos0, pos1, dt, _radius));
                    }
                }
            }
            // A remainder under 0.001 counts as a finished step, so a grazing hit adds no tiny
            // extra substep. With no hit, step equals dt, k is 1 and pos1 is unchanged.
            if (dt - step < 0.001f)
            {
                float k = step / dt;
                pos1 = k * (pos1 - pos0) + pos0;
                return 0.0f;
            }

            {
                float k = step / dt;
                pos1 = k * (pos1 - pos0) + pos0;
                return dt - step;
            }
        }

        public void FindContacts(Vector3 pos, Quaternion rot, List<CollisionInfo> contacts)
        {
            // generate query box to test for collisions against static geo
            float epsilon = 0.0001f;
            Box3F queryBox = _objectBoxInterface.Value;
            Vector3 radius = new Vector3(_radius, _radius, _radius);
            // Unlike Update, only the box around this one position is queried.
            queryBox.Min += pos - radius;
            queryBox.Max += pos + radius;
            _query.WorldBox = queryBox;
            _query.ResultList = _queryResult;
            _query.ResultList.Clear();
            T3DSceneGraph.Instance.Container.FindObjects(_query);
            foreach (ISceneObject obj in _queryResult)
            {
                StaticGeometryComponent staticGeometry = obj as StaticGeometryComponent;
                TorqueComponent objComponent = obj as TorqueComponent;
                if (staticGeometry != null)
                {
                    staticGeometry.AddContact(pos, _radius + epsilon, contacts);
                }
                else if (!_ignoreMarbles && objComponent != null && objComponent.Owner.TestObjectType(_marbleType))
                {
                    TorqueObject otherObject = objComponent.Owner;
                    // Only the first MarbleCollisionComponent found on the other object is used.
                    // If that component is this one, the object is skipped.
                    for (int i = 0; i < otherObject.Components.GetNumComponents(); i++)
                    {
                        MarbleCollisionComponent otherComponent = otherObject.Components.GetComponentByIndex(i) as MarbleCollisionComponent;
                        if (otherComponent != null)
                        {
                            if (otherComponent == this)
                                break;
                            otherComponent._AddContact(pos,_radius + epsilon, contacts);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only Radius and IgnoreMarbles are copied. The cast throws if obj is not a
        /// MarbleCollisionComponent.
        /// </summary>
        public override void CopyTo(TorqueComponent obj)
        {
            base.CopyTo(obj);

            MarbleCollisionComponent cbobj = (MarbleCollisionComponent)obj;
            cbobj.Radius = Radius;
            cbobj.IgnoreMarbles = IgnoreMarbles;
        }

        protected override bool _OnRegister(TorqueObject owner)
        {
            if (!base._OnRegister(owner))
            {
                return false;
            }

            // Each lookup uses as, so a missing interface leaves its field null. Update and
            // FindContacts read _objectBoxInterface. A marble's transform, velocity and response
            // interfaces are read when another marble hits or touches it.
            _velocityInterface = Owner.Components.GetInterface("vector3", "velocity") as ValueInterface<Vector3>;
            _worldTransformInterface = Owner.Components.GetInterface("transform", "render") as ValueInterface<Matrix>;
            _collisionResponseInterface = Owner.Components.GetInterface("collisionResponse", string.Empty) as CollisionResponseInterface;
            _objectBoxInterface = Owner.Components.GetInterface("bounds", "object") as ValueInterface<Box3F>;
            _marbleType = Owner.Manager.GetObjectType("marble");

            return true;
        }

        protected override void _RegisterInterfaces(TorqueObject owner)
        {
            // Registers the adapter rather than the component, so callers asking for "collision"
            // get the forwarding interface.
            owner.RegisterCachedInterface("collision", "", this, _collisionInterface);

            base._RegisterInterfaces(owner);
        }

        /// <summary>
        /// Runs on the marble being hit, while pos0, pos1 and otherRadius belong to the moving
        /// marble. The sweep is tested against a sphere with both radii combined at this marble's
        /// centre, written as a capsule with equal ends. Returns the hit fraction of the move, or 1
        /// when there is no hit.
        /// </summary>
        protected float _FindMarbleCollisionTime(Vector3 pos0, Vector3 pos1, float dt, float otherRadius)
        {
            float t = 1.0f;
            Vector3 center = _worldTransformInterface.Value.Translation;
            float along;
            if (Collision.IntersectSegmentCapsule(pos0, pos1, center, center, otherRadius + _radius, out t, out along))
            {
                Vector3 vec = pos1 - pos0;
                Vector3 point = pos0 + t * vec;
                Vector3 normal = point - center;
                normal.Normalize();
                // The move relative to this marble is the mover's displacement minus this marble's
                // own displacement over dt. If that move does not point against the normal, the
                // marbles are separating and the hit is ignored.
                Vector3 vel = (pos1 - pos0) - dt * _velocityInterface.Value;
                if (Vector3.Dot(vel, normal) >= 0.0f)
                    return 1.0f;
                return t;
            }
            return 1.0f;
        }

        /// <summary>
        /// Runs on the marble being touched. Example: with this radius 0.2, incoming radius 0.2001
        /// and centres 0.3 apart, the overlap test passes. point lies 0.2 from this centre toward
        /// pos, so penetration is 0.2001 - 0.1 = 0.1001.
        /// </summary>
        protected void _AddContact(Vector3 pos, float radius, List<CollisionInfo> contacts)
        {
            Vector3 center = _worldTransformInterface.Value.Translation;
            // Comparing squared lengths avoids a square root in the overlap test.
            float distSquared = (center - pos).LengthSquared();
            if (distSquared <= (radius + _radius) * (radius + _radius))
            {
                Vector3 norm = pos - center;
                norm.Normalize();
                Vector3 point = center + norm * _radius;
                CollisionInfo ci = new CollisionInfo();
                // The contact carries this marble's response interface and velocity, with fixed
                // restitution 0.5 and no friction.
                ci.collider = _collisionResponseInterface;
                ci.velocity = _velocityInterface.Value;
                ci.normal = norm;
                ci.point = point;
                ci.penetration = radius - Vector3.Dot(pos - ci.point, norm);
                ci.restitution = 0.5f;
                ci.friction = 0.0f;
                contacts.Add(ci);
            }
        }

    }
}
