using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    /// <summary>
    /// The playable hex board. Cell (x, y) is Array[y * Width + x]; row 0 lies farthest from the
    /// camera and rows whose parity differs from Height's are shifted half a floe to the right,
    /// the same rule the AI's MovePosition and the field setup preview use.
    /// </summary>
    public class PEFloeField : PEModel
    {
        /// <summary>
        /// The selectable board layouts; each needs a "FieldShape_" string resource.
        /// </summary>
        public enum FieldShape
        {
            Original,
            Hexagon,
            Ring
        }

        #region FIELDS
        //one map per shape, one string per row, '1' marks a floe; every map is square with an even height
        private static readonly string[][] fieldMaps =
        {
            new string[] { "11111111", "11111110", "11111111", "11111110", "11111111", "11111110", "11111111", "11111110" },
            new string[] { "0011111000", "0111111000", "0111111100", "1111111100", "1111111110", "1111111100", "0111111100", "0111111000", "0011111000", "0000000000" },
            new string[] { "0011111000", "0111111000", "0111111100", "1110011100", "1110001110", "1110011100", "0111111100", "0111111000", "0011111000", "0000000000" }
        };

        //neighbour steps in PEPlayableFloe.Direction order for unshifted rows; on shifted rows the diagonal steps go one column further right
        private static readonly int[] neighbourDeltaX = { 1, 0, 0, -1, -1, -1 };
        private static readonly int[] neighbourDeltaY = { 0, -1, 1, 0, -1, 1 };

        private const float floeDistance = 70f;                     //distance between neighbouring columns and rows, as in the player setup

        private FieldShape shape;
        private ushort width;
        private ushort height;
        private PEPlayableFloe[] floes = new PEPlayableFloe[0];
        private BoundingBox boundingBox;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs an empty, hidden PEFloeField.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        public PEFloeField(PEGame game) : base(game)
        {
            isVisible = false;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Gets the map of a shape: fieldMap[row, column] is 0 where there is no floe.
        /// </summary>
        public static void GetFieldMap(FieldShape shape, out int[,] fieldMap, out ushort height, out ushort width)
        {
            string[] rows = fieldMaps[(int)shape];
            height = (ushort)rows.Length;
            width = (ushort)rows[0].Length;
            fieldMap = new int[height, width];

            for (int i = 0; i < height; i++)
                for (int j = 0; j < width; j++)
                    fieldMap[i, j] = rows[i][j] == '1' ? 1 : 0;
        }

        /// <summary>
        /// Builds a new random board for Shape: half the floes carry one fish (penguins may only be
        /// placed there), a third two fish and the rest three.
        /// </summary>
        public void Initialize()
        {
            int[,] fieldMap;
            ushort w, h;
            GetFieldMap(shape, out fieldMap, out h, out w);

            int floeCount = 0;
            foreach (int cell in fieldMap)
                if (cell != 0)
                    floeCount++;

            sbyte[] fishCounts = new sbyte[floeCount];
            for (int i = 0; i < floeCount; i++)
                fishCounts[i] = (sbyte)(i < floeCount / 2 ? 1 : (i < floeCount * 5 / 6 ? 2 : 3));
            for (int i = floeCount - 1; i > 0; i--)
            {
                int j = game.randomizer.Next(i + 1);
                sbyte swap = fishCounts[i];
                fishCounts[i] = fishCounts[j];
                fishCounts[j] = swap;
            }

            sbyte[] fishCountArray = new sbyte[w * h];
            int k = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (fieldMap[y, x] != 0)
                        fishCountArray[y * w + x] = fishCounts[k++];

            Initialize(w, h, fishCountArray);
        }

        /// <summary>
        /// Builds the board from a fish count array (index y * width + x, a floe with that many fish
        /// where the value is positive), as sent by the host. The new floes stay hidden until BlendIn.
        /// </summary>
        public void Initialize(ushort width, ushort height, sbyte[] fishCountArray)
        {
            this.width = width;
            this.height = height;
            floes = new PEPlayableFloe[width * height];

            //centre the floes on Position
            Vector3 min = new Vector3(float.MaxValue), max = new Vector3(float.MinValue);
            for (int i = 0; i < floes.Length && i < fishCountArray.Length; i++)
            {
                if (fishCountArray[i] > 0)
                {
                    min = Vector3.Min(min, GetCellPosition(i % width, i / width));
                    max = Vector3.Max(max, GetCellPosition(i % width, i / width));
                }
            }
            Vector3 centre = (min + max) / 2;
            boundingBox = new BoundingBox(min - centre, max - centre);

            for (int i = 0; i < floes.Length && i < fishCountArray.Length; i++)
            {
                if (fishCountArray[i] <= 0)
                    continue;

                PEPlayableFloe floe = new PEPlayableFloe(game);
                floe.Rotation += Vector3.Up * (MathHelper.ToRadians(30) + game.randomizer.Next(6) * MathHelper.ToRadians(60));
                floe.Position = position + GetCellPosition(i % width, i / width) - centre;

                //the dispositions depend on all taken slots and the floe's yaw
                for (int j = 0; j < fishCountArray[i]; j++)
                    new PEStrandedFish(game).LayOn(floe);
                foreach (PEStrandedFish fish in floe.FishesOnFloe)
                    if (fish != null)
                        fish.CalculateDisposition();

                floes[i] = floe;
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    PEPlayableFloe floe = floes[y * width + x];
                    if (floe == null)
                        continue;

                    for (int d = 0; d < floe.NeighbourFloes.Length; d++)
                        floe.NeighbourFloes[d] = GetFloe(new Point(x + neighbourDeltaX[d] + (IsShiftedRow(y) && neighbourDeltaY[d] != 0 ? 1 : 0), y + neighbourDeltaY[d]));
                }
            }

            IsVisible = false;
        }

        /// <summary>
        /// Loads the floes and the fish laid on them.
        /// </summary>
        /// <param name="contentManager">The ContentManager used to load this component.</param>
        public override void LoadContent(ContentManager contentManager)
        {
            foreach (PEPlayableFloe floe in floes)
                if (floe != null)
                    floe.LoadContent(contentManager);
        }

        /// <summary>
        /// Updates the floes and, while the board is shown, the penguins of the seated players.
        /// </summary>
        /// <param name="gameTime">Information about the elapsed game time.</param>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            foreach (PEPlayableFloe floe in floes)
                if (floe != null)
                    floe.Update(gameTime);

            //once the board blends out the score frame takes the penguins over
            if (isVisible && !blendOut)
                foreach (PEPlayer player in game.playerManager.ActivePlayers)
                    if (player != null)
                        player.PenguinsRenderer.Update(gameTime);
        }

        /// <summary>
        /// Draws the floes with their fish and, while the board is shown, the seated players' penguins.
        /// </summary>
        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (!isVisible)
                return;

            foreach (PEPlayableFloe floe in floes)
                if (floe != null)
                    floe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            if (!blendOut)
                foreach (PEPlayer player in game.playerManager.ActivePlayers)
                    if (player != null)
                        player.PenguinsRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        /// <summary>
        /// Blends the board in.
        /// </summary>
        public override void BlendIn()
        {
            base.BlendIn();

            foreach (PEPlayableFloe floe in floes)
                if (floe != null)
                    floe.BlendIn();
        }

        /// <summary>
        /// Blends the board out.
        /// </summary>
        public override void BlendOut()
        {
            base.BlendOut();

            foreach (PEPlayableFloe floe in floes)
                if (floe != null)
                    floe.BlendOut();
        }

        /// <summary>
        /// Encodes the board for the network and the AI: the uneaten fish of a free floe, 0 for water
        /// or a sunken floe, -(slot + 1) for a penguin. A walking penguin already counts on its target.
        /// </summary>
        public sbyte[] GetFishCountArray()
        {
            sbyte[] fishCountArray = new sbyte[floes.Length];

            for (int i = 0; i < floes.Length; i++)
            {
                if (floes[i] == null || floes[i].IsSunken)
                    continue;

                if (floes[i].PenguinOnFloe == null)
                    fishCountArray[i] = (sbyte)floes[i].LivingFishesCount;
                else if (floes[i].PenguinOnFloe.WalkingToFloe == null)
                    fishCountArray[i] = GetPenguinCode(floes[i].PenguinOnFloe);
            }

            foreach (PEPlayableFloe floe in floes)
                if (floe != null && floe.PenguinOnFloe != null && floe.PenguinOnFloe.WalkingToFloe != null)
                    fishCountArray[System.Array.IndexOf(floes, floe.PenguinOnFloe.WalkingToFloe)] = GetPenguinCode(floe.PenguinOnFloe);

            return fishCountArray;
        }

        /// <summary>
        /// Gets the floe at a cell, or null outside the board or where there is no floe.
        /// </summary>
        public PEPlayableFloe GetFloe(Point position)
        {
            if (position.X < 0 || position.X >= width || position.Y < 0 || position.Y >= height)
                return null;

            return floes[position.Y * width + position.X];
        }

        /// <summary>
        /// Gets the cell of a floe, or (-1, -1) if it is not on this board.
        /// </summary>
        public Point GetCoordinate(PEPlayableFloe floe)
        {
            int index = floe == null ? -1 : System.Array.IndexOf(floes, floe);

            return index < 0 ? new Point(-1, -1) : new Point(index % width, index / width);
        }

        /// <summary>
        /// Gets the nearest visible, unsunken floe or visible penguin on it hit by the ray, or null.
        /// </summary>
        public PEModel GetIntersectedModel(Ray ray)
        {
            PEModel nearestModel = null;
            float nearestDistance = float.MaxValue;
            float distance;

            foreach (PEPlayableFloe floe in floes)
            {
                if (floe == null || !floe.IsVisible || floe.IsSunken)
                    continue;

                distance = floe.Intersected(ray);
                if (distance >= 0 && distance < nearestDistance)
                {
                    nearestModel = floe;
                    nearestDistance = distance;
                }

                if (floe.PenguinOnFloe != null && floe.PenguinOnFloe.IsVisible)
                {
                    distance = floe.PenguinOnFloe.Intersects(ray);
                    if (distance >= 0 && distance < nearestDistance)
                    {
                        nearestModel = floe.PenguinOnFloe;
                        nearestDistance = distance;
                    }
                }
            }

            return nearestModel;
        }

        private bool IsShiftedRow(int y)
        {
            return y % 2 != height % 2;
        }

        private Vector3 GetCellPosition(int x, int y)
        {
            return new Vector3((x + (IsShiftedRow(y) ? 0.5f : 0f)) * floeDistance, 0, y * floeDistance);
        }

        private sbyte GetPenguinCode(PEPenguin penguin)
        {
            return (sbyte)-(game.playerManager.GetPlayerIndex(penguin.Owner) + 1);
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The shape the next Initialize() builds.
        /// </summary>
        public FieldShape Shape
        {
            get { return shape; }
            set { shape = value; }
        }

        /// <summary>
        /// Columns of the board.
        /// </summary>
        public ushort Width
        {
            get { return width; }
        }

        /// <summary>
        /// Rows of the board.
        /// </summary>
        public ushort Height
        {
            get { return height; }
        }

        /// <summary>
        /// The board cells, index y * Width + x, null where there is no floe.
        /// </summary>
        public PEPlayableFloe[] Array
        {
            get { return floes; }
        }

        /// <summary>
        /// The extent of the floe centres relative to Position.
        /// </summary>
        public BoundingBox BoundingBox
        {
            get { return boundingBox; }
        }

        /// <summary>
        /// Whether the board is visible; set at once for all floes and fish.
        /// </summary>
        public override bool IsVisible
        {
            get { return base.IsVisible; }
            set
            {
                base.IsVisible = value;

                foreach (PEPlayableFloe floe in floes)
                    if (floe != null)
                        floe.IsVisible = value;
            }
        }
        #endregion
    }
}
