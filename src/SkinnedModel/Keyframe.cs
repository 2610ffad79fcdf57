using System;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The local transform of one bone at one point in time of an animation clip.
    /// </summary>
    public class Keyframe
    {
        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a Keyframe.
        /// </summary>
        /// <param name="bone">The index of the animated bone.</param>
        /// <param name="time">The time of this keyframe from the start of the clip.</param>
        /// <param name="transform">The bone's transform relative to its parent.</param>
        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The index of the animated bone.
        /// </summary>
        public int Bone { get; private set; }

        /// <summary>
        /// The time of this keyframe from the start of the clip.
        /// </summary>
        public TimeSpan Time { get; private set; }

        /// <summary>
        /// The bone's transform relative to its parent.
        /// </summary>
        public Matrix Transform { get; private set; }
        #endregion
    }
}
