using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
    /// <summary>
    /// Abstract, statically transformed model.
    /// </summary>
    public abstract class PEModel : PEBase
    {
        /// <summary>
        /// Needed to differ the render methods.
        /// </summary>
        public enum RenderType
        {
            Scene,
            Refraction,
            Reflection,
            Shadow
        }

        /// <summary>
        /// The type of the highlight effect.
        /// </summary>
        public enum HighlightType
        {
            Off,                       //no highlight
            Enlighted,                 //highlights the object for the player to see
            EnlightedPlayerBlue,       //highlights the object for the player to see (blue color)
            EnlightedPlayerYellow,     //highlights the object for the player to see (yellow color)
            EnlightedPlayerGreen,      //highlights the object for the player to see (green color)
            EnlightedPlayerRed,        //highlights the object for the player to see (red color)
            EnlightedGreen,            //highlights the object in green
            EnlightedRed,              //highlights the object in red
            Dimmed,                    //highlights the object by dimming
            Blink                      //makes the object blink
        }

        #region FIELDS
        protected Model model;                                          //XNA Model class containing the model data 
        protected Effect effect;                                        //XNA Effect class containing the effect
        
        //the effect's technique
        protected EffectTechnique etStaticModel;
        protected EffectTechnique etStaticShadowMap;

        //parameters of the effect (constants)
        protected EffectParameter epViewProjection;
        protected EffectParameter epShadowViewProjectionScaleBias;
        protected EffectParameter epCameraPosition;
        protected EffectParameter epClipPlaneHeight;
        protected EffectParameter epWindModifier;
        protected EffectParameter epApplyGlowingEdgeEffect;
        protected EffectParameter epLight1Direction;
        protected EffectParameter epLight1Color;
        protected EffectParameter epLight2Direction;
        protected EffectParameter epLight2Color;
        protected EffectParameter epSpecularPower;
        protected EffectParameter epSpecularIntensity;
        protected EffectParameter epTexture;
        protected EffectParameter epNormalMap;
        protected EffectParameter epApplyNormalMap;
        protected EffectParameter epShadowMap;
        protected EffectParameter epApplyShadowMap;
        protected EffectParameter epCloudsTexture;

        //parameters of the effect (dynamic)
        protected EffectParameter epWorldTransform;
        protected EffectParameter epAlpha;
        protected EffectParameter epAmbientColor;

        protected Texture2D texture;                                //the model texture
        protected Texture2D normalMap;                              //holds dents and cracks

        protected Color ambientColor = PEGame.AmbientColor_Standard;//the model's materials ambience color factor
        protected Color highlightedAmbientColor;                    //the highlighted ambient color calculated out of ambientColor
        protected float specularIntensity;                          //the specular intensity of the texture
        protected float specularPower = 32f;                        //the brightness of the specular light on the model
        protected bool applyGlowingEdgeEffect;                      //if the glowing edge effect should be applied to the model
        protected HighlightType highlight;                          //the current highlight effect

        protected Vector3 position;                                 //model position
        protected Vector3 rotation = Vector3.Zero;                  //model rotation
        protected Matrix transformMatrix;                           //scale, rotation and translation of the model

        protected bool isVisible = true;                            //if the model should be drawn or not
        protected bool applyShadow = true;                          //if the model gets shadows
        protected bool throwShadow = true;                          //if the model throws a shadow
        protected bool isRefracted = true;                          //if the model gets drawn into the refraction map
        protected bool isReflected = true;                          //if the model gets drawn into the reflection map

        protected bool blendIn;                                     //if the model should blend in
        protected bool blendOut;                                    //if the model should blend out
        public float alpha = 1f;                                    //the models alpha value (especially for blending)

        protected float scale = 1f;                                 //the scale of the model
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a PEModel.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        public PEModel(PEGame game) : base(game)
        {
            highlightedAmbientColor = ambientColor;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Loads this component.
        /// </summary>
        /// <param name="contentManager">The ContentManager used to load this component.</param>
        public virtual void LoadContent(ContentManager contentManager)
        {
            // The model and the effect handles must be set before drawing; DrawModel and
            // DrawShadow always use Meshes[0] and this single effect.
            if (contentManager == null)
                throw new Exception("The ContentManager is null!");

            if (model == null)
                throw new Exception("There is no Model loaded! This is a " + this.ToString());

            // The draw code renders only the first mesh with one effect, so any other layout is
            // rejected here instead of rendering partially.
            if (model.Meshes.Count != 1)
                throw new Exception("There are no or more than one Meshes in this Model! This is a " + this.ToString());

            if (model.Meshes[0].Effects.Count != 1)
                throw new Exception("There are no or more than one Effects in this Mesh! This is a " + this.ToString());
            
            effect = model.Meshes[0].Effects[0];

            // Technique and parameter names must match the shader; a missing name leaves a null
            // handle that fails later on SetValue.
            etStaticModel = effect.Techniques["StaticModel"];
            etStaticShadowMap = effect.Techniques["StaticShadowMap"];

            epViewProjection = effect.Parameters["ViewProjection"];
            epShadowViewProjectionScaleBias = effect.Parameters["ShadowViewProjectionScaleBias"];
            epCameraPosition = effect.Parameters["CameraPosition"];
            epClipPlaneHeight = effect.Parameters["ClipPlaneHeight"];
            epWindModifier = effect.Parameters["WindModifier"];
            epApplyGlowingEdgeEffect = effect.Parameters["ApplyGlowingEdgeEffect"];
            epLight1Direction = effect.Parameters["Light1Direction"];
            epLight1Color = effect.Parameters["Light1Color"];
            epLight2Direction = effect.Parameters["Light2Direction"];
            epLight2Color = effect.Parameters["Light2Color"];
            epSpecularPower = effect.Parameters["SpecularPower"];
            epSpecularIntensity = effect.Parameters["SpecularIntensity"];
            epTexture = effect.Parameters["Texture"];
            epNormalMap = effect.Parameters["NormalMap"];
            epApplyNormalMap = effect.Parameters["ApplyNormalMap"];
            epShadowMap = effect.Parameters["ShadowMap"];
            epApplyShadowMap = effect.Parameters["ApplyShadowMap"];
            epCloudsTexture = effect.Parameters["CloudsTexture"];

            epWorldTransform = effect.Parameters["WorldTransform"];
            epAlpha = effect.Parameters["Alpha"];
            epAmbientColor = effect.Parameters["AmbientColor"];
        }

        /// <summary>
        /// Updates this component with the elapsed game time.
        /// </summary>
        /// <param name="gameTime">Information about the elapsed game time.</param>
        public virtual void Update(GameTime gameTime)
        {
            // The fade runs even while invisible, so a model that BlendIn just made visible starts
            // fading up from its current alpha.
            UpdateBlendInOut(gameTime.ElapsedGameTime);

            if (!isVisible)
                return;

            // Only Blink changes over time; the other highlights are computed once when Highlight
            // is set.
            if (highlight == HighlightType.Blink)
                UpdateHighlight(gameTime);
        }

        /// <summary>
        /// Draws this model using the static shader.
        /// </summary>
        /// <param name="renderType">The type of rendering (scene, refraction, reflection, shadow).</param>
        public virtual void Draw(RenderType renderType)
        {
            Matrix viewProjectionMatrix = game.camera.ViewProjection;
            Vector3 cameraPosition = game.camera.Position;

            // The default clip plane height of 22000 is passed for plain scene drawing.
            Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, 22000);
        }

        /// <summary>
        /// Draws this model using the static shader.
        /// </summary>
        /// <param name="renderType">The type of rendering (scene, refraction, reflection, shadow).</param>
        /// <param name="viewProjectionMatrix">The View-Projection matrix.</param>
        /// <param name="cameraPosition">The position of the camera.</param>
        /// <param name="clipPlaneHeight">The height of the clip plane.</param>
        public virtual void Draw(RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (!isVisible) return;

            // This first switch only filters out models excluded from the given pass; the second
            // one dispatches the draw.
            switch (renderType)
            {
                case RenderType.Refraction:
                    if (!isRefracted) return;
                    break;
                case RenderType.Reflection:
                    if (!isReflected) return;
                    break;
                case RenderType.Shadow:
                    if (!throwShadow) return;
                    break;
            }

            //render type found?
            switch (renderType)
            {
                case RenderType.Scene: DrawModel(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                    break;
                case RenderType.Refraction: DrawModel(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                    break;
                case RenderType.Reflection: DrawModel(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                    break;
                case RenderType.Shadow: DrawShadow(ref viewProjectionMatrix);
                    break;
            }
        }

        /// <summary>
        /// Sets the constant effect parameters which are needed when drawing with the static model shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The View-Projection matrix.</param>
        /// <param name="cameraPosition">The position of the camera.</param>
        /// <param name="clipPlaneHeight">The height of the clip plane.</param>
        public virtual void SetConstantStaticModelEffectParameters(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            epViewProjection.SetValue(viewProjectionMatrix);
            // Every call uploads the shared lighting, wind and camera values again, because other
            // models drawing with the same effect can overwrite them.
            epShadowViewProjectionScaleBias.SetValue(game.lightingAndWind.ShadowViewProjectionScaleBias);
            epCameraPosition.SetValue(cameraPosition);

            epClipPlaneHeight.SetValue(clipPlaneHeight);
            epWindModifier.SetValue(game.lightingAndWind.WindModifierDirectionAndForce);
            epApplyGlowingEdgeEffect.SetValue(applyGlowingEdgeEffect);

            epLight1Direction.SetValue(game.lightingAndWind.Light1Direction);
            epLight1Color.SetValue(game.lightingAndWind.Light1Color);
            epLight2Direction.SetValue(game.lightingAndWind.Light2Direction);
            epLight2Color.SetValue(game.lightingAndWind.Light2Color);

            epSpecularPower.SetValue(specularPower);
            epSpecularIntensity.SetValue(specularIntensity);
            epTexture.SetValue(texture);

            // Both branches set the apply flag, so a model without a normal map never inherits
            // true from the previous draw.
            if (normalMap != null)
            {
                epNormalMap.SetValue(normalMap);
                epApplyNormalMap.SetValue(true);
            }
            else
            {
                epApplyNormalMap.SetValue(false);
            }

            // Shadows are sampled only when the setting, the model flag and an existing shadow map
            // all allow it.
            if (game.settings.video.shadows && applyShadow && game.lightingAndWind.ShadowMap != null)
            {
                epShadowMap.SetValue(game.lightingAndWind.ShadowMap);
                epApplyShadowMap.SetValue(true);
            }
            else
            {
                epApplyShadowMap.SetValue(false);
            }

            epCloudsTexture.SetValue(game.skyDome.CloudsTexture);
        }

        /// <summary>
        /// Sets the dynamic effect parameters which are needed when drawing with the static model shader.
        /// </summary>
        public virtual void SetDynamicStaticModelEffectParameters()
        {
            // The dynamic values are per instance and are set after the constant ones, right
            // before Draw.
            epWorldTransform.SetValue(transformMatrix);
            epAlpha.SetValue(alpha);
            epAmbientColor.SetValue(AmbientColor);
        }

        /// <summary>
        /// Draws this model using the static model shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The View-Projection matrix.</param>
        /// <param name="cameraPosition">The position of the camera.</param>
        /// <param name="clipPlaneHeight">The height of the clip plane.</param>
        protected virtual void DrawModel(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // The null check on model lets this be called before LoadContent without throwing.
            if (!isVisible || model == null) return;

            ModelMesh modelMesh = model.Meshes[0];

            this.effect.CurrentTechnique = this.etStaticModel;

            this.SetConstantStaticModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.SetDynamicStaticModelEffectParameters();

            modelMesh.Draw();
        }


        /// <summary>
        /// Sets the constant effect parameters which are needed when drawing with the static shadow map shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The Shadow-View-Projection matrix.</param>
        public virtual void SetConstantStaticShadowMapEffectParameters(ref Matrix viewProjectionMatrix)
        {
            epViewProjection.SetValue(viewProjectionMatrix);
        }

        /// <summary>
        /// Sets the dynamic effect parameters which are needed when drawing with the static shadow map shader.
        /// </summary>
        public virtual void SetDynamicStaticShadowMapEffectParameters()
        {
            epWorldTransform.SetValue(transformMatrix);
        }

        /// <summary>
        /// Draws this model into the shadow map using the static shadow map shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The Shadow-View-Projection matrix.</param>
        protected virtual void DrawShadow(ref Matrix viewProjectionMatrix)
        {
            if (!isVisible || !throwShadow || model == null) return;

            ModelMesh modelMesh = model.Meshes[0];

            this.effect.CurrentTechnique = this.etStaticShadowMap;

            this.SetConstantStaticShadowMapEffectParameters(ref viewProjectionMatrix);
            this.SetDynamicStaticShadowMapEffectParameters();

            modelMesh.Draw();
        }


        /// <summary>
        /// Blends this model in.
        /// </summary>
        public virtual void BlendIn()
        {
            blendOut = false;
            blendIn = true;

            isVisible = true;
        }

        /// <summary>
        /// Blends this model out.
        /// </summary>
        public virtual void BlendOut()
        {
            blendIn = false;
            blendOut = true;
        }        
        
        /// <summary>
        /// Updates the transform matrix (call this method after changing position, rotation or scale).
        /// </summary>
        protected virtual void UpdateTransformMatrix()
        {
            //build the transformation matrix
            transformMatrix = Matrix.CreateScale(scale) * Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z) * Matrix.CreateTranslation(position);
        }

        /// <summary>
        /// Updates the highlight effect.
        /// </summary>
        /// <param name="gameTime">Data about the time to update.</param>
        protected virtual void UpdateHighlight(GameTime gameTime)
        {
            switch (highlight)
            {
                case HighlightType.Enlighted:
                    // Color(Vector3) clamps each channel to 1, so boosting an already bright
                    // channel saturates it.
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * new Vector3(0.75f, 0.75f, 2));
                    break;
                case HighlightType.EnlightedPlayerBlue:
                    // Tints the ambient light toward the player colour; tripling makes up for the
                    // darkening from the multiply and saturates at 1.
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * PEGame.PlayerColor_Blue.ToVector3() * 3);
                    break;
                case HighlightType.EnlightedPlayerYellow:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * PEGame.PlayerColor_Yellow.ToVector3() * 3);
                    break;
                case HighlightType.EnlightedPlayerGreen:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * PEGame.PlayerColor_Green.ToVector3() * 3);
                    break;
                case HighlightType.EnlightedPlayerRed:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * PEGame.PlayerColor_Red.ToVector3() * 3);
                    break;
                case HighlightType.EnlightedGreen:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * new Vector3(0.5f, 1.5f, 0.5f));
                    break;
                case HighlightType.EnlightedRed:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * new Vector3(1.5f, 0.5f, 0.5f));
                    break;
                case HighlightType.Dimmed:
                    highlightedAmbientColor = new Color(ambientColor.ToVector3() * new Vector3(.5f, .5f, .8f));
                    break;
                case HighlightType.Blink:
                    // Gives a factor between 1.0 and 1.7 with a period of about 628 ms; for
                    // example at t=0 it is 1+0.35*2=1.7. A null gameTime, as passed from the
                    // Highlight setter, leaves the previous colour.
                    if (gameTime != null)
                        highlightedAmbientColor = new Color(ambientColor.ToVector3() * (1 + (.35f * (1 + (float)Math.Cos(gameTime.TotalGameTime.TotalMilliseconds / 100 % (MathHelper.TwoPi))))));
                    break;
                default:
                    highlightedAmbientColor = ambientColor;
                    break;
            }
        }

        /// <summary>
        /// Updates the blend in and out values.
        /// </summary>
        /// <param name="elapsedGameTime">The elapsed game time.</param>
        protected virtual void UpdateBlendInOut(TimeSpan elapsedGameTime)
        {
            //blend in?
            if (blendIn)
            {
                // A full fade takes 500 ms; for example 16 ms per frame adds about 0.032 to alpha.
                alpha += (float)elapsedGameTime.TotalMilliseconds / 500;

                // The value is clamped so the shader never receives an alpha above 1, and the fade
                // stops.
                if (alpha > 1)
                {
                    alpha = 1;
                    blendIn = false;
                }
            }

            //blend out?
            if (blendOut)
            {
                alpha -= (float)elapsedGameTime.TotalMilliseconds / 500;

                if (alpha < 0)
                {
                    alpha = 0;
                    blendOut = false;
                    // Only a finished fade-out hides the model; BlendIn sets isVisible to true
                    // right away.
                    isVisible = false;
                }
            }
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The loaded model.
        /// </summary>
        public virtual Model Model
        {
            get { return model; }
        }

        /// <summary>
        /// Position of the model.
        /// </summary>
        public virtual Vector3 Position 
        {
            get { return position; }
            set
            {
                position = value;
                UpdateTransformMatrix();
            }
        }

        /// <summary>
        /// Rotation of the model.
        /// </summary>
        public virtual Vector3 Rotation
        {
            get { return rotation; }
            set
            {
                rotation = value;
                UpdateTransformMatrix();
            }
        }

        /// <summary>
        /// The scale of the model.
        /// </summary>
        public virtual float Scale
        {
            get { return scale; }
            set 
            { 
                scale = value;
                UpdateTransformMatrix();
            }
        }

        /// <summary>
        /// The compiled transform matrix.
        /// </summary>
        public virtual Matrix TransformMatrix
        {
            get { return transformMatrix; }
        }

        /// <summary>
        /// Whether this model is visible.
        /// </summary>
        public virtual bool IsVisible
        {
            get { return isVisible; }
            set
            {
                isVisible = value;

                // Setting visibility directly jumps alpha to 1 or 0 but leaves any running fade
                // flags as they are.
                if (value)
                    alpha = 1;
                else
                    alpha = 0;
            }
        }

        /// <summary>
        /// Whether this model gets shadows.
        /// </summary>
        public virtual bool ApplyShadow
        {
            get { return applyShadow; }
        }

        /// <summary>
        /// Whether this model throws shadows.
        /// </summary>
        public virtual bool ThrowShadow
        {
            get { return throwShadow; }
        }

        /// <summary>
        /// Whether this model has to be refracted.
        /// </summary>
        public virtual bool IsRefracted
        {
            get { return isRefracted; }
        }

        /// <summary>
        /// Whether this model has to be reflected.
        /// </summary>
        public virtual bool IsReflected
        {
            get { return isReflected; }
        }

        /// <summary>
        /// True if this model is/can be drawn with the static shader, false if with the animated shader.
        /// </summary>
        public virtual bool IsUsingStaticShaders
        {
            get { return true; }
        }

        /// <summary>
        /// The type of the highlight effect.
        /// </summary>
        public virtual HighlightType Highlight
        {
            get { return highlight; }
            set
            {
                // The colour is only recomputed when the type changes, so setting the same value
                // again is harmless.
                if (highlight != value)
                {
                    highlight = value;
                    UpdateHighlight(null);
                }
            }
        }

        /// <summary>
        /// The ambient color of the material.
        /// </summary>
        public virtual Vector3 AmbientColor
        {
            // Brightness scales the colour after highlighting, and it may push channels above 1,
            // since this is a Vector3 and not a Color.
            get { return highlightedAmbientColor.ToVector3() * game.settings.video.brightness; }
        }
        #endregion
    }
}
