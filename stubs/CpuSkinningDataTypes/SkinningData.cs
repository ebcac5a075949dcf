/*
 * Stand-in for the runtime half of the CpuSkinningDataTypes library (skinned models posed and
 * skinned on the CPU), which no registry serves. Only the members the game calls are here. A
 * SkinningData holds a skeleton (bind pose, inverse bind pose and each bone's parent, parents
 * first) and its animation clips by name; an AnimationPlayer plays one clip's keyframes in a loop
 * and gives the skin transform of every bone. The content it is read from is written by the
 * pipeline extension in stubs/ContentPipeline.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace CpuSkinningDataTypes
{
    /// <summary>
    /// One bone's parent-relative transform from Time on.
    /// </summary>
    public class Keyframe
    {
        public int Bone;
        public TimeSpan Time;
        public Matrix Transform;

        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }
    }

    /// <summary>
    /// Keyframes of every animated bone, sorted by time.
    /// </summary>
    public class AnimationClip
    {
        public TimeSpan Duration;
        public List<Keyframe> Keyframes;

        public AnimationClip(TimeSpan duration, List<Keyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes;
        }
    }

    public class SkinningData
    {
        public Dictionary<string, AnimationClip> AnimationClips;
        public List<Matrix> BindPose;
        public List<Matrix> InverseBindPose;
        public List<int> SkeletonHierarchy;

        public SkinningData(Dictionary<string, AnimationClip> animationClips, List<Matrix> bindPose,
            List<Matrix> inverseBindPose, List<int> skeletonHierarchy)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
        }
    }

    public class AnimationPlayer
    {
        SkinningData skinningData;
        AnimationClip currentClip;
        TimeSpan currentTime;
        int nextKeyframe;

        Matrix[] boneTransforms;
        Matrix[] worldTransforms;
        Matrix[] skinTransforms;

        public AnimationPlayer(SkinningData skinningData)
        {
            this.skinningData = skinningData;
            boneTransforms = new Matrix[skinningData.BindPose.Count];
            worldTransforms = new Matrix[boneTransforms.Length];
            skinTransforms = new Matrix[boneTransforms.Length];
        }

        public TimeSpan CurrentTime
        {
            get { return currentTime; }
        }

        /// <summary>
        /// Starts the clip from its beginning and poses the skeleton at time zero.
        /// </summary>
        public void StartClip(AnimationClip clip)
        {
            currentClip = clip;
            currentTime = TimeSpan.Zero;
            nextKeyframe = 0;
            skinningData.BindPose.CopyTo(boneTransforms, 0);
            Update(TimeSpan.Zero, false, Matrix.Identity);
        }

        /// <summary>
        /// Moves the clip on by time (or to time), looping past its end, and recomputes every
        /// bone's world and skin transform; rootTransform is applied to the top bone.
        /// </summary>
        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            if (relativeToCurrentTime)
            {
                time += currentTime;
            }

            if (currentClip.Duration > TimeSpan.Zero)
            {
                while (time >= currentClip.Duration)
                {
                    time -= currentClip.Duration;
                }
            }

            // Going back in time replays the keyframes from the bind pose.
            if (time < currentTime)
            {
                nextKeyframe = 0;
                skinningData.BindPose.CopyTo(boneTransforms, 0);
            }
            currentTime = time;

            List<Keyframe> keyframes = currentClip.Keyframes;
            while (nextKeyframe < keyframes.Count && keyframes[nextKeyframe].Time <= currentTime)
            {
                Keyframe keyframe = keyframes[nextKeyframe];
                boneTransforms[keyframe.Bone] = keyframe.Transform;
                nextKeyframe++;
            }

            for (int bone = 0; bone < boneTransforms.Length; bone++)
            {
                int parent = skinningData.SkeletonHierarchy[bone];
                Matrix parentTransform = parent < 0 ? rootTransform : worldTransforms[parent];
                worldTransforms[bone] = boneTransforms[bone] * parentTransform;
                skinTransforms[bone] = skinningData.InverseBindPose[bone] * worldTransforms[bone];
            }
        }

        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }
    }
}
