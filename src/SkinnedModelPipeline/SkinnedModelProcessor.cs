using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace SkinnedModelPipeline
{
    /// <summary>
    /// Builds a skinned model like PEModelProcessor and stores its skeleton and animation clips
    /// in Model.Tag (read at run time as SkinnedModel.SkinningData).
    /// </summary>
    [ContentProcessor(DisplayName = "Packeis Skinned Model")]
    public class SkinnedModelProcessor : PEModelProcessor
    {
        /// <summary>
        /// Processes the model, then reads the skeleton and the clips of its root bone.
        /// </summary>
        public override ModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            // The base class applies the Scale and Rotation parameters to the whole scene, bones and
            // animations included, so the skeleton is read afterwards.
            ModelContent model = base.Process(input, context);

            BoneContent skeleton = MeshHelper.FindSkeleton(input);
            if (skeleton == null)
                throw new InvalidContentException("The model has no skeleton.", input.Identity);

            // The flattened order is the order of the vertices' blend indices.
            IList<BoneContent> bones = MeshHelper.FlattenSkeleton(skeleton);
            Dictionary<string, int> boneIndices = new Dictionary<string, int>();
            SkinningDataContent skinningData = new SkinningDataContent();
            foreach (BoneContent bone in bones)
            {
                boneIndices.Add(bone.Name, boneIndices.Count);
                skinningData.BindPose.Add(bone.Transform);
                skinningData.InverseBindPose.Add(Matrix.Invert(bone.AbsoluteTransform));
                skinningData.SkeletonHierarchy.Add(bones.IndexOf(bone.Parent as BoneContent));
            }

            foreach (KeyValuePair<string, AnimationContent> animation in skeleton.Animations)
            {
                AnimationClipContent clip = new AnimationClipContent { Duration = animation.Value.Duration };
                foreach (KeyValuePair<string, AnimationChannel> channel in animation.Value.Channels)
                {
                    int bone;
                    if (!boneIndices.TryGetValue(channel.Key, out bone))
                        throw new InvalidContentException("Clip \"" + animation.Key + "\" animates \"" + channel.Key +
                            "\", which is not a bone.", input.Identity);

                    foreach (AnimationKeyframe keyframe in channel.Value)
                        clip.Keyframes.Add(new KeyframeContent { Bone = bone, Time = keyframe.Time, Transform = keyframe.Transform });
                }

                clip.Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
                skinningData.AnimationClips.Add(animation.Key, clip);
            }

            model.Tag = skinningData;
            return model;
        }
    }
}
