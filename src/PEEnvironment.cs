/*
 * Holds the ambient scenery of gulls, swimming fish, whales and floating floes in instanced
 * renderers, which are filled with random counts picked from the video environment setting.
 * Initialize clears every renderer before refilling it, so a repeated call rebuilds the scenery
 * instead of adding to it. LoadContent, Update, blending and visibility are forwarded to each
 * renderer or to every model inside them. Draw splits the work by pass: gulls appear only in
 * scene, reflection and shadow passes, fish and whales only in the refraction pass, and floating
 * floes in all four.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

namespace Packeis
{
	public class PEEnvironment : PEModel
	{
		/// <summary>
		/// The setting the last Initialize call built the scenery for, exposed through
		/// CurrentEnvironmentSetting.
		/// </summary>
		PESettings.Video.Environment currentEnvironmentSetting;
		
		PEInstancedModelRenderer gullsRenderer;
		/// <summary>
		/// One renderer per fish type; each fish is placed in the renderer indexed by its own
		/// FishType.
		/// </summary>
		PEInstancedModelRenderer[] swimmingFishesRenderer;
		PEInstancedModelRenderer whalesRenderer;
		
		/// <summary>
		/// One renderer per floating floe shape; the index equals the switch case in Initialize
		/// that fills it.
		/// </summary>
		PEInstancedModelRenderer[] floatingFloesRenderer;
		
		
		public PEEnvironment(PEGame game):
		base(game)
		{
			this.gullsRenderer = new PEInstancedModelRenderer(game);
			this.swimmingFishesRenderer = new PEInstancedModelRenderer[PESwimmingFish.FishTypeCount];
			for (int i = 0; i < this.swimmingFishesRenderer.Length; ++i)
				this.swimmingFishesRenderer[i] = new PEInstancedModelRenderer(game);
			this.whalesRenderer = new PEInstancedModelRenderer(game);
			// The length 8 must match the eight cases of randomizer.Next(8) in Initialize, because
			// each case writes to its own index.
			this.floatingFloesRenderer = new PEInstancedModelRenderer[8];
			for (int i = 0; i < this.floatingFloesRenderer.Length; ++i)
				this.floatingFloesRenderer[i] = new PEInstancedModelRenderer(game);
			
			// Running Initialize here means the models already exist when LoadContent is called on
			// the renderers.
			this.Initialize();
		}
		
		
		public void Initialize()
		{
			int minGullsCount, maxGullsCount;
			int minSwimmingFishesCount, maxSwimmingFishesCount;
			int minWhalesCount, maxWhalesCount;
			int minFloatingFloesCount, maxFloatingFloesCount;
			// Picks inclusive minimum and maximum counts; any value that is not Few or Many falls
			// to default and produces no scenery at all.
			switch (this.game.settings.video.environment)
			{
				case PESettings.Video.Environment.None:
				default:
					minGullsCount = 0; maxGullsCount = 0;
					minSwimmingFishesCount = 0; maxSwimmingFishesCount = 0;
					minWhalesCount = 0; maxWhalesCount = 0;
					minFloatingFloesCount = 0; maxFloatingFloesCount = 0;
					break;
				
				case PESettings.Video.Environment.Few:
					minGullsCount = 1; maxGullsCount = 1;
					minSwimmingFishesCount = 5; maxSwimmingFishesCount = 10;
					minWhalesCount = 1; maxWhalesCount = 1;
					minFloatingFloesCount = 5; maxFloatingFloesCount = 10;
					break;
				
				case PESettings.Video.Environment.Many:
					minGullsCount = 2; maxGullsCount = 3;
					minSwimmingFishesCount = 10; maxSwimmingFishesCount = 20;
					minWhalesCount = 2; maxWhalesCount = 3;
					minFloatingFloesCount = 10; maxFloatingFloesCount = 20;
					break;
			}

			// Clearing first keeps a second Initialize call from stacking new models onto old
			// ones.
			this.gullsRenderer.Models.Clear();
			foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
				fishRenderer.Models.Clear();
			this.whalesRenderer.Models.Clear();
			foreach (PEInstancedModelRenderer r in this.floatingFloesRenderer)
				r.Models.Clear();
			
			// The +1 makes the maximum reachable when Next excludes its upper bound; for example,
			// Many gives Next(2, 4), so 2 or 3 gulls. The loop counts the short down to zero.
			for (short i = (short)this.game.randomizer.Next(minGullsCount, maxGullsCount + 1); i > 0; --i)
				this.gullsRenderer.Models.Add(new PEGull(this.game));
			
			for (short i = (short)this.game.randomizer.Next(minSwimmingFishesCount, maxSwimmingFishesCount + 1); i > 0; --i)
			{
				PESwimmingFish fish = new PESwimmingFish(this.game);
				// The fish picks its own type, and that type selects the renderer, so each fish
				// renderer only ever holds one type.
				this.swimmingFishesRenderer[fish.FishType].Models.Add(fish);
			}
			
			for (short i = (short)this.game.randomizer.Next(minWhalesCount, maxWhalesCount + 1); i > 0; --i)
				this.whalesRenderer.Models.Add(new PEWhale(this.game));
			
			for (short i = (short)this.game.randomizer.Next(minFloatingFloesCount, maxFloatingFloesCount + 1); i > 0; --i)
				switch (this.game.randomizer.Next(8))
				{
					case 0:
						this.floatingFloesRenderer[0].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Bagel));
						break;
					case 1:
						this.floatingFloesRenderer[1].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Bird));
						break;
					case 2:
						this.floatingFloesRenderer[2].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Duck));
						break;
					case 3:
						this.floatingFloesRenderer[3].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Star));
						break;
					case 4:
						this.floatingFloesRenderer[4].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Arrow_Right));
						break;
					case 5:
						this.floatingFloesRenderer[5].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.MiniPlayable));
						break;
					case 6:
						this.floatingFloesRenderer[6].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Button_Round1));
						break;
					case 7:
						this.floatingFloesRenderer[7].Models.Add(new PEFloatingFloe(this.game, PEFloe.FloeShape.Button_Round2));
						break;
				}
			
			// The first whale added is drawn 2.5 times larger. With Few there is exactly one
			// whale, and with None there are none, so the guard skips the scaling.
			if (this.whalesRenderer.Models.Count > 0)
				this.whalesRenderer.Models[0].Scale *= 2.5f;
			
			// Recorded last, after the rebuild has finished.
			this.currentEnvironmentSetting = this.game.settings.video.environment;
		}
		

		public override void LoadContent(ContentManager contentManager)
		{
			this.gullsRenderer.LoadContent(contentManager);
			foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
				fishRenderer.LoadContent(contentManager);
			this.whalesRenderer.LoadContent(contentManager);
			
			foreach (PEInstancedModelRenderer r in this.floatingFloesRenderer)
				r.LoadContent(contentManager);
		}

		public override void Update(GameTime gameTime)
		{
			// The base update runs before the visibility check, so it is reached even while the
			// environment is hidden.
			base.Update(gameTime);
			
			if (!this.isVisible)
				return;

			this.gullsRenderer.Update(gameTime);
			foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
				fishRenderer.Update(gameTime);
			this.whalesRenderer.Update(gameTime);
			
			foreach (PEInstancedModelRenderer r in this.floatingFloesRenderer)
				r.Update(gameTime);
		}
		
		public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			if (!this.isVisible)
				return;
			
			// The shadow pass draws the same models as the scene pass; fish and whales are drawn
			// only when the refraction pass renders the water.
			switch (renderType)
			{
				case RenderType.Scene:
				case RenderType.Reflection:
				case RenderType.Shadow: // shadow/mirror/scene
					this.gullsRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
					foreach (PEInstancedModelRenderer r in this.floatingFloesRenderer)
						r.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
					break;
				
				case RenderType.Refraction: // water
					foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
						fishRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
					this.whalesRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
					foreach (PEInstancedModelRenderer r in this.floatingFloesRenderer)
						r.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
					break;
			}
		}

		/// <summary>
		/// Blending in is passed to every model in every renderer, so each one fades along with the
		/// environment.
		/// </summary>
		public override void BlendIn()
		{
			base.BlendIn();
			
			foreach (PEGull g in this.gullsRenderer.Models)
				g.BlendIn();
			foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
				foreach (PESwimmingFish fish in fishRenderer.Models)
					fish.BlendIn();
			foreach (PEWhale w in this.whalesRenderer.Models)
				w.BlendIn();
			foreach (PEInstancedModelRenderer floeRenderer in this.floatingFloesRenderer)
				foreach (PEFloatingFloe floe in floeRenderer.Models)
					floe.BlendIn();
		}

		public override void BlendOut()
		{
			base.BlendOut();
			
			foreach (PEGull g in this.gullsRenderer.Models)
				g.BlendOut();
			foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
				foreach (PESwimmingFish fish in fishRenderer.Models)
					fish.BlendOut();
			foreach (PEWhale w in this.whalesRenderer.Models)
				w.BlendOut();
			foreach (PEInstancedModelRenderer floeRenderer in this.floatingFloesRenderer)
				foreach (PEFloatingFloe floe in floeRenderer.Models)
					floe.BlendOut();
		}
		
		public override Vector3 Position { get { return base.Position; } }
		public override Vector3 Rotation { get { return base.Rotation; } }
		public override float Scale { get { return base.Scale; } }
		/// <summary>
		/// The setter passes the value to every model, so hiding the environment also hides each
		/// gull, fish, whale and floe.
		/// </summary>
		public override bool IsVisible {
			get { return base.IsVisible; }
			set
			{
				base.IsVisible = value;
				
				foreach (PEGull g in this.gullsRenderer.Models)
					g.IsVisible = value;
				foreach (PEInstancedModelRenderer fishRenderer in this.swimmingFishesRenderer)
					foreach (PESwimmingFish fish in fishRenderer.Models)
						fish.IsVisible = value;
				foreach (PEWhale w in this.whalesRenderer.Models)
					w.IsVisible = value;
				foreach (PEInstancedModelRenderer floeRenderer in this.floatingFloesRenderer)
					foreach (PEFloatingFloe floe in floeRenderer.Models)
						floe.IsVisible = value;
			}
		}
		public override HighlightType Highlight { get { return base.Highlight; } }

		public PESettings.Video.Environment CurrentEnvironmentSetting { get { return this.currentEnvironmentSetting; } }
	}
}
