/*
 * Represents a player who is in a network session, or an empty slot when no gamer is linked. Each
 * turn takes two steps: a Set call checks and records the destination, then the matching Make call
 * applies it and clears the stored floe. A linked gamer's Tag points back to this player, and the
 * thumbnail is swapped for the real gamer picture when the asynchronous profile request completes.
 * IsAbleToMakeATurn and IsTalking return false while the gamer is missing, disposed or has left
 * the session.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
	public class PENetworkPlayer : PEPlayer
	{
		protected NetworkGamer networkGamer;
		protected GamerProfile gamerProfile;
		
		protected PEPlayableFloe turnDestinationFloe = null;
		protected PEPenguin turnDestinationPenguin = null;

		
		public PENetworkPlayer(PEGame game, NetworkGamer networkGamer):
		base(game, game.rm.GetString("Multiplayer_FreeSlot"))
		{
			this.networkGamer = networkGamer;
			if (this.networkGamer != null)
			{
				this.networkGamer.Tag = this;
				
				this.name = this.networkGamer.Gamertag;
				// If Content is null, no thumbnail is loaded and gamerPicture keeps its base
				// value.
				if (game.Content != null)
					this.gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_NetworkConnected");
				
				// start loading the gamer profile
				this.networkGamer.BeginGetProfile(ProfileLoadingCompleted, null);
			}
			else
			{
				this.color = Color.Black;
				if (game.Content != null)
					this.gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_NetworkDisconnected");
			}
		}
		
		public override bool SetPlacingTurn(PEPlayableFloe floe)
		{
			// Rejected when every penguin is already placed, or when the floe is null, sunken or
			// already occupied.
			if (this.placedPenguinCount >= this.penguins.Length ||
				floe == null || floe.IsSunken || floe.PenguinOnFloe != null)
				return false;
			this.turnDestinationFloe = floe;
			
			return true;
		}
		public override PEPenguin MakePlacingTurn()
		{
			if (this.turnDestinationFloe == null || this.placedPenguinCount >= this.penguins.Length)
				return null;
			
			// The post-increment places the next unplaced penguin; with 0 placed, penguins[0] goes
			// onto the floe, the count becomes 1, and penguins[0] is returned.
			this.penguins[this.placedPenguinCount++].StandingOnFloe = this.turnDestinationFloe;
			this.turnDestinationFloe = null;
			
			return this.penguins[this.placedPenguinCount - 1];
		}
		
		public override bool SetPlayingTurn(PEPenguin penguin, PEPlayableFloe floe)
		{
			if (penguin == null || floe == null || floe.IsSunken || floe.PenguinOnFloe != null)
				return false;
			
			// The penguin must be one of this player's own, or the turn is refused.
			bool foundPenguin = false;
			foreach (PEPenguin p in this.penguins)
			{
				if (p == penguin)
				{
					foundPenguin = true;
					break;
				}
			}
			if (!foundPenguin)
				return false;
			
			this.turnDestinationPenguin = penguin;
			this.turnDestinationFloe = floe;
			
			return true;
		}
		public override PEPenguin MakePlayingTurn()
		{
			if (this.turnDestinationFloe == null || this.turnDestinationPenguin == null)
				return null;
			
			// Only the floe is cleared. The penguin stays stored, so a second call returns null
			// until SetPlayingTurn supplies a new floe.
			this.turnDestinationPenguin.WalkingToFloe = this.turnDestinationFloe;
			this.turnDestinationFloe = null;
			
			return this.turnDestinationPenguin;
		}
		
		public override void Reset()
		{
			base.Reset();
			
			this.turnDestinationFloe = null;
			this.turnDestinationPenguin = null;
		}


		
		/// <summary>
		/// Called through BeginGetProfile when the profile request ends. A failure while fetching
		/// the profile or the picture is only logged and leaves the current picture in place;
		/// anything thrown outside that is stored in game.exception.
		/// </summary>
		public virtual void ProfileLoadingCompleted(IAsyncResult ar)
		{
			try
			{
				try
				{
					this.gamerProfile = this.networkGamer.EndGetProfile(ar);
					// The stream is disposed once the texture has been created from it.
					using (System.IO.Stream picture = this.gamerProfile.GetGamerPicture())
						this.gamerPicture = Texture2D.FromStream(this.game.GraphicsDevice, picture);
				}
				catch (Exception)
				{
					PEGame.Debug("ProfileLoadingCompleted failed!");
				}
			}
			catch (Exception e)
			{
				this.game.exception = e;
			}
		}
		
		public virtual NetworkGamer NetworkGamer
		{
			get { return this.networkGamer; }
			set
			{
				// A live gamer is never replaced; a new value is only taken while the slot is
				// empty, disposed or left, and is linked and named as in the constructor.
				if (this.networkGamer == null || this.networkGamer.IsDisposed ||
					this.networkGamer.HasLeftSession)
				{
					this.networkGamer = value;
					if (this.networkGamer != null)
					{
						this.networkGamer.Tag = this;
						this.name = this.networkGamer.Gamertag;
						this.gamerPicture = this.game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_NetworkConnected");
						this.networkGamer.BeginGetProfile(ProfileLoadingCompleted, null);
					}
				}
				
				// Runs whether or not the gamer was replaced, so a null gamer always ends with the
				// disconnected thumbnail.
				if (this.networkGamer == null)
					this.gamerPicture = this.game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_NetworkDisconnected");
			}
		}
		public GamerProfile GamerProfile { get { return this.gamerProfile; } }
		public override AvatarDescription AvatarDescription { get { return this.avatarDescription; } set { this.avatarDescription = value; } }

		public override bool IsAbleToMakeATurn
		{
			get
			{
				// A gamer that is gone blocks turns before the base rules are checked.
				if (this.networkGamer == null || this.networkGamer.IsDisposed ||
					this.networkGamer.HasLeftSession)
					return false;
				return base.IsAbleToMakeATurn;
			}
		}
		public override bool IsTalking
		{
			get
			{
				if (!this.game.IsMultiplayerActive ||
					this.networkGamer == null || this.networkGamer.IsDisposed ||
					this.networkGamer.HasLeftSession)
					return false;
				
				return this.networkGamer.IsTalking;
			}
		}
	}
}
