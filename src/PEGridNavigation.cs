using System;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{

	/**
	 * This class helps with the navigation of controllables on a grid.
	 * While the mouse is not moved, the buttons move the selection; moving the mouse selects the entry under the mouse cursor.
	 */
	public class PEGridNavigation : PEBase
	{

		/**
		 * Holds a single entry in the field of controllables when using PEGridNavigation. */
		private struct PEGridEntry
		{
			/**
			 * The value of a controllable is null if it should not be controllable.
			 */
			public PEControllable controllable;

			/**
			 * The intersectable element, e.g. panels in the GUI or player floes.
			 */
			public PEIIntersectable intersectable;
		}


		/**
		 * Holds a two-dimensional array of entries for controlling things in the GUI. */
		private PEGridNavigation.PEGridEntry[,] grid;

		/**
		 * The current position of the mouse in grid style.
		 * @see http://msdn.microsoft.com/library/microsoft.xna.framework.point.aspx */
		private Point gridPosition;

		/**
		 * This flag is used to determine if a gridPosition is unknown.
		 * Usually, when a floe is re- or unselected via the HoveredControllable setter. */
		private bool isGridPositionUnknown;


		/**
		 * Creates a new PEGridNavigation object. Range: 1 - [x]
		 * @param game A reference to the game instance.
		 * @param x The width of the grid to navigate in. ([x] * [y] = total amount of positions)
		 * @param y The height of the grid to navigate in. ([x] * [y] = total amount of positions) */
		public PEGridNavigation(PEGame game, uint x, uint y) :
			base(game)
		{
			// x and y are unsigned, so this only catches zero; a grid is always at least 1 by 1,
			// which keeps gridPosition (0,0) indexable before anything is set.
			if (x <= 0)
				x = 1;
			if (y <= 0)
				y = 1;
			grid = new PEGridNavigation.PEGridEntry[x, y];
			// Nothing is hovered until a key, a button release, the mouse or a setter makes the
			// position known.
			this.isGridPositionUnknown = true;
		}


		/**
		 * Updates the PEGridNavigation position on the grid.
		 * @param gameTime A snapshot of the timing values for the current update cycle. */
		public virtual void Update(GameTime gameTime)
		{
			// Backup the current position for recognizing changes afterwards
			Point oldPos = this.gridPosition;


			// If the custom field-edit is focused...
			if (this.HoveredControllable != null && this.HoveredControllable is PEEditField && (this.HoveredControllable as PEEditField).HasFocus)
				// ...we dont update the grid navigation and simply return.
				return;


			/* If the mouse has not been moved since the last update cycle,
			 * a newly pressed movement button moves the selection. */
			if (this.game.guiManager.CurrentMouseState == this.game.guiManager.PreviousMouseState)
			{
				// Down: move one row down unless the selection is already in the bottom row...
				if (this.game.guiManager.PreviousUIButtonStates.down == ButtonState.Released && this.game.guiManager.CurrentUIButtonStates.down == ButtonState.Pressed)
				{
					this.isGridPositionUnknown = false;
					// GetLength(1) is the row count, so the bottom row is GetLength(1) - 1; at the
					// edge the key press is swallowed and the position does not wrap.
					if (this.gridPosition.Y < this.grid.GetLength(1) - 1)
						this.gridPosition.Y++;
				}
				// ...up: move one row up unless the selection is already in the top row...
				if (this.game.guiManager.PreviousUIButtonStates.up == ButtonState.Released && this.game.guiManager.CurrentUIButtonStates.up == ButtonState.Pressed)
				{
					// A direction key makes the position known even when the move is blocked at
					// the edge, so the first press only reveals the highlight at the current cell.
					this.isGridPositionUnknown = false;
					if (this.gridPosition.Y > 0)
						this.gridPosition.Y--;
				}
				// ...right: move one column right unless the selection is already in the last column...
				if (this.game.guiManager.PreviousUIButtonStates.right == ButtonState.Released && this.game.guiManager.CurrentUIButtonStates.right == ButtonState.Pressed)
				{
					this.isGridPositionUnknown = false;
					// GetLength(0) is the column count; dimension 0 is X throughout this class.
					if (this.gridPosition.X < this.grid.GetLength(0) - 1)
						this.gridPosition.X++;
				}
				// ...left: move one column left unless the selection is already in the first column...
				if (this.game.guiManager.PreviousUIButtonStates.left == ButtonState.Released && this.game.guiManager.CurrentUIButtonStates.left == ButtonState.Pressed)
				{
					this.isGridPositionUnknown = false;
					if (this.gridPosition.X > 0)
						this.gridPosition.X--;
				}

				// In case the user has released the select or the cancel button, the grid position becomes known
				if (this.game.guiManager.PreviousUIButtonStates.select == ButtonState.Pressed && this.game.guiManager.CurrentUIButtonStates.select == ButtonState.Released ||
					this.game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed && this.game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Released)
				{
					// Releasing select or cancel also reveals the highlight, so a confirm after a
					// mouse-driven reset shows the remembered cell again.
					this.isGridPositionUnknown = false;
				}


				// If the new position holds no valid entry (e.g. a hidden or sunken floe), search for the nearest valid entry in the moving direction
				if (oldPos != this.gridPosition && !this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
				{
					// Only a visible, unsunken playable floe at the old cell switches the search
					// to the floe-field rules below; menu controls and panels use the plain
					// rectangular search.
					PEPlayableFloe oldFloe = this.IsEntryValid(this.grid[oldPos.X, oldPos.Y]) && this.grid[oldPos.X, oldPos.Y].intersectable != null && this.grid[oldPos.X, oldPos.Y].intersectable is PEPlayableFloe ? this.grid[oldPos.X, oldPos.Y].intersectable as PEPlayableFloe : null;

					// Floe rows are read from the floe field, not from the grid; the row parity
					// decides which way an offset row leans, so the neighbour tried first differs
					// between odd and even rows.
					bool oldFloeHasYCoordOdd = oldFloe != null && this.game.floeField.GetCoordinate(oldFloe).Y % 2 == 1;

					// moveDirection is the unit step of the key press; the two deltas are the
					// sideways offsets tried on both sides of it, delta1 first.
					Point directionDelta1, directionDelta2, moveDirection;

					// ←
					if (this.gridPosition.X < oldPos.X)
					{
						moveDirection = new Point(-1, 0);
						directionDelta1 = new Point(0, 1);
						directionDelta2 = new Point(0, -1);
					}
					// →
					else if (this.gridPosition.X > oldPos.X)
					{
						moveDirection = new Point(1, 0);
						directionDelta1 = new Point(0, 1);
						directionDelta2 = new Point(0, -1);
					}
					// ↑
					else if (this.gridPosition.Y < oldPos.Y)
					{
						// For vertical moves the first side tried depends on the old floe's row
						// parity: an even row tries left first, an odd row or no floe tries right
						// first.
						moveDirection = new Point(0, -1);
						if (oldFloe != null && !oldFloeHasYCoordOdd)
						{
							directionDelta1 = new Point(-1, 0);
							directionDelta2 = new Point(1, 0);
						}
						else
						{
							directionDelta1 = new Point(1, 0);
							directionDelta2 = new Point(-1, 0);
						}
					}
					// ↓
					else // this.gridPosition.Y > oldPos.Y
					{
						moveDirection = new Point(0, 1);
						if (oldFloe != null && !oldFloeHasYCoordOdd)
						{
							directionDelta1 = new Point(-1, 0);
							directionDelta2 = new Point(1, 0);
						}
						else
						{
							directionDelta1 = new Point(1, 0);
							directionDelta2 = new Point(-1, 0);
						}
					}

					// Here true means keep searching; each successful probe sets it false and
					// later probes are skipped.
					bool keepSearching = true;

					// A valid floe at the old position allows trying its direct neighbours first
					if (oldFloe != null)
					{
						if (moveDirection.X != 0)
						{
							// Moving left from an odd row or right from an even row tries the
							// cells directly above and below the old position before anything
							// ahead.
							if ((moveDirection.X == -1 && oldFloeHasYCoordOdd == true) || (moveDirection.X == 1 && oldFloeHasYCoordOdd == false))
							{
								// Try the cells beside the old position
								if (keepSearching)
								{
									this.gridPosition = new Point(oldPos.X + directionDelta1.X, oldPos.Y + directionDelta1.Y);
									if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1) && this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
										keepSearching = false;
								}
								if (keepSearching)
								{
									this.gridPosition = new Point(oldPos.X + directionDelta2.X, oldPos.Y + directionDelta2.Y);
									if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1) && this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
										keepSearching = false;
								}
							}
							else
							{
								// Try the cells diagonally ahead of the old position
								if (keepSearching)
								{
									// Otherwise the cells one step ahead and one row up or down
									// are tried, e.g. old (2,3) moving right tries (3,4) and then
									// (3,2).
									this.gridPosition = new Point(oldPos.X + moveDirection.X + directionDelta1.X, oldPos.Y + moveDirection.Y + directionDelta1.Y);
									if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1) && this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
										keepSearching = false;
								}
								if (keepSearching)
								{
									this.gridPosition = new Point(oldPos.X + moveDirection.X + directionDelta2.X, oldPos.Y + moveDirection.Y + directionDelta2.Y);
									if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1) && this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
										keepSearching = false;
								}
							}
						}
						else if (keepSearching)
						{
							// For up and down only the cell ahead and one to the delta1 side is
							// tried before the wider search.
							this.gridPosition = new Point(oldPos.X + moveDirection.X + directionDelta1.X, oldPos.Y + moveDirection.Y + directionDelta1.Y);
							if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1) && this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
								keepSearching = false;
						}
					}


					// Each ring widens the search. With a floe at the old cell it walks from
					// ring steps straight ahead towards ring sideways at distance one; without a
					// floe it starts at 1 step ahead with ring-1 sideways and ends ring steps ahead
					// with none. E.g. no floe, ring 2: (1 ahead, 1 aside), then (2 ahead, 0 aside).
					for (int ring = 1; keepSearching; ring++)
					{
						// The loop only goes on while some probe in this ring was in bounds and
						// invalid; a ring that lies wholly outside the grid leaves this false and
						// ends the search.
						keepSearching = false;
						int stepsAhead = oldFloe != null ? ring : 1;
						int stepsAside = oldFloe != null ? 0 : ring - 1;
						while (oldFloe != null ? stepsAhead > 0 : stepsAhead <= ring)
						{
							this.gridPosition = new Point(oldPos.X + moveDirection.X * stepsAhead + directionDelta1.X * stepsAside, oldPos.Y + moveDirection.Y * stepsAhead + directionDelta1.Y * stepsAside);
							if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1))
							{
								if (this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
								{
									keepSearching = false;
									break;
								}
								else
								{
									// An in-bounds but invalid cell asks for one more ring, even
									// when another probe in the ring fell outside.
									keepSearching = true;
								}
							}

							this.gridPosition = new Point(oldPos.X + moveDirection.X * stepsAhead + directionDelta2.X * stepsAside, oldPos.Y + moveDirection.Y * stepsAhead + directionDelta2.Y * stepsAside);
							if (this.gridPosition.X >= 0 && this.gridPosition.X < this.grid.GetLength(0) && this.gridPosition.Y >= 0 && this.gridPosition.Y < this.grid.GetLength(1))
							{
								if (this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
								{
									keepSearching = false;
									break;
								}
								else
								{
									keepSearching = true;
								}
							}

							stepsAhead += oldFloe != null ? -1 : 1;
							stepsAside += oldFloe != null ? 1 : -1;
						}
					}

					// The last probe may be off the grid or invalid when the search gave up, so
					// the move is undone and the selection stays where it was.
					if (this.gridPosition.X < 0 || this.gridPosition.X >= this.grid.GetLength(0) || this.gridPosition.Y < 0 || this.gridPosition.Y >= this.grid.GetLength(1) || !this.IsEntryValid(this.grid[this.gridPosition.X, this.gridPosition.Y]))
					{
						this.gridPosition = oldPos;
						return;
					}

				}
			}
			else
			{
				// The mouse has been moved: look for the intersectable/controllable under the mouse cursor
				this.isGridPositionUnknown = true;
				// Any mouse movement first clears the selection, so it is unknown unless the
				// cursor is over an entry that holds both a controllable and an intersectable.
				for (int x = 0; x < this.grid.GetLength(0); x++)
				{
					for (int y = 0; y < this.grid.GetLength(1); y++)
					{
						if (this.grid[x, y].controllable != null && this.grid[x, y].intersectable != null)
						{
							// GUI panels are hit-tested in their own texture space through the
							// controllable; other intersectables use the mouse ray, where a
							// negative distance means a miss.
							if ((this.grid[x, y].intersectable as PEGUIPanel != null ? this.grid[x, y].controllable.Contains((this.grid[x, y].intersectable as PEGUIPanel).CalculatePositionInTexture(this.game.guiManager.MouseRay)) : this.grid[x, y].intersectable.Intersected(this.game.guiManager.MouseRay) >= 0))
							{
								this.gridPosition = new Point(x, y);
								this.isGridPositionUnknown = false;
								// Setting x to the column count makes the outer loop end after the
								// inner break; the first hit in column-major order wins.
								x = this.grid.GetLength(0); // Break out of the outer for loop as well in order to save some processing power
								break;
							}
						}
					} // for (int y = 0; y < this.grid.GetLength(1); y++)
				} // for (int x = 0; x < this.grid.GetLength(0); x++)

			}

		} // Update()


		/**
		 * Sets a controllable.
		 * Setting null causes the field of controllables to be seen as deserted.
		 * @param x The width position.
		 * @param y The height position.
		 * @param controllable The controllable to be added. Can be null! */
		public virtual void SetControllable(uint x, uint y, PEControllable controllable)
		{
			// Out-of-range positions are ignored silently; no exception is thrown.
			if (x >= this.grid.GetLength(0) || y >= this.grid.GetLength(1))
				return;

			this.grid[x, y].controllable = controllable;
			// This overload always clears the intersectable of the cell, so calling it after the
			// combined overload drops the intersectable.
			this.grid[x, y].intersectable = null;
		}


		/**
		 * Sets an intersectable.
		 * Setting null causes the field of intersectables to be seen as deserted.
		 * @param x The width position.
		 * @param y The height position.
		 * @param intersectable The intersectable to be added. Can be null! */
		public virtual void SetControllable(uint x, uint y, PEIIntersectable intersectable)
		{
			if (x >= this.grid.GetLength(0) || y >= this.grid.GetLength(1))
				return;

			// Likewise this overload always clears the controllable of the cell.
			this.grid[x, y].controllable = null;
			this.grid[x, y].intersectable = intersectable;
		}


		/**
		 * This method is a combination of SetControllable(uint x, uint y, PEControllable controllable) and SetControllable(uint x, uint y, PEIIntersectable intersectable).
		 * @param x The width position.
		 * @param y The height position.
		 * @param controllable The controllable to be added. Can be null!
		 * @param intersectable The intersectable to be added. Can be null! */
		public virtual void SetControllable(uint x, uint y, PEControllable controllable, PEIIntersectable intersectable)
		{
			if (x >= this.grid.GetLength(0) || y >= this.grid.GetLength(1))
				return;

			this.grid[x, y].controllable = controllable;
			this.grid[x, y].intersectable = intersectable;
		}


		/**
		 * Gets a controllable from a position.
		 * @param x The width position.
		 * @param y The height position.
		 * @return The controllable found. This can be null! */
		public virtual PEControllable GetControllable(uint x, uint y)
		{
			if (x >= this.grid.GetLength(0) || y >= this.grid.GetLength(1))
				return null;
			return grid[x, y].controllable;
		}


		/**
		 * Gets an intersectable from a position.
		 * @param x The width position.
		 * @param y The height position.
		 * @return The intersectable found. This can be null! */
		public virtual PEIIntersectable GetIntersectable(uint x, uint y)
		{
			if (x >= this.grid.GetLength(0) || y >= this.grid.GetLength(1))
				return null;
			return this.grid[x, y].intersectable;
		}


		/**
		 * Gets the position of a given controllable.
		 * If the controllable is not part of the field of controllables, a Point with negative integer values will be returned.
		 * @param controllable The searched controllable.
		 * @return The position of the controllable in grid style. Value (-1;-1) will be returned if nothing was found! */
		public virtual Point GetPosition(PEControllable controllable)
		{
			if (controllable == null)
				return new Point(-1, -1);
			for (int x = 0; x < this.grid.GetLength(0); x++)
			{
				for (int y = 0; y < this.grid.GetLength(1); y++)
				{
					// Reference comparison; the first match in column-major order is returned if
					// the same controllable sits in several cells.
					if (this.grid[x, y].controllable == controllable)
						return new Point(x, y);
				}
			}
			return new Point(-1, -1);
		}


		/**
		 * Gets the position of a given intersectable.
		 * If the intersectable is not part of the field of intersectables, a Point with negative integer values will be returned.
		 * @param intersectable The searched intersectable.
		 * @return The position of the intersectable in grid style. Value (-1;-1) will be returned if nothing was found! */
		public virtual Point GetPosition(PEIIntersectable intersectable)
		{
			if (intersectable == null)
				return new Point(-1, -1);
			for (int x = 0; x < this.grid.GetLength(0); x++)
			{
				for (int y = 0; y < this.grid.GetLength(1); y++)
				{
					if (this.grid[x, y].intersectable == intersectable)
						return new Point(x, y);
				}
			}
			return new Point(-1, -1);
		}


		/**
		 * Is the controllable of the entry visible and enabled, or is its floe visible and not sunken?
		 * A false value will be returned when the entry holds neither.
		 * @param entry The grid entry to check.
		 * @return True if checks firm, false if not. */
		private bool IsEntryValid(PEGridNavigation.PEGridEntry entry)
		{
			// A controllable alone is enough; an intersectable counts only when it is a playable
			// floe, so a cell holding only a GUI panel is never a keyboard target.
			if (entry.controllable != null && entry.controllable.IsVisible && entry.controllable.IsEnabled)
				return true;
			else if (entry.intersectable != null && entry.intersectable is PEPlayableFloe && (entry.intersectable as PEPlayableFloe).IsVisible && !(entry.intersectable as PEPlayableFloe).IsSunken)
				return true;
			return false;
		}


		/**
		 * Setter/Getter property for the hovered controllable of this grid navigation instance.
		 * When the property is null, the grid position is unknown. */
		public virtual PEControllable HoveredControllable
		{
			get
			{
				// While the position is unknown both hovered getters return null even though
				// gridPosition still holds the last cell.
				if (this.isGridPositionUnknown)
					return null;
				return this.grid[this.gridPosition.X, this.gridPosition.Y].controllable;
			}
			set
			{
				// A value of null resets the selection state
				if (value == null)
				{
					this.isGridPositionUnknown = true;
					return;
				}
				// If the value differs from the current entry, look for it on the grid
				if (value != this.grid[this.gridPosition.X, this.gridPosition.Y].controllable)
				{
					// If the value is not on the grid the position stays unknown and gridPosition
					// keeps its previous cell.
					this.isGridPositionUnknown = true;
					// The outer condition stops the columns after the inner break found a match.
					for (uint x = 0; x < this.grid.GetLength(0) && this.isGridPositionUnknown == true; x++)
					{
						for (uint y = 0; y < this.grid.GetLength(1); y++)
						{
							if (this.grid[x, y].controllable == value)
							{
								this.gridPosition = new Point((int)x, (int)y);
								this.isGridPositionUnknown = false;
								break;
							}
						}
					}
				}
				// The remembered cell holds the value, so it becomes known again.
				else
					this.isGridPositionUnknown = false;
			}
		}


		/**
		 * Setter/Getter property for the hovered intersectable of this grid navigation instance.
		 * When the property is null, this means no floe is currently mouse-hovered. */
		public virtual PEIIntersectable HoveredIntersectable
		{
			get
			{
				if (this.isGridPositionUnknown)
					return null;
				return this.grid[this.gridPosition.X, this.gridPosition.Y].intersectable;
			}
			set
			{
				// A value of null resets the selection state
				if (value == null)
				{
					this.isGridPositionUnknown = true;
					return;
				}
				// If the value differs from the current entry, look for it on the grid
				if (value != this.grid[this.gridPosition.X, this.gridPosition.Y].intersectable)
				{
					this.isGridPositionUnknown = true;
					for (uint x = 0; x < this.grid.GetLength(0) && this.isGridPositionUnknown == true; x++)
					{
						for (uint y = 0; y < this.grid.GetLength(1); y++)
						{
							if (this.grid[x, y].intersectable == value)
							{
								this.gridPosition = new Point((int)x, (int)y);
								this.isGridPositionUnknown = false;
								break;
							}
						}
					}
				}
				// The remembered cell holds the value, so it becomes known again.
				else
					this.isGridPositionUnknown = false;
			}
		}


		/**
		 * Setter/Getter property for the hovered grid navigation position.
		 * @see http://msdn.microsoft.com/library/microsoft.xna.framework.point.aspx */
		public virtual Point HoveredPosition
		{
			get
			{
				if (this.isGridPositionUnknown)
					return new Point(-1, -1);
				return this.gridPosition;
			}
			set
			{
				// A position outside the grid clears the selection instead of throwing, e.g.
				// (-1,-1) as returned by GetPosition.
				if (value.X < 0 || value.Y < 0 || value.X >= this.grid.GetLength(0) || value.Y >= this.grid.GetLength(1))
				{
					this.isGridPositionUnknown = true;
					return;
				}
				this.gridPosition = value;
				this.isGridPositionUnknown = false;
			}
		}

	} // class PEGridNavigation

} // namespace Packeis
