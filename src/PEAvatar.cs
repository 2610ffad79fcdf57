/*
 * Displays a player's avatar as a scene model using the XNA AvatarRenderer and AvatarAnimation
 * classes. The constructor starts a background thread that gets or creates the owner's
 * AvatarDescription, builds and lights the renderer, and then clears initializationThread. Update
 * treats a non-null thread as loading still in progress and does nothing until it is cleared.
 * After that, Update grows the scale from 0 to 80, cycles idle clips while in idle mode, swaps
 * male and female presets to fit the body type, and sets the world matrix that Draw renders with.
 * Dispose interrupts a running loader and disposes the renderer and animation.
 */
namespace Packeis
{
	using System;
	using System.Threading;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.GamerServices;
	
	public class PEAvatar : PEModel
	{
		#region Fields

		/// <summary>
		/// The loader thread and Dispose both set this to null, and Update reads it on the game
		/// thread as its "still loading" flag. It is volatile so that Update sees the loader's
		/// write.
		/// </summary>
		protected volatile Thread initializationThread;

		protected PEPlayer owner;
		protected AvatarBodyType avatarBodyType;
		protected AvatarRenderer avatarRenderer;
		protected AvatarAnimation avatarAnimation;
		protected AvatarAnimationPreset avatarAnimationPreset;
		protected bool isAvatarAnimationIdle;
		/// <summary>
		/// One array shared by every instance and filled by the first constructor call. Entry 0 is
		/// the resting stand, and entries 1 to 11 are the idle variations picked at random.
		/// </summary>
		protected static AvatarAnimationPreset[] avatarAnimationPresetIdleList;
		/// <summary>
		/// Game time at which the resting stand gives way to a random idle clip. It starts at zero,
		/// so the first idle switch happens on the first frame that has an animation.
		/// </summary>
		protected TimeSpan idleTimer;
		/// <summary>
		/// Game time of the first ready Update, used as the start of the scale blend. Zero means it
		/// has not been captured yet.
		/// </summary>
		protected TimeSpan scaleBlendInTimer;
		
		#endregion
		#region Constructors

		/// <summary>
		/// Starts on Stand0 with idle cycling on. The other constructor plays its given preset with
		/// idle cycling off.
		/// </summary>
		public  PEAvatar(PEGame game, PEPlayer owner) : this(game, owner, AvatarAnimationPreset.Stand0)
		{
			this.isAvatarAnimationIdle = true;
		}

		public  PEAvatar(PEGame game, PEPlayer owner, AvatarAnimationPreset avatarAnimationPreset) : base(game)
		{
			this.owner = owner;
			this.avatarAnimationPreset = avatarAnimationPreset;
			this.isAvatarAnimationIdle = false;

			if (avatarAnimationPresetIdleList == null)
			{
				avatarAnimationPresetIdleList = new AvatarAnimationPreset[12];

				avatarAnimationPresetIdleList[0]  = AvatarAnimationPreset.Stand0;
				avatarAnimationPresetIdleList[1]  = AvatarAnimationPreset.Stand1;
				avatarAnimationPresetIdleList[2]  = AvatarAnimationPreset.Stand2;
				avatarAnimationPresetIdleList[3]  = AvatarAnimationPreset.Stand3;
				avatarAnimationPresetIdleList[4]  = AvatarAnimationPreset.Stand4;
				avatarAnimationPresetIdleList[5]  = AvatarAnimationPreset.Stand5;
				avatarAnimationPresetIdleList[6]  = AvatarAnimationPreset.Stand6;
				avatarAnimationPresetIdleList[7]  = AvatarAnimationPreset.Stand7;
				avatarAnimationPresetIdleList[8]  = AvatarAnimationPreset.MaleIdleLookAround;
				avatarAnimationPresetIdleList[9]  = AvatarAnimationPreset.MaleIdleCheckHand;
				avatarAnimationPresetIdleList[10] = AvatarAnimationPreset.MaleIdleStretch;
				avatarAnimationPresetIdleList[11] = AvatarAnimationPreset.MaleIdleShiftWeight;
			}

			// A half turn about Y turns the avatar around.
			this.rotation.Y = (float)Math.PI;

			// Starting at zero keeps the avatar invisible until Update blends the scale in.
			this.scale           = 0.0f;

			// With these flags off, Draw returns early for the shadow, reflection and refraction
			// passes.
			this.throwShadow     = false;
			this.applyShadow     = false;
			this.isReflected     = false;
			this.isRefracted     = false;

			// Loading runs on a background thread so the constructor returns at once. IsBackground
			// stops the thread from keeping the process alive.
			this.initializationThread = new Thread(new ThreadStart(this.InitializationThreadFunction));
			this.initializationThread.IsBackground = true;
			this.initializationThread.Start();
		}

		#endregion
		#region Structors

		protected void InitializationThreadFunction()
		{
			try
			{
				#region Version 2

				Thread.CurrentThread.Name = "PEAvatar::InitializationThreadFunction()";

				Thread.Sleep(1000);

				// The one-second pause above comes before this check. On these early returns
				// initializationThread stays set and no renderer exists, so Update and Draw keep
				// returning and the avatar never appears.
				if (this.owner == null || (this.owner.AvatarDescription != null && this.owner.AvatarDescription.IsValid == false))
				{
					return;
				}

				if (this.owner.AvatarDescription == null)
				{
					// The type comparison is exact, so a subclass of either player type falls into
					// the waiting branch instead of getting a random description.
					if (this.owner.GetType() == typeof(PELocalPlayer) ||
						this.owner.GetType() == typeof(PEAIPlayer))
					{
						this.owner.AvatarDescription = AvatarDescription.CreateRandom();
					}
					else
					{
						// Polls until another thread assigns the description. If it never comes,
						// this thread keeps spinning until Dispose interrupts it.
						while (this.owner.AvatarDescription == null)
						{
							Thread.Sleep(10);
						}

						if (this.owner.AvatarDescription.IsValid == false)
						{
							return;
						}
					}
				}

				#endregion

				// Update uses the body type to pick the male or female version of each preset.
				this.avatarBodyType = this.owner.AvatarDescription.BodyType;
				this.avatarRenderer = new AvatarRenderer(this.owner.AvatarDescription, false);

				// Lighting is copied only once here, so later changes to the scene's first light
				// do not reach the renderer.
				this.avatarRenderer.AmbientLightColor = this.ambientColor.ToVector3();
				this.avatarRenderer.LightColor        = this.game.lightingAndWind.Light1Color;
				this.avatarRenderer.LightDirection    = -this.game.lightingAndWind.Light1Direction;

				// Clearing the field is the last step, so Update only proceeds once the renderer
				// is fully set up.
				this.initializationThread = null;
			}
			catch (Exception exception)
			{
				// Interrupt from Dispose raises ThreadInterruptedException, which is expected. Any other
				// exception is handed to the game object.
				if (exception.GetType() != typeof(ThreadInterruptedException))
				{
					this.game.exception = exception;
				}
			}
		}

		/// <summary>
		/// The finalizer also calls Dispose, so an instance dropped without Dispose still
		/// interrupts its loader and disposes its renderer and animation.
		/// </summary>
		~PEAvatar()
		{
			this.Dispose();
		}

		public void Dispose()
		{
			if (this.initializationThread != null && this.initializationThread.IsAlive)
			{
				// Only a live loader is interrupted. A loader that already finished has cleared
				// the field itself.
				this.initializationThread.Interrupt();
				this.initializationThread = null;
			}

			if (this.avatarRenderer != null)
			{
				this.avatarRenderer.Dispose();
				this.avatarRenderer = null;
			}
			
			if (this.avatarAnimation != null)
			{
				this.avatarAnimation.Dispose();
				this.avatarAnimation = null;
			}
		}

		#endregion
		#region Implementation of PEModel

		/// <summary>
		/// No base loading runs here; the avatar's geometry comes from the AvatarRenderer built on
		/// the loader thread.
		/// </summary>
		public override void LoadContent(ContentManager contentManager)
		{ } // must be overridden to avoid crash

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (this.isVisible == false ||
				this.initializationThread != null ||
				this.avatarRenderer == null ||
				this.avatarRenderer.IsDisposed == true)
			{
				return;
			}

			// A zero total is the sentinel for "not started", so the first ready frame records the
			// blend start.
			if (this.scaleBlendInTimer.TotalMilliseconds == 0)
			{
				this.scaleBlendInTimer = gameTime.TotalGameTime;
			}

			if (this.scale < 80.0f)
			{
				// The amount is elapsed milliseconds over 750. For example, at 375 ms it is 0.5
				// and SmoothStep gives 40. From 750 ms on, the clamped amount gives 80, and the
				// check above stops further changes.
				this.scale = MathHelper.SmoothStep(0.0f, 80.0f, (float)(gameTime.TotalGameTime.TotalMilliseconds - this.scaleBlendInTimer.TotalMilliseconds) / 750.0f);
			}

			// The idle cycle works like this: while on the resting stand and idleTimer has passed,
			// pick a variation. When a variation reaches its end, return to the stand and schedule
			// the next pick 5 to 10 seconds later.
			if (this.isAvatarAnimationIdle &&
				this.avatarAnimation != null)
			{
				if (this.avatarAnimationPreset == avatarAnimationPresetIdleList[0])
				{
					if (gameTime.TotalGameTime >= this.idleTimer)
					{
						// Next(1, Length) yields an index from 1 to 11.
						this.avatarAnimationPreset = avatarAnimationPresetIdleList[game.randomizer.Next(1, PEAvatar.avatarAnimationPresetIdleList.Length)]; // [0] ist der Stand - den nehmen wir nicht

						// Disposing and nulling here lets the block below build the new clip in
						// this same frame.
						this.avatarAnimation.Dispose();
						this.avatarAnimation = null;
					}
				}
				else
				{
					if (this.avatarAnimation.CurrentPosition >= this.avatarAnimation.Length)
					{
						this.avatarAnimationPreset = avatarAnimationPresetIdleList[0];

						this.avatarAnimation.Dispose();
						this.avatarAnimation = null;

						// Next(5, 11) gives a whole number of seconds from 5 to 10.
						this.idleTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, game.randomizer.Next(5, 11));
					}
				}
			}

			// Each male preset listed has a female counterpart and back. The idle pairs are mapped
			// so that converting twice returns the same preset. Presets not listed, such as the
			// Stand entries, pass through unchanged.
			if (this.avatarAnimation == null)
			{
				if (this.avatarBodyType == AvatarBodyType.Female)
				{
					switch (this.avatarAnimationPreset)
					{
						case AvatarAnimationPreset.MaleAngry:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleAngry;
							break;
						case AvatarAnimationPreset.MaleConfused:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleConfused;
							break;
						case AvatarAnimationPreset.MaleLaugh:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleLaugh;
							break;
						case AvatarAnimationPreset.MaleIdleLookAround:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleIdleFixShoe;
							break;
						case AvatarAnimationPreset.MaleIdleCheckHand:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleIdleLookAround;
							break;
						case AvatarAnimationPreset.MaleIdleStretch:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleIdleCheckNails;
							break;
						case AvatarAnimationPreset.MaleIdleShiftWeight:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleIdleShiftWeight;
							break;
						case AvatarAnimationPreset.MaleCry:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleCry;
							break;
						case AvatarAnimationPreset.MaleSurprised:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleShocked;
							break;
						case AvatarAnimationPreset.MaleYawn:
							this.avatarAnimationPreset = AvatarAnimationPreset.FemaleYawn;
							break;
					}
				}
				else
				{
					switch (this.avatarAnimationPreset)
					{
						case AvatarAnimationPreset.FemaleAngry:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleAngry;
							break;
						case AvatarAnimationPreset.FemaleConfused:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleConfused;
							break;
						case AvatarAnimationPreset.FemaleLaugh:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleLaugh;
							break;
						case AvatarAnimationPreset.FemaleIdleFixShoe:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleIdleLookAround;
							break;
						case AvatarAnimationPreset.FemaleIdleLookAround:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleIdleCheckHand;
							break;
						case AvatarAnimationPreset.FemaleIdleCheckNails:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleIdleStretch;
							break;
						case AvatarAnimationPreset.FemaleIdleShiftWeight:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleIdleShiftWeight;
							break;
						case AvatarAnimationPreset.FemaleCry:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleCry;
							break;
						case AvatarAnimationPreset.FemaleShocked:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleSurprised;
							break;
						case AvatarAnimationPreset.FemaleYawn:
							this.avatarAnimationPreset = AvatarAnimationPreset.MaleYawn;
							break;
					}
				}

				this.avatarAnimation = new AvatarAnimation(this.avatarAnimationPreset);
			}

			// The second argument makes the clip loop. Fixed presets and the resting stand loop,
			// while idle variations play once so the end check above can fire.
			this.avatarAnimation.Update(gameTime.ElapsedGameTime, this.isAvatarAnimationIdle == false || this.avatarAnimationPreset == avatarAnimationPresetIdleList[0]);

			// The matrix is rebuilt every frame so the scale blend and any position change reach
			// the renderer.
			this.UpdateTransformMatrix();
			this.avatarRenderer.World = this.transformMatrix;
		}

		public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			// Nothing is drawn until both the renderer and an animation exist.
			if (this.isVisible == false ||
				this.avatarRenderer == null ||
				this.avatarRenderer.IsDisposed == true ||
				this.avatarAnimation == null ||
				this.avatarAnimation.IsDisposed == true)
			{
				return;
			}
			
			// Render types not listed here always draw. The three listed are gated by the flags
			// the constructor turns off.
			switch (renderType)
			{
				case PEModel.RenderType.Refraction:
					if (this.isRefracted == false) return;
					break;
				case PEModel.RenderType.Reflection:
					if (this.isReflected == false) return;
					break;
				case PEModel.RenderType.Shadow:
					if (this.throwShadow == false) return;
					break;
			}

			this.avatarRenderer.View       = this.game.camera.View;
			this.avatarRenderer.Projection = this.game.camera.Projection;

			this.avatarRenderer.Draw(this.avatarAnimation.BoneTransforms, avatarAnimation.Expression);
		}

		#endregion
		#region Properties

		public PEPlayer Owner
		{
			get { return this.owner; }
		}
		
		/// <summary>
		/// Setting a preset disposes the current clip so the next Update builds the new one. It
		/// also turns idle cycling off, so the preset loops until IsAvatarAnimationIdle is set back
		/// to true.
		/// </summary>
		public AvatarAnimationPreset AvatarAnimationPreset
		{
			set
			{
				this.avatarAnimationPreset = value;
				if (this.avatarAnimation != null)
					this.avatarAnimation.Dispose();
				this.avatarAnimation = null;

				this.isAvatarAnimationIdle = false;
			}
		}

		/// <summary>
		/// Turning idle on while a non-stand preset is active makes that clip play once; the avatar
		/// then returns to the resting stand.
		/// </summary>
		public bool IsAvatarAnimationIdle
		{
			get { return this.isAvatarAnimationIdle; }
			set { this.isAvatarAnimationIdle = value; }
		}
		
		#endregion
	}
}
