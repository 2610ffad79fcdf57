/*
 * Turns a flat rectangle in the 3D scene into a drawable GUI surface. Sprites are rendered into an
 * offscreen render target, and that target is then used as the texture of a two-triangle quad
 * drawn with the shared model shader. Callers wrap their sprite drawing in BeginDrawTexture and
 * EndDrawTexture, which save and restore the device's render target and states. They multiply
 * panel-unit coordinates by the returned scale to reach render-target pixels. Picking goes the
 * other way: a ray is intersected with a world-space plane kept in step with the transform, and
 * the hit is mapped back into panel units.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
    /// <summary>
    ///     Ein GUIPanel dient dazu, weitere Elemente zu zeichen ohne selbst sichtbar zu sein.
    /// </summary>
    public class PEGUIPanel : PEModel, PEIIntersectable
    {
        /// <summary>
        /// Render-target pixels per panel unit, before DeviceReset applies the back-buffer cap.
        /// </summary>
        private static int panelResolutionMultiplicator = 2;
        private VertexPositionNormalTexture[] panelVertices;
        /// <summary>
        /// Full width and height in panel units, as passed to the constructor; the quad extends
        /// half of this to each side of the local origin.
        /// </summary>
        private Point panelSize;
        /// <summary>
        /// Render-target pixels per panel unit on each axis, that is the actual resolution after
        /// capping divided by panelSize.
        /// </summary>
        private Vector2 panelResolutionScale;
        /// <summary>
        /// World-space plane through the quad, rebuilt by UpdateTransformMatrix so that ray picking
        /// follows every move.
        /// </summary>
        private Plane intersectionPlane;
        /// <summary>
        /// This and the next three fields hold device state saved by BeginDrawTexture and put back
        /// by EndDrawTexture.
        /// </summary>
        private RenderTarget2D originalRenderTarget;
        private BlendState originalBlendState;
        private DepthStencilState originalDepthStencilState;
        private RasterizerState originalRasterizerState;
        private RenderTarget2D renderTarget;
        /// <summary>
        /// True between BeginDrawTexture and EndDrawTexture; it refuses nested begins and unmatched
        /// ends.
        /// </summary>
        private bool isDrawing;

        #region Constructors

        public PEGUIPanel(PEGame game, Point panelSize)
            : base(game)
        {
            this.panelSize = panelSize;
            throwShadow = false;
            isRefracted = false;
            isReflected = false;
            ambientColor = Color.White;
            game.GraphicsDevice.DeviceReset += DeviceReset;
            // Called once directly so the render target and scale exist before the first draw; the
            // handler rebuilds both on every device reset. It reads the field, so it sees the full
            // size, not the halved value below.
            DeviceReset(null, null);

            // Only the constructor parameter is halved, giving half-extents for the vertices; the
            // field keeps the full size that Size and Intersected rely on.
            panelSize.X = panelSize.X / 2;
            panelSize.Y = panelSize.Y / 2;

            // Two triangles in the local XZ plane facing up. The corner at negative X and Z gets
            // texture coordinate (0,0) and the one at positive X and Z gets (1,1), so texture X
            // follows local X and texture Y follows local Z.
            panelVertices = new VertexPositionNormalTexture[6];
            panelVertices[0] = new VertexPositionNormalTexture(new Vector3(-panelSize.X, 0, -panelSize.Y), Vector3.Up, new Vector2(0, 0));
            panelVertices[1] = new VertexPositionNormalTexture(new Vector3(panelSize.X, 0, panelSize.Y), Vector3.Up, new Vector2(1, 1));
            panelVertices[2] = new VertexPositionNormalTexture(new Vector3(-panelSize.X, 0, panelSize.Y), Vector3.Up, new Vector2(0, 1));
            panelVertices[3] = new VertexPositionNormalTexture(new Vector3(-panelSize.X, 0, -panelSize.Y), Vector3.Up, new Vector2(0, 0));
            panelVertices[4] = new VertexPositionNormalTexture(new Vector3(panelSize.X, 0, -panelSize.Y), Vector3.Up, new Vector2(1, 0));
            panelVertices[5] = new VertexPositionNormalTexture(new Vector3(panelSize.X, 0, panelSize.Y), Vector3.Up, new Vector2(1, 1));
        }

        #endregion

        #region Methods

        private void DeviceReset(object sender, EventArgs e)
        {
            try
            {
                // A new target is allocated on every reset, so the old one is released first.
                if (renderTarget != null)
                {
                    renderTarget.Dispose();
                }
                // Example: a 400×300 panel asks for 800×600 pixels.
                Point resolution = new Point(panelSize.X * panelResolutionMultiplicator, panelSize.Y * panelResolutionMultiplicator);

                #region Unschärfe unterbinden

                // Caps the target at the back-buffer size. An 800×600 panel would ask for
                // 1600×1200, and with a 1280×720 back buffer it gets 1280×720.
                if (resolution.X > game.GraphicsDevice.PresentationParameters.BackBufferWidth)
                {
                    resolution.X = game.GraphicsDevice.PresentationParameters.BackBufferWidth;
                }
                if (resolution.Y > game.GraphicsDevice.PresentationParameters.BackBufferHeight)
                {
                    resolution.Y = game.GraphicsDevice.PresentationParameters.BackBufferHeight;
                }

                #endregion

                texture = renderTarget = new RenderTarget2D(game.GraphicsDevice, resolution.X, resolution.Y, false,
                    SurfaceFormat.Color, DepthFormat.None, game.GraphicsDevice.PresentationParameters.MultiSampleCount, RenderTargetUsage.PlatformContents);

                // For the uncapped 400×300 example this is (2,2); for the capped 800×600 example
                // it is (1.6,1.2), so the two axes can differ.
                panelResolutionScale = new Vector2((float)resolution.X / (float)panelSize.X, (float)resolution.Y / (float)panelSize.Y);
            }

            catch (Exception ex)
            {
                // Failures are handed to the game object instead of leaving the event handler or
                // the constructor.
                game.exception = ex;
            }
        }

        public override void LoadContent(ContentManager contentManager)
        {

            // A missing ContentManager is reported by throwing, unlike the other checks in this
            // class, which return quietly.
            if (contentManager == null)
            {
                throw new Exception("The ContentManager is null!");
            }

            // Looks up the technique and parameter handles by name once and stores them in the
            // inherited fields for later draws.
            effect = contentManager.Load<Effect>("Shader/Model");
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

            effect.CurrentTechnique = etStaticModel;
        }

        protected override void DrawModel(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // The texture stays null if creating the render target failed in DeviceReset.
            if (!isVisible || texture == null)
            {
                return;
            }

            SetConstantStaticModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            SetDynamicStaticModelEffectParameters();
            effect.CurrentTechnique.Passes[0].Apply();
            // Six vertices in a triangle list make two triangles, hence the primitive count of 2.
            game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, panelVertices, 0, 2);
        }

        public Vector2 BeginDrawTexture()
        {
            // Vector2.Zero is the failure value, and callers skip drawing when they get it. A
            // second begin without an end is refused the same way.
            if (game.guiManager.spriteBatch == null || isDrawing)
            {
                return Vector2.Zero;
            }

            // Only the first bound target is kept; an empty binding list stands for the back
            // buffer, which is restored by binding null.
            RenderTargetBinding[] rtb = game.GraphicsDevice.GetRenderTargets();
            if (rtb.Length > 0)
            {
                originalRenderTarget = (RenderTarget2D)rtb[0].RenderTarget;
            }

            else
            {
                originalRenderTarget = null;
            }

            // SpriteBatch changes these device states, and the 3D pass needs them back afterwards.
            originalBlendState = game.GraphicsDevice.BlendState;
            originalDepthStencilState = game.GraphicsDevice.DepthStencilState;
            originalRasterizerState = game.GraphicsDevice.RasterizerState;
            
            game.GraphicsDevice.SetRenderTarget(renderTarget);
            // Clears to transparent so that areas the sprites leave uncovered stay see-through on
            // the quad.
            game.GraphicsDevice.Clear(Color.Transparent);
            game.guiManager.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            isDrawing = true;

            return panelResolutionScale;
        }

        public void EndDrawTexture()
        {
            // Does nothing unless a matching BeginDrawTexture succeeded.
            if (game.guiManager.spriteBatch == null || !isDrawing)
            {
                return;
            }

            // Ending the batch flushes the deferred sprites into this panel's target before the
            // original target is bound again.
            game.guiManager.spriteBatch.End();
            game.GraphicsDevice.RasterizerState = originalRasterizerState;
            game.GraphicsDevice.DepthStencilState = originalDepthStencilState;
            game.GraphicsDevice.BlendState = originalBlendState;
            game.GraphicsDevice.SetRenderTarget(originalRenderTarget);
            isDrawing = false;
        }

        public void DrawTextureWithControllable(PEControllable controllable)
        {
            // Refuses the call while this panel is already drawing, so it cannot run inside a
            // manual Begin/End pair on the same panel.
            if (game.guiManager.spriteBatch == null || controllable == null || !controllable.IsVisible || isDrawing)
            {            
                return;
            }

            Vector2 resolutionScale;
            // Zero means BeginDrawTexture refused, and in that case EndDrawTexture must not be
            // called either.
            if ((resolutionScale = BeginDrawTexture()) == Vector2.Zero)
            {
                return;
            }

            controllable.Draw(resolutionScale);
       
            EndDrawTexture();
        }

        public float Intersected(Ray ray)
        {
            // -1 is the miss value. It is returned when the ray is parallel to the plane or points
            // away from it, or when it hits the plane outside the quad.
            float range = -1;
            Nullable<float> distance = ray.Intersects(intersectionPlane);
            if (distance != null)
            {
                Vector3 hitPosition = ray.Position + ray.Direction * (float)distance;
                // In local space the bounds test is an axis-aligned check against half the size.
                // Integer division applies, so a width of 401 gives bounds of ±200.
                hitPosition = Vector3.Transform(hitPosition, Matrix.Invert(transformMatrix));
                if (hitPosition.X >= -panelSize.X / 2 && hitPosition.Z >= -panelSize.Y / 2 && hitPosition.X <= panelSize.X / 2 && hitPosition.Z <= panelSize.Y / 2)
                {
                    // The distance is the ray parameter, measured in multiples of the direction
                    // vector's length.
                    range = (float)distance;
                }
            }

            return range;
        }

        public Point CalculatePositionInTexture(Ray ray)
        {
            if (texture == null)
            {
                return Point.Zero;
            }

            float intersectionDistance = Intersected(ray);

            if (intersectionDistance == -1)
            {
                return Point.Zero;
            }

            Vector3 position = ray.Position + ray.Direction * intersectionDistance;
            position = Vector3.Transform(position, Matrix.Invert(transformMatrix));
            // Dividing by the size maps the quad to -0.5..0.5, and the shift below maps it to
            // 0..1. Multiplying by the texture size over the scale brings the value back to panel
            // units. Example: with size 400, an 800-pixel target and scale 2, local X 100 gives
            // 0.75, and 0.75 × 800 / 2 = 300.
            position /= new Vector3(panelSize.X, 1, panelSize.Y);
            position += new Vector3(.5f, 0, .5f);
            return new Point((int)(position.X * texture.Width / panelResolutionScale.X), (int)(position.Z * texture.Height / panelResolutionScale.Y));
        }

        protected override void UpdateTransformMatrix()
        {
            // The base transform has to be updated first because the plane is built from the new
            // matrix.
            base.UpdateTransformMatrix();
            // Three corners of the first triangle are transformed to world space to span the
            // plane.
            intersectionPlane = new Plane(Vector3.Transform(panelVertices[0].Position, transformMatrix), Vector3.Transform(panelVertices[1].Position, transformMatrix), Vector3.Transform(panelVertices[2].Position, transformMatrix));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Full panel size in panel units, the space callers use before multiplying by the scale.
        /// </summary>
        public Point Size
        {
            get 
            {
                return panelSize; 
            }
        }

        #endregion
    }
}
