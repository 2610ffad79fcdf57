/*
 * Animates a stranded fish that rests for a random time and then flops with one of four clips,
 * hopping up and down while the clip plays. Floes expose a FishesOnFloe slot array. LayOn claims a
 * free slot and removes the fish from its previous floe, and CalculateDisposition turns the fish's
 * slot and the occupied slots into an offset rotated with the floe. Update places the fish at the
 * floe position plus that stored offset each frame, so CalculateDisposition has to be called after
 * LayOn and again whenever occupancy or floe rotation changes.
 */
namespace Packeis
{
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.GamerServices;
	
	public class PEStrandedFish : PESkinnedModel
	{
		#region Enumerations

		private enum Action : int
		{
			Idle,
			Fidget,
		}

		#endregion
		#region Constants

		public const short FishTypeCount = 2;

		#endregion
		#region Fields

		private bool isEaten;

		private Action currentAction;
		/// <summary>
		/// While Idle, this is the time the next fidget starts; zero ticks means no wait has been
		/// scheduled yet.
		/// </summary>
		private TimeSpan animationTimer;
		
		private PEPlayableFloe layingOnFloe;
		/// <summary>
		/// The last value given to the Position setter, used as the rest spot when the fish lies on
		/// no floe.
		/// </summary>
		private Vector3 originPosition;
		/// <summary>
		/// Offset from the floe's position, computed by CalculateDisposition.
		/// </summary>
		private Vector3 disposition;
		private float fidgetHeight;
		
		private short fishType;

		#endregion
		#region Constructors
		
		public PEStrandedFish(PEGame game) : base(game)
		{
            this.isRefracted = false;
			this.isReflected = false;

			// Scale ranges from 2.00 to 2.99.
			this.scale = 2.0f + game.randomizer.Next(100) / 100.0f;

			this.rotation.X = -(float)(Math.PI / 2.0f);
			// Y gets a random whole-degree heading from 0 to 359.
			this.rotation.Y = MathHelper.ToRadians(game.randomizer.Next(360));
			this.rotation.Z = (float)(Math.PI / 2.0f);
            
			this.UpdateTransformMatrix();

			// Picks 0 or 1, matching the two cases in LoadContent.
			this.fishType = (short)game.randomizer.Next(FishTypeCount);

			this.specularPower = 5.0f;
			this.specularIntensity = 0.7f;
		}

		#endregion
		#region Implementation of PEModel

		public override void LoadContent(ContentManager contentManager)
		{
			switch (this.fishType)
			{
				case 0:
                    this.model       = contentManager.Load<Model>("Models/Skinned/Fishes/Fisch1");
				    this.texture     = contentManager.Load<Texture2D>("Textures/Skinned/Fisch1_RE");
				    this.normalMap   = contentManager.Load<Texture2D>("Textures/Skinned/Fisch1_NR");
					break;
				case 1:
                    this.model       = contentManager.Load<Model>("Models/Skinned/Fishes/Fisch2");
				    this.texture     = contentManager.Load<Texture2D>("Textures/Skinned/Fisch2_RE");
				    this.normalMap   = contentManager.Load<Texture2D>("Textures/Skinned/Fisch2_NR");
					break;
			}

			base.LoadContent(contentManager);
		}

		public override void Update(GameTime gameTime)
		{
			// While invisible, not even the base update runs.
			if (this.isVisible == false) return;

			switch (this.currentAction)
			{
				case Action.Idle:
					if (this.animationPlayer.CurrentClip != null) this.animationPlayer.StopAllClips();
					// Writing base.Position skips this class's setter, so originPosition is kept.
					if (this.layingOnFloe != null) base.Position = this.layingOnFloe.Position + this.disposition;

					if (this.animationTimer.Ticks == 0)
					{
						// The wait is 2 to 30 seconds plus 0 to 998 milliseconds.
						this.animationTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, this.game.randomizer.Next(2, 31), this.game.randomizer.Next(999));
					}

					if (gameTime.TotalGameTime > this.animationTimer)
					{
						this.currentAction = Action.Fidget;
					}
					break;
				case Action.Fidget:
					// A new clip starts only when none is playing, with one of four chosen evenly.
					if (this.animationPlayer.PlayingClips	== 0)
					{
						switch (this.game.randomizer.Next(4))
						{
							case 0: this.animationPlayer.PlayClip("Zappeln V2", 2.0f, false); break;
							case 1: this.animationPlayer.PlayClip("Zappeln V3", 2.0f, false); break;
							case 2: this.animationPlayer.PlayClip("Zappeln V4", 2.0f, false); break;
							case 3: this.animationPlayer.PlayClip("Zappeln V5", 2.0f, false); break;
						}

						if (this.animationPlayer.CurrentClip != null)
						{
							this.animationTimer = gameTime.TotalGameTime + this.animationPlayer.CurrentClip.animationClip.Duration;
							// The hop peak ranges from 10.0 to 19.9.
							this.fidgetHeight = this.game.randomizer.Next(100, 200) / 10.0f;
						}
					}

					if (this.layingOnFloe != null)
					{
						this.position = this.layingOnFloe.Position + this.disposition;
					}
					else
					{
						this.position = this.originPosition;
					}

					if (this.animationPlayer.CurrentClip != null)
					{
						// The hop follows sin(π·t/duration), rising from 0 to full height at
						// mid-clip and back to 0 at the end. For example, halfway through with a
						// height of 15, the fish is lifted by 15.
						base.Position = this.position + Vector3.Up * this.fidgetHeight * (float)Math.Sin((float)this.animationPlayer.CurrentClip.currentTime.TotalMilliseconds / (float)this.animationPlayer.CurrentClip.animationClip.Duration.TotalMilliseconds * (float)Math.PI);
					}
					else
					{
						base.Position = this.position;
					}

					// When the clip has ended, the zeroed timer makes Idle schedule a fresh wait.
					if (this.animationPlayer.CurrentClip != null &&
						this.animationPlayer.IsPlaying(false) == false)
					{
						this.animationTimer = new TimeSpan();
						this.currentAction = Action.Idle;
					}
					break;
			}

			// The base update runs after the position is set, so it uses this frame's position.
			base.Update(gameTime);
		}

		#endregion
		#region Methods

		/// <summary>
		/// Takes the first empty slot. Every slot on the old floe that points to this fish is
		/// cleared first, and on the same floe the fish may move to an earlier slot. If the floe
		/// has no empty slot, the method returns false and leaves everything unchanged.
		/// </summary>
		public bool LayOn(PEPlayableFloe floe)
		{
			for (ushort i = 0; i < floe.FishesOnFloe.Length; i++)
			{
				if (floe.FishesOnFloe[i] == null)
				{
					if (this.layingOnFloe != null)
					{
						for (int j = 0; j < this.layingOnFloe.FishesOnFloe.Length; j++)
						{
							if (this.layingOnFloe.FishesOnFloe[j] == this)
							{
								this.layingOnFloe.FishesOnFloe[j] = null;
							}
						}
					}

					floe.FishesOnFloe[i] = this;
					this.layingOnFloe = floe;
					
                    this.Position = floe.Position;
                    // Copying visibility through the IsVisible setter also clears isEaten when the
                    // floe is visible.
                    this.IsVisible = floe.IsVisible;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The cases read slots 0 to 2, so the floe's array needs at least three entries. If the
		/// fish is not found, j equals Length and only the base offset of 12 up applies.
		/// </summary>
		public void CalculateDisposition()
		{
			if (this.layingOnFloe == null) return;
			
			ushort j;
			for (j = 0; j < this.layingOnFloe.FishesOnFloe.Length; j++)
			{
				if (this == this.layingOnFloe.FishesOnFloe[j]) break;
			}

			this.disposition = new Vector3(0.0f, 12.0f, 0.0f);

			// Layout: a fish alone in slot 0 sits in the centre. Slots 0 and 1 sit at X -15 and
			// 15. When slot 2 is taken, slot 0 is at (10, -15), slot 1 at (10, 15) and slot 2 at X
			// -15.
			switch (j)
			{
				case 0:
					if (this.layingOnFloe.FishesOnFloe[2] != null)
					{
						this.disposition.X = 10.0f;
						this.disposition.Z = -15.0f;
					}
					else if (this.layingOnFloe.FishesOnFloe[1] != null)
					{
						this.disposition.X = -15.0f;
					}
					break;
				case 1:
					if (this.layingOnFloe.FishesOnFloe[2] != null)
					{
						this.disposition.X = 10.0f;
						this.disposition.Z = 15.0f;
					}
					else
					{
						this.disposition.X = 15.0f;
					}
					break;
				case 2:
					this.disposition.X = -15.0f;
					break;
			}

			// The offset is rotated about the up axis by the floe's Y rotation, so the layout
			// turns with the floe.
			this.disposition = Vector3.Transform(this.disposition, Quaternion.CreateFromAxisAngle(Vector3.Up, this.layingOnFloe.Rotation.Y));
		}

		#endregion
		#region Properties

		public short FishType
		{
			get { return this.fishType; }
		}
		
		public override Vector3 Position
		{
			get { return base.Position; }
			// Recording the value as originPosition keeps it as the rest spot used when the fish
			// is on no floe.
			set { this.originPosition = value; base.Position = value; }
		}
		
		public bool IsEaten
		{
			get { return this.isEaten; }
			set { this.isEaten = value; }
		}
		
		public PEPlayableFloe LayingOnFloe
		{
			get { return this.layingOnFloe; }
		}
		
        public override bool IsVisible
        {
			get { return this.isVisible; }
		    // Making the fish visible again resets it to not eaten.
		    set { this.isVisible = value; if (this.isVisible) this.isEaten = false; }
        }
		#endregion
	}
}
