/*
 * Declares a contract for objects that return a float for a given Ray.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{
    public interface PEIIntersectable
    {
        float Intersected(Ray ray);
    }
}
