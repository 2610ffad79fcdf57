/*
 * Rebuilds a SkinningData from the binary content stream: one record per bone (bind pose, inverse
 * bind pose, parent index), then one per clip (name, duration, keyframes). The stream carries no
 * field tags, so the order of reads here must match the written layout.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SkinnedModel
{
    /// <summary>
    /// Reads the SkinningData written by SkinnedModelPipeline.SkinningDataWriter.
    /// </summary>
    public class SkinningDataReader : ContentTypeReader<SkinningData>
    {
        /// <summary>
        /// Reads the bones (bind pose, inverse bind pose, parent), then the clips with their keyframes.
        /// </summary>
        protected override SkinningData Read(ContentReader input, SkinningData existingInstance)
        {
            int boneCount = input.ReadInt32();
            List<Matrix> bindPose = new List<Matrix>(boneCount);
            List<Matrix> inverseBindPose = new List<Matrix>(boneCount);
            List<int> skeletonHierarchy = new List<int>(boneCount);
            // The three lists stay index-aligned, so entry i of each belongs to bone i.
            for (int i = 0; i < boneCount; i++)
            {
                bindPose.Add(input.ReadMatrix());
                inverseBindPose.Add(input.ReadMatrix());
                skeletonHierarchy.Add(input.ReadInt32());
            }

            int clipCount = input.ReadInt32();
            Dictionary<string, AnimationClip> animationClips = new Dictionary<string, AnimationClip>(clipCount);
            for (int i = 0; i < clipCount; i++)
            {
                string name = input.ReadString();
                // Durations and keyframe times are stored as 64-bit tick counts.
                TimeSpan duration = new TimeSpan(input.ReadInt64());
                int keyframeCount = input.ReadInt32();
                List<Keyframe> keyframes = new List<Keyframe>(keyframeCount);
                for (int k = 0; k < keyframeCount; k++)
                    keyframes.Add(new Keyframe(input.ReadInt32(), new TimeSpan(input.ReadInt64()), input.ReadMatrix()));
                // Dictionary.Add throws on a repeated clip name.
                animationClips.Add(name, new AnimationClip(duration, keyframes));
            }

            return new SkinningData(animationClips, bindPose, inverseBindPose, skeletonHierarchy);
        }
    }
}
