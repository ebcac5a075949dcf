/*
 * Adds a glow over the frame in Game1.game.backBuffer and leaves the result in finalBloom for the
 * caller to draw. LoadContent must be called before the first Draw, because it loads the three
 * shaders and creates a full-size target plus two half-size ones. Draw copies the bright pixels
 * into renderTarget1, blurs them horizontally into renderTarget2, then blurs them vertically back
 * into renderTarget1. It then combines the blurred image with the original scene into finalBloom.
 * The blur weights and offsets are worked out again before each blur pass from
 * Settings.BlurAmount. ShowBuffer can switch off the shaders of the later stages to show an
 * intermediate image.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PigsCantFly
{
    public class BloomComponent : DrawableGameComponent
    {

        // Choose what display settings the bloom should use.
        BloomSettings settings = BloomSettings.PresetSettings[0];


        /// <summary>
        /// Identifies how much of the original image to show.
        /// </summary>
        public enum IntermediateBuffer
        {
            /// <summary>
            /// Shows only the pixels treated as bloom candidates.
            /// </summary>
            PreBloom,

            /// <summary>
            /// Shows the effects of blurring the highlighted pixels.
            /// </summary>
            BlurredHorizontally,

            /// <summary>
            /// Shows the blurred image.
            /// </summary>
            BlurredBothWays,

            /// <summary>
            /// Shows the final image with bloom.
            /// </summary>
            FinalResult,
        };

        /// <summary>
        /// Shaders for the three kinds of pass: bright extract, one-axis gaussian blur, and
        /// combine.
        /// </summary>
        Effect bloomExtractEffect;
        Effect bloomCombineEffect;
        Effect gaussianBlurEffect;

        RenderTarget2D resolveTarget;
        RenderTarget2D renderTarget1;
        RenderTarget2D renderTarget2;
        /// <summary>
        /// Full-size target that receives the combined image. It is public so the caller can draw
        /// it, and Draw leaves it unbound when it returns.
        /// </summary>
        public RenderTarget2D finalBloom;


        /// <summary>
        /// The display settings used for the bloom.
        /// </summary>
        public BloomSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }


        // Which image should the image processing tool show?
        IntermediateBuffer showBuffer = IntermediateBuffer.FinalResult;

        /// <summary>
        /// A debugging aid: stages ordered after this value are drawn without their shader. With
        /// PreBloom, only the extracted bright pixels reach finalBloom, stretched to full size.
        /// </summary>
        public IntermediateBuffer ShowBuffer
        {
            get { return showBuffer; }
            set { showBuffer = value; }
        }


        public BloomComponent(Game game)
            : base(game)
        {
            // The base class needs the game for its device and content, so null is refused at
            // once.
            if (game == null)
                throw new ArgumentNullException("game");
        }

        /// <summary>
        /// This is a new public method, not an override of the framework's protected LoadContent,
        /// so the component system will not call it; the owner must call it before the first Draw.
        /// </summary>
        public void LoadContent()
        {
            // Look up the bloom shader effects.
            bloomExtractEffect = Game.Content.Load<Effect>("BloomExtract");
            bloomCombineEffect = Game.Content.Load<Effect>("BloomCombine");
            gaussianBlurEffect = Game.Content.Load<Effect>("GaussianBlur");

            // Look up the resolution and format of our main backbuffer.
            PresentationParameters pp = GraphicsDevice.PresentationParameters;

            // The sizes are read once, here, so every target matches the back buffer as it is at
            // the time of this call.
            int width = pp.BackBufferWidth;
            int height = pp.BackBufferHeight;

            SurfaceFormat format = pp.BackBufferFormat;
            resolveTarget = new RenderTarget2D(GraphicsDevice, width,
                height, false, format, DepthFormat.Depth24);
            finalBloom = new RenderTarget2D(GraphicsDevice, width,
                height, false, format, DepthFormat.Depth24);

            // Create two rendertargets for the bloom processing. These are half the
            // size of the backbuffer, in order to minimize fillrate costs. Reducing
            // the resolution in this way doesn't hurt quality, because we are going
            // to be blurring the bloom images in any case.
            width /= 2;
            // An 800 by 480 back buffer gives two 400 by 240 targets for the extract and blur
            // passes.
            height /= 2;

            renderTarget1 = new RenderTarget2D(GraphicsDevice, width, height, false,
                                               format, DepthFormat.Depth24);
            renderTarget2 = new RenderTarget2D(GraphicsDevice, width, height, false,
                                               format, DepthFormat.Depth24);
        }

        protected override void UnloadContent()
        {
            resolveTarget.Dispose();
            renderTarget1.Dispose();
            renderTarget2.Dispose();
            finalBloom.Dispose();
        }

        /// <summary>
        /// Each pass reads the target written by the pass before it, so the order is fixed.
        /// renderTarget1 holds the extracted pixels first and the fully blurred image at the end.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Pass 1: draw the scene into rendertarget 1, using a
            // shader that extracts only the brightest parts of the image.
            bloomExtractEffect.Parameters["BloomThreshold"].SetValue(
                Settings.BloomThreshold);

            // The full-size scene is drawn as a quad stretched over the half-size target, so this
            // pass also shrinks the image.
            DrawFullscreenQuad(
                Game1.game.backBuffer, renderTarget1,
                bloomExtractEffect,
                IntermediateBuffer.PreBloom);

            // Pass 2: draw from rendertarget 1 into rendertarget 2,
            // using a shader to apply a horizontal gaussian blur filter.
            SetBlurEffectParameters(1.0f / renderTarget1.Width, 0);

            // The step set just before this is one texel of the half-size target, such as 1/400
            // for a 400-wide target, so the blur offsets are measured in texels along X.
            DrawFullscreenQuad(
                renderTarget1, renderTarget2,
                gaussianBlurEffect,
                IntermediateBuffer.BlurredHorizontally);

            // Pass 3: draw from rendertarget 2 back into rendertarget 1,
            // using a shader to apply a vertical gaussian blur filter.
            SetBlurEffectParameters(0, 1.0f / renderTarget1.Height);
            
            // The vertical pass uses a step of one texel in height, so together with the
            // horizontal pass it blurs in both directions.
            DrawFullscreenQuad(
                renderTarget2, renderTarget1,
                gaussianBlurEffect,
                IntermediateBuffer.BlurredBothWays);

            // Pass 4: draw both rendertarget 1 and the original scene
            // image into the final bloom target, using a shader to
            // combine them. This is the final bloom rendering step.

            GraphicsDevice.SetRenderTarget(finalBloom);

            // The four Settings values set how strong and how saturated the glow and the original
            // scene are in the combined image.
            EffectParameterCollection parameters = bloomCombineEffect.Parameters;

            parameters["BloomIntensity"].SetValue(Settings.BloomIntensity);
            parameters["BaseIntensity"].SetValue(Settings.BaseIntensity);
            parameters["BloomSaturation"].SetValue(Settings.BloomSaturation);
            parameters["BaseSaturation"].SetValue(Settings.BaseSaturation);

            // The combine effect gets the unblurred scene in texture slot 1, while the sprite
            // batch supplies renderTarget1 in slot 0.
            parameters["BaseTexture"].SetValue(Game1.game.backBuffer);
            // Binding finalBloom resets the viewport to that target's size, so this quad covers
            // the whole full-size target.
            Viewport viewport = GraphicsDevice.Viewport;

            // The overload with width and height does not switch targets, which keeps finalBloom
            // bound until the reset below.
            DrawFullscreenQuad(
                renderTarget1, viewport.Width, viewport.Height,
                bloomCombineEffect, IntermediateBuffer.FinalResult);
            // The back buffer is bound again, so later drawing goes to the screen.
            GraphicsDevice.SetRenderTarget(null);

        }

        /// <summary>
        /// Draws a fullscreen quad using the specified effect.
        /// Used for the bloom postprocessing, and as a debugging aid.
        /// </summary>
        void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget,
            Effect effect, IntermediateBuffer currentBuffer)
        {

            // Draw using the specified effect.
            GraphicsDevice.SetRenderTarget(renderTarget);

            // The quad always covers the whole target, and the source is stretched to fit it
            // whatever its size.
            DrawFullscreenQuad(texture, renderTarget.Width, renderTarget.Height,
                               effect, currentBuffer);

            // Unbinding lets the next pass read this target as a texture, since a target cannot be
            // sampled while it is bound.
            GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Workhorse method that actually performs the drawing.
        /// </summary>
        void DrawFullscreenQuad(Texture2D texture, int width, int height,
            Effect effect, IntermediateBuffer currentBuffer)
        {
            // Immediate mode draws the quad at the Draw call, so the effect pass applied after
            // Begin replaces the sprite batch's default shader. Opaque overwrites the target's
            // pixels instead of blending with them.
            Game1.game.spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);

            // Begin the current effect, if any.
            if (showBuffer >= currentBuffer)
            {
                // With ShowBuffer set to BlurredHorizontally, the extract and horizontal blur
                // passes apply their shaders, and the later passes just copy their texture
                // through.
                effect.CurrentTechnique.Passes[0].Apply();
            }

            // Draw the quad.
            Game1.game.spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);
            // Ending the batch here means each pass has finished drawing before the next pass
            // changes the target or the effect parameters.
            Game1.game.spriteBatch.End();
        }

        /// <summary>
        /// Computes sample weightings and texture coordinate offsets
        /// for one pass of a separable gaussian blur filter.
        /// </summary>
        void SetBlurEffectParameters(float dx, float dy)
        {
            // Look up the sample weight and offset effect parameters.
            EffectParameter weightsParameter, offsetsParameter;

            // Both arrays are sized from the shader's SampleWeights array, so the shader decides
            // how many taps the blur uses.
            weightsParameter = gaussianBlurEffect.Parameters["SampleWeights"];
            offsetsParameter = gaussianBlurEffect.Parameters["SampleOffsets"];

            // Look up how many samples our gaussian blur effect supports.
            int sampleCount = weightsParameter.Elements.Count;

            // Create temporary arrays for computing our filter settings.
            float[] sampleWeights = new float[sampleCount];
            // With 15 samples there is one centre tap at index 0 and 7 pairs, so the loop runs 7
            // times.
            Vector2[] sampleOffsets = new Vector2[sampleCount];

            // The first sample always has a zero offset.
            sampleWeights[0] = ComputeGaussian(0);
            sampleOffsets[0] = new Vector2();

            // Maintain a sum of all the weighting values.
            float totalWeights = sampleWeights[0];

            // Add pairs of additional sample taps, positioned
            // along a line in both directions from the center.
            for (int i = 0; i < sampleCount / 2; i++)
            {
                // Store weights for the positive and negative taps.
                float weight = ComputeGaussian(i + 1);

                // Each pair fills an odd index with the positive tap and the next index with the
                // negative one. With 15 samples, the last pass fills indices 13 and 14.
                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                // The weight is counted twice because it is used on both sides of the centre.
                totalWeights += weight * 2;

                // To get the maximum amount of blurring from a limited number of
                // pixel shader samples, we take advantage of the bilinear filtering
                // hardware inside the texture fetch unit. If we position our texture
                // coordinates exactly halfway between two texels, the filtering unit
                // will average them for us, giving two samples for the price of one.
                // This allows us to step in units of two texels per sample, rather
                // than just one at a time. The 1.5 offset kicks things off by
                // positioning us nicely in between two texels.
                float sampleOffset = i * 2 + 1.5f;

                // Pair i sits 2i+1.5 texels out, so the pairs fall at ±1.5, ±3.5 and ±5.5. Only
                // one of dx and dy is nonzero, so all the taps lie along one axis.
                Vector2 delta = new Vector2(dx, dy) * sampleOffset;

                // Store texture coordinate offsets for the positive and negative taps.
                sampleOffsets[i * 2 + 1] = delta;
                sampleOffsets[i * 2 + 2] = -delta;
            }

            // Normalize the list of sample weightings, so they will always sum to one.
            for (int i = 0; i < sampleWeights.Length; i++)
            {
                // Dividing by the total makes the weights sum to one, so the blur keeps the
                // image's overall brightness. It also cancels the constant factor in
                // ComputeGaussian, which leaves only the ratios between taps.
                sampleWeights[i] /= totalWeights;
            }

            // Tell the effect about our new filter settings.
            weightsParameter.SetValue(sampleWeights);
            offsetsParameter.SetValue(sampleOffsets);
        }

        /// <summary>
        /// Computes a single entry within a guassian weight table.
        /// </summary>
        float ComputeGaussian(float n)
        {
            // BlurAmount controls how wide the curve is. With a value of 4, a tap at n = 2 gets
            // exp(-4/32), about 0.88 of the centre weight, and larger values give more blur.
            float theta = Settings.BlurAmount;

            return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) *
                           Math.Exp(-(n * n) / (2 * theta * theta)));
        }
    }
}
