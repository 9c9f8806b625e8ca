// Stand-in for the game engine's scene graph and lighting (GarageGames.Torque.SceneGraph,
// GarageGames.Torque.T3D, GarageGames.Torque.LightingSystem), which can't be had here: a container
// of scene objects searched by box, the render state that components draw with, and a light
// manager holding the scene's sun.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using GarageGames.Torque.GFX;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.MathUtil;

namespace GarageGames.Torque.SceneGraph
{
    public delegate void OnCollisionDelegate();

    public class SceneContainerData
    {
    }

    public interface ISceneObject
    {
        void Render(SceneRenderState srs);
    }

    public interface ISceneContainerObject
    {
        Box3F WorldBox { get; }
    }

    public interface ISceneObject3D : ISceneObject, ISceneContainerObject
    {
    }

    /// <summary>
    /// The scene graph; the one made last is the Instance.
    /// </summary>
    public class BaseSceneGraph
    {
        private LightManager _lightManager = new LightManager();

        public BaseSceneGraph()
        {
            Instance = this;
        }

        public static BaseSceneGraph Instance { get; private set; }

        public LightManager GetLightManager()
        {
            return _lightManager;
        }
    }

    public class MatrixStack
    {
        private Stack<Matrix> _stack = new Stack<Matrix>(new Matrix[] { Matrix.Identity });

        public Matrix Top
        {
            get { return _stack.Peek(); }
        }

        public void Push(Matrix matrix)
        {
            _stack.Push(matrix);
        }

        public void Pop()
        {
            _stack.Pop();
        }
    }

    /// <summary>
    /// What is being drawn, from where and with what.
    /// </summary>
    public class SceneRenderState
    {
        public GFXDevice Gfx { get; } = new GFXDevice();

        /// <summary>
        /// Its top is the transform of the object being drawn.
        /// </summary>
        public MatrixStack World { get; } = new MatrixStack();

        public Matrix CameraTransform { get; set; } = Matrix.Identity;

        public Vector3 CameraPosition
        {
            get { return CameraTransform.Translation; }
        }

        public Matrix Projection { get; set; } = Matrix.Identity;

        public ISceneObject CurrentSceneObject { get; set; }
    }
}

namespace GarageGames.Torque.T3D
{
    using GarageGames.Torque.SceneGraph;

    public class T3DSceneContainerQueryData
    {
        public Box3F WorldBox;
        public List<ISceneContainerObject> ResultList;
    }

    public class T3DSceneContainer
    {
        private List<ISceneContainerObject> _objects = new List<ISceneContainerObject>();

        public void AddObject(ISceneContainerObject obj)
        {
            _objects.Add(obj);
        }

        /// <summary>
        /// Adds to the query's result list every held object whose world box meets the query's.
        /// </summary>
        public void FindObjects(T3DSceneContainerQueryData query)
        {
            foreach (ISceneContainerObject obj in _objects)
            {
                if (obj.WorldBox.Overlaps(query.WorldBox))
                {
                    query.ResultList.Add(obj);
                }
            }
        }
    }

    public class T3DSceneGraph : BaseSceneGraph
    {
        public static new T3DSceneGraph Instance
        {
            get { return (T3DSceneGraph)BaseSceneGraph.Instance; }
        }

        public T3DSceneContainer Container { get; } = new T3DSceneContainer();
    }
}

namespace GarageGames.Torque.LightingSystem
{
    using GarageGames.Torque.SceneGraph;

    public interface ILightSetup
    {
    }

    public class LightInfo
    {
    }

    public class DirectionalLightInfo : LightInfo
    {
        public Vector3 Direction;
        public Vector3 DiffuseColor;
        public Vector3 AmbientColor;
    }

    /// <summary>
    /// Hands out the scene's lights to the object that set them up, until it resets them.
    /// </summary>
    public class LightManager
    {
        private List<LightInfo> _activeLights = new List<LightInfo>();

        /// <summary>
        /// The scene's sun, or null.
        /// </summary>
        public LightInfo SunLight { get; set; }

        public LightInfo GetSunLight()
        {
            return SunLight;
        }

        public void SetupLights(ISceneObject obj, Box3F box)
        {
            _activeLights.Clear();
            if (SunLight != null)
            {
                _activeLights.Add(SunLight);
            }
        }

        public void ResetLights()
        {
            _activeLights.Clear();
        }

        public void GetBestLights(List<LightInfo> lights)
        {
            lights.AddRange(_activeLights);
        }
    }
}
