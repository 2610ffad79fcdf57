using System.Collections;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace Packeis.Tests
{
    [Collection("Game")]
    public class SoundTests
    {
        private readonly GameFixture fixture;
        private readonly PEGame game;

        public SoundTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        /// <summary>The sound system's playing instances of the named sound (its private voice list).</summary>
        private SoundEffectInstance[] Voices(string name)
        {
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            IList voices = (IList)typeof(PESoundSystem).GetField("voices", flags).GetValue(game.soundSystem);
            return voices.Cast<object>().Where(v => (string)v.GetType().GetField("Name").GetValue(v) == name)
                .Select(v => (SoundEffectInstance)v.GetType().GetField("Instance").GetValue(v)).ToArray();
        }

        private SoundEffectInstance Playing(string name)
        {
            SoundEffectInstance instance = Assert.Single(Voices(name));
            Assert.Equal(SoundState.Playing, instance.State);
            return instance;
        }

        [Fact]
        public void RequestsBeforeLoadingPlayAndAReRequestedMusicKeepsPlaying() => fixture.Run(() =>
        {
            // PEGame asks for the ambience, and the first frame change for the intro music, before the sounds are loaded.
            Playing("Ambient");
            SoundEffectInstance intro = Playing("Music_Intro");

            // Every frame change asks for the menu music again.
            game.guiManager.CurrentFrame = PEGUIManager.Frame.Options;
            game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
            Assert.Same(intro, Playing("Music_Intro"));

            // Another music replaces it.
            game.soundSystem.Play("Music_Ingame");
            Assert.Empty(Voices("Music_Intro"));
            Assert.True(intro.IsDisposed);
            Playing("Music_Ingame");
            game.soundSystem.Play("Music_Intro");
            Assert.Empty(Voices("Music_Ingame"));
            Playing("Music_Intro");
        });

        [Fact]
        public void VolumeSettingsAndMuteReachThePlayingSounds() => fixture.Run(() =>
        {
            PESettings.Audio saved = game.settings.audio;
            SoundEffectInstance music = Playing("Music_Intro"), ambient = Playing("Ambient");

            // As the options frame's accept does.
            game.settings.audio.mainVolume = 0.5f;
            game.settings.audio.musicVolume = 0.5f;
            game.settings.audio.backgroundVolume = 0.2f;
            game.settings.Apply();
            Assert.Equal(0.25f, music.Volume, 3);
            Assert.Equal(0.1f, ambient.Volume, 3);

            // As the playing frame's sound box does.
            game.soundSystem.IsMuted = true;
            Assert.Equal(0f, music.Volume);
            Assert.Equal(0f, ambient.Volume);
            game.soundSystem.IsMuted = false;
            Assert.Equal(0.25f, music.Volume, 3);

            // Initialize takes the saved volumes.
            game.settings.audio = saved;
            game.soundSystem.Initialize();
            Assert.Equal(saved.mainVolume * saved.musicVolume, music.Volume, 3);
            Assert.Equal(saved.mainVolume * saved.backgroundVolume, ambient.Volume, 3);
        });
    }
}
