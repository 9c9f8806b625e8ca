// Stand-in for the game engine's renderer (GarageGames.Torque.GFX, GarageGames.Torque.XNA,
// GarageGames.Torque.RenderManager, GarageGames.Torque.Materials), which can't be had here: it
// draws nothing. Render instances are queued for the frame, and the frame sets up the material of
// each one as a renderer does before drawing; materials load their effects and textures from data
// files beside the program.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.Core;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.Materials;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.Util;

namespace GarageGames.Torque.XNA
{
    public class TextureManager
    {
        /// <summary>
        /// The texture in the named file, or an empty resource when there is no such file.
        /// </summary>
        public Resource<Texture> LoadTexture(string name)
        {
            if (!File.Exists(TorqueUtil.GetFullPath(name)))
            {
                return new Resource<Texture>();
            }
            return new Resource<Texture>(new Texture(name));
        }
    }
}

namespace GarageGames.Torque.GFX
{
    using GarageGames.Torque.XNA;

    public class GFXDevice
    {
        public GraphicsDevice Device { get; } = new GraphicsDevice();

        public TextureManager TextureManager { get; } = new TextureManager();
    }

    public static class GFXVertexFormat
    {
        /// <summary>
        /// Position, color, texture coordinate, tangent, binormal and normal.
        /// </summary>
        public struct PCTTBN
        {
            public Vector4 Position;
            public Vector4 Color;
            public Vector2 TextureCoordinate;
            public Vector4 Tangent;
            public Vector4 Binormal;
            public Vector4 Normal;

            public PCTTBN(Vector4 position, Vector4 color, Vector2 textureCoordinate, Vector4 tangent, Vector4 binormal, Vector4 normal)
            {
                Position = position;
                Color = color;
                TextureCoordinate = textureCoordinate;
                Tangent = tangent;
                Binormal = binormal;
                Normal = normal;
            }
        }

        public static int VertexSize
        {
            get { return Unsafe.SizeOf<PCTTBN>(); }
        }

        public static VertexDeclaration GetVertexDeclaration(GraphicsDevice device)
        {
            return new VertexDeclaration();
        }
    }
}

namespace GarageGames.Torque.RenderManager
{
    public class RenderInstance
    {
        public enum RenderInstanceType
        {
            Mesh,
            Shadow,
        }

        public RenderInstanceType Type;
        public ISceneObject SceneObject;
        public RenderMaterial Material;
        public int VertexSize;
        public VertexDeclaration VertexDeclaration;
        public VertexBuffer VertexBuffer;
        public IndexBuffer IndexBuffer;
        public int NumVerts;
        public int BaseVertex;
        public int StartIndex;
        public PrimitiveType PrimitiveType;
        public int PrimitiveCount;
        public TextureAddressMode TexU;
        public TextureAddressMode TexV;
        public Matrix ObjectTransform;
        public Matrix ProjectionTransform;
        public Matrix RotationOnly;
        public List<LightInfo> Lights = new List<LightInfo>();
    }

    /// <summary>
    /// Queues render instances for the frame.
    /// </summary>
    public class RenderInstanceManager
    {
        public List<RenderInstance> Instances { get; } = new List<RenderInstance>();

        public RenderInstance AllocateInstance()
        {
            return new RenderInstance();
        }

        public void AddInstance(RenderInstance ri)
        {
            Instances.Add(ri);
        }

        /// <summary>
        /// Sets up the material of each queued instance, with the instance's transform on top of
        /// the world stack, and empties the queue.
        /// </summary>
        public void RenderFrame(SceneRenderState srs)
        {
            foreach (RenderInstance ri in Instances)
            {
                if (ri.Material != null)
                {
                    srs.World.Push(ri.ObjectTransform);
                    ri.Material.SetupEffect(srs, ri);
                    srs.World.Pop();
                }
            }
            Instances.Clear();
        }
    }

    public static class SceneRenderer
    {
        public static readonly RenderInstanceManager RenderManager = new RenderInstanceManager();
    }
}

namespace GarageGames.Torque.Materials
{
    using GarageGames.Torque.RenderManager;

    public interface ITextureMaterial
    {
    }

    public interface ICubemapMaterial
    {
    }

    public class RenderMaterial
    {
        public string Name { get; set; }

        /// <summary>
        /// Called before an instance drawn with this material is drawn.
        /// </summary>
        public virtual void SetupEffect(SceneRenderState srs, RenderInstance ri)
        {
        }
    }

    /// <summary>
    /// A material that draws with one texture, loaded on first use.
    /// </summary>
    public class SimpleMaterial : RenderMaterial
    {
        public string TextureFilename { get; set; }

        public Resource<Texture> Texture { get; private set; }

        public override void SetupEffect(SceneRenderState srs, RenderInstance ri)
        {
            if (Texture.IsNull)
            {
                Texture = srs.Gfx.TextureManager.LoadTexture(TextureFilename);
            }
        }
    }

    /// <summary>
    /// The materials the scene registered, by name.
    /// </summary>
    public static class RenderMaterialManager
    {
        private static Dictionary<string, RenderMaterial> _materials = new Dictionary<string, RenderMaterial>();

        public static void Add(string name, RenderMaterial material)
        {
            _materials[name] = material;
        }

        /// <summary>
        /// The material registered under the name, or null.
        /// </summary>
        public static RenderMaterial Lookup(string name)
        {
            RenderMaterial material;
            _materials.TryGetValue(name, out material);
            return material;
        }
    }

    public class EffectManager
    {
        public static readonly EffectManager Instance = new EffectManager();

        /// <summary>
        /// The effect's parameter of this name, or null when the effect doesn't declare it.
        /// </summary>
        public EffectParameter GetParameter(Resource<Effect> effect, string name)
        {
            EffectParameter parameter;
            effect.Instance.Parameters.TryGetValue(name, out parameter);
            return parameter;
        }
    }

    public class Cubemap
    {
        public Texture Texture { get; set; }

        public void Cleanup()
        {
            Texture = null;
        }
    }

    public class CubemapData
    {
        public Cubemap Cubemap { get; private set; }

        /// <summary>
        /// Builds the cube texture, a blank one here.
        /// </summary>
        public void createMap()
        {
            Cubemap = new Cubemap();
            Cubemap.Texture = new Texture("cubemap");
        }
    }
}

namespace GarageGames.Torque.Materials.DXEffects
{
    using GarageGames.Torque.RenderManager;

    /// <summary>
    /// A material drawn with the effect in the file EffectFilename names.
    /// </summary>
    public class BaseDXEffect : RenderMaterial
    {
        protected Resource<Effect> _effect;

        public string EffectFilename { get; set; }

        public Effect Effect
        {
            get { return _effect.Instance; }
        }

        /// <summary>
        /// Loads the effect when none is loaded.
        /// </summary>
        public virtual void Init(SceneRenderState srs)
        {
            if (_effect.IsNull)
            {
                _effect = new Resource<Effect>(new Effect(srs.Gfx.Device, File.ReadAllText(TorqueUtil.GetFullPath(EffectFilename))));
                _ClearEffectParameters();
            }
        }

        public virtual void Dispose()
        {
            _effect.Invalidate();
        }

        protected virtual void _ClearEffectParameters()
        {
        }

        protected virtual void _SetupEffectValues(SceneRenderState srs)
        {
        }

        public override void SetupEffect(SceneRenderState srs, RenderInstance ri)
        {
            Init(srs);
            _SetupEffectValues(srs);
        }
    }
}
