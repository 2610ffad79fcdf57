/*
 * Moves one skinned fish model around inside a fixed box, starting at a random point with a random
 * scale. RandomizeNextMove picks a target heading and speed, heading back to the box centre once
 * the fish is not strictly inside. Update eases rotation and speed toward these targets, moves the
 * fish along its heading, and picks a new move when the yaw is reached. It also swaps the fidget
 * clip by speed and fades alpha out with depth.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    public class PESwimmingFish : PESkinnedModel
    {
        public const short FishTypeCount = 2;

        /// <summary>
        /// Spans x and z from -400 to 400 and y from -220 to -20; its centre (0, -120, 0) is where
        /// stray fish turn.
        /// </summary>
        private static BoundingBox movementArea = new BoundingBox(new Vector3(-400, -220, -400), new Vector3(400, -20, 400));

        private static string clipFidgetSlow = "Zappeln V1", clipFidgetFast = "Zappeln V2";

        /// <summary>
        /// Alpha is 1 above y = -70 and falls linearly to 0 at y = -220.
        /// </summary>
        private static float blendOutDepth = -70, blendOutDistance = 150;

        private Vector3 nextRotation;
        private float nextRotationDistance, rotationSpeed, movingSpeed, nextMovingSpeed;
        private short fishType;


        public PESwimmingFish(PEGame game) : base(game)
        {
            this.throwShadow = false;
            this.isReflected = false;
            this.neverUseStaticShaders = true;

            // Random.Next excludes its upper bound, so each coordinate is an integer from Min up
            // to Max - 1.
            this.position.X = game.randomizer.Next((int)movementArea.Min.X, (int)movementArea.Max.X);
            this.position.Y = game.randomizer.Next((int)movementArea.Min.Y, (int)movementArea.Max.Y);
            this.position.Z = game.randomizer.Next((int)movementArea.Min.Z, (int)movementArea.Max.Z);

            this.RandomizeNextMove();
            // Starts already facing the first target, at its speed.
            this.rotation = nextRotation;

            movingSpeed = nextMovingSpeed;

            // Gives a scale from 1.5 to 2.9 in steps of 0.1.
            this.scale = game.randomizer.Next(15, 30) / 10.0f;
            this.UpdateTransformMatrix();

            // Picks 0 or 1; LoadContent has one model per value.
            this.fishType = (short)game.randomizer.Next(FishTypeCount);
        }

        /// <summary>
        /// The switch fills model, texture and normalMap before base.LoadContent is called; a
        /// fishType other than 0 or 1 would leave them unset.
        /// </summary>
        public override void LoadContent(ContentManager contentManager)
        {
            switch (fishType)
            {
                case 0:
                {
                    model = contentManager.Load<Model>("Models/Skinned/Fishes/Fisch1");

                    texture = contentManager.Load<Texture2D>("Textures/Skinned/Fisch1_RE");
                    normalMap = contentManager.Load<Texture2D>("Textures/Skinned/Fisch1_NR");
                    break;
                }

                case 1:
                {
                    model = contentManager.Load<Model>("Models/Skinned/Fishes/Fisch2");

                    texture = contentManager.Load<Texture2D>("Textures/Skinned/Fisch2_RE");
                    normalMap = contentManager.Load<Texture2D>("Textures/Skinned/Fisch2_NR");
                    break;
                }
            }

            base.LoadContent(contentManager);

            this.animationPlayer.PlayClip(clipFidgetSlow, true);
        }

        public override void Update(GameTime gameTime)
        {
            if (!isVisible)
                return;

            // rotationScale is sin of the fraction of the yaw turn done, times pi/2: 0 at the
            // start, about 0.71 halfway, near 1 at the end. A zero turn length divides by 1
            // instead.
            float difRotationDistance = Math.Abs(this.nextRotation.Y - this.rotation.Y),
                rotationScale = (float)Math.Sin(((nextRotationDistance - difRotationDistance) * (float)(Math.PI / 2)) /
                    (nextRotationDistance == 0 ? 1 : nextRotationDistance));

            if (difRotationDistance < 0.001f)
            {
                this.RandomizeNextMove();
            }

            // Speed eases toward the target speed in proportion to elapsed milliseconds, at most
            // the whole gap.
            this.movingSpeed += ((nextMovingSpeed - movingSpeed) * MathHelper.Min((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.1f, 1.0f));

            // Every frame covers a fraction of the remaining gap; e.g. at 16 ms, a rotationSpeed
            // of 0.001 and a scale of 1, that is about 1.6%. The added 0.001 keeps the turn moving
            // when rotationScale is 0.
            this.rotation += (this.nextRotation - this.rotation) *
                (rotationScale + 0.001f) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * rotationSpeed;

            // The model faces Vector3.Left, so that axis is rotated into the swim direction; for
            // it the pitch (rotation.X, up when positive) turns about Z, in the roll slot.
            this.position += Vector3.Transform(Vector3.Left, Matrix.CreateFromYawPitchRoll(rotation.Y, 
                rotation.Z, -rotation.X)) * (float)gameTime.ElapsedGameTime.TotalMilliseconds * movingSpeed;

            this.UpdateTransformMatrix();

            #region Animation
            
            // Target speeds run from 0.05 to 0.14, so slow moves use the slow clip. A new blend
            // starts only while a single clip plays, not during an earlier blend.
            if (movingSpeed < 0.1f)
            {
                if (!this.animationPlayer.IsClipPlaying(clipFidgetSlow) &&
                animationPlayer.PlayingClips == 1)
                    this.animationPlayer.PlayBlendToClip(clipFidgetSlow, true, 2.0f);
            }
            else
            {
                if (!this.animationPlayer.IsClipPlaying(clipFidgetFast) &&
                    animationPlayer.PlayingClips == 1)
                    this.animationPlayer.PlayBlendToClip(clipFidgetFast, true, 2.0f);
            }
            #endregion

            #region DepthAlpha

            // e.g. y = -145 gives 1 - 75 / 150 = 0.5.
            if (this.position.Y <= blendOutDepth && this.position.Y >= blendOutDepth - blendOutDistance)
                this.alpha = 1.0f - (blendOutDepth - position.Y) / blendOutDistance;
            else if (this.position.Y > blendOutDepth)
                this.alpha = 1.0f;
            else
                this.alpha = 0.0f;
            #endregion

            base.Update(gameTime);
        }

        private void RandomizeNextMove()
        {
            // A point on the box surface counts as outside, since Contains must return
            // ContainmentType.Contains.
            if (PESwimmingFish.movementArea.Contains(position) == ContainmentType.Contains)
            {
                // Pitch is within ±0.1 pi and yaw within ±pi.
                this.nextRotation.X = (this.game.randomizer.Next(101) - 50) / 1000f * (float)Math.PI * 2;
                this.nextRotation.Y = (this.game.randomizer.Next(1001) - 500) / 1000f * (float)Math.PI * 2;
            }
            else
            {
                //get direction to middle and rotate to it
                Vector3 difDirection = PESwimmingFish.movementArea.Min + (PESwimmingFish.movementArea.Max - PESwimmingFish.movementArea.Min) / 2 -
                    this.position;
                difDirection.Normalize();

                // The pitch comes from the vertical part of the unit direction, and the yaw from
                // the horizontal part with that pitch divided out. acos gives only 0 to pi, so the
                // yaw is mirrored when Z is positive, then shifted by pi because the fish swims
                // along Vector3.Left.
                this.nextRotation.X = (float)Math.Asin(difDirection.Y);

                this.nextRotation.Y = (float)Math.Acos(difDirection.X /
                    ((nextRotation.X % (Math.PI / 2)) != 0 ? Math.Cos(nextRotation.X) : 1)); //do not divide zero

                if (difDirection.Z > 0)
                    this.nextRotation.Y *= -1;

                this.nextRotation.Y += (float)Math.PI;
            }

            // Turn rate from 0.001 to 0.00129 per ms, and a target speed from 0.05 to 0.14 units
            // per ms.
            this.rotationSpeed = this.game.randomizer.Next(100, 130) / 100000.0f;
            this.nextMovingSpeed = this.game.randomizer.Next(5, 15) / 100.0f;

            nextRotationDistance = nextRotation.Y - rotation.Y;

            // Shifts the current yaw by a full turn so the fish turns the short way; e.g. yaw 3.0
            // to target -3.0 first gives a distance of -6.0, so yaw becomes about -3.283 and the
            // distance becomes about 0.283.
            if (Math.Abs(nextRotationDistance + (float)Math.PI * 2) < Math.Abs(nextRotationDistance))
                rotation.Y -= (float)Math.PI * 2;
            else if (Math.Abs(nextRotationDistance - (float)Math.PI * 2) < Math.Abs(nextRotationDistance))
                rotation.Y += (float)Math.PI * 2;

            nextRotationDistance = Math.Abs(nextRotation.Y - rotation.Y);
        }

        public short FishType
        {
            get { return fishType; }
        }
    }
}
