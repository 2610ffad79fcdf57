/*
 * Shows an end-of-round score screen: a big floe panel lists the active players, ranked by eaten
 * fish and then by visited floes, beside fixed decorative penguins and fish, each player's avatar
 * and penguins, and one button. The button leads to player setup in multiplayer and to the main
 * menu otherwise. The constructor builds the fixed scenery and LoadContent loads its assets.
 * Initialize must run before Update, Draw, DrawTextures or the blend methods, because it builds
 * the sorted winnersList and the avatars they all read. Setting Position places the two floes, and
 * Update then lays out every other model relative to the big floe on each frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
    public class PEScoreFrame : PEFrame
    {
        private SpriteFont standardFont;
        /// <summary>
        /// Six decorative penguins, all drawn through the single penguinsRenderer and never tied to
        /// a player.
        /// </summary>
        private PEPenguin[] penguins;
        private PEInstancedModelRenderer penguinsRenderer;
        private PEStrandedFish[] strandedFishes;
        /// <summary>
        /// One renderer per fish type; each stranded fish is added to the renderer whose index
        /// equals its FishType.
        /// </summary>
        private PEInstancedModelRenderer[] strandedFishesRenderer;
        private PEGUIFloe bigFloe;
        private PEGUIFloe nextButtonFloe;
        private PEButton nextButton;
        /// <summary>
        /// The active players sorted best first by ComparePlayersByScore, rebuilt on every
        /// Initialize; the table rows, the avatars and the penguin rows all follow this order.
        /// </summary>
        private PEPlayer[] winnersList;
        /// <summary>
        /// Parallel to winnersList, so avatars[i] belongs to the player ranked i, and Update places
        /// it by that rank.
        /// </summary>
        private PEAvatar[] avatars;
        /// <summary>
        /// A 1x1 grid whose only cell holds the next button, so controller navigation can only ever
        /// hover that button.
        /// </summary>
        private PEGridNavigation gridNavigation;

        public PEScoreFrame(PEGame game) : base(game)
        {
            penguins = new PEPenguin[6];
            penguinsRenderer = new PEInstancedModelRenderer(game);
            for (int i = 0; i < penguins.Length; ++i)
            {
                penguins[i] = new PEPenguin(game, null, Color.White);
                penguins[i].IsVisible = false;
                // Clears the yaw, so the per-penguin turns added below start from
                // zero.
                penguins[i].Rotation *= Vector3.Right + Vector3.Backward;
                penguins[i].DoCheer();
                penguinsRenderer.Models.Add(penguins[i]);
            }
            // Fixed extra yaw per penguin on top of the cleared rotation, e.g. penguin 0 turns by
            // PiOver4/2 = pi/8 (22.5°) and penguin 2 by -PiOver4/3 = -pi/12 (-15°).
            penguins[0].Rotation += Vector3.Up*MathHelper.PiOver4/2.0f;
            penguins[1].Rotation += Vector3.Up*-MathHelper.PiOver4/2.0f;
            penguins[2].Rotation += Vector3.Up*-MathHelper.PiOver4/3.0f;
            penguins[3].Rotation += Vector3.Up*MathHelper.PiOver4/5.0f;
            penguins[4].Rotation += Vector3.Up*MathHelper.PiOver4/3.0f;
            penguins[5].Rotation += Vector3.Up*MathHelper.PiOver4/2.0f;
            // Penguin 3 is given DoEat after the DoCheer call it received in the loop above.
            penguins[3].DoEat();
            // The thirteen fish are positioned by index in Update, so this length must match the
            // thirteen assignments there.
            strandedFishes = new PEStrandedFish[13];
            strandedFishesRenderer = new PEInstancedModelRenderer[PEStrandedFish.FishTypeCount];
            for (int i = 0; i < strandedFishesRenderer.Length; ++i)
            {
                strandedFishesRenderer[i] = new PEInstancedModelRenderer(game);
            }
            for (int i = 0; i < strandedFishes.Length; ++i)
            {
                strandedFishes[i] = new PEStrandedFish(game);
                strandedFishes[i].IsVisible = false;
                // FishType is used straight as an index into the two renderers, so only fish types
                // 0 and 1 can be batched here.
                strandedFishesRenderer[strandedFishes[i].FishType].Models.Add(strandedFishes[i]);
            }
            // Fish 9 has its yaw cleared and then set to PiOver2*6/5 = 3pi/5 (108°); every other
            // fish keeps the rotation it was created with.
            strandedFishes[9].Rotation *= Vector3.Right + Vector3.Backward;
            strandedFishes[9].Rotation += Vector3.Up*MathHelper.PiOver2*6.0f/5.0f;
            bigFloe = new PEGUIFloe(game, PEFloe.FloeShape.Big);
            bigFloe.IsVisible = false;
            nextButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1_Flipped);
            nextButtonFloe.IsVisible = false;
            nextButton = new PEButton(game, null, "Fonts/Standard", PEGame.FontColor_Standard);
            // The button takes the size of the panel on the floe that draws it.
            nextButton.Size = nextButtonFloe.GUIPanel.Size;
            gridNavigation = new PEGridNavigation(game, 1, 1);
            gridNavigation.SetControllable(0, 0, nextButton, nextButtonFloe);
            // Hovering starts at cell (0,0), so the button is hovered as soon as the frame shows.
            gridNavigation.HoveredPosition = Point.Zero;
        }

        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);
            // Avatars are not loaded here: Initialize creates them anew for each round and loads
            // them through game.Content.
            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
            penguinsRenderer.LoadContent(contentManager);
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.LoadContent(contentManager);
            }
            bigFloe.LoadContent(contentManager);
            nextButtonFloe.LoadContent(contentManager);
            nextButton.LoadContent(contentManager);
        }

        public override void Initialize()
        {
            base.Initialize();
            int winnersListIndex = 0;
            if (game.IsMultiplayerActive)
            {
                nextButton.Text = game.rm.GetString("Score_Multiplayer");
            }
            else
            {
                nextButton.Text = game.rm.GetString("Score_MainMenu");
            }
            // The array is sized to the active player count. Null players are skipped, and the
            // index check stops writes past the end. Any slot left unfilled stays null, and the
            // comparator sorts such slots last.
            winnersList = new PEPlayer[game.playerManager.ActivePlayerCount];
            {
                foreach (PEPlayer player in game.playerManager.ActivePlayers)
                {
                    if (player != null && winnersListIndex < winnersList.Length)
                    {
                        winnersList[winnersListIndex++] = player;
                    }
                }
            }
            Array.Sort(winnersList, ComparePlayersByScore);
            // Avatars from an earlier Initialize are disposed before they are replaced, so a
            // second visit to this frame does not keep the old ones.
            if (avatars != null)
            {
                foreach (PEAvatar avatar in avatars)
                {
                    if (avatar != null)
                    {
                        avatar.Dispose();
                    }
                }
            }
            avatars = new PEAvatar[winnersList.Length];
            // The animation depends on rank. Rank 0 celebrates, the last rank checks its hand, and
            // every rank in between claps. With 2 players this gives Celebrate and then
            // MaleIdleCheckHand; with 3 players it gives Celebrate, Clap and MaleIdleCheckHand.
            // The i == 0 test comes first, so a single player celebrates.
            for (ushort i = 0; i < winnersList.Length; ++i)
            {
                if (winnersList[i] != null)
                {
                    if (i == 0)
                    {
                        avatars[i] = new PEAvatar(game, winnersList[i], AvatarAnimationPreset.Celebrate);
                        avatars[i].Rotation -= Vector3.Up*MathHelper.PiOver4/3.0f;
                    }
                    else if (i == winnersList.Length - 1)
                    {
                        avatars[i] = new PEAvatar(game, winnersList[i], AvatarAnimationPreset.MaleIdleCheckHand);
                        avatars[i].Rotation -= Vector3.Up*MathHelper.PiOver2;
                    }
                    else if (i == 1)
                    {
                        avatars[i] = new PEAvatar(game, winnersList[i], AvatarAnimationPreset.Clap);
                        avatars[i].Rotation -= Vector3.Up*MathHelper.PiOver4*4.0f/3.0f;
                    }
                    else
                    {
                        avatars[i] = new PEAvatar(game, winnersList[i], AvatarAnimationPreset.Clap);
                        avatars[i].Rotation -= Vector3.Up*MathHelper.PiOver4;
                    }
                    avatars[i].LoadContent(game.Content);
                }
            }
            // Each winner's penguins are taken off their floes and have their yaw cleared, so that
            // Update can line them up on the big floe. The loop reads every slot, so it expects no
            // null entries.
            foreach (PEPlayer winner in winnersList)
            {
                if (winner.Penguins == null)
                    continue;
                foreach (PEPenguin p in winner.Penguins)
                {
                    p.StandingOnFloe = null;
                    p.Rotation *= Vector3.Right + Vector3.Backward;
                }
            }
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            gridNavigation.Update(gameTime);
            bigFloe.Update(gameTime);
            // Every scenery position is an offset from bigFloe.Position, and it is recomputed on
            // each frame, so moving the frame moves the whole scene.
            penguins[0].Position = bigFloe.Position + new Vector3(-120.0f, 0.0f, -180.0f);
            penguins[1].Position = bigFloe.Position + new Vector3(200.0f, 0.0f, -130.0f);
            penguins[2].Position = bigFloe.Position + new Vector3(180.0f, 0.0f, 200.0f);
            penguins[3].Position = bigFloe.Position + new Vector3(-50.0f, 0.0f, 160.0f);
            penguins[4].Position = bigFloe.Position + new Vector3(-240.0f, 0.0f, 190.0f);
            penguins[5].Position = bigFloe.Position + new Vector3(-300.0f, 0.0f, 0.0f);
            penguinsRenderer.Update(gameTime);
            // The fish sit at height 2 while the penguins and avatars sit at 0, which lifts the
            // fish slightly above them.
            strandedFishes[0].Position = bigFloe.Position + new Vector3(-180.0f, 2.0f, -160.0f);
            strandedFishes[1].Position = bigFloe.Position + new Vector3(-80.0f, 2.0f, -110.0f);
            strandedFishes[2].Position = bigFloe.Position + new Vector3(140.0f, 2.0f, -190.0f);
            strandedFishes[3].Position = bigFloe.Position + new Vector3(280.0f, 2.0f, -90.0f);
            strandedFishes[4].Position = bigFloe.Position + new Vector3(80.0f, 2.0f, -20.0f);
            strandedFishes[5].Position = bigFloe.Position + new Vector3(-40.0f, 2.0f, 60.0f);
            strandedFishes[6].Position = bigFloe.Position + new Vector3(290.0f, 2.0f, 110.0f);
            strandedFishes[7].Position = bigFloe.Position + new Vector3(130.0f, 2.0f, 240.0f);
            strandedFishes[8].Position = bigFloe.Position + new Vector3(50.0f, 2.0f, 170.0f);
            strandedFishes[9].Position = bigFloe.Position + new Vector3(-45.0f, 2.0f, 185.0f);
            strandedFishes[10].Position = bigFloe.Position + new Vector3(-130.0f, 2.0f, 200.0f);
            strandedFishes[11].Position = bigFloe.Position + new Vector3(-260.0f, 2.0f, 50.0f);
            strandedFishes[12].Position = bigFloe.Position + new Vector3(30.0f, 2.0f, 220.0f);
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.Update(gameTime);
            }
            nextButtonFloe.Update(gameTime);
            // The winner stands at (100,0,200). The last rank always goes to (-240,0,-130),
            // whether it is index 1, 2 or 3. Middle ranks use (300,0,160) for index 1 and
            // (290,0,20) for index 2. With 3 avatars: index 0 goes to the winner spot, index 1 to
            // (300,0,160) and index 2 to (-240,0,-130). Avatars past index 3 get no position here.
            if (avatars != null)
            {
                if (avatars.Length > 0 && avatars[0] != null)
                {
                    avatars[0].Position = bigFloe.Position + new Vector3(100.0f, 0.0f, 200.0f);
                }
                if (avatars.Length > 1 && avatars[1] != null)
                {
                    if (avatars.Length == 2)
                    {
                        avatars[1].Position = bigFloe.Position + new Vector3(-240.0f, 0.0f, -130.0f);
                    }
                    else
                    {
                        avatars[1].Position = bigFloe.Position + new Vector3(300.0f, 0.0f, 160.0f);
                    }
                }
                if (avatars.Length > 2 && avatars[2] != null)
                {
                    if (avatars.Length == 3)
                    {
                        avatars[2].Position = bigFloe.Position + new Vector3(-240.0f, 0.0f, -130.0f);
                    }
                    else
                    {
                        avatars[2].Position = bigFloe.Position + new Vector3(290.0f, 0.0f, 20.0f);
                    }
                }
                if (avatars.Length > 3 && avatars[3] != null)
                {
                    avatars[3].Position = bigFloe.Position + new Vector3(-240.0f, 0.0f, -130.0f);
                }
                foreach (PEAvatar avatar in avatars)
                {
                    if (avatar != null)
                    {
                        avatar.Update(gameTime);
                    }
                }
            }
            {
                for (int i = 0; i < winnersList.Length; ++i)
                {
                    if (winnersList[i].Penguins != null)
                    {
                        for (int j = 0; j < winnersList[i].Penguins.Length; ++j)
                        {
                            // Row i is the player's rank and column j the penguin. Columns are 50
                            // apart and rows are 50 apart, with a small jitter of up to 8 on x and
                            // 6 on z. Example for i=1, j=2: x = -W/2 + 460 + 100 + (3%3)*4 = -W/2
                            // + 560 and z = -H/2 + 200 + 50 + (2%3)*3 = -H/2 + 256. Here W and H
                            // are the panel size.
                            winnersList[i].Penguins[j].Position = bigFloe.Position + new Vector3(-bigFloe.GUIPanel.Size.X/2 + 460 + 50*j + (i + j)%3*4, 0.0f, -bigFloe.GUIPanel.Size.Y/2 + 200 + 50*i + i*j%3*3);
                            winnersList[i].Penguins[j].Update(gameTime);
                        }
                    }
                }
                // Cancel acts as a shortcut for the button: it counts as pressing it, and it also
                // counts as hovering while cancel is down or was down on the last frame. The
                // previous-frame check keeps the button hovered on the frame cancel is let go,
                // while the state passed in is already Released.
                nextButton.Update(gameTime, gridNavigation.HoveredControllable == nextButton || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed, (game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed) ? ButtonState.Pressed : ButtonState.Released);
                // The floe lights up whenever the button is hovered, which includes while cancel
                // is held.
                nextButtonFloe.Highlight = nextButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            }
            if (nextButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                // The players are reset before the frame switches away.
                game.playerManager.Reset();
                foreach (PEPlayer winner in winnersList)
                {
                    if (winner.Penguins != null)
                    {
                        foreach (PEPenguin p in winner.Penguins)
                        {
                            // The winners' penguins are made visible and then start blending out
                            // as the screen is left.
                            p.IsVisible = true;
                            p.BlendOut();
                        }
                    }
                }
                // The destination is picked with the same multiplayer test Initialize used to
                // label the button.
                if (game.IsMultiplayerActive)
                {
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.PlayerSetup;
                }
                else
                {
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
                }
            }
        }

        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            // Draw order: scenery penguins, fish, avatars, the winners' penguins, then the two
            // floes last. Like the other methods that read avatars and winnersList, this expects
            // Initialize to have run first.
            penguinsRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            foreach (PEAvatar avatar in avatars)
            {
                if (avatar != null)
                {
                    avatar.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                }
            }
            foreach (PEPlayer winner in winnersList)
            {
                if (winner.Penguins != null)
                {
                    foreach (PEPenguin p in winner.Penguins)
                    {
                        p.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                    }
                }
            }
            bigFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            nextButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        public override void DrawTextures()
        {
            string measureString;
            Vector2 textScale;
            ushort placeNumber = 1;
            // A zero scale from BeginDrawTexture means there is nothing to draw into. The method
            // then returns without calling EndDrawTexture or drawing the button panel.
            if ((textScale = bigFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero)
            {
                return;
            }
            // Layout values are in panel units and are multiplied by textScale. The caption is
            // centred: its x is half the panel width minus half of the measured width scaled by
            // 0.55.
            game.guiManager.spriteBatch.DrawString(standardFont, measureString=game.rm.GetString("Score"), new Vector2(bigFloe.GUIPanel.Size.X/2 - standardFont.MeasureString(measureString).X*0.55f/2.0f, 40)*textScale, PEGame.FontColor_Caption, 0.0f, Vector2.Zero, textScale*0.55f, SpriteEffects.None, 0.0f);
            // The four column headers sit at x = 10, 120, 290 and 355 on y = 105, at scale 0.35.
            // The values below them are aligned to these same x positions.
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Score_Place"), new Vector2(10, 105)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Score_Name"), new Vector2(120, 105)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Score_Fishes"), new Vector2(290, 105)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Score_Floes"), new Vector2(355, 105)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
            // Row i is drawn at y = 155 + 50*i, in the same order as winnersList.
            for (int i = 0; i < winnersList.Length; ++i)
            {
                // The place number is centred under the Place header: x = 10 + headerWidth*0.35/2
                // - numberWidth*0.35/2. The fish and floe counts below use the same centring under
                // their own headers.
                game.guiManager.spriteBatch.DrawString(standardFont, measureString=string.Format("{0}.", placeNumber), new Vector2(10 + standardFont.MeasureString(game.rm.GetString("Score_Place")).X*0.35f/2.0f - standardFont.MeasureString(measureString).X*0.35f/2.0f, 155 + i*50)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
                game.guiManager.spriteBatch.DrawString(standardFont, winnersList[i].Name, new Vector2(120, 155 + i*50)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
                game.guiManager.spriteBatch.DrawString(standardFont, measureString=string.Format("{0}", winnersList[i].EatenFishesCount), new Vector2(290 + standardFont.MeasureString(game.rm.GetString("Score_Fishes")).X*0.35f/2.0f - standardFont.MeasureString(measureString).X*0.35f/2.0f, 155 + i*50)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
                game.guiManager.spriteBatch.DrawString(standardFont, measureString=string.Format("{0}", winnersList[i].VisitedFloesCount), new Vector2(355 + standardFont.MeasureString(game.rm.GetString("Score_Floes")).X*0.35f/2.0f - standardFont.MeasureString(measureString).X*0.35f/2.0f, 155 + i*50)*textScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, textScale*0.35f, SpriteEffects.None, 0.0f);
                if (winnersList[i].GamerPicture != null)
                {
                    // The gamer picture is a 30x30 square at x = 75, between the place and name
                    // columns. It sits 3 units lower than the text of its row.
                    game.guiManager.spriteBatch.Draw(winnersList[i].GamerPicture, new Rectangle((int)(75.0f*textScale.X), (int)((158 + i*50)*textScale.Y), (int)(30.0f*textScale.X), (int)(30.0f*textScale.Y)), Color.White);
                }
                // Places are dense: the number goes up only when the next player's fish or floe
                // count differs. Ties are adjacent because the list is sorted on the same two
                // counts. Example: (5 fish, 3 floes), (5, 3), (4, 7) shows places 1, 1, 2.
                if (i < winnersList.Length - 1)
                {
                    if (winnersList[i].EatenFishesCount != winnersList[i + 1].EatenFishesCount || winnersList[i].VisitedFloesCount != winnersList[i + 1].VisitedFloesCount)
                    {
                        ++placeNumber;
                    }
                }
            }
            // The score table panel is finished before the next button's panel is drawn with the
            // button on it.
            bigFloe.GUIPanel.EndDrawTexture();
            nextButtonFloe.GUIPanel.DrawTextureWithControllable(nextButton);
        }

        public override void BlendIn()
        {
            base.BlendIn();
            // Blending in reaches the scenery, both floes, the winners' penguins and every
            // non-null avatar; BlendOut below mirrors this list.
            foreach (PEPenguin penguin in penguins)
            {
                penguin.BlendIn();
            }
            foreach (PEStrandedFish strandedFish in strandedFishes)
            {
                strandedFish.BlendIn();
            }
            bigFloe.BlendIn();
            nextButtonFloe.BlendIn();
            foreach (PEPlayer winner in winnersList)
            {
                if (winner.Penguins != null)
                {
                    foreach (PEPenguin p in winner.Penguins)
                    {
                        p.BlendIn();
                    }
                }
            }
            foreach (PEAvatar avatar in avatars)
            {
                if (avatar != null)
                {
                    avatar.BlendIn();
                }
            }
        }

        public override void BlendOut()
        {
            base.BlendOut();
            foreach (PEPenguin penguin in penguins)
            {
                penguin.BlendOut();
            }
            foreach (PEStrandedFish strandedFish in strandedFishes)
            {
                strandedFish.BlendOut();
            }
            bigFloe.BlendOut();
            nextButtonFloe.BlendOut();
            foreach (PEPlayer winner in winnersList)
            {
                if (winner.Penguins != null)
                {
                    foreach (PEPenguin p in winner.Penguins)
                    {
                        p.BlendOut();
                    }
                }
            }
            foreach (PEAvatar avatar in avatars)
            {
                if (avatar != null)
                {
                    avatar.BlendOut();
                }
            }
        }

        /// <summary>
        /// Null players sort last. Otherwise more eaten fish ranks first, and on equal fish more
        /// visited floes ranks first. Example: x with 4 fish against y with 6 returns 1, so y comes
        /// first.
        /// </summary>
        private static int ComparePlayersByScore(PEPlayer x, PEPlayer y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            if (x == null)
            {
                return 1;
            }
            else if (y == null)
            {
                return -1;
            }
            else
            {
                ushort xCount = x.EatenFishesCount;
                ushort yCount = y.EatenFishesCount;
                if (xCount < yCount)
                {
                    return 1;
                }
                if (xCount > yCount)
                {
                    return -1;
                }
                // The same locals then hold the floe counts for the tie-break.
                xCount = x.VisitedFloesCount;
                yCount = y.VisitedFloesCount;
                if (xCount < yCount)
                {
                    return 1;
                }
                if (xCount > yCount)
                {
                    return -1;
                }
                // Players equal on both counts return 0, and Array.Sort is not stable, so the
                // order of tied players is not fixed. Their displayed place numbers are still the
                // same.
                return 0;
            }
        }

        public override Vector3 Position
        {
            get
            {
                return position;
            }
            set
            {
                // Only the two floes are placed here: the big floe 50 units back on z, and the
                // button floe at (220,0,320). Update places everything else relative to the big
                // floe.
                position = value;
                bigFloe.Position = position + new Vector3(0.0f, 0.0f, -50.0f);
                nextButtonFloe.Position = position + new Vector3(220.0f, 0.0f, 320.0f);
            }
        }

        public override bool Visible
        {
            get
            {
                // The frame reports itself as visible exactly when the big floe is.
                return bigFloe.IsVisible;
            }
        }
    }
}
