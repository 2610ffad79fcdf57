/*
 * Checks the AI's private GetGameState on an instance whose constructor never ran. With four
 * states set by hand, it must hand out the index waiting in recyclerGameState and fill that
 * state's score and player-state rows from the template index it is given, leaving the other
 * states unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace Packeis.Tests
{
    public class ArtificialIntelligenceTests
    {
        [Fact]
        public void AStateMadeFromATemplateCopiesItsWholeScoreRowOnly()
        {
            // The AI's own GetGameState on a small state pool, without the game's large allocation.
            PEArtificialIntelligence ai = (PEArtificialIntelligence)RuntimeHelpers.GetUninitializedObject(typeof(PEArtificialIntelligence));
            // Each row is one state and no two rows are alike, so a copied row is easy to spot.
            ushort[,] scores = { { 1, 2, 3, 4 }, { 11, 12, 13, 14 }, { 21, 22, 23, 24 }, { 31, 32, 33, 34 } };
            byte[,] states = { { 1, 1, 1, 1 }, { 2, 3, 4, 3 }, { 5, 5, 5, 5 }, { 6, 6, 6, 6 } };
            Set(ai, "gsFishCountArray", new sbyte[4, 10 * 10]);
            Set(ai, "gsScores", scores);
            Set(ai, "gsPlayerStates", states);
            Set(ai, "gsTurningPlayer", new sbyte[] { 0, -3, 0, 0 });
            Set(ai, "recyclerGameState", new List<int> { 2 });
            Set(ai, "treeArrayWidth", (ushort)8);
            Set(ai, "treeArrayHeight", (ushort)8);
            Set(ai, "treePlayerCount", (ushort)4);

            // Template 1 is passed and the recycled index 2 is expected back, so row 1 must
            // reappear as row 2.
            object state = typeof(PEArtificialIntelligence).GetMethod("GetGameState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ai, new object[] { 1 });

            Assert.Equal(2, state);
            Assert.Equal(new ushort[,] { { 1, 2, 3, 4 }, { 11, 12, 13, 14 }, { 11, 12, 13, 14 }, { 31, 32, 33, 34 } }, scores);
            Assert.Equal(new byte[,] { { 1, 1, 1, 1 }, { 2, 3, 4, 3 }, { 2, 3, 4, 3 }, { 6, 6, 6, 6 } }, states);
        }

        /// <summary>
        /// GetField gives null for an unknown name, so a misspelt field name fails here with a
        /// NullReferenceException.
        /// </summary>
        private static void Set(object ai, string name, object value)
        {
            typeof(PEArtificialIntelligence).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ai, value);
        }
    }
}
