using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
    /// <summary>
    /// An ArtificialIntelligence (AI) player.
    /// </summary>
    public class PEAIPlayer : PEPlayer
    {
        /// <summary>
        /// The values of Difficulty (Easy counts as level 1 in the turn request).
        /// </summary>
        public static class DifficultyType
        {
            public const ushort Easy = 0, SemiEasy = 1, Medium = 2, Hard = 3, Extra = 4;
        }

        #region FIELDS
        /// <summary>
        /// Values above 3 are accepted and treated as very hard; the same value is passed straight
        /// to the turn request.
        /// </summary>
        private ushort difficulty = DifficultyType.Medium;  //the difficulty of the artificial intelligence (1: easy, 2: medium, 3: hard, >3: very hard)
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs PEAIPlayer.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        /// <param name="name">The player's name.</param>
        public PEAIPlayer(PEGame game, string name)
            : base(game, name)
        {
            if (game.Content != null)
                this.gamerPicture = game.Content.Load<Texture2D>("Textures/GUI/Thumbnail_Chip");
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Initializes a placing turn for putting a penguin onto a floe.
        /// </summary>
        /// <param name="floe">The floe to put the penguin onto.</param>
        /// <returns>Always returns false since it's an AI.</returns>
        public override bool SetPlacingTurn(PEPlayableFloe floe)
        {
            return false;
        }

        /// <summary>
        /// Makes a placing turn using artificial intelligence (AI).
        /// </summary>
        /// <returns>The penguin which was placed.</returns>
        public override PEPenguin MakePlacingTurn()
        {
            // Placing ends once every penguin has a floe; this expects CreatePenguins to have run
            // first, because penguins is dereferenced.
            if (placedPenguinCount >= penguins.Length)
                return null;

            Point penguinPosition, destinationFloePosition;
            // The placing request always uses level 1, not the configured difficulty; a negative
            // penguin position marks a placement, and any other answer is treated as no turn.
            if (game.artificialIntelligence.RequestTurn(1, out penguinPosition, out destinationFloePosition) && penguinPosition.X < 0 )
            {
                // The counter is incremented after indexing, so the returned penguin is the one
                // just placed.
                penguins[placedPenguinCount++].StandingOnFloe = game.floeField.GetFloe(destinationFloePosition);
                return penguins[placedPenguinCount - 1];
            }

            return null;
        }

        /// <summary>
        /// Initializes a playing turn for a penguin.
        /// </summary>
        /// <param name="penguin">The penguin which should walk to another floe.</param>
        /// <param name="floe">The floe to walk to.</param>
        /// <returns>Always returns false since it's an AI.</returns>
        public override bool SetPlayingTurn(PEPenguin penguin, PEPlayableFloe floe)
        {
            return false;
        }

        /// <summary>
        /// Makes a playing turn using artificial intelligence (AI).
        /// </summary>
        /// <returns>The penguin which was moved.</returns>
        public override PEPenguin MakePlayingTurn()
        {
            // Moves are refused until every penguin has been placed.
            if (placedPenguinCount < penguins.Length)
                return null;

            Point penguinPosition, destinationFloePosition;
            if (game.artificialIntelligence.RequestTurn(difficulty, out penguinPosition, out destinationFloePosition))
            {
                // The penguin position is the floe the moving penguin currently stands on, and the
                // destination is where it walks; an empty origin floe yields null.
                PEPenguin penguin = game.floeField.GetFloe(penguinPosition).PenguinOnFloe;
                if (penguin != null)
                    penguin.WalkingToFloe = game.floeField.GetFloe(destinationFloePosition);
                return penguin;
            }

            return null;
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The difficulty of the artificial intelligence (1: easy, 2: medium, 3: hard, 4 and more: very hard).
        /// </summary>
        public ushort Difficulty
        {
            get { return difficulty;  }
            set { difficulty = value; }
        }
        #endregion
    }
}
