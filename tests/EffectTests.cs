/*
 * Draws a marble or noise effect through the program's render path and checks the shader
 * parameters it writes back. The checks cover object-space eye and light values, bound textures
 * and the chosen technique, plus what happens with a removed parameter, a missing texture, no sun,
 * no technique, Dispose and ResetConfiguration. The constructor installs a sun before each test,
 * and _Draw renders one frame of a shape whose only material is the effect. _Value then reads the
 * parameters that frame left behind.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.Components;
using GarageGames.Torque.Core;
using GarageGames.Torque.Examples.MarbleDemo;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.Materials;
using GarageGames.Torque.Materials.DXEffects;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.TS;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    public class EffectTests : SceneTest
    {
        /// <summary>
        /// Runs after SceneTest's constructor, so each test starts with this sun unless it replaces
        /// it.
        /// </summary>
        public EffectTests()
        {
            DirectionalLightInfo sun = new DirectionalLightInfo();
            // A unit vector. Under the object's quarter turn about z, (0,0.6,-0.8) becomes
            // (0.6,0,-0.8) in object space, which is what lightDir is checked against.
            sun.Direction = new Vector3(0, 0.6f, -0.8f);
            sun.DiffuseColor = new Vector3(1, 1, 0.9f);
            sun.AmbientColor = new Vector3(0.3f, 0.3f, 0.3f);
            BaseSceneGraph.Instance.GetLightManager().SunLight = sun;
        }

        /// <summary>
        /// Draws one frame of an object turned a quarter about z and moved to (2,0,0), seen from a
        /// camera at (2,3,0), so that the camera lies at (3,0,0) in the object's space.
        /// </summary>
        private static void _Draw(RenderMaterial material)
        {
            // The shape's single material is named "tested", so it resolves to the effect under
            // test.
            RenderMaterialManager.Add("tested", material);
            Shape shape = new Shape { materialList = new[] { new Material { Name = "tested" } } };
            TorqueObject obj = Registered(Program.MakeShapeObject(new TSRenderComponent { Shape = shape }, new Vector3()));
            // The rotation is applied first and the translation second. The camera offset
            // (2,3,0)-(2,0,0)=(0,3,0), turned back a quarter, gives the object-space eye (3,0,0).
            Matrix transform = Matrix.CreateRotationZ((float)Math.PI / 2);
            transform.Translation = new Vector3(2, 0, 0);
            obj.Components.FindComponent<T3DBodyComponent>().Transform = transform;
            Matrix camera = Matrix.Identity;
            camera.Translation = new Vector3(2, 3, 0);
            SceneRenderState srs = new SceneRenderState { CameraTransform = camera };
            Program.RenderScene(new System.Collections.Generic.List<TorqueObject> { obj }, srs);
            // RenderScene only queues the instance; RenderFrame draws it, and drawing is what sets
            // the effect's parameters.
            SceneRenderer.RenderManager.RenderFrame(srs);
        }

        private static object _Value(BaseDXEffect effect, string name)
        {
            // Yields null for a parameter the draw left unset, as the missing-texture and no-sun
            // tests rely on.
            return effect.Effect.Parameters[name].Value;
        }

        private static void _AssertVector(float x, float y, float z, float w, object value)
        {
            Vector4 v = Assert.IsType<Vector4>(value);
            // Compares component by component with a tolerance of 0.01.
            Assert.Equal(new[] { x, y, z, w }, new[] { v.X, v.Y, v.Z, v.W }, (a, b) => Math.Abs(a - b) < 0.01f);
        }

        [Fact]
        public void MarbleEffectSendsObjectSpaceValuesTexturesAndTheNamedTechnique()
        {
            MarbleEffect effect = Program.MakeMarbleEffect();
            _Draw(effect);

            Assert.Equal(new Vector3(2, 0, 0), ((Matrix)_Value(effect, "objTrans")).Translation);
            _AssertVector(3, 0, 0, 0, _Value(effect, "eyePos"));
            // (6000,2,-8000) is the object-space image of world point (0,6000,-8000), which lies
            // along the sun direction scaled by 10000.
            _AssertVector(6000, 2, -8000, 1, _Value(effect, "lightPos"));
            _AssertVector(0.6f, 0, -0.8f, 0, _Value(effect, "lightDir"));
            _AssertVector(1, 1, 0.9f, 1, _Value(effect, "lightDiffuse"));
            _AssertVector(0.3f, 0.3f, 0.3f, 1, _Value(effect, "lightAmbient"));
            Assert.Equal(new Vector3(), ((Matrix)_Value(effect, "cubeTrans")).Translation);
            // Unlike eyePos, this is the camera minus the object position without the quarter
            // turn: (2,3,0)-(2,0,0). cubeTrans carries no translation.
            _AssertVector(0, 3, 0, 1, _Value(effect, "cubeEyeVec"));
            Assert.Equal(effect.BaseTex, ((Texture)_Value(effect, "baseTex")).Name);
            Assert.Equal(effect.NormalMap, ((Texture)_Value(effect, "normalMap")).Name);
            Assert.Same(effect.CubemapData.Cubemap.Texture, _Value(effect, "cubeMap"));
            Assert.Equal(16.0f, _Value(effect, "specularPower"));
            _AssertVector(1, 1, 1, 1, _Value(effect, "specularColor"));
            Assert.Equal("Marble", effect.Effect.CurrentTechnique.Name);
        }

        [Fact]
        public void NoiseEffectSendsObjectSpaceValuesTexturesAndTheNamedTechnique()
        {
            NoiseEffect effect = Program.MakeNoiseEffect();
            _Draw(effect);

            Assert.Equal(new Vector3(2, 0, 0), ((Matrix)_Value(effect, "objTrans")).Translation);
            _AssertVector(3, 0, 0, 0, _Value(effect, "eyePos"));
            _AssertVector(0.6f, 0, -0.8f, 0, _Value(effect, "lightDir"));
            _AssertVector(1, 1, 0.9f, 1, _Value(effect, "lightDiffuse"));
            Assert.Equal(effect.BaseTex, ((Texture)_Value(effect, "baseTex")).Name);
            Assert.Equal(effect.NoiseTex, ((Texture)_Value(effect, "noiseTex")).Name);
            Assert.Equal(effect.NormalMap, ((Texture)_Value(effect, "normalMap")).Name);
            Assert.Equal(8.0f, _Value(effect, "specularPower"));
            Assert.Equal("Noise", effect.Effect.CurrentTechnique.Name);
        }

        [Fact]
        public void AParameterTheShaderLacksIsSkipped()
        {
            string shader = Path.GetTempFileName();
            // Writes a copy of the marble shader with the lightPos declaration removed to a
            // temporary file.
            File.WriteAllText(shader, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data/shaders/MarbleEffect.fx")).Replace("float4 lightPos;", ""));
            MarbleEffect effect = Program.MakeMarbleEffect();
            effect.EffectFilename = shader;

            _Draw(effect);

            // Drawing went through without that parameter, and the rest, such as lightDir, were
            // still set.
            Assert.False(effect.Effect.Parameters.ContainsKey("lightPos"));
            _AssertVector(0.6f, 0, -0.8f, 0, _Value(effect, "lightDir"));
            File.Delete(shader);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoTechniqueFiresTheFatalAssert(bool marble)
        {
            BaseDXEffect effect = marble ? Program.MakeMarbleEffect() : Program.MakeNoiseEffect();
            if (marble)
            {
                ((MarbleEffect)effect).Technique = null;
            }
            else
            {
                ((NoiseEffect)effect).Technique = null;
            }

            // With Technique set to null, drawing throws InvalidOperationException for either
            // effect type.
            Assert.Throws<InvalidOperationException>(() => _Draw(effect));
        }

        [Fact]
        public void ATextureWhoseFileIsMissingIsNotBound()
        {
            MarbleEffect effect = Program.MakeMarbleEffect();
            effect.BaseTex = "data\\shapes\\marbles\\missing.png";

            _Draw(effect);

            // Only the texture that failed to load stays unbound; the normal map is still set.
            Assert.Null(_Value(effect, "baseTex"));
            Assert.NotNull(_Value(effect, "normalMap"));
        }

        [Fact]
        public void WithoutASunTheLightValuesAreLeftUnset()
        {
            BaseSceneGraph.Instance.GetLightManager().SunLight = null;
            MarbleEffect effect = Program.MakeMarbleEffect();

            _Draw(effect);

            // With no sun, both light values stay unset while the eye position is still written.
            Assert.Null(_Value(effect, "lightDir"));
            Assert.Null(_Value(effect, "lightPos"));
            _AssertVector(3, 0, 0, 0, _Value(effect, "eyePos"));
        }

        [Fact]
        public void DisposeReleasesTheCubeMapAndTheNextInitLoadsAgain()
        {
            MarbleEffect effect = Program.MakeMarbleEffect();
            _Draw(effect);
            Effect first = effect.Effect;
            Cubemap cubemap = effect.CubemapData.Cubemap;

            effect.Dispose();
            // Dispose clears the cubemap's texture and the effect's own texture handle.
            Assert.Null(cubemap.Texture);
            Assert.True(effect.Texture.IsNull);
            _Draw(effect);

            // The next draw loads a new Effect and rebinds the base texture, but leaves cubeMap
            // unset.
            Assert.NotSame(first, effect.Effect);
            Assert.Equal(effect.BaseTex, ((Texture)_Value(effect, "baseTex")).Name);
            Assert.Null(_Value(effect, "cubeMap"));
        }

        [Fact]
        public void ResetConfigurationDropsTexturesAndCubeMapAndRestoresSpecularDefaults()
        {
            MarbleEffect effect = Program.MakeMarbleEffect();
            _Draw(effect);

            effect.ResetConfiguration();
            Assert.True(effect.Texture.IsNull);
            Assert.Null(effect.CubemapData);
            // The technique is assigned again so the redraw has one to select.
            effect.Technique = "Marble";
            _Draw(effect);

            // After the reset, specularPower is 1 rather than the 16 the factory-made effect sent.
            Assert.Equal(1.0f, _Value(effect, "specularPower"));
            _AssertVector(1, 1, 1, 1, _Value(effect, "specularColor"));
        }
    }
}
