/*
 * Represents a human player at this machine, whose moves are first staged and then committed.
 * Input handling calls SetPlacingTurn or SetPlayingTurn to check and store a target. The game loop
 * later calls MakePlacingTurn or MakePlayingTurn, which moves a penguin and returns it, or returns
 * null while no valid target is stored. With automatic clean-up on, playing moves come from the
 * artificial intelligence instead. PESignedInPlayer binds the player to a signed-in gamer, loads
 * the profile picture and avatar asynchronously, and links itself to a network gamer through Tag
 * references.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace Packeis
{
	/* -----------Player class for local users------------ */
	public class PELocalPlayer : PEPlayer
	{
		/// <summary>
		/// Target floe shared by placing and playing turns, cleared once the turn is committed.
		/// </summary>
		protected PEPlayableFloe turnDestinationFloe;
		protected PEPenguin turnDestinationPenguin;
		/// <summary>
		/// Makes penguins beckon only once per playing turn.
		/// </summary>
		protected bool penguinsBeckoned;
		/// <summary>
		/// Set after a network move request so the request is not sent again while the reply is
		/// pending.
		/// </summary>
		protected bool networkTurnRequested = false;
		/// <summary>
		/// Once set, stays on until Reset.
		/// </summary>
		protected bool isCleaningUp = false;

		public PELocalPlayer(PEGame game, string name, PlayerIndex? playerIndex) : base(game, name)
		{
			this.playerIndex = playerIndex;

			if(game.Content!=null)
			{
				gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_Mouse");
				// Tag holds whether the thumbnail shows the gamepad (true) or the mouse (false),
				// and Update compares it with the current connection.
				gamerPicture.Tag = false;
			}
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			// Exact type test, so subclasses such as PESignedInPlayer skip thumbnail switching and
			// keep their own picture.
			if(this.GetType() == typeof(PELocalPlayer))
			{
				// Diese Abfrage überprüft, ob sich der Input-Status von der Maus zum Gamepad (ode umgekehrt) geändert hat
				if(gamerPicture == null || (playerIndex.HasValue && this.game.guiManager.CurrentGamePadStates[(int)playerIndex].IsConnected) != (bool)gamerPicture.Tag)
				{
					if(playerIndex.HasValue && this.game.guiManager.CurrentGamePadStates[(int)playerIndex].IsConnected)
					{
						gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_GamePad");
						gamerPicture.Tag = true;
					}
						
					else
					{
						// Also reached when no thumbnail was loaded and no gamepad is connected,
						// which replaces the player on the first Update.
						gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_Mouse");
						gamerPicture.Tag = false;

						// Replace the player, if the gamepad is no longer connected
						if (game.playerManager.GetPlayerIndex(this) >= 0)
							game.playerManager.ReplacePlayer((ushort)game.playerManager.GetPlayerIndex(this));
						// Update the player description in the player manage menu, if the currently shown
						if (this.game.guiManager.CurrentFrame == PEGUIManager.Frame.PlayerSetup)
							(this.game.guiManager.GetFrame(PEGUIManager.Frame.PlayerSetup) as PEPlayerSetupFrame).UpdatePlayers();
					}
				}
			}
		}

		public override bool SetPlacingTurn(PEPlayableFloe floe)
		{
			// The floe must exist, be afloat and be empty, and an unplaced penguin must remain. A
			// later call overwrites an earlier target.
			if(placedPenguinCount < penguins.Length && floe != null && !floe.IsSunken && floe.PenguinOnFloe == null)
			{
				turnDestinationFloe = floe;
				return true;
			}

			return false;
		}

		public override PEPenguin MakePlacingTurn()
		{
			if(turnDestinationFloe != null && placedPenguinCount < penguins.Length)
			{
				// Post-increment: with two penguins placed, penguins[2] goes to the floe and the
				// count becomes 3, so index placedPenguinCount - 1 below is that same penguin.
				penguins[placedPenguinCount++].StandingOnFloe = turnDestinationFloe;
				turnDestinationFloe = null;

				this.game.soundSystem.Play("Penguin_Placed", penguins[placedPenguinCount - 1]);
				return penguins[placedPenguinCount - 1];
			}

			return null;
		}

		public override bool SetPlayingTurn(PEPenguin penguin, PEPlayableFloe floe)
		{
			if(penguin != null && floe != null && !floe.IsSunken && floe.PenguinOnFloe == null)
			{
				bool found = false;
				// Reference comparison, so only one of this player's own penguins can be moved.
				foreach(PEPenguin testPenguin in penguins)
				{
					if (testPenguin == penguin)
					{
						found = true;
						break;
					}
				}

				if(found)
				{
					turnDestinationPenguin = penguin;
					turnDestinationFloe = floe;
					return true;
				}
			}

			return false;
		}

		public override PEPenguin MakePlayingTurn()
		{
			// Playing turns start only after all penguins are placed.
			if(placedPenguinCount >= penguins.Length)
			{
				bool playSound = true;

				// Clean-up mode starts when the setting is on and the artificial intelligence
				// reports clean-up for this player's index. The toast appears only if a move is
				// possible.
				if(this.game.settings.general.automaticCleanUp && !this.isCleaningUp && this.game.artificialIntelligence.IsCleaningUp((ushort)this.game.playerManager.GetPlayerIndex(this)))
				{
					this.isCleaningUp = true;
					if(this.IsAbleToMakeATurn)
						game.guiManager.ShowToast(game.rm.GetString("Toast_ClearingUp"));
				}

				if(this.isCleaningUp)
				{
					Point fromFloeIndex;
					Point toFloeIndex;
					// In multiplayer, a signed-in player sends the AI's move as a request and
					// waits. Otherwise the move is staged here directly with its sound suppressed.
					if(!this.networkTurnRequested && this.game.artificialIntelligence.RequestTurn(0, out fromFloeIndex, out toFloeIndex))
					{
						if(this.game.IsMultiplayerActive && this is PESignedInPlayer)
						{
							this.game.network.RequestPlayingTurn(this as PESignedInPlayer, this.game.floeField.GetFloe(fromFloeIndex).PenguinOnFloe, this.game.floeField.GetFloe(toFloeIndex));
							this.networkTurnRequested = true;
						}
						else
						{
							this.turnDestinationPenguin = this.game.floeField.GetFloe(fromFloeIndex).PenguinOnFloe;
							this.turnDestinationFloe = this.game.floeField.GetFloe(toFloeIndex);
							playSound = false;

							if (this.turnDestinationFloe == null || this.turnDestinationPenguin == null)
								PEGame.Debug("The AI tries to make an invalid move!");
						}
					}
				}
				else if(!this.penguinsBeckoned) // beckon all penguins for clarity for whom the turn is chosen
				{
					foreach (PEPenguin penguin in this.penguins)
						if (penguin.IsAbleToMakeATurn)
							penguin.DoBeckon();

					this.penguinsBeckoned = true;
				}

				if(this.turnDestinationFloe != null && this.turnDestinationPenguin != null)
				{
					// turnDestinationPenguin is kept so it can be returned. The flags reset so the
					// next turn beckons again and may send a new request.
					turnDestinationPenguin.WalkingToFloe = turnDestinationFloe;
					turnDestinationFloe = null;
					this.penguinsBeckoned = false;
					this.networkTurnRequested = false;
					
					if(playSound)
						this.game.soundSystem.Play("Penguin_Played", turnDestinationPenguin);
					
					return turnDestinationPenguin;
				}
			}

			return null;
		}

		public override void Reset()
		{
			base.Reset();
			this.turnDestinationFloe = null;
			this.turnDestinationPenguin = null;
			this.penguinsBeckoned = false;
			this.networkTurnRequested = false;
			this.isCleaningUp = false;
		}

		public override string Name
		{
			get
			{
				return name;
			}
			set
			{
				// Null becomes an empty string.
				if(value != null)
					name = value;
				else
					name = "";
			}
		}
	}

	public class PESignedInPlayer : PELocalPlayer
	{
		private SignedInGamer signedInGamer;
		private GamerProfile gamerProfile;
		private LocalNetworkGamer localNetworkGamer;

		/// <summary>
		/// Tag on the gamer points back to this player, and profile loading completes in
		/// ProfileLoadingCompleted.
		/// </summary>
		public PESignedInPlayer(PEGame game, SignedInGamer gamer)
			: base(game, gamer.Gamertag, gamer.PlayerIndex)
		{
			signedInGamer = gamer;
			gamer.Tag = this;
			gamer.BeginGetProfile(ProfileLoadingCompleted, null);
		}

		/// <summary>
		/// Chain: the profile, then its picture replacing the thumbnail, then an avatar request
		/// that passes the current thread as state. The inner catch logs and swallows failures, and
		/// the outer one stores any exception escaping it on the game.
		/// </summary>
		public virtual void ProfileLoadingCompleted(IAsyncResult ar)
		{
			try
			{
				try
				{
					gamerProfile = signedInGamer.EndGetProfile(ar);

					using (System.IO.Stream picture = gamerProfile.GetGamerPicture())
						gamerPicture = Texture2D.FromStream(game.GraphicsDevice, picture);
					AvatarDescription.BeginGetFromGamer(signedInGamer, AvatarLoadingCompleted, System.Threading.Thread.CurrentThread);
				}
				catch (Exception)
				{
					PEGame.Debug("ProfileLoadingCompleted failed!");
				}
			}
			catch(Exception exception)
			{
				game.exception = exception;
			}
		}

		public virtual void AvatarLoadingCompleted(IAsyncResult ar)
		{
			try
			{
				try
				{
					avatarDescription = AvatarDescription.EndGetFromGamer(ar);
				}
				catch (Exception)
				{
					PEGame.Debug("AvatarLoadingCompleted failed!");
				}
			}
			catch(Exception exception)
			{
				game.exception = exception;
			}
		}

		public override string Name
		{
			get
			{
				return name;
			}
		}

		public SignedInGamer SignedInGamer
		{
			get
			{
				return signedInGamer;
			}
		}

		public LocalNetworkGamer LocalNetworkGamer
		{
			get
			{
				return localNetworkGamer;
			}
			set
			{
				// The old gamer's Tag is cleared so it no longer points to this player before the
				// new gamer is linked.
				if(localNetworkGamer != null)
					localNetworkGamer.Tag = null;

				localNetworkGamer = value;

				if(localNetworkGamer != null)
					localNetworkGamer.Tag = this;
			}
		}

		public GamerProfile GamerProfile
		{
			get
			{
				return gamerProfile;
			}
		}

		public override bool IsTalking
		{
			get
			{
				// Outside multiplayer, without a live gamer in the session, or with voice chat
				// muted, the player is reported as not talking.
				if (!game.IsMultiplayerActive || localNetworkGamer == null || localNetworkGamer.IsDisposed || localNetworkGamer.HasLeftSession)
					return false;

				return localNetworkGamer.IsTalking && !this.game.network.IsVoiceChatMuted;
			}
		}
	}
}
