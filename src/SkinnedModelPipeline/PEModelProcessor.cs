using System.ComponentModel;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace SkinnedModelPipeline
{
    /// <summary>
    /// Gives every mesh of a model the game's Shader/Model effect as its material.
    /// </summary>
    [ContentProcessor(DisplayName = "Packeis Model")]
    public class PEModelProcessor : ModelProcessor
    {
        #region PROPERTIES
        /// <summary>
        /// The declaration of the material effect, relative to the content project's folder.
        /// </summary>
        [DefaultValue("Shader/Model.glfx")]
        public virtual string MaterialEffect { get; set; } = "Shader/Model.glfx";
        #endregion

        #region METHODS
        /// <summary>
        /// Replaces the imported material by one whose effect is Shader/Model, built by the
        /// effect compiler stand-in; the game sets all parameters itself, so no textures are kept.
        /// </summary>
        /// <param name="material">The imported material.</param>
        /// <param name="context">Context for the processor.</param>
        /// <returns>The built material.</returns>
        protected override MaterialContent ConvertMaterial(MaterialContent material, ContentProcessorContext context)
        {
            ExternalReference<EffectContent> effect = new ExternalReference<EffectContent>(Path.Combine(context.ProjectDirectory, MaterialEffect));
            EffectMaterialContent effectMaterial = new EffectMaterialContent { Name = material.Name, Identity = material.Identity, Effect = effect };

            // With CompiledEffect set, the material processor never calls the stock effect processor.
            // Named, as both live in the effect compiler stand-in that mgcb loads beside this one.
#pragma warning disable CS0618
            effectMaterial.CompiledEffect = context.BuildAsset<EffectContent, CompiledEffectContent>(effect, "EffectDeclarationProcessor", null, "EffectDeclarationImporter", null);
#pragma warning restore CS0618

            return base.ConvertMaterial(effectMaterial, context);
        }
        #endregion
    }
}
