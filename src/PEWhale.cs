/*
 * Drives one animated whale that swims inside a box below the water surface, a box shared by every
 * whale. RandomizeNextMove picks a target pitch, heading and speed: random while the whale is
 * inside the box, aimed back at its centre when outside. Update eases rotation and speed toward
 * those targets, moves the whale along its facing, and picks a new target once the heading is
 * reached. Depth fades the whale out. A larger scale widens the fade band and slows its turning,
 * speed and swim animation.
 */
#region using(s)
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace Packeis
{
    public class PEWhale : PESkinnedModel
    {
        /// <summary>
        /// Static, so every whale shares it, and the Scale setter of any whale reshapes it for all
        /// of them.
        /// </summary>
        static BoundingBox movementArea = new BoundingBox(new Vector3(-400.0f, -250.0f, -400.0f), new Vector3(400.0f, -40.0f, 400.0f));
        static String clipSwim = "Swim";

        Vector3 nextRotation;
        float nextRotationDistance;

        float rotationSpeed;
        float movingSpeed;
        float nextMovingSpeed;

        float blendOutDepth = -150.0f;
        float blendOutDistance = 300.0f;

        public PEWhale(PEGame game)
            : base(game)
        {
            this.throwShadow = false;
            this.isReflected = false;
            this.neverUseStaticShaders = true;

            this.position.X = game.randomizer.Next((int)movementArea.Min.X, (int)movementArea.Max.X);
            this.position.Y = game.randomizer.Next((int)movementArea.Min.Y, (int)movementArea.Max.Y);
            this.position.Z = game.randomizer.Next((int)movementArea.Min.Z, (int)movementArea.Max.Z);

            // Scale runs from 5.0 to 9.9 in steps of 0.1, since Next excludes its upper bound; 7.5
            // is the reference size the scale-dependent values divide by, so scale 9 gives a fade
            // depth of -180 and a band of 360.
            this.scale = game.randomizer.Next(50, 100) / 10.0f;

            this.blendOutDepth *= this.scale / 7.5f;
            this.blendOutDistance *= this.scale / 7.5f;
            
            // The first target becomes the starting pose and speed directly, so the first Update
            // finds the turn done and picks a fresh move.
            this.RandomizeNextMove();

            this.rotation = this.nextRotation;
            this.movingSpeed = this.nextMovingSpeed;

            this.UpdateTransformMatrix();
        }

        public override void LoadContent(ContentManager contentManager)
        {
            this.model = contentManager.Load<Model>("Models/Skinned/Wal_schwimmen");
            this.texture = contentManager.Load<Texture2D>("Textures/Skinned/Wal_RE");
            this.normalMap = contentManager.Load<Texture2D>("Textures/Skinned/Wal_NR");

            base.LoadContent(contentManager);

            this.animationPlayer.PlayClip(PEWhale.clipSwim, true);
            // Divides the clip speed by scale/5, so a scale-10 whale swims its animation at half
            // speed.
            this.animationPlayer.GetClip(PEWhale.clipSwim).playingSpeed *= 1.0f / (this.scale / 5.0f);
        }

        public override void Update(GameTime gameTime)
        {
            // Hidden whales neither move nor animate, since base.Update is skipped too.
            if (!this.isVisible)
            {
                return;
            }

            float rotationDistance = Math.Abs(this.nextRotation.Y - this.rotation.Y);

            // Eases the turn: the sine of the fraction done times π/2 is 0 at the start and 1 at
            // the target; the zero test guards the division.
            float rotationScale = (float)Math.Sin((this.nextRotationDistance - rotationDistance) * MathHelper.PiOver2 / (this.nextRotationDistance == 0f ? 1f : this.nextRotationDistance));

            if (rotationDistance < 0.001f)
            {
                RandomizeNextMove();
            }

            // Speed closes 0.1 of the gap per millisecond, at most the whole gap, so it reaches
            // the target within 10 ms.
            this.movingSpeed += (this.nextMovingSpeed - this.movingSpeed) * MathHelper.Min((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.1f, 1.0f);
            // All three angles move toward the target; the added 0.001 keeps the turn going while
            // the easing factor is still 0 at its start.
            this.rotation += (this.nextRotation - this.rotation) * (rotationScale + 0.001f) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * this.rotationSpeed;

            // The model faces local -X, so it moves along Left turned by its current rotation;
            // for it the pitch (rotation.X, up when positive) turns about Z, in the roll slot.
            this.position += Vector3.Transform(Vector3.Left, Matrix.CreateFromYawPitchRoll(this.rotation.Y, this.rotation.Z, -this.rotation.X)) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * this.movingSpeed;

            this.UpdateTransformMatrix();

            // Fades linearly below blendOutDepth: at scale 7.5 (depth -150, band 300), Y = -300
            // gives alpha 0.5, and Y = -450 or deeper gives 0.
            if (this.position.Y <= this.blendOutDepth && this.position.Y >= this.blendOutDepth - this.blendOutDistance)
            {
                this.alpha = 1.0f - (this.blendOutDepth - this.position.Y) / this.blendOutDistance;
            }
            else if (this.position.Y > this.blendOutDepth)
            {
                this.alpha = 1.0f;
            }
            else
            {
                this.alpha = 0.0f;
            }

            base.Update(gameTime);
        }

        void RandomizeNextMove()
        {
            // Inside the box: pitch within ±0.1π and heading anywhere within ±π.
            if (movementArea.Contains(this.position) == ContainmentType.Contains)
            {
                this.nextRotation.X = ((game.randomizer.Next(101) - 50) / 1000.0f) * MathHelper.TwoPi;
                this.nextRotation.Y = ((game.randomizer.Next(1001) - 500) / 1000.0f) * MathHelper.TwoPi;
            }
            else
            {
                // Outside: aim at the box centre, with pitch from the direction's Y and heading
                // from its X over the cosine of the pitch, mirrored when Z is positive and turned
                // by π.
                Vector3 direction = movementArea.Min + (movementArea.Max - movementArea.Min) / 2.0f - this.position;
                direction.Normalize();

                this.nextRotation.X = (float)Math.Asin(direction.Y);

                // At a pitch that is a multiple of π/2, the cosine is taken as 1.
                if (this.nextRotation.X % (MathHelper.PiOver2) != 0f)
                {
                    this.nextRotation.Y = (float)Math.Acos(direction.X / Math.Cos(this.nextRotation.X));
                }
                else
                {
                    this.nextRotation.Y = (float)Math.Acos(direction.X / 1.0);
                }

                if (direction.Z > 0)
                {
                    this.nextRotation.Y *= -1f;
                }

                this.nextRotation.Y += MathHelper.Pi;
            }

            // At scale 7.5, the turn rate is 0.00025 to 0.00034 per ms and the speed 0.02 to 0.05
            // units per ms; larger whales get proportionally less.
            this.rotationSpeed = (game.randomizer.Next(25, 35) / (100000.0f)) / (this.scale / 7.5f);
            this.nextMovingSpeed = (game.randomizer.Next(2, 6) / (100.0f)) / (this.scale / 7.5f);

            this.nextRotationDistance = this.nextRotation.Y - this.rotation.Y;

            // Shifts the current heading by a full turn when that shortens the way: target 3 and
            // current -3 give distance 6, so current becomes about 3.28 and the turn 0.28.
            if (Math.Abs(this.nextRotationDistance + MathHelper.TwoPi) < Math.Abs(this.nextRotationDistance))
            {
                rotation.Y -= MathHelper.TwoPi;
            }
            else if (Math.Abs(this.nextRotationDistance - MathHelper.TwoPi) < Math.Abs(this.nextRotationDistance))
            {
                rotation.Y += MathHelper.TwoPi;
            }

            this.nextRotationDistance = Math.Abs(this.nextRotation.Y - this.rotation.Y);
        }

        public override float Scale
        {
            get
            {
                return base.Scale;
            }

            set
            {
                // Uses the ratio of new to old scale; Min.Y moves by the same amount as Max.Y and
                // is computed from the old Max.Y, so ratio 2 takes Max from -40 to -80 and Min
                // from -250 to -290.
                movementArea.Min.Y -= (movementArea.Max.Y - movementArea.Max.Y * (value / this.scale));
                movementArea.Max.Y *= value / this.scale;

                // Keeps the whale's depth within the reshaped box.
                if (this.position.Y > movementArea.Max.Y)
                {
                    this.position.Y = movementArea.Max.Y;
                }

                if (this.position.Y < movementArea.Min.Y)
                {
                    this.position.Y = movementArea.Min.Y;
                }

                blendOutDepth *= value / this.scale;
                blendOutDistance *= value / this.scale;

                if (this.animationPlayer != null && this.animationPlayer.GetClip(PEWhale.clipSwim) != null)
                {
                    this.animationPlayer.GetClip(PEWhale.clipSwim).playingSpeed *= 1.0f / (value / this.scale);
                }

                // Set last, because the ratios above read the old this.scale.
                base.Scale = value;
            }
        }
    }
}
