using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace SkinnedModelPipeline
{
    /// <summary>
    /// Build-time form of SkinnedModel.SkinningData.
    /// </summary>
    public class SkinningDataContent
    {
        public List<Matrix> BindPose = new List<Matrix>();
        public List<Matrix> InverseBindPose = new List<Matrix>();
        public List<int> SkeletonHierarchy = new List<int>();
        public Dictionary<string, AnimationClipContent> AnimationClips = new Dictionary<string, AnimationClipContent>();
    }

    /// <summary>
    /// Build-time form of SkinnedModel.AnimationClip.
    /// </summary>
    public class AnimationClipContent
    {
        public TimeSpan Duration;
        public List<KeyframeContent> Keyframes = new List<KeyframeContent>();
    }

    /// <summary>
    /// Build-time form of SkinnedModel.Keyframe.
    /// </summary>
    public class KeyframeContent
    {
        public int Bone;
        public TimeSpan Time;
        public Matrix Transform;
    }

    /// <summary>
    /// Writes SkinningDataContent in the layout that SkinnedModel.SkinningDataReader reads.
    /// </summary>
    [ContentTypeWriter]
    public class SkinningDataWriter : ContentTypeWriter<SkinningDataContent>
    {
        /// <summary>
        /// Writes the bones (bind pose, inverse bind pose, parent), then the clips with their keyframes.
        /// </summary>
        protected override void Write(ContentWriter output, SkinningDataContent value)
        {
            output.Write(value.BindPose.Count);
            for (int i = 0; i < value.BindPose.Count; i++)
            {
                output.Write(value.BindPose[i]);
                output.Write(value.InverseBindPose[i]);
                output.Write(value.SkeletonHierarchy[i]);
            }

            output.Write(value.AnimationClips.Count);
            foreach (KeyValuePair<string, AnimationClipContent> clip in value.AnimationClips)
            {
                output.Write(clip.Key);
                output.Write(clip.Value.Duration.Ticks);
                output.Write(clip.Value.Keyframes.Count);
                foreach (KeyframeContent keyframe in clip.Value.Keyframes)
                {
                    output.Write(keyframe.Bone);
                    output.Write(keyframe.Time.Ticks);
                    output.Write(keyframe.Transform);
                }
            }
        }

        /// <summary>
        /// The runtime reader in the game assembly.
        /// </summary>
        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "SkinnedModel.SkinningDataReader, Packeis";
        }

        /// <summary>
        /// The runtime type in the game assembly.
        /// </summary>
        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "SkinnedModel.SkinningData, Packeis";
        }
    }
}
