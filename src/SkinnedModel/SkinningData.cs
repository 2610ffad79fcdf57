using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The skeleton and the animation clips of a skinned model, stored in Model.Tag by the content pipeline.
    /// </summary>
    public class SkinningData
    {
        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a SkinningData.
        /// </summary>
        /// <param name="animationClips">The animation clips by name.</param>
        /// <param name="bindPose">The local transform of each bone in the bind pose.</param>
        /// <param name="inverseBindPose">The inverse of each bone's absolute bind pose transform.</param>
        /// <param name="skeletonHierarchy">The index of each bone's parent, -1 for a root bone.</param>
        public SkinningData(Dictionary<string, AnimationClip> animationClips, List<Matrix> bindPose,
            List<Matrix> inverseBindPose, List<int> skeletonHierarchy)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The animation clips by name.
        /// </summary>
        public Dictionary<string, AnimationClip> AnimationClips { get; private set; }

        /// <summary>
        /// The local transform of each bone in the bind pose; parents come before their children.
        /// </summary>
        public List<Matrix> BindPose { get; private set; }

        /// <summary>
        /// The inverse of each bone's absolute bind pose transform.
        /// </summary>
        public List<Matrix> InverseBindPose { get; private set; }

        /// <summary>
        /// The index of each bone's parent, -1 for a root bone.
        /// </summary>
        public List<int> SkeletonHierarchy { get; private set; }
        #endregion
    }
}
