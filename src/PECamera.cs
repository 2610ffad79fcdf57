using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Packeis {
    /// <summary>
    /// 3D camera with popular sights.
    /// </summary>
    public class PECamera : PEBase {
        #region PECameraSight enumeration
        /// <summary>
        /// Application cameras.
        /// </summary>
        public enum CameraSight {
            Static,
            Overview,
            Orthogonal,
            MainMenu,
            CommonMenu,
            Question,
            LeftOverviewChase,
            MiddleOverviewChase,
            RightOverviewChase,
            LeftWalkToChase,
            RightWalkToChase,
            PenguinChase
        }
        #endregion

        #region Fields
        public const float FarPlaneDistance = 11000f;

        /// <summary>
        /// Vertical field of view (in radians).
        /// </summary>
        private float cameraFieldOfView;
        /// <summary>
        /// Transformation of the point coordinates into the camera view space.
        /// </summary>
        private Matrix projectionMatrix;
        /// <summary>
        /// Transformation of the camera view space into the projection viewport.
        /// </summary>
        private Matrix viewMatrix;
        /// <summary>
        /// Combined camera transformation.
        /// </summary>
        private Matrix viewProjectionMatrix;
        /// <summary>
        /// Orientation of the camera as a decomposed matrix.
        /// </summary>
        private Matrix cameraOrientation = Matrix.Identity;

        private PEPenguin chasePenguin;
        /// <summary>
        /// Present camera sight.
        /// </summary>
        private CameraSight sight = CameraSight.Orthogonal;
        /// <summary>
        /// Overview camera distance scale.
        /// </summary>
        private float overviewDistanceScale;

        /// <summary>
        /// Time elapsed since last camera animation.
        /// </summary>
        private TimeSpan animationTime = new TimeSpan();
        /// <summary>
        /// Position of the camera when blending from previous state.
        /// </summary>
        private Vector3 blendFromPosition;
        /// <summary>
        /// Position of the camera when blending to next state.
        /// </summary>
        private Vector3 blendToPosition;
        /// <summary>
        /// Direction of the camera when blending from previous state.
        /// </summary>
        private Vector3 blendFromDirection;
        /// <summary>
        /// Direction of the camera when blending to next state.
        /// </summary>
        private Vector3 blendToDirection;
        /// <summary>
        /// Vertical field of view when blending from previous state.
        /// </summary>
        private float blendFromFieldOfView;
        /// <summary>
        /// Vertical field of view when blending to next state.
        /// </summary>
        private float blendToFieldOfView;
        /// <summary>
        /// Blending mixing coefficient.
        /// </summary>
        private float blendStatus;
        /// <summary>
        /// Displacement of the view direction from collected input devices.
        /// </summary>
        private Vector2 viewDisplacement;
        #endregion

        #region PECamera constructor
        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="game">A base game the component will be associated with.</param>
        public PECamera(PEGame game)
            : base(game) {
            // The start state is only the origin of the first blend toward the initial Orthogonal
            // sight.
            Position = new Vector3(0f, 50f, 1000f);
            Direction = Vector3.Forward;
            FieldOfView = MathHelper.PiOver4;
            OverviewDistanceScale = 1f;
            SetSight();
        } 
        #endregion

        #region Update
        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        /// <param name="gameTime">Snapshot of the game timing state.</param>
        public void Update(GameTime gameTime) {
            UpdateSight(gameTime.ElapsedGameTime);

            // The aspect ratio is taken from the current viewport every frame, so resizing needs
            // no extra handling. The near plane is 1 and the far plane is FarPlaneDistance.
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(cameraFieldOfView,
                (float) game.GraphicsDevice.Viewport.Width / (float) game.GraphicsDevice.Viewport.Height, 1f, FarPlaneDistance);
            viewMatrix = Matrix.CreateLookAt(cameraOrientation.Translation,
                cameraOrientation.Translation + cameraOrientation.Forward, cameraOrientation.Up);
            viewProjectionMatrix = viewMatrix * projectionMatrix;
        } 
        #endregion

        #region SetRandomCamera
        /// <summary>
        /// Sets the camera view according to the game state, counted steps and random factors.
        /// </summary>
        /// <param name="walkDistance">Number of steps walked between pack ice floes.</param>
        public void SetRandomCamera(ushort walkDistance) {
            // No flight never chases. It shows the turning player's favourite standard
            // view.
            if (game.settings.general.cameraFlight == PESettings.General.CameraFlight.None) {
                if (game.playerManager.TurningPlayer.FavoriteView == PESettings.General.StandardView.Orthogonal) {
                    Sight = CameraSight.Orthogonal;
                } else {
                    Sight = CameraSight.Overview;
                }
            } else if (walkDistance <= 1) {
                if (game.playerManager.TurningPlayer.FavoriteView == PESettings.General.StandardView.Orthogonal) {
                    Sight = CameraSight.Orthogonal;
                } else {
                    switch (game.randomizer.Next(2)) {
                        case 0: Sight = CameraSight.Overview; break;
                        case 1: Sight = CameraSight.MiddleOverviewChase; break;
                    }
                }
            } else if (walkDistance <= 3 || game.settings.general.cameraFlight == PESettings.General.CameraFlight.Distant) {
                switch (game.randomizer.Next(3)) {
                    case 0: Sight = CameraSight.LeftOverviewChase; break;
                    case 1: Sight = CameraSight.MiddleOverviewChase; break;
                    case 2: Sight = CameraSight.RightOverviewChase; break;
                }
            } else {
                // Only longer walks under the remaining flight setting use the close chases that
                // follow the penguin's walk.
                switch (game.randomizer.Next(3)) {
                    case 0: Sight = CameraSight.LeftWalkToChase; break;
                    case 1: Sight = CameraSight.RightWalkToChase; break;
                    case 2: Sight = CameraSight.PenguinChase; break;
                }
            }
        } 
        #endregion

        #region SetSight
        /// <summary>
        /// Recalculates camera parameters according to the recently adjusted camera sight criterion.
        /// </summary>
        private void SetSight() {
            // A chase sight whose penguin is missing, hidden or lacks a target floe is switched to
            // Overview here, before any chase branch below reads the penguin.
            CheckReferences();

            //Preparing camera blending
            blendFromPosition = Position;
            blendFromDirection = Direction;
            blendFromFieldOfView = FieldOfView;
            blendStatus = 0f;

            Vector3 temp = new Vector3();

            // The three overview chases and PenguinChase set no direction here, and PenguinChase
            // sets no position either. UpdateSight fills these in every frame from the penguin's
            // current place.
            switch (sight) {
                case CameraSight.Static:
                case CameraSight.Overview:
                    blendToPosition = new Vector3(7f, 580f, 520f);
                    blendToDirection = new Vector3(7f, 0f, -10f) - blendToPosition;
                    blendToFieldOfView = MathHelper.PiOver4;

                    // At scale 1 this adds nothing. At scale 2 the camera backs off by 1.07 times
                    // the look vector and also moves 350 units forward, so the floes stay framed
                    // while the view widens.
                    blendToPosition += blendToDirection * -(overviewDistanceScale - 1f) * 1.07f +
                        Vector3.Forward * 350f * (overviewDistanceScale - 1f);
                    break;

                case CameraSight.Orthogonal:
                    blendToPosition = new Vector3(0f, 900f, 200f);
                    blendToDirection = new Vector3(0f, 50f, -50f) - blendToPosition;
                    blendToFieldOfView = MathHelper.PiOver4;

                    // Same rule as Overview, but it backs off by exactly one look vector.
                    blendToPosition += blendToDirection * -(overviewDistanceScale - 1f) +
                        Vector3.Forward * 350f * (overviewDistanceScale - 1f);
                    break;

                case CameraSight.MainMenu:
                    blendToPosition = new Vector3(0f, 550f, 590f);
                    blendToDirection = new Vector3(-30f, 0f, 150f) - blendToPosition;
                    blendToFieldOfView = MathHelper.PiOver4;
                    break;

                case CameraSight.CommonMenu:
                    blendToPosition = new Vector3(0f, 630f, 500f);
                    blendToDirection = new Vector3(0f, 50f, 130f) - blendToPosition;
                    blendToFieldOfView = MathHelper.PiOver4;
                    break;

                case CameraSight.Question:
                    blendToPosition = new Vector3(160f, 470f, 910f);
                    blendToDirection = new Vector3(500f, 0f, 910f) - blendToPosition;
                    blendToFieldOfView = MathHelper.PiOver4;
                    break;

                case CameraSight.LeftOverviewChase:
                    blendToPosition = new Vector3(-250f, 350f, 600f);
                    blendToFieldOfView = MathHelper.ToRadians(35f);
                    break;

                case CameraSight.MiddleOverviewChase:
                    blendToPosition = new Vector3(0f, 350f, 600f);
                    blendToFieldOfView = MathHelper.ToRadians(35f);
                    break;

                case CameraSight.RightOverviewChase:
                    blendToPosition = new Vector3(250f, 350f, 600f);
                    blendToFieldOfView = MathHelper.ToRadians(35f);
                    break;

                case CameraSight.LeftWalkToChase:
                    // This is the horizontal unit direction of the walk. Multiplying by Right +
                    // Backward zeroes the Y component before normalizing.
                    temp = Vector3.Normalize((chasePenguin.WalkingToFloe.Position - chasePenguin.Position) *
                        (Vector3.Right + Vector3.Backward));
                    // Cross(walk, Up) points to the walker's right, so subtracting it puts the
                    // camera ahead of the target floe on the left side, looking back at the
                    // approaching penguin.
                    temp -= Vector3.Cross(temp, Vector3.Up);
                    temp *= 100f;
                    temp.Y = 100f;
                    blendToPosition = chasePenguin.WalkingToFloe.Position + temp;
                    blendToFieldOfView = MathHelper.ToRadians(60f);
                    break;

                case CameraSight.RightWalkToChase:
                    temp = Vector3.Normalize((chasePenguin.WalkingToFloe.Position - chasePenguin.Position) *
                        (Vector3.Right + Vector3.Backward));
                    // This mirrors LeftWalkToChase, with the camera placed on the right side.
                    temp += Vector3.Cross(temp, Vector3.Up);
                    temp *= 100f;
                    temp.Y = 100f;
                    blendToPosition = chasePenguin.WalkingToFloe.Position + temp;
                    blendToFieldOfView = MathHelper.ToRadians(60f);
                    break;

                case CameraSight.PenguinChase:
                    blendToFieldOfView = MathHelper.ToRadians(60f);
                    break;
            }

            //Avoid zooming-in at monitors with black borders
            if (game.GraphicsDevice != null && game.GraphicsDevice.PresentationParameters.IsFullScreen) {
                if (game.GraphicsDevice.DisplayMode.TitleSafeArea != Rectangle.Empty) {
                    temp.X = (float) game.GraphicsDevice.DisplayMode.Width / (float) game.GraphicsDevice.DisplayMode.TitleSafeArea.Width;
                    temp.Y = (float) game.GraphicsDevice.DisplayMode.Height / (float) game.GraphicsDevice.DisplayMode.TitleSafeArea.Height;
                    blendToFieldOfView *= ((temp.X > temp.Y ? temp.X : temp.Y) - 1f) / 3f + 1f;
                }
            }

            // The sway clock restarts with each new sight. Running one zero-length update applies
            // the first blend frame immediately, so Position and Direction are valid before the
            // next Update.
            animationTime = new TimeSpan();
            UpdateSight(animationTime);
        }
        #endregion

        #region UpdateSight
        /// <summary>
        /// Updates camera state to the recently adjusted camera sight.
        /// </summary>
        /// <param name="elapsedGameTime">The amount of elapsed game time since the last call.</param>
        private void UpdateSight(TimeSpan elapsedGameTime) {
            // If the chase penguin became unusable since the sight was set, the camera falls back
            // to Overview and restarts the blend from the current state.
            if (!CheckReferences()) {
                SetSight();
            }

            Vector3 positionDisplacement = Vector3.Zero;
            Vector3 cross2D = Vector3.Zero;
            Vector3 directionDisplacement = Vector3.Zero;
            Vector3 offset = Vector3.Zero;
            float floatTemp;
            Vector2 displacementTarget = Vector2.Zero;

            //Swaying the camera in the wind at static sights
            animationTime += elapsedGameTime;

            switch (sight) {
                case CameraSight.Overview:
                case CameraSight.Orthogonal:
                case CameraSight.MainMenu:
                case CameraSight.CommonMenu:
                case CameraSight.Question:
                    // This is added to blendToPosition every frame rather than set, so the target
                    // drifts by the integral of the cosine and oscillates along the wind direction
                    // instead of staying fixed.
                    blendToPosition += new Vector3(game.lightingAndWind.WindDirection.X, 0f, game.lightingAndWind.WindDirection.Y) *
                        -(float) Math.Cos(animationTime.TotalMilliseconds / 1500) / 6f;
                    break;

                case CameraSight.LeftOverviewChase:
                case CameraSight.MiddleOverviewChase:
                case CameraSight.RightOverviewChase:
                case CameraSight.LeftWalkToChase:
                case CameraSight.RightWalkToChase:
                    // The chase camera aims 20 units above the penguin's feet. This runs every
                    // frame because the penguin keeps moving.
                    blendToDirection = chasePenguin.Position + new Vector3(0f, 20f, 0f) - Position;
                    break;

                case CameraSight.PenguinChase:
                    // cross2D is the horizontal unit vector pointing from the target floe back
                    // toward the floe the penguin is standing on.
                    cross2D = chasePenguin.StandingOnFloe.Position - chasePenguin.WalkingToFloe.Position;
                    cross2D *= (Vector3.Right + Vector3.Backward);
                    cross2D.Normalize();
                    // floatTemp is the remaining distance to the target floe and drives the camera
                    // framing below.
                    floatTemp = (chasePenguin.WalkingToFloe.Position - chasePenguin.Position).Length();
                    // The camera height is fixed at 100, independent of the penguin's height.
                    offset = chasePenguin.Position * (Vector3.Right + Vector3.Backward) + Vector3.Up * 100f;
                    // The side factor is 200/(d+100) and the back factor is 2 − 200/(d+80). At d =
                    // 100 the camera sits 100 to the side and about 89 behind. At d = 0 it sits
                    // 200 to the side and 50 ahead, so the view swings around as the penguin
                    // arrives.
                    offset += (Vector3.Cross(cross2D, Vector3.Up) * (1f / ((floatTemp + 100f) / 200f)) +
                        cross2D * 2f - cross2D * (1f / ((floatTemp + 80f) / 200f))) * 100f;
                    blendToPosition = offset;
                    blendToDirection = chasePenguin.WalkingToFloe.Position - offset;
                    break;
            }

            //Altering camera displacement
            if (game.logic != null && game.playerManager != null) {
                if (game.logic.State == PELogic.GameState.Menu) {
                    // In the main menu every connected pad can steer. The summed sticks are
                    // clamped so two pads cannot push past ±1.
                    foreach (GamePadState i in game.guiManager.CurrentGamePadStates) {
                        if (i.IsConnected) {
                            displacementTarget += i.ThumbSticks.Right;
                        }
                    }
                    displacementTarget = Vector2.Clamp(displacementTarget, -Vector2.One, Vector2.One);
                } else if (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int) game.playerManager.TurningPlayer.PlayerIndex].IsConnected) {
                    displacementTarget = game.guiManager.CurrentGamePadStates[(int) game.playerManager.TurningPlayer.PlayerIndex].ThumbSticks.Right;
                }

                // The easing speed grows with the remaining gap. For a gap of 1 at 16 ms per
                // frame, the step is (1 + 0.2)·16/80 = 0.24 of the gap. The extra 0.2 lets small
                // gaps still close. Frames longer than about 55 ms with a full gap would
                // overshoot.
                viewDisplacement += (displacementTarget - viewDisplacement) *
                    (Vector2.Distance(displacementTarget, viewDisplacement) + 0.2f) * (float) elapsedGameTime.TotalMilliseconds / 80f;

                // Only Overview moves the position with the stick, by up to 400 sideways and 300
                // vertically. All other sights only tilt the look direction.
                if (Sight == CameraSight.Overview) {
                    positionDisplacement = -Left * viewDisplacement.X * 400f + Up * viewDisplacement.Y * 300f;
                    directionDisplacement = Left * viewDisplacement.X * 0.5f + Up * -viewDisplacement.Y * 0.3f;
                } else {
                    directionDisplacement = -Left * viewDisplacement.X * 0.3f + Up * viewDisplacement.Y * 0.3f;
                }
            }

            //Animating camera transition
            if (blendStatus < 1f) {
                // A full blend takes 1500 ms. SmoothStep eases the start and end of the blend.
                blendStatus += (float) elapsedGameTime.TotalMilliseconds / 1500f;
                if (blendStatus > 1f) {
                    blendStatus = 1f;
                }
                // The target direction is normalized so that mixing with the normalized start
                // direction does not weight the blend toward a long look vector.
                blendToDirection.Normalize();
                floatTemp = MathHelper.SmoothStep(0f, 1f, blendStatus);
                Position = Vector3.SmoothStep(blendFromPosition, blendToPosition + positionDisplacement, floatTemp);
                Direction = Vector3.SmoothStep(blendFromDirection, blendToDirection + directionDisplacement, floatTemp);
                FieldOfView = MathHelper.SmoothStep(blendFromFieldOfView, blendToFieldOfView, floatTemp);
            } else {
                Position = blendToPosition + positionDisplacement;
                Direction = blendToDirection + directionDisplacement;
            }
        }
        #endregion

        #region CheckReferences
        /// <summary>
        /// Handles envisaged exceptions of specific chase cameras.
        /// </summary>
        private bool CheckReferences() {
            if (((sight == CameraSight.LeftOverviewChase || sight == CameraSight.MiddleOverviewChase ||
                    sight == CameraSight.RightOverviewChase) &&
                   (chasePenguin == null || !chasePenguin.IsVisible)) ||
                    ((sight == CameraSight.LeftWalkToChase || sight == CameraSight.RightWalkToChase) &&
                    (chasePenguin == null || !chasePenguin.IsVisible || chasePenguin.WalkingToFloe == null)) ||
                    sight == CameraSight.PenguinChase &&
                    (chasePenguin == null || !chasePenguin.IsVisible || chasePenguin.WalkingToFloe == null ||
                    chasePenguin.StandingOnFloe == null)) {

                sight = CameraSight.Overview;

                return false;
            }

            return true;
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Application camera.
        /// </summary>
        public CameraSight Sight {
            get {
                return sight;
            }
            set {
                // Assigning the same sight again does not restart the blend or reset the sway
                // clock.
                if (sight != value) {
                    sight = value;
                    SetSight();
                }
            }
        }

        /// <summary>
        /// Distance scale of overview camera sight.
        /// </summary>
        public float OverviewDistanceScale {
            get {
                return overviewDistanceScale;
            }
            set {
                // This takes effect only the next time Overview or Orthogonal is entered through
                // SetSight. Changing it mid-sight does not move the camera.
                overviewDistanceScale = value;
            }
        }

        /// <summary>
        /// Transformation of the point coordinates into the camera view space.
        /// </summary>
        public Matrix Projection {
            get {
                return projectionMatrix;
            }
        }

        /// <summary>
        /// Transformation of the camera view space into the projection viewport.
        /// </summary>
        public Matrix View {
            get {
                return viewMatrix;
            }
        }

        /// <summary>
        /// Combined camera transformation.
        /// </summary>
        public Matrix ViewProjection {
            get {
                return viewProjectionMatrix;
            }
        }

        /// <summary>
        /// Position of the camera.
        /// </summary>
        public Vector3 Position {
            get {
                return cameraOrientation.Translation;
            }
            set {
                cameraOrientation.Translation = value;
            }
        }

        /// <summary>
        /// A normalized direction to where the camera is aimed.
        /// </summary>
        public Vector3 Direction {
            get {
                return cameraOrientation.Forward;
            }
            set {
                // The basis is rebuilt from world Up, so the camera never rolls. A direction
                // pointing straight up or down would give a zero Right vector.
                cameraOrientation.Forward = Vector3.Normalize(value);
                cameraOrientation.Right = Vector3.Normalize(Vector3.Cross(cameraOrientation.Forward, Vector3.Up));
                cameraOrientation.Up = Vector3.Cross(cameraOrientation.Right, cameraOrientation.Forward);
            }
        }

        /// <summary>
        /// Vertical field of view (in radians).
        /// </summary>
        public float FieldOfView {
            get {
                return cameraFieldOfView;
            }
            set {
                cameraFieldOfView = value;
            }
        }

        /// <summary>
        /// A top direction.
        /// </summary>
        public Vector3 Up {
            get {
                return cameraOrientation.Up;
            }
        }

        /// <summary>
        /// A left direction.
        /// </summary>
        public Vector3 Left {
            get {
                return cameraOrientation.Left;
            }
        }

        /// <summary>
        /// Orientation of the camera as a decomposed matrix.
        /// </summary>
        public Matrix Transformation {
            get {
                return cameraOrientation;
            }
        }

        /// <summary>
        /// A reference to the penguin used for chasing in certain camera sights.
        /// </summary>
        public PEPenguin ChasePenguin {
            get {
                return chasePenguin;
            }
            set {
                chasePenguin = value;
            }
        }
        #endregion
    }
}
