// Stand-in for the game engine's shape renderer (GarageGames.Torque.TS), which can't be had here:
// a shape is only its list of materials, and drawing it queues one render instance for each,
// with the render material registered under the material's name.
using Microsoft.Xna.Framework;
using GarageGames.Torque.Core;
using GarageGames.Torque.Materials;
using GarageGames.Torque.RenderManager;
using GarageGames.Torque.SceneGraph;

namespace GarageGames.Torque.TS
{
    [System.Flags]
    public enum MaterialFlags
    {
        None = 0,
        EnviroMapped = 1,
    }

    public class Material
    {
        public string Name;
        public MaterialFlags Flags;
    }

    public class Shape
    {
        public Material[] materialList;
    }

    public class ShapeInstance
    {
        private Shape _shape;

        public ShapeInstance(Shape shape)
        {
            _shape = shape;
        }

        public Shape GetShape()
        {
            return _shape;
        }
    }

    /// <summary>
    /// Draws the shape the program gives it, at the owner's "transform"/"render" transform, as one
    /// of the object's "render" scene objects. Registering fails without that transform.
    /// </summary>
    public class TSRenderComponent : TorqueComponent, ISceneObject
    {
        protected ShapeInstance _shapeInstance;
        private ValueInterface<Matrix> _transformInterface;
        private ValueInPlaceInterface<ISceneObject> _renderInterface = new ValueInPlaceInterface<ISceneObject>();

        public Shape Shape { get; set; }

        public override void CopyTo(TorqueComponent obj)
        {
            base.CopyTo(obj);
            ((TSRenderComponent)obj).Shape = Shape;
        }

        protected internal override void _RegisterInterfaces(TorqueObject owner)
        {
            _renderInterface.Value = this;
            owner.RegisterCachedInterface("render", string.Empty, this, _renderInterface);
            base._RegisterInterfaces(owner);
        }

        protected internal override bool _OnRegister(TorqueObject owner)
        {
            base._OnRegister(owner);
            _shapeInstance = new ShapeInstance(Shape);
            _transformInterface = owner.Components.GetInterface("transform", "render") as ValueInterface<Matrix>;
            return _transformInterface != null;
        }

        public virtual void Render(SceneRenderState srs)
        {
            foreach (Material material in _shapeInstance.GetShape().materialList)
            {
                RenderInstance ri = SceneRenderer.RenderManager.AllocateInstance();
                ri.Type = RenderInstance.RenderInstanceType.Mesh;
                ri.SceneObject = this;
                ri.Material = RenderMaterialManager.Lookup(material.Name);
                ri.ObjectTransform = _transformInterface.Value;
                SceneRenderer.RenderManager.AddInstance(ri);
            }
        }
    }
}
