// Stand-in for MonoGame's effect compiler (mgfxc needs Wine here): imports an effect
// declaration (.glfx: parameters, techniques, passes and GLSL shaders) for EffectDeclarationProcessor.
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace EffectCompiler
{
    [ContentImporter(".glfx", DisplayName = "Effect Declaration Importer", DefaultProcessor = "EffectDeclarationProcessor")]
    public class EffectDeclarationImporter : ContentImporter<EffectContent>
    {
        public override EffectContent Import(string filename, ContentImporterContext context)
        {
            return new EffectContent { Identity = new ContentIdentity(filename), EffectCode = File.ReadAllText(filename) };
        }
    }
}
