/*
 * Builds floe fields of each shape on the shared game's thread and checks them. Neighbour links
 * are compared with the AI's MovePosition, and the tests also cover each shape's size and fish
 * counts, the sbyte board from GetFishCountArray, a client field built from such a board,
 * refloating a sunken floe, and lookups at and beyond the edges. The board is row-major in the
 * field's width, so on the 8-wide Original field, cell (x, y) is at y * 8 + x.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Packeis;
using Xunit;

namespace Packeis.Tests
{
    [Collection("Game")]
    public class FloeFieldTests
    {
        private readonly GameFixture fixture;
        private readonly PEGame game;

        public FloeFieldTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        /// <summary>
        /// The shape is set before Initialize; every test here uses this order to get a field of
        /// one shape.
        /// </summary>
        private PEFloeField NewField(PEFloeField.FieldShape shape)
        {
            PEFloeField field = new PEFloeField(game);
            field.Shape = shape;
            field.Initialize();
            return field;
        }

        [Fact]
        public void NeighbourLinksFollowTheAIMoveRule() => fixture.Run(() =>
        {
            // The AI's own MovePosition, on an instance whose constructor (and memory allocation) never ran.
            PEArtificialIntelligence ai = (PEArtificialIntelligence)RuntimeHelpers.GetUninitializedObject(typeof(PEArtificialIntelligence));
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // MovePosition takes x and y by reference. Invoke writes the moved coordinates back
            // into the args array, which is why the expected floe is read from args[0] and args[1]
            // after the call.
            MethodInfo move = typeof(PEArtificialIntelligence).GetMethod("MovePosition", flags);

            foreach (PEFloeField.FieldShape shape in Enum.GetValues(typeof(PEFloeField.FieldShape)))
            {
                PEFloeField field = NewField(shape);
                // The AI's board size is set to this field's size for each shape before its moves
                // are compared.
                typeof(PEArtificialIntelligence).GetField("treeArrayWidth", flags).SetValue(ai, field.Width);
                typeof(PEArtificialIntelligence).GetField("treeArrayHeight", flags).SetValue(ai, field.Height);

                for (int y = 0; y < field.Height; y++)
                    for (int x = 0; x < field.Width; x++)
                    {
                        PEPlayableFloe floe = field.GetFloe(new Point(x, y));
                        if (floe == null)
                            continue;
                        // Directions 0 to 5, cast below to PEPlayableFloe.Direction.
                        for (ushort d = 0; d < 6; d++)
                        {
                            object[] args = { (ushort)x, (ushort)y, d };
                            // A move that MovePosition refuses expects no neighbour. An accepted
                            // move expects whatever GetFloe finds at the moved coordinates, which
                            // may itself be null.
                            PEPlayableFloe expected = (bool)move.Invoke(ai, args) ? field.GetFloe(new Point((ushort)args[0], (ushort)args[1])) : null;
                            Assert.Same(expected, floe.NeighbourFloes[d]);
                            // The walk code steps along NeighbourFloes[GetDirectionTo(target)].
                            if (expected != null)
                                Assert.Equal((PEPlayableFloe.Direction)d, floe.GetDirectionTo(expected));
                        }
                    }
            }
        });

        [Fact]
        public void EveryShapeIsSquareAndHasNineOneFishFloes() => fixture.Run(() =>
        {
            foreach (PEFloeField.FieldShape shape in Enum.GetValues(typeof(PEFloeField.FieldShape)))
            {
                PEFloeField field = NewField(shape);
                Assert.Equal(shape, field.Shape);
                // Every shape is square, with an even side and no more than 100 cells, the 10 by
                // 10 size the client board test uses.
                Assert.True(field.Width == field.Height && field.Height % 2 == 0 && field.Width * field.Height <= 100);

                int ones = 0;
                foreach (sbyte cell in field.GetFishCountArray())
                {
                    // A fresh field has no penguins, so every cell holds 0 to 3 fish and none is
                    // negative.
                    Assert.InRange(cell, 0, 3);
                    if (cell == 1)
                        ones++;
                }
                Assert.True(ones >= 9, shape + " has only " + ones + " one-fish floes");
            }
        });

        [Fact]
        public void FishCountArrayEncodesPenguinsAndEatenFish() => fixture.Run(() =>
        {
            PEFloeField field = NewField(PEFloeField.FieldShape.Original);
            field.IsVisible = true;
            // The last slot that holds a player. Its penguins are coded as -(slot + 1); for slot 3
            // that is -4.
            int slot = Array.FindLastIndex(game.playerManager.ActivePlayers, p => p != null);
            Assert.True(slot >= 0);
            PEPlayer owner = game.playerManager.ActivePlayers[slot];

            PEPlayableFloe eating = field.GetFloe(new Point(1, 1));
            eating.FishesOnFloe[0].IsEaten = true;
            new PEPenguin(game, owner, Color.Red).StandingOnFloe = field.GetFloe(new Point(5, 5));

            // The walk animation is on only while the walker gets its target, and the previous
            // setting is put back at once. On the board the walker's start then reads 0 and its
            // target carries its code.
            bool walkAnimation = game.settings.general.walkAnimation;
            game.settings.general.walkAnimation = true;
            PEPenguin walker = new PEPenguin(game, owner, Color.Red);
            walker.StandingOnFloe = field.GetFloe(new Point(0, 0));
            walker.WalkingToFloe = field.GetFloe(new Point(3, 0));
            game.settings.general.walkAnimation = walkAnimation;

            sbyte[] cells = field.GetFishCountArray();
            // Floe (1, 1) is cell 9 on this 8-wide board and counts only fish that are not eaten.
            Assert.Equal((int)eating.LivingFishesCount, cells[1 * 8 + 1]);
            Assert.Equal(-(slot + 1), cells[5 * 8 + 5]);
            Assert.Equal(0, cells[0]);                  // left by the walker
            Assert.Equal(-(slot + 1), cells[3]);        // the walker's target
            Assert.Equal(0, cells[7 * 8 + 7]);          // water: shifted rows end one cell early
        });

        [Fact]
        public void ClientBoardMirrorsTheHostEncoding() => fixture.Run(() =>
        {
            // -2 codes the penguin of slot 1. The client board turns it into 0, and once that host
            // cell is cleared too, the two boards agree cell for cell.
            sbyte[] host = NewField(PEFloeField.FieldShape.Hexagon).GetFishCountArray();
            host[0] = -2;

            PEFloeField client = new PEFloeField(game);
            client.Initialize(10, 10, host);
            sbyte[] mirrored = client.GetFishCountArray();

            Assert.Equal(0, mirrored[0]);
            host[0] = 0;
            Assert.Equal(host, mirrored);

            // A board shorter than 10 by 10 still gives 100 cells, but cells past its end get no
            // floe: (1, 0), from the value 2, has a floe and (2, 0) has none.
            client.Initialize(10, 10, new sbyte[] { 1, 2 });
            Assert.Equal(100, client.Array.Length);
            Assert.NotNull(client.GetFloe(new Point(1, 0)));
            Assert.Null(client.GetFloe(new Point(2, 0)));
        });

        [Fact]
        public void ASunkenFloeSetAfloatAgainShowsItsFishAgain() => fixture.Run(() =>
        {
            PEPlayableFloe floe = NewField(PEFloeField.FieldShape.Original).GetFloe(new Point(1, 1));
            floe.LoadContent(game.Content);
            floe.IsVisible = true;
            floe.IsSunken = true;
            // Sinking hides every fish; empty slots of FishesOnFloe are skipped.
            Assert.DoesNotContain(floe.FishesOnFloe, f => f != null && f.IsVisible);

            // Setting the floe afloat again makes the floe visible and every fish it still holds
            // visible too.
            floe.IsSunken = false;
            Assert.True(floe.IsVisible);
            Assert.All(Array.FindAll(floe.FishesOnFloe, f => f != null), f => Assert.True(f.IsVisible));
        });

        [Fact]
        public void GetFloeAndGetCoordinateAtTheEdges() => fixture.Run(() =>
        {
            PEFloeField field = NewField(PEFloeField.FieldShape.Original);
            int w = field.Width, h = field.Height;

            // Array is row-major, so the first floe of the last row sits at (h - 1) * w.
            Assert.Same(field.Array[(h - 1) * w], field.GetFloe(new Point(0, h - 1)));
            Assert.NotNull(field.GetFloe(new Point(w - 1, 0)));
            // Row 0 has a floe in its last cell, but row 1 does not.
            Assert.Null(field.GetFloe(new Point(w - 1, 1)));
            // Points off the board, down to the extreme int values, give null rather than reaching
            // into Array.
            foreach (Point outside in new[] { new Point(-1, 0), new Point(0, -1), new Point(w, 0), new Point(0, h), new Point(int.MaxValue, int.MinValue) })
                Assert.Null(field.GetFloe(outside));

            Assert.Equal(new Point(w - 1, h - 2), field.GetCoordinate(field.GetFloe(new Point(w - 1, h - 2))));
            // GetCoordinate answers (-1, -1) both for null and for a floe that belongs to no
            // field.
            Assert.Equal(new Point(-1, -1), field.GetCoordinate(null));
            Assert.Equal(new Point(-1, -1), field.GetCoordinate(new PEPlayableFloe(game)));
        });
    }
}
