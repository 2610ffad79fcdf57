/*
 * Renders a flat square of water at a fixed height, using a water shader that samples a refraction
 * map, an optional reflection map and a bump map. Two render targets the size of the back buffer
 * are created in the constructor and created again on every graphics device reset. Each draw
 * renders the scene into the refraction target and, when water reflections are enabled in the
 * video settings, again from a camera mirrored across the water plane into the reflection target.
 * The previous target is then restored and the quad is drawn with both maps bound. LoadContent
 * must run before drawing, because it fetches the effect and its parameters.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    public class PEWater:PEModel
    {
        /// <summary>
        /// Y coordinate of the water plane; it sets the quad's height, the mirror plane for
        /// reflections and the clip heights passed to the map passes.
        /// </summary>
        private float waterHeight = -5;
        /// <summary>
        /// Half the side length: the quad spans -waterSize to +waterSize in X and Z, so a value of
        /// 100 gives a 200 by 200 square.
        /// </summary>
        private float waterSize;

        private EffectTechnique etWater;
        private EffectParameter epReflectionViewProjection;
        private EffectParameter epWindRotationMatrix;
        private EffectParameter epWindModifierForce;
        private EffectParameter epReflectionMap;
        private EffectParameter epApplyReflection;
        private EffectParameter epRefractionMap;
        private EffectParameter epWaterBumpMap;

        /// <summary>
        /// Both targets match the back buffer's size and format and are recreated in DeviceReset;
        /// DrawWater binds them as shader textures after DrawModel has filled them.
        /// </summary>
        private RenderTarget2D refractionRenderTarget;
        private RenderTarget2D reflectionRenderTarget;

        private VertexPositionTexture[] waterVertices;
        private Texture2D waterBumpMap;

        public PEWater(PEGame game,float waterSize):base (game)
        {
            this.waterSize = waterSize;
            this.throwShadow = false;
            this.applyShadow = false;
            this.isRefracted = false;
            this.isReflected = false;

            // Subscribing keeps the targets matched to the back buffer after a reset, and the
            // direct call creates them for the first time.
            game.GraphicsDevice.DeviceReset += new EventHandler<EventArgs>(DeviceReset);
            DeviceReset(null, null);

            // Two triangles, (0,1,2) and (3,4,5), cover the square; texture coordinates run from
            // (0,0) at the (-waterSize, -waterSize) corner to (1,1) at the opposite corner.
            this.waterVertices = new VertexPositionTexture[6];

            this.waterVertices[0] = new VertexPositionTexture(
                new Vector3(-waterSize, waterHeight, -waterSize), new Vector2(0, 0));

            this.waterVertices[1] = new VertexPositionTexture(
                new Vector3(waterSize, waterHeight, waterSize), new Vector2(1, 1));

            this.waterVertices[2] = new VertexPositionTexture(
                new Vector3(-waterSize, waterHeight, waterSize), new Vector2(0, 1));

            this.waterVertices[3] = new VertexPositionTexture(
                new Vector3(-waterSize, waterHeight, -waterSize), new Vector2(0, 0));

            this.waterVertices[4] = new VertexPositionTexture(
                new Vector3(waterSize, waterHeight, -waterSize), new Vector2(1, 0));

            this.waterVertices[5] = new VertexPositionTexture(
                new Vector3(waterSize, waterHeight, waterSize), new Vector2(1, 1));
        }

        

        /// <summary>
        /// Disposes any existing targets before allocating new ones from the current presentation
        /// parameters. As an event handler, it stores any failure in game.exception instead of
        /// throwing it.
        /// </summary>
        void DeviceReset(object sender, EventArgs e)
        {
            try
            {
                if(this.refractionRenderTarget!=null)
                {
                    this.refractionRenderTarget.Dispose();
                }
                if (this.reflectionRenderTarget != null)
                {
                    this.reflectionRenderTarget.Dispose();
                }
                this.refractionRenderTarget = new RenderTarget2D(this.game.GraphicsDevice,
                    this.game.GraphicsDevice.PresentationParameters.BackBufferWidth, 
                    this.game.GraphicsDevice.PresentationParameters.BackBufferHeight,
                    false, this.game.GraphicsDevice.PresentationParameters.BackBufferFormat,
                    this.game.GraphicsDevice.PresentationParameters.DepthStencilFormat,
                    this.game.GraphicsDevice.PresentationParameters.MultiSampleCount,RenderTargetUsage.PreserveContents);

                this.reflectionRenderTarget = new RenderTarget2D(this.game.GraphicsDevice,
                    this.game.GraphicsDevice.PresentationParameters.BackBufferWidth,
                    this.game.GraphicsDevice.PresentationParameters.BackBufferHeight,
                    false, this.game.GraphicsDevice.PresentationParameters.BackBufferFormat,
                    this.game.GraphicsDevice.PresentationParameters.DepthStencilFormat,
                    this.game.GraphicsDevice.PresentationParameters.MultiSampleCount,RenderTargetUsage.PreserveContents);
            }
            catch (Exception ex)
            {
                this.game.exception = ex;
            }
        }
        

        public override void LoadContent(ContentManager contentManager)
        {
            if (contentManager == null)
            {
                throw new Exception("The ContentManager is null!");
            }
            this.waterBumpMap = contentManager.Load<Texture2D>("Textures/WaterBumpMap");
            this.effect = contentManager.Load<Effect>("Shader/Water");
            // Parameter handles are looked up by name once here and reused on every DrawWater
            // call; the Water technique becomes current so that DrawWater applies its first pass.
            this.etWater = this.effect.Techniques["Water"];
            this.epViewProjection = this.effect.Parameters["ViewProjection"];
            this.epCameraPosition = this.effect.Parameters["CameraPosition"];
            this.epReflectionViewProjection = this.effect.Parameters["ReflectionViewProjection"];
            this.epWindRotationMatrix = this.effect.Parameters["WindRotationMatrix"];
            this.epWindModifierForce = this.effect.Parameters["WindModifierForce"];
            this.epReflectionMap = this.effect.Parameters["ReflectionMap"];
            this.epApplyReflection = this.effect.Parameters["ApplyReflection"];
            this.epRefractionMap = this.effect.Parameters["RefractionMap"];
            this.epWaterBumpMap = this.effect.Parameters["WaterBumpMap"];
            this.effect.CurrentTechnique = etWater;
        }
        
        /// <summary>
        /// The mirrored camera is built only when reflections are on; otherwise the reflection
        /// matrix stays Identity and is never uploaded. The order matters, because both maps must
        /// be rendered before DrawWater samples them.
        /// </summary>
        protected override void DrawModel(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition,float clipPlaneHeight)
        {
            if (!this.isVisible)
            {
                return;
            }
            Vector3 cameraTarget;
            Vector3 reflectionCameraPosition = Vector3.Zero;
            Vector3 reflectionCameraTarget = Vector3.Zero;
            Matrix reflectionViewProjectionMatrix = Matrix.Identity;
            if (this.game.settings.video.waterReflections)
            {
                cameraTarget = cameraPosition + this.game.camera.Direction;
                // The Up plane with distance 5, the negated waterHeight, is y = -5, and reflecting
                // across it maps y to -y - 10, so a camera at y = 10 ends up at y = -20. The
                // target and the up vector are mirrored with the same matrix, and the camera's own
                // projection is reused.
                Matrix reflectionMatrix = Matrix.CreateReflection(new Plane(Vector3.Up, -this.waterHeight));
                reflectionCameraPosition = Vector3.Transform(cameraPosition, reflectionMatrix);
                reflectionCameraTarget = Vector3.Transform(cameraTarget, reflectionMatrix);
                Vector3 up = Vector3.Transform(this.game.camera.Up, reflectionMatrix);
                Matrix reflectionViewMatrix = Matrix.CreateLookAt(reflectionCameraPosition, reflectionCameraTarget, up);
                reflectionViewProjectionMatrix = reflectionViewMatrix * this.game.camera.Projection;
            }

                this.DrawRefractionMap(ref viewProjectionMatrix, ref cameraPosition);

                if (this.game.settings.video.waterReflections)
                {
                    this.DrawReflectionMap(ref reflectionViewProjectionMatrix, ref reflectionCameraPosition);
                }

            // This clears whichever target the map passes restored, just before the quad is drawn
            // into it.
            this.game.GraphicsDevice.Clear(Color.Black);

            this.DrawWater(ref viewProjectionMatrix, ref reflectionViewProjectionMatrix, ref cameraPosition);
        }

        private void DrawRefractionMap(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition)
        {
            // The currently bound targets are saved so the first one can be restored afterwards;
            // if none was bound, passing null restores the back buffer.
            RenderTargetBinding[] renderTargets = this.game.GraphicsDevice.GetRenderTargets();
            // With waterHeight at -5 this clip height is 2, and it is passed to every model drawn
            // in this pass.
            float refractionHeight = this.waterHeight+7;
            this.game.GraphicsDevice.SetRenderTarget(this.refractionRenderTarget);
            this.game.GraphicsDevice.Clear(Color.SkyBlue);
            if(this.game.skyDome != null)
            {
                this.game.skyDome.Draw(PEModel.RenderType.Refraction, ref viewProjectionMatrix, ref cameraPosition,refractionHeight);
            }
            
            this.game.environment.Draw(PEModel.RenderType.Refraction, ref viewProjectionMatrix, ref cameraPosition, refractionHeight);
            this.game.floeField.Draw(PEModel.RenderType.Refraction, ref viewProjectionMatrix, ref cameraPosition, refractionHeight);
            this.game.guiManager.Draw(RenderType.Refraction, ref viewProjectionMatrix, ref cameraPosition, refractionHeight);

            if(renderTargets.Length>0)
            {
                this.game.GraphicsDevice.SetRenderTarget((RenderTarget2D)renderTargets[0].RenderTarget);
            }
            else
            {
                this.game.GraphicsDevice.SetRenderTarget(null);
            }
        }

        private void DrawReflectionMap(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition)
        {
            RenderTargetBinding[] renderTargets = this.game.GraphicsDevice.GetRenderTargets();
            // With waterHeight at -5 this is 8; the sky dome gets 22000 instead.
            float reflectionHeight = -this.waterHeight+3;
            // This map is cleared to white, while the refraction map uses sky blue; the scene is
            // drawn with the mirrored view-projection and camera position from DrawModel.
            this.game.GraphicsDevice.SetRenderTarget(this.reflectionRenderTarget);
            this.game.GraphicsDevice.Clear(Color.White);
            if(this.game.skyDome != null)
            {
                this.game.skyDome.Draw(PEModel.RenderType.Reflection, ref viewProjectionMatrix, ref cameraPosition, 22000);
            }
            
            this.game.environment.Draw(PEModel.RenderType.Reflection, ref viewProjectionMatrix, ref cameraPosition, reflectionHeight);
            this.game.floeField.Draw(PEModel.RenderType.Reflection, ref viewProjectionMatrix, ref cameraPosition, reflectionHeight);
            this.game.guiManager.Draw(RenderType.Reflection, ref viewProjectionMatrix, ref cameraPosition, reflectionHeight);

            if(renderTargets.Length>0)
            {
                this.game.GraphicsDevice.SetRenderTarget((RenderTarget2D)renderTargets[0].RenderTarget);
            }
            else
            {
                this.game.GraphicsDevice.SetRenderTarget(null);
            }
        }

        private void DrawWater(ref Matrix viewProjectionMatrix, ref Matrix reflectionViewProjectionMatrix, ref Vector3 cameraPosition)
        {
            this.epViewProjection.SetValue(viewProjectionMatrix);
            // The reflection matrix and map are bound only when reflections are enabled, and
            // ApplyReflection tells the shader whether to use them.
            if (this.game.settings.video.waterReflections)
            {
                this.epReflectionViewProjection.SetValue(reflectionViewProjectionMatrix);
            }
            this.epWindRotationMatrix.SetValue(this.game.lightingAndWind.WindRotationMatrix);
            this.epWindModifierForce.SetValue(this.game.lightingAndWind.WindModifierForce*5);
            this.epCameraPosition.SetValue(cameraPosition);
            if (this.game.settings.video.waterReflections)
            {
                this.epReflectionMap.SetValue(this.reflectionRenderTarget);
                this.epApplyReflection.SetValue(true);
            }
            else
            {
                this.epApplyReflection.SetValue(false);
            }
            this.epRefractionMap.SetValue(this.refractionRenderTarget);
            this.epWaterBumpMap.SetValue(this.waterBumpMap);
            // Only the first pass of the current technique is applied, and Length / 3 gives 2
            // triangles for the 6 vertices.
            this.effect.CurrentTechnique.Passes[0].Apply();
            this.game.GraphicsDevice.DrawUserPrimitives<VertexPositionTexture>(PrimitiveType.TriangleList, this.waterVertices, 0, this.waterVertices.Length / 3);
        }
    }
}
