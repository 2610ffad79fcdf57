/*
 * Builds and runs the main menu scene: nine letter floes, a floe carrying two penguins and
 * stranded fish, three randomly shaped floes, and five button floes whose GUI panels hold the
 * credits, singleplayer, multiplayer, options and exit buttons. The Position setter lays out the
 * floes relative to the frame. Update places the penguins, fish and avatar relative to their floes
 * after those floes update, and turns button presses into frame changes or Guide message boxes.
 * Fish are drawn only through one instanced renderer per fish type. Everything starts hidden, and
 * Visible follows the singleplayer button floe.
 */
#region Using Statements
using System;
using System.Text;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Packeis
{
    public class PEMainMenuFrame : PEFrame
    {
        PEGame.SupportedLanguages charactersLanguage;
        PECharacterFloe[] characters;
        PEFloe penguinFloe;
        PEFloe[] funnyFloes;
        PEPenguin[] penguins;
        TimeSpan[] penguinsEmoteTimers;
        PEStrandedFish[] strandedFishes;
        PEInstancedModelRenderer[] strandedFishesRenderer;
        PEGUIFloe creditsButtonFloe;
        PEGUIFloe singleplayerButtonFloe;
        PEGUIFloe multiplayerButtonFloe;
        PEGUIFloe optionsButtonFloe;
        PEGUIFloe exitButtonFloe;
        PEButton creditsButton;
        PEButton singleplayerButton;
        PEButton multiplayerButton;
        PEButton optionsButton;
        PEButton exitButton;
        PEAvatar avatar;

        PEGridNavigation gridNavigation;


        
        public PEMainMenuFrame(PEGame game) : base(game)
        {
            charactersLanguage = game.settings.general.language;
            // Nine letter floes whose rotations fan out evenly about the middle one, index 4,
            // which keeps its default rotation. Index 0 turns 0.8 × PiOver4 (36 degrees) about the
            // up axis and index 8 turns the same amount the other way, in steps of 9 degrees.
            characters = new PECharacterFloe[9];
            characters[0] = new PECharacterFloe(game, 'P');
            characters[1] = new PECharacterFloe(game, 'I');
            characters[2] = new PECharacterFloe(game, 'N');
            characters[3] = new PECharacterFloe(game, 'G');

            characters[4] = new PECharacterFloe(game, 'V');

            characters[5] = new PECharacterFloe(game, 'I');
            characters[6] = new PECharacterFloe(game, 'N');
            characters[7] = new PECharacterFloe(game, 'A');
            characters[8] = new PECharacterFloe(game, 'S');
            characters[0].Rotation = Vector3.Up * MathHelper.PiOver4 * 0.8f;
            characters[1].Rotation = Vector3.Up * MathHelper.PiOver4 * 0.6f;
            characters[2].Rotation = Vector3.Up * MathHelper.PiOver4 * 0.4f;
            characters[3].Rotation = Vector3.Up * MathHelper.PiOver4 * 0.2f;

            characters[5].Rotation = Vector3.Up * -MathHelper.PiOver4 * 0.2f;
            characters[6].Rotation = Vector3.Up * -MathHelper.PiOver4 * 0.4f;
            characters[7].Rotation = Vector3.Up * -MathHelper.PiOver4 * 0.6f;
            characters[8].Rotation = Vector3.Up * -MathHelper.PiOver4 * 0.8f;
            foreach (PECharacterFloe character in characters)
            {
                character.IsVisible = false;
            }

            penguinFloe = new PEFloe(game, PEFloe.FloeShape.Smaller);
            // The penguin floe is turned -PiOver4 about the up axis; the penguins that ride on it
            // get their own rotations further down.
            penguinFloe.IsVisible = false;
            penguinFloe.Rotation = Vector3.Up * -MathHelper.PiOver4;



            funnyFloes = new PEFloe[3];
            for (int i = 0; i < funnyFloes.Length; i++)
            {
                // Random.Next() is never negative, so the remainder is 0 to 3 and every case
                // assigns a shape; the IsVisible line below therefore never meets a null entry.
                // Each of the three floes picks its shape on its own, so shapes can repeat.
                switch (game.randomizer.Next() % 4)
                {
                    case 0:
                        funnyFloes[i] = new PEFloe(game, PEFloe.FloeShape.Bagel);
                        break;
                    case 1:
                        funnyFloes[i] = new PEFloe(game, PEFloe.FloeShape.Bird);
                        break;
                    case 2:
                        funnyFloes[i] = new PEFloe(game, PEFloe.FloeShape.Duck);
                        break;
                    case 3:
                        funnyFloes[i] = new PEFloe(game, PEFloe.FloeShape.Star);
                        break;
                }
                funnyFloes[i].IsVisible = false;
            }



            penguins = new PEPenguin[2];
            penguinsEmoteTimers = new TimeSpan[penguins.Length];
            for (int i = 0; i < penguins.Length; i++)
            {
                penguins[i] = new PEPenguin(game, null, Color.White);
                penguins[i].IsVisible = false;
                // Multiplying component by component with Right + Backward, which is (1,0,1),
                // clears the Y (up-axis) part of each penguin's rotation and keeps X and Z. The
                // two lines after the loop then turn the penguins PiOver4/2, 22.5 degrees, in
                // opposite directions.
                penguins[i].Rotation *= Vector3.Right + Vector3.Backward;
            }
            penguins[0].Rotation += Vector3.Up * MathHelper.PiOver4 / 2;
            penguins[1].Rotation += Vector3.Up * -MathHelper.PiOver4 / 2;





            // Thirteen fish: indices 0 to 8 sit on the penguin floe, 9 on the multiplayer floe, 10
            // on the options floe, and 11 and 12 on the exit floe, as placed in Update.
            strandedFishes = new PEStrandedFish[9 + 1 + 1 + 2];
            // One instanced renderer per fish type, each batching every fish of that type.
            strandedFishesRenderer = new PEInstancedModelRenderer[PEStrandedFish.FishTypeCount];
            for (int i = 0; i < strandedFishesRenderer.Length; i++)
            {
                strandedFishesRenderer[i] = new PEInstancedModelRenderer(game);
            }
            for (int i = 0; i < strandedFishes.Length; i++)
            {
                strandedFishes[i] = new PEStrandedFish(game);
                strandedFishes[i].IsVisible = false;
                // Each fish goes into the renderer chosen by its FishType, so FishType
                // must stay within 0..1. The renderers draw the fish; Draw never draws single
                // fish.
                strandedFishesRenderer[strandedFishes[i].FishType].Models.Add(strandedFishes[i]);
            }



            creditsButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1_Flipped);
            creditsButtonFloe.IsVisible = false;
            singleplayerButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1);
            singleplayerButtonFloe.IsVisible = false;
            multiplayerButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
            multiplayerButtonFloe.IsVisible = false;
            optionsButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round1);
            optionsButtonFloe.IsVisible = false;
            exitButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
            exitButtonFloe.IsVisible = false;

            // Labels are looked up by key in game.rm once, at construction, and passed to the
            // buttons as text.
            creditsButton = new PEButton(game, game.rm.GetString("MainMenu_Credits"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            singleplayerButton = new PEButton(game, game.rm.GetString("MainMenu_Singleplayer"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            multiplayerButton = new PEButton(game, game.rm.GetString("MainMenu_Multiplayer"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            optionsButton = new PEButton(game, game.rm.GetString("MainMenu_Options"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            exitButton = new PEButton(game, game.rm.GetString("MainMenu_Exit"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);

            // Each button takes its floe panel's size, so its area matches the panel it is paired
            // with in DrawTextures.
            creditsButton.Size = creditsButtonFloe.GUIPanel.Size;
            singleplayerButton.Size = singleplayerButtonFloe.GUIPanel.Size;
            multiplayerButton.Size = multiplayerButtonFloe.GUIPanel.Size;
            optionsButton.Size = optionsButtonFloe.GUIPanel.Size;
            exitButton.Size = exitButtonFloe.GUIPanel.Size;



            // A 2-by-5 grid: the four main buttons fill cells (0,0) to (0,3) and credits sits
            // alone at (1,4). Starting the hover at Point.Zero selects singleplayerButton.
            gridNavigation = new PEGridNavigation(game, 2, 5);
            gridNavigation.SetControllable(0, 0, singleplayerButton, singleplayerButtonFloe);
            gridNavigation.SetControllable(0, 1, multiplayerButton, multiplayerButtonFloe);
            gridNavigation.SetControllable(0, 2, optionsButton, optionsButtonFloe);
            gridNavigation.SetControllable(0, 3, exitButton, exitButtonFloe);
            gridNavigation.SetControllable(1, 4, creditsButton, creditsButtonFloe);
            gridNavigation.HoveredPosition = Point.Zero;

            // Moves the frame 200 units left of the base default, from (-20,0,0) to a standard
            // position of (-220,0,0). Going through the Position setter lays out every floe now.
            // blendInPosition and blendOutPosition keep the values computed from the base default,
            // so a blend-in starts at (980,0,0).
            Position = standardPosition = Position + new Vector3(-200, 0, 0);
        }



        public override void LoadContent(ContentManager contentManager)
        {
            // Calling the base first rejects a null ContentManager before any child loads.
            base.LoadContent(contentManager);
            
            foreach (PECharacterFloe character in characters)
            {
                character.LoadContent(contentManager);
            }

            penguinFloe.LoadContent(contentManager);

            foreach (PEFloe funnyFloe in funnyFloes)
            {
                funnyFloe.LoadContent(contentManager);
            }

            foreach (PEPenguin penguin in penguins)
            {
                penguin.LoadContent(contentManager);
            }

            // Fish load through their renderers, not one by one.
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.LoadContent(contentManager);
            }
            
            creditsButtonFloe.LoadContent(contentManager);
            singleplayerButtonFloe.LoadContent(contentManager);
            multiplayerButtonFloe.LoadContent(contentManager);
            optionsButtonFloe.LoadContent(contentManager);
            exitButtonFloe.LoadContent(contentManager);

            creditsButton.LoadContent(contentManager);
            singleplayerButton.LoadContent(contentManager);
            multiplayerButton.LoadContent(contentManager);
            optionsButton.LoadContent(contentManager);
            exitButton.LoadContent(contentManager);
        }
        public override void Initialize()
        {
            base.Initialize();

            // The avatar needs an active player in slot 0. When there is none yet, Update tries
            // again every frame, and the null check on avatar keeps it from being built twice.
            if (avatar == null && game.playerManager.ActivePlayers[0] != null)
            {
                avatar = new PEAvatar(game, game.playerManager.ActivePlayers[0], Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Celebrate);
                avatar.LoadContent(game.Content);
            }

            // Reaching the main menu ends multiplayer: the flag is cleared, the network object is
            // disposed and the players are rearranged, in that order.
            if (game.IsMultiplayerActive)
            {
                game.IsMultiplayerActive = false;
                game.network.Dispose();
                game.playerManager.RearrangePlayers();
            }
        }



        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Navigation updates before the buttons, so HoveredControllable reflects this frame's
            // input when the buttons read it below.
            gridNavigation.Update(gameTime);



            if (avatar == null && game.playerManager.ActivePlayers[0] != null)
            {
                avatar = new PEAvatar(game, game.playerManager.ActivePlayers[0], Microsoft.Xna.Framework.GamerServices.AvatarAnimationPreset.Celebrate);
                avatar.LoadContent(game.Content);
            }



            // Each penguin has its own emote schedule. A timer starts at zero Ticks, so on the
            // first frame only the lower check runs and sets the first emote 5 to 9 seconds ahead
            // (Random.Next(5, 10) excludes 10). When a timer expires, an idle penguin cheers on an
            // odd random number and gets a shorter 3-to-4-second timer; otherwise it beckons. A
            // penguin that is not idle is set back to idle.
            for (int i = 0; i < penguins.Length; i++)
            {
                if (gameTime.TotalGameTime > penguinsEmoteTimers[i])
                {
                    if (penguinsEmoteTimers[i].Ticks != 0)
                    {
                        if (penguins[i].IsIdle)
                        {
                            if (game.randomizer.Next() % 2 > 0)
                            {
                                penguins[i].DoCheer();

                                penguinsEmoteTimers[i] = gameTime.TotalGameTime + new TimeSpan(0, 0, game.randomizer.Next(3, 5));
                            }
                            else
                            {
                                penguins[i].DoBeckon();
                            }
                        }
                        else
                        {
                            penguins[i].DoIdle();
                        }
                    }

                    // Only a cheer has moved the timer into the future, so this check skips that
                    // case. After a beckon or a return to idle, it sets the next expiry 5 to 9
                    // seconds ahead.
                    if (gameTime.TotalGameTime > penguinsEmoteTimers[i])
                    {
                        penguinsEmoteTimers[i] = gameTime.TotalGameTime + new TimeSpan(0, 0, game.randomizer.Next(5, 10));
                    }
                }
            }



            foreach (PECharacterFloe character in characters)
            {
                character.Update(gameTime);
            }
            penguinFloe.Update(gameTime);
            foreach (PEFloe funnyFloe in funnyFloes)
            {
                funnyFloe.Update(gameTime);
            }
            // Penguins, fish and the avatar are placed after penguinFloe.Update, so they follow
            // this frame's floe position; the fish sit 2 units above it.
            penguins[0].Position = penguinFloe.Position + new Vector3(-60, 0, -80);
            penguins[1].Position = penguinFloe.Position + new Vector3(80, 0, 80);
            foreach (PEPenguin penguin in penguins)
            {
                penguin.Update(gameTime);
            }
            strandedFishes[0].Position = penguinFloe.Position + new Vector3(-30, 2, -20);
            strandedFishes[1].Position = penguinFloe.Position + new Vector3(-10, 2, 30);
            strandedFishes[2].Position = penguinFloe.Position + new Vector3(30, 2, 50);
            strandedFishes[3].Position = penguinFloe.Position + new Vector3(-10, 2, -50);
            strandedFishes[4].Position = penguinFloe.Position + new Vector3(30, 2, -20);
            strandedFishes[5].Position = penguinFloe.Position + new Vector3(80, 2, 20);
            strandedFishes[6].Position = penguinFloe.Position + new Vector3(-70, 2, -30);
            strandedFishes[7].Position = penguinFloe.Position + new Vector3(70, 2, 50);
            strandedFishes[8].Position = penguinFloe.Position + new Vector3(20, 2, 10);
            if (avatar != null)
            {
                avatar.Position = penguinFloe.Position + new Vector3(0, 2, 0);
                // The avatar stands 2 units above the centre of the penguin floe and updates only
                // once it exists.
                avatar.Update(gameTime); 
            }
            creditsButtonFloe.Update(gameTime);
            singleplayerButtonFloe.Update(gameTime);
            multiplayerButtonFloe.Update(gameTime);
            // Each fish on a button floe is placed right after that floe's Update, for the same
            // reason.
            strandedFishes[9].Position = multiplayerButtonFloe.Position + new Vector3(-20, 2, -30);
            optionsButtonFloe.Update(gameTime);
            strandedFishes[10].Position = optionsButtonFloe.Position + new Vector3(10, 2, 20);
            exitButtonFloe.Update(gameTime);
            strandedFishes[11].Position = exitButtonFloe.Position + new Vector3(-30, 2, -30);
            strandedFishes[12].Position = exitButtonFloe.Position + new Vector3(20, 2, 30);
            // Renderers update only after all thirteen fish have their new positions.
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.Update(gameTime);
            }



            // A button counts as hovered only when the grid navigation points at it, and its
            // floe's highlight mirrors that state.
            creditsButton.Update(gameTime, gridNavigation.HoveredControllable == creditsButton, game.guiManager.CurrentUIButtonStates.select);
            creditsButtonFloe.Highlight = creditsButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            singleplayerButton.Update(gameTime, gridNavigation.HoveredControllable == singleplayerButton, game.guiManager.CurrentUIButtonStates.select);
            singleplayerButtonFloe.Highlight = singleplayerButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            multiplayerButton.Update(gameTime, gridNavigation.HoveredControllable == multiplayerButton, game.guiManager.CurrentUIButtonStates.select);
            multiplayerButtonFloe.Highlight = multiplayerButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            optionsButton.Update(gameTime, gridNavigation.HoveredControllable == optionsButton, game.guiManager.CurrentUIButtonStates.select);
            optionsButtonFloe.Highlight = optionsButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            exitButton.Update(gameTime, gridNavigation.HoveredControllable == exitButton, game.guiManager.CurrentUIButtonStates.select);
            exitButtonFloe.Highlight = exitButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            // The press checks are separate ifs. Each one that fires plays the button sound and
            // sets the GUI manager's current frame, except exit, which ends the game.
            if (creditsButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.Credits;
            }
            if (singleplayerButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.PlayerSetup;
            }
            if (multiplayerButton.IsPressedAndReleased)
            {
                // Scans the four local player slots, counting only slots that hold a
                // PESignedInPlayer with a non-null SignedInGamer. Any such player not on Live
                // clears playersSignedInToLive, and any player without the online-session
                // privilege clears playersAllowOnlineSessions. With no signed-in players, both
                // stay true.
                ushort index;
                bool playersSignedInToLive = true, playersAllowOnlineSessions = true;
                for (index = 0; index < 4; index++)
                {
                    if (game.playerManager.LocalPlayers[index] != null && game.playerManager.LocalPlayers[index] is PESignedInPlayer
                        && (game.playerManager.LocalPlayers[index] as PESignedInPlayer).SignedInGamer != null)
                    {
                        if (!(game.playerManager.LocalPlayers[index] as PESignedInPlayer).SignedInGamer.IsSignedInToLive)
                        {
                            playersSignedInToLive = false;
                        }
                        if (!(game.playerManager.LocalPlayers[index] as PESignedInPlayer).SignedInGamer.Privileges.AllowOnlineSessions)
                        {
                            playersAllowOnlineSessions = false;
                        }
                    }
                }

                // Checks run in order of priority: trial mode, then whether the last acting player
                // is signed in, then Live sign-in, then online privileges. The multiplayer frame
                // opens only when all of them pass.
                if (Guide.IsTrialMode)
                {
                    // Players allowed to buy content get a second option and a callback that can
                    // open the marketplace; others get a single button and no callback.
                    if (game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) != null && game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) is PESignedInPlayer
                        && ((game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) as PESignedInPlayer).SignedInGamer).Privileges.AllowPurchaseContent)
                    {
                        string title = game.rm.GetString("MainMenu_MessageBox_NoFullVersion_Caption");
                        string message = game.rm.GetString("MainMenu_MessageBox_NoFullVersion_Text");
                        string[] options = new string[] { game.rm.GetString("MainMenu_MessageBox_NoFullVersion_BuyFullVersion"), game.rm.GetString("MainMenu_MessageBox_NoFullVersion_BackToGame") };

                        // Option 0 is the default button. The current thread is passed only as a
                        // non-null state, so the callback's null check lets it through.
                        Guide.BeginShowMessageBox(title, message, options, 0, MessageBoxIcon.Error, MessageBox_NoFullVersion, Thread.CurrentThread);
                    }
                    else
                    {
                        string title = game.rm.GetString("MainMenu_MessageBox_NoFullVersion_Caption");
                        string message = game.rm.GetString("MainMenu_MessageBox_NoFullVersion_Text");
                        string[] options = new string[] { game.rm.GetString("MainMenu_MessageBox_NoFullVersion_BackToGame") };

                        Guide.BeginShowMessageBox(title, message, options, 0, MessageBoxIcon.Error, null, null);
                    }
                }
                else if (game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) == null || !(game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) is PESignedInPlayer) || (game.playerManager.GetPlayer(game.guiManager.LastActingPlayerIndex) as PESignedInPlayer).SignedInGamer == null)
                {
                    // Reached when the last acting player has no PESignedInPlayer entry or no
                    // gamer; choosing option 0 makes the callback open the sign-in screen.
                    string title = game.rm.GetString("MainMenu_MessageBox_NotSignedIn_Caption");
                    string message = game.rm.GetString("MainMenu_MessageBox_NotSignedIn_Text");
                    string[] options = new string[] { game.rm.GetString("MainMenu_MessageBox_NotSignedIn_SignIn"), game.rm.GetString("MainMenu_MessageBox_NotSignedIn_BackToGame") };

                    Guide.BeginShowMessageBox(title, message, options, 0, MessageBoxIcon.Alert, MessageBox_NotSignedIn, Thread.CurrentThread);
                }
                else if (!playersSignedInToLive)
                {
                    string title = game.rm.GetString("MainMenu_MessageBox_NotSignedInToLive_Caption");
                    string message = game.rm.GetString("MainMenu_MessageBox_NotSignedInToLive_Text");
                    string[] options = new string[] { game.rm.GetString("MainMenu_MessageBox_NotSignedInToLive_BackToGame") };

                    Guide.BeginShowMessageBox(title, message, options, 0, MessageBoxIcon.Error, null, null);
                }
                else if (!playersAllowOnlineSessions)
                {
                    string title = game.rm.GetString("MainMenu_MessageBox_NoGoldAccount_Caption");
                    string message = game.rm.GetString("MainMenu_MessageBox_NoGoldAccount_Text");
                    string[] options = new string[] { game.rm.GetString("MainMenu_MessageBox_NoGoldAccount_BackToGame") };

                    Guide.BeginShowMessageBox(title, message, options, 0, MessageBoxIcon.Error, null, null);
                }
                else
                {
                    game.soundSystem.Play("Button");
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.Multiplayer;
                }
            }
            if (optionsButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.Options;
            }
            if (exitButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.Exit();
            }
        }

        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight) 
        {
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);



            foreach (PECharacterFloe character in characters)
            {
                character.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            
            penguinFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            
            foreach (PEFloe funnyFloe in funnyFloes)
            {
                funnyFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            
            foreach (PEPenguin penguin in penguins)
            {
                penguin.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            
            foreach (PEInstancedModelRenderer fishRenderer in strandedFishesRenderer)
            {
                fishRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }

            if (avatar != null)
            {
                avatar.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            
            // The button floes draw their panels as 3D models here; the buttons reach those panels
            // through DrawTextures.
            creditsButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            singleplayerButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            multiplayerButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            optionsButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            exitButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        /// <summary>
        /// Hands each button to its floe's GUIPanel through DrawTextureWithControllable, using the
        /// same button-to-floe pairs as the grid navigation cells.
        /// </summary>
        public override void DrawTextures()
        {
            creditsButtonFloe.GUIPanel.DrawTextureWithControllable(creditsButton);
            singleplayerButtonFloe.GUIPanel.DrawTextureWithControllable(singleplayerButton);
            multiplayerButtonFloe.GUIPanel.DrawTextureWithControllable(multiplayerButton);
            optionsButtonFloe.GUIPanel.DrawTextureWithControllable(optionsButton);
            exitButtonFloe.GUIPanel.DrawTextureWithControllable(exitButton);
        }



        public override void BlendIn()
        {
            // The base call resets the blend state and sets Position to blendInPosition. Through
            // this class's setter, that moves every floe to its offset from there before each
            // child starts its own blend-in.
            base.BlendIn();

            foreach (PECharacterFloe character in characters)
            {
                character.BlendIn();
            }

            penguinFloe.BlendIn();

            foreach (PEFloe funnyFloe in funnyFloes)
            {
                funnyFloe.BlendIn();
            }

            foreach (PEPenguin penguin in penguins)
            {
                penguin.BlendIn();
            }

            // Fish blend one by one, even though their renderers draw them.
            foreach (PEStrandedFish strandedFish in strandedFishes)
            {
                strandedFish.BlendIn();
            }

            // The avatar blends only if Initialize or Update has already created it; one created
            // later skips this blend.
            if (avatar != null)
            {
                avatar.BlendIn();
            }

            creditsButtonFloe.BlendIn();
            singleplayerButtonFloe.BlendIn();
            multiplayerButtonFloe.BlendIn();
            optionsButtonFloe.BlendIn();
            exitButtonFloe.BlendIn();
        }

        public override void BlendOut()
        {
            // The base call puts the frame back at standardPosition, laying out the floes there,
            // before the children start blending out.
            base.BlendOut();

            foreach (PECharacterFloe character in characters)
            {
                character.BlendOut();
            }

            penguinFloe.BlendOut();

            foreach (PEFloe funnyFloe in funnyFloes)
            {
                funnyFloe.BlendOut();
            }

            foreach (PEPenguin penguin in penguins)
            {
                penguin.BlendOut();
            }

            foreach (PEStrandedFish strandedFish in strandedFishes)
            {
                strandedFish.BlendOut();
            }

            if (avatar != null)
            {
                avatar.BlendOut();
            }

            creditsButtonFloe.BlendOut();
            singleplayerButtonFloe.BlendOut();
            multiplayerButtonFloe.BlendOut();
            optionsButtonFloe.BlendOut();
            exitButtonFloe.BlendOut();
        }

        /// <summary>
        /// Runs when the trial message box closes. Option 0 is the buy option. The callback polls
        /// Guide.IsVisible every 100 ms until the box is gone, because the Guide cannot open
        /// another screen while one is visible, and then opens the marketplace for the last acting
        /// player. Any exception is stored in game.exception instead of leaving the callback.
        /// </summary>
        private void MessageBox_NoFullVersion(IAsyncResult ar)
        {
            try
            {
                if (ar.AsyncState == null)
                {
                    return;
                }

                int? result;
                result = Guide.EndShowMessageBox(ar);
                if (result.HasValue)
                {
                    if (result == 0 && result != null)
                    {
                        while (Guide.IsVisible)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        Guide.ShowMarketplace(game.guiManager.LastActingPlayerIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                game.exception = ex;
            }
        }

        /// <summary>
        /// Follows the same flow as MessageBox_NoFullVersion, with option 0 as sign-in. Once the
        /// box closes, ShowSignIn opens one pane limited to online profiles.
        /// </summary>
        private void MessageBox_NotSignedIn(IAsyncResult ar)
        {
            try
            {
                if (ar.AsyncState == null)
                {
                    return;
                }

                int? result;
                result = Guide.EndShowMessageBox(ar);
                if (result.HasValue)
                {
                    if (result == 0 && result != null)
                    {
                        while (Guide.IsVisible)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        Guide.ShowSignIn(1, true);
                    }
                }
            }
            catch (Exception ex)
            {
                game.exception = ex;
            }
        }



        /// <summary>
        /// Places the letter floes, button floes and other floes at fixed offsets from the frame.
        /// The letters run along an arc from x -170 to 465, and z reaches -225 at the middle
        /// letter. With the standard position (-220,0,0), singleplayerButtonFloe lands at
        /// (-190,0,0). Penguins, fish and the avatar are placed in Update instead, relative to
        /// their floes.
        /// </summary>
        public override Vector3 Position
        {
            get { return position; }
            set 
            {
                position = value;

                characters[0].Position = position + new Vector3(-170, 0, -105);
                characters[1].Position = position + new Vector3(-100, 0, -147);
                characters[2].Position = position + new Vector3(-30, 0, -190);
                characters[3].Position = position + new Vector3(60, 0, -215);
                characters[4].Position = position + new Vector3(150, 0, -225);
                characters[5].Position = position + new Vector3(230, 0, -215);
                characters[6].Position = position + new Vector3(305, 0, -195);
                characters[7].Position = position + new Vector3(390, 0, -155);
                characters[8].Position = position + new Vector3(465, 0, -105);

                penguinFloe.Position = position + new Vector3(300, 0, 120);

                funnyFloes[0].Position = position + new Vector3(220, 0, 280);
                funnyFloes[1].Position = position + new Vector3(250, 0, -90);
                funnyFloes[2].Position = position + new Vector3(420, 0, 50);

                creditsButtonFloe.Position = position + new Vector3(390, 0, 330);
                singleplayerButtonFloe.Position = position + new Vector3(30, 0, 0);
                multiplayerButtonFloe.Position = position + new Vector3(-50, 0, 100);
                optionsButtonFloe.Position = position + new Vector3(20, 0, 210);
                exitButtonFloe.Position = position + new Vector3(-20, 0, 330);
            }
        }

        /// <summary>
        /// The frame counts as visible while singleplayerButtonFloe is visible; every part starts
        /// hidden in the constructor.
        /// </summary>
        public override bool Visible
        {
            get { return singleplayerButtonFloe.IsVisible; }
        }
    }
}
