using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Packeis
{
    /// <summary>
    /// Abstract, animated skinned model.
    /// </summary>
    public abstract class PESkinnedModel : PEModel
    {
        #region FIELDS
        //the effect's technique
        protected EffectTechnique etSkinnedModel;
        protected EffectTechnique etSkinnedShadowMap;

        //parameters of the effect (dynamic)
        protected EffectParameter epBoneTransforms;

        protected AnimationPlayer animationPlayer;                  //the current animation player

        protected bool neverUseStaticShaders;                       //if this player should never use the static shaders
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a PESkinnedModel.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        public PESkinnedModel(PEGame game) : base(game)
        { }
        #endregion

        #region METHODS
        /// <summary>
        /// Loads this component.
        /// </summary>
        /// <param name="contentManager">The ContentManager used to load this component.</param>
        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);

            etSkinnedModel = effect.Techniques["SkinnedModel"];
            etSkinnedShadowMap = effect.Techniques["SkinnedShadowMap"];

            epBoneTransforms = effect.Parameters["BoneTransforms"];

            // The model must have been built with SkinningData in Tag; otherwise no animation
            // player can be made.
            if (model.Tag == null)
                throw new InvalidOperationException("This model does not contain a SkinningData tag.");
            
            // Load animations
            animationPlayer = new AnimationPlayer(model.Tag as SkinningData);
        }

        /// <summary>
        /// Updates this component with the elapsed game time.
        /// </summary>
        /// <param name="gameTime">Information about the elapsed game time.</param>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            if (!isVisible) return;

            if (animationPlayer == null) return;
            
            // The animation advances only while the model is visible; it passes transformMatrix as
            // the root so that the bones follow position, rotation and scale.
            animationPlayer.Update(gameTime.ElapsedGameTime, true, transformMatrix);
        }

        /// <summary>
        /// Sets the constant effect parameters which are needed when drawing with the static model shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The View-Projection matrix.</param>
        /// <param name="cameraPosition">The position of the camera.</param>
        /// <param name="clipPlaneHeight">The height of the clip plane.</param>
        public virtual void SetConstantSkinnedModelEffectParameters(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            this.SetConstantStaticModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        /// <summary>
        /// Sets the dynamic effect parameters which are needed when drawing with the skinned model shader.
        /// </summary>
        public virtual void SetDynamicSkinnedModelEffectParameters()
        {
            // The skinned path never sets WorldTransform; placement comes from the bone transforms
            // built with the root matrix in Update.
            epBoneTransforms.SetValue(animationPlayer.SkinTransforms);
            epAlpha.SetValue(alpha);
            epAmbientColor.SetValue(AmbientColor);
        }

        /// <summary>
        /// Draws this model using the skinned model shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The View-Projection matrix.</param>
        /// <param name="cameraPosition">The position of the camera.</param>
        /// <param name="clipPlaneHeight">The height of the clip plane.</param>
        protected override void DrawModel(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (!isVisible || animationPlayer == null || model == null) return;

            // A model whose animation is not playing draws with the cheaper static technique,
            // unless neverUseStaticShaders forces the skinned path.
            if (IsUsingStaticShaders)
            {
                base.DrawModel(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                return;
            }

            ModelMesh modelMesh = model.Meshes[0];

            this.effect.CurrentTechnique = this.etSkinnedModel;

            this.SetConstantSkinnedModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.SetDynamicSkinnedModelEffectParameters();

            modelMesh.Draw();
        }




        /// <summary>
        /// Sets the constant effect parameters which are needed when drawing with the skinned shadow map shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The Shadow-View-Projection matrix.</param>
        public virtual void SetConstantSkinnedShadowMapEffectParameters(ref Matrix viewProjectionMatrix)
        {
            this.SetConstantStaticShadowMapEffectParameters(ref viewProjectionMatrix);
        }

        /// <summary>
        /// Sets the dynamic effect parameters which are needed when drawing with the skinned shadow map shader.
        /// </summary>
        public virtual void SetDynamicSkinnedShadowMapEffectParameters()
        {
            epBoneTransforms.SetValue(animationPlayer.SkinTransforms);
        }

        /// <summary>
        /// Draws this model into the shadow map using the skinned shadow model shader.
        /// </summary>
        /// <param name="viewProjectionMatrix">The Shadow-View-Projection matrix.</param>
        protected override void DrawShadow(ref Matrix viewProjectionMatrix)
        {
            if (!isVisible || !throwShadow || animationPlayer == null || model == null) return;

            // The shadow pass uses the same static or skinned choice as the scene pass, so the
            // shadow matches the pose that is drawn.
            if (IsUsingStaticShaders)
            {
                base.DrawShadow(ref viewProjectionMatrix);
                return;
            }

            ModelMesh modelMesh = model.Meshes[0];

            this.effect.CurrentTechnique = this.etSkinnedShadowMap;

            this.SetConstantSkinnedShadowMapEffectParameters(ref viewProjectionMatrix);
            this.SetDynamicSkinnedShadowMapEffectParameters();

            modelMesh.Draw();
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// True if this model is/can be drawn with the static shader, false if with the animated shader.
        /// </summary>
        public override bool IsUsingStaticShaders
        {
            // This requires animationPlayer, which is created in LoadContent; reading it before
            // then throws.
            get { return !neverUseStaticShaders && !animationPlayer.IsPlaying(true); }
        }
        #endregion
    }
}
