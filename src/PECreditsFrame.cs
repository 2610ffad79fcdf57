/*
 * Builds and runs the credits screen: a big vertical floe whose panel shows centred credit text
 * and a logo, three randomly shaped decorative floes, six penguins and thirteen fish arranged on
 * the big floe, and a single "next" button on its own floe. The constructor creates every part
 * hidden and registers penguins and fish with instanced renderers, LoadContent loads their assets,
 * and the Position setter places the floes relative to the frame. Each Update re-anchors penguins
 * and fish to the big floe and returns to the main menu when the button is pressed and released.
 * Draw renders the 3D parts and DrawTextures paints the panel text; BlendIn and BlendOut forward
 * to every part.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{
    public class PECreditsFrame : PEFrame
    {
        #region Fields
        SpriteFont                      standardFont;
        SpriteFont                      systemFont;
        SpriteFont                      fatFont;

        /// <summary>
        /// Drawn as its own centred row under the title; it is set only to an empty string here.
        /// </summary>
        string                          versionString;                    

        Texture2D                       companyLogoTexture;

        /// <summary>
        /// Three decorative floes whose shapes are picked at random in the constructor and whose
        /// places are set by the Position setter.
        /// </summary>
        PEFloe[]                        funnyFloes;

        PEPenguin[]                     penguins;
        /// <summary>
        /// Draws all six penguins as instances of one model; the penguins are drawn only through
        /// it, never one by one.
        /// </summary>
        PEInstancedModelRenderer        penguinsRenderer;

        PEStrandedFish[]                strandedFishes;
        /// <summary>
        /// One renderer per fish type, indexed by PEStrandedFish.FishType, so each fish is drawn
        /// through the renderer of its own type.
        /// </summary>
        PEInstancedModelRenderer[]      strandedFishesRenderer;

        /// <summary>
        /// bigFloe carries the credits panel and anchors the penguins and fish; nextButtonFloe
        /// carries the panel that shows nextButton.
        /// </summary>
        PEGUIFloe                       bigFloe;
        PEGUIFloe                       nextButtonFloe;

        PEButton                        nextButton;

        /// <summary>
        /// A 1x1 grid whose only cell is the next button, so keyboard or pad navigation can only
        /// hover that button.
        /// </summary>
        PEGridNavigation                gridNavigation;
        #endregion

        #region Constructor
        /// <summary>
        /// Parts start hidden (IsVisible = false) and renderers are filled here, so LoadContent
        /// must run before Update or Draw.
        /// </summary>
        public PECreditsFrame(PEGame game) : base(game)
        {
            versionString = "";

            funnyFloes = new PEFloe[3];
            for (int index = 0; index < funnyFloes.Length; index++)
            {
                // Random.Next() is never negative, so the remainder is always 0 to 3 and exactly
                // one of the four shapes is chosen.
                switch (game.randomizer.Next() % 4)
                {
                    case 0:
                        funnyFloes[index] = new PEFloe(game, PEFloe.FloeShape.Bagel);
                        break;
                    case 1:
                        funnyFloes[index] = new PEFloe(game, PEFloe.FloeShape.Bird);
                        break;
                    case 2:
                        funnyFloes[index] = new PEFloe(game, PEFloe.FloeShape.Duck);
                        break;
                    case 3:
                        funnyFloes[index] = new PEFloe(game, PEFloe.FloeShape.Star);
                        break;
                }
                // Fires for every index because all four cases assign the element, so it is never
                // null here.
                funnyFloes[index].IsVisible = false;
            }

            penguins = new PEPenguin[6];
            penguinsRenderer = new PEInstancedModelRenderer(game);
            for (int index = 0; index < penguins.Length; index++)
            {
                penguins[index] = new PEPenguin(game, null, Color.White);
                penguins[index].IsVisible = false;
                // Multiplying by (1, 0, 1) zeroes the Y (yaw) component and keeps X and Z, so the
                // yaw offsets added below start from zero.
                penguins[index].Rotation = penguins[index].Rotation * (Vector3.Right + Vector3.Backward);
                penguins[index].DoCheer();
                penguinsRenderer.Models.Add(penguins[index]);
            }
            // Yaw offsets in radians that face each penguin a different way, e.g. PiOver4 / 2 is
            // about 0.39 rad (22.5 degrees) and PiOver4 * 3 is 135 degrees.
            penguins[0].Rotation += Vector3.Up * MathHelper.PiOver4 / 2.0f;
            penguins[1].Rotation += Vector3.Up * MathHelper.PiOver4 / -2.0f;
            penguins[2].Rotation += Vector3.Up * MathHelper.PiOver4 / -3.0f;
            penguins[3].Rotation += Vector3.Up * MathHelper.PiOver4 / 5.0f;
            penguins[4].Rotation += Vector3.Up * MathHelper.PiOver4 * 3.0f;
            penguins[5].Rotation += Vector3.Up * MathHelper.PiOver4 * -1.0f;
            // Penguin 3 is switched from cheering to eating, after DoCheer ran for it in the loop.
            penguins[3].DoEat();

            strandedFishes = new PEStrandedFish[13];
            // Renderers must exist before the fish loop below, which adds each fish to the
            // renderer of its type.
            strandedFishesRenderer = new PEInstancedModelRenderer[PEStrandedFish.FishTypeCount];
            for (int index = 0; index < strandedFishesRenderer.Length; index++)
            {
                strandedFishesRenderer[index] = new PEInstancedModelRenderer(game);
            }
            for (int index = 0; index < strandedFishes.Length; index++)
            {
                strandedFishes[index] = new PEStrandedFish(game);
                strandedFishes[index].IsVisible = false;
                // FishType is read just after construction and used as an index, so it must lie
                // between 0 and FishTypeCount - 1.
                strandedFishesRenderer[strandedFishes[index].FishType].Models.Add(strandedFishes[index]);
            }
            // Fish 9 alone gets a fixed pose: yaw is zeroed as for the penguins, then set to
            // PiOver2 * 6 / 5 = 3π/5, about 108 degrees.
            strandedFishes[9].Rotation = strandedFishes[9].Rotation * (Vector3.Right + Vector3.Backward);
            strandedFishes[9].Rotation += Vector3.Up * MathHelper.PiOver2 * 6.0f / 5.0f;

            bigFloe = new PEGUIFloe(game, PEFloe.FloeShape.Big_Vertical);
            bigFloe.IsVisible = false;

            nextButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
            nextButtonFloe.IsVisible = false;

            nextButton = new PEButton(game, game.rm.GetString("Credits_Next"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
            // The button gets the same size as the button floe's panel, which DrawTextures later
            // paints it into.
            nextButton.Size = nextButtonFloe.GUIPanel.Size;

            gridNavigation = new PEGridNavigation(game, 1, 1);
            gridNavigation.SetControllable(0, 0, nextButton, nextButtonFloe);
            gridNavigation.HoveredPosition = Point.Zero;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads the textures and fonts used by DrawTextures and forwards the content manager to
        /// every part; penguins and fish load through their renderers.
        /// </summary>
        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);
            
            companyLogoTexture = contentManager.Load<Texture2D>("Textures/CompanyLogo");

            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
            systemFont = contentManager.Load<SpriteFont>("Fonts/SystemBold");
            fatFont = contentManager.Load<SpriteFont>("Fonts/Fat");

            for (int index = 0; index < funnyFloes.Length; index++)
            {
                funnyFloes[index].LoadContent(contentManager);
            }
            penguinsRenderer.LoadContent(contentManager);
            for (int index = 0; index < strandedFishesRenderer.Length; index++)
            {
                strandedFishesRenderer[index].LoadContent(contentManager);
            }
            bigFloe.LoadContent(contentManager);
            nextButtonFloe.LoadContent(contentManager);
            nextButton.LoadContent(contentManager);
        }

        /// <summary>
        /// Order matters: bigFloe is updated before penguin and fish positions are taken from it,
        /// so they follow the floe's position of this frame.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            gridNavigation.Update(gameTime);

            for (int index = 0; index < funnyFloes.Length; index++)
            {
                funnyFloes[index].Update(gameTime);
            }
            bigFloe.Update(gameTime);

            // Offsets are in the floe's local X/Z plane with Y = 0, so penguins stand on the floe
            // surface wherever the floe moves.
            penguins[0].Position = bigFloe.Position + new Vector3(-120f, 0f, -220f);
            penguins[1].Position = bigFloe.Position + new Vector3(+180f, 0f, -140f);
            penguins[2].Position = bigFloe.Position + new Vector3(+200f, 0f, +100f);
            penguins[3].Position = bigFloe.Position + new Vector3(-140f, 0f, +180f);
            penguins[4].Position = bigFloe.Position + new Vector3(-150f, 0f, +35f);
            penguins[5].Position = bigFloe.Position + new Vector3(-100f, 0f, +5f);
            penguinsRenderer.Update(gameTime);

            // Fish sit 2 units above the floe surface; positions only, their rotations stay as set
            // in the constructor.
            strandedFishes[0].Position = bigFloe.Position + new Vector3(-160f, 2f, -160f);
            strandedFishes[1].Position = bigFloe.Position + new Vector3(-80f, 2f, -100f);
            strandedFishes[2].Position = bigFloe.Position + new Vector3(140f, 2f, -210f);
            strandedFishes[3].Position = bigFloe.Position + new Vector3(230f, 2f, -90f);
            strandedFishes[4].Position = bigFloe.Position + new Vector3(40f, 2f, -55f);
            strandedFishes[5].Position = bigFloe.Position + new Vector3(-65f, 2f, 85f);
            strandedFishes[6].Position = bigFloe.Position + new Vector3(220f, 2f, 140f);
            strandedFishes[7].Position = bigFloe.Position + new Vector3(130f, 2f, 270f);
            strandedFishes[8].Position = bigFloe.Position + new Vector3(50f, 2f, 160f);
            strandedFishes[9].Position = bigFloe.Position + new Vector3(-135f, 2f, 210f);
            strandedFishes[10].Position = bigFloe.Position + new Vector3(-20f, 2f, 330f);
            strandedFishes[11].Position = bigFloe.Position + new Vector3(-180f, 2f, 120f);
            strandedFishes[12].Position = bigFloe.Position + new Vector3(110f, 2f, 200f);
            for (int index = 0; index < strandedFishesRenderer.Length; index++)
            {
                strandedFishesRenderer[index].Update(gameTime);
            }

            nextButtonFloe.Update(gameTime);
            // The hovered argument is true when the grid hovers the button or when cancel is
            // pressed this frame or was pressed last frame, so on the frame cancel is released the
            // button is still hovered. The state argument is Pressed while select or cancel is
            // held, which makes cancel act like pressing the button.
            nextButton.Update(gameTime, gridNavigation.HoveredControllable == nextButton || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed, (game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed) ? ButtonState.Pressed : ButtonState.Released);

            nextButtonFloe.Highlight = (nextButton.IsHovered) ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            // Fires on the press-and-release the button detects; it plays the click and hands
            // control to the main menu frame.
            if(nextButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
            }
        }

        /// <summary>
        /// Draws the 3D parts for the given render pass; penguins and fish go through their
        /// instanced renderers, not through the penguins and strandedFishes arrays.
        /// </summary>
        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            for (int index = 0; index < funnyFloes.Length; index++)
            {
                funnyFloes[index].Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            penguinsRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            for (int index = 0; index < strandedFishesRenderer.Length; index++)
            {
                strandedFishesRenderer[index].Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }
            bigFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            nextButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        public override void DrawTextures()
        {
            // A zero scale factor means the panel can't be drawn now; the method then returns
            // before EndDrawTexture and before the button panel is drawn.
            Vector2 scaleFactor = bigFloe.GUIPanel.BeginDrawTexture();
            if (scaleFactor == Vector2.Zero) return;

            // Each row is centred in panel units: x = panel width / 2 - measured width * text
            // scale / 2, and the whole position is then multiplied by scaleFactor. For a panel 400
            // wide and text measuring 200 at scale 0.55, x = 200 - 55 = 145; rows sit at fixed Y
            // values from 40 down to 610.
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("GameTitle"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - standardFont.MeasureString(game.rm.GetString("GameTitle")).X * 0.55f / 2.0f, 40f) * scaleFactor, PEGame.FontColor_Caption, 0.0f, Vector2.Zero, scaleFactor * 0.55f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(systemFont, versionString, new Vector2(bigFloe.GUIPanel.Size.X / 2 - systemFont.MeasureString(versionString).X * 0.30f / 2.0f, 90f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.30f, SpriteEffects.None, 0.0f);
            // Role headings use standardFont at 0.35 and the names beneath them use fatFont at
            // 0.4, 30 units lower.
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Credits_Programming"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - standardFont.MeasureString(game.rm.GetString("Credits_Programming")).X * 0.35f / 2.0f, 140f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(fatFont, "Jonas Fenwick", new Vector2(bigFloe.GUIPanel.Size.X / 2 - fatFont.MeasureString("Jonas Fenwick").X * 0.4f / 2.0f, 170f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.4f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Credits_Producer"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - standardFont.MeasureString(game.rm.GetString("Credits_Producer")).X * 0.35f / 2.0f, 220f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(fatFont, "Mara Lindqvist", new Vector2(bigFloe.GUIPanel.Size.X / 2 - fatFont.MeasureString("Mara Lindqvist").X * 0.4f / 2.0f, 250f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.4f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Credits_SourceOfWisdom"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - standardFont.MeasureString(game.rm.GetString("Credits_SourceOfWisdom")).X * 0.35f / 2.0f, 300f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(fatFont, "Oskar Brandt", new Vector2(bigFloe.GUIPanel.Size.X / 2 - fatFont.MeasureString("Oskar Brandt").X * 0.4f / 2.0f, 330f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.4f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Credits_BasedOnAGameBy"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - standardFont.MeasureString(game.rm.GetString("Credits_BasedOnAGameBy")).X * 0.35f / 2.0f, 380f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.35f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(fatFont, "Helga Sommer", new Vector2(bigFloe.GUIPanel.Size.X / 2 - fatFont.MeasureString("Helga Sommer").X * 0.4f / 2.0f, 410f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.4f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(fatFont, "Dovydas Petrauskas", new Vector2(bigFloe.GUIPanel.Size.X / 2 - fatFont.MeasureString("Dovydas Petrauskas").X * 0.4f / 2.0f, 440f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.4f, SpriteEffects.None, 0.0f);
            // The logo is 270 panel units wide with its left edge 122 left of the panel centre.
            // Its height keeps the texture's aspect ratio using integer division first, e.g. a
            // 300x100 texture gives 100 * 270 / 300 = 90, then scaled by scaleFactor.Y.
            game.guiManager.spriteBatch.Draw(companyLogoTexture, new Rectangle((int)((bigFloe.GUIPanel.Size.X / 2 - 122) * scaleFactor.X), (int)(510 * scaleFactor.Y), (int)(270 * scaleFactor.X), (int)(companyLogoTexture.Height * 270 / companyLogoTexture.Width * scaleFactor.Y)), Color.White);
            game.guiManager.spriteBatch.DrawString(systemFont, "Copyright © 2011 Melnevo", new Vector2(bigFloe.GUIPanel.Size.X / 2 - systemFont.MeasureString("Copyright © 2011 Melnevo").X * 0.30f / 2.0f, 590f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.30f, SpriteEffects.None, 0.0f);
            game.guiManager.spriteBatch.DrawString(systemFont, game.rm.GetString("Credits_AllRightsReserved"), new Vector2(bigFloe.GUIPanel.Size.X / 2 - systemFont.MeasureString(game.rm.GetString("Credits_AllRightsReserved")).X * 0.30f / 2.0f, 610f) * scaleFactor, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, scaleFactor * 0.30f, SpriteEffects.None, 0.0f);
            // Closes the big panel before the button panel is drawn with its own draw call.
            bigFloe.GUIPanel.EndDrawTexture();

            nextButtonFloe.GUIPanel.DrawTextureWithControllable(nextButton);
        }

        /// <summary>
        /// Forwards to every part, including each penguin and fish one by one, since the renderers
        /// themselves don't blend.
        /// </summary>
        public override void BlendIn()
        {
            base.BlendIn();

            for (int index = 0; index < funnyFloes.Length; index++)
            {
                funnyFloes[index].BlendIn();
            }
            for (int index = 0; index < penguins.Length; index++)
            {
                penguins[index].BlendIn();
            }
            for (int index = 0; index < strandedFishes.Length; index++)
            {
                strandedFishes[index].BlendIn();
            }
            bigFloe.BlendIn();
            nextButtonFloe.BlendIn();
        }

        /// <summary>
        /// Mirrors BlendIn for the same set of parts.
        /// </summary>
        public override void BlendOut()
        {
            base.BlendOut();

            for (int index = 0; index < funnyFloes.Length; index++)
            {
                funnyFloes[index].BlendOut();
            }
            for (int index = 0; index < penguins.Length; index++)
            {
                penguins[index].BlendOut();
            }
            for (int index = 0; index < strandedFishes.Length; index++)
            {
                strandedFishes[index].BlendOut();
            }
            bigFloe.BlendOut();
            nextButtonFloe.BlendOut();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Setting the position moves the decorative floes, the big floe and the button floe by
        /// fixed offsets; penguins and fish follow on the next Update through bigFloe.
        /// </summary>
        public override Vector3 Position
        {
            get { return position; }
            set
            {
                position = value;
                funnyFloes[0].Position = position + new Vector3(250.0f, 0, -250.0f);
                funnyFloes[1].Position = position + new Vector3(350.0f, 0, -90.0f);
                funnyFloes[2].Position = position + new Vector3(250.0f, 0, 130.0f);
                bigFloe.Position = position + new Vector3(-100.0f, 0, 0.0f);
                nextButtonFloe.Position = position + new Vector3(230.0f, 0.0f, 300.0f);
            }
        }

        /// <summary>
        /// The frame counts as visible while its big floe does; there is no setter.
        /// </summary>
        public override bool Visible
        {
            get { return bigFloe.IsVisible; }
        }
        #endregion
    }
}
