/*
 * Checks the shadow a marble casts on nearby static geometry. Each test renders a registered
 * marble of radius 0.2 through SceneTest.Render and keeps only the Shadow instances. The tests
 * then look at the queued triangles, material and lights, and read the vertices back for UV and
 * alpha. They also cover a cap on the triangle count, the light used when no sun is set, and the
 * cases where nothing is queued.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Examples.MarbleDemo;
using GarageGames.Torque.GFX;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.Materials;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.T3D;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    public class ShadowTests : SceneTest
    {
        private RenderInstance[] _RenderShadows(Vector3 marblePosition)
        {
            TorqueObject marble = Registered(Program.MakeMarble(marblePosition, new Vector3(), 0.2f));
            return Render(marble).Where(ri => ri.Type == RenderInstance.RenderInstanceType.Shadow).ToArray();
        }

        private static GFXVertexFormat.PCTTBN[] _Vertices(RenderInstance ri)
        {
            // Copies NumVerts vertices out of the instance's buffer in the PCTTBN layout.
            GFXVertexFormat.PCTTBN[] vertices = new GFXVertexFormat.PCTTBN[ri.NumVerts];
            ri.VertexBuffer.GetData(vertices);
            return vertices;
        }

        [Fact]
        public void ShadowHoldsTheFloorTriangleTheSweptSphereMeetsWithUvAndAlphaFromTheLight()
        {
            DirectionalLightInfo sun = new DirectionalLightInfo { Direction = new Vector3(0.6f, 0, -0.8f) };
            BaseSceneGraph.Instance.GetLightManager().SunLight = sun;
            Registered(Program.MakeFloor(5));

            // The marble sits 1 above the floor at (1,-2).
            RenderInstance ri = Assert.Single(_RenderShadows(new Vector3(1, -2, 1)));

            Assert.Equal(1, ri.PrimitiveCount);
            // This is the material SceneTest registered under the shadow texture name, and the sun
            // is the only light.
            Assert.Same(RenderMaterialManager.Lookup(Program.ShadowTexture), ri.Material);
            Assert.Equal(new LightInfo[] { sun }, ri.Lights);
            GFXVertexFormat.PCTTBN[] vertices = _Vertices(ri);
            // The triangle (-5,-5,0), (5,-5,0), (5,5,0); its last two corners lie 3.2 further along
            // the light than the marble.
            Assert.Equal(new[] { -5.0f, 5.0f, 5.0f }, vertices.Select(v => v.Position.X));
            Assert.Equal(-4.9f, vertices[0].TextureCoordinate.X, 3);
            Assert.Equal(-2.5f, vertices[0].TextureCoordinate.Y, 3);
            // Alpha is 1 minus the distance along the light divided by 5. For corner (5,-5,0), the
            // offset from the marble is (4,-3,-1), and its dot product with (0.6,0,-0.8) is 3.2,
            // giving 1-3.2/5=0.36.
            Assert.Equal(0.36f, vertices[1].Color.W, 3);
            Assert.Equal(0.36f, vertices[2].Color.W, 3);
        }

        [Fact]
        public void OverDenseGeometryTheShadowKeepsAsManyTrianglesAsTheBufferHolds()
        {
            // A round floor of 200 thin triangles fanned around the point under the marble.
            StaticGeometryComponent floor = new StaticGeometryComponent();
            floor.Points.Add(new Vector3(1, -2, 0));
            floor.Normals.Add(new Vector3(0, 0, 1));
            for (int i = 0; i < 200; i++)
            {
                // Rim point i sits at angle i·π/100 on a unit circle around (1,-2,0), directly
                // under the marble.
                floor.Points.Add(new Vector3(1 + (float)System.Math.Cos(i * System.Math.PI / 100), -2 + (float)System.Math.Sin(i * System.Math.PI / 100), 0));
                // Each triangle joins the centre (index 0) to two neighbouring rim points. The
                // modulo wraps the last one back to rim index 1, closing the fan.
                floor.Triangles.Add(new StaticGeometryComponent.Triangle { idx0 = 0, idx1 = i + 1, idx2 = (i + 1) % 200 + 1, normalIdx = 0 });
            }
            TorqueObject obj = new TorqueObject();
            obj.Components.AddComponent(floor);
            Registered(obj);

            RenderInstance ri = Assert.Single(_RenderShadows(new Vector3(1, -2, 1)));

            // Only 166 of the 200 triangles are queued.
            Assert.Equal(166, ri.PrimitiveCount);
        }

        [Fact]
        public void WithoutASunTheLightPointsStraightDown()
        {
            Registered(Program.MakeFloor(5));

            RenderInstance ri = Assert.Single(_RenderShadows(new Vector3(1, -2, 1)));

            // Every floor corner lies 1 below the marble: alpha 1 - 1/5.
            Assert.All(_Vertices(ri), v => Assert.Equal(0.8f, v.Color.W, 3));
        }

        [Fact]
        public void NothingIsQueuedWithoutGeometryInReachOrWithoutTheShadowMaterial()
        {
            Registered(Program.MakeFloor(5));
            // At z 20 the marble reaches no geometry, so no shadow is queued.
            Assert.Empty(_RenderShadows(new Vector3(1, -2, 20)));

            // Clears MarbleShadow's private static _material by reflection, and the next line
            // registers null under the shadow name, so no shadow material can be found.
            typeof(MarbleShadow).GetField("_material", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            RenderMaterialManager.Add(Program.ShadowTexture, null);
            Assert.Empty(_RenderShadows(new Vector3(1, -2, 1)));
        }
    }
}
