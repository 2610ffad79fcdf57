/*
 * Holds the scene's two directional lights, the shadow map that is rendered from the first light,
 * and the wind state. The constructor normalises the light directions and builds the shadow
 * matrices; Initialize must be called before DrawShadowMap, because it creates the shadow render
 * target and recreates it on every device reset. Update is called each frame and adds the wind
 * force, scaled by elapsed time, to two growing offsets that other code reads through properties.
 * DrawShadowMap renders the environment, floe field and GUI into the target and restores the
 * previous target and blend state.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    public class PELightingAndWind : PEBase
    {
        const   int                 shadowMapWidth                  = 2048;
        const   int                 shadowMapHeight                 = 2048;
        
        #region Fields
        /// <summary>
        /// Stored unnormalised here and normalised in the constructor; light1Direction also places
        /// the shadow camera.
        /// </summary>
        Vector3                     light1Direction                 = new Vector3(0, +3790, -4520);     //Directional light #1
        Vector3                     light1Color                     = new Vector3(0.97f, 0.95f, 0.78f); 
        Vector3                     light2Direction                 = new Vector3(-4347, -3888, -1590); //Directional light #2
        Vector3                     light2Color                     = new Vector3(0.05f, 0.15f, 0.30f);
        
        RenderTarget2D              shadowMapRenderTarget           = null;
        Matrix                      shadowViewProjectionMatrix      = Matrix.Identity;
        /// <summary>
        /// shadowViewProjectionMatrix followed by a clip-to-texture remap; both are rebuilt
        /// together whenever light 1 changes.
        /// </summary>
        Matrix                      shadowViewProjectionScaleBiasMatrix   = Matrix.Identity;
        float                       windDirectionAngle              = 0.0f;
        Vector2                     windDirection                   = Vector2.UnitX;
        Matrix                      windRotationMatrix              = Matrix.Identity;
        float                       windForce                       = 1.0f;

        /// <summary>
        /// Both wind modifiers only grow, scaled by time: windModifierForce adds the force alone,
        /// windModifierDirectionAndForce adds it along windDirection.
        /// </summary>
        float                       windModifierForce               = 0.0f;
        Vector2                     windModifierDirectionAndForce   = Vector2.Zero;
        #endregion
        
        #region Constructor
        public PELightingAndWind(PEGame game) : base(game)
        {
            // Normalising before the matrices are built gives the look-at eye a distance of one
            // unit from its target.
            light1Direction.Normalize();
            light2Direction.Normalize();
            
            //Create shadow map matrices
            UpdateShadowViewProjectionMatrices();

            // Sets windDirection through the property: rotating Forward (0,0,-1) by -3π/4 about Y
            // gives (-sin θ, -cos θ) = (0.707, 0.707).
            WindDirectionAngle = -(float)Math.PI * 0.75f;
            WindForce = 1.5f;
        }
        #endregion
        
        #region Handlers
        /// <summary>
        /// Runs from Initialize and on every device reset; exceptions go into game.exception
        /// instead of leaving the event handler.
        /// </summary>
        void DeviceReset(object sender, EventArgs e)
        {
            try
            {
                // The old target is disposed first, so only one shadow target is held at a time.
                if(shadowMapRenderTarget != null) shadowMapRenderTarget.Dispose();
                // A 2048x2048 single-channel float target with its own 24-bit depth buffer.
                shadowMapRenderTarget = new RenderTarget2D(game.GraphicsDevice, shadowMapWidth, shadowMapHeight, false, SurfaceFormat.Single, DepthFormat.Depth24);
                // Sampler slot 2 is set to point sampling with clamping, which takes the float
                // depth values unfiltered and stops reads outside the map from wrapping.
                game.GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
            }
            catch(Exception ex)
            {
                game.exception = ex;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Subscribes before the direct call, so the target exists right away and is rebuilt on
        /// later resets; each call adds another subscription.
        /// </summary>
        public void Initialize()
        {
            //Applying dynamic resources
            game.GraphicsDevice.DeviceReset += new EventHandler<EventArgs>(DeviceReset);
            DeviceReset(null, null);
        }

        public void Update(GameTime gameTime)
        {
            // At force 1.5 and a 16.67 ms frame the delta is 1.5 * 16.67 / 200000 ≈ 0.000125, so
            // the offsets creep forward slowly.
            float windDelta = windForce * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 200000f;
            windModifierForce += windDelta;
            // A later change of direction only bends future increments; what has already built up
            // stays as it was.
            windModifierDirectionAndForce += windDirection * windDelta;
        }

        /// <summary>
        /// Renders shadow-casting geometry from light 1's view into the float target; the first
        /// target and the blend state are put back at the end.
        /// </summary>
        public void DrawShadowMap()
        {
            //Save current render target and blend state
            RenderTargetBinding[] oldRenderTargets = game.GraphicsDevice.GetRenderTargets();
            BlendState oldBlendState = game.GraphicsDevice.BlendState;

            //Change render target and blend state
            game.GraphicsDevice.SetRenderTarget(shadowMapRenderTarget);
            // Black is 0 in the single-channel target and acts as the cleared depth value.
            game.GraphicsDevice.Clear(Color.Black);
            game.GraphicsDevice.BlendState = BlendState.Opaque;
            // Every shadow draw gets an origin camera position and a clip plane height of 22000.
            Vector3 cameraPosition = new Vector3(0, 0, 0);

            //Draw environment
            game.environment.Draw(PEModel.RenderType.Shadow, ref shadowViewProjectionMatrix, ref cameraPosition, 22000f);

            //Draw 3D animations above environment
            game.floeField.Draw(PEModel.RenderType.Shadow, ref shadowViewProjectionMatrix, ref cameraPosition, 22000f);
            game.guiManager.Draw(PEModel.RenderType.Shadow, ref shadowViewProjectionMatrix, ref cameraPosition, 22000f);

            //Restore old render target and blend state
            if (oldRenderTargets.Length > 0) game.GraphicsDevice.SetRenderTarget((RenderTarget2D)oldRenderTargets[0].RenderTarget);
            else game.GraphicsDevice.SetRenderTarget(null);

            game.GraphicsDevice.BlendState = oldBlendState;
        }

        private void UpdateShadowViewProjectionMatrices()
        {
            //Create matrices
            shadowViewProjectionMatrix =
                Matrix.CreateLookAt(light1Direction + new Vector3(0, 0, -70), new Vector3(0, 0, -70), Vector3.Forward) *
                Matrix.CreateOrthographic(590f, 1010f, -850.0f, 400.0f);

            //Half-texel offset (avoids nasty Z-fighting since the shadow map is often upsampled by graphics cards)
            const float offsetX = 0.5f / shadowMapWidth;
            // 0.5 / 2048 ≈ 0.000244, half a texel of the 2048-pixel map.
            const float offsetY = 0.5f / shadowMapHeight;
            // The row-vector matrix maps clip x and y from [-1, 1] to texture [0, 1] with y
            // flipped, so x = -1 gives 0 + offsetX and y = +1 gives 0 + offsetY. Depth keeps its
            // scale and is moved 0.001 closer as a comparison bias.
            shadowViewProjectionScaleBiasMatrix = shadowViewProjectionMatrix * new Matrix(
                0.5f, 0.0f, 0.0f, 0.0f,
                0.0f, -0.5f, 0.0f, 0f,
                0.0f, 0.0f, 1.0f, 0.0f,
                0.5f + offsetX, 0.5f + offsetY, -0.001f, 1.0f);
        }
        #endregion

        #region Properties
        public Vector3 Light1Direction
        {
            get
            {
                return light1Direction;
            }
            // The value is stored as given, without the normalising the constructor does, and the
            // shadow matrices are rebuilt from it right away.
            set
            {
                light1Direction = value;
                UpdateShadowViewProjectionMatrices();
            }
        }

        public Vector3 Light1Color
        {
            get
            {
                return light1Color;
            }
        }

        public Vector3 Light2Direction
        {
            get
            {
                return light2Direction;
            }
        }

        public Vector3 Light2Color
        {
            get
            {
                return light2Color;
            }
        }

        public Matrix ShadowViewProjection
        {
            get
            {
                return shadowViewProjectionMatrix;
            }
        }

        public Matrix ShadowViewProjectionScaleBias
        {
            get
            {
                return shadowViewProjectionScaleBiasMatrix;
            }
        }

        /// <summary>
        /// Returns null when shadows are switched off in the video settings, so callers get no
        /// texture even though the target still exists.
        /// </summary>
        public Texture2D ShadowMap
        {
            get
            {
                if (game.settings.video.shadows)
                    return shadowMapRenderTarget;
                else
                    return null;
            }
        }

        public float WindDirectionAngle
        {
            get
            {
                return windDirectionAngle;
            }
            // Recomputes the rotation matrix and the unit 2D direction from the angle; the X and Z
            // of the rotated Forward vector become the vector's X and Y.
            set
            {
                windDirectionAngle = value;
                windRotationMatrix = Matrix.CreateRotationY(value);
                Vector3 windDir = Vector3.Transform(Vector3.Forward, windRotationMatrix);
                windDirection = new Vector2(windDir.X, windDir.Z);
                windDirection.Normalize();
            }
        }

        public float WindForce
        {
            get
            {
                return windForce;
            }
            // Only scales the increments of later Update calls; nothing already accumulated
            // changes.
            set
            {
                windForce = value;
            }
        }

        public Vector2 WindDirection
        {
            get
            {
                return windDirection;
            }
        }

        public Matrix WindRotationMatrix
        {
            get
            {
                return windRotationMatrix;
            }
        }

        public float WindModifierForce
        {
            get
            {
                return windModifierForce;
            }
        }

        public Vector2 WindModifierDirectionAndForce
        {
            get
            {
                return windModifierDirectionAndForce;
            }
        }
        #endregion
    }
}
