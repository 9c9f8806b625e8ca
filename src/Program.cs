/*
 * Builds a small marble scene in code, runs it through collision and one render frame, and prints
 * what each stage produced. Main first sets up shared singletons: the scene graph, its sun light
 * and the named render materials. It then builds objects from components and registers each with
 * TorqueObjectDatabase.Instance, which publishes their interfaces and places them in the scene
 * container. Step moves the marbles only through their "collision" interface. RenderScene then
 * calls each "render" interface, and the render manager draws the queued instances. The print
 * helpers dump contacts, material flags, queued instances and effect parameters along the way.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.Core;
using GarageGames.Torque.Components;
using GarageGames.Torque.GFX;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.Materials;
using GarageGames.Torque.Materials.DXEffects;
using GarageGames.Torque.MathUtil;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.T3D;
using GarageGames.Torque.TS;

namespace GarageGames.Torque.Examples.MarbleDemo
{
    /// <summary>
    /// Builds a small scene in code, rolls two marbles for a few steps and draws one frame,
    /// printing what each part did.
    /// </summary>
    public static class Program
    {
        public const string ShadowTexture = "data\\shapes\\marbles\\shadow.png";

        public static void Main()
        {
            // The new scene graph is not kept. The following lines and each component's
            // _OnRegister reach it only through the static Instance, so this must run before any
            // object is registered.
            new T3DSceneGraph();
            BaseSceneGraph.Instance.GetLightManager().SunLight = MakeSun();
            // The shadow material is registered under its own texture path, so that path string
            // serves as its lookup name.
            RenderMaterialManager.Add(ShadowTexture, new SimpleMaterial { TextureFilename = ShadowTexture });
            MarbleEffect marbleEffect = MakeMarbleEffect();
            NoiseEffect noiseEffect = MakeNoiseEffect();
            // These names match the Material.Name values given to the marble and astrolabe shapes
            // below.
            RenderMaterialManager.Add("marble", marbleEffect);
            RenderMaterialManager.Add("astrolabe", noiseEffect);

            List<TorqueObject> objects = new List<TorqueObject>();
            objects.Add(MakeFloor(5.0f));
            TorqueObject marble = MakeMarble(new Vector3(1, 2, 1), new Vector3(), 0.25f);
            // The second marble is a clone of the first, rolling into it along the floor.
            TorqueObject clone = marble.Clone();
            // z = 0.25 equals the radius, so the clone starts resting on the floor at height 0. At
            // 3 units/s along x on the line y = 2, it closes the 2.1 gap to the first marble, less
            // the 0.5 of both radii, in about 0.53 s, inside the 8 steps of 0.1 s.
            clone.Components.FindComponent<T3DBodyComponent>().Position = new Vector3(-1.1f, 2, 0.25f);
            clone.Components.FindComponent<T3DBodyComponent>().Velocity = new Vector3(3, 0, 0);
            objects.Add(marble);
            objects.Add(clone);
            // Registering calls every component's _RegisterInterfaces before any _OnRegister.
            // Step's GetInterface("collision") finds nothing on an object that was never
            // registered.
            foreach (TorqueObject obj in objects)
            {
                TorqueObjectDatabase.Instance.Register(obj);
            }
            MarbleCollisionComponent cloned = clone.Components.FindComponent<MarbleCollisionComponent>();
            // The values show what the collision component's CopyTo carried over, since Clone
            // builds each component fresh and relies on CopyTo alone.
            Console.WriteLine("Clone: Radius {0}, IgnoreMarbles {1}", cloned.Radius, cloned.IgnoreMarbles);

            // An astrolabe and a second object sharing its shape.
            Shape shape = new Shape { materialList = new[] { new Material { Name = "astrolabe" }, new Material { Name = "astrolabeRing" } } };
            TorqueObject astrolabe = MakeShapeObject(new AstrolabeComponent { Shape = shape }, new Vector3(-2, -2, 1));
            TorqueObject sharing = MakeShapeObject(new TSRenderComponent { Shape = shape }, new Vector3(2, -2, 1));
            TorqueObjectDatabase.Instance.Register(sharing);
            // Both objects hold the same Shape instance, so any flags the astrolabe's registration
            // sets on its materials also appear on the object registered before it.
            PrintFlags("Before registering the astrolabe:", shape);
            TorqueObjectDatabase.Instance.Register(astrolabe);
            PrintFlags("After registering the astrolabe:", shape);
            // Turned a quarter about z, so that the noise effect's values show object space.
            Matrix turned = Matrix.CreateRotationZ((float)Math.PI / 2);
            // CreateRotationZ has zero translation. Assigning Transform replaces the whole matrix,
            // so the position given in MakeShapeObject must be restated here.
            turned.Translation = new Vector3(-2, -2, 1);
            astrolabe.Components.FindComponent<T3DBodyComponent>().Transform = turned;
            // These two are added only for rendering; the step loop below moves the marbles alone.
            objects.Add(sharing);
            objects.Add(astrolabe);

            // The marbles move through their collision interfaces.
            for (int step = 1; step <= 8; step++)
            {
                Console.WriteLine("step {0}", step);
                Step(marble, 0.1f, "  marble");
                Step(clone, 0.1f, "  clone ");
            }

            // One frame: every scene object renders, then the render manager sets up the materials.
            SceneRenderState srs = new SceneRenderState();
            Matrix camera = Matrix.Identity;
            // The camera keeps the identity rotation and sits 6 units back along -y and 3 up.
            camera.Translation = new Vector3(0, -6, 3);
            srs.CameraTransform = camera;
            RenderScene(objects, srs);
            // Instances are the ones queued by the Render calls in RenderScene, listed before
            // RenderFrame runs.
            foreach (RenderInstance ri in SceneRenderer.RenderManager.Instances)
            {
                PrintInstance(ri);
            }
            SceneRenderer.RenderManager.RenderFrame(srs);
            PrintEffect("MarbleEffect", marbleEffect);
            PrintEffect("NoiseEffect", noiseEffect);
        }

        public static DirectionalLightInfo MakeSun()
        {
            DirectionalLightInfo sun = new DirectionalLightInfo();
            sun.Direction = new Vector3(0.3f, 0, -1);
            // (0.3, 0, -1) has length about 1.044, so the sun points about (0.287, 0, -0.958):
            // mostly down, tilted towards +x.
            sun.Direction.Normalize();
            sun.DiffuseColor = new Vector3(1.0f, 1.0f, 0.9f);
            sun.AmbientColor = new Vector3(0.3f, 0.3f, 0.3f);
            return sun;
        }

        public static MarbleEffect MakeMarbleEffect()
        {
            MarbleEffect effect = new MarbleEffect();
            effect.EffectFilename = "data\\shaders\\MarbleEffect.fx";
            effect.BaseTex = "data\\shapes\\marbles\\marble.png";
            effect.NormalMap = "data\\shapes\\marbles\\marble_normal.png";
            effect.CubemapData = new CubemapData();
            effect.Technique = "Marble";
            effect.SpecularPower = 16.0f;
            effect.SpecularColor = new Vector4(1, 1, 1, 1);
            return effect;
        }

        public static NoiseEffect MakeNoiseEffect()
        {
            NoiseEffect effect = new NoiseEffect();
            effect.EffectFilename = "data\\shaders\\NoiseEffect.fx";
            effect.BaseTex = "data\\shapes\\marbles\\marble.png";
            effect.NoiseTex = "data\\shapes\\astrolabe\\noise.png";
            effect.NormalMap = "data\\shapes\\marbles\\marble_normal.png";
            effect.Technique = "Noise";
            effect.SpecularPower = 8.0f;
            effect.SpecularColor = new Vector4(0.5f, 0.5f, 0.5f, 1);
            return effect;
        }

        /// <summary>
        /// A square floor of two triangles at height 0, facing up.
        /// </summary>
        public static TorqueObject MakeFloor(float halfSize)
        {
            // Each triangle indexes into Points and shares the one upward normal at index 0. The
            // two triangles split the square along its diagonal from corner 0 to corner 2.
            StaticGeometryComponent floor = new StaticGeometryComponent();
            floor.Points.AddRange(new[] { new Vector3(-halfSize, -halfSize, 0), new Vector3(halfSize, -halfSize, 0),
                new Vector3(halfSize, halfSize, 0), new Vector3(-halfSize, halfSize, 0) });
            floor.Normals.Add(new Vector3(0, 0, 1));
            floor.Triangles.Add(new StaticGeometryComponent.Triangle { idx0 = 0, idx1 = 1, idx2 = 2, normalIdx = 0 });
            floor.Triangles.Add(new StaticGeometryComponent.Triangle { idx0 = 0, idx1 = 2, idx2 = 3, normalIdx = 0 });
            TorqueObject obj = new TorqueObject();
            obj.Components.AddComponent(floor);
            return obj;
        }

        /// <summary>
        /// A marble: a body, sphere collision, a drop shadow and a shape drawn with the "marble"
        /// material.
        /// </summary>
        public static TorqueObject MakeMarble(Vector3 position, Vector3 velocity, float radius)
        {
            T3DBodyComponent body = new T3DBodyComponent();
            body.Position = position;
            body.Velocity = velocity;
            Box3F bounds = new Box3F();
            bounds.Min = new Vector3(-radius, -radius, -radius);
            bounds.Max = new Vector3(radius, radius, radius);
            // The box is centred on the body's origin; T3DBodyComponent.WorldBox offsets it by
            // Position.
            body.ObjectBox = bounds;
            TorqueObject obj = new TorqueObject();
            obj.ObjectType = TorqueObjectDatabase.Instance.GetObjectType("marble");
            obj.Components.AddComponent(body);
            obj.Components.AddComponent(new MarbleCollisionComponent { Radius = radius });
            obj.Components.AddComponent(new MarbleShadow());
            obj.Components.AddComponent(new TSRenderComponent { Shape = new Shape { materialList = new[] { new Material { Name = "marble" } } } });
            return obj;
        }

        public static TorqueObject MakeShapeObject(TSRenderComponent renderer, Vector3 position)
        {
            TorqueObject obj = new TorqueObject();
            obj.Components.AddComponent(new T3DBodyComponent { Position = position });
            obj.Components.AddComponent(renderer);
            return obj;
        }

        /// <summary>
        /// Moves a marble for dt under gravity through its "collision" interface: sweep, then
        /// contacts at the new place, dropping the velocity's part into each contact normal, and
        /// again with the time the sweep left over.
        /// </summary>
        public static void Step(TorqueObject marble, float dt, string label)
        {
            // Returns nothing if the object lacks a body, and the cast fails if the "collision"
            // interface is missing or is another type.
            T3DBodyComponent body = marble.Components.FindComponent<T3DBodyComponent>();
            CollisionInterface collision = (CollisionInterface)marble.Components.GetInterface("collision", "");
            List<CollisionInfo> contacts = new List<CollisionInfo>();
            // Gravity is added once for the whole dt, before any pass, so every pass moves with
            // the same updated velocity.
            Vector3 velocity = body.Velocity + dt * new Vector3(0, 0, -9.8f);
            float left = dt;
            // At most three passes, so any time still left after the third is dropped for this
            // step.
            for (int pass = 0; pass < 3 && left > 0.0f; pass++)
            {
                Vector3 pos0 = body.Position;
                Vector3 pos1 = pos0 + left * velocity;
                Quaternion rot = new Quaternion();
                // update may move pos1 back to where the sweep stopped, and returns the time still
                // left for the next pass.
                left = collision.update(ref pos1, pos0, ref rot, rot, left, contacts);
                body.Position = pos1;
                // Cleared because update may have filled the list; only contacts at the new place
                // count.
                contacts.Clear();
                collision.FindContacts(pos1, rot, contacts);
                foreach (CollisionInfo ci in contacts)
                {
                    float into = Vector3.Dot(velocity, ci.normal);
                    // Only motion into a contact is removed. Velocity (3, 0, -0.98) against normal
                    // (0, 0, 1) gives into = -0.98 and leaves (3, 0, 0), while motion away from
                    // the surface is kept. Each contact's correction acts on the velocity left by
                    // the ones before it.
                    if (into < 0.0f)
                    {
                        velocity = velocity - into * ci.normal;
                    }
                }
                Console.WriteLine("{0} at {1}, time left {2:0.###}, {3} contact(s){4}", label, body.Position, left, contacts.Count, DescribeContacts(contacts));
            }
            // Written back once, after all passes, so update and FindContacts never see a
            // half-corrected body velocity.
            body.Velocity = velocity;
        }

        private static string DescribeContacts(List<CollisionInfo> contacts)
        {
            // Returns the empty string when there are no contacts, so the printed line ends after
            // the count.
            string text = string.Empty;
            foreach (CollisionInfo ci in contacts)
            {
                text += string.Format("; normal {0} penetration {1:0.####}", ci.normal, ci.penetration);
            }
            return text;
        }

        /// <summary>
        /// Renders every "render" scene object of the objects.
        /// </summary>
        public static void RenderScene(List<TorqueObject> objects, SceneRenderState srs)
        {
            // Interfaces are gathered from all objects before any Render runs. Only those
            // registered under type "render" with an empty name match, since lookup joins type and
            // name with "/".
            List<TorqueInterface> renderInterfaces = new List<TorqueInterface>();
            foreach (TorqueObject obj in objects)
            {
                obj.Components.GetInterfaceList("render", string.Empty, renderInterfaces);
            }
            // The foreach cast throws InvalidCastException if any matching interface is not a
            // ValueInterface<ISceneObject>.
            foreach (ValueInterface<ISceneObject> renderInterface in renderInterfaces)
            {
                // Set before each Render, so code reached from Render can read which object is
                // drawing.
                srs.CurrentSceneObject = renderInterface.Value;
                renderInterface.Value.Render(srs);
            }
        }

        private static void PrintFlags(string title, Shape shape)
        {
            Console.WriteLine(title);
            foreach (Material material in shape.materialList)
            {
                Console.WriteLine("  {0}: {1}", material.Name, material.Flags);
            }
        }

        private static void PrintInstance(RenderInstance ri)
        {
            Console.WriteLine("queued {0} instance of {1}, material {2}, {3} primitive(s)", ri.Type, ri.SceneObject.GetType().Name,
                ri.Material == null ? "(none)" : ri.Material.GetType().Name, ri.PrimitiveCount);
            if (ri.Type == RenderInstance.RenderInstanceType.Shadow)
            {
                // The array is sized from NumVerts so GetData fills exactly the buffer's vertices.
                // Only Shadow instances are read this way, as PCTTBN vertices.
                GFXVertexFormat.PCTTBN[] vertices = new GFXVertexFormat.PCTTBN[ri.NumVerts];
                ri.VertexBuffer.GetData(vertices);
                // Math.Min keeps buffers of fewer than three vertices from indexing past the end.
                for (int i = 0; i < Math.Min(3, vertices.Length); i++)
                {
                    Console.WriteLine("  vertex {0}: u {1:0.###}, v {2:0.###}, alpha {3:0.###}", i, vertices[i].TextureCoordinate.X,
                        vertices[i].TextureCoordinate.Y, vertices[i].Color.W);
                }
            }
        }

        private static void PrintEffect(string title, BaseDXEffect effect)
        {
            // Called after RenderFrame, so it shows the technique and parameters as they stand
            // after the frame.
            Console.WriteLine("{0}: technique {1}", title, effect.Effect.CurrentTechnique.Name);
            foreach (EffectParameter parameter in effect.Effect.Parameters.Values)
            {
                // Textures print by Name, matrices by their translation only, and any other value
                // as it is. A null value matches neither test and prints as empty.
                object value = parameter.Value is Texture ? ((Texture)parameter.Value).Name : parameter.Value;
                if (parameter.Value is Matrix)
                {
                    value = "matrix translating by " + ((Matrix)parameter.Value).Translation;
                }
                Console.WriteLine("  {0} = {1}", parameter.Name, value);
            }
        }
    }
}
