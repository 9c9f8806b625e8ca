/*
 * Renders a material through a DirectX effect that combines a base texture, a normal map, a
 * cubemap, one directional sun light and specular settings. Init loads the textures named by the
 * properties and builds the cubemap when missing, then runs the base setup. On each render,
 * _SetupEffectValues fetches the effect parameters once. It then fills them with object-space
 * camera and light values and the loaded resources, and selects the technique by name. Dispose and
 * _ClearEffectParameters reset the loaded flag, so the parameters are fetched again on the next
 * setup.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GarageGames.Torque.Core;
using GarageGames.Torque.Materials;
using GarageGames.Torque.Materials.DXEffects;
using GarageGames.Torque.SceneGraph;
using GarageGames.Torque.LightingSystem;
using GarageGames.Torque.T3D;

namespace GarageGames.Torque.Examples.MarbleDemo
{
    public class MarbleEffect : BaseDXEffect, ITextureMaterial, ICubemapMaterial
    {
        #region Protected members

        /// <summary>
        /// Name of the technique selected at the end of _SetupEffectValues. It must be set before
        /// rendering, or the assertion there fires.
        /// </summary>
        protected string _currentTechnique;
        /// <summary>
        /// Init loads a texture only when its name is not null, so a null name leaves that slot
        /// without a texture.
        /// </summary>
        protected string _baseTexName;
        protected string _normalMapName;
        protected string _cubeMapName = string.Empty;

        protected float _specularPower;
        protected Vector4 _specularColor;

        /// <summary>
        /// Holds the cubemap. Init builds the map when it is missing, and Dispose cleans it up and
        /// drops this reference.
        /// </summary>
        protected CubemapData _cubeData;

        protected Resource<Texture> _baseTex;
        protected Resource<Texture> _normalMap;

        /// <summary>
        /// True once the parameters below have been fetched from the current effect. Dispose and
        /// _ClearEffectParameters set it back to false.
        /// </summary>
        protected bool _parametersLoaded;

        // Cached EffectParameters
        protected EffectParameter _objTransformParameter;
        /// <summary>
        /// Every use below checks these for null, so a parameter the lookup does not return is
        /// simply never set.
        /// </summary>
        protected EffectParameter _eyePosParameter;
        protected EffectParameter _lightPosParameter;
        protected EffectParameter _lightDirParameter;
        protected EffectParameter _lightDiffParameter;
        protected EffectParameter _lightAmbParameter;
        protected EffectParameter _cubeTransformParameter;
        protected EffectParameter _cubeEyeVecParameter;
        protected EffectParameter _baseTexParameter;
        protected EffectParameter _normalMapParameter;
        protected EffectParameter _cubeMapParameter;
        protected EffectParameter _specularPowerParameter;
        protected EffectParameter _specularColorParameter;

        protected bool _riInserted;

        #endregion

        #region ITextureMaterial members

        /// <summary>
        /// Determines shader to use for this effect based on the effect's name
        /// </summary>
        public string Technique
        {
            get { return _currentTechnique; }
            set { _currentTechnique = value; }
        }

        /// <summary>
        /// Gets or sets the base texture for this material.
        /// </summary>
        public string BaseTex
        {
            get { return _baseTexName; }
            set
            {
                // Changing the name invalidates the loaded texture, so Init can load the new name,
                // since Init loads only while the resource IsNull.
                _baseTexName = value;
                _baseTex.Invalidate();
            }
        }

        /// <summary>
        /// Resource for the base texture.
        /// </summary>
        public Resource<Texture> Texture
        {
            get { return _baseTex; }
        }

        #endregion

        #region ICubemapMaterial members

        /// <summary>
        /// Gets or sets the normal map texture for this material.
        /// </summary>
        public string NormalMap
        {
            get { return _normalMapName; }
            set
            {
                // Same pattern as BaseTex, applied to the normal map.
                _normalMapName = value;
                _normalMap.Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets the starting cubemap to use when rendering effect.
        /// </summary>
        public string CubemapName
        {
            get { return _cubeMapName; }
            set { _cubeMapName = value; }
        }

        /// <summary>
        /// Gets or sets the CubemapData object.
        /// </summary>
        /// 
        public CubemapData CubemapData
        {
            get { return _cubeData; }
            set { _cubeData = value; }
        }

        #endregion

        /// <summary>
        /// The strength of the specular color.
        /// </summary>
        public float SpecularPower
        {
            get { return _specularPower; }
            set { _specularPower = value; }
        }

        /// <summary>
        /// The falloff of the specular color from the center to the edge.
        /// </summary>
        public Vector4 SpecularColor
        {
            get { return _specularColor; }
            set { _specularColor = value; }
        }

        #region TSMaterial members

        /// <summary>
        /// Returns the material to defaults: no name, technique, textures or cubemap data, specular
        /// power 1 and white specular color. Setting the names to null goes through the setters,
        /// which also invalidate any loaded textures.
        /// </summary>
        public void ResetConfiguration()
        {
            this.Name = string.Empty;

            this.Technique = string.Empty;
            this.BaseTex = null;
            this.NormalMap = null;

            this.CubemapData = null;

            this.SpecularPower = 1.0f;
            this.SpecularColor = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        }

        #endregion

        #region DXEffectMaterial overrides

        /// <summary>
        /// Loads only what is named and not yet loaded, so repeated calls do not reload anything.
        /// The base initialisation runs after these loads.
        /// </summary>
        public override void Init(SceneRenderState srs)
        {
            if (_baseTexName != null && _baseTex.IsNull)
            {
                _baseTex = srs.Gfx.TextureManager.LoadTexture(_baseTexName);
            }

            if (_normalMapName != null && _normalMap.IsNull)
            {
                _normalMap = srs.Gfx.TextureManager.LoadTexture(_normalMapName);
            }

            if (_cubeData != null && _cubeData.Cubemap == null)
            {
                _cubeData.createMap();
            }

            base.Init(srs);
        }
        
        /// <summary>
        /// After the base dispose, cleans up the cubemap, invalidates both textures and forgets the
        /// cube data. The texture names stay set, so a later Init can reload them, but CubemapData
        /// must be assigned again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (_cubeData != null && _cubeData.Cubemap != null)
            {
                _cubeData.Cubemap.Cleanup();
            }

            _parametersLoaded = false;

            _baseTex.Invalidate();
            _normalMap.Invalidate();

            _cubeData = null;
        }

        /// <summary>
        /// Cache all the EffectParameters associated with this effect.
        /// </summary>
        protected void _LoadEffectParameters()
        {
            // Only entries that are still null are fetched, so calling this again retries just the
            // lookups that returned nothing.
            if (_objTransformParameter == null)
            {
                _objTransformParameter = EffectManager.Instance.GetParameter(_effect, "objTrans");
            }

            if (_eyePosParameter == null)
            {
                _eyePosParameter = EffectManager.Instance.GetParameter(_effect, "eyePos");
            }

            if (_lightPosParameter == null)
            {
                _lightPosParameter = EffectManager.Instance.GetParameter(_effect, "lightPos");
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

            if (_cubeTransformParameter == null)
            {
                _cubeTransformParameter = EffectManager.Instance.GetParameter(_effect, "cubeTrans");
            }

            if (_cubeEyeVecParameter == null)
            {
                _cubeEyeVecParameter = EffectManager.Instance.GetParameter(_effect, "cubeEyeVec");
            }

            if (_baseTexParameter == null)
            {
                _baseTexParameter = EffectManager.Instance.GetParameter(_effect, "baseTex");
            }

            if (_normalMapParameter == null)
            {
                _normalMapParameter = EffectManager.Instance.GetParameter(_effect, "normalMap");
            }

            if (_cubeMapParameter == null)
            {
                _cubeMapParameter = EffectManager.Instance.GetParameter(_effect, "cubeMap");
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

        /// <summary>
        /// Nulling every cached parameter along with the flag makes the next _SetupEffectValues
        /// fetch them all again.
        /// </summary>
        protected override void _ClearEffectParameters()
        {
            base._ClearEffectParameters();

            _parametersLoaded = false;

            _objTransformParameter = null;
            _eyePosParameter = null;
            _lightPosParameter = null;
            _lightDirParameter = null;
            _lightDiffParameter = null;
            _lightAmbParameter = null;
            _cubeTransformParameter = null;
            _cubeEyeVecParameter = null;
            _baseTexParameter = null;
            _normalMapParameter = null;
            _cubeMapParameter = null;
            _specularPowerParameter = null;
            _specularColorParameter = null;
        }

        /// <summary>
        /// Setup the values in the graphics device (Effect parameters).
        /// </summary>
        /// <param name="srs"></param>
        protected override void _SetupEffectValues(SceneRenderState srs)
        {
            base._SetupEffectValues(srs);

            // load parameters if we need to
            if (!_parametersLoaded)
            {
                // Parameters are fetched lazily on the first setup after a load or clear, when
                // _effect is available.
                _LoadEffectParameters();
                _parametersLoaded = true;
            }

            // The top of the world stack is the current object's transform. Its inverse below maps
            // world values into object space for the shader.
            Matrix xform = srs.World.Top;
            if (_objTransformParameter != null)
            {
                _objTransformParameter.SetValue(xform);
            }

            // Compute everything in object space
            Vector3 objPos = xform.Translation;
            Matrix iObjXform = Matrix.Invert(xform);

            Matrix camXform = srs.CameraTransform;
            Vector3 camPos = camXform.Translation;
            // The camera position is moved into object space and passed to eyePos with w set to 0.
            Vector3 modCamPos = Vector3.Transform(camPos, iObjXform);

            if (_eyePosParameter != null)
            {
                _eyePosParameter.SetValue(new Vector4(modCamPos.X, modCamPos.Y, modCamPos.Z, 0.0f));
            }
                        
            // Were we setup by a sunlight?
            DirectionalLightInfo dirLight = BaseSceneGraph.Instance.GetLightManager().GetSunLight() as DirectionalLightInfo;
            if (dirLight != null)
            {
                // A position is formed 10000 units along the sun direction. For example, direction
                // (0,-1,0) gives (0,-10000,0) before the object-space transform. It is sent as a
                // point with w set to 1.
                Vector3 lightPos = dirLight.Direction * 10000.0f;
                Vector3 lightDir = dirLight.Direction;
                Vector3 lightDiff = dirLight.DiffuseColor;
                Vector3 lightAmb = dirLight.AmbientColor;

                lightPos = Vector3.Transform(lightPos, iObjXform);
                if (_lightPosParameter != null)
                {
                    _lightPosParameter.SetValue(new Vector4(lightPos.X, lightPos.Y, lightPos.Z, 1.0f));
                }
                                
                // TransformNormal ignores translation, so the direction is only rotated and scaled
                // into object space. It is sent with w set to 0.
                lightDir = Vector3.TransformNormal(lightDir, iObjXform);
                if (_lightDirParameter != null)
                {
                    _lightDirParameter.SetValue(new Vector4(lightDir.X, lightDir.Y, lightDir.Z, 0.0f));
                }

                // Colors are padded to Vector4 with alpha 1. Without a directional sun light, none
                // of the four light parameters are updated here.
                if (_lightDiffParameter != null)
                {
                    _lightDiffParameter.SetValue(new Vector4(lightDiff.X, lightDiff.Y, lightDiff.Z, 1.0f));
                }

                if (_lightAmbParameter != null)
                {
                    _lightAmbParameter.SetValue(new Vector4(lightAmb.X, lightAmb.Y, lightAmb.Z, 1.0f));
                }
            }

            // Modify so we don't get any of the vertex translations any more.
            // We're using the useful part of iXform.
            Matrix modXform = iObjXform;

            // Zeroing the translation keeps only the rotation and scale of the inverse, so the
            // matrix turns directions without offsetting them.
            modXform.Translation = Vector3.Zero;
            if (_cubeTransformParameter != null)
            {
                _cubeTransformParameter.SetValue(modXform);
            }

            // Unlike eyePos, this vector stays in world space: it is the camera position minus the
            // object position.
            Vector3 cameraCube = camPos - objPos;
            if (_cubeEyeVecParameter != null)
            {
                _cubeEyeVecParameter.SetValue(new Vector4(cameraCube.X, cameraCube.Y, cameraCube.Z, 1.0f));
            }

            // Textures and the cubemap are bound only when loaded. Otherwise their parameters are
            // left untouched by this setup.
            if (_baseTexParameter != null && !_baseTex.IsNull)
            {
                _baseTexParameter.SetValue(_baseTex.Instance);
            }

            if (_normalMapParameter != null && !_normalMap.IsNull)
            {
                _normalMapParameter.SetValue(_normalMap.Instance);
            }

            if (_cubeMapParameter != null && _cubeData != null && _cubeData.Cubemap != null)
            {
                _cubeMapParameter.SetValue(_cubeData.Cubemap.Texture);
            }

            if (_specularPowerParameter != null)
            {
                _specularPowerParameter.SetValue(_specularPower);
            }

            if (_specularColorParameter != null)
            {
                _specularColorParameter.SetValue(_specularColor);
            }

            // Assert if technique wasn't set.
            Assert.Fatal(_currentTechnique != null, "doh, no technique set!");
            // The technique is looked up by name on every setup, so a change to Technique takes
            // effect on the next render.
            _effect.Instance.CurrentTechnique = _effect.Instance.Techniques[_currentTechnique];
        }
        #endregion
    }
}
