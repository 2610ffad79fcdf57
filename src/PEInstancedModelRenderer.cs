using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
    /// <summary>
    /// Holds a list of PEModels and performs hardware-instanced drawing of them.
    /// </summary>
    public class PEInstancedModelRenderer : PEBase
    {
        #region Fields

        /// <summary>
        /// Specifies how many instances to draw in one draw operation
        /// </summary>
        private const int MaxInstances = 100;

        /// <summary>
        /// One instance element is 68 bytes: a 4x4 float matrix (4 rows of 16 bytes) followed by
        /// one float holding the instance index, so 4 * 16 + 4 = 68.
        /// </summary>
        private const int SizeOfVBElement = 68;
        private const int SizeOfVector4 = 16;

        /// <summary>
        /// The models, which will be used for drawing.
        /// </summary>
        private List<PEModel> models;

        // Direct information about the model
        private ModelMeshPart meshPart;

        private int staticModelCount;
        private int skinnedModelCount;

        private int instancedDrawCount;

        // IComparer
        private ModelsComparer modelsComparer;

        // These containers are constantly changed without memory reallocation
        private float[][] alphas;
        private Vector3[][] ambientColors;
        private Matrix[][] transformMatrices;

        // Direct rendering fields

        // Constant effect parameter handles
        private Effect effect;

        private EffectParameter epInstancedAlphas;
        private EffectParameter epInstancedAmbientColors;

        // Technique handles
        private EffectTechnique etSkinnedModel;

        private EffectTechnique etSkinnedShadowMap;
        private EffectTechnique etStaticModel;
        private EffectTechnique etStaticShadowMap;
        private EffectTechnique etHardwareInstancedModel;
        private EffectTechnique etHardwareInstancedShadowMap;

        /// <summary>
        /// MaxInstances elements long array, holding ascending order indices of instances.
        /// </summary>
        private float[] instanceIndices;

        /// <summary>
        /// Transform data of all instances. It is set only once.
        /// </summary>
        private VertexBufferBinding[] transformVertexBufferBinding;

        private VertexDeclaration transformVertexDeclaration;

        /// <summary>
        /// Model data, must be modified to support models with more than one mesh or mesh part.
        /// </summary>
        private VertexBufferBinding modelVertexBufferBinding;

        private VertexBufferBinding[] combinedVertexBufferBindings = new VertexBufferBinding[2];

        #endregion Fields

        #region Constructors

        public PEInstancedModelRenderer(PEGame game) : base(game)
        {
            models = new List<PEModel>();

            modelsComparer = new ModelsComparer();

            // The rows of the per-instance matrix reach the shader as TEXCOORD1 to TEXCOORD4 and
            // the instance index as TEXCOORD5. Each offset must match where the SetData calls in
            // Update write within the 68-byte element.
            transformVertexDeclaration = new VertexDeclaration(new VertexElement[]{
                new VertexElement(0 * SizeOfVector4, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 1), // 0 * SizeOfVector4
                new VertexElement(1 * SizeOfVector4, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 2), // 1 * SizeOfVector4
                new VertexElement(2 * SizeOfVector4, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 3), // 2 * SizeOfVector4
                new VertexElement(3 * SizeOfVector4, VertexElementFormat.Vector4, VertexElementUsage.TextureCoordinate, 4), // 3 * SizeOfVector4
                new VertexElement(4 * SizeOfVector4, VertexElementFormat.Single,  VertexElementUsage.TextureCoordinate, 5)  // 4 * SizeOfVector4
            });

            game.graphics.DeviceReset += DeviceReset;
        }

        #endregion Constructors

        #region On events

        /// <summary>
        /// Handles Device Resetting. Needed, because DynamicVertexBuffers should be recreated.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void DeviceReset(object sender, EventArgs e)
        {
            try
            {
                // A count of zero no longer matches the ceiling value computed in Update. That
                // forces the next Update to rebuild the containers, and the null binding makes it
                // create new dynamic buffers.
                instancedDrawCount = 0;
                if (transformVertexBufferBinding != null)
                    foreach (VertexBufferBinding vertexBufferBinding in transformVertexBufferBinding)
                        vertexBufferBinding.VertexBuffer.Dispose();
                transformVertexBufferBinding = null;
            }
            catch (Exception exception)
            {
                game.exception = exception;
            }
        }

        #endregion On events

        #region Constructed

        /// <summary>
        /// Loads all needed XNA Content in a constructed environment.
        /// </summary>
        /// <param name="contentManager">XNA ContentManager, which will be used for loading.</param>
        public void LoadContent(ContentManager contentManager)
        {
			// With an empty list, meshPart stays null, and every draw method returns early when
			// meshPart is null.
			if (models.Count <= 0)
			{
				meshPart = null;
				return;
			}

            foreach (PEModel model in models)
                model.LoadContent(contentManager);

            // Only the first model is checked. Its mesh part, effect and techniques are used to
            // draw every model in the list, so all models are expected to share that one mesh.
            if (models[0].Model == null) throw new Exception("There is no XNA Model attached to this PEModel! This is a " + models[0].ToString());
            if (models[0].Model.Meshes.Count != 1) throw new Exception("There are no or more than one Meshes in this Model! This is a " + models[0].ToString());
            if (models[0].Model.Meshes[0].MeshParts.Count != 1) throw new Exception("There are no or more than one MeshParts in this Mesh! This is a " + models[0].ToString());
            if (models[0].Model.Meshes[0].Effects.Count != 1) throw new Exception("There are no or more than one Effects in this Mesh! This is a " + models[0].ToString());

            effect = models[0].Model.Meshes[0].Effects[0];
            etSkinnedModel = effect.Techniques["SkinnedModel"];
            etSkinnedShadowMap = effect.Techniques["SkinnedShadowMap"];
            epInstancedAlphas = effect.Parameters["InstancedAlphas"];
            epInstancedAmbientColors = effect.Parameters["InstancedAmbientColors"];
            etStaticModel = effect.Techniques["StaticModel"];
            etStaticShadowMap = effect.Techniques["StaticShadowMap"];
            etHardwareInstancedModel = effect.Techniques["HardwareInstancedModel"];
            etHardwareInstancedShadowMap = effect.Techniques["HardwareInstancedShadowMap"];

            meshPart = models[0].Model.Meshes[0].MeshParts[0];

            if(meshPart != null)
                modelVertexBufferBinding = new VertexBufferBinding(meshPart.VertexBuffer, meshPart.VertexOffset, 0);
        }

        #endregion Constructed

        #region Methods

        /// <summary>
        /// Updates all related PEModels and sorts them by rendering method, so that all models, which use hardware instanced drawing appear first.
        /// It also arranges instanced drawing.
        /// </summary>
        /// <param name="gameTime">GameTime, which for items to update.</param>
        public void Update(GameTime gameTime)
        {
            foreach (PEModel model in models)
                model.Update(gameTime);

            // Order the models so, that static models come first
            models.Sort(modelsComparer);

            // Count the static models (for instancing)
            staticModelCount = 0;
            // The sort places visible static models first, so the static count is the length of
            // that leading run.
            while (staticModelCount < models.Count)
            {
                if (!models[staticModelCount].IsUsingStaticShaders || !models[staticModelCount].IsVisible)
                    break;
                staticModelCount++;
            }
            if (staticModelCount < 0)
                staticModelCount = models.Count;

            // Count the skinned models (not using instancing)
            skinnedModelCount = 0;
            // This counts every leading visible model. Subtracting the static count afterwards
            // leaves only the visible non-static models that follow them.
            while (skinnedModelCount < models.Count)
            {
                if (!models[skinnedModelCount].IsVisible)
                    break;
                skinnedModelCount++;
            }
            if (skinnedModelCount < 0)
                skinnedModelCount = models.Count;
            skinnedModelCount -= staticModelCount;
            
            // Set hardware instanced transform data
			if (staticModelCount > 0)
			{
                #region Initiate container objects

                // Set the number of instanced draw operations
                if (instancedDrawCount != (staticModelCount - 1) / MaxInstances + 1)
                {
                    // This is a ceiling division. 250 static models give (249 / 100) + 1 = 3 draws
                    // of 100, 100 and 50 instances, and exactly 100 models give 1 draw.
                    instancedDrawCount = (staticModelCount - 1) / MaxInstances + 1;

                    // Initiate instanceIndices
                    if (instanceIndices == null)
                    {
                        instanceIndices = new float[MaxInstances];
                        for (int i = 0; i < MaxInstances; i++)
                            instanceIndices[i] = i + 0.5f;
                    }

                    // Initiate transformMatrices
                    if (transformMatrices == null || transformMatrices.Length < instancedDrawCount)
                    {
                        transformMatrices = new Matrix[instancedDrawCount][];
                        for (int i = 0; i < transformMatrices.Length; i++)
                            transformMatrices[i] = new Matrix[MaxInstances];
                    }

                    // Initiate alphas
                    if (alphas == null || alphas.Length < instancedDrawCount)
                    {
                        alphas = new float[instancedDrawCount][];
                        for (int i = 0; i < alphas.Length; i++)
                            alphas[i] = new float[MaxInstances];
                    }

                    // Initiate ambientColors
                    if (ambientColors == null || ambientColors.Length < instancedDrawCount)
                    {
                        ambientColors = new Vector3[instancedDrawCount][];
                        for (int i = 0; i < ambientColors.Length; i++)
                            ambientColors[i] = new Vector3[MaxInstances];
                    }

                    // Initiate transformVertexBufferBinding
                    if (transformVertexBufferBinding == null || transformVertexBufferBinding.Length < instancedDrawCount)
                    {
                        if (transformVertexBufferBinding != null) // When re-initializing, we need to delete the buffers to avoid memory leak.
                            foreach (VertexBufferBinding vertexBufferBinding in transformVertexBufferBinding)
                                vertexBufferBinding.VertexBuffer.Dispose();

                        transformVertexBufferBinding = new VertexBufferBinding[instancedDrawCount];
                        for (int i = 0; i < transformVertexBufferBinding.Length; i++)
                        {
                            transformVertexBufferBinding[i] = new VertexBufferBinding(
                                new DynamicVertexBuffer(game.GraphicsDevice, transformVertexDeclaration, MaxInstances, BufferUsage.WriteOnly), 0, 1);

                            (transformVertexBufferBinding[i].VertexBuffer as DynamicVertexBuffer).SetData<float>(SizeOfVector4 * 4, instanceIndices, 0, MaxInstances, SizeOfVBElement, SetDataOptions.Discard);
                        }
                    }
                }

                #endregion Initiate container objects

                for(int i = 0; i < staticModelCount; i++)
                    transformMatrices[i / MaxInstances][i % MaxInstances] = models[i].TransformMatrix;

                for (int i = 0; i < staticModelCount; i++)
                    alphas[i / MaxInstances][i % MaxInstances] = models[i].alpha;

                for (int i = 0; i < staticModelCount; i++)
                    ambientColors[i / MaxInstances][i % MaxInstances] = models[i].AmbientColor;

                for (int i = 0; i < instancedDrawCount; i++)
                    (transformVertexBufferBinding[i].VertexBuffer as DynamicVertexBuffer).SetData<Matrix>(0, transformMatrices[i], 0, i < instancedDrawCount - 1 ? MaxInstances : staticModelCount - MaxInstances * i, SizeOfVBElement, SetDataOptions.None);
			}
            else
                instancedDrawCount = 0;
		}

		/// <summary>
        /// Draws all the models in normal mode.
        /// </summary>
        /// <param name="renderType">Sets, which drawing method should be used, using default shaders or shadow shaders.</param>
		public void Draw(PEModel.RenderType renderType)
		{
			Matrix viewProjectionMatrix = game.camera.ViewProjection;
			Vector3 cameraPosition = game.camera.Position;
			// The normal scene pass uses the main camera and a clip plane height of 22000.
			Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, 22000F);
		}

        /// <summary>
        /// Draws all the models with specified camera matrix.
        /// </summary>
        /// <param name="renderType">Sets, which drawing method should be used, using default shaders, shadow shaders, reflection shaders or refraction shaders.</param>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and projectionMatrix. Shaders use this Matrix to project vertices.</param>
        /// <param name="cameraPosition">Position of camera. Shaders use this vector to calculate specularity.</param>
        /// <param name="clipPlaneHeight">Used when some parts of Models should become invisible. Applies for ModelMaterials only (refraction shader).</param>
        public void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // The pass flags of the first model decide for the whole list whether it takes part in
            // this pass.
            if (models.Count <= 0 || models[0] == null)
                return;

            switch (renderType){
                case PEModel.RenderType.Refraction:
                    if (!models[0].IsRefracted) return;
                    break;

                case PEModel.RenderType.Reflection:
                    if (!models[0].IsReflected) return;
                    break;

                case PEModel.RenderType.Shadow:
                    if (!models[0].ThrowShadow) return;
                    break;
            }

            switch (renderType)
            {
                // Any render type not listed here draws nothing.
                default:
                    return;

                case PEModel.RenderType.Reflection:
                case PEModel.RenderType.Refraction:
				case PEModel.RenderType.Scene:
                    if (staticModelCount > 0)
                        DrawHardwareInstancedModels(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

                    if (skinnedModelCount > 0)
                        DrawSkinnedModels(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

                    break;

				case PEModel.RenderType.Shadow:
                    if (staticModelCount > 0)
                        DrawHardwareInstancedShadows(ref viewProjectionMatrix);

                    if (skinnedModelCount > 0)
                        DrawSkinnedShadows(ref viewProjectionMatrix);

                    break;
            }
        }

        /// <summary>
        /// Draws the models with hardware instancing drawing method.
        /// Sets up everything needed for hardware instanced drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and projectionMatrix. Shaders use this Matrix to project vertices.</param>
        /// <param name="cameraPosition">Position of camera. Shaders use this vector to calculate specularity.</param>
        /// <param name="clipPlaneHeight">Used when some parts of Models should become invisible. Applies for ModelMaterials only (refraction shader).</param>
        private void DrawHardwareInstancedModels(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (meshPart == null || modelVertexBufferBinding.VertexBuffer == null || transformVertexBufferBinding == null)
                return;

            // The first batch holds at most 100 instances, and later batch sizes are set after
            // each draw.
            int currentDrawModelsCount = staticModelCount < MaxInstances ? staticModelCount : MaxInstances;

            combinedVertexBufferBindings[0] = modelVertexBufferBinding;
            // Batch 0's transform buffer is bound as the second stream alongside the shared model
            // geometry.
            combinedVertexBufferBindings[1] = transformVertexBufferBinding[0];
            game.GraphicsDevice.SetVertexBuffers(combinedVertexBufferBindings);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

            effect.CurrentTechnique = etHardwareInstancedModel;

            // Per-pass constants come from the first model, because all instances share one
            // effect.
            models[0].SetConstantStaticModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            epInstancedAlphas.SetValue(alphas[0]);
            epInstancedAmbientColors.SetValue(ambientColors[0]);

            // Apply must run after the parameters are set and before drawing, so that they reach
            // the GPU.
            effect.CurrentTechnique.Passes[0].Apply();
            for (int i = 0; i < instancedDrawCount; i++)
            {
                game.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount, currentDrawModelsCount);

                // Change currentDrawModelsCount and change transform vertex buffer
                if (i < instancedDrawCount - 1)
                {
                    // Every batch but the last holds 100 instances. With 250 models, the batch
                    // after i = 1 gets 250 - 200 = 50.
                    if (i + 1 < instancedDrawCount - 1)
                        currentDrawModelsCount = MaxInstances;
                    else
                        currentDrawModelsCount = staticModelCount - MaxInstances * (i + 1);

                    combinedVertexBufferBindings[1] = transformVertexBufferBinding[i + 1];
                    game.GraphicsDevice.SetVertexBuffers(combinedVertexBufferBindings);

                    // Each batch gets its own alpha and ambient arrays, so Apply runs again before
                    // the next draw.
                    epInstancedAlphas.SetValue(alphas[i + 1]);
                    epInstancedAmbientColors.SetValue(ambientColors[i + 1]);
                    effect.CurrentTechnique.Passes[0].Apply();
                }
            }
		}

        /// <summary>
        /// Draws the shadows with hardware instancing drawing method.
        /// Sets up everything needed for hardware instanced drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and projectionMatrix. Shaders use this Matrix to project vertices.</param>
        private void DrawHardwareInstancedShadows(ref Matrix viewProjectionMatrix)
        {
            if (meshPart == null || modelVertexBufferBinding.VertexBuffer == null || transformVertexBufferBinding == null)
                return;

			int currentDrawModelsCount = staticModelCount < MaxInstances ? staticModelCount : MaxInstances;

            combinedVertexBufferBindings[0] = modelVertexBufferBinding;
            combinedVertexBufferBindings[1] = transformVertexBufferBinding[0];
            game.GraphicsDevice.SetVertexBuffers(combinedVertexBufferBindings);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

            effect.CurrentTechnique = etHardwareInstancedShadowMap;

            // Shadow instancing sets no alpha or ambient values; only the per-instance transform
            // buffer changes between batches.
            models[0].SetConstantStaticShadowMapEffectParameters(ref viewProjectionMatrix);
            
            effect.CurrentTechnique.Passes[0].Apply();
            for (int i = 0; i < instancedDrawCount; i++)
            {
                game.GraphicsDevice.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount, currentDrawModelsCount);

                // Change currentDrawModelsCount and change transform vertex buffer
                if (i < instancedDrawCount - 1)
                {
                    if (i + 1 < instancedDrawCount - 1)
                        currentDrawModelsCount = MaxInstances;
                    else
                        currentDrawModelsCount = staticModelCount - MaxInstances * (i + 1);

                    // Only the vertex stream changes between shadow batches. The pass applied
                    // before the loop stays in effect.
                    combinedVertexBufferBindings[1] = transformVertexBufferBinding[i + 1];
                    game.GraphicsDevice.SetVertexBuffers(combinedVertexBufferBindings);
                }
            }
		}

        /// <summary>
        /// Draws the models with static shaders. Draws the models individually, may be slow.
        /// Sets up everything needed for drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and projectionMatrix. Shaders use this Matrix to project vertices.</param>
        /// <param name="cameraPosition">Position of camera. Shaders use this vector to calculate specularity.</param>
        /// <param name="clipPlaneHeight">Used when some parts of Models should become invisible. Applies for ModelMaterials only (refraction shader).</param>
        private void DrawStaticModels(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (meshPart == null)
                return;

            game.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

            effect.CurrentTechnique = etStaticModel;

            models[0].SetConstantStaticModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            // Each model is drawn with its own parameters and a separate Apply call, so there is
            // one draw call per model.
            for (int i = 0; i < staticModelCount; i++)
            {
                models[i].SetDynamicStaticModelEffectParameters();

                effect.CurrentTechnique.Passes[0].Apply();
                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
            }
        }

        /// <summary>
        /// Draws the shadows with static shaders. Draws the models individually, may be slow.
        /// Sets up everything needed for drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and shadowProjectionMatrix. Shaders use this Matrix to project vertices.</param>
        private void DrawStaticShadows(ref Matrix viewProjectionMatrix)
        {
            if (meshPart == null)
                return;

            game.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;
            
            effect.CurrentTechnique = etStaticShadowMap;

            models[0].SetConstantStaticShadowMapEffectParameters(ref viewProjectionMatrix);
            for (int i = 0; i < staticModelCount; i++)
            {
                models[i].SetDynamicStaticShadowMapEffectParameters();

                effect.CurrentTechnique.Passes[0].Apply();
                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
            }
        }

        /// <summary>
        /// Draws the models with skinned shaders. Draws the models individually, may be slow.
        /// Sets up everything needed for drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and projectionMatrix. Shaders use this Matrix to project vertices.</param>
        /// <param name="cameraPosition">Position of camera. Shaders use this vector to calculate specularity.</param>
        /// <param name="clipPlaneHeight">Used when some parts of Models should become invisible. Applies for ModelMaterials only (refraction shader).</param>
        private void DrawSkinnedModels(ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            if (meshPart == null)
                return;

            game.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

            effect.CurrentTechnique = etSkinnedModel;

            (models[staticModelCount] as PESkinnedModel).SetConstantSkinnedModelEffectParameters(ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            // Skinned models occupy the range that follows the static run, and each one is cast to
            // PESkinnedModel. The constants above come from the first model in that range.
            for (int i = staticModelCount; i < staticModelCount + skinnedModelCount; i++)
            {
                (models[i] as PESkinnedModel).SetDynamicSkinnedModelEffectParameters();

                effect.CurrentTechnique.Passes[0].Apply();
                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
            }
        }

        /// <summary>
        /// Draws the shadows with skinned shaders. Draws the models individually, may be slow.
        /// Sets up everything needed for drawing and starts the drawing process.
        /// </summary>
        /// <param name="viewProjectionMatrix">Matrix produced by multiplying viewMatrix and shadowProjectionMatrix. Shaders use this Matrix to project vertices.</param>
        private void DrawSkinnedShadows(ref Matrix viewProjectionMatrix)
        {
            if(meshPart == null)
                return;

            game.GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
            game.GraphicsDevice.Indices = meshPart.IndexBuffer;

            effect.CurrentTechnique = etSkinnedShadowMap;

            (models[staticModelCount] as PESkinnedModel).SetConstantSkinnedShadowMapEffectParameters(ref viewProjectionMatrix);
            // This uses the same index range and cast as DrawSkinnedModels, and each model is
            // drawn once with its own per-model parameters.
            for (int i = staticModelCount; i < staticModelCount + skinnedModelCount; i++)
            {
                (models[i] as PESkinnedModel).SetDynamicSkinnedShadowMapEffectParameters();

                effect.CurrentTechnique.Passes[0].Apply();
                game.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
            }
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Used for adding, accessing or removing Models from rendering list.
        /// </summary>
        public List<PEModel> Models
        {
            // This returns the live list. Models added or removed here are sorted and counted at
            // the next Update, and they should have content loaded before they are drawn.
            get { return models; }
        }

        #endregion Properties

        /// <summary>
        /// IComparer, used to sort PEModels by values, which are not accessible outside PEModel in a logic way. 
        /// </summary>
        private class ModelsComparer : Comparer<PEModel>
        {
            public override int Compare(PEModel modelA, PEModel modelB)
            {
                // Visible models sort before invisible ones, and within each group static models
                // sort before skinned ones. For a visible static model A and a visible skinned
                // model B, the result is -2 - 1 + 0 + 2 = -1, so A comes first. Two models with
                // the same flags return 0.
                return (modelA.IsVisible ? -2 : 0) +
                    (modelA.IsUsingStaticShaders ? -1 : 0) +
                    (modelB.IsUsingStaticShaders ? 1 : 0) +
                    (modelB.IsVisible ? 2 : 0);
            }
        }
    }
}
