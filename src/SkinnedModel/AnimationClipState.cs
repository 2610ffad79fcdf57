using System;

namespace SkinnedModel
{
    /// <summary>
    /// One clip as an AnimationPlayer plays it: its own time, speed, looping and blend-in.
    /// </summary>
    public class AnimationClipState
    {
        #region FIELDS
        public TimeSpan currentTime;                //the position in the clip, 0..Duration
        public AnimationClip animationClip;         //the clip being played
        public float playingSpeed;                  //the multiplier of the elapsed time

        internal readonly string name;              //the clip's name in the SkinningData
        internal readonly bool loop;                //if the clip starts over at its end
        internal readonly TimeSpan blendTime;       //how long this clip takes to fade in over the clips before it
        internal TimeSpan blendedTime;              //how long it has been fading in
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs an AnimationClipState at the start of its clip.
        /// </summary>
        /// <param name="name">The clip's name.</param>
        /// <param name="animationClip">The clip to play.</param>
        /// <param name="playingSpeed">The multiplier of the elapsed time.</param>
        /// <param name="loop">If the clip starts over at its end.</param>
        /// <param name="blendTime">How long the clip takes to fade in.</param>
        internal AnimationClipState(string name, AnimationClip animationClip, float playingSpeed, bool loop, TimeSpan blendTime)
        {
            this.name = name;
            this.animationClip = animationClip;
            this.playingSpeed = playingSpeed;
            this.loop = loop;
            this.blendTime = blendTime;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Advances the clip and its blend-in. A looping clip wraps around; any other clip stops at its end.
        /// </summary>
        /// <param name="time">The elapsed time, or the new clip position if relativeToCurrentTime is false.</param>
        /// <param name="relativeToCurrentTime">If time is added to the current position.</param>
        internal void Update(TimeSpan time, bool relativeToCurrentTime)
        {
            if (relativeToCurrentTime)
            {
                blendedTime += time;
                time = currentTime + TimeSpan.FromTicks((long)(time.Ticks * playingSpeed));
            }

            TimeSpan duration = animationClip.Duration;
            if (loop && duration > TimeSpan.Zero)
                currentTime = TimeSpan.FromTicks(time.Ticks % duration.Ticks);
            else
                currentTime = time < duration ? time : duration;
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// How far the clip has faded in over the clips before it, 0..1.
        /// </summary>
        internal float BlendWeight
        {
            get { return blendedTime >= blendTime ? 1.0f : (float)(blendedTime.Ticks / (double)blendTime.Ticks); }
        }
        #endregion
    }
}
