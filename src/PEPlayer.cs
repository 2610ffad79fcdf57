using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Packeis
{
    /// <summary>
    /// A player with methods to control its penguins (The base an AI or a human player).
    /// </summary>
    public abstract class PEPlayer : PEBase
    {
        #region FIELDS
        protected PEPenguin[] penguins;
        protected PEInstancedModelRenderer penguinsRenderer;
        protected ushort placedPenguinCount;         //how many penguins were already placed (used only when it's the placing turn)

        //player information
        protected string name;
        protected Color color;
        protected PESettings.General.StandardView favoriteView;

        protected Texture2D gamerPicture;
        protected PlayerIndex? playerIndex;
        protected volatile AvatarDescription avatarDescription;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a PEPlayer.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        /// <param name="name">The player's name.</param>
        public PEPlayer(PEGame game, string name) : base(game)
        {
            this.name = name;
            color = Color.Black;

            penguinsRenderer = new PEInstancedModelRenderer(game);
            favoriteView = game.settings.general.standardView;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Initializes a placing turn for putting a penguin onto a floe.
        /// </summary>
        /// <param name="floe">The floe to put the penguin onto.</param>
        /// <returns>Returns true if the penguin position is valid.</returns>
        public abstract bool SetPlacingTurn(PEPlayableFloe floe);

        /// <summary>
        /// Makes a placing turn.
        /// </summary>
        /// <returns>The penguin which was placed.</returns>
        public abstract PEPenguin MakePlacingTurn();

        /// <summary>
        /// Initializes a playing turn for a penguin by selecting a floe to walk to.
        /// </summary>
        /// <param name="penguin">The penguin which should walk to another floe.</param>
        /// <param name="floe">The floe to walk to.</param>
        /// <returns>Returns true if the penguin can do a valid move.</returns>
        public abstract bool SetPlayingTurn(PEPenguin penguin, PEPlayableFloe floe);

        /// <summary>
        /// Makes a playing turn.
        /// </summary>
        /// <returns>The penguin which was moved.</returns>
        public abstract PEPenguin MakePlayingTurn();

        /// <summary>
        /// Updates a player with the elapsed game time.
        /// </summary>
        /// <param name="gameTime">Information about the elapsed game time.</param>
        public virtual void Update(GameTime gameTime) { }


        /// <summary>
        /// Creates penguins for this player.
        /// </summary>
        /// <param name="penguinCount">The amount of penguins to create.</param>
        public virtual void CreatePenguins(ushort penguinCount)
        {
            // Penguins left over from an earlier game are first detached from their floes and
            // dropped from the renderer, so calling this twice never leaves stale models behind.
            RemovePenguins();

            penguins = new PEPenguin[penguinCount];

            // The loop counter is a ushort like penguinCount, so the comparison cannot overflow
            // for any count the parameter can hold.
            for (ushort i = 0; i < penguinCount; i++)
            {
                penguins[i] = new PEPenguin(game, this, color);
                // New penguins start hidden with alpha 0 (the IsVisible setter forces it) and only
                // appear once they are placed.
                penguins[i].IsVisible = false;
                penguinsRenderer.Models.Add(penguins[i]);
            }

            // LoadContent runs after all penguins are added, so the renderer sees the complete
            // model list.
            penguinsRenderer.LoadContent(game.Content);
            
            // Recreating penguins starts a new placing phase.
            placedPenguinCount = 0;
        }

        /// <summary>
        /// Removes penguins from this player.
        /// </summary>
        public virtual void RemovePenguins()
        {
            // Clearing StandingOnFloe releases each floe's link to its penguin before the array is
            // dropped.
            if (penguins != null && penguins.Length > 0)
                foreach (PEPenguin penguin in penguins)
                    penguin.StandingOnFloe = null;

            penguinsRenderer.Models.Clear();

            // After this, Penguins returns null, and EatenFishesCount, VisitedFloesCount and
            // IsAbleToMakeATurn treat the player as having nothing.
            penguins = null;
        }

        /// <summary>
        /// Resets the player to its initial state.
        /// </summary>
        public virtual void Reset()
        {
            // Reset keeps the existing penguin array and resets each penguin, unlike
            // RemovePenguins, which discards it.
            placedPenguinCount = 0;

            if (penguins != null)
            {
                foreach (PEPenguin penguin in penguins)
                {
                    penguin.Reset();
                }
            }
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The players name.
        /// </summary>
        public virtual string Name
        {
            get { return name; }
            // The setter ignores its value, so the name only comes from the constructor.
            set { }
        }

        /// <summary>
        /// The players color.
        /// </summary>
        public virtual Color Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// The players favorite camera position and orientation.
        /// </summary>
        public virtual PESettings.General.StandardView FavoriteView
        {
            get { return favoriteView; }
            set { favoriteView = value; }
        }

        /// <summary>
        /// The gamer picture of the player (only needed for Microsoft Xbox Live).
        /// </summary>
        public virtual Texture2D GamerPicture
        {
            get { return gamerPicture; }
        }

        /// <summary>
        /// The PlayerIndex of the Player (if there is one; null for AI or remote players).
        /// </summary>
        public virtual PlayerIndex? PlayerIndex
        {
            get { return playerIndex; }
        }

        /// <summary>
        /// The players Microsoft Xbox Live avatar description.
        /// </summary>
        public virtual AvatarDescription AvatarDescription
        {
            get { return avatarDescription; }
            set { avatarDescription = value; }
        }

        /// <summary>
        /// The penguins of this player.
        /// </summary>
        public virtual PEPenguin[] Penguins
        {
            get { return penguins; }
        }

        /// <summary>
        /// The instanced model renderes with which the penguins are rendered fast.
        /// </summary>
        public virtual PEInstancedModelRenderer PenguinsRenderer
        {
            get { return penguinsRenderer; }
        }

        /// <summary>
        /// The amount of penguins which were already placed (only needed for the placing turn).
        /// </summary>
        public virtual ushort PlacedPenguinCount
        {
            get { return placedPenguinCount; }
        }

        /// <summary>
        /// The amount of eaten fishes of the player.
        /// </summary>
        public virtual ushort EatenFishesCount
        {
            get
            {
                // The sum is a ushort and wraps past 65535; with an empty or null penguin array it
                // is 0.
                ushort res = 0;
                if (penguins != null)
                    foreach (PEPenguin penguin in penguins)
                        res += penguin.FishesEaten;
                return res;
            }
        }

        /// <summary>
        /// The amount of visited floes of the player.
        /// </summary>
        public virtual ushort VisitedFloesCount
        {
            get
            {
                ushort res = 0;
                if (penguins != null)
                    foreach (PEPenguin penguin in penguins)
                        res += penguin.FloesVisited;
                return res;
            }
        }

        /// <summary>
        /// If the player is able to make a turn (has a penguin to walk to another floe).
        /// </summary>
        public virtual bool IsAbleToMakeATurn
        {
            get
            {
                if (penguins == null)
                    return false;
                // While penguins are still to be placed, the player can always act, whatever state
                // the placed penguins are in.
                if (placedPenguinCount < penguins.Length)
                    return true;
                foreach (PEPenguin penguin in penguins)
                    if (penguin.IsAbleToMakeATurn)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// If the player is currently talking to somebody.
        /// </summary>
        public virtual bool IsTalking
        {
            get { return false; }
        }
        #endregion
    }
}
