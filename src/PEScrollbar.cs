/*
 * Builds a scrollbar from three buttons: two arrow buttons at the ends and a drag block on the
 * track between them. scrollValue runs from 0 to scrollRange - 1. Arrow clicks step it through the
 * ScrollValue setter, and dragging moves the block and turns its position back into a value.
 * CalculateButtonsRectangles lays out all three buttons from destinationRectangle, scrollRange and
 * scrollValue. It is rerun after every size, position, rectangle, range or value change and when a
 * drag ends, so the block snaps to the spot for the current value.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using SkinnedModel;

namespace Packeis
{
    public class PEScrollbar : PEControllable
    {
        private bool isHorizontal;
        private PEButton upButton;
        private PEButton downButton;
        private PEButton dragButton;
        /// <summary>
        /// Kept from 0 to scrollRange - 1, or 0 when the range is 0, by both setters; dragging
        /// writes this field directly, bypassing the setter and its relayout.
        /// </summary>
        private ushort scrollValue;
        /// <summary>
        /// Number of scroll positions; it also divides the track length to size the drag block.
        /// </summary>
        private ushort scrollRange;
        /// <summary>
        /// Pointer offset from the drag block's corner at drag start, so the block keeps the same
        /// grip point while it follows the pointer.
        /// </summary>
        private Point relativeDragMousePosition;
        private bool isDragging;

        /// <summary>
        /// A horizontal bar gets the left/right arrow and horizontal block textures; otherwise it
        /// gets the up/down arrow and vertical block textures.
        /// </summary>
        public PEScrollbar(PEGame game, bool horizontal) : this(game, horizontal,
            horizontal ? "Textures/GUI/Arrow-Left_Normal" : "Textures/GUI/Arrow-Up_Normal",
            horizontal ? "Textures/GUI/Arrow-Left_Hovered" : "Textures/GUI/Arrow-Up_Hovered",
            horizontal ? "Textures/GUI/Arrow-Left_Pressed" : "Textures/GUI/Arrow-Up_Pressed",
            horizontal ? "Textures/GUI/Arrow-Right_Normal" : "Textures/GUI/Arrow-Down_Normal",
            horizontal ? "Textures/GUI/Arrow-Right_Hovered" : "Textures/GUI/Arrow-Down_Hovered",
            horizontal ? "Textures/GUI/Arrow-Right_Pressed" : "Textures/GUI/Arrow-Down_Pressed",
            horizontal ? "Textures/GUI/Block-Horizontal_Normal" : "Textures/GUI/Block-Vertical_Normal",
            horizontal ? "Textures/GUI/Block-Horizontal_Hovered" : "Textures/GUI/Block-Vertical_Hovered",
            horizontal ? "Textures/GUI/Block-Horizontal_Pressed" : "Textures/GUI/Block-Vertical_Pressed") { }

        public PEScrollbar(PEGame game, bool horizontal, 
            string normalUpButtonTextureName, string hoveredUpButtonTextureName, string pressedUpButtonTextureName, 
            string normalDownButtonTextureName, string hoveredDownButtonTextureName, string pressedDownButtonTextureName, 
            string normalDragButtonTextureName, string hoveredDragButtonTextureName, string pressedDragButtonTextureName) :
            base(game, null, null, null) 
        {
            isHorizontal = horizontal;
            // When horizontal, the up button is the left arrow and the down button the right one.
            upButton = new PEButton(game, null, null, PEGame.FontColor_Standard, normalUpButtonTextureName, 
                hoveredUpButtonTextureName, pressedUpButtonTextureName);
            downButton = new PEButton(game, null, null, PEGame.FontColor_Standard, normalDownButtonTextureName,
                hoveredDownButtonTextureName, pressedDownButtonTextureName);
            dragButton = new PEButton(game, null, null, PEGame.FontColor_Standard, normalDragButtonTextureName,
                hoveredDragButtonTextureName, pressedDragButtonTextureName);
        }

        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);

            upButton.LoadContent(contentManager);
            downButton.LoadContent(contentManager);
            dragButton.LoadContent(contentManager);
        }

        public override void Update(GameTime gameTime, Point pointerPosition, ButtonState buttonState)
        {
            if (!isVisible)
                return;

            // The buttons are updated first, so the press states read below belong to this frame.
            upButton.Update(gameTime, pointerPosition, buttonState);
            downButton.Update(gameTime, pointerPosition, buttonState);
            dragButton.Update(gameTime, pointerPosition, buttonState);

            // Steps go through the ScrollValue setter, which also redoes the layout.
            if (upButton.IsPressedAndReleased && scrollValue > 0)
                this.ScrollValue--;

            // With a range of 0, scrollRange - 1 is -1 in int arithmetic, so no step happens.
            if(downButton.IsPressedAndReleased && scrollValue < scrollRange - 1)
                this.ScrollValue++;

            // A drag ends on release or when the pointer is at Point.Zero, and the relayout then
            // snaps the block to the spot for the truncated value.
            if (isDragging)
                if (buttonState == ButtonState.Released || pointerPosition == Point.Zero)
                {
                    isDragging = false;
                    CalculateButtonsRectangles();
                }

            // A drag starts only on the press edge (released last frame, pressed now), over the
            // block, and while the game is active.
            if (!isDragging && previousButtonState == ButtonState.Released &&
                buttonState == ButtonState.Pressed && dragButton.Contains(pointerPosition) &&
                game.IsActive)
            {
                isDragging = true;
                relativeDragMousePosition = new Point(pointerPosition.X - dragButton.Position.X, pointerPosition.Y - dragButton.Position.Y);
            }

            if (isDragging)
            {
                if (isHorizontal)
                {
                    dragButton.SetPosition(pointerPosition.X - relativeDragMousePosition.X, dragButton.Position.Y);

                    // Keeps the block between the two arrow buttons.
                    if (dragButton.Position.X < destinationRectangle.Left + upButton.Size.X)
                        dragButton.SetPosition(destinationRectangle.Left + upButton.Size.X, dragButton.Position.Y);

                    if (dragButton.Position.X > destinationRectangle.Right - downButton.Size.X - dragButton.Size.X)
                        dragButton.SetPosition(destinationRectangle.Right - downButton.Size.X - dragButton.Size.X, dragButton.Position.Y);

                    // Maps block travel to a value, truncating; e.g. Left 0, Width 200, arrows 20
                    // wide and range 5 give a 32 wide block and 128 of travel, so block X 84
                    // yields 4 * 64 / 128 = 2.
                    if(scrollRange > 1)
                        scrollValue = (ushort)((scrollRange - 1) * (dragButton.Position.X - destinationRectangle.Left - upButton.Size.X) / 
                            (destinationRectangle.Width - upButton.Size.X - downButton.Size.X - dragButton.Size.X));
                }
                else
                {
                    dragButton.SetPosition(dragButton.Position.X, pointerPosition.Y - relativeDragMousePosition.Y);

                    if (dragButton.Position.Y < destinationRectangle.Top + upButton.Size.Y)
                        dragButton.SetPosition(dragButton.Position.X, destinationRectangle.Top + upButton.Size.Y);

                    if (dragButton.Position.Y > destinationRectangle.Bottom - downButton.Size.Y - dragButton.Size.Y)
                        dragButton.SetPosition(dragButton.Position.X, destinationRectangle.Bottom - downButton.Size.Y - dragButton.Size.Y);

                    // Same mapping as the horizontal case.
                    if(scrollRange > 1)
                        scrollValue = (ushort)((scrollRange - 1) * (dragButton.Position.Y - destinationRectangle.Top - upButton.Size.Y) /
                            (destinationRectangle.Height - upButton.Size.Y - downButton.Size.Y - dragButton.Size.Y));
                }
            }

            base.Update(gameTime, pointerPosition, buttonState);
        }

        public override void Draw(Vector2 scale)
        {
            // Nothing is drawn without the GUI manager's sprite batch.
            if (!isVisible || game.guiManager.spriteBatch == null)
                return;

            upButton.Draw(scale);
            downButton.Draw(scale);
            dragButton.Draw(scale);
        }

        public override void SetSize(int width, int height)
        {
            base.SetSize(width, height);

            CalculateButtonsRectangles();
        }

        public override void SetPosition(int x, int y)
        {
            base.SetPosition(x, y);

            CalculateButtonsRectangles();
        }

        protected override void CalculateTextPosition()
        {
        }

        /// <summary>
        /// The arrows keep their aspect ratio across the bar's thickness and sit at both ends. The
        /// track between them is divided by the range to size the block, which is never smaller
        /// than an arrow, and the block is offset along the leftover travel in proportion to
        /// scrollValue / (scrollRange - 1).
        /// </summary>
        protected void CalculateButtonsRectangles()
        {
            // Layout waits until the up button has a nonzero size, since both the aspect scaling
            // and the minimum block size depend on it.
            if (upButton.Size.X == 0 || upButton.Size.Y == 0)
                return;

            upButton.SetPosition(destinationRectangle.Left, destinationRectangle.Top);

            if (isHorizontal)
            {
                // Scales the up button's own ratio to the bar height; e.g. 32x16 on a 24 high bar
                // becomes 48x24, and the down button takes the same size.
                upButton.Size = downButton.Size = new Point(upButton.Size.X * destinationRectangle.Height / upButton.Size.Y, destinationRectangle.Height);
            }
            else
            {
                upButton.Size = downButton.Size = new Point(destinationRectangle.Width, upButton.Size.Y * destinationRectangle.Width / upButton.Size.X);
            }

            // Anchored to the bottom-right corner, so it ends the bar on either axis.
            downButton.SetPosition(destinationRectangle.Right - downButton.Size.X, destinationRectangle.Bottom - downButton.Size.Y);

            int dragButtonSize;
            if (isHorizontal)
            {
                dragButtonSize = destinationRectangle.Width - upButton.Size.X - downButton.Size.X;

                // With range 0 the block fills the whole track.
                if (scrollRange > 0)
                    dragButtonSize /= scrollRange;

                if (dragButtonSize < upButton.Size.X)
                    dragButtonSize = upButton.Size.X;

                dragButton.SetSize(dragButtonSize, destinationRectangle.Height);

                // Inverse of the drag mapping in Update; e.g. 128 of travel, value 2, range 5
                // gives an offset of 64, placing the block at Left + 20 + 64 = 84. A range of 0 or
                // 1 pins the block to the start.
                if (scrollRange > 1)
                    dragButtonSize = (destinationRectangle.Width - upButton.Size.X - downButton.Size.X - dragButtonSize) *
                        scrollValue / (scrollRange - 1);
                else
                    dragButtonSize = 0;

                dragButton.SetPosition(destinationRectangle.Left + upButton.Size.X + dragButtonSize, destinationRectangle.Top);
            }
            else
            {
                dragButtonSize = destinationRectangle.Height - upButton.Size.Y - downButton.Size.Y;

                if (scrollRange > 0)
                    dragButtonSize /= scrollRange;

                if (dragButtonSize < upButton.Size.Y)
                    dragButtonSize = upButton.Size.Y;

                dragButton.SetSize(destinationRectangle.Width, dragButtonSize);

                if (scrollRange > 1)
                    dragButtonSize = (destinationRectangle.Height - upButton.Size.Y - downButton.Size.Y - dragButtonSize) *
                        scrollValue / (scrollRange - 1);
                else
                    dragButtonSize = 0;

                dragButton.SetPosition(destinationRectangle.Left, destinationRectangle.Top + upButton.Size.Y + dragButtonSize);
            }
        }

        #region Getter Setter
        public override Rectangle Rectangle
        {
            get
            {
                return base.Rectangle;
            }
            set
            {
                base.Rectangle = value;

                CalculateButtonsRectangles();
            }
        }

        public bool IsHorizontal
        {
            get { return isHorizontal; }
        }

        public ushort ScrollValue
        {
            get { return scrollValue; }
            set
            {
                if (scrollValue == value)
                    return;

                // Values past the end clamp to the last position, or to 0 when the range is 0.
                if (value < scrollRange)
                    scrollValue = value;
                else if (scrollRange > 0)
                    scrollValue = (ushort)(scrollRange - 1);
                else
                    scrollValue = 0;

                CalculateButtonsRectangles();
            }
        }

        public ushort ScrollRange
        {
            get { return scrollRange; }
            set
            {
                if (scrollRange == value)
                    return;

                // Shrinking the range pulls the value back inside it before the relayout.
                scrollRange = value;

                if (scrollValue >= scrollRange)
                    if (scrollRange > 0) scrollValue = (ushort)(scrollRange - 1);
                    else scrollValue = 0;

                CalculateButtonsRectangles();
            }
        }
        #endregion
    }
}
