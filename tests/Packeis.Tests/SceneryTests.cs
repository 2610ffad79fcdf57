/*
 * Checks two pieces of scenery in the running game shared through the "Game" collection's fixture:
 * that swimming animals dive and speed up gradually, and that the water's reflection camera
 * mirrors the main camera. The imported GameFixture helper Field reaches private fields, so the
 * tests can set up and read state that has no public access. Each check runs through the fixture.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Packeis;
using Xunit;
using static Packeis.Tests.GameFixture;

namespace Packeis.Tests
{
    /// <summary>
    /// The scenery around the board: the animals under water and the water's reflection.
    /// </summary>
    [Collection("Game")]
    public class SceneryTests
    {
        private readonly GameFixture fixture;
        private readonly PEGame game;

        public SceneryTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        [Fact]
        public void FishAndWhalesDiveWithTheirPitchAndEaseToTheirSpeed() => fixture.Run(() =>
        {
            foreach (PEModel animal in new PEModel[] { new PESwimmingFish(game), new PEWhale(game) })
            {
                // Inside their area, nose down at a reached pitch, from a standstill.
                animal.LoadContent(game.Content);
                animal.Position = new Vector3(0, -100, 0);
                animal.Rotation = new Vector3(-0.5f, 0, 0);
                // Setting nextRotation to the current rotation means the pitch has already been
                // reached, so only the speed is left to change during the update.
                Field(animal, "nextRotation").SetValue(animal, animal.Rotation);
                Field(animal, "movingSpeed").SetValue(animal, 0f);

                // One 30 ms step. The expected speed lies strictly above zero and at most the
                // target nextMovingSpeed, so the animal neither stays still nor jumps straight
                // past its goal.
                animal.Update(new GameTime(TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(30)));

                float speed = (float)Field(animal, "movingSpeed").GetValue(animal);
                Assert.InRange(speed, 0.01f, (float)Field(animal, "nextMovingSpeed").GetValue(animal));
                Assert.True(animal.Position.Y < -100 - speed, animal.GetType().Name + " stayed at " + animal.Position.Y);
            }
        });

        [Fact]
        public void TheReflectionCameraIsTheCameraMirroredInTheWater()
        {
            Assert.True(fixture.Run(() => game.settings.video.waterReflections));
            int frames = 0;
            fixture.WaitUntil(() => ++frames > 3, 30);
            fixture.Run(() =>
            {
                Effect effect = (Effect)Field(game.water, "effect").GetValue(game.water);
                Matrix camera = effect.Parameters["ViewProjection"].GetValueMatrix();
                Matrix mirrored = effect.Parameters["ReflectionViewProjection"].GetValueMatrix();
                // A point on the water (height -5) is its own mirror image: both cameras see it
                // at the same depth and height.
                foreach (Vector3 point in new[] { new Vector3(0, -5, 0), new Vector3(300, -5, -200) })
                {
                    // W is the depth each camera sees and Y / W the projected height. Both must
                    // match for a point lying on the mirror plane.
                    Vector4 seen = Vector4.Transform(point, camera), reflected = Vector4.Transform(point, mirrored);
                    Assert.Equal(seen.W, reflected.W, 0.01f);
                    Assert.Equal(seen.Y / seen.W, reflected.Y / reflected.W, 0.001f);
                }
            });
        }
    }
}
