// Stand-in for XNA's GamerProfile (not in MonoGame): a profile whose picture is blank.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerProfile
    {
        public Stream GetGamerPicture()
        {
            throw new NotImplementedException(); // TODO(GamerServices helper): a blank picture
        }
    }
}
