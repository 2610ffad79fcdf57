/*
 * Draws the backdrop: a sky dome, a cloud layer and a ground model, all rendered with one shader
 * that LoadContent assigns to every mesh part. The constructor rotates the game's first light
 * direction by -110 degrees and rotates the sky by the same angle. The ground gets a random yaw
 * and height. Draw switches to alpha blending and then restores the previous state. Scene and
 * reflection passes draw sky, clouds and ground, the refraction pass draws only the ground, and
 * other passes draw nothing.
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
	public class PESkyDome : PEModel
	{
		/// <summary>
		/// One model with its texture and a fixed world matrix set in the constructor.
		/// </summary>
		struct SkyDomePart
		{
			public Model model;
			public Texture2D texture;
			public Matrix transformMatrix;
		}

		SkyDomePart skyPart;
		SkyDomePart groundPart;
		SkyDomePart cloudsPart;
		Texture2D cloudsFadeOutTexture;
		
		EffectTechnique etSkyAndGround;
		EffectTechnique etClouds;
		
		EffectParameter epWorldViewProjection;
		EffectParameter epCloudsFadeOut;
		
		
		public PESkyDome(PEGame game):
		base(game)
		{
			// The sky dome neither casts nor receives shadows.
			this.throwShadow = false;
			this.applyShadow = false;
			
			float directionRotation = MathHelper.ToRadians(-110);
			// This changes shared lighting state, and each new instance rotates the light
			// direction by another -110 degrees.
			this.game.lightingAndWind.Light1Direction =
				Vector3.Transform(this.game.lightingAndWind.Light1Direction,
				Matrix.CreateRotationY(directionRotation));
			
			this.skyPart.transformMatrix = Matrix.CreateScale(30) * Matrix.CreateRotationY(directionRotation) *
				Matrix.CreateTranslation(new Vector3(0, -10, 0));
			// The yaw is Next(1001)/1000 times 2π, so it spans 0 to 2π in 1001 steps; the height
			// is 600 plus Next(151).
			this.groundPart.transformMatrix = Matrix.CreateScale(3000) *
				Matrix.CreateRotationY(game.randomizer.Next(1001) / 1000f * MathHelper.TwoPi) *
				Matrix.CreateTranslation(new Vector3(0, 600 + game.randomizer.Next(151), 0));
			this.cloudsPart.transformMatrix = Matrix.CreateScale(30) * Matrix.CreateRotationY(0) *
				Matrix.CreateTranslation(new Vector3(0, 1000, 0));
		}


		public override void LoadContent(ContentManager contentManager)
		{
			// A null content manager stops loading with an explicit exception before any asset is
			// requested.
			if (contentManager == null)
				throw new Exception("The ContentManager is null!");
			
			this.skyPart.model = contentManager.Load<Model>("Models/Basic/himmel_ascii");
			this.skyPart.texture = contentManager.Load<Texture2D>("Textures/Basic/Sky_CL");
			this.groundPart.model = contentManager.Load<Model>("Models/Basic/boden_fbx_maya");
			this.groundPart.texture = contentManager.Load<Texture2D>("Textures/Basic/Boden");
			this.cloudsPart.model = contentManager.Load<Model>("Models/Basic/Wolke");
			this.cloudsPart.texture = contentManager.Load<Texture2D>("Textures/Basic/Clouds");
			this.cloudsFadeOutTexture = contentManager.Load<Texture2D>("Textures/Basic/Clouds_Fadeout");
			this.effect = contentManager.Load<Effect>("Shader/SkyDome");
			
			// Techniques and parameters are looked up once here, so the draw methods only set
			// values on the cached handles.
			this.etSkyAndGround = this.effect.Techniques["SkyAndGround"];
			this.etClouds = this.effect.Techniques["Clouds"];
			
			this.epWorldViewProjection = this.effect.Parameters["WorldViewProjection"];
			this.epAmbientColor = this.effect.Parameters["AmbientColor"];
			this.epTexture = this.effect.Parameters["Texture"];
			this.epWindModifier = this.effect.Parameters["WindModifier"];
			this.epCloudsFadeOut = this.effect.Parameters["CloudsFadeOut"];
			
			// Assigning the shader to every mesh part makes mesh.Draw render each part with it.
			foreach (ModelMesh mesh in this.skyPart.model.Meshes)
				foreach (ModelMeshPart meshPart in mesh.MeshParts)
					meshPart.Effect = this.effect;
			foreach (ModelMesh mesh in this.groundPart.model.Meshes)
				foreach (ModelMeshPart meshPart in mesh.MeshParts)
					meshPart.Effect = this.effect;
			foreach (ModelMesh mesh in this.cloudsPart.model.Meshes)
				foreach (ModelMeshPart meshPart in mesh.MeshParts)
					meshPart.Effect = this.effect;
		}

		public override void Update(GameTime gameTime)
		{
		}

		public override void Draw(RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			if (!this.isVisible)
				return;
			
			// The previous blend state is saved so it can be restored after the sky is drawn.
			BlendState oldBlendState = this.game.GraphicsDevice.BlendState;
			this.game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
			
			switch (renderType)
			{
				case PEModel.RenderType.Scene:
				case PEModel.RenderType.Reflection:
					this.DrawSky(ref viewProjectionMatrix);
					this.DrawGround(ref viewProjectionMatrix);
					break;
				case PEModel.RenderType.Refraction:
					this.DrawGround(ref viewProjectionMatrix);
					break;
			}

			this.game.GraphicsDevice.BlendState = oldBlendState;
		}
		void DrawSky(ref Matrix viewProjectionMatrix)
		{
			// Only the first mesh of each model is drawn.
			ModelMesh mesh = this.skyPart.model.Meshes[0];
			
			this.effect.CurrentTechnique = this.etSkyAndGround;
			this.epWorldViewProjection.SetValue(this.skyPart.transformMatrix * viewProjectionMatrix);
			// The ambient color is white scaled by the brightness setting, so brightness tints
			// every part equally.
			this.epAmbientColor.SetValue(Vector3.One * this.game.settings.video.brightness);
			this.epTexture.SetValue(this.skyPart.texture);
			
			mesh.Draw();
			
			
			mesh = this.cloudsPart.model.Meshes[0];
			
			// The clouds use their own technique, which also takes the wind vector and the
			// fade-out texture.
			this.effect.CurrentTechnique = this.etClouds;
			this.epWorldViewProjection.SetValue(this.cloudsPart.transformMatrix * viewProjectionMatrix);
			this.epWindModifier.SetValue(this.game.lightingAndWind.WindModifierDirectionAndForce);
			this.epAmbientColor.SetValue(Vector3.One * this.game.settings.video.brightness);
			this.epTexture.SetValue(this.cloudsPart.texture);
			this.epCloudsFadeOut.SetValue(this.cloudsFadeOutTexture);
			
			mesh.Draw();
		}
		void DrawGround(ref Matrix viewProjectionMatrix)
		{
			ModelMesh mesh = this.groundPart.model.Meshes[0];
			
			this.effect.CurrentTechnique = this.etSkyAndGround;
			this.epWorldViewProjection.SetValue(this.groundPart.transformMatrix * viewProjectionMatrix);
			this.epAmbientColor.SetValue(Vector3.One * this.game.settings.video.brightness);
			this.epTexture.SetValue(this.groundPart.texture);
			
			mesh.Draw();
		}
		
		public Texture2D CloudsTexture { get { return this.cloudsPart.texture; } }
	}
}
