using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Examples.MarbleDemo;
using GarageGames.Torque.Materials;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.T3D;
using Assert = Xunit.Assert;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts on a new, empty scene with the shadow material registered, as the program
    /// sets it up.
    /// </summary>
    public abstract class SceneTest
    {
        private static readonly SimpleMaterial _shadowMaterial = new SimpleMaterial { TextureFilename = Program.ShadowTexture };

        protected SceneTest()
        {
            new T3DSceneGraph();
            SceneRenderer.RenderManager.Instances.Clear();
            RenderMaterialManager.Add(Program.ShadowTexture, _shadowMaterial);
        }

        protected static TorqueObject Registered(TorqueObject obj)
        {
            Assert.True(TorqueObjectDatabase.Instance.Register(obj));
            return obj;
        }

        protected static CollisionInterface CollisionOf(TorqueObject marble)
        {
            return (CollisionInterface)marble.Components.GetInterface("collision", "");
        }

        /// <summary>
        /// Renders the objects as the program's frame does and returns the queued instances.
        /// </summary>
        protected static List<RenderInstance> Render(params TorqueObject[] objects)
        {
            Program.RenderScene(objects.ToList(), new SceneRenderState());
            return SceneRenderer.RenderManager.Instances;
        }

        protected static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.X, actual.X, 3);
            Assert.Equal(expected.Y, actual.Y, 3);
            Assert.Equal(expected.Z, actual.Z, 3);
        }
    }
}
