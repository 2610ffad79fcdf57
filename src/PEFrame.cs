/*
 * Provides the base for screen frames that slide sideways into and out of view. BlendIn or
 * BlendOut starts a transition. Each Update call then moves blendStatus from 0 to 1 and eases
 * Position between standardPosition and a point 1000 units to either side. At 1, BlendReset clears
 * both flags and puts the frame back at standardPosition. Subclasses override Position to move
 * their contents, and override LoadContent, Draw and DrawTextures for their own models.
 */
#region Using Statements
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
#endregion

namespace Packeis
{
    public abstract class PEFrame : PEBase
    {
        protected Vector3 position;
        protected Vector3 standardPosition;
        protected Vector3 blendOutPosition;
        protected Vector3 blendInPosition;
        protected bool blendIn;
        protected bool blendOut;
        protected float blendStatus;

        
        public PEFrame(PEGame game) : base(game)
        {
            // Assigns the field, not the Position property, so an overriding setter does not run
            // before subclass fields exist. With the standard point (-20,0,0), blending in starts
            // at (980,0,0) and blending out ends at (-1020,0,0).
            position = standardPosition = new Vector3(-20f, 0, 0);
            blendOutPosition = standardPosition + new Vector3(-1000f, 0, 0);
            blendInPosition = standardPosition + new Vector3(1000f, 0, 0);
        }



        public virtual void LoadContent(ContentManager contentManager)
        {
            if (contentManager == null)
            {
                throw new InvalidOperationException("The ContentManager is null!");
            }
        }
        public virtual void Initialize()
        {
        }

        public virtual void Update(GameTime gameTime)
        {
            if (blendIn || blendOut)
            {
                if (blendStatus < 1)
                {
                    // A full transition takes 700 ms of game time. At about 16.7 ms per frame,
                    // blendStatus reaches 1 after 42 frames. The clamp keeps the last step from
                    // passing 1, so the equality test below can match it.
                    blendStatus += (float)gameTime.ElapsedGameTime.TotalMilliseconds / 700;
                    if (blendStatus > 1)
                    {
                        blendStatus = 1;
                    }
                    float smoothStatus = MathHelper.SmoothStep(0, 1, this.blendStatus);

                    if (blendIn)
                    {
                        Position = Vector3.SmoothStep(blendInPosition, standardPosition, smoothStatus);
                    }
                    else if (blendOut)
                    {
                        Position = Vector3.SmoothStep(standardPosition, blendOutPosition, smoothStatus);
                    }

                    if (this.blendStatus == 1)
                    {
                        BlendReset();
                    }
                }
            }
        }

        public virtual void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
        }

        public virtual void DrawTextures()
        {
        }



        public virtual void BlendIn()
        {
            blendOut = false;
            blendIn = true;
            blendStatus = 0;
            Position = blendInPosition;
        }

        public virtual void BlendOut()
        {
            blendIn = false;
            blendOut = true;
            blendStatus = 0;
            Position = standardPosition;
        }

        public virtual void BlendReset()
        {
            blendIn = false;
            blendOut = false;
            blendStatus = 0;
            Position = standardPosition;
        }



        public virtual Vector3 Position
        {
            get { return position; }
            set { position = value;  }
        }

        public abstract bool Visible
        {
            get;
        }

        public virtual bool HasFocus
        {
            get { return true; }
        }
    }
}
