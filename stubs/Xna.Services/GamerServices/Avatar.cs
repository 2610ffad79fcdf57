// Stand-in for XNA's avatar types (AvatarDescription, AvatarBodyType, AvatarRenderer,
// AvatarAnimation, AvatarAnimationPreset, AvatarExpression; not in MonoGame): descriptions are
// bytes that travel over the network, and the renderer draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarBodyType
    {
        Female = 0,
        Male = 1
    }

    public enum AvatarAnimationPreset
    {
        Stand0, Stand1, Stand2, Stand3, Stand4, Stand5, Stand6, Stand7,
        Celebrate, Clap,
        MaleIdleLookAround, MaleIdleCheckHand, MaleIdleStretch, MaleIdleShiftWeight,
        MaleAngry, MaleConfused, MaleLaugh, MaleCry, MaleSurprised, MaleYawn,
        FemaleIdleFixShoe, FemaleIdleLookAround, FemaleIdleCheckNails, FemaleIdleShiftWeight,
        FemaleAngry, FemaleConfused, FemaleLaugh, FemaleCry, FemaleShocked, FemaleYawn
    }

    public struct AvatarExpression
    {
    }

    /// <summary>
    /// An avatar as bytes; the first byte's lowest bit is the body type.
    /// </summary>
    public class AvatarDescription
    {
        private const int Size = 1021;

        public AvatarDescription(byte[] data)
        {
            Description = data;
        }

        public byte[] Description { get; private set; }

        public bool IsValid
        {
            get { return Description != null && Description.Length == Size; }
        }

        public AvatarBodyType BodyType
        {
            get { return (AvatarBodyType)(Description[0] & 1); }
        }

        public static AvatarDescription CreateRandom()
        {
            byte[] data = new byte[Size];
            Random.Shared.NextBytes(data);
            return new AvatarDescription(data);
        }

        /// <summary>
        /// A gamer's avatar is a random one.
        /// </summary>
        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object state)
        {
            return AsyncCall.Begin(CreateRandom, callback, state);
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            return AsyncCall.End<AvatarDescription>(result);
        }
    }

    public class AvatarRenderer : IDisposable
    {
        public AvatarRenderer(AvatarDescription avatarDescription, bool useLoadingEffect)
        {
        }

        public Vector3 AmbientLightColor { get; set; }
        public Vector3 LightColor { get; set; }
        public Vector3 LightDirection { get; set; }
        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public bool IsDisposed { get; private set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression)
        {
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>
    /// A clip of fixed length whose skeleton stays in the bind pose.
    /// </summary>
    public class AvatarAnimation : IDisposable
    {
        private static readonly ReadOnlyCollection<Matrix> bindPose = Enumerable.Repeat(Matrix.Identity, 71).ToList().AsReadOnly();

        public AvatarAnimation(AvatarAnimationPreset animationPreset)
        {
        }

        public TimeSpan Length
        {
            get { return TimeSpan.FromSeconds(3); }
        }

        public TimeSpan CurrentPosition { get; private set; }

        public ReadOnlyCollection<Matrix> BoneTransforms
        {
            get { return bindPose; }
        }

        public AvatarExpression Expression
        {
            get { return new AvatarExpression(); }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Advances the position; a looping clip wraps around, any other stops at its end.
        /// </summary>
        public void Update(TimeSpan elapsedAnimationTime, bool loop)
        {
            TimeSpan position = CurrentPosition + elapsedAnimationTime;
            if (loop)
                CurrentPosition = TimeSpan.FromTicks(position.Ticks % Length.Ticks);
            else
                CurrentPosition = position < Length ? position : Length;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
