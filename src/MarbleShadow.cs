/*
 * Draws a marble's drop shadow onto level geometry. It finds static triangles that a sphere of the
 * marble's radius would hit while swept along the sun direction, then copies those whole triangles
 * into a vertex buffer with texture coordinates and alpha projected from the light. The triangles
 * are submitted as one shadow render instance. The component registers itself as the owner's
 * render interface and reads its position from the owner's transform interface, so registration
 * fails without that interface. Render runs SetupLights, _FindPolys, a lazy _CreateVB, _FillVB and
 * finally ResetLights. The material, query and result list are static and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using GarageGames.Torque.Core;
using GarageGames.Torque.T3D;
using GarageGames.Torque.GFX;
using GarageGames.Torque.RenderManager;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.Materials;
using GarageGames.Torque.MathUtil;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.Util;

namespace GarageGames.Torque.Examples.MarbleDemo
{
	public class MarbleShadow : TorqueComponent, ISceneObject3D, ILightSetup
	{
		private ValueInterface<Matrix> _worldTransformInterface;
		private ValueInPlaceInterface<ISceneObject> _renderInterface;
		private Resource<VertexBuffer> _vb;
		private static RenderMaterial _material;
		/// <summary>
		/// Half-size of the cube returned by WorldBox, which is also the box used for light setup.
		/// </summary>
		private float _ShadowRadius = 6;
		/// <summary>
		/// Vertex capacity of the buffer made by _CreateVB: 500 vertices, about 166 whole
		/// triangles.
		/// </summary>
		private int _MaxVerts = 500;
		/// <summary>
		/// Radius of the swept sphere, and the distance from the caster that maps to u or v of 0 or
		/// 1.
		/// </summary>
		private float _Radius = 0.5f;
		/// <summary>
		/// Length of the sweep along the light direction; alpha fades from 1 to 0 across it.
		/// </summary>
		private float _ShadowLength = 5.0f;

		private SceneContainerData _sceneContainerData = new SceneContainerData();

		public MarbleShadow()
		{
			_renderInterface = new ValueInPlaceInterface<ISceneObject>();
		}

		#region TorqueComponent implementation

		protected override bool _OnRegister(TorqueObject owner)
		{
			base._OnRegister(owner);

			_worldTransformInterface = Owner.Components.GetInterface("transform", "render") as ValueInterface<Matrix>;

			if (_worldTransformInterface == null)
			{
				// Registration fails when the owner exposes no transform under the "render"
				// interface, since Transform, WorldBox and Render all read it.
				return false;
			}

			return true;
		}

		protected override void _RegisterInterfaces(TorqueObject owner)
		{
			_renderInterface.Value = this;
			owner.RegisterCachedInterface("render", string.Empty, this, _renderInterface);

			base._RegisterInterfaces(owner);
		}

		#endregion

		#region ISceneObject3D implementation

		public Matrix Transform
		{
			get { return _worldTransformInterface.Value; }
		}

		public bool Visible
		{
			get { return true; }
		}

		public float VisibilityLevel
		{
			get { return 1.0f; }
		}

		public TorqueObjectType ObjectType
		{
			get { return TorqueObjectDatabase.Instance.GenericObjectType; }
		}

		public Box3F WorldBox
		{
			get
			{
				// Makes a cube around the marble of half-size _ShadowRadius. For example, a center
				// of (0,0,10) gives a box from (-6,-6,4) to (6,6,16).
				Vector3 center = _worldTransformInterface.Value.Translation;
				Box3F box = new Box3F();
				box.Min = box.Max = center;
				Vector3 halfDim = new Vector3(_ShadowRadius, _ShadowRadius, _ShadowRadius);
				box.Min -= halfDim;
				box.Max += halfDim;
				return box;
			}
		}

		[TorqueCloneIgnore]
		public SceneContainerData SceneContainerData
		{
			get { return _sceneContainerData; }

			set { _sceneContainerData = value; }
		}

		/// <summary>
		/// The shadow takes no part in collision; the setter discards its value.
		/// </summary>
		public OnCollisionDelegate OnCollision
		{
			get { return null; }

			set { }
		}

		public void Render(SceneRenderState srs)
		{
			// The material is looked up once and cached in a static field. If it is not found, the
			// lookup repeats on every Render and nothing is drawn.
			if (_material == null)
			{
				_material = RenderMaterialManager.Lookup("data\\shapes\\marbles\\shadow.png");
			}
			if (_material == null)
			{
				// texture not found, don't render this.
				return;
			}
			SetupLights();
			// Falls back to a light pointing straight down when there is no directional sun.
			Vector3 lightDir = new Vector3(0, 0, -1);
			DirectionalLightInfo sunLight = BaseSceneGraph.Instance.GetLightManager().GetSunLight() as DirectionalLightInfo;
			if (sunLight != null)
			{
				lightDir = sunLight.Direction;
			}
			Vector3 center = _worldTransformInterface.Value.Translation;
			// The search box starts as the marble's own bounds and is stretched by _ShadowLength
			// along each axis, on the side the light points to. For light (0,0,-1) at center
			// (0,0,10), the box (-0.5,-0.5,9.5)-(0.5,0.5,10.5) gets Min.Z moved down to 4.5.
			Box3F box = new Box3F();
			box.Min = box.Max = center;
			Vector3 halfDim = new Vector3(_Radius, _Radius, _Radius);
			box.Min -= halfDim;
			box.Max += halfDim;
			if (lightDir.X > 0)
			{
				box.Max.X += lightDir.X * _ShadowLength;
			}
			else
			{
				box.Min.X += lightDir.X * _ShadowLength;
			}
			if (lightDir.Y > 0)
			{
				box.Max.Y += lightDir.Y * _ShadowLength;
			}
			else
			{
				box.Min.Y += lightDir.Y * _ShadowLength;
			}
			if (lightDir.Z > 0)
			{
				box.Max.Z += lightDir.Z * _ShadowLength;
			}
			else
			{
				box.Min.Z += lightDir.Z * _ShadowLength;
			}

			List<StaticGeometryComponent.Triangle> triList;
			List<Vector3> pointList;
			List<Vector3> normList;
			_FindPolys(box, out triList, out pointList, out normList);
			// The triangle list is null when no static geometry lies in the box, and then nothing
			// is drawn.
			if (triList != null)
			{
				if (_vb.IsNull)
				{
					_CreateVB();
				}
				int numTris = _FillVB(triList, pointList, normList, lightDir, center);
				if (numTris > 0)
				{
					RenderInstance ri = SceneRenderer.RenderManager.AllocateInstance();

					ri.SceneObject = srs.CurrentSceneObject;

					ri.VertexSize = GFXVertexFormat.VertexSize;
					ri.VertexDeclaration = GFXVertexFormat.GetVertexDeclaration(srs.Gfx.Device);
					ri.VertexBuffer = _vb.Instance;
					ri.IndexBuffer = null;
					// The buffer is drawn as a plain, non-indexed triangle list, three vertices
					// per triangle.
					ri.NumVerts = numTris * 3;
					ri.BaseVertex = 0;
					ri.PrimitiveType = PrimitiveType.TriangleList;
					ri.PrimitiveCount = numTris;
					ri.Material = _material;
					ri.StartIndex = 0;
					ri.Type = RenderInstance.RenderInstanceType.Shadow;
					ri.TexU = TextureAddressMode.Clamp;
					ri.TexV = TextureAddressMode.Clamp;
					ri.ProjectionTransform = srs.Projection;
					ri.ObjectTransform = srs.World.Top;
					ri.RotationOnly = Matrix.Identity;

					BaseSceneGraph.Instance.GetLightManager().GetBestLights(ri.Lights);
					SceneRenderer.RenderManager.AddInstance(ri);
				}
			}
			// ResetLights runs on every path past the material check, pairing with the SetupLights
			// call above.
			ResetLights();
		}

		#endregion

		#region ILightSetup implementation

		public void SetupLights()
		{
			BaseSceneGraph.Instance.GetLightManager().SetupLights(null, WorldBox);
		}

		public void ResetLights()
		{
			BaseSceneGraph.Instance.GetLightManager().ResetLights();
		}

		#endregion

		private void _CreateVB()
		{
			// The buffer is created once and reused for every frame's triangles.
			if (!_vb.IsNull)
			{
				return;
			}
			Assert.Fatal(_vb.IsNull, "doh");

			int sizeNeeded = _MaxVerts * GFXVertexFormat.VertexSize;
			_vb = ResourceManager.Instance.CreateVertexBuffer(ResourceProfiles.ManualStaticVBProfile, sizeNeeded);
		}

		private int _FillVB(List<StaticGeometryComponent.Triangle> triList, List<Vector3> pointList, List<Vector3> normList, Vector3 lightDir, Vector3 casterPos)
		{
			float invRad = 1.0f/_Radius;
			float invShadowLength = 1.0f / _ShadowLength;

			Assert.Fatal(!_vb.IsNull, "doh");
			// Requiring a real Z component also keeps lightDir off the X axis, so the cross
			// product below is never zero.
			Assert.Fatal(Math.Abs(lightDir.Z) > 0.3f, "light direction must be downward for shadows to work");
			// Builds two axes across the light. For light (0,0,-1), vaxis = (1,0,0)×(0,0,-1) =
			// (0,1,0) and uaxis = (0,0,-1)×(0,1,0) = (1,0,0).
			Vector3 uaxis = new Vector3(1.0f, 0, 0);
			Vector3 vaxis = Vector3.Cross(uaxis, lightDir);
			vaxis.Normalize();
			uaxis = Vector3.Cross(lightDir, vaxis);
			Vector3 pos1 = casterPos + _ShadowLength * lightDir;
			// The caster center projected on each axis serves as the reference for u, v and alpha.
			float uMin = Vector3.Dot(uaxis, casterPos);
			float vMin = Vector3.Dot(vaxis, casterPos);
			float lMin = Vector3.Dot(lightDir, casterPos);
			int vertCount = 0;
			// The scratch array holds at least _MaxVerts vertices, or three for each candidate
			// triangle if that is more.
			int maxVerts = Math.Max(triList.Count * 3, _MaxVerts);

			GFXVertexFormat.PCTTBN[] vertArray = TorqueUtil.GetScratchArray<GFXVertexFormat.PCTTBN>(maxVerts);

			// Triangles past what the buffer holds are left out.
			for (int i = 0; i < triList.Count && vertCount + 3 <= _MaxVerts; i++)
			{
				// intersect this triangle with a moving sphere, and add the whole triangle if they meet
				float t;
				Vector3 q;
				Vector3 p0 = pointList[triList[i].idx0];
				Vector3 p1 = pointList[triList[i].idx1];
				Vector3 p2 = pointList[triList[i].idx2];
				if (Collision.IntersectMovingSphereTriangle(casterPos, pos1, _Radius, p0, p1, p2, normList[triList[i].normalIdx], out t, out q))
				{
					// find uv coordinates of this point:
					float u = 0.5f * (1 + (Vector3.Dot(p0, uaxis) - uMin) * invRad);
					float v = 0.5f * (1 + (Vector3.Dot(p0, vaxis) - vMin) * invRad);
					// Alpha is 1 at the caster's depth along the light and drops by 1 per
					// _ShadowLength. A vertex 2.5 units further along the light gets alpha 0.5.
					float alpha = 1.0f - ((Vector3.Dot(p0, lightDir) - lMin) * invShadowLength);
					vertArray[vertCount++] = new GFXVertexFormat.PCTTBN(new Vector4(p0.X, p0.Y, p0.Z, 1.0f), new Vector4(1, 1, 1, alpha),
						new Vector2(u, v), new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0));
					u = 0.5f * (1 + (Vector3.Dot(p1, uaxis) - uMin) * invRad);
					v = 0.5f * (1 + (Vector3.Dot(p1, vaxis) - vMin) * invRad);
					alpha = 1.0f - ((Vector3.Dot(p1, lightDir) - lMin) * invShadowLength);
					vertArray[vertCount++] = new GFXVertexFormat.PCTTBN(new Vector4(p1.X, p1.Y, p1.Z, 1.0f), new Vector4(1, 1, 1, alpha),
						new Vector2(u, v), new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0));
					u = 0.5f * (1 + (Vector3.Dot(p2, uaxis) - uMin) * invRad);
					v = 0.5f * (1 + (Vector3.Dot(p2, vaxis) - vMin) * invRad);
					alpha = 1.0f - ((Vector3.Dot(p2, lightDir) - lMin) * invShadowLength);
					vertArray[vertCount++] = new GFXVertexFormat.PCTTBN(new Vector4(p2.X, p2.Y, p2.Z, 1.0f), new Vector4(1, 1, 1, alpha),
						new Vector2(u, v), new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0));
				}
			}
			// The buffer is written only when at least one triangle was hit.
			if (vertCount > 0)
			{
				_vb.Instance.SetData(vertArray, 0, vertCount, SetDataOptions.None);
			}
			return vertCount / 3;
		}

		/// <summary>
		/// Shared static query objects; the result list is cleared before every search.
		/// </summary>
		private static T3DSceneContainerQueryData _query = new T3DSceneContainerQueryData();
		private static List<ISceneContainerObject> _queryResult = new List<ISceneContainerObject>();

		private void _FindPolys(Box3F searchBox, out List<StaticGeometryComponent.Triangle> triangles, out List<Vector3> pointList, out List<Vector3> normList)
		{
			_query.WorldBox = searchBox;
			_query.ResultList = _queryResult;
			_query.ResultList.Clear();
			T3DSceneGraph.Instance.Container.FindObjects(_query);

			// Only the first StaticGeometryComponent found supplies polygons; the method returns
			// as soon as it has them.
			foreach (ISceneObject o in _queryResult)
			{
				StaticGeometryComponent sg = o as StaticGeometryComponent;
				if (sg != null)
				{
					sg.FindPolys(searchBox, out triangles, out pointList, out normList);
					return;
				}
			}
			triangles = null;
			pointList = null;
			normList = null;
		}
	}
}
