using System;
using System.Collections.Generic;

namespace SkinnedModel
{
    /// <summary>
    /// One named animation of a skinned model: its length and its keyframes.
    /// </summary>
    public class AnimationClip
    {
        #region CONSTRUCTORS
        /// <summary>
        /// Constructs an AnimationClip.
        /// </summary>
        /// <param name="duration">The length of the clip.</param>
        /// <param name="keyframes">The keyframes of all bones, sorted by time.</param>
        public AnimationClip(TimeSpan duration, List<Keyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes;
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The length of the clip.
        /// </summary>
        public TimeSpan Duration { get; private set; }

        /// <summary>
        /// The keyframes of all bones, sorted by time.
        /// </summary>
        public List<Keyframe> Keyframes { get; private set; }
        #endregion
    }
}
