/*
 * A six-neighbour game floe that bobs on the water, carries up to three stranded fish and one
 * penguin, and can be hit by a picking ray. Update either advances a sine bob with a random phase
 * and speed, or, while sunken, fades the alpha during the end of the sinking clip and hides the
 * floe when the clip ends. UpdateTransformMatrix keeps the bounding box in step with the position
 * for Intersected. Visibility, blending and highlight are passed on to the fish, and highlight
 * also goes to the penguin.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
	public class PEPlayableFloe : PESkinnedModel, PEIIntersectable
	{
		public enum Direction { East, NorthEast, SouthEast, West, NorthWest, SouthWest }
		
		/// <summary>
		/// Six neighbour slots, filled from outside through NeighbourFloes.
		/// </summary>
		PEPlayableFloe[] _neighbourFloes = new PEPlayableFloe[6];
		/// <summary>
		/// Three fish slots; null entries are skipped by every loop.
		/// </summary>
		PEStrandedFish[] _fishesOnFloe = new PEStrandedFish[3];
		
		int bumpingState;
		int bumpingSpeed = 1;
		
		bool sunken = false;

		BoundingBox boundingBox;
		PEPenguin penguinOnFloe = null;
		
		
		public PEPlayableFloe(PEGame game):
		base(game)
		{
			// A random phase of 0 to 999 ms and a random speed taken from Next(3, 6) keep floes
			// from bobbing in step.
			this.bumpingState = game.randomizer.Next(1000);
			this.bumpingSpeed = this.game.randomizer.Next(3, 6);
			
			this.scale = 100;
			this.rotation.X = MathHelper.Pi;
			this.UpdateTransformMatrix();
			
			this.ambientColor = PEGame.AmbientColor_Floe;
			this.UpdateHighlight(null);
		}
		
		
		public override void LoadContent(ContentManager contentManager)
		{
			this.model = contentManager.Load<Model>("Models/Skinned/Scholle2_1");
			this.texture = contentManager.Load<Texture2D>("Textures/Floe_RE");
			
			base.LoadContent(contentManager);
			
			foreach (PEStrandedFish f in this._fishesOnFloe)
				if (f != null)
					f.LoadContent(contentManager);
		}

		public override void Update(GameTime gameTime)
		{
			this.UpdateBlendInOut(gameTime.ElapsedGameTime);
			
			if (!this.isVisible)
			{
				return;
			}

			this.UpdateHighlight(gameTime);
			
			if (this.sunken)
			{
				// The fade starts 2000 ms into the sinking clip and spreads over the rest of it;
				// for a 3000 ms clip, alpha drops by the elapsed time divided by 1000 each frame,
				// which reaches about 0 at the end.
				if (this.animationPlayer.CurrentClip.currentTime.TotalMilliseconds >= 2000 &&
					this.animationPlayer.CurrentClip.currentTime.TotalMilliseconds < this.animationPlayer.CurrentClip.animationClip.Duration.TotalMilliseconds)
					this.alpha -= (float)gameTime.ElapsedGameTime.TotalMilliseconds /
						(float)(this.animationPlayer.CurrentClip.animationClip.Duration.TotalMilliseconds - 2000);
				
				else if (this.animationPlayer.CurrentClip.currentTime.TotalSeconds >= this.animationPlayer.CurrentClip.animationClip.Duration.TotalSeconds)
				{
					// The floe is hidden, and alpha is reset to 1 so it draws fully opaque if it
					// becomes visible again.
					this.isVisible = false;
					this.alpha = 1;
				}
			}
			else
			{
				// Update floe "bumping" state (sinus curve)
				this.bumpingState += gameTime.ElapsedGameTime.Milliseconds;
				
				// The sine argument is state/(1000/speed); with speed 4 that is state/250, a
				// period of about 1571 ms, and Y swings between -11.5 and -8.5.
				this.position.Y = (float)Math.Sin(this.bumpingState / (1000f / this.bumpingSpeed)) * 1.5f - 10;
				this.UpdateTransformMatrix();
			}
			
			foreach (PEStrandedFish f in this._fishesOnFloe)
				if (f != null)
					f.Update(gameTime);
			
			base.Update(gameTime);
		}
		
		public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			if (!this.isVisible)
			{
				return;
			}
			
			base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			
			foreach (PEStrandedFish f in this._fishesOnFloe)
				if (f != null)
					f.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
		}


		public override void BlendIn()
		{
			base.BlendIn();
			
			foreach (PEStrandedFish f in this._fishesOnFloe)
				if (f != null)
					f.BlendIn();
		}

		public override void BlendOut()
		{
			base.BlendOut();
			
			foreach (PEStrandedFish f in this._fishesOnFloe)
				if (f != null)
					f.BlendOut();
		}
		
		protected override void UpdateTransformMatrix()
		{
			base.UpdateTransformMatrix();
			
			// The box is 60 by 60 horizontally and reaches from 10 below the position up to it.
			this.boundingBox.Min = position - new Vector3(30, 10, 30);
			this.boundingBox.Max = position + new Vector3(30, 0, 30);
		}

		public PEPlayableFloe.Direction GetDirectionTo(PEPlayableFloe floe)
		{
			float dir;
			Vector3 direction = floe.position - this.position;
			direction.Y = 0; direction.Normalize();
			// Asin(X)/π gives -0.5 to 0.5 for targets with Z ≥ 0; for Z < 0 the value is mirrored
			// to ±1 minus itself, covering -1 to 1. For example, X = 1 gives 0.5, which is East.
			// Equal positions normalize to NaN, every test fails, and the result is East.
			dir = (float)(Math.Asin(direction.X) / Math.PI);
			
			if (direction.Z < 0)
				dir = (dir > 0 ? 1 : -1) - dir;
			
			if (dir <= 2f / 3f && dir >= 1f / 3f)
				return Direction.East;
			else if (dir <= 1 && dir >= 2f / 3f)
				return Direction.NorthEast;
			else if (dir <= 1f / 3f && dir >= 0)
				return Direction.SouthEast;
			else if (dir <= -2f / 3f && dir >= -1)
				return Direction.NorthWest;
			else if (dir <= 0 && dir >= -1f / 3f)
				return Direction.SouthWest;
			else if (dir <= -1f / 3f && dir >= -2f / 3f)
				return Direction.West;
			else
				return Direction.East; // something went wrong
		}

		/// <summary>
		/// Returns -1 when the ray misses the bounding box, otherwise the distance to the hit.
		/// </summary>
		public float Intersected(Ray ray)
		{
			float val = -1;
			float? distance = this.boundingBox.Intersects(ray);
			
			if (distance != null)
				val = (float)distance;
			
			return val;
		}
		
		public PEPlayableFloe[] NeighbourFloes { get { return this._neighbourFloes; } }
		public PEStrandedFish[] FishesOnFloe { get { return this._fishesOnFloe; } }
		public PEPenguin PenguinOnFloe { get { return this.penguinOnFloe; } set { this.penguinOnFloe = value; } }
		public ushort LivingFishesCount
		{
			// NOTE: if the floe has a penguin on it the determined value stays 0
			get
			{
				ushort fishCount = 0;
				
				if (this.penguinOnFloe == null)
					for (int i = 0; i < this._fishesOnFloe.Length; ++i)
						if (this._fishesOnFloe[i] != null && !this._fishesOnFloe[i].IsEaten)
							fishCount++;
				
				return fishCount;
			}
		}
		
		public bool IsSunken
		{
			get { return this.sunken; }
			set
			{
				// Setting the current value again does nothing, so the break sound and clip play
				// only once.
				if (value == this.sunken)
					return;
				
				if (!this.sunken && value == true)
				{
					// Set while sunken is still false, because the Highlight setter ignores
					// changes once the floe is sunken.
					this.Highlight = PEModel.HighlightType.Off;
					
					foreach (PEStrandedFish f in this._fishesOnFloe)
						if (f != null)
							f.IsVisible = false;
					
					// The non-looping clip started here is the one Update watches to fade and then
					// hide the floe.
					this.animationPlayer.PlayClip("Take 001", false);
					
					game.soundSystem.Play("Floe_Break", this);
				}
				
				if (value == false)
				{
					// reset to default values, through the property so the fish hidden while sinking show again
					this.position.Y = 0;
					this.IsVisible = true;

				}
				
				this.sunken = value;
			}
		}

		public override bool IsVisible
		{
			get { return base.IsVisible; }
			set
			{
				base.IsVisible = value;
				
				foreach (PEStrandedFish f in this._fishesOnFloe)
					if (f != null)
						f.IsVisible = value;
			}
		}

		public override HighlightType Highlight
		{
			get { return base.Highlight; }
			set
			{
				if (this.sunken)
					return;
				
				base.Highlight = value;
				
				if (this.penguinOnFloe != null)
					this.penguinOnFloe.Highlight = value;
				
				foreach (PEStrandedFish f in this._fishesOnFloe)
					if (f != null)
						f.Highlight = value;
			}
		}
	}
}
