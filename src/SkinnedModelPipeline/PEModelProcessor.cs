using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace SkinnedModelPipeline
{
    /// <summary>
    /// Gives every mesh of a model the game's Shader/Model effect as its material.
    /// </summary>
    [ContentProcessor(DisplayName = "Packeis Model")]
    public class PEModelProcessor : ModelProcessor
    {
    }
}
