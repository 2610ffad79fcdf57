/*
 * Gives game objects a shared base that keeps the owning PEGame, handed in through the
 * constructor, where subclasses can reach it.
 */
#region Using Statements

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
    public abstract class PEBase
    {
        protected PEGame game;



        public PEBase(PEGame game)
        {
            this.game = game;
        }
    }
}
