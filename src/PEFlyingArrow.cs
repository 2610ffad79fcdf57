/*
 * Shows a floating arrow marker that bobs up and down and spins slowly about its vertical axis,
 * textured and lit like a floe.
 */
namespace Packeis
{
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	
	public class PEFlyingArrow : PEModel
	{
		#region Fields
		
		protected int bumpingState;

		#endregion
		#region Constructors

		public PEFlyingArrow(PEGame game) : base(game)
		{
			// A half turn about the X axis puts the model upside down.
			this.Rotation += Vector3.Right * (float)Math.PI;
			this.Scale = 8.0f;

			this.ambientColor = PEGame.AmbientColor_Floe;

			this.UpdateHighlight(null);
		}
		
		#endregion
		#region Implementation of PEModel

		public override void LoadContent(ContentManager contentManager)
		{
			this.model = contentManager.Load<Model>("Models/Static/Pfeil");
			this.texture = contentManager.Load<Texture2D>("Textures/Floe_RE");
			
			base.LoadContent(contentManager);
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if (this.isVisible == false) return;
			
			this.bumpingState += gameTime.ElapsedGameTime.Milliseconds;

			// The counter accumulates milliseconds. The height swings over 107 to 133 with a
			// period of 2π·250, about 1571 ms.
			this.position.Y = 120.0f + (float)Math.Sin(this.bumpingState / 250.0f) * 13.0f;
			// The arrow turns one radian per 400 ms, a full turn in about 2.5 seconds.
			this.rotation.Y += (float)gameTime.ElapsedGameTime.TotalMilliseconds / 400.0f;

			this.UpdateTransformMatrix();
		}

		#endregion
	}
}
