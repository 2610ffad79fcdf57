using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Packeis
{
	/// <summary>
	/// Die Möwe. In ihrer ganzen zynischen Schönheit.
	/// </summary>
	public class PEGull : PESkinnedModel {

		public PEGull(PEGame game) : base(game) {
			
			applyShadow = false;
			isRefracted = false;
			neverUseStaticShaders = true;
			
			// Zufällige Startposition innerhalb der Bewegungsumgebung
			position.X = game.randomizer.Next((int) movementArea.Min.X, (int) movementArea.Max.X);
			position.Y = game.randomizer.Next((int) movementArea.Min.Y, (int) movementArea.Max.Y);
			position.Z = game.randomizer.Next((int) movementArea.Min.Z, (int) movementArea.Max.Z);
			
			// Die nächste Rotation erzeugen; wird einmal "allein geflogen", danach bestimmt die
			// Position im Volumen die nächste Rotation
			RandomizeNextRotation();
			// Starting on the target heading makes dist zero, so the first Update rolls a fresh
			// heading at once.
			rotation		= nextRotation;
			
			// Grössen-Chaos füllt das Leben mit Halligalli
			scale 			= game.randomizer.Next(15, 30) / 10f;
			
			UpdateTransformMatrix();
			
			specularPower 		= 40f;
			specularIntensity	= 0.2f;
			
			// Erster Möwenschrei nach 20 bis 50 Sekunden
			soundTimer			= new TimeSpan(0, 0, 0, game.randomizer.Next(20, 50));
			
		}
		
		public override void LoadContent(ContentManager contentManager) {
			
			model = contentManager.Load<Model>("Models/Skinned/Moewe/Moewe");
			
			texture = contentManager.Load<Texture2D>("Textures/Skinned/Moewe_RE");
			normalMap = contentManager.Load<Texture2D>("Textures/Skinned/Moewe_NR");
			
			base.LoadContent(contentManager);
			
			// Mit der Gleit-Animation beginnen
			animationPlayer.PlayClip(clipGliding, true);
			
		}
		
		public override void Update(GameTime gameTime)
		{
			// Invisible gulls neither move, animate nor call.
			if (!isVisible)
				return;
			
			// Wie weit ist der Vogel denn noch vom nächsten Kurs-Y-Wert entfernt?
			var dist = Math.Abs(nextRotation.Y - rotation.Y);

			// Wird durch eine Sinusfunktion zwischen 0 und 1 gestaucht, so kann man die Distanz zwischen aktueller
			// und Ziel-Rotation optimal für den Kurvendreh nutzen
			var distMod = (float) Math.Sin((nextRotationDistance - dist) * MathHelper.PiOver2 / (nextRotationDistance == 0 ? 1 : nextRotationDistance));

			// Wenn auch noch die letzten winzigen Unterschiede abgehandelt sind -
			// jetzt neue Richtung würfeln!
			if (dist < 0.001f) {
				
				RandomizeNextRotation();
				
			}
			
			// Drehung in x- und y-Richtung nähern sich den Zielwerten an, Z folgt der aktuellen Kurve und driftet
			// leicht durch Math.Sign gewährleistet in die Kurvenmitte ab
			rotation	+= (nextRotation - rotation) * (distMod + 0.001f) * (float) (gameTime.ElapsedGameTime.Milliseconds) * rotationSpeed;
			// The roll is zero at the start and at the end of a turn, because distMod and dist are
			// zero there. It is largest in between.
			rotation.Z	= distMod * -Math.Sign(nextRotation.Y - rotation.Y) * dist;
			
			// Position der neuen Rotation anpassen, Transformation-Matrix aktualisieren
			position	+= Vector3.Transform(Vector3.Backward, Matrix.CreateFromYawPitchRoll(rotation.Y, rotation.X, rotation.Z));
			
			UpdateTransformMatrix();
			
			// Bei Neigung nach oben Möwen-Animation wechseln, anderenfalls wieder zur Gleit-Animation
			if (rotation.X < 0f) {
				
				// A new blend only starts when exactly one clip is playing.
				if (!animationPlayer.IsClipPlaying(clipFlying) && animationPlayer.PlayingClips == 1) {
					
					animationPlayer.PlayBlendToClip(clipFlying, 2f, true, 3f);
					
				}
				
			} else if (!animationPlayer.IsClipPlaying(clipGliding) && animationPlayer.PlayingClips == 1) {
				
				animationPlayer.PlayBlendToClip(clipGliding, true, 3f);
				
			}
			
			// In zufälligen Abständen kreischen
			if (gameTime.TotalGameTime > soundTimer) {
				
				game.soundSystem.Play("Gull", this);
				
				// Scheduled from the current game time, so the calls never stack up.
				soundTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, game.randomizer.Next(20, 50));
				
			}
			
			base.Update(gameTime);
		}

		/// <summary>
		/// Errechnet einen zufälligen Kurswinkel und speichert ihn in der aktuellen nextRotation.X/nextRotation.Y-Variable.
		/// </summary>
		private void RandomizeNextRotation() {
			
			// Winkel zufällig wählen, sofern Möwe nicht schon außerhalb der Bewegungsumgebung ist 
			// (ansonsten Flugbahn berechnen, die durch den Mittelpunkt verläuft)
			if (movementArea.Contains(position) == ContainmentType.Contains) {
				
				// The pitch is between -0.05 and 0.05 of a full turn (about ±0.31 rad), and the
				// yaw is between -Pi and Pi.
				nextRotation.X = ((float) (game.randomizer.Next(101) - 50) / 1000) * MathHelper.TwoPi;
				nextRotation.Y = ((float) (game.randomizer.Next(1001) - 500) / 1000) * MathHelper.TwoPi;
				
			} else {
				
				// Leaving the box makes the gull head for the box centre.
				var dir = movementArea.Min + (movementArea.Max - movementArea.Min) / 2f - position;
				
				dir.Normalize();
				
				nextRotation.X = (float) Math.Asin(dir.Y);
				
				// The divisor is cos(pitch), which is zero when the pitch is a multiple of
				// PiOver2, so 1 is used there instead. Asin keeps the pitch within -Pi/2..Pi/2.
				nextRotation.Y = (float) Math.Acos(dir.X / (nextRotation.X % MathHelper.PiOver2 != 0 ? Math.Cos(nextRotation.X) : 1));
				
				// Acos liefert nur Winkel zwischen 0 und Pi, daher Vorzeichen anhand von Z wiederherstellen
				if (dir.Z > 0)
					nextRotation.Y *= -1;
				
				// Oben-/Rechts-/Links-/Unten-Korrektur
				nextRotation.Y	+= MathHelper.PiOver2;
				nextRotation.X	*= -1;
			}
			
			// Drehgeschwindigkeit leicht variieren
			rotationSpeed = game.randomizer.Next(85, 115) / 100000f;
			
			// Distanz und Maximaldistanz der Drehung ermitteln; aktuelle Rotation ggf. der Ziel-Rotation annähern
			nextRotationDistance = nextRotation.Y - rotation.Y;
			
			// Shifts the current yaw by a full turn when that makes the way to the target shorter.
			// Example: current -3, next 3 gives a distance of 6. Since |6 - 2Pi| ≈ 0.28 is
			// smaller, rotation.Y becomes about 3.28 and the turn is only 0.28.
			if (Math.Abs(nextRotationDistance + MathHelper.TwoPi) < Math.Abs(nextRotationDistance)) {
				rotation.Y -= MathHelper.TwoPi;
			} else if (Math.Abs(nextRotationDistance - MathHelper.TwoPi) < Math.Abs(nextRotationDistance)) {
				rotation.Y += MathHelper.TwoPi;
			}
			
			// Stored as an absolute value because Update uses it as the sine's scale and divisor.
			nextRotationDistance = Math.Abs(nextRotation.Y - rotation.Y);
		}
		
		/// <summary>
		/// Die Box, in der die Möwen kreisen.
		/// </summary>
		private static BoundingBox movementArea = new BoundingBox(new Vector3(-400, 300, -500), new Vector3(400, 350, 100));

        // Animationsclips
        private static string clipGliding = "Gleiten";
        private static string clipFlying = "Fly";

		/// <summary>
		/// Neue Drehung, auf die eine Möwe sich einpendelt
		/// </summary>
		private Vector3 nextRotation;
		
		/// <summary>
		/// Distanz einer Zieldrehung von der Anfangsdrehung
		/// </summary>
		private float nextRotationDistance;
		
		/// <summary>
		/// Geschwindigkeit der Möwe beim Wechsel in die folgende Flugbahn
		/// </summary>
		private float rotationSpeed;
        
        /// <summary>
        /// Zeitpunkt des nächsten Möwenschreis
        /// </summary>
        private TimeSpan soundTimer;

	}
}
