/*
 * Blurs the scene in two passes, first horizontally and then vertically, with a Gaussian shader.
 * The constructor creates two 640×360 render targets and a matrix that scales the display width
 * down to 640. LoadContent loads the shader and precomputes the sample weights and offsets for
 * each direction. Begin sends drawing into the first target. End blurs the first target
 * horizontally into the second, then draws the second to the back buffer with the vertical pass,
 * scaled back up. TransformMatrix is public so the scene can be drawn scaled into the smaller
 * target.
 */
namespace WarCrawlers.Effects
{
    #region Using Directives

    using System;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    #endregion

    public class Blur
    {
        #region Fields

        private readonly MainGame _game;
        private readonly RenderTarget2D _renderTargetX;
        private readonly RenderTarget2D _renderTargetY;

        private Effect _effect;
        private EffectParameter _weightsParameter;
        private EffectParameter _offsetsParameter;

        private float[] _sampleWeightsX;
        private float[] _sampleWeightsY;
        private Vector2[] _sampleOffsetsX;
        private Vector2[] _sampleOffsetsY;

        private Matrix _inverseTransformMatrix;

        #endregion

        #region Constructors

        public Blur(MainGame game)
        {
            this._game = game;

            Viewport viewport = game.ResolutionManager.DisplayViewport;
            this._renderTargetX = new RenderTarget2D(game.GraphicsDevice, 640, 360);
            this._renderTargetY = new RenderTarget2D(game.GraphicsDevice, 640, 360);

            // For example, a 1280-wide display gives a scale of 640 / 1280 = 0.5, and the inverse
            // below scales by 2.
            this.TransformMatrix = Matrix.CreateScale((float)this._renderTargetX.Width / (float)viewport.Width);
            this._inverseTransformMatrix = Matrix.Invert(this.TransformMatrix);

            this.BlurAmount = 3.0f;
            this.Color = new Color(200, 200, 200);
        }

        #endregion

        #region Public Properties

        public float BlurAmount { get; set; }

        public Color Color { get; set; }

        public Matrix TransformMatrix { get; private set; }

        #endregion

        #region Public Methods

        public void LoadContent()
        {
            // The blur effect can't be built on every machine; without it End() draws the scene unblurred.
            try { this._effect = this._game.ContentManager.Load<Effect>("Effects/GaussianBlur"); }
            catch (Microsoft.Xna.Framework.Content.ContentLoadException) { return; }
            this._weightsParameter = this._effect.Parameters["SampleWeights"];
            this._offsetsParameter = this._effect.Parameters["SampleOffsets"];
            // The array length comes from the shader's SampleWeights element count, so the arrays
            // always match what the shader expects.
            int length = this._weightsParameter.Elements.Count;
            this._sampleWeightsX = new float[length];
            this._sampleWeightsY = new float[length];
            this._sampleOffsetsX = new Vector2[length];
            this._sampleOffsetsY = new Vector2[length];
            // A one-texel step is 1/640 horizontally for the X pass and 1/360 vertically for the Y
            // pass.
            Setup(this._sampleWeightsX, this._sampleOffsetsX, 1.0f / this._renderTargetX.Width, 0);
            Setup(this._sampleWeightsY, this._sampleOffsetsY, 0, 1.0f / this._renderTargetY.Height);
        }

        /// <summary>
        /// Index 0 is the centre tap. Each pair (1,2), (3,4), … shares one weight, from
        /// ComputeGaussian(i+1), at mirrored offsets ±delta. Offsets of 1.5, 3.5, 5.5 … texels fall
        /// between two texels, so linear filtering blends a pair with each tap. Weights and offsets
        /// are computed only here, so a BlurAmount change after LoadContent has no effect.
        /// </summary>
        private void Setup(float[] sampleWeights, Vector2[] sampleOffsets, float dx, float dy)
        {
            sampleWeights[0] = ComputeGaussian(0);
            sampleOffsets[0] = new Vector2(0);

            float totalWeights = sampleWeights[0];

            for (int i = 0; i < sampleWeights.Length / 2; i++)
            {
                float weight = ComputeGaussian(i + 1);

                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                totalWeights += weight * 2;

                float sampleOffset = i * 2 + 1.5f;

                Vector2 delta = new Vector2(dx, dy) * sampleOffset;

                sampleOffsets[i * 2 + 1] = delta;
                sampleOffsets[i * 2 + 2] = -delta;
            }

            // Dividing by the total makes the weights sum to 1, which keeps the image's overall
            // brightness unchanged.
            for (int i = 0; i < sampleWeights.Length; i++)
            {
                sampleWeights[i] /= totalWeights;
            }
        }

        /// <summary>
        /// The constant factor cancels in Setup's normalisation, so only the exponent shapes the
        /// weights. For example, with θ = 3, the tap at n = 1 is exp(−1/18) ≈ 0.946 times the
        /// centre tap.
        /// </summary>
        private float ComputeGaussian(float n)
        {
            float theta = this.BlurAmount;
            return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) * Math.Exp(-(n * n) / (2 * theta * theta)));
        }

        public void Begin()
        {
            this._game.GraphicsDevice.SetRenderTarget(this._renderTargetX);
        }

        public void End()
        {
            this._game.GraphicsDevice.SetRenderTarget(this._renderTargetY);
            // With no shader loaded, these calls are skipped and SpriteBatch draws with its
            // default effect.
            this._weightsParameter?.SetValue(_sampleWeightsX);
            this._offsetsParameter?.SetValue(_sampleOffsetsX);

            this._game.XnaSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, this._effect, Matrix.Identity);
            this._game.XnaSpriteBatch.Draw(this._renderTargetX, Vector2.Zero, Color.White);
            this._game.XnaSpriteBatch.End();

            // Drawing switches back to the back buffer, which is cleared, and the display viewport
            // is restored before the final pass.
            this._game.GraphicsDevice.SetRenderTarget(null);
            this._game.GraphicsDevice.Clear(Color.Black);
            this._game.GraphicsDevice.Viewport = this._game.ResolutionManager.DisplayViewport;

            this._weightsParameter?.SetValue(_sampleWeightsY);
            this._offsetsParameter?.SetValue(_sampleOffsetsY);

            // The inverse matrix scales the 640×360 image back up to the display size.
            this._game.XnaSpriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, this._effect, this._inverseTransformMatrix);
            this._game.XnaSpriteBatch.Draw(this._renderTargetY, Vector2.Zero, Color.White);
            this._game.XnaSpriteBatch.End();
        }

        #endregion
    }
}
