/*
 * Drives AnimationPlayer on a small synthetic skeleton so its clip rules can be checked with plain
 * numbers. NewPlayer builds the clips, Run advances a player in steps of 60 frames per second, and
 * BoneX reads the single bone's X. Because each clip moves the bone from X 0 to X 10, the tests
 * read X as a clock: a quarter of the way through a one-second clip, X should be 2.5.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkinnedModel;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// The AnimationPlayer rules that PEPenguin, PEStrandedFish, PEPlayableFloe, PEGull and PEWhale rely on.
    /// One root bone; each clip moves it along X from 0 to 10 over the clip's duration.
    /// </summary>
    public class SkinnedModelTests
    {
        /// <summary>
        /// 166667 ticks is 16.6667 ms, one frame at 60 frames per second.
        /// </summary>
        private static readonly TimeSpan Frame = TimeSpan.FromTicks(166667);

        private static AnimationPlayer NewPlayer()
        {
            Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
            foreach (var clip in new[] { ("Take 001", 3.0), ("Waiting V1", 1.0), ("Winken V1", 1.0), ("Zappeln V2", 1.0), ("Swim", 1.0), ("Fly", 1.0) })
            {
                TimeSpan duration = TimeSpan.FromSeconds(clip.Item2);
                clips.Add(clip.Item1, new AnimationClip(duration, new List<Keyframe> {
                    new Keyframe(0, TimeSpan.Zero, Matrix.Identity),
                    new Keyframe(0, duration, Matrix.CreateTranslation(10, 0, 0)) }));
            }
            return new AnimationPlayer(new SkinningData(clips, new List<Matrix> { Matrix.Identity },
                new List<Matrix> { Matrix.Identity }, new List<int> { -1 }));
        }

        private static void Run(AnimationPlayer player, double seconds)
        {
            // Rounding turns seconds into a whole frame count, so 0.25 s becomes 15 frames.
            for (int i = 0; i < Math.Round(seconds * 60); i++)
                player.Update(Frame, true, Matrix.Identity);
        }

        private static float BoneX(AnimationPlayer player)
        {
            return player.SkinTransforms[0].Translation.X;
        }

        [Fact]
        public void FinishedOneShotStaysCurrentAtItsEnd()
        {
            AnimationPlayer player = NewPlayer();
            player.PlayClip("Take 001", false);
            Assert.Equal(TimeSpan.Zero, player.CurrentClip.currentTime);
            Assert.True(player.IsPlaying());

            Run(player, 4);

            // A one-shot clip that ran past its end is held at its duration and stays current,
            // while IsPlaying reports it as finished.
            Assert.Equal(player.CurrentClip.animationClip.Duration, player.CurrentClip.currentTime);
            Assert.False(player.IsPlaying());
            Assert.False(player.IsPlaying(true));
            Assert.True(player.IsClipPlaying("Take 001"));
            Assert.Equal(1, player.PlayingClips);
            Assert.Equal(10, BoneX(player), 3);
        }

        [Fact]
        public void LoopingClipWrapsAndCountsOnlyWithIncludeLooping()
        {
            AnimationPlayer player = NewPlayer();
            player.PlayBlendToClip("Waiting V1", 0.4f, true, 0.1f);
            Run(player, 3);

            Assert.False(player.IsPlaying());
            Assert.True(player.IsPlaying(true));
            // Three seconds at the 0.4 rate give 1.2 s of clip time, which wraps past the 1 s clip
            // to 0.2.
            Assert.Equal(0.2, player.CurrentClip.currentTime.TotalSeconds, 2);
        }

        [Fact]
        public void BlendToOneShotIsPlayingAtOnceAndEndsAfterBlendTime()
        {
            AnimationPlayer player = NewPlayer();
            player.PlayClip("Waiting V1", true);
            Run(player, 0.5);
            player.PlayBlendToClip("Winken V1", false, 0.5f);

            Assert.True(player.IsPlaying());
            Assert.True(player.IsClipPlaying("Winken V1"));
            Assert.True(player.IsClipPlaying(new[] { "Wave", "Winken V1" }));
            // During a blend only the target clip counts as playing by name, though both clips are
            // still counted in PlayingClips.
            Assert.False(player.IsClipPlaying("Waiting V1"));
            Assert.Equal(2, player.PlayingClips);

            Run(player, 0.25);
            Assert.Equal(2, player.PlayingClips);
            // After 0.25 s the looping clip is at 0.75 s (X 7.5) and the new one at 0.25 s (X
            // 2.5). Halfway through the 0.5 s blend they weigh equally, which gives 5.
            Assert.Equal((7.5f + 2.5f) / 2, BoneX(player), 1);

            Run(player, 0.3);
            Assert.Equal(1, player.PlayingClips);
            // At 0.55 s the blend is over, so only the one-shot remains, at X 5.5.
            Assert.Equal(5.5f, BoneX(player), 1);
        }

        [Fact]
        public void StrandedFishFidgetEndsThenStopAllClipsEmptiesThePlayer()
        {
            AnimationPlayer player = NewPlayer();
            player.PlayClip("Zappeln V2", 2.0f, false);
            Run(player, 0.25);
            Assert.Equal(0.5, player.CurrentClip.currentTime.TotalSeconds, 2);

            // At double speed the extra 0.3 s would carry the clip to 1.1 s, past its 1 s end, so
            // it finishes yet stays the one loaded clip.
            Run(player, 0.3);
            Assert.Equal(1, player.PlayingClips);
            Assert.False(player.IsPlaying(false));

            player.StopAllClips();
            Assert.Equal(0, player.PlayingClips);
            Assert.Null(player.CurrentClip);
            Assert.False(player.IsPlaying(true));
        }

        [Fact]
        public void PlayingSpeedBelongsToOnePlayer()
        {
            AnimationPlayer slow = NewPlayer(), normal = NewPlayer();
            slow.PlayClip("Swim", true);
            normal.PlayClip("Swim", true);
            // Changing playingSpeed through GetClip affects only this player's clip, as the other
            // player's time shows.
            slow.GetClip("Swim").playingSpeed *= 0.5f;
            Run(slow, 0.5);
            Run(normal, 0.5);

            Assert.Equal(0.25, slow.CurrentClip.currentTime.TotalSeconds, 2);
            Assert.Equal(0.5, normal.CurrentClip.currentTime.TotalSeconds, 2);
            Assert.Null(slow.GetClip("Fly"));
        }

        [Fact]
        public void SkinTransformsCarryTheRootTransform()
        {
            AnimationPlayer player = NewPlayer();
            player.PlayClip("Winken V1", false);
            // Half of a 1 s clip puts the bone at X 5, and the root transform adds 100 along Y.
            player.Update(TimeSpan.FromSeconds(0.5), true, Matrix.CreateTranslation(0, 100, 0));

            Assert.Equal(new Vector3(5, 100, 0), player.SkinTransforms[0].Translation);
        }
    }
}
