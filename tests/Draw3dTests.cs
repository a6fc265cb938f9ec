/*
 * Tests Draw3d end to end by rendering small scenes and checking pixels. Most tests go through
 * Render, which draws into a 100x100 offscreen frame whose box maps one unit to one pixel and
 * returns a Bitmap. At converts scene coordinates to pixels, and AssertColor compares colours
 * within a tolerance. Other tests draw to a window and read the screen, check the matrix stack,
 * and check the exact exception messages for calls made without a target or frame and for bad
 * shape arguments.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Library;
using Xunit;

namespace Tests
{
    public class Draw3dTests
    {
        // COLORREF 0x00BBGGRR.
        const int Red = 0x0000FF;
        const int Green = 0x00FF00;
        const int Blue = 0xFF0000;

        static readonly ArrayList None = new ArrayList();
        // The light turned a little, so that a face toward the viewer shows its colour, not white.
        static readonly ArrayList Light = List(Rotate(30.0f, 0.0f, 1.0f, 0.0f));

        /// <summary>
        /// Wraps the arguments in an ArrayList, the list type Draw3d takes for rotations and
        /// polygon vertices.
        /// </summary>
        static ArrayList List(params object[] items)
        {
            return new ArrayList(items);
        }

        static Rotate3d Rotate(float angle, float x, float y, float z)
        {
            Rotate3d r = new Rotate3d();
            r.angle = angle;
            r.point = new Vector3d(x, y, z);
            return r;
        }

        static Vector3d V(float x, float y, float z)
        {
            return new Vector3d(x, y, z);
        }

        // A 100x100 picture of the box (100, 100, 100): one unit a pixel, origin at its centre.
        static Bitmap Render(ArrayList view, ArrayList light, int background, Action<Draw3d> scene)
        {
            Draw3d draw = new Draw3d();
            draw.BitmapNew(100, 100);
            draw.RenderStart(V(100.0f, 100.0f, 100.0f), view, light, background);
            scene(draw);
            // FromHbitmap copies the pixels into a managed Bitmap, so the picture stays usable
            // after BitmapDelete frees the handle.
            Bitmap picture = Image.FromHbitmap(draw.BitmapHandle);
            draw.BitmapDelete();
            return picture;
        }

        static Color At(Bitmap picture, float x, float y)
        {
            // Scene x grows rightward and scene y upward from pixel (50, 50), so y is flipped:
            // (-25, 10) becomes pixel (25, 40).
            return picture.GetPixel((int)(50.0f + x), (int)(50.0f - y));
        }

        static void AssertColor(int r, int g, int b, Color c)
        {
            // Each channel must lie within 39 of the target, which absorbs shading and edge
            // blending; (230, 10, 10) passes as red.
            Assert.True(Math.Abs(c.R - r) < 40 && Math.Abs(c.G - g) < 40 && Math.Abs(c.B - b) < 40, $"expected ({r},{g},{b}), got {c}");
        }

        static int Count(Bitmap picture, Func<Color, bool> match)
        {
            int n = 0;
            for (int y = 0; y < picture.Height; y++)
                for (int x = 0; x < picture.Width; x++)
                    if (match(picture.GetPixel(x, y))) n++;
            return n;
        }

        [Fact]
        public void PictureIsBlackUntilDrawnThenShowsTheFrame()
        {
            Draw3d draw = new Draw3d();
            draw.BitmapNew(200, 150);
            Bitmap empty = Image.FromHbitmap(draw.BitmapHandle);
            Assert.Equal(new Size(200, 150), empty.Size);
            AssertColor(0, 0, 0, empty.GetPixel(100, 75));
            // The box equals the bitmap size, so the origin is pixel (100, 75). The cube at x =
            // -50 lands on column 50, the sphere at 50 on column 150, and column 100 between them
            // shows the blue background.
            draw.RenderStart(V(200.0f, 150.0f, 200.0f), None, Light, Blue);
            draw.DrawCube(V(-50.0f, 0.0f, 0.0f), None, V(60.0f, 60.0f, 60.0f), Red, 63);
            draw.DrawSphere(V(50.0f, 0.0f, 0.0f), 35.0f, 24, 16, Green);
            Bitmap picture = Image.FromHbitmap(draw.BitmapHandle);
            draw.BitmapDelete();
            AssertColor(255, 0, 0, picture.GetPixel(50, 75));
            // Column 140 is 10 left of the sphere's centre and column 118 is 32 left, near its
            // radius of 35; the last assertion compares the two.
            AssertColor(0, 255, 0, picture.GetPixel(140, 75));
            AssertColor(0, 0, 255, picture.GetPixel(5, 5));
            AssertColor(0, 0, 255, picture.GetPixel(100, 75));
            // The sphere's edge away from the light is darker than its middle.
            Assert.True(picture.GetPixel(118, 75).G < picture.GetPixel(140, 75).G - 60);
        }

        [Fact]
        public void WindowShowsTheFrameOnRenderStop()
        {
            Form form = new Form();
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            form.ClientSize = new Size(100, 100);
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            form.Controls.Add(panel);
            form.Show();
            // Pumps messages for about half a second so the form is shown and painted before
            // Draw3d draws over the panel.
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
            Draw3d draw = new Draw3d();
            draw.WindowHandle = panel.Handle;
            draw.RenderStart(V(100.0f, 100.0f, 100.0f), None, Light, Blue);
            draw.DrawCube(V(-25.0f, 0.0f, 0.0f), None, V(30.0f, 30.0f, 30.0f), Red, 63);
            draw.RenderStop();
            Bitmap screen = new Bitmap(100, 100);
            // The panel's client origin in screen coordinates, with the form placed at (0, 0),
            // locates the 100x100 area to copy.
            using (Graphics g = Graphics.FromImage(screen)) g.CopyFromScreen(panel.PointToScreen(Point.Empty), Point.Empty, screen.Size);
            form.Close();
            AssertColor(255, 0, 0, At(screen, -25.0f, 0.0f));
            AssertColor(0, 0, 255, At(screen, 25.0f, 0.0f));
        }

        [Fact]
        public void FrameClipsToTheBoxAndTurnsViewAndLight()
        {
            Action<Draw3d> scene = d =>
            {
                d.DrawCube(V(30.0f, 0.0f, 0.0f), None, V(20.0f, 20.0f, 20.0f), Blue, 63);
                // Beyond the box's half depth of 50: clipped.
                d.DrawCube(V(-30.0f, 0.0f, 60.0f), None, V(20.0f, 20.0f, 10.0f), Green, 63);
            };
            // The view turns 180° about Y, which mirrors x, so the blue cube at x = 30 shows at
            // screen x = -30. The green cube would land at screen x = 30, but it spans z from 55
            // to 65, all past 50, so red background shows there.
            Bitmap lit = Render(List(Rotate(180.0f, 0.0f, 1.0f, 0.0f)), Light, Red, scene);
            AssertColor(255, 0, 0, At(lit, 0.0f, 40.0f));
            AssertColor(0, 0, 255, At(lit, -30.0f, 0.0f));
            AssertColor(255, 0, 0, At(lit, 30.0f, 0.0f));
            // The light from behind leaves the face toward the viewer in ambient light only.
            Bitmap dark = Render(List(Rotate(180.0f, 0.0f, 1.0f, 0.0f)), List(Rotate(180.0f, 0.0f, 1.0f, 0.0f)), Red, scene);
            Assert.InRange(At(dark, -30.0f, 0.0f).B, 60, 160);
        }

        [Fact]
        public void SolidsDrawWhereAndAsTheirArgumentsSay()
        {
            Bitmap front = Render(None, Light, 0, d =>
            {
                d.DrawCube(V(-30.0f, 30.0f, 0.0f), None, V(20.0f, 20.0f, 20.0f), Red, 1);
                // Only the +Y face, seen edge on.
                d.DrawCube(V(30.0f, 30.0f, 0.0f), None, V(20.0f, 20.0f, 20.0f), Red, 16);
                // A cone along X from radius 10 down to its tip.
                d.DrawCylinder(V(-25.0f, -30.0f, 0.0f), None, 10.0f, 0.0f, 40.0f, 16, Green, 3);
                d.DrawSphere(V(30.0f, -30.0f, 0.0f), 10.0f, 16, 8, Blue);
                // Cylinders turned so that the +X cap, then the -X cap, faces the viewer.
                d.DrawCylinder(V(0.0f, 10.0f, 0.0f), List(Rotate(-90.0f, 0.0f, 1.0f, 0.0f)), 6.0f, 6.0f, 10.0f, 16, Green, 4);
                d.DrawCylinder(V(0.0f, -10.0f, 0.0f), List(Rotate(90.0f, 0.0f, 1.0f, 0.0f)), 6.0f, 6.0f, 10.0f, 16, Green, 2);
            });
            // With face argument 1 the cube is red at its centre. With 16, (30, 30) stays black.
            AssertColor(255, 0, 0, At(front, -30.0f, 30.0f));
            AssertColor(0, 0, 0, At(front, 30.0f, 30.0f));
            // The cone spans x from -45 to -5 with its wide end at -45. At y = -22, 8 above its
            // axis, x = -43 is inside its radius of about 9.5, while at x = -7 the radius is about
            // 0.5.
            AssertColor(0, 255, 0, At(front, -43.0f, -22.0f));
            AssertColor(0, 0, 0, At(front, -7.0f, -22.0f));
            AssertColor(0, 0, 255, At(front, 30.0f, -30.0f));
            // The caps are lit like a face toward the light.
            AssertColor(0, 255, 0, At(front, 0.0f, 10.0f));
            AssertColor(0, 255, 0, At(front, 0.0f, -10.0f));
            // Seen from +Y, where angle 0 (+Z) points down: a wedge from 5.5 to 0.8 radians wraps
            // past 2π; one from 5.5 to 0.3 in six slices ends within the first slice; a whole
            // turn ends on the last slice boundary.
            Bitmap top = Render(List(Rotate(90.0f, 1.0f, 0.0f, 0.0f)), Light, 0, d =>
            {
                d.DrawWedge(V(-25.0f, 0.0f, 0.0f), None, 20.0f, 10.0f, 5.5f, 0.8f, 24, Red, 31);
                d.DrawWedge(V(25.0f, 0.0f, 0.0f), None, 20.0f, 10.0f, 5.5f, 0.3f, 6, Red, 31);
                d.DrawWedge(V(0.0f, 0.0f, -30.0f), None, 15.0f, 10.0f, 0.0f, (float)(2.0 * Math.PI), 24, Red, 31);
            });
            // With angle 0 pointing down, (-25, -15) lies at angle 0, inside the wrapped range
            // from 5.5 through 2π to 0.8. (-25, 15) lies at π and falls outside that range.
            AssertColor(255, 0, 0, At(top, -25.0f, -15.0f));
            AssertColor(0, 0, 0, At(top, -25.0f, 15.0f));
            // (10, -10) from the second wedge's centre is about 0.79 rad from angle 0 on either
            // side. That is past the 0.3 end one way and just short of the 5.5 start the other way
            // (2π - 0.79 ≈ 5.49). It stays black only if the end is not pushed out to the slice
            // boundary near 1.05.
            AssertColor(0, 0, 0, At(top, 35.0f, -10.0f));
            // Under the 90° turn about X, the whole-turn wedge at z = -30 shows at screen y = 30,
            // and its centre must be red.
            AssertColor(255, 0, 0, At(top, 0.0f, 30.0f));
        }

        [Fact]
        public void WedgeLowFaceIsLitLikeItsHighFace()
        {
            Bitmap above = Render(List(Rotate(90.0f, 1.0f, 0.0f, 0.0f)), None, 0, d =>
                d.DrawWedge(V(0.0f, 0.0f, 0.0f), None, 40.0f, 10.0f, 0.0f, 3.0f, 24, Red, 4));
            Bitmap below = Render(List(Rotate(-90.0f, 1.0f, 0.0f, 0.0f)), None, 0, d =>
                d.DrawWedge(V(0.0f, 0.0f, 0.0f), None, 40.0f, 10.0f, 0.0f, 3.0f, 24, Red, 2));
            // Both pixels sample the wedge point x = 20, z = 10: turning 90° about X sends z = 10
            // to screen y = -10, and turning -90° sends it to y = 10.
            Color high = At(above, 20.0f, -10.0f);
            Color low = At(below, 20.0f, 10.0f);
            Assert.True(high.G > 200, $"high face {high}");
            // Exact equality: the two faces must get the same shading, not merely similar colours.
            Assert.Equal(high, low);
        }

        [Fact]
        public void PointLineAndPolygonDraw()
        {
            Bitmap picture = Render(None, Light, 0, d =>
            {
                d.DrawPoint(V(-30.0f, 30.0f, 0.0f), 5.0f, Red);
                d.DrawLine(V(-40.0f, 0.0f, 0.0f), V(40.0f, 0.0f, 0.0f), 3.0f, Green);
                // Clockwise as seen from the viewer: its normal faces the light.
                d.DrawPolygon(List(V(-40.0f, -10.0f, 0.0f), V(-10.0f, -10.0f, 0.0f), V(-40.0f, -40.0f, 0.0f)), Blue);
                // Counter-clockwise: its normal faces away, leaving ambient light only.
                d.DrawPolygon(List(V(10.0f, -10.0f, 0.0f), V(10.0f, -40.0f, 0.0f), V(40.0f, -10.0f, 0.0f)), Blue);
            });
            // Only the red channel of the 5-pixel point is checked, and only the green of the
            // 3-pixel line where it crosses x = 0.
            Assert.True(At(picture, -30.0f, 30.0f).R > 100);
            Assert.True(At(picture, 0.0f, 0.0f).G > 100);
            AssertColor(0, 0, 255, At(picture, -35.0f, -15.0f));
            Assert.InRange(At(picture, 15.0f, -15.0f).B, 60, 160);
            AssertColor(0, 0, 0, At(picture, 30.0f, 30.0f));
        }

        [Fact]
        public void TextDrawsInItsColourAndTextFontRebuildsTheGlyphs()
        {
            ArrayList turned = List(Rotate(60.0f, 0.0f, 1.0f, 0.0f));
            // The view is turned 60° about Y with no light. This picture uses the glyphs Draw3d
            // has before any TextFont call.
            Bitmap thin = Render(turned, None, 0, d => d.DrawString(V(-20.0f, 0.0f, 0.0f), 10.0f, Green, "Draw"));
            Bitmap deep = Render(turned, None, 0, d =>
            {
                d.TextFont(new Font(FontFamily.GenericSansSerif, 12.0f).ToHfont(), 2.0f);
                d.DrawString(V(-20.0f, 0.0f, 0.0f), 10.0f, Green, "Draw");
            });
            // A text pixel is one where green dominates. The first picture must also hold no red
            // or blue pixel anywhere.
            Func<Color, bool> text = c => c.G > 40 && c.R < 40 && c.B < 40;
            Assert.True(Count(thin, text) > 50);
            Assert.Equal(0, Count(thin, c => c.R > 40 || c.B > 40));
            // The glyphs rebuilt by TextFont with 2.0 must cover over 100 more such pixels under
            // the same view.
            Assert.True(Count(deep, text) > Count(thin, text) + 100);
        }

        [Fact]
        public void MatrixPushMovesAndScalesUntilPulled()
        {
            Draw3d draw = new Draw3d();
            draw.BitmapNew(100, 100);
            draw.RenderStart(V(100.0f, 100.0f, 100.0f), None, Light, 0);
            // Moves by 30 in x and doubles the size, so the red cube at (0, 10) of size 10 is
            // centred on (30, 20) and spans 20 to 40 in x. x = 38 is red only because of the
            // scale.
            draw.MatrixPush(V(30.0f, 0.0f, 0.0f), None, V(2.0f, 2.0f, 2.0f));
            draw.DrawCube(V(0.0f, 10.0f, 0.0f), None, V(10.0f, 10.0f, 10.0f), Red, 1);
            draw.MatrixPull();
            // After MatrixPull the green cube sits unmoved and unscaled at the origin, spanning -5
            // to 5. Neither cube reaches (0, 12).
            draw.DrawCube(V(0.0f, 0.0f, 0.0f), None, V(10.0f, 10.0f, 10.0f), Green, 1);
            // Left pushed: RenderStop pulls it.
            draw.MatrixPush(V(-30.0f, 0.0f, 0.0f), None, V(1.0f, 1.0f, 1.0f));
            Bitmap picture = Image.FromHbitmap(draw.BitmapHandle);
            // The push left open must be gone by now, so MatrixPull fails with Stack empty instead
            // of undoing it.
            AssertError("Stack empty", () => draw.MatrixPull());
            draw.BitmapDelete();
            AssertColor(255, 0, 0, At(picture, 38.0f, 20.0f));
            AssertColor(0, 0, 0, At(picture, 0.0f, 12.0f));
            AssertColor(0, 255, 0, At(picture, 0.0f, 0.0f));
        }

        static void AssertError(string message, Action call)
        {
            // Assert.Throws matches the exact type, so Draw3d must throw a plain Exception, and
            // its message must carry the Library.Draw3d - prefix.
            Exception e = Assert.Throws<Exception>(() => call());
            Assert.Equal("Library.Draw3d - " + message, e.Message);
        }

        [Fact]
        public void DrawingNeedsATargetAndAFrame()
        {
            Draw3d draw = new Draw3d();
            AssertError("No framebuffer", () => draw.RenderStart(V(1.0f, 1.0f, 1.0f), None, None, 0));
            draw.BitmapNew(10, 10);
            draw.RenderStart(V(1.0f, 1.0f, 1.0f), None, None, 0);
            draw.RenderStop();
            Vector3d v = V(1.0f, 1.0f, 1.0f);
            // After RenderStop, every draw call and TextFont fails with No render context until
            // the next RenderStart.
            AssertError("No render context", () => draw.DrawCube(v, None, v, 0, 63));
            AssertError("No render context", () => draw.DrawCylinder(v, None, 1.0f, 1.0f, 1.0f, 3, 0, 7));
            AssertError("No render context", () => draw.DrawSphere(v, 1.0f, 3, 2, 0));
            AssertError("No render context", () => draw.DrawWedge(v, None, 1.0f, 1.0f, 0.0f, 1.0f, 3, 0, 31));
            AssertError("No render context", () => draw.DrawPoint(v, 1.0f, 0));
            AssertError("No render context", () => draw.DrawLine(v, v, 1.0f, 0));
            AssertError("No render context", () => draw.DrawPolygon(List(v, v, v), 0));
            AssertError("No render context", () => draw.DrawString(v, 1.0f, 0, "a"));
            AssertError("No render context", () => draw.TextFont(IntPtr.Zero, 1.0f));
            draw.BitmapDelete();
        }

        [Fact]
        public void ShapeArgumentsAreChecked()
        {
            Draw3d draw = new Draw3d();
            draw.BitmapNew(10, 10);
            draw.RenderStart(V(1.0f, 1.0f, 1.0f), None, None, 0);
            Vector3d v = V(0.0f, 0.0f, 0.0f);
            // Each call breaks exactly one rule, with its other arguments at the smallest counts
            // the messages allow, such as 3 slices and 2 stacks.
            AssertError("Vertex list must have a minimum of three points", () => draw.DrawPolygon(List(v, v), 0));
            // Both radii are zero here; the cone with radii 10 and 0 in
            // SolidsDrawWhereAndAsTheirArgumentsSay draws without error.
            AssertError("The cylinder must have a radius", () => draw.DrawCylinder(v, None, 0.0f, 0.0f, 1.0f, 3, 0, 7));
            AssertError("The cylinder must have a length", () => draw.DrawCylinder(v, None, 1.0f, 0.0f, 0.0f, 3, 0, 7));
            AssertError("The cylinder must have a minimum of 3 slices", () => draw.DrawCylinder(v, None, 1.0f, 1.0f, 1.0f, 2, 0, 7));
            AssertError("The sphere must have a radius", () => draw.DrawSphere(v, 0.0f, 3, 2, 0));
            AssertError("The sphere must have a minimum of 3 slices", () => draw.DrawSphere(v, 1.0f, 2, 2, 0));
            AssertError("The sphere must have a minimum of 2 stacks", () => draw.DrawSphere(v, 1.0f, 3, 1, 0));
            AssertError("The wedge must have a radius", () => draw.DrawWedge(v, None, 0.0f, 1.0f, 0.0f, 1.0f, 3, 0, 31));
            AssertError("The wedge must have a length", () => draw.DrawWedge(v, None, 1.0f, 0.0f, 0.0f, 1.0f, 3, 0, 31));
            AssertError("The wedge must have a minimum of 3 slices", () => draw.DrawWedge(v, None, 1.0f, 1.0f, 0.0f, 1.0f, 2, 0, 31));
            draw.BitmapDelete();
        }
    }
}
