/*
 * Supplies a DirectX effect with a base texture, a noise texture, a normal-map texture, specular
 * power and color, the object's world matrix, and the camera position and sun light carried into
 * object space. The texture properties only store a name and invalidate the cached resource. Init
 * then loads any named texture that is not yet loaded before running the base initialisation. Each
 * time effect values are set up, parameter handles are looked up once and cached until Dispose or
 * _ClearEffectParameters clears the loaded flag. Every handle the effect provides is then filled,
 * and the named technique is selected, so Technique must be set before rendering or the fatal
 * assert fires.
 */
using System;
using GarageGames.Torque.Core;
using GarageGames.Torque.MathUtil;
using GarageGames.Torque.SceneGraph;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.GFX;
using Microsoft.Xna.Framework;
using GarageGames.Torque.Materials;
using GarageGames.Torque.Materials.DXEffects;
using GarageGames.Torque.LightingSystem;
using Vector3=Microsoft.Xna.Framework.Vector3;
using Matrix=Microsoft.Xna.Framework.Matrix;

namespace GarageGames.Torque.Examples.MarbleDemo
{
	public class NoiseEffect : BaseDXEffect, ITextureMaterial
	{
		/// <summary>
		/// Hides the base member with `new`; the string is read only at the end of
		/// _SetupEffectValues, where it picks a technique from the effect by name.
		/// </summary>
		public new string Technique
		{
			get { return _currentTechnique; }
			set { _currentTechnique = value; }
		}
		public string BaseTex
		{
			get { return _baseTexName; }
			set
			{
				_baseTexName = value;
				// Invalidating drops the texture loaded under the old name, so Init's IsNull check
				// lets the new name load.
				_baseTex.Invalidate();
			}
		}
		public Resource<Texture> Texture
		{
			get { return _baseTex; }
		}
		public string NoiseTex
		{
			get { return _noiseTexName; }
			set
			{
				_noiseTexName = value;
				_noiseTex.Invalidate();
			}
		}
		public string NormalMap
		{
			get { return _normalMapName; }
			set
			{
				_normalMapName = value;
				_normalMap.Invalidate();
			}
		}
		public float SpecularPower
		{
			get { return _specularPower; }
			set { _specularPower = value; }
		}
		public Vector4 SpecularColor
		{
			get { return _specularColor; }
			set { _specularColor = value; }
		}
		/// <summary>
		/// Setting a texture name to null leaves that texture unloaded, and its effect parameter is
		/// then never set.
		/// </summary>
		protected string _currentTechnique;
		protected string _baseTexName;
		protected string _noiseTexName;
		protected string _normalMapName;
		protected float _specularPower;
		protected Vector4 _specularColor;
		protected Resource<Texture> _baseTex;
		protected Resource<Texture> _noiseTex;
		protected Resource<Texture> _normalMap;
		/// <summary>
		/// True once the handles below have been fetched for the current effect; both Dispose and
		/// _ClearEffectParameters reset it so the handles are fetched again.
		/// </summary>
		protected bool _parametersLoaded;
		/// <summary>
		/// A handle that stays null is skipped when values are set, so an effect without one of
		/// these parameters still renders.
		/// </summary>
		protected EffectParameter _objTransformParameter;
		protected EffectParameter _eyePosParameter;
		protected EffectParameter _lightDirParameter;
		protected EffectParameter _lightDiffParameter;
		protected EffectParameter _lightAmbParameter;
		protected EffectParameter _baseTexParameter;
		protected EffectParameter _noiseTexParameter;
		protected EffectParameter _normalMapParameter;
		protected EffectParameter _specularPowerParameter;
		protected EffectParameter _specularColorParameter;
		/// <summary>
		/// Assigns through the properties rather than the fields, so all three texture resources
		/// are also invalidated.
		/// </summary>
		public void ResetConfiguration()
		{
			Name = String.Empty;
			BaseTex = null;
			NoiseTex = null;
			NormalMap = null;
			SpecularPower = 1.0f;
			SpecularColor = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
		}

		public override void Init(SceneRenderState srs)
		{
			// Each texture loads only when it has a name and nothing is loaded yet, so repeated
			// Init calls do not reload it. Textures are loaded before base.Init runs.
			if (_baseTexName != null && _baseTex.IsNull)
			{
				_baseTex = srs.Gfx.TextureManager.LoadTexture(_baseTexName);
			}
			if (_noiseTexName != null && _noiseTex.IsNull)
			{
				_noiseTex = srs.Gfx.TextureManager.LoadTexture(_noiseTexName);
			}
			if (_normalMapName != null && _normalMap.IsNull)
			{
				_normalMap = srs.Gfx.TextureManager.LoadTexture(_normalMapName);
			}

			base.Init(srs);
		}

		public override void Dispose()
		{
			base.Dispose();
			_parametersLoaded = false;
			_baseTex.Invalidate();
			_noiseTex.Invalidate();
			_normalMap.Invalidate();
		}

		/// <summary>
		/// Each lookup runs only while its handle is null. The strings must match the parameter
		/// names declared in the effect.
		/// </summary>
		protected void _LoadEffectParameters()
		{
			if (_objTransformParameter == null)
			{
				_objTransformParameter = EffectManager.Instance.GetParameter(_effect, "objTrans");
			}
			if (_eyePosParameter == null)
			{
				_eyePosParameter = EffectManager.Instance.GetParameter(_effect, "eyePos");
			}
			if (_lightDirParameter == null)
			{
				_lightDirParameter = EffectManager.Instance.GetParameter(_effect, "lightDir");
			}
			if (_lightDiffParameter == null)
			{
				_lightDiffParameter = EffectManager.Instance.GetParameter(_effect, "lightDiffuse");
			}
			if (_lightAmbParameter == null)
			{
				_lightAmbParameter = EffectManager.Instance.GetParameter(_effect, "lightAmbient");
			}
			if (_baseTexParameter == null)
			{
				_baseTexParameter = EffectManager.Instance.GetParameter(_effect, "baseTex");
			}
			if (_noiseTexParameter == null)
			{
				_noiseTexParameter = EffectManager.Instance.GetParameter(_effect, "noiseTex");
			}
			if (_normalMapParameter == null)
			{
				_normalMapParameter = EffectManager.Instance.GetParameter(_effect, "normalMap");
			}
			if (_specularPowerParameter == null)
			{
				_specularPowerParameter = EffectManager.Instance.GetParameter(_effect, "specularPower");
			}
			if (_specularColorParameter == null)
			{
				_specularColorParameter = EffectManager.Instance.GetParameter(_effect, "specularColor");
			}
		}

		protected override void _ClearEffectParameters()
		{
			base._ClearEffectParameters();
			_parametersLoaded = false;
			_objTransformParameter = null;
			_eyePosParameter = null;
			_lightDirParameter = null;
			_lightDiffParameter = null;
			_lightAmbParameter = null;
			_baseTexParameter = null;
			_noiseTexParameter = null;
			_normalMapParameter = null;
			_specularPowerParameter = null;
			_specularColorParameter = null;
		}

		protected override void _SetupEffectValues(SceneRenderState srs)
		{
			base._SetupEffectValues(srs);

			if (!_parametersLoaded)
			{
				_LoadEffectParameters();
				_parametersLoaded = true;
			}
			Matrix worldMat = srs.World.Top;
			if (_objTransformParameter != null)
			{
				_objTransformParameter.SetValue(worldMat);
			}
			// The inverse world matrix carries the camera position and, below, the sun direction
			// into the object's own space, matching the space of objTrans-relative vertex data.
			Matrix invWorldMat = Matrix.Invert(worldMat);
			Vector3 cameraPos = srs.CameraPosition;
			Vector3 objCameraPos = MatrixUtil.MatMulP(ref cameraPos, ref invWorldMat);
			if (_eyePosParameter != null)
			{
				// The eye position goes out as a Vector4 with w of 0.
				_eyePosParameter.SetValue(new Vector4(objCameraPos.X, objCameraPos.Y, objCameraPos.Z, 0.0f));
			}
			// If the sun is missing or not a DirectionalLightInfo, the three light parameters are
			// not set this pass.
			DirectionalLightInfo sunLight = BaseSceneGraph.Instance.GetLightManager().GetSunLight() as DirectionalLightInfo;
			if (sunLight != null)
			{
				Vector3 lightDir = sunLight.Direction;
				Vector3 lightDiffuse = sunLight.DiffuseColor;
				Vector3 lightAmbient = sunLight.AmbientColor;
				lightDir = MatrixUtil.MatMulV(ref lightDir, ref invWorldMat);
				if (_lightDirParameter != null)
				{
					_lightDirParameter.SetValue(new Vector4(lightDir.X, lightDir.Y, lightDir.Z, 0.0f));
				}
				if (_lightDiffParameter != null)
				{
					_lightDiffParameter.SetValue(new Vector4(lightDiffuse.X, lightDiffuse.Y, lightDiffuse.Z, 1.0f));
				}
				if (_lightAmbParameter != null)
				{
					_lightAmbParameter.SetValue(new Vector4(lightAmbient.X, lightAmbient.Y, lightAmbient.Z, 1.0f));
				}
			}
			// A texture that has not loaded is skipped rather than bound as empty.
			if (_baseTexParameter != null && !_baseTex.IsNull)
			{
				_baseTexParameter.SetValue(_baseTex.Instance);
			}
			if (_noiseTexParameter != null && !_noiseTex.IsNull)
			{
				_noiseTexParameter.SetValue(_noiseTex.Instance);
			}
			if (_normalMapParameter != null && !_normalMap.IsNull)
			{
				_normalMapParameter.SetValue(_normalMap.Instance);
			}
			if (_specularPowerParameter != null)
			{
				_specularPowerParameter.SetValue(_specularPower);
			}
			if (_specularColorParameter != null)
			{
				_specularColorParameter.SetValue(_specularColor);
			}
			// The technique is looked up by name in the effect's Techniques collection each time
			// values are set up.
			Assert.Fatal(_currentTechnique != null, "doh, no technique set!");
			_effect.Instance.CurrentTechnique = _effect.Instance.Techniques[_currentTechnique];
		}
	}
}
