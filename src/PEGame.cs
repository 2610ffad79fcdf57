using System;

using System.Linq;
using System.Text;
using System.Resources;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

namespace Packeis
{
    /// <summary>
    /// Owns every subsystem and drives a two-phase startup: only the title screen runs until
    /// DelayedInitialize has finished and the AI reports its memory allocation done.
    /// </summary>
    public class PEGame : Microsoft.Xna.Framework.Game
    {
        public enum SupportedLanguages
        {
            en,
            de,
            fr,
            it,
            es,
            pt
        }

        #region Services

        // Services
        private static GamerServicesComponent gamerServices = null; /* The component which is associated to Microsoft.Xna.Framework.Guide, 
                                                                     * * CoreElements GSC are enabled. */
        private static bool gamerServicesIsInitialized = false; // Defines if the component Microsoft.Xna.Framework.Guide is initialized.
        private bool isInitialized; // Defines if the game is fully initialized.
        private bool isMultiplayerActive; // Defines if Network connection is opened.

        #endregion Services

        #region Scene/Effect-Structure

        private SpriteBatch spriteBatch;

        // Blur effect.
        protected RenderTarget2D sceneRenderTarget;
        protected Rectangle sceneRectangle;
        

        // Blooming
        protected RenderTarget2D bloomingRenderTargetA;
        protected RenderTarget2D bloomingRenderTargetB;
        protected Rectangle bloomingRectangle;

        protected Effect bloomingEffect;

        #endregion Scene/Effect-Structure

        #region Common-Modules

        // Common-Modules
        protected internal volatile Exception exception;
        protected internal ResourceManager rm;
        protected internal GraphicsDeviceManager graphics; // Needed for alteration of the rendering device.
        protected internal Random randomizer; // Used for generation of random numbers.

        #endregion Common-Modules

        #region General-Component

        protected internal PETitleScreen titleScreen; // Controles the title screen.

        protected internal PESettings settings; // Used for game settings.
        protected internal PEStatistics statistics; // Used for game statistics. 

        protected internal PENetwork network; // Used for multiplayer connection.

        protected internal PELightingAndWind lightingAndWind; // Used for the direction of wind and lighting.

        #endregion General-Component

        #region Common-Components

        protected internal PESoundSystem soundSystem; // Manages sounds.
        protected internal PECamera camera; // Manages camera position and audio position (?).
        protected internal PEPlayerManager playerManager; // Manages player data and device input.
        protected internal PEGUIManager guiManager; // Organizes the GUI.
        protected internal PELogic logic; // Governs general logic.

        protected internal PESkyDome skyDome; // Skydome rendering.
        protected internal PEWater water; // Water rendering.
        protected internal PEEnvironment environment; // Iceberg, seal, penguin rendering.
        protected internal PEFloeField floeField; // Floe rendering.

        #endregion Common-Components

        #region AI-Components
        
        protected internal PEArtificialIntelligence artificialIntelligence;

        #endregion AI-Components

        #region Colors

        // Colors.
        internal static readonly Color PlayerColor_Blue = new Color(6, 110, 148);
        internal static readonly Color PlayerColor_Yellow = new Color(220, 131, 0);
        internal static readonly Color PlayerColor_Green = new Color(92, 130, 10);
        internal static readonly Color PlayerColor_Red = new Color(130, 31, 18);

        internal static readonly Color FontColor_Standard = new Color(22, 31, 45);
        internal static readonly Color FontColor_Caption = new Color(255, 0, 0);

        internal static readonly Color AmbientColor_Standard = new Color(110, 110, 110);
        internal static readonly Color AmbientColor_Floe = new Color(155, 135, 150);

        #endregion Colors

        #region Constructor

        public PEGame()
        {
            // We need an instance of the class GamerService.
            if (gamerServices == null)
            {
                // If none was already created, we create it.
                gamerServices = new GamerServicesComponent(this);
            }
            // Finally, we add the new component to our runtime collection of components. 
            this.Components.Add(gamerServices);

            // Set the root directory of the content manager.
            Content.RootDirectory = "Content";
            
            // Load resources.
            rm = new ResourceManager("Pingvinas.Properties.Strings", typeof(PEGame).Assembly);

            // Initialize the graphics device manager
            graphics = new GraphicsDeviceManager(this);

            graphics.SynchronizeWithVerticalRetrace = true;
            graphics.PreferredBackBufferFormat = SurfaceFormat.Color;
            graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width; 
            graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;

            graphics.IsFullScreen = true;

            Window.AllowUserResizing = false;
            Window.Title = rm.GetString("GameTitle");

            IsMouseVisible = true;

            graphics.PreferMultiSampling = true;

            graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(PreparingDeviceSettings);
            graphics.DeviceCreated += new EventHandler<EventArgs>(DeviceReset);
            graphics.DeviceReset += new EventHandler<EventArgs>(DeviceReset);

            // Initialize randomizer.
            randomizer = new Random();

            // Initialize common components.
            titleScreen = new PETitleScreen(this);

            settings = new PESettings(this);
            statistics = new PEStatistics(this);

            network = new PENetwork(this);

            lightingAndWind = new PELightingAndWind(this);

            // Initialize system components.
            soundSystem = new PESoundSystem(this);

            // Initialize common components.
            camera = new PECamera(this); // Manages camera position and audio position (?).
            playerManager = new PEPlayerManager(this); // Manages player data and device input.
            guiManager = new PEGUIManager(this); // Organizes the GUI.
            logic = new PELogic(this); // Governs general logic.

            artificialIntelligence = new PEArtificialIntelligence(this); // Governs non-player's penguins.
        }

        #endregion Constructor

        #region Methods

        #region Core

        /// <summary>
        /// Requests 4x multisampling on the device being created; a failure is stored and rethrown
        /// on the next Update, not thrown here.
        /// </summary>
        private void PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            try
            {
                e.GraphicsDeviceInformation.PresentationParameters.MultiSampleCount = 4;
            }
            catch (Exception ex)
            {
                this.exception = ex;
            }
        }

        /// <summary>
        /// Runs on device creation and every reset, since render targets are lost with the device
        /// and must be rebuilt at the current back buffer size.
        /// </summary>
        void DeviceReset(object sender, EventArgs e)
        {
            try
            {
                // Old targets are disposed first so a reset does not leak video memory.
                if (sceneRenderTarget != null)
                {
                    sceneRenderTarget.Dispose();
                }

                if (bloomingRenderTargetA != null)
                {
                    bloomingRenderTargetA.Dispose();
                }

                if (bloomingRenderTargetB != null)
                {
                    bloomingRenderTargetB.Dispose();
                }

                this.sceneRectangle = new Rectangle(0, 0, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight);
                // Bloom works at half resolution, so a 1920x1080 back buffer gives 960x540 bloom
                // targets and a quarter of the pixel work.
                this.bloomingRectangle = new Rectangle(0, 0, sceneRectangle.Width / 2, sceneRectangle.Height / 2);

                // The scene target copies the back buffer's format, depth format and sample count
                // so the scene renders into it exactly as it would to the screen.
                sceneRenderTarget = new RenderTarget2D(GraphicsDevice, sceneRectangle.Width, sceneRectangle.Height, false, GraphicsDevice.PresentationParameters.BackBufferFormat, GraphicsDevice.PresentationParameters.DepthStencilFormat, GraphicsDevice.PresentationParameters.MultiSampleCount, RenderTargetUsage.PreserveContents);

                // Bloom targets take sample count 0 because they only hold full-screen sprite
                // draws that need no antialiasing.
                this.bloomingRenderTargetA = new RenderTarget2D(this.GraphicsDevice, this.bloomingRectangle.Width, this.bloomingRectangle.Height, false,
                                                               this.GraphicsDevice.PresentationParameters.BackBufferFormat, this.GraphicsDevice.PresentationParameters.DepthStencilFormat,
                                                               0, RenderTargetUsage.PreserveContents);
                
                this.bloomingRenderTargetB = new RenderTarget2D(this.GraphicsDevice, this.bloomingRectangle.Width, this.bloomingRectangle.Height, false,
                                                               this.GraphicsDevice.PresentationParameters.BackBufferFormat, this.GraphicsDevice.PresentationParameters.DepthStencilFormat,
                                                               0, RenderTargetUsage.PreserveContents);

                // Standard alpha blending is set as the device default after each reset, because a
                // reset restores default device states.
                BlendState alphaBlending = new BlendState();
                alphaBlending.ColorBlendFunction = BlendFunction.Add;
                alphaBlending.ColorSourceBlend = Blend.SourceAlpha;
                alphaBlending.ColorDestinationBlend = Blend.InverseSourceAlpha;
                alphaBlending.AlphaBlendFunction = BlendFunction.Add;
                alphaBlending.AlphaSourceBlend = Blend.SourceAlpha;
                alphaBlending.AlphaDestinationBlend = Blend.InverseSourceAlpha;

                GraphicsDevice.BlendState = alphaBlending;

                GraphicsDevice.Clear(Color.White);
            }
            catch (Exception ex)
            {
                this.exception = ex;
            }
        }

        #endregion Core

        #region GraphicsComponent

        /// <summary>
        /// Base initialization runs first so the gamer services component exists before the flag is
        /// set and before the title screen uses it.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Check whether GamerServices got initialized.
            if (gamerServices != null)
            {
                gamerServicesIsInitialized = true;
            }
            
            titleScreen.Initialize(); // Need to be called to make game instantly playable from MP. Temporarily!

            this.spriteBatch = new SpriteBatch(this.GraphicsDevice);
        }

        /// <summary>
        /// Called after the title screen phase; settings are loaded and applied before the
        /// components that read them are initialized.
        /// </summary>
        protected internal virtual void DelayedInitialize()
        {
            // Initialize game settings from Xml.
            settings.Load();
            settings.Apply();

            // Backup. Without this, the window title did not show correctly.
            Window.Title = rm.GetString("GameTitle");


            // Initialize common components.
            playerManager.Initialize();
            lightingAndWind.Initialize();
            soundSystem.Initialize();
            guiManager.Initialize();

            // Initialize denominated game objects.
            skyDome = new PESkyDome(this);
            // The second argument is passed on to PEWater as a float.
            water = new PEWater(this, 11000f);
            environment = new PEEnvironment(this);
            floeField = new PEFloeField(this);

            soundSystem.Play("Ambient");

            // Content loads only after the sky dome, water, environment and floe field objects
            // above exist, since it calls into each of them.
            DelayedLoadContent();

            // Collects the garbage left by loading now rather than during play.
            GC.Collect();

            // Set last, so Update and Draw keep running the title screen path until loading has
            // fully completed.
            isInitialized = true;
        }

        protected override void LoadContent()
        {
            titleScreen.LoadContent(Content);
           
            bloomingEffect = Content.Load<Effect>("Shader/Blooming");

            base.LoadContent();
        }

        protected virtual void DelayedLoadContent()
        {
            // Initialize common components.
            soundSystem.LoadContent(Content);

            skyDome.LoadContent(Content);
            water.LoadContent(Content);
            environment.LoadContent(Content);
            floeField.LoadContent(Content);

            guiManager.LoadContent(Content);
        }

        /// <summary>
        /// Settings are saved before network, sound and settings are disposed; the settings object
        /// must still be alive to save.
        /// </summary>
        protected override void OnExiting(Object sender, ExitingEventArgs args)
        {
            try
            {
                // Save game settings
                settings.Save();

                // Terminate threads or activation of long-term operations within
                // logical loops.
                network.Dispose();

                // Release other common components objects.
                soundSystem.Dispose();
                settings.Dispose();

                // Allow the game to exit

                base.OnExiting(sender, args);
            }
            catch (Exception ex)
            {
                // No Update follows the exit, so the error goes on to Program's crash viewer.
                this.exception = ex;
                throw;
            }
        }

        /// <summary>
        /// Update method.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Update(GameTime gameTime)
        {
            // Exceptions caught in device event handlers are held here and rethrown on the game
            // thread so they are not lost.
            if (this.exception != null)
            {
                // FEHLER
                throw this.exception;
            }

            // Before full initialization only the title screen and statistics run, and only once a
            // settings storage container exists.
            if (!IsInitialized)
            {
                // Items which should independently from the initialization process should be updated here.

                base.Update(gameTime);

                // Abort update calculation if Guide is open.
                if (Guide.IsVisible)
                {
                    // Abort and thus, Draw is not been called as well, update process until game had initialized.
                    return;
                }
                else
                {
                    // Display title screen.
                    if (settings.StorageContainer == null)
                    {
                        // Initialize game settings.
                        settings.Initialize();
                        
                        // Returning here keeps the title screen from updating until the settings
                        // storage container has been obtained.
                        return;
                    }
                    else
                    {
                        titleScreen.Update(gameTime);

                        statistics.Update(gameTime);
                    }

                    // Abort and thus, Draw is not been called as well, update process until game had initialized.
                    return;
                }
            }

            // AI updates before players and logic, so the logic sees the AI's choices from this
            // frame.
            this.artificialIntelligence.Update(gameTime);

            // Update common components
            network.Update(gameTime);

            playerManager.Update(gameTime);
            guiManager.Update(gameTime);
            logic.Update(gameTime);

            lightingAndWind.Update(gameTime);
            skyDome.Update(gameTime);
            water.Update(gameTime);
            environment.Update(gameTime);
            floeField.Update(gameTime);

            // Update singleton components.
            camera.Update(gameTime);

            // Update independent components.
            soundSystem.Update(gameTime);
            

            base.Update(gameTime);


        }

        /// <summary>
        /// Draw method.
        /// </summary>
        /// <param name="gameTime"></param>
        protected override void Draw(GameTime gameTime)
        {
            // Title screen drawing is wrapped in a save and restore of blend, depth and rasterizer
            // states so it cannot leave altered states behind.
            if (!IsInitialized)
            {
                #region SaveRenderStates
                BlendState storedBlendingState = GraphicsDevice.BlendState;
                DepthStencilState storedDepthState = GraphicsDevice.DepthStencilState;
                RasterizerState storedRasterizerState = GraphicsDevice.RasterizerState;
                #endregion SaveRenderStates

                // Draw title screen.
                titleScreen.Draw();

                #region RestoreRenderStates
                // Restore previous graphic settings.
                GraphicsDevice.RasterizerState = storedRasterizerState;
                GraphicsDevice.DepthStencilState = storedDepthState;
                GraphicsDevice.BlendState = storedBlendingState;
                #endregion RestoreRenderStates

                base.Draw(gameTime);
                return;
            }

            // Graphics changes are applied here and the frame is skipped, since the render targets
            // are rebuilt by the resulting device reset.
            if (settings.graphicsApplyNecessary)
            {
                settings.graphicsApplyNecessary = false;
                graphics.ApplyChanges();

                return;
            }

            // First set sceneRenderTarget as rendering target.
            if (settings.video.blooming && sceneRenderTarget != null)
            {
                GraphicsDevice.SetRenderTarget(sceneRenderTarget);
            }

            #region Pre-Render to Textures

            // The shadow map is rendered before the scene passes that sample it.
            if (settings.video.shadows)
            {
                lightingAndWind.DrawShadowMap();
            }

            #endregion Pre-Render to Textures

            #region Render to scene rendertarget

            // GUI textures are prepared before any scene pass, likely because they switch render
            // targets themselves.
            guiManager.DrawTextures();

            // Draw order sets the layering: water, sky, environment, floes, then GUI on top.
            water.Draw(PEModel.RenderType.Scene);
            skyDome.Draw(PEModel.RenderType.Scene);
            environment.Draw(PEModel.RenderType.Scene);

            floeField.Draw(PEModel.RenderType.Scene);

            guiManager.Draw(PEModel.RenderType.Scene);
            #endregion Render to scene rendertarget

            // Begin post-processing (bloom filter + blur)
            if (settings.video.blooming && sceneRenderTarget != null)
            {

                #region SaveRenderStates
                // The sprite passes below change device states; these copies are restored at the
                // end so the next frame's 3D rendering starts unchanged.
                BlendState storedBlendingState = GraphicsDevice.BlendState;
                DepthStencilState storedDepthState = GraphicsDevice.DepthStencilState;
                RasterizerState storedRasterizerState = GraphicsDevice.RasterizerState;
                #endregion SaveRenderStates

                // Blooming pre phase. 
                // 1. Filter out each bright area in scene parte off to bloomingRenderTargetA.
                GraphicsDevice.SetRenderTarget(bloomingRenderTargetA);
                bloomingEffect.CurrentTechnique = bloomingEffect.Techniques["Bloom"];
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

                // Pass one: filter bright pixels and output them to firstRenderTarget
                bloomingEffect.CurrentTechnique.Passes["Filter"].Apply();
                spriteBatch.Draw(sceneRenderTarget, this.bloomingRectangle, Color.White);
                spriteBatch.End();

                // 2. Convolution first pass.
                GraphicsDevice.SetRenderTarget(this.bloomingRenderTargetB);

                // Set effect values for convolution
                bloomingEffect.Parameters["BlurSize"].SetValue(0.005f / ((float)bloomingRenderTargetA.Width / (float)bloomingRenderTargetA.Height));

                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

                // Convolute first pass, outputting on secondRenderTarget
                // horizontal blur
                bloomingEffect.CurrentTechnique.Passes["BlurHorizontal"].Apply();
                spriteBatch.Draw(this.bloomingRenderTargetA, this.bloomingRectangle, Color.White);
                spriteBatch.End();

                // 3. Convolution second pass.
                // Vertical blur.
                GraphicsDevice.SetRenderTarget(this.bloomingRenderTargetA);
                bloomingEffect.Parameters["BlurSize"].SetValue(0.005f);
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

                // Pass 2 is same as first, except the source is the result of
                // the intermediate pass we already did
                bloomingEffect.CurrentTechnique.Passes["BlurVertical"].Apply();
                spriteBatch.Draw(this.bloomingRenderTargetB, this.bloomingRectangle, Color.White);
                spriteBatch.End();

                // blooming post phase.
                // 5. Set back buffer as output.
                GraphicsDevice.SetRenderTarget(null);

                #region Combining sceneRenderTarget with bloomingRenderTargetA
                bloomingEffect.Parameters["BloomTexture"].SetValue(this.bloomingRenderTargetA);

                // 6. Draw the sceneRenderTarget as a fullscreen quad
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

                bloomingEffect.CurrentTechnique.Passes["Combine"].Apply();
                spriteBatch.Draw(sceneRenderTarget, sceneRectangle, Color.White);

                spriteBatch.End();
                #endregion Combining sceneRenderTarget with bloomingRenderTargetA

                #region
                // Restore previous graphic settings.
                GraphicsDevice.RasterizerState = storedRasterizerState;
                GraphicsDevice.DepthStencilState = storedDepthState;
                GraphicsDevice.BlendState = storedBlendingState;
                #endregion

            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Blurs one axis per call; BlurSize of 1.5 texels, e.g. 1.5/960 for a 960-wide texture.
        /// </summary>
        protected void DrawBlurredTexture(Texture2D texture, Rectangle destinationRectangle, bool horizontal)
        {
            bloomingEffect.CurrentTechnique = bloomingEffect.Techniques["Blur"];
            bloomingEffect.Parameters["Texture"].SetValue(texture);

            if (horizontal)
            {
                bloomingEffect.Parameters["BlurSize"].SetValue(1.5f / texture.Width);
            }
            else
            {
                bloomingEffect.Parameters["BlurSize"].SetValue(1.5f / texture.Height);
            }

            // NonPremultiplied blending here, unlike the opaque bloom passes, so the texture's
            // alpha takes part in blending.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            if (horizontal)
            {
                bloomingEffect.CurrentTechnique.Passes["BlurPassHorizontal"].Apply();
            }
            else
            {
                bloomingEffect.CurrentTechnique.Passes["BlurPassVertical"].Apply();
            }

            spriteBatch.Draw(texture, destinationRectangle, Color.White);
            spriteBatch.End();
        }

        #endregion GraphicsComponent

        #region StaticMethods

        public static void Trace(String message)
        {
        }

        public static void Debug(String message)
        {
        }

        /// <summary>
        /// Returns an enum's public static fields, which are its named values in declaration order.
        /// </summary>
        public static Array GetEnumValues(Type enumType)
        {
            // Enum types always derive directly from System.Enum, so this check rejects every
            // other type.
            if (enumType.BaseType != typeof(Enum))
            {
                throw new Exception("Given type is not an Enum type");
            }
            System.Reflection.FieldInfo[] fieldInfoArray = enumType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            Enum[] resultArray = new Enum[fieldInfoArray.Length];
            for (int counter = 0; counter < fieldInfoArray.Length; counter++)
            {
                resultArray[counter] = (Enum)fieldInfoArray[counter].GetValue(null);
            }
            return resultArray;
        }

        #endregion StaticMethods

        #endregion Methods

        #region Properties

        public static GamerServicesComponent GamerServices
        {
            get
            {
                return gamerServices;
            }
        }

        public static bool GamerServicesIsInitialized
        {
            get
            {
                return gamerServicesIsInitialized;
            }
        }

        // Status properties
        protected internal bool IsInitialized
        {
            get
            {
                // Fully initialized also requires the AI to finish its memory allocation, so the
                // game stays on the title screen until then.
                return isInitialized && artificialIntelligence != null && artificialIntelligence.IsMemoryAllocationDone;
            }
        }

        protected internal bool IsMultiplayerActive
        {
            get
            {
                return isMultiplayerActive;
            }
            set
            {
                isMultiplayerActive = value;
            }
        }

        #endregion
    }
}
