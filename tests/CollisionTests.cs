/*
 * Checks how a marble's collision interface sweeps it through the scene and collects the contacts
 * that hold it at rest. Each test builds a floor and/or marbles with Program's factories,
 * registers them, and then calls either update (through _Sweep) or FindContacts on the interface
 * that SceneTest.CollisionOf returns. Both calls write into the shared _contacts list. xUnit
 * builds a new test class instance for each test, so that list starts empty every time.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Components;
using GarageGames.Torque.Core;
using GarageGames.Torque.Examples.MarbleDemo;
using GarageGames.Torque.T3D;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    public class CollisionTests : SceneTest
    {
        /// <summary>
        /// Filled by update and FindContacts; tests read it after the call.
        /// </summary>
        private List<CollisionInfo> _contacts = new List<CollisionInfo>();

        /// <summary>
        /// Sweeps the marble from pos0 toward pos1 over dt seconds and writes the position reached
        /// back into pos1. The returned value is what the tests check as time left. The same
        /// default quaternion is passed as both the start and end rotation, so the marble does not
        /// turn during the sweep.
        /// </summary>
        private float _Sweep(TorqueObject marble, ref Vector3 pos1, Vector3 pos0, float dt)
        {
            Quaternion rot = new Quaternion();
            return CollisionOf(marble).update(ref pos1, pos0, ref rot, rot, dt, _contacts);
        }

        [Fact]
        public void SweepStopsWhereTheMarbleFirstTouchesTheFloorAndReturnsTheTimeLeft()
        {
            Registered(Program.MakeFloor(5));
            TorqueObject marble = Registered(Program.MakeMarble(new Vector3(0.5f, 0.3f, 1), new Vector3(), 0.2f));
            Vector3 pos1 = new Vector3(0.5f, 0.3f, -1);

            // Moving from z 1 to z -1 (2 units in 1 s), the radius-0.2 marble touches the floor at
            // z 0.2. That point is 0.8 units in, a fraction of 0.4, so 0.6 s is left.
            float left = _Sweep(marble, ref pos1, new Vector3(0.5f, 0.3f, 1), 1.0f);

            AssertNear(new Vector3(0.5f, 0.3f, 0.2f), pos1);
            Assert.Equal(0.6f, left, 3);
        }

        [Fact]
        public void SweepReturnsZeroForALeftoverUnderAMillisecond()
        {
            Registered(Program.MakeFloor(5));
            TorqueObject marble = Registered(Program.MakeMarble(new Vector3(0.5f, 0.3f, 1.2f), new Vector3(), 0.2f));
            Vector3 pos1 = new Vector3(0.5f, 0.3f, 0.1995f);

            // The travel is 1.0005 units and contact comes after 1.0 of them, leaving about 0.0005
            // s. That is under a millisecond, so the sweep returns 0 but still stops at 0.2.
            Assert.Equal(0.0f, _Sweep(marble, ref pos1, new Vector3(0.5f, 0.3f, 1.2f), 1.0f));
            AssertNear(new Vector3(0.5f, 0.3f, 0.2f), pos1);
        }

        /// <summary>
        /// Both radii are 0.2, so the marbles touch when their centres are 0.4 apart. A blocked
        /// mover therefore stops at x -0.4, while the target is -0.2. In the last case the other
        /// marble moves away at 2 units/s, faster than the mover's 0.8.
        /// </summary>
        [Theory]
        [InlineData(false, 0.0f, -0.4f)]
        [InlineData(true, 0.0f, -0.2f)]
        [InlineData(false, 2.0f, -0.2f)]
        public void SweepIntoAnotherMarbleStopsUnlessIgnoredOrMovingApart(bool ignoreMarbles, float otherSpeed, float expectedX)
        {
            Registered(Program.MakeMarble(new Vector3(0, 0, 5), new Vector3(otherSpeed, 0, 0), 0.2f));
            TorqueObject mover = Program.MakeMarble(new Vector3(-1, 0, 5), new Vector3(), 0.2f);
            mover.Components.FindComponent<MarbleCollisionComponent>().IgnoreMarbles = ignoreMarbles;
            Registered(mover);
            Vector3 pos1 = new Vector3(-0.2f, 0, 5);

            _Sweep(mover, ref pos1, new Vector3(-1, 0, 5), 1.0f);

            Assert.Equal(expectedX, pos1.X, 3);
        }

        [Fact]
        public void RestingMarbleGetsAContactPerTouchedTriangleAndOneFromTheTouchingMarbleButNoneFromItself()
        {
            Registered(Program.MakeFloor(5));
            // On the floor's diagonal, so it touches both of its triangles.
            TorqueObject marble = Registered(Program.MakeMarble(new Vector3(0.3f, 0.3f, 0.2f), new Vector3(), 0.2f));
            // Centre distance is 0.4, exactly the sum of the radii, so the two marbles just touch
            // at x 0.5.
            TorqueObject other = Registered(Program.MakeMarble(new Vector3(0.7f, 0.3f, 0.2f), new Vector3(0, 1, 0), 0.2f));

            CollisionOf(marble).FindContacts(new Vector3(0.3f, 0.3f, 0.2f), new Quaternion(), _contacts);

            // Two floor contacts plus one from the other marble. A count of exactly 3 shows the
            // marble produced no contact against itself.
            Assert.Equal(3, _contacts.Count);
            AssertNear(new Vector3(0, 0, 1), _contacts[0].normal);
            AssertNear(new Vector3(0, 0, 1), _contacts[1].normal);
            CollisionInfo fromOther = _contacts[2];
            // The normal points from the other marble toward this one, and the contact reports the
            // other marble's velocity and its collisionResponse interface as the collider.
            AssertNear(new Vector3(-1, 0, 0), fromOther.normal);
            AssertNear(new Vector3(0.5f, 0.3f, 0.2f), fromOther.point);
            Assert.Equal(0.0001f, fromOther.penetration, 4);
            Assert.Equal(0.5f, fromOther.restitution);
            Assert.Equal(0.0f, fromOther.friction);
            AssertNear(new Vector3(0, 1, 0), fromOther.velocity);
            Assert.Same(other.Components.GetInterface("collisionResponse", string.Empty), fromOther.collider);
        }

        [Fact]
        public void CloneKeepsTheTemplatesSettingsAndCollidesThroughItsOwnInterfaces()
        {
            Registered(Program.MakeFloor(5));
            TorqueObject template = Program.MakeMarble(new Vector3(0.5f, 0.3f, 1), new Vector3(), 0.2f);
            MarbleCollisionComponent templateCollision = template.Components.FindComponent<MarbleCollisionComponent>();
            templateCollision.Radius = 0.3f;
            templateCollision.IgnoreMarbles = true;
            Registered(template);

            TorqueObject clone = Registered(template.Clone());
            MarbleCollisionComponent cloneCollision = clone.Components.FindComponent<MarbleCollisionComponent>();
            Assert.Equal(0.3f, cloneCollision.Radius);
            Assert.True(cloneCollision.IgnoreMarbles);
            // The clone's interface reports the clone's own component as Owner, not the
            // template's.
            Assert.Same(cloneCollision, CollisionOf(clone).Owner);

            Vector3 pos1 = new Vector3(0.5f, 0.3f, -1);
            _Sweep(clone, ref pos1, new Vector3(0.5f, 0.3f, 1), 1.0f);
            // The clone keeps the 0.3 radius, so it rests at z 0.3 rather than 0.2.
            AssertNear(new Vector3(0.5f, 0.3f, 0.3f), pos1);
        }
    }
}
