/*
 * Checks with SceneTest's Registered and Render helpers that a registered AstrolabeComponent
 * leaves every material of a shape it shares with another object flagged EnviroMapped and queues
 * one mesh render instance per material, and that an object holding only a MarbleShadow fails to
 * register.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Examples.MarbleDemo;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.TS;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    public class AstrolabeTests : SceneTest
    {
        [Fact]
        public void RegisteringMarksEveryMaterialOfTheSharedShapeAndRenderQueuesTheShape()
        {
            Shape shape = new Shape { materialList = new[] { new Material { Name = "astrolabe" }, new Material { Name = "ring" } } };
            TorqueObject sharing = Registered(Program.MakeShapeObject(new TSRenderComponent { Shape = shape }, new Vector3()));
            TorqueObject astrolabe = Registered(Program.MakeShapeObject(new AstrolabeComponent { Shape = shape }, new Vector3(1, 0, 0)));

            Material[] seenBySharing = sharing.Components.FindComponent<TSRenderComponent>().Shape.materialList;
            Assert.All(seenBySharing, m => Assert.Equal(MaterialFlags.EnviroMapped, m.Flags));

            // Keeping only the astrolabe component's instances leaves one per material of the
            // shape, so two here.
            var queued = Render(astrolabe).Where(ri => ri.SceneObject is AstrolabeComponent).ToList();
            Assert.Equal(2, queued.Count);
            Assert.All(queued, ri => Assert.Equal(RenderInstance.RenderInstanceType.Mesh, ri.Type));
        }

        [Fact]
        public void MarbleShadowRefusesToRegisterWithoutARenderTransform()
        {
            TorqueObject obj = new TorqueObject();
            obj.Components.AddComponent(new MarbleShadow());
            // No component on this object supplies the render transform that the shadow is
            // registered against.
            Assert.False(TorqueObjectDatabase.Instance.Register(obj));
        }
    }
}
