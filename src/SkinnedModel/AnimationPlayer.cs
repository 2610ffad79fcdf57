using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// Plays the animation clips of one skinned model instance and computes its skin transforms.
    /// Clips are kept oldest first: the last one is the current clip, and each later clip fades in
    /// over the pose of the clips before it until it has fully replaced them.
    /// </summary>
    public class AnimationPlayer
    {
        #region FIELDS
        private SkinningData skinningData;

        private List<AnimationClipState> clips = new List<AnimationClipState>();   //the active clips, oldest first

        private Matrix[] boneTransforms;            //the blended local transform of each bone
        private Matrix[] sampledTransforms;         //the local transforms of one sampled clip
        private Matrix[] worldTransforms;           //the absolute transform of each bone
        private Matrix[] skinTransforms;            //the transforms handed to the shader

        private Keyframe[] previousKeyframes;       //per bone: the last keyframe at or before the sample time
        private Keyframe[] nextKeyframes;           //per bone: the first keyframe after the sample time
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs an AnimationPlayer.
        /// </summary>
        /// <param name="skinningData">The skeleton and the clips of the model.</param>
        public AnimationPlayer(SkinningData skinningData)
        {
            this.skinningData = skinningData;

            int boneCount = skinningData.BindPose.Count;
            boneTransforms = new Matrix[boneCount];
            sampledTransforms = new Matrix[boneCount];
            worldTransforms = new Matrix[boneCount];
            skinTransforms = new Matrix[boneCount];
            previousKeyframes = new Keyframe[boneCount];
            nextKeyframes = new Keyframe[boneCount];

            for (int i = 0; i < boneCount; i++)
                skinTransforms[i] = Matrix.Identity;
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Stops all clips and starts the given one at once.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        /// <param name="loop">If the clip starts over at its end.</param>
        public void PlayClip(string clipName, bool loop)
        {
            PlayClip(clipName, 1.0f, loop);
        }

        /// <summary>
        /// Stops all clips and starts the given one at once.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        /// <param name="playingSpeed">The multiplier of the elapsed time.</param>
        /// <param name="loop">If the clip starts over at its end.</param>
        public void PlayClip(string clipName, float playingSpeed, bool loop)
        {
            clips.Clear();
            PlayBlendToClip(clipName, playingSpeed, loop, 0);
        }

        /// <summary>
        /// Starts the given clip and cross-fades to it from the clips playing now.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        /// <param name="loop">If the clip starts over at its end.</param>
        /// <param name="blendTime">The length of the cross-fade in seconds.</param>
        public void PlayBlendToClip(string clipName, bool loop, float blendTime)
        {
            PlayBlendToClip(clipName, 1.0f, loop, blendTime);
        }

        /// <summary>
        /// Starts the given clip and cross-fades to it from the clips playing now.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        /// <param name="playingSpeed">The multiplier of the elapsed time.</param>
        /// <param name="loop">If the clip starts over at its end.</param>
        /// <param name="blendTime">The length of the cross-fade in seconds.</param>
        public void PlayBlendToClip(string clipName, float playingSpeed, bool loop, float blendTime)
        {
            clips.Add(new AnimationClipState(clipName, skinningData.AnimationClips[clipName], playingSpeed, loop,
                TimeSpan.FromSeconds(blendTime)));
        }

        /// <summary>
        /// Stops all clips; the model is left in its bind pose.
        /// </summary>
        public void StopAllClips()
        {
            clips.Clear();
        }

        /// <summary>
        /// True if the current clip has the given name, also after a non-looping clip has ended.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        public bool IsClipPlaying(string clipName)
        {
            return CurrentClip != null && CurrentClip.name == clipName;
        }

        /// <summary>
        /// True if the current clip has one of the given names.
        /// </summary>
        /// <param name="clipNames">The names of the clips.</param>
        public bool IsClipPlaying(string[] clipNames)
        {
            return CurrentClip != null && Array.IndexOf(clipNames, CurrentClip.name) >= 0;
        }

        /// <summary>
        /// True while a non-looping clip has not reached its end.
        /// </summary>
        public bool IsPlaying()
        {
            return IsPlaying(false);
        }

        /// <summary>
        /// True while a non-looping clip has not reached its end, or a looping clip is active if
        /// includeLooping is set.
        /// </summary>
        /// <param name="includeLooping">If looping clips count as playing.</param>
        public bool IsPlaying(bool includeLooping)
        {
            foreach (AnimationClipState clip in clips)
                if (clip.loop ? includeLooping : clip.currentTime < clip.animationClip.Duration)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the newest active clip of the given name, or null.
        /// </summary>
        /// <param name="clipName">The name of the clip.</param>
        public AnimationClipState GetClip(string clipName)
        {
            for (int i = clips.Count - 1; i >= 0; i--)
                if (clips[i].name == clipName)
                    return clips[i];

            return null;
        }

        /// <summary>
        /// Advances the clips and the cross-fades and computes the skin transforms.
        /// </summary>
        /// <param name="time">The elapsed time, or the new clip position if relativeToCurrentTime is false.</param>
        /// <param name="relativeToCurrentTime">If time is added to the clips' current positions.</param>
        /// <param name="rootTransform">The transform of the whole skeleton (the model's world matrix).</param>
        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            foreach (AnimationClipState clip in clips)
                clip.Update(time, relativeToCurrentTime);

            // A clip that has fully faded in replaces all clips before it.
            for (int i = clips.Count - 1; i > 0; i--)
            {
                if (clips[i].BlendWeight >= 1.0f)
                {
                    clips.RemoveRange(0, i);
                    break;
                }
            }

            if (clips.Count == 0)
                skinningData.BindPose.CopyTo(boneTransforms, 0);
            else
                SampleClip(clips[0], boneTransforms);

            for (int i = 1; i < clips.Count; i++)
            {
                SampleClip(clips[i], sampledTransforms);
                float weight = clips[i].BlendWeight;
                for (int bone = 0; bone < boneTransforms.Length; bone++)
                    boneTransforms[bone] = Interpolate(boneTransforms[bone], sampledTransforms[bone], weight);
            }

            for (int bone = 0; bone < boneTransforms.Length; bone++)
            {
                int parent = skinningData.SkeletonHierarchy[bone];
                worldTransforms[bone] = boneTransforms[bone] * (parent < 0 ? rootTransform : worldTransforms[parent]);
                skinTransforms[bone] = skinningData.InverseBindPose[bone] * worldTransforms[bone];
            }
        }

        /// <summary>
        /// Writes the local bone transforms of a clip at its current time, interpolated between the
        /// keyframes around it. Bones the clip does not animate keep their bind pose.
        /// </summary>
        /// <param name="clip">The clip to sample.</param>
        /// <param name="transforms">Receives one transform per bone.</param>
        private void SampleClip(AnimationClipState clip, Matrix[] transforms)
        {
            skinningData.BindPose.CopyTo(transforms, 0);
            Array.Clear(previousKeyframes, 0, previousKeyframes.Length);
            Array.Clear(nextKeyframes, 0, nextKeyframes.Length);

            foreach (Keyframe keyframe in clip.animationClip.Keyframes)
            {
                if (keyframe.Time <= clip.currentTime)
                    previousKeyframes[keyframe.Bone] = keyframe;
                else if (nextKeyframes[keyframe.Bone] == null)
                    nextKeyframes[keyframe.Bone] = keyframe;
            }

            for (int bone = 0; bone < transforms.Length; bone++)
            {
                Keyframe previous = previousKeyframes[bone], next = nextKeyframes[bone];
                if (previous == null && next == null)
                    continue;

                if (previous == null || next == null)
                    transforms[bone] = (previous ?? next).Transform;
                else
                    transforms[bone] = Interpolate(previous.Transform, next.Transform,
                        (float)((clip.currentTime - previous.Time).Ticks / (double)(next.Time - previous.Time).Ticks));
            }
        }

        /// <summary>
        /// Interpolates two bone transforms by scale, rotation and translation.
        /// </summary>
        private static Matrix Interpolate(Matrix from, Matrix to, float amount)
        {
            Vector3 fromScale, toScale, fromTranslation, toTranslation;
            Quaternion fromRotation, toRotation;
            from.Decompose(out fromScale, out fromRotation, out fromTranslation);
            to.Decompose(out toScale, out toRotation, out toTranslation);

            return Matrix.CreateScale(Vector3.Lerp(fromScale, toScale, amount)) *
                Matrix.CreateFromQuaternion(Quaternion.Slerp(fromRotation, toRotation, amount)) *
                Matrix.CreateTranslation(Vector3.Lerp(fromTranslation, toTranslation, amount));
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The number of active clips: 0 after StopAllClips, 1 when no cross-fade is running.
        /// A non-looping clip that has ended still counts.
        /// </summary>
        public int PlayingClips
        {
            get { return clips.Count; }
        }

        /// <summary>
        /// The newest clip (the target of a running cross-fade), or null if no clip is active.
        /// </summary>
        public AnimationClipState CurrentClip
        {
            get { return clips.Count == 0 ? null : clips[clips.Count - 1]; }
        }

        /// <summary>
        /// The skin transform of each bone from the last Update, including the root transform.
        /// </summary>
        public Matrix[] SkinTransforms
        {
            get { return skinTransforms; }
        }
        #endregion
    }
}
