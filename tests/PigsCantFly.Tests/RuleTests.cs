// The rules that the jobs rest on, grouped by part.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using PigsCantFly;
using Xunit;

public class PlainRuleTests
{
    /// <summary>
    /// a segment from (1, 1) straight up to (1, 4) gives direction (0, 1, 0), normal (-1, 0, 0),
    /// which is the direction turned a quarter turn anticlockwise, and angle pi/2 to five places;
    /// Calculate has to run after start and end are set, before dir, norm or angle are read
    /// </summary>
    [Fact]
    public void LineSegmentGivesItsAngleUnitDirectionAndNormal()
    {
        LineSegment seg = new LineSegment();
        seg.start = new Vector3(1, 1, 0);
        seg.end = new Vector3(1, 4, 0);
        seg.Calculate();
        Assert.Equal(new Vector3(0, 1, 0), seg.dir);
        Assert.Equal(new Vector3(-1, 0, 0), seg.norm);
        Assert.Equal(MathHelper.PiOver2, seg.angle, 5);

        // a zero-length segment gives a zero direction, not a NaN from dividing by a zero length
        seg.end = seg.start;
        seg.Calculate();
        Assert.Equal(Vector3.Zero, seg.dir);
    }

    [Fact]
    public void TerrainArrayGrowsAndShrinksNoFurtherThanEmpty()
    {
        // five adds go past the 2 given to the constructor, so the array has to grow and keep its
        // order: the vertex added with i = 4 reads back at index 4
        TerrainArray array = new TerrainArray(2);
        for (int i = 0; i < 5; i++)
            array.Add(new VertexColorDualTexture(new Vector3(i, 0, 0), Color.White, Vector2.Zero));
        Assert.Equal(5, array.Count);
        Assert.Equal(4f, array[4].Position.X);
        array.removeFromEnd(2);
        Assert.Equal(3, array.Count);
        // asking for 10 removals from 3 entries stops at 0 instead of going below it
        array.removeFromEnd(10);
        Assert.Equal(0, array.Count);
    }

    [Fact]
    public void FadeTextFadesAndGrowsOverASecond()
    {
        // half a second into the fade, alpha has reached 0.5 and scale 1.5
        FadeText text = new FadeText();
        text.Update(TimeSpan.FromSeconds(0.5));
        Assert.Equal(0.5f, text.alpha, 5);
        Assert.Equal(1.5f, text.scale, 5);
    }

    [Fact]
    public void HsvToRgbCoversTheSectorsGreyAndClamping()
    {
        // hsvToRgb is private and is reached by name through GameFixture.Call; hue is in degrees
        // and saturation and value are in percent, so 100 means full
        Func<float, float, float, Color> hsv = (h, s, v) => (Color)GameFixture.Call(typeof(TextureGenerator), "hsvToRgb", h, s, v);
        Assert.Equal(new Color(255, 0, 0), hsv(0, 100, 100));
        Assert.Equal(new Color(0, 255, 0), hsv(120, 100, 100));
        Assert.Equal(new Color(0, 0, 255), hsv(240, 100, 100));
        Assert.Equal(new Color(255, 0, 255), hsv(300, 100, 100));
        // zero saturation gives grey whatever the hue, and value 50 gives 127 because 0.5 × 255 =
        // 127.5 truncates
        Assert.Equal(new Color(127, 127, 127), hsv(77, 0, 50));
        // hue 999 and saturation 150 give the same colour as hue 360 at full saturation, so both
        // are clamped; wrapping 999 would give hue 279 and a different colour
        Assert.Equal(hsv(360, 100, 100), hsv(999, 150, 100));
    }
}

/// <summary>
/// every class in the "Game" collection shares one GameFixture and one Game1, and xUnit runs them
/// one after another, so state a test changes has to be put back
/// </summary>
[Collection("Game")]
public class GameRuleTests
{
    readonly GameFixture f;
    Game1 game { get { return f.Game; } }

    public GameRuleTests(GameFixture fixture)
    {
        f = fixture;
    }

    [Fact]
    public void BloomBlurWeightsSumToOneAndTapsPairUp()
    {
        float[] weights = null;
        Vector2[] offsets = null;
        f.Do(() =>
        {
            // a horizontal pass with texel width 1/640 and no vertical step; the weights and
            // offsets are copied out inside Do and checked outside it
            GameFixture.Call(game.bloom, "SetBlurEffectParameters", 1f / 640, 0f);
            Effect blur = GameFixture.Field<Effect>(game.bloom, "gaussianBlurEffect");
            weights = blur.Parameters["SampleWeights"].GetValueSingleArray();
            offsets = blur.Parameters["SampleOffsets"].GetValueVector2Array();
        });
        // fifteen taps: the centre, then seven pairs at mirrored offsets that share one weight, so
        // the weights can sum to 1 to four places
        Assert.Equal(15, weights.Length);
        Assert.Equal(1f, weights.Sum(), 4);
        Assert.Equal(weights[1], weights[2]);
        Assert.True(weights[0] > weights[13]);
        // the first pair sits 1.5 texel widths from the centre, 1.5 / 640
        Assert.Equal(1.5f / 640, offsets[1].X, 6);
        Assert.Equal(-offsets[13], offsets[14]);
    }

    /// <summary>
    /// GetData fills a row-major array of Width × Height colours, so the pixel at (x, y) is at
    /// index y × Width + x
    /// </summary>
    static Color[] Pixels(Texture2D texture)
    {
        Color[] pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        return pixels;
    }

    [Fact]
    public void BloomGlowsABrightPatchIntoItsDarkSurroundings()
    {
        f.Freeze();
        Color[] pixels = f.Get(() =>
        {
            GraphicsDevice device = game.GraphicsDevice;
            // the bloom reads the scene from backBuffer, so the test patches are drawn there and
            // not to the screen
            device.SetRenderTarget(game.backBuffer);
            device.Clear(Color.Black);
            game.spriteBatch.Begin();
            // a white 80 by 80 square spanning 600 to 680 and 320 to 400, centred on (640, 360)
            game.spriteBatch.Draw(game.white, new Rectangle(600, 320, 80, 80), Color.White);
            // a dim square of grey 50 centred on (140, 140)
            game.spriteBatch.Draw(game.white, new Rectangle(100, 100, 80, 80), new Color(50, 50, 50));
            game.spriteBatch.End();
            device.SetRenderTarget(null);
            game.bloom.Draw(new GameTime());
            return Pixels(game.bloom.finalBloom);
        });
        // rows are 1280 pixels wide, the size of finalBloom the index assumes
        Func<int, int, Color> at = (x, y) => pixels[y * 1280 + x];
        Assert.True(at(640, 360).G > 240);
        // these points lie 12 pixels outside each edge of the white square, so any light there has
        // to be glow
        foreach (Color near in new[] { at(640, 308), at(640, 412), at(588, 360), at(692, 360) })
            Assert.InRange(near.G, 20, 230);
        // glow falls off: 30 pixels out is darker than 12
        Assert.True(at(640, 308).G > at(640, 290).G);
        // a patch under the threshold keeps its own light and gains no glow
        Assert.InRange(at(140, 140).G, 44, 58);
        // a corner far from both patches stays close to black
        Assert.True(at(1000, 600).G < 3);
    }

    [Fact]
    public void AStreamerShowsItsTextureTimesItsColoursAlongItsPointsOnly()
    {
        f.Freeze();
        Color centre = default(Color);
        int strayPixels = f.Get(() =>
        {
            GraphicsDevice device = game.GraphicsDevice;
            RenderTarget2D target = new RenderTarget2D(device, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24);
            // the camera far from the world's origin, where no part of the ribbon belongs
            BaseCamera camera = game.camera;
            // position and lookAt are kept so the shared camera can be restored before Get returns
            Vector3 position = camera.Position, lookAt = camera.LookAt, away = new Vector3(40000, 40000, 0);
            camera.Position += away;
            camera.LookAt += away;
            camera.Reset();
            Vector3 look = camera.LookAt;
            // the ribbon starts 1000 to the left of the look point
            Streamer streamer = new Streamer("rainbow", look - new Vector3(1000, 0, 0), Vector3.Zero, 100, 50, Color.Pink);
            // nineteen points from -900 to +900 in steps of 100 lay the ribbon along a horizontal
            // line through the look point
            for (int i = -9; i <= 9; i++)
            {
                streamer.setPosition(look + new Vector3(i * 100, 0, 0), look.Y - 2200);
                // standing still for a frame
                if (i == 0)
                    streamer.setPosition(look, look.Y - 2200);
            }
            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            streamer.Draw(TimeSpan.Zero);
            device.SetRenderTarget(null);
            Color[] pixels = Pixels(target);
            // the pixel at the centre of the screen, on the ribbon
            centre = pixels[360 * 1280 + 640];
            // the ribbon is 100 either side of its points: nothing is lit beyond 200
            float top = device.Viewport.Project(look + new Vector3(0, 200, 0), camera.Projection, camera.View, Matrix.Identity).Y;
            float bottom = device.Viewport.Project(look - new Vector3(0, 200, 0), camera.Projection, camera.View, Matrix.Identity).Y;
            int stray = 0;
            for (int i = 0; i < pixels.Length; i++)
                if ((i / 1280 < top || i / 1280 > bottom) && pixels[i].R + pixels[i].G + pixels[i].B > 6)
                    stray++;
            // the target is disposed and the camera put back so the other tests in the collection
            // are not affected
            target.Dispose();
            camera.Position = position;
            camera.LookAt = lookAt;
            camera.Reset();
            return stray;
        });
        // rainbow (255, 224, 112) times Pink (255, 192, 203), the vertex colour white and opaque
        Assert.InRange(centre.R, 250, 255);
        Assert.InRange(centre.G, 163, 174);
        Assert.InRange(centre.B, 84, 95);
        Assert.Equal(0, strayPixels);
    }

    [Fact]
    public void ChimesClimbToAnOctaveAndOrdinarySoundsAreCappedAtFifteen()
    {
        int[] steps = f.Get(() =>
        {
            // sounds are switched on so PlaySound does its work
            game.sfxOn = true;
            List<int> seen = new List<int>();
            for (int i = 0; i < 14; i++)
            {
                SoundManager.PlaySound(Sounds.Chime);
                seen.Add(GameFixture.Field<int>(typeof(SoundManager), "nextChime"));
            }
            SoundManager.Update(TimeSpan.FromSeconds(1.3));
            seen.Add(GameFixture.Field<int>(typeof(SoundManager), "nextChime"));
            return seen.ToArray();
        });
        // each chime moves nextChime up by one, from 1 after the first to 13 after the thirteenth,
        // and the fourteenth leaves it at 13
        Assert.Equal(1, steps[0]);
        Assert.Equal(13, steps[12]);
        Assert.Equal(13, steps[13]);
        // after 1.3 seconds of Update with no chime, nextChime goes back to 0
        Assert.Equal(0, steps[14]);

        int count = f.Get(() =>
        {
            // the tracked instances are read by reflection and stopped before an Update, so the
            // twenty hits that follow start from there; 15 tracked afterwards shows the cap
            List<SoundEffectInstance> instances = GameFixture.Field<List<SoundEffectInstance>>(typeof(SoundManager), "trackedInstances");
            foreach (SoundEffectInstance instance in instances)
                instance.Stop();
            SoundManager.Update(TimeSpan.Zero);
            for (int i = 0; i < 20; i++)
                SoundManager.PlaySound(Sounds.Hit);
            return instances.Count;
        });
        Assert.Equal(15, count);
    }

    [Fact]
    public void AGeneratedIslandIsOneUnbrokenRunOfSegments()
    {
        List<LineSegment> segments = f.Get(() => game.levels[0].segments.ToList());
        Assert.True(segments.Count > 50);
        for (int i = 1; i < segments.Count; i++)
        {
            // each segment starts exactly where the one before it ends, and x rises strictly, so
            // the island never doubles back
            Assert.Equal(segments[i - 1].end, segments[i].start);
            Assert.True(segments[i].end.X > segments[i].start.X);
        }
    }

    /// <summary>
    /// the old file is always deleted first; null text leaves no file at all, which stands for a
    /// missing save
    /// </summary>
    static void WriteStore(string name, string text)
    {
        IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
        store.DeleteFile(name);
        if (text == null)
            return;
        using (StreamWriter writer = new StreamWriter(store.OpenFile(name, FileMode.Create)))
            writer.Write(text);
    }

    [Fact]
    public void MissingOrBrokenSavedFilesLeaveTheGameAsItWas()
    {
        f.MainMenu();
        try
        {
            // null is a missing file, and the second text has a line that will not parse as a
            // number
            foreach (string data in new[] { null, "12\nnot a number\n" })
            {
                WriteStore("data.pcf", data);
                // topScore is set to 6 before loading, so still reading 6 afterwards shows the
                // failed load changed nothing
                f.Do(() => { game.totalStars = 5; game.topScore = 6; game.loadData(); });
                Assert.Equal(6f, f.Get(() => game.topScore));
            }

            // null is a missing state file, and the other text is shorter than a full saved state
            foreach (string state in new[] { null, "level\n1\n2\n" })
            {
                WriteStore("state.pcf", state);
                // after Reset and a failed load there is one level, a multiplier of 1 and no pause
                // waiting
                f.Do(() => { game.Reset(); game.loadState(); });
                Assert.Single(f.Get(() => game.levels));
                Assert.Equal(1, f.Get(() => game.pig.scoreMultiplier));
                Assert.False(f.Get(() => GameFixture.Field<bool>(game, "wantPause")));
            }
        }
        finally
        {
            // both files are removed even when an assertion fails, so later runs start with no
            // saves
            WriteStore("data.pcf", null);
            WriteStore("state.pcf", null);
        }
    }
}
