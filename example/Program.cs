/*
 * Draws one fixed scene with Draw3d, either into an offscreen 400x300 bitmap saved as a PNG, or
 * into a window panel on each paint. Both paths share Draw, which opens the frame with RenderStart
 * and then issues the shapes. The bitmap path frees its bitmap with BitmapDelete after saving, and
 * the window path sets WindowHandle first and ends with RenderStop.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Library;

namespace Example
{
    /// <summary>
    /// A panel that paints no background of its own: the frame covers all of it, and a background
    /// painted under the frame may reach the screen after it.
    /// </summary>
    class View : Panel
    {
        public View()
        {
            SetStyle(ControlStyles.Opaque, true);
        }
    }

    static class Program
    {
        static Rotate3d Rotate(float angle, float x, float y, float z)
        {
            Rotate3d r = new Rotate3d();
            r.angle = angle;
            r.point = new Vector3d(x, y, z);
            return r;
        }

        static void Draw(Draw3d draw)
        {
            ArrayList none = new ArrayList();
            ArrayList view = new ArrayList();
            view.Add(Rotate(20.0f, 1.0f, 0.0f, 0.0f));
            view.Add(Rotate(-30.0f, 0.0f, 1.0f, 0.0f));
            ArrayList light = new ArrayList();
            light.Add(Rotate(-30.0f, 1.0f, 1.0f, 0.0f));
            // The box 400 by 300 by 400 matches the client size, so one unit is one pixel with the
            // origin at the centre. Colours are COLORREF 0x00BBGGRR values, so 0x0000FF below is
            // red.
            draw.RenderStart(new Vector3d(400.0f, 300.0f, 400.0f), view, light, 0x402010);
            draw.DrawCube(new Vector3d(-110.0f, 50.0f, 0.0f), none, new Vector3d(60.0f, 60.0f, 60.0f), 0x0000FF, 63);
            // A cone: radius 30 tapering to 0 over length 80, in 24 slices, and left unturned
            // because none is empty.
            draw.DrawCylinder(new Vector3d(0.0f, 50.0f, 0.0f), none, 30.0f, 0.0f, 80.0f, 24, 0x00FF00, 3);
            draw.DrawSphere(new Vector3d(110.0f, 50.0f, 0.0f), 40.0f, 24, 16, 0xFF8000);
            draw.DrawWedge(new Vector3d(-110.0f, -50.0f, 0.0f), none, 40.0f, 20.0f, 0.5f, 5.5f, 24, 0x00FFFF, 31);
            draw.DrawLine(new Vector3d(-180.0f, -110.0f, 0.0f), new Vector3d(180.0f, -110.0f, 0.0f), 2.0f, 0xFFFFFF);
            for (int i = 0; i < 5; i++) draw.DrawPoint(new Vector3d(-40.0f + 20.0f * i, -120.0f, 0.0f), 5.0f, 0x00FFFF);
            ArrayList polygon = new ArrayList();
            polygon.Add(new Vector3d(80.0f, -20.0f, 0.0f));
            polygon.Add(new Vector3d(140.0f, -50.0f, 0.0f));
            polygon.Add(new Vector3d(80.0f, -80.0f, 0.0f));
            draw.DrawPolygon(polygon, 0xFF00FF);
            ArrayList tilt = new ArrayList();
            tilt.Add(Rotate(-20.0f, 0.0f, 1.0f, 0.0f));
            // The text is placed by a pushed matrix, moved to (-30, -60, 0) and turned -20° about
            // Y at unit scale, and MatrixPull undoes it.
            draw.MatrixPush(new Vector3d(-30.0f, -60.0f, 0.0f), tilt, new Vector3d(1.0f, 1.0f, 1.0f));
            draw.DrawString(new Vector3d(0.0f, 0.0f, 0.0f), 24.0f, 0xFFFFFF, "Draw3d");
            draw.MatrixPull();
        }

        [STAThread]
        static void Main(string[] args)
        {
            Draw3d draw = new Draw3d();
            Size size = new Size(400, 300);
            // Any argument is taken as the PNG path, and the image is saved before BitmapDelete
            // releases the bitmap.
            if (args.Length > 0)
            {
                draw.BitmapNew(size.Width, size.Height);
                Draw(draw);
                using (Image image = Image.FromHbitmap(draw.BitmapHandle)) image.Save(args[0], ImageFormat.Png);
                draw.BitmapDelete();
                return;
            }
            Form form = new Form();
            form.Text = "Draw3d";
            form.ClientSize = size;
            Panel panel = new View();
            panel.Dock = DockStyle.Fill;
            panel.Paint += delegate
            {
                // Handle is read inside Paint, when the panel's window exists, and RenderStop is
                // what brings the frame to the window.
                draw.WindowHandle = panel.Handle;
                Draw(draw);
                draw.RenderStop();
            };
            form.Controls.Add(panel);
            Application.Run(form);
        }
    }
}
