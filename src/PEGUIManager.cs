using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{  
	/// <summary>
	/// Owns all menu frames and on-screen notices. Each update it merges keyboard, mouse and
	/// gamepad input into one set of menu buttons.
	/// </summary>
	public class PEGUIManager : PEBase
	{
		/// <summary>
		/// enumeration with all frames
		/// </summary>
		public enum Frame { None, MainMenu, Credits, Multiplayer, PlayerSetup, FieldSetup, Instructions, Playing, Score, Options };
		
		/// <summary>
		/// saves the status of all ui buttons
		/// </summary>
		public struct UIButtonStates
		{
			/// <summary>left</summary>
			public ButtonState left;
			/// <summary>right</summary>
			public ButtonState right;
			/// <summary>up</summary>
			public ButtonState up;
			/// <summary>down</summary>
			public ButtonState down;
			/// <summary>select</summary>
			public ButtonState select;
			/// <summary>cancel</summary>
			public ButtonState cancel;
			/// <summary>previous</summary>
			public ButtonState previous;
			/// <summary>next</summary>
			public ButtonState next;
			/// <summary>back</summary>
			public ButtonState back;
			/// <summary>start</summary>
			public ButtonState start;
		}
		
		/// <summary>
		/// current frame that is displayed and whose buttons/sliders will be updated during update
		/// </summary>
		private Frame currentFrame = Frame.None;
		
		/// <summary>
		/// last active frame, used for transitions
		/// </summary>
		private Frame lastFrame = Frame.None;
		
		/// <summary>
		/// sprite batch for drawing ui elements
		/// </summary>
		public SpriteBatch spriteBatch = null;
		
		/// <summary>
		/// scale of the ui elements, recalculated when the screen or window is resized, dependent on the titleSafeArea
		/// </summary>
		private float uiScale = 1.0f;
		
		/// <summary>
		/// the title safe area
		/// </summary>
		private Rectangle titleSafeArea;
		
		/// <summary>
		/// frame
		/// </summary>
		private PEMainMenuFrame mainMenuFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PECreditsFrame creditsFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEMultiplayerFrame multiplayerFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEPlayerSetupFrame playerSetupFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEFieldSetupFrame fieldSetupFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEInstructionsFrame instructionsFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEPlayingFrame playingFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEScoreFrame scoreFrame = null;
		/// <summary>
		/// frame
		/// </summary>
		private PEOptionsFrame optionsFrame = null;
		
		/// <summary>
		/// all currently visible toasts
		/// </summary>
		private List<PEToast> toasts;
		/// <summary>
		/// predicate that is used to detect and delete toasts that are not needed anymore
		/// </summary>
		private Predicate<PEToast> isNotVisiblePredicate;
		
		/// <summary>
		/// current keyboard state
		/// </summary>
		private KeyboardState currentKeyboardState = new KeyboardState();
		/// <summary>
		/// previous keyboard state
		/// </summary>
		private KeyboardState previousKeyboardState = new KeyboardState();
		/// <summary>
		/// current mouse state
		/// </summary>
		private MouseState currentMouseState = new MouseState();
		/// <summary>
		/// previous mouse state
		/// </summary>
		private MouseState previousMouseState = new MouseState();
		/// <summary>
		/// ray from the mouse-pointer into the world
		/// </summary>
		private Ray mouseRay = new Ray();
		/// <summary>
		/// current gamepad states for each player
		/// </summary>
		private GamePadState[] currentGamePadStates;
		/// <summary>
		/// previous gamepad states for each player
		/// </summary>
		private GamePadState[] previousGamePadStates;
		/// <summary>
		/// current ui-button states
		/// </summary>
		private UIButtonStates currentUIButtonStates;
		/// <summary>
		/// previous ui-button states
		/// </summary>
		private UIButtonStates previousUIButtonStates;
		/// <summary>
		/// the last player that pressed a button, PlayerIndex.One when last input was from the keyboard or mouse
		/// </summary>
		private PlayerIndex lastActingPlayerIndex = PlayerIndex.One;
		
		
		
		/// <summary>
		/// initializes a new instance of PEGUIManager
		/// </summary>
		/// <param name="game">the reference to the game-object</param>
		public PEGUIManager(PEGame game) : base(game)
		{
			// The 5 is only the starting capacity; the list grows when more notices are shown.
			this.toasts = new List<PEToast>(5);
			this.isNotVisiblePredicate = new Predicate<PEToast>(IsNotVisible);
			
			// init gamepad states
			this.currentGamePadStates = new GamePadState[PEGame.GetEnumValues(typeof(PlayerIndex)).Length];
			// There is one slot per PlayerIndex value, so index i matches (PlayerIndex)i. Previous
			// is set equal to current so the first update sees no change.
			this.previousGamePadStates = new GamePadState[this.currentGamePadStates.Length];
			for(int i = 0; i < this.currentGamePadStates.Length; i++) {
				this.currentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);
				this.previousGamePadStates[i] = this.currentGamePadStates[i];
			}
		}
		
		/// <summary>
		/// Initializes this instance
		/// </summary>
		public void Initialize()
		{
			// Requires the graphics device, which is why this is done here and not in the
			// constructor.
			this.spriteBatch = new SpriteBatch(this.game.GraphicsDevice);
			
			// init frames
			this.mainMenuFrame = new PEMainMenuFrame(this.game);
			// Frames must exist before CurrentFrame is set below, because its setter calls
			// GetFrame and Initialize on them.
			this.creditsFrame = new PECreditsFrame(this.game);
			this.multiplayerFrame = new PEMultiplayerFrame(this.game);
			this.playerSetupFrame = new PEPlayerSetupFrame(this.game);
			this.fieldSetupFrame = new PEFieldSetupFrame(this.game);
			this.instructionsFrame = new PEInstructionsFrame(this.game);
			this.playingFrame = new PEPlayingFrame(this.game);
			this.scoreFrame = new PEScoreFrame(this.game);
			this.optionsFrame = new PEOptionsFrame(this.game);
			
			// set current frame & initialize content of frame
			this.CurrentFrame = PEGUIManager.Frame.PlayerSetup; // different frame, so frame is initialized
			// PlayerSetup is blended out here and becomes lastFrame. The next line drops it again
			// so it is not updated or drawn.
			this.CurrentFrame = PEGUIManager.Frame.MainMenu;
			this.lastFrame = PEGUIManager.Frame.None;
			// Resets the blending of the main menu frame, which was just blended in.
			this.GetFrame(this.currentFrame).BlendReset();
			
			// subscribe to game resize event
			this.game.GraphicsDevice.DeviceReset += this.DeviceReset;
			// Called once directly so the scale and safe area are valid before the first device
			// reset happens.
			DeviceReset(this, null);
		}
		
		/// <summary>
		/// recalculates the title safe area and the ui scale after the device was reset
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">event arguments</param>
		private void DeviceReset(object sender, EventArgs e)
		{
			try {
				PresentationParameters parameters = this.game.GraphicsDevice.PresentationParameters;
				// In full screen with a known safe area, the margins are halved so the usable area
				// lies halfway between the safe area and the full back buffer.
				if(parameters.IsFullScreen && !this.game.GraphicsDevice.DisplayMode.TitleSafeArea.IsEmpty) {
					this.titleSafeArea = this.game.GraphicsDevice.DisplayMode.TitleSafeArea;
					this.titleSafeArea.X /= 2;
					this.titleSafeArea.Y /= 2;
					// Example: a back buffer 1280 wide and a safe area 1152 wide gives 1152 +
					// (1280 - 1152) / 2 = 1216.
					this.titleSafeArea.Width += (parameters.BackBufferWidth - this.titleSafeArea.Width) / 2;
					this.titleSafeArea.Height += (parameters.BackBufferHeight - this.titleSafeArea.Height) / 2;
				}
				else
					this.titleSafeArea = new Rectangle(0, 0, parameters.BackBufferWidth, parameters.BackBufferHeight);
				
				// scale relative to a 1024x768 layout
				if((float)this.titleSafeArea.Width / (float)this.titleSafeArea.Height >= 1.3333f)
					this.uiScale = this.titleSafeArea.Height / 768f;
				else
					this.uiScale = this.titleSafeArea.Width / 1024f;
			}
			catch(Exception ex) {
				// The exception is stored on the game rather than thrown, because this also runs
				// as an event handler. The scale and safe area then keep their previous values.
				this.game.exception = ex;
			}
		}
		
		/// <summary>
		/// causes the resources to be loaded
		/// </summary>
		/// <param name="contentManager">content loader</param>
		public void LoadContent(ContentManager contentManager)
		{			
			// Every frame loads its content before any frame is initialized. Only the main menu
			// and player setup are initialized here; the others are initialized when they become
			// current.
			this.mainMenuFrame.LoadContent(contentManager);
			this.creditsFrame.LoadContent(contentManager);
			this.multiplayerFrame.LoadContent(contentManager);
			this.playerSetupFrame.LoadContent(contentManager);
			this.fieldSetupFrame.LoadContent(contentManager);
			this.instructionsFrame.LoadContent(contentManager);
			this.playingFrame.LoadContent(contentManager);
			this.scoreFrame.LoadContent(contentManager);
			this.optionsFrame.LoadContent(contentManager);
			
			this.mainMenuFrame.Initialize();
			this.playerSetupFrame.Initialize();
		}
		
		/// <summary>
		/// updates the ui-manager, gets user input and updates all elements
		/// </summary>
		/// <param name="gameTime">game time</param>
		public void Update(GameTime gameTime)
		{
			// Input and notices are only processed while the window is active, so keys pressed in
			// other programs are ignored. Frames still update either way.
			if(this.game.IsActive) {
				
				// check keyboard
				this.previousKeyboardState = this.currentKeyboardState;
				this.currentKeyboardState = Keyboard.GetState();
				
				// check mouse -> project 3d world coords to 2d screen coords
				this.previousMouseState = this.currentMouseState;
				this.currentMouseState = Mouse.GetState();
				// The ray is rebuilt only when the mouse state changes. It runs from the near
				// plane to the far plane at the pointer position.
				if(this.currentMouseState != this.previousMouseState) {
					Vector3 closeClick = this.game.GraphicsDevice.Viewport.Unproject(new Vector3(this.currentMouseState.X, this.currentMouseState.Y, 0.0f), this.game.camera.Projection, this.game.camera.View, Matrix.Identity);
					Vector3 farClick = this.game.GraphicsDevice.Viewport.Unproject(new Vector3(this.currentMouseState.X, this.currentMouseState.Y, 1.0f), this.game.camera.Projection, this.game.camera.View, Matrix.Identity);
					this.mouseRay = new Ray(closeClick, Vector3.Normalize(farClick - closeClick));
				}
				
				// get gamepad states of all players, even non-connected ones, so we get default/empty states for those
				for(int i = 0; i < this.currentGamePadStates.Length; i++) {
					this.previousGamePadStates[i] = this.currentGamePadStates[i];
					this.currentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);
				}
				
				// update ui-button-states with 2 surrogate variables
				this.previousUIButtonStates = this.currentUIButtonStates;
				
				// 1. check keyboard
				if(this.currentKeyboardState != this.previousKeyboardState) {
					this.currentUIButtonStates.left = this.currentKeyboardState.IsKeyDown(Keys.Left) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.right = this.currentKeyboardState.IsKeyDown(Keys.Right) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.up = this.currentKeyboardState.IsKeyDown(Keys.Up) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.down = this.currentKeyboardState.IsKeyDown(Keys.Down) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.select = this.currentKeyboardState.IsKeyDown(Keys.Enter) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.cancel = this.currentKeyboardState.IsKeyDown(Keys.Escape) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.previous = this.currentKeyboardState.IsKeyDown(Keys.PageUp) ? ButtonState.Pressed : ButtonState.Released;
					this.currentUIButtonStates.next = this.currentKeyboardState.IsKeyDown(Keys.PageDown) ? ButtonState.Pressed : ButtonState.Released;
					// The keyboard has no back or start keys, so any keyboard change releases
					// them.
					this.currentUIButtonStates.back = ButtonState.Released;
					this.currentUIButtonStates.start = ButtonState.Released;
					
					// Keyboard input is credited to the player whose turn it is, or to player one
					// outside a turn.
					if(this.game.playerManager.TurningPlayer != null && this.game.playerManager.TurningPlayer.PlayerIndex != null)
						this.lastActingPlayerIndex = (PlayerIndex)this.game.playerManager.TurningPlayer.PlayerIndex;
					else
						this.lastActingPlayerIndex = PlayerIndex.One;
				}
				
				// 2. check mouse
				if(this.currentMouseState != this.previousMouseState) {
					// The mouse controls only select. Moving the mouse without clicking still
					// rewrites select with the left button state.
					this.currentUIButtonStates.select = this.currentMouseState.LeftButton;
					// Only a change in the click counts as acting; moving the pointer does not
					// change the acting player.
					if(this.currentUIButtonStates.select != this.previousUIButtonStates.select) {
						if(this.game.playerManager.TurningPlayer != null && this.game.playerManager.TurningPlayer.PlayerIndex != null)
							this.lastActingPlayerIndex = (PlayerIndex)this.game.playerManager.TurningPlayer.PlayerIndex;
						else
							this.lastActingPlayerIndex = PlayerIndex.One;
					}
				}
				
				// 3. check gamepads
				// A gamepad whose state did not change leaves the merged buttons untouched, so an
				// idle pad cannot release buttons held on another device.
				for(int i = 0; i < this.currentGamePadStates.Length; i++) {
					if(this.currentGamePadStates[i] != this.previousGamePadStates[i]) {
						// The stick counts as a direction once it is pushed at least halfway; the
						// same 0.5 threshold turns the triggers into previous and next.
						this.currentUIButtonStates.left = (this.currentGamePadStates[i].DPad.Left == ButtonState.Pressed || this.currentGamePadStates[i].ThumbSticks.Left.X <= -0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.right = (this.currentGamePadStates[i].DPad.Right == ButtonState.Pressed || this.currentGamePadStates[i].ThumbSticks.Left.X >= 0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.up = (this.currentGamePadStates[i].DPad.Up == ButtonState.Pressed || this.currentGamePadStates[i].ThumbSticks.Left.Y >= 0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.down = (this.currentGamePadStates[i].DPad.Down == ButtonState.Pressed || this.currentGamePadStates[i].ThumbSticks.Left.Y <= -0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.select = this.currentGamePadStates[i].Buttons.A;
						this.currentUIButtonStates.cancel = this.currentGamePadStates[i].Buttons.B;
						this.currentUIButtonStates.previous = (this.currentGamePadStates[i].Triggers.Left >= 0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.next = (this.currentGamePadStates[i].Triggers.Right >= 0.5f) ? ButtonState.Pressed : ButtonState.Released;
						this.currentUIButtonStates.back = this.currentGamePadStates[i].Buttons.Back;
						this.currentUIButtonStates.start = this.currentGamePadStates[i].Buttons.Start;
						
						// Only a change in the D-pad, buttons or triggers makes this pad the
						// acting player; stick movement alone does not.
						if(this.currentGamePadStates[i].DPad != this.previousGamePadStates[i].DPad || this.currentGamePadStates[i].Buttons != this.previousGamePadStates[i].Buttons || this.currentGamePadStates[i].Triggers != this.previousGamePadStates[i].Triggers)
							this.lastActingPlayerIndex = (PlayerIndex)i;
					}
				}
				
				
				// update toasts
				foreach(PEToast toast in this.toasts)
					toast.Update(gameTime, false, ButtonState.Released);
				
				// remove all toasts that are not visible anymore
				for(int i = 0; i < this.toasts.Count; i++) {
					// Stepping the index back after removing an item keeps the next toast from
					// being skipped.
					if(this.isNotVisiblePredicate(this.toasts[i]))
						this.toasts.RemoveAt(i--);
				}
			}
			
			// update frames
			Frame last = this.currentFrame;
			
			// Remember the frame before this update, so a frame switch made inside the update can
			// be detected.
			this.GetFrame(this.currentFrame).Update(gameTime);
			
			// do the update once more if the frame-method changed something
			if(last != this.currentFrame)
				this.GetFrame(this.currentFrame).Update(gameTime);
			else if(this.lastFrame != Frame.None) {
				if(this.GetFrame(this.lastFrame).Visible)
					this.GetFrame(this.lastFrame).Update(gameTime);
				else
					this.lastFrame = Frame.None;
			}
		}
		
		/// <summary>
		/// draws the ui-manager and all elements it controls
		/// </summary>
		/// <param name="renderType"></param>
		public void Draw(PEModel.RenderType renderType)
		{
			// Uses the main camera and a clip plane height of 22000 for the standard pass.
			Matrix viewProjection = this.game.camera.ViewProjection;
			Vector3 cameraPosition = this.game.camera.Position;
			
			this.Draw(renderType, ref viewProjection, ref cameraPosition, 22000);
		}
		
		/// <summary>
		/// draws the ui-manager and all elements it controls
		/// </summary>
		/// <param name="renderType"></param>
		public virtual void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			this.GetFrame(this.currentFrame).Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			
			// The previous frame is still drawn while it blends out, on top of the current frame.
			if(this.lastFrame != Frame.None)
				this.GetFrame(this.lastFrame).Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			
			
			// draw toasts
			if(renderType == PEModel.RenderType.Scene && this.toasts.Count > 0) {
				// SpriteBatch changes the device's depth and rasterizer states, so they are saved
				// here and restored after drawing. Toasts are drawn only in the normal pass.
				DepthStencilState depthState = this.game.GraphicsDevice.DepthStencilState;
				RasterizerState rasterizerState = this.game.GraphicsDevice.RasterizerState;
				
				this.game.guiManager.spriteBatch.Begin(SpriteSortMode.Deferred, this.game.GraphicsDevice.BlendState, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
				foreach(PEToast toast in this.toasts)
					toast.Draw();
				this.game.guiManager.spriteBatch.End();
				
				this.game.GraphicsDevice.RasterizerState = rasterizerState;
				this.game.GraphicsDevice.DepthStencilState = depthState;
			}
		}
		
		/// <summary>
		/// draws all textures that need to be drawn on the background layer
		/// </summary>
		public void DrawTextures()
		{
			this.GetFrame(this.currentFrame).DrawTextures();
		}
		
		/// <summary>
		/// shows a little notification
		/// </summary>
		/// <param name="message">message to display</param>
		public void ShowToast(string message)
		{
            // Toast text is scaled with the UI, so it keeps its relative size at any resolution.
            PEToast toast = new PEToast(this.game, message, "Fonts/Standard", 0.8f * this.UIScale);
			toast.LoadContent(this.game.Content);
			// The toast is centred horizontally and its top sits at 4/7 of the screen height. For
			// example, at 768 pixels high it starts at y = 438.
			toast.SetPosition(this.game.GraphicsDevice.PresentationParameters.BackBufferWidth / 2 - toast.Size.X / 2, this.game.GraphicsDevice.PresentationParameters.BackBufferHeight * 4/7);
			this.toasts.Add(toast);
		}
		
		/// <summary>
		/// method to get the reference to the frame-object for a frame
		/// </summary>
		/// <param name="frame">frame in the frame enumeration</param>
		/// <returns>reference to the frame-object</returns>
		public PEFrame GetFrame(Frame frame)
		{
			switch(frame) {
				case Frame.MainMenu: return this.mainMenuFrame;
				case Frame.Credits: return this.creditsFrame;
				case Frame.Multiplayer: return this.multiplayerFrame;
				case Frame.PlayerSetup: return this.playerSetupFrame;
				case Frame.FieldSetup: return this.fieldSetupFrame;
				case Frame.Instructions: return this.instructionsFrame;
				case Frame.Playing: return this.playingFrame;
				case Frame.Score: return this.scoreFrame;
				case Frame.Options: return this.optionsFrame;
			}
			
			// Returned for Frame.None, so callers must not use GetFrame(None) without a check.
			return null;
		}
		
		
		/// <summary>
		/// predicate that is evaluated whether the toast is not visible
		/// </summary>
		/// <param name="toast">toast</param>
		/// <returns>true, if not visible</returns>
		private static bool IsNotVisible(PEToast toast)
		{
			return !toast.IsVisible;
		}
		
		
		// properties -----------------------------------------------------------
		
		/// <summary>
		/// the frame that is currently being displayed
		/// </summary>
		public Frame CurrentFrame
		{
			get { return this.currentFrame; }
			set {
				// Setting the same frame again does nothing, so it does not re-initialize the
				// frame or restart its music.
				if(this.currentFrame == value)
					return;
				
				// The old frame keeps drawing through lastFrame while it blends out.
				if(this.currentFrame != Frame.None)
					this.GetFrame(this.currentFrame).BlendOut();
					
				this.lastFrame = this.currentFrame;
				this.currentFrame = value;
				// The frame is re-initialized every time it becomes current, so it starts fresh
				// each time it is shown.
				this.GetFrame(this.currentFrame).Initialize();
				this.GetFrame(this.currentFrame).BlendIn();
				
				switch(this.currentFrame) {
					case Frame.MainMenu:
						this.game.camera.Sight = PECamera.CameraSight.MainMenu;
					break;
					default:
						this.game.camera.Sight = PECamera.CameraSight.CommonMenu;
					break;
				}
				
				// Play is called on every frame change, including between two menu frames that
				// both use the intro music.
				if(this.currentFrame == Frame.Playing)
					this.game.soundSystem.Play("Music_Ingame");
				else
					this.game.soundSystem.Play("Music_Intro");
			}
		}
		
		/// <summary>
		/// does this frame has the input-focus
		/// </summary>
		public bool HasFocus
		{
			// Throws if no frame is current, because GetFrame returns null for None.
			get { return this.GetFrame(this.currentFrame).HasFocus; }
		}
		
		/// <summary>
		/// scale of the ui elements
		/// </summary>
		public float UIScale
		{
			get { return this.uiScale; }
		}
		
		/// <summary>
		/// rectangle limiting the visible part of the screen
		/// </summary>
		public Rectangle TitleSafeArea
		{
			get { return this.titleSafeArea; }
		}
		
		/// <summary>
		/// current keyboard state
		/// </summary>
		public KeyboardState CurrentKeyboardState
		{
			get { return this.currentKeyboardState; }
		}
		
		/// <summary>
		/// previous keyboard state
		/// </summary>
		public KeyboardState PreviousKeyboardState
		{
			get { return this.previousKeyboardState; }
		}
		
		/// <summary>
		/// current mouse state
		/// </summary>
		public MouseState CurrentMouseState
		{
			get { return this.currentMouseState; }
		}
		
		/// <summary>
		/// previous mouse state
		/// </summary>
		public MouseState PreviousMouseState
		{
			get { return this.previousMouseState; }
		}
		
		/// <summary>
		/// projects the 2d mouse coordinates into the 3d world and returns the ray
		/// </summary>
		public Ray MouseRay
		{
			get { return this.mouseRay; }
		}
		
		/// <summary>
		/// current gamepad states
		/// </summary>
		public GamePadState[] CurrentGamePadStates
		{
			get { return this.currentGamePadStates; }
		}
		
		/// <summary>
		/// previous gamepad states
		/// </summary>
		public GamePadState[] PreviousGamePadStates
		{
			get { return this.previousGamePadStates; }
		}
		
		/// <summary>
		/// current ui-button states
		/// </summary>
		public UIButtonStates CurrentUIButtonStates
		{
			get { return this.currentUIButtonStates; }
		}
		
		/// <summary>
		/// previous ui-button states
		/// </summary>
		public UIButtonStates PreviousUIButtonStates
		{
			get { return this.previousUIButtonStates; }
		}
		
		/// <summary>
		/// returns the last player index from which an input event was noticed (and not from keyboard or mouse), PlayerIndex.One when the last input was from the keyboard or mouse
		/// </summary>
		public PlayerIndex LastActingPlayerIndex
		{
			get { return this.lastActingPlayerIndex; }
		}
	}
}
