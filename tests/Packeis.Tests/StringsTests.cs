/*
 * Checks that the resource lookup returns text for every string key the game can ask for. These
 * are the literal keys found by matching GetString calls in the project source, plus keys built
 * from the member names of three enums. Duplicates are dropped before the lookups, which run
 * through the shared game fixture.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Packeis.Tests
{
    [Collection("Game")]
    public class StringsTests
    {
        private readonly GameFixture fixture;

        public StringsTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void EveryKeyTheCodeAsksForHasAText()
        {
            // Literal keys, and the keys built from enum members.
            string[] keys = Regex.Matches(ContentTests.Source(), @"GetString\s*\(\s*""([^""]+)""\s*\)").Select(m => m.Groups[1].Value)
                .Concat(Enum.GetNames(typeof(PEFloeField.FieldShape)).Select(n => "FieldShape_" + n))
                .Concat(Enum.GetNames(typeof(PESettings.General.StandardView)).Select(n => "Options_General_StandardView_" + n))
                .Concat(Enum.GetNames(typeof(PESettings.General.CameraFlight)).Select(n => "Options_General_CameraFlight_" + n))
                .Distinct().ToArray();
            // Guards against a regex or source read that finds almost nothing and would let the
            // check pass on an empty list.
            Assert.True(keys.Length > 100, keys.Length + " keys");

            string[] missing = fixture.Run(() => keys.Where(k => string.IsNullOrEmpty(fixture.Game.rm.GetString(k))).ToArray());
            Assert.Empty(missing);
        }
    }
}
