/*
 * Models ice floes as 3D scene objects whose look, hit box and gentle bobbing depend on a shape
 * value. The constructor picks a random bob phase and speed, a local hit box for button and arrow
 * shapes, and an initial rotation and scale. LoadContent then chooses the model asset for the
 * shape and a shared texture before the base class loads. Every Update recomputes the height from
 * a sine of accumulated time and rebuilds the transform, which also moves the hit box into world
 * space for ray picking through Intersected. PEFloatingFloe adds drifting inside a ring around the
 * world origin, easing its heading, turn rate and speed toward random targets.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
	/* -----------Iceberg floe class------------ */
	public class PEFloe : PEModel, PEIIntersectable
	{
		public enum FloeShape { Big, Big_Vertical, Big_Vertical_Flipped, BiggerMedium, Medium, Small, Smaller, Wide, Arrow_Big, Arrow_Left, Arrow_Right, MiniPlayable, Character, Button_Usual1, Button_Usual1_Flipped, Button_Usual2, Button_Round1, Button_Round2, Bagel, Duck, Star, Bird }

		protected FloeShape floeShape;
		/// <summary>
		/// Hit box in model space. It stays all zero for shapes without a case below, and then the
		/// world box is never updated.
		/// </summary>
		protected BoundingBox originBoundingBox;
		protected BoundingBox boundingBox;

		/// <summary>
		/// Accumulated milliseconds used as the sine phase. A random start of 0 to 999 keeps floes
		/// from bobbing in step.
		/// </summary>
		protected int bumpingState;
		/// <summary>
		/// Stays at 1 when the game has no randomizer.
		/// </summary>
		protected int bumpingSpeed = 1;


		public PEFloe(PEGame game, FloeShape floeShape) : base(game)
		{
			this.floeShape = floeShape;

			if (game.randomizer != null)
			{
				bumpingState = game.randomizer.Next(1000);

				switch (floeShape)
				{
					case PEFloe.FloeShape.Big:
					case PEFloe.FloeShape.Big_Vertical:
					case PEFloe.FloeShape.Big_Vertical_Flipped:
					case PEFloe.FloeShape.BiggerMedium:
					case PEFloe.FloeShape.Medium:
					case PEFloe.FloeShape.Wide:
						// The upper bound of Next is exclusive, so these shapes get 1 to 3, the
						// next group 2 to 4, Character 3 to 5, and the arrows and MiniPlayable 5
						// or 6.
						bumpingSpeed = game.randomizer.Next(1, 4);
						break;

					case PEFloe.FloeShape.Small:
					case PEFloe.FloeShape.Smaller:
					case PEFloe.FloeShape.Button_Usual1:
					case PEFloe.FloeShape.Button_Usual1_Flipped:
					case PEFloe.FloeShape.Button_Usual2:
					case PEFloe.FloeShape.Button_Round1:
					case PEFloe.FloeShape.Button_Round2:
					case PEFloe.FloeShape.Bagel:
					case PEFloe.FloeShape.Duck:
					case PEFloe.FloeShape.Star:
					case PEFloe.FloeShape.Bird:
						bumpingSpeed = game.randomizer.Next(2, 5);
						break;

					case PEFloe.FloeShape.Character:
						bumpingSpeed = game.randomizer.Next(3, 6);
						break;

					case PEFloe.FloeShape.Arrow_Left:
					case PEFloe.FloeShape.Arrow_Right:
					case PEFloe.FloeShape.MiniPlayable:
						bumpingSpeed = game.randomizer.Next(5, 7);
						break;

					// Only Arrow_Big reaches this case. With a speed of 0 the divisor 1000f / 0 is
					// infinity, the sine argument is 0, and the floe stays at height 0.
					default:
						bumpingSpeed = 0;
						break;
				}
			}

			switch (floeShape)
			{
				case PEFloe.FloeShape.Button_Usual1:
				case PEFloe.FloeShape.Button_Usual1_Flipped:
				case PEFloe.FloeShape.Button_Usual2:
					// These boxes span Y from -10 to 0 and reach further on one X side than the
					// other.
					originBoundingBox.Min = new Vector3(-85, -10, -35);
					originBoundingBox.Max = new Vector3(105, 0, 35);
					break;

				case PEFloe.FloeShape.Button_Round1:
				case PEFloe.FloeShape.Button_Round2:
					originBoundingBox.Min = new Vector3(-75, -10, -40);
					originBoundingBox.Max = new Vector3(97, 0, 40);
					break;

				case PEFloe.FloeShape.Arrow_Left:
				case PEFloe.FloeShape.Arrow_Right:
					originBoundingBox.Min = new Vector3(-20, -10, -35);
					originBoundingBox.Max = new Vector3(30, 0, 35);
					break;

				default:
					break;
			}


			// Rotations are added to the current value; for Wide, -MathHelper.PiOver4 / 20 is a
			// slight yaw of 2.25 degrees.
			switch (floeShape)
			{
				case PEFloe.FloeShape.Big_Vertical:
					Rotation += Vector3.Up * MathHelper.PiOver2;
					break;

				case PEFloe.FloeShape.Big_Vertical_Flipped:
					Rotation += Vector3.Up * -MathHelper.PiOver2;
					Scale = 0.95f;
					break;

				case PEFloe.FloeShape.BiggerMedium:
					Scale = 1.25f;
					break;

				case PEFloe.FloeShape.Medium:
					Scale = 1.1f;
					break;

				case PEFloe.FloeShape.Small:
					Scale = 1.5f;
					break;

				case PEFloe.FloeShape.Wide:
					Rotation += Vector3.Up * -MathHelper.PiOver4 / 20;
					break;

				case PEFloe.FloeShape.Arrow_Big:
					Rotation += Vector3.Right * MathHelper.Pi;
					Scale = 10f;
					break;

				case PEFloe.FloeShape.Arrow_Left:
				case PEFloe.FloeShape.Button_Usual1_Flipped:
					Rotation += Vector3.Up * MathHelper.Pi;
					break;

				default:
					break;
			}

			ambientColor = PEGame.AmbientColor_Floe;

			this.UpdateHighlight(null);
		}

		/// <summary>
		/// Model and texture are assigned before base.LoadContent so they are already set when the
		/// base method runs.
		/// </summary>
		public override void LoadContent(ContentManager contentManager)
		{
			// Character has no case, so model stays as it was before this call.
			switch (floeShape)
			{
				case PEFloe.FloeShape.Big:
				case PEFloe.FloeShape.Big_Vertical:
				case PEFloe.FloeShape.Big_Vertical_Flipped:
					model = contentManager.Load<Model>("Models/Static/BigScholle_FBX-neu");
					break;
				case PEFloe.FloeShape.BiggerMedium:
				case PEFloe.FloeShape.Medium:
					model = contentManager.Load<Model>("Models/Static/Menu_Scholle_medium");
					break;

				case PEFloe.FloeShape.Small:
				case PEFloe.FloeShape.Smaller:
					model = contentManager.Load<Model>("Models/Static/Scholle_Packeis_bigger");
					break;

				case PEFloe.FloeShape.Wide:
					model = contentManager.Load<Model>("Models/Static/Schollelangdoppeltbreit");
					break;

				case PEFloe.FloeShape.Arrow_Big:
					model = contentManager.Load<Model>("Models/Static/Pfeil");
				break;

				case PEFloe.FloeShape.Arrow_Left:
				case PEFloe.FloeShape.Arrow_Right:
					model = contentManager.Load<Model>("Models/Static/Scholle_Pfeil");
					break;

				case PEFloe.FloeShape.MiniPlayable:
					model = contentManager.Load<Model>("Models/Static/Scholle_Minimenu");
					break;

				case PEFloe.FloeShape.Button_Usual1:
				case PEFloe.FloeShape.Button_Usual1_Flipped:
					model = contentManager.Load<Model>("Models/Static/Scholle_lang_button_neu");
					break;

				case PEFloe.FloeShape.Button_Usual2:
					model = contentManager.Load<Model>("Models/Static/Scholle_Button_V2");
					break;

				case PEFloe.FloeShape.Button_Round1:
					model = contentManager.Load<Model>("Models/Static/Scholle_Button_V3");
					break;

				case PEFloe.FloeShape.Button_Round2:
					model = contentManager.Load<Model>("Models/Static/Scholle_Button_V4");
					break;

				case PEFloe.FloeShape.Bagel:
					model = contentManager.Load<Model>("Models/Static/Scholle_Bagel");
					break;

				case PEFloe.FloeShape.Duck:
					model = contentManager.Load<Model>("Models/Static/Scholle_Ente");
					break;

				case PEFloe.FloeShape.Star:
					model = contentManager.Load<Model>("Models/Static/Scholle_Stern");
					break;

				case PEFloe.FloeShape.Bird:
					model = contentManager.Load<Model>("Models/Static/Scholle_Vogel");
					break;
			}

			texture = contentManager.Load<Texture2D>("Textures/Floe_RE");
			base.LoadContent(contentManager);
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (!this.isVisible)
				return;

			// Adds the Milliseconds component of the elapsed time, which equals the frame time for
			// frames shorter than a second.
			bumpingState += gameTime.ElapsedGameTime.Milliseconds;
			// Height is overwritten rather than offset and swings between -1.5 and 1.5. The
			// argument grows by speed/1000 per millisecond, so a speed of 2 gives a period of 2π /
			// 0.002, about 3142 ms.
			position.Y = (float)System.Math.Sin(bumpingState / (1000f / bumpingSpeed)) * 1.5f;

			// Rebuilt after the height changes so the model and its hit box follow the bob.
			UpdateTransformMatrix();
		}

		public virtual float Intersected(Ray ray)
		{
			float? distance = boundingBox.Intersects(ray);

			// Returns the distance along the ray to the box, or -1 when the ray misses.
			return (distance != null) ? (float)distance : -1;
		}

		protected override void UpdateTransformMatrix()
		{
			base.UpdateTransformMatrix();

			// An all-zero origin box marks shapes without a hit box, whose world box is left as it
			// is.
			if (originBoundingBox.Min != Vector3.Zero || originBoundingBox.Max != Vector3.Zero)
			{
				// Only the two corners go through the full world matrix, which carries position,
				// scale, rotation and bob.
				boundingBox.Min = Vector3.Transform(originBoundingBox.Min, transformMatrix);
				boundingBox.Max = Vector3.Transform(originBoundingBox.Max, transformMatrix);
			}
		}
	}

	/* -----------Iceberg floe with variable move------------ */
	public class PEFloatingFloe : PEFloe
	{
		/// <summary>
		/// Bounds of the ring, measured from the world origin, inside which a floating floe drifts.
		/// Leaving the ring triggers a steer back.
		/// </summary>
		private static float minDistance = 800;
		private static float maxDistance = 2500;

		private Vector3 direction = Vector3.Zero;
		private Vector3 nextDirection = Vector3.Zero;

		private float rotationSpeed = 0;
		private float nextRotationSpeed = 0;

		private float movingSpeed = 0;
		private float nextMovingSpeed = 0;

		/// <summary>
		/// Needs game.randomizer, which is used here without a null check. Before normalising, the
		/// start heading has X in [-1, 0.999] and Z in [-1, 0.299], so starting spots lean toward
		/// negative Z, at a distance of 800 to 2499.
		/// </summary>
		public PEFloatingFloe(PEGame game, FloeShape floeShape) : base(game, floeShape)
		{
			Vector3 direction = Vector3.Zero;
			direction.X = game.randomizer.Next(2000) / 1000f - 1;
			direction.Z = game.randomizer.Next(1300) / 1000f - 1;
			direction.Normalize();
			this.Position = direction * game.randomizer.Next((int)minDistance, (int)maxDistance);

			// The first random state becomes the current motion so the floe moves at once. The
			// second is the target the motion eases toward.
			RandomizeNextMove(); // generate first random state

			this.direction = nextDirection;
			this.rotationSpeed = nextRotationSpeed;
			this.movingSpeed = nextMovingSpeed;

			RandomizeNextMove(); // generate second random state
		}

		public override void Update(GameTime gameTime)
		{
			if (!this.isVisible)
				return;

			float distance = Vector3.Distance(Vector3.Zero, this.position);
			// A new target is drawn once the heading has nearly reached the current target, or
			// whenever the floe is outside the ring.
			if (Vector3.Distance(direction, nextDirection) < 0.001f || distance < minDistance || distance > maxDistance)
				RandomizeNextMove();

			// Each millisecond closes 0.05% of the gap for heading and 0.01% for turn rate and
			// speed, so a 16 ms frame moves the heading 0.8% toward its target. The heading is not
			// renormalised, so it may be shorter than 1 during a turn.
			direction += (nextDirection - direction) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.0005f;
			rotationSpeed += (nextRotationSpeed - rotationSpeed) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.0001f;
			movingSpeed += (nextMovingSpeed - movingSpeed) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.0001f;

			// movingSpeed is in units per millisecond, so 0.015 over a 16 ms frame moves 0.24
			// units along the heading.
			this.position += direction * (float)gameTime.ElapsedGameTime.TotalMilliseconds * movingSpeed;
			this.rotation.Y += (float)gameTime.ElapsedGameTime.TotalMilliseconds * rotationSpeed;

			// Runs after the drift so the base bob overwrites Y and the transform includes the new
			// position and rotation.
			base.Update(gameTime);
		}

		private void RandomizeNextMove()
		{
			float distance = Vector3.Distance(Vector3.Zero, this.position);
			// Outside the ring, the target heading points radially outward from the origin when
			// the floe is too close and inward when it is too far, flattened to the XZ plane. If
			// the current heading already matches, the method returns without new speeds.
			if (distance < minDistance || distance > maxDistance)
			{
				nextDirection = this.position;
				nextDirection.Y = 0;
				nextDirection.Normalize();
				if (distance > maxDistance)
					nextDirection = Vector3.Negate(nextDirection);

				if (Vector3.Distance(direction, nextDirection) < 0.001f) // directions are too similar, then exit
					return;
			}
			else
			{
				nextDirection.X = game.randomizer.Next(2000) / 1000f - 1;
				nextDirection.Z = game.randomizer.Next(2000) / 1000f - 1;
				nextDirection.Normalize();
			}

			// Turn rate is 0.0001 to 0.00019 radians per millisecond with a random sign; a draw of
			// 15 gives 0.15 radians per second.
			nextRotationSpeed = game.randomizer.Next(10, 20) / 100000f;
			if (game.randomizer.Next(2) > 0)
				nextRotationSpeed *= -1;

			// Moving speed is 0.010 to 0.019 units per millisecond.
			nextMovingSpeed = game.randomizer.Next(10, 20) / 1000f;
		}
	}
}
