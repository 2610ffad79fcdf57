/*
 * Collects asset names from the game's own source text with regular expressions. It loads each one
 * through the running game's ContentManager, using the content type mapped to its first path
 * segment, so a renamed or missing asset, or one built as the wrong type, fails here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Packeis.Tests
{
    [Collection("Game")]
    public class ContentTests
    {
        private readonly GameFixture fixture;

        public ContentTests(GameFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>The text of every src/*.cs file, found upward from the test assembly.</summary>
        internal static string Source()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the first folder that holds
            // src/Packeis.csproj. Only the .cs files directly in src are read, and they are joined
            // with no separator.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Packeis.csproj")))
                dir = dir.Parent;
            return string.Concat(Directory.GetFiles(Path.Combine(dir.FullName, "src"), "*.cs").Select(File.ReadAllText));
        }

        [Fact]
        public void EveryAssetNameInTheCodeLoadsWithItsType()
        {
            string source = Source();
            // The key is the first path segment; "Shader" stands alone, while the others are
            // plural folder names.
            Dictionary<string, Type> types = new Dictionary<string, Type>
            {
                { "Textures", typeof(Texture2D) }, { "Fonts", typeof(SpriteFont) }, { "Models", typeof(Model) },
                { "Shader", typeof(Effect) }, { "Sounds", typeof(SoundEffect) }
            };
            // Names given whole (to Load or to a control), the menu's letter floes and PESoundSystem's "Sounds/" + name.
            List<string> names = Regex.Matches(source, "\"((?:Textures|Fonts|Models|Shader)/[^\"]*[^/\"])\"").Select(m => m.Groups[1].Value)
                .Concat(Regex.Matches(source, @"new PECharacterFloe\(game, '(\w)'\)").Select(m => "Models/Static/Characters/" + m.Groups[1].Value))
                .Concat(Regex.Matches(source, @"soundSystem\.Play\(""(\w+)""").Select(m => "Sounds/" + m.Groups[1].Value))
                .Distinct().ToList();
            // The first pattern needs a last character other than '/', so a bare prefix such as
            // "Textures/" that code joins to a variable is not taken. Exactly eleven distinct
            // sounds and more than 140 names in all are expected, so a pattern that stops matching
            // fails here instead of silently loading nothing.
            Assert.Equal(11, names.Count(n => n.StartsWith("Sounds/")));
            Assert.True(names.Count > 140, names.Count + " names");

            fixture.Run(() =>
            {
                foreach (string name in names)
                {
                    // The type comes from the text before the first '/'. A name under
                    // "Models/Static/Characters/" loads as a Model, and a prefix missing from the
                    // table throws KeyNotFoundException.
                    Type type = types[name.Substring(0, name.IndexOf('/'))];
                    // Load is generic, so Load<T> is built for each name's type by reflection and
                    // called on the game thread.
                    object asset = typeof(ContentManager).GetMethod("Load").MakeGenericMethod(type).Invoke(fixture.Game.Content, new object[] { name });
                    Assert.IsAssignableFrom(type, asset);
                }
            });
        }
    }
}
