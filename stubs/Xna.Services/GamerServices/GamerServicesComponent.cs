// Stand-in for XNA's GamerServicesComponent (not in MonoGame): it feeds the game window's text
// input to the Guide's keyboard input box and draws that box over the game.
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : DrawableGameComponent
    {
        private SpriteBatch spriteBatch;
        private SpriteFont font;
        private Texture2D pixel;

        /// <summary>
        /// May be added to a second Game as well; initializing it again does nothing.
        /// </summary>
        public GamerServicesComponent(Game game)
            : base(game)
        {
            DrawOrder = int.MaxValue;
            game.Window.TextInput += (sender, e) => Guide.TypeKey(e);
        }

        /// <summary>
        /// Draws the open keyboard input box: title, description and the text typed so far. The
        /// font and textures load the first time a box is open, so a Game without content never
        /// needs them.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (!Guide.IsKeyboardInputOpen)
                return;

            if (spriteBatch == null)
            {
                font = Game.Content.Load<SpriteFont>("Fonts/Standard");
                spriteBatch = new SpriteBatch(GraphicsDevice);
                pixel = new Texture2D(GraphicsDevice, 1, 1);
                pixel.SetData(new[] { Color.White });
            }

            BlendState blendState = GraphicsDevice.BlendState;
            DepthStencilState depthStencilState = GraphicsDevice.DepthStencilState;
            RasterizerState rasterizerState = GraphicsDevice.RasterizerState;

            // Sizes follow the screen height: a line of text is a sixteenth of it.
            Rectangle screen = GraphicsDevice.Viewport.Bounds;
            float line = screen.Height / 16f;
            float scale = line / font.LineSpacing;
            Rectangle box = new Rectangle(screen.Width / 4, (int)(screen.Height / 2 - 3.5f * line), screen.Width / 2, (int)(7 * line));
            Vector2 position = new Vector2(box.X + line, box.Y + line);

            spriteBatch.Begin();
            spriteBatch.Draw(pixel, screen, Color.Black * 0.5f);
            spriteBatch.Draw(pixel, box, Color.White);
            spriteBatch.DrawString(font, Guide.KeyboardTitle ?? "", position, Color.Black, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            position.Y += 1.5f * line;
            spriteBatch.DrawString(font, Guide.KeyboardDescription ?? "", position, Color.DimGray, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            position.Y += 2 * line;
            spriteBatch.Draw(pixel, new Rectangle((int)(position.X - line / 4), (int)(position.Y - line / 4), (int)(box.Width - 1.5f * line), (int)(1.5f * line)), Color.LightGray);
            spriteBatch.DrawString(font, Guide.KeyboardText + "_", position, Color.Black, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            spriteBatch.End();

            GraphicsDevice.BlendState = blendState;
            GraphicsDevice.DepthStencilState = depthStencilState;
            GraphicsDevice.RasterizerState = rasterizerState;
        }
    }
}
