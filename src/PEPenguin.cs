/*
 * Models a player's penguin that stands on playable floes and runs its animation through a
 * per-frame state machine keyed on the Action enum. The public Do* methods mostly queue an action
 * that Update picks up once the penguin is Idle. The StandingOnFloe setter places the penguin on a
 * floe at once through StandOn. The WalkingToFloe setter goes through GoTo, which turns the
 * penguin, then walks and jumps it across the neighbouring floes in between. Leaving a floe marks
 * its visible fish eaten and counts them, arriving counts a visited floe, and both keep each
 * floe's PenguinOnFloe link in step with the penguin's own floe fields.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;


namespace Packeis
{
    /// <summary>
    /// Builds on PESkinnedModel and drives its inherited animationPlayer, position, rotation and
    /// visibility fields; two bounding spheres that follow the position serve ray picking.
    /// </summary>
    public class PEPenguin : PESkinnedModel
    {
        #region Enums

        /// <summary>
        /// States of the Update switch. Idle is the default value, so a new penguin starts idle.
        /// Cheer and Sad each run as a Start, Loop and End sequence.
        /// </summary>
        private enum Action
        {
            Idle,
            IdleGimmick,
            TurningToFloe,
            Walking,
            EatFish,
            Eat,
            Beckon,
            CheerStart,
            CheerLoop,
            CheerEnd,
            SadStart,
            SadLoop,
            SadEnd
        }

        #endregion


        #region Fields

        private Action currentAction;
        /// <summary>
        /// Action queued by DoEat, DoBeckon, DoCheer or DoBeSad. Idle here means nothing is
        /// pending. It is consumed only on a frame where currentAction is Idle, and a later Do*
        /// call overwrites an earlier one that has not run yet.
        /// </summary>
        private Action idleReplacementAction;

        /// <summary>
        /// Clip names handed to the animation player; for the arrays, game.randomizer picks one
        /// variant each time a clip starts.
        /// </summary>
        private static string clipWaiting = "Waiting V1";
        private static string[] clipWaitingGimmick = new string[] { "Waiting Deep Breath",
                                                                    "Waiting Look Left",
                                                                    "Waiting Look Right",
                                                                    "Shakecry",
                                                                    "Wave" };
        private static string clipTurnRight = "Turn Right V1";
        private static string clipTurnLeft = "Turn Left V1";
        private static string clipWalking = "Walking V1";
        private static string clipJumpUp = "Standjump Up Dynamisch";
        private static string clipJumpFly = "Jump Air New";
        private static string clipJumpDown = "Jump Down";
        private static string[] clipEating = new string[] { "Eating V1",
                                                            "Eating V2" };
        private static string clipBeckon = "Winken V1";
        private static string clipCheerStart = "Jubeln Start";
        private static string[] clipCheerLoop = new string[] { "Jubeln Loop",
                                                                "Jubeln Loop Extralang" };
        private static string clipCheerEnd = "Jubeln Ende";
        private static string clipSadStart = "Traurig Start";
        private static string[] clipSadLoop = new string[] { "Traurig Loop V1",
                                                                "Traurig Loop V2" };
        private static string clipSadEnd = "Traurig Ende";

        /// <summary>
        /// turnSpeed is in radians per millisecond: at about 16.7 ms per frame that is about 0.083
        /// rad per frame, so a half turn of pi takes about 628 ms.
        /// </summary>
        private static float turnSpeed = 0.005f;
        /// <summary>
        /// walkSpeed is in units per millisecond, about 1.17 units per 16.7 ms frame.
        /// </summary>
        private static float walkSpeed = 0.07f;
        /// <summary>
        /// walkLength is the stretch of path, centred on each floe, that is walked on the ground;
        /// outside it the jump arc is added. jumpHeight is the arc's peak.
        /// </summary>
        private static float walkLength = 40.0f;
        private static float jumpHeight = 20f;

        /// <summary>
        /// Game time at which Idle switches to a gimmick; it is set only when the waiting clip is
        /// (re)started.
        /// </summary>
        private TimeSpan idleTimer;

        private PEPlayableFloe lastStandingOnFloe;
        private PEPlayableFloe standingOnFloe;
        /// <summary>
        /// walkingOverFloe is the floe whose surface height the walker currently follows, and
        /// nextFloe is its neighbour one step toward walkingToFloe. distanceBetweenFloes is the
        /// centre distance between those two and scales both the progress measure and the jump arc.
        /// </summary>
        private PEPlayableFloe walkingToFloe;
        private PEPlayableFloe walkingOverFloe;
        private PEPlayableFloe nextFloe;
        private float distanceBetweenFloes;

        /// <summary>
        /// Vertical offset that lifts the penguin above a floe's centre whenever it is pinned to a
        /// floe or walking.
        /// </summary>
        private Vector3 disposition = new Vector3(0, 10, 0);

        private Color color;
        private PEPlayer owner;

        /// <summary>
        /// Counters read through properties and zeroed by Reset; being ushort, they wrap to 0 after
        /// 65535.
        /// </summary>
        private ushort fishesEaten;
        private ushort floesVisited;

        private BoundingSphere lowerBoundingSphere;
        private BoundingSphere upperBoundingSphere;

        #endregion


        #region Constructors

        public PEPenguin(PEGame game, PEPlayer owner, Color color) :
            base(game)
        {
            this.owner = owner;
            this.color = color;

            this.applyGlowingEdgeEffect = true;
            this.isRefracted = false;
            this.neverUseStaticShaders = true;

            // X and Z turn the model upright. Y is a random heading: Next(6) gives k from 0 to 5,
            // and (5 - 2k)/6 * pi yields 5pi/6, pi/2, pi/6, -pi/6, -pi/2 or -5pi/6.
            this.rotation.X = (float)(-Math.PI / 2);
            this.rotation.Y = (5 - (game.randomizer.Next(6) * 2)) / 6.0f * (float)Math.PI;
            this.rotation.Z = (float)(Math.PI / 2);

            this.lowerBoundingSphere.Radius = 15.0f;
            this.upperBoundingSphere.Radius = 12.0f;
            // Places the bounding spheres for the initial position so Intersects works before the
            // first move.
            this.UpdateTransformMatrix();

            this.specularPower = 40;
            this.specularIntensity = 0.2f;
        }

        #endregion


        public override void LoadContent(ContentManager contentManager)
        {
            this.model = contentManager.Load<Model>("Models/Skinned/Penguin/Penguin");

            // LoadColorTexture loads from game.Content, not from the contentManager passed in
            // here.
            this.LoadColorTexture();
            this.normalMap = contentManager.Load<Texture2D>("Textures/Skinned/pingu_NR");

            base.LoadContent(contentManager);
        }

        #region Update

        public override void Update(GameTime gameTime)
        {
            // A hidden penguin, such as one removed by StandOn(null), keeps its action and timers
            // frozen.
            if (!this.isVisible)
                return;

            switch (currentAction) {
                case Action.Idle:
                    #region Idle

                    // A queued action takes over here, but the rest of this Idle case still runs
                    // on this frame.
                    if (this.idleReplacementAction != Action.Idle)
                    {
                        this.currentAction = this.idleReplacementAction;
                        this.idleReplacementAction = Action.Idle;
                    }

                    if (!this.animationPlayer.IsClipPlaying(clipWaiting))
                    {
                        // The waiting clip loops, so this branch runs once per entry into Idle and
                        // schedules the gimmick 5 to 9 seconds later, because Next's upper bound
                        // is exclusive.
                        this.animationPlayer.PlayBlendToClip(clipWaiting, 0.4f, true, 0.1f);
                        this.idleTimer = gameTime.TotalGameTime +
                            new TimeSpan(0, 0, game.randomizer.Next(5, 10));
                    }
                    
                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (this.idleTimer < gameTime.TotalGameTime)
                        this.currentAction = Action.IdleGimmick;

                    #endregion
                    break;

                case Action.IdleGimmick:
                    #region Idle Gimmick

                    // Starts a random gimmick only when none of them is playing. Gimmicks do not
                    // loop, so the player stops when the clip ends and the case below goes back to
                    // Idle.
                    if (!this.animationPlayer.IsClipPlaying(clipWaitingGimmick))
                        this.animationPlayer.PlayBlendToClip(clipWaitingGimmick[game.randomizer.Next(clipWaitingGimmick.Length)], 0.8f, false, 0.2f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.Idle;

                    #endregion
                    break;


                case Action.TurningToFloe:
                    #region Turning to Floe

                    if (this.standingOnFloe != null)
                    {
                        this.position = this.standingOnFloe.Position + this.disposition;
                        // Yaw toward the target on the ground plane: asin of the normalized X
                        // gives an angle in [-pi/2, pi/2], and for a target behind (Z < 0) it is
                        // mirrored into the back half. Example: direction (1, 0, -1) gives
                        // asin(0.707) = pi/4, then pi - pi/4 = 3pi/4.
                        Vector3 xzDirection = this.walkingToFloe.Position - this.Position;
                        xzDirection.Y = 0;
                        float turn = (float)Math.Asin(Vector3.Normalize(xzDirection).X);
                        if (xzDirection.Z < 0) turn = ((turn > 0) ? 1.0f : -1.0f) * (float)Math.PI - turn;

                        // When the two angles are more than pi apart, shifting the current yaw by
                        // 2pi makes the penguin turn the short way round. This relies on
                        // rotation.Y being kept in [-pi, pi] at the end of Update.
                        if (MathHelper.Distance(this.rotation.Y, turn) > (float)Math.PI)
                            this.rotation.Y += ((turn > this.rotation.Y) ? 1 : -1) * (2 * (float)Math.PI);

                        // Moves toward the target yaw by elapsed milliseconds times turnSpeed,
                        // capped at the remaining angle so the yaw never overshoots.
                        this.rotation.Y += ((turn > this.rotation.Y) ? 1 : -1) * MathHelper.Min((float)gameTime.ElapsedGameTime.TotalMilliseconds * turnSpeed, MathHelper.Distance(this.rotation.Y, turn));
                        this.UpdateTransformMatrix();

                        if (this.rotation.Y > turn)
                        {
                            if (!this.animationPlayer.IsClipPlaying(clipTurnRight))
                                this.animationPlayer.PlayBlendToClip(clipTurnRight, true, 0.2f);
                        }
                        else
                        {
                            if (!this.animationPlayer.IsClipPlaying(clipTurnLeft))
                                this.animationPlayer.PlayBlendToClip(clipTurnLeft, true, 0.2f);
                        }

                        // Once facing within 0.1 rad, the floe being left is sunk and the walk
                        // begins. nextFloe is still null from the last arrival, so the first
                        // Walking frame picks the first step.
                        if (MathHelper.Distance(this.rotation.Y, turn) < 0.1f)
                        {
                            this.standingOnFloe.IsSunken = true;
                            this.currentAction = Action.Walking;
                        }
                    }

                    #endregion
                    break;

                case Action.Walking:
                    #region Walking & Jumping

                    float distance = 0;
                    float walkProgress;

                    if (this.standingOnFloe != null)
                    {
                        /* Walking */
                        Vector3 ground = this.walkingToFloe.Position + this.disposition - this.Position;
                        // Each frame moves by elapsed time times walkSpeed toward the target floe,
                        // or by the whole remaining vector if that is shorter, so the penguin
                        // lands exactly on it.
                        Vector3 walk = Vector3.Normalize(ground) * ((float)gameTime.ElapsedGameTime.TotalMilliseconds * walkSpeed);

                        if (walk.Length() < ground.Length())
                            this.position += walk;
                        else
                            this.position += ground;


                        /* Jumping */
                        this.position.Y = this.walkingOverFloe.Position.Y + this.disposition.Y;
                                
                        if (this.nextFloe != null)
                        {
                            // walkProgress is a signed distance measured from walkingOverFloe: it
                            // is negative while the penguin approaches that floe and positive once
                            // it has passed it. It switches floes at the midpoint, where progress
                            // exceeds the distance left, so after a switch it restarts near
                            // -distanceBetweenFloes/2. With nextFloe null (final floe, or the
                            // first frame of a walk) it is minus the distance to walkingOverFloe.
                            distance = Vector3.Distance(this.nextFloe.Position, this.Position);
                            walkProgress = this.distanceBetweenFloes - distance;
                        }
                        else
                            walkProgress = -Vector3.Distance(this.walkingOverFloe.Position, this.Position);

                        if (this.nextFloe == null || walkProgress > distance)
                        {
                            if (this.nextFloe != null)
                                this.walkingOverFloe = this.nextFloe;

                            if (this.walkingOverFloe != this.walkingToFloe)
                            {
                                // Picks the neighbour of the current floe in the direction of the
                                // target; if there is no neighbour in that slot, nextFloe stays
                                // null.
                                this.nextFloe = this.walkingOverFloe.NeighbourFloes[(int)this.walkingOverFloe.GetDirectionTo(this.walkingToFloe)];

                                if (this.nextFloe != null)
                                    this.distanceBetweenFloes = Vector3.Distance(this.walkingOverFloe.Position, this.nextFloe.Position);
                            }
                            else
                                this.nextFloe = null;
                        }

                        // Outside the central ground stretch a cosine arc is added. Example with
                        // distanceBetweenFloes 100 and walkLength 40: at progress 20 the argument
                        // is (20 - 50)/60 * pi = -pi/2, giving 0 lift. At progress 50 (the
                        // midpoint) it is 0, giving the full 20. Negative progress mirrors this.
                        if (walkProgress > walkLength / 2 || walkProgress < -walkLength / 2)
                            this.position.Y += (float)Math.Cos((walkProgress + ((walkProgress < 0) ? 1 : -1) * (distanceBetweenFloes / 2)) / (distanceBetweenFloes - walkLength) * Math.PI) * jumpHeight;

                        this.UpdateTransformMatrix();


                        /* Animation */
                        if (walkProgress < (walkLength / 2 - 20) && walkProgress > -walkLength / 2)
                        {
                            if (!this.animationPlayer.IsClipPlaying(clipWalking))
                                this.animationPlayer.PlayBlendToClip(clipWalking, 2.5f, true, 0.1f);
                        }
                        else if (walkProgress > 0 || walkProgress < -30)
                        {
                            if (!this.animationPlayer.IsClipPlaying(clipJumpFly))
                            {
                                if (!this.animationPlayer.IsClipPlaying(clipJumpUp))
                                    this.animationPlayer.PlayBlendToClip(clipJumpUp, false, 0.5f);
                                else if (!this.animationPlayer.IsPlaying())
                                    this.animationPlayer.PlayBlendToClip(clipJumpFly, true, 0.1f);
                            }
                        }
                        else
                        {
                            if (!this.animationPlayer.IsClipPlaying(clipWalking))
                            {
                                if (!this.animationPlayer.IsClipPlaying(clipJumpDown))
                                    this.animationPlayer.PlayBlendToClip(clipJumpDown, false, 0.1f);
                                else if (!this.animationPlayer.IsPlaying())
                                    this.animationPlayer.PlayBlendToClip(clipWalking, 2.5f, true, 0.2f);
                            }
                        }


                        
                        // Arrival moves both floe links and the floe fields at once, counts the
                        // visit and lets EatFish consume what is on the new floe.
                        if (ground.Length() < 0.1f)
                        {
                            this.standingOnFloe.PenguinOnFloe = null;
                            this.walkingToFloe.PenguinOnFloe = this;
                            this.lastStandingOnFloe = this.standingOnFloe;
                            this.standingOnFloe = this.walkingToFloe;
                            this.walkingToFloe = null;
                            this.nextFloe = null;
                            this.floesVisited++;
                            this.currentAction = Action.EatFish;
                        }
                    }

                    #endregion
                    break;

                case Action.EatFish:
                    #region Eat Fish

                    if (this.standingOnFloe != null)
                    {
                        this.Position = this.standingOnFloe.Position + this.disposition;

                        // Eats at most one fish per clip: at the first visible fish it waits while
                        // any clip still plays, then starts an eating clip and hides that fish.
                        // When no visible fish are left and the player has stopped, the case below
                        // returns to Idle.
                        foreach (PEStrandedFish strandedFish in this.standingOnFloe.FishesOnFloe)
                        {
                            if (strandedFish == null)
                                continue;

                            if (strandedFish.IsVisible)
                            {
                                if (this.animationPlayer.IsPlaying())
                                    break;

                                this.animationPlayer.PlayBlendToClip(clipEating[game.randomizer.Next(clipEating.Length)], false, 0.1f);
                                strandedFish.IsVisible = false;
                                this.fishesEaten++;
                                break;
                            }
                        }
                    }

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.Idle;

                    #endregion
                    break;

                case Action.Eat:
                    #region Eat

                    // Plays random eating clips back to back with no exit; only DoIdle or a new
                    // floe command ends it.
                    if (!this.animationPlayer.IsPlaying())
                        this.animationPlayer.PlayBlendToClip(clipEating[game.randomizer.Next(clipEating.Length)], false, 0.1f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    #endregion
                    break;

                case Action.Beckon:
                    #region Beckon

                    if (!this.animationPlayer.IsClipPlaying(clipBeckon))
                        this.animationPlayer.PlayBlendToClip(clipBeckon, false, 0.1f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.Idle;

                    #endregion
                    break;

                case Action.CheerStart:
                    #region Cheer Loop Start

                    if (!this.animationPlayer.IsClipPlaying(clipCheerStart))
                        this.animationPlayer.PlayBlendToClip(clipCheerStart, 0.6f, false, 0.1f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.CheerLoop;

                    #endregion
                    break;

                case Action.CheerLoop:
                    #region Cheer Loop

                    // Each loop pass is a non-looping clip. When it ends or another clip is
                    // active, a random variant restarts at speed 0.5, 0.6 or 0.7, so the
                    // repetitions vary. It stays here until DoIdle moves on to CheerEnd.
                    if (!this.animationPlayer.IsClipPlaying(clipCheerLoop) || !this.animationPlayer.IsPlaying())
                    {
                        this.animationPlayer.StopAllClips();
                        this.animationPlayer.PlayClip(clipCheerLoop[game.randomizer.Next(clipCheerLoop.Length)], 0.5f + (game.randomizer.Next(3) * 0.1f), false);
                    }

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    #endregion
                    break;

                case Action.CheerEnd:
                    #region Cheer Loop End

                    if (!this.animationPlayer.IsClipPlaying(clipCheerEnd))
                        this.animationPlayer.PlayBlendToClip(clipCheerEnd, 0.6f, false, 0.4f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.Idle;

                    #endregion
                    break;

                case Action.SadStart:
                    #region Sad Loop Start

                    if (!this.animationPlayer.IsClipPlaying(clipSadStart))
                        this.animationPlayer.PlayBlendToClip(clipSadStart, 0.6f, false, 0.1f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.SadLoop;

                    #endregion
                    break;

                case Action.SadLoop:
                    #region Sad Loop

                    // Same restart scheme as CheerLoop; DoIdle moves on to SadEnd.
                    if (!this.animationPlayer.IsClipPlaying(clipSadLoop) || !this.animationPlayer.IsPlaying())
                    {
                        this.animationPlayer.StopAllClips();
                        this.animationPlayer.PlayClip(clipSadLoop[game.randomizer.Next(clipSadLoop.Length)], 0.5f + (game.randomizer.Next(3) * 0.1f), false);
                    }
                    
                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    #endregion
                    break;

                case Action.SadEnd:
                    #region Sad Loop End

                    if (!this.animationPlayer.IsClipPlaying(clipSadEnd))
                        this.animationPlayer.PlayBlendToClip(clipSadEnd, 0.6f, false, 0.4f);

                    if (this.standingOnFloe != null)
                        this.Position = this.standingOnFloe.Position + this.disposition;

                    if (!this.animationPlayer.IsPlaying())
                        this.currentAction = Action.Idle;

                    #endregion
                    break;
            }


            // Wraps the yaw back into [-pi, pi] after turning, which the shortest-turn test in
            // TurningToFloe depends on.
            if (this.rotation.Y > Math.PI)
                this.rotation.Y -= (float)(2 * Math.PI);
            else if (this.rotation.Y < -Math.PI)
                this.rotation.Y += (float)(2 * Math.PI);


            base.Update(gameTime);
        }

        #endregion


        #region Intersects

        /// <summary>
        /// Returns the hit distance along the ray, or -1 on a miss. The lower sphere (radius 15,
        /// centre 15 up) is tested first, and the upper one (radius 12, centre 35 up) only when the
        /// lower misses, so a ray through both reports the lower hit.
        /// </summary>
        public float Intersects(Ray ray)
        {
            Nullable<float> distance = -1;


            distance = this.lowerBoundingSphere.Intersects(ray);
            if (distance == null)
                distance = this.upperBoundingSphere.Intersects(ray);

            if (distance != null)
                return (float)distance;
            else
                return -1;
        }

        #endregion


        #region Functions

        public void Reset()
        {
            this.Highlight = PEModel.HighlightType.Off;
            this.currentAction = Action.Idle;
            this.idleReplacementAction = Action.Idle;
            // StandOn(null) first eats and counts any visible fish on the current floe and hides
            // the penguin; the counters are cleared after it so that cleanup is not counted.
            this.StandOn(null);
            this.fishesEaten = 0;
            this.floesVisited = 0;
        }

        public void DoIdle()
        {
            // Loops leave through their End clip, idle states keep running, and any other action,
            // including a turn or walk in progress, is cut straight to Idle. A pending queued
            // action is dropped in every case.
            switch (this.currentAction)
            {
                case Action.CheerLoop:
                    this.currentAction = Action.CheerEnd;
                    break;

                case Action.SadLoop:
                    this.currentAction = Action.SadEnd;
                    break;

                case Action.Idle:
                case Action.IdleGimmick:
                    break;

                default:
                    this.currentAction = Action.Idle;
                    break;
            }

            this.idleReplacementAction = Action.Idle;
        }

        public void DoEat()
        {
            this.idleReplacementAction = Action.Eat;
        }

        public void DoBeckon()
        {
            this.idleReplacementAction = Action.Beckon;
        }

        public void DoCheer()
        {
            // Not queued while already starting or looping a cheer; during CheerEnd it is queued
            // and runs once the end clip returns to Idle.
            if (this.currentAction != Action.CheerStart && this.currentAction != Action.CheerLoop)
                this.idleReplacementAction = Action.CheerStart;
        }

        public void DoBeSad()
        {
            if (this.currentAction != Action.SadStart && this.currentAction != Action.SadLoop)
                this.idleReplacementAction = Action.SadStart;
        }

        private void GoTo(PEPlayableFloe floe)
        {
            // Null, hidden or already occupied-by-self targets, and calls while the penguin itself
            // is hidden, are ignored silently; a floe taken by another penguin or a sunken floe
            // throws.
            if (!this.isVisible || floe == null || floe.PenguinOnFloe == this || !floe.IsVisible)
                return;

            if (floe.PenguinOnFloe != null)
                throw new InvalidOperationException("Cant go to this Floe, there is already another Penguin!");

            if (floe.IsSunken)
                throw new InvalidOperationException("Cant go to this Floe, it is sunken!");


            // A penguin not yet on any floe is placed directly.
            if (this.standingOnFloe == null)
                this.StandOn(floe);
            else
            {
                // With the walk animation turned off in settings, the old floe sinks at once and
                // the penguin is placed on the target instead.
                if (!game.settings.general.walkAnimation)
                {
                    this.standingOnFloe.IsSunken = true;
                    this.StandOn(floe);
                    return;
                }

                // Fish still visible on the floe being left are eaten and counted right away.
                foreach (PEStrandedFish strandedFish in this.standingOnFloe.FishesOnFloe)
                {
                    if (strandedFish == null)
                        continue;

                    if (strandedFish.IsVisible)
                    {
                        strandedFish.IsVisible = false;
                        this.fishesEaten++;
                    }
                }

                this.walkingToFloe = floe;
                this.walkingOverFloe = this.standingOnFloe;

                // Fish on the target are flagged IsEaten now, before arrival. The target's
                // PenguinOnFloe link is only set when the walk ends in Update.
                foreach (PEStrandedFish strandedFish in this.walkingToFloe.FishesOnFloe)
                {
                    if (strandedFish != null)
                        strandedFish.IsEaten = true;
                }

                this.currentAction = Action.TurningToFloe;
            }
        }

        /// <summary>
        /// Places the penguin on a floe immediately, or removes it from play when floe is null. The
        /// floe being left has its visible fish eaten and counted, its link cleared, and it is
        /// recorded as the last floe.
        /// </summary>
        private void StandOn(PEPlayableFloe floe)
        {
            if (this.standingOnFloe != null)
            {
                foreach (PEStrandedFish strandedFish in this.standingOnFloe.FishesOnFloe)
                {
                    if (strandedFish == null)
                        continue;

                    if (strandedFish.IsVisible)
                    {
                        strandedFish.IsVisible = false;
                        this.fishesEaten++;
                    }
                }

                this.standingOnFloe.PenguinOnFloe = null;
                this.lastStandingOnFloe = this.standingOnFloe;
            }


            if (floe == null)
            {
                this.IsVisible = false;
                this.standingOnFloe = null;
                this.walkingToFloe = null;
            }
            else
            {
                // This check comes after the old floe was already released above.
                if (floe.PenguinOnFloe != null)
                    throw new InvalidOperationException("Cant stand on this Floe, there is already another Penguin!");

                floe.PenguinOnFloe = this;
                this.standingOnFloe = floe;

                // Sets the bare floe position; EatFish adds the disposition offset on the next
                // visible Update.
                this.Position = floe.Position;
                this.floesVisited++;

                foreach (PEStrandedFish strandedFish in this.standingOnFloe.FishesOnFloe)
                {
                    if (strandedFish != null)
                        strandedFish.IsEaten = true;
                }

                // EatFish then plays an eating clip for each visible fish on the new floe.
                this.currentAction = Action.EatFish;

                if (!this.IsVisible)
                    this.BlendIn();
            }
        }

        protected override void UpdateTransformMatrix()
        {
            base.UpdateTransformMatrix();
            
            // The sphere centres track position only; they are moved every time the transform is
            // rebuilt.
            this.lowerBoundingSphere.Center = this.position + Vector3.Up * 15.0f;
            this.upperBoundingSphere.Center = this.position + Vector3.Up * 35.0f;
        }

        private void LoadColorTexture()
        {
            // Each of the four player colours has its own texture, and any other colour falls back
            // to the white one.
            if (this.color == PEGame.PlayerColor_Red)
                this.texture = game.Content.Load<Texture2D>("Textures/Skinned/pingu_RE_red");
            else if (this.color == PEGame.PlayerColor_Green)
                this.texture = game.Content.Load<Texture2D>("Textures/Skinned/pingu_RE_green");
            else if (this.color == PEGame.PlayerColor_Blue)
                this.texture = game.Content.Load<Texture2D>("Textures/Skinned/pingu_RE_blue");
            else if (this.color == PEGame.PlayerColor_Yellow)
                this.texture = game.Content.Load<Texture2D>("Textures/Skinned/pingu_RE_yellow");
            else
                this.texture = game.Content.Load<Texture2D>("Textures/Skinned/pingu_RE_white");
        }

        #endregion


        #region Properties

        public PEPlayer Owner
        {
            get { return this.owner; }
        }

        public Color Color
        {
            get { return this.color; }

            set
            {
                // The texture is reloaded only when the colour actually changes.
                if (value != this.color)
                {
                    this.color = value;
                    this.LoadColorTexture();
                }
            }
        }

        public ushort FishesEaten
        {
            get { return this.fishesEaten; }
        }

        public ushort FloesVisited
        {
            get { return this.floesVisited; }
        }

        public PEPlayableFloe LastStandingOnFloe
        {
            get { return this.lastStandingOnFloe; }
        }

        public PEPlayableFloe StandingOnFloe
        {
            get { return this.standingOnFloe; }
            // Places the penguin at once through StandOn, and null removes it from play.
            set { this.StandOn(value); }
        }

        public bool IsWalking
        {
            // Turning toward the target counts as walking.
            get { return this.currentAction == Action.TurningToFloe || this.currentAction == Action.Walking; }
        }

        public PEPlayableFloe WalkingToFloe
        {
            get { return this.walkingToFloe; }
            // Starts a walk through GoTo, which may also place the penguin at once.
            set { this.GoTo(value); }
        }

        public bool IsAbleToMakeATurn
        {
            get
            {
                // True when at least one neighbour exists, is not sunken and has no penguin; a
                // neighbour's visibility is not checked here.
                if (this.standingOnFloe == null)
                    return false;

                foreach (PEPlayableFloe floe in this.standingOnFloe.NeighbourFloes)
                {
                    if (floe != null && !floe.IsSunken && floe.PenguinOnFloe == null)
                        return true;
                }

                return false;
            }
        }

        public bool IsIdle
        {
            // False during an idle gimmick; a queued but not yet started action still counts as
            // idle.
            get { if (this.currentAction == Action.Idle) return true; else return false; }
        }

        #endregion

    }
}
