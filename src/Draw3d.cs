/*
 * Renders lit, flat-shaded 3D shapes and extruded text with Win32 GDI and fixed-function OpenGL,
 * into either a window or an off-screen 24-bit bitmap. A target is chosen by setting WindowHandle
 * or calling BitmapNew, and each clears the other. RenderStart then opens a DC and GL context,
 * sets an orthographic projection, one directional light and the view rotation, and clears the
 * buffers. The Draw methods add geometry under that context, and RenderStop pops the matrices,
 * flushes or swaps, and frees the context and DC. The shape methods build lists of Vector3d points
 * and pass them to DrawPolygon, which takes one face normal from the first three points. Colours
 * are integers with red in the low byte.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;


namespace Library
{
    /// <summary>
    /// An instance holds at most one render target and one GL context at a time. Every Draw method
    /// and TextFont throw unless called after a successful RenderStart and before RenderStop, and
    /// wglMakeCurrent binds the context to the calling thread, so all calls in between belong on
    /// that thread.
    /// </summary>
    public class Draw3d

    {
        // #######################################################################################################

        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        // ##### GDI32 #############################################################################################

        static int PFD_DOUBLEBUFFER = 0x00000001;
        static int PFD_DRAW_TO_WINDOW = 0x00000004;
        static int PFD_DRAW_TO_BITMAP = 0x00000008;
        static int PFD_SUPPORT_OPENGL = 0x00000020;

        static byte PFD_TYPE_RGBA = 0;
        static byte PFD_MAIN_PLANE = 0;

        /// <summary>
        /// Makes wglUseFontOutlines build filled polygon glyphs rather than line outlines.
        /// </summary>
        static int WGL_FONT_POLYGONS = 1;

        static int GL_POINTS = 0x0000;
        static int GL_LINES = 0x0001;
        static int GL_TRIANGLES = 0x0004;
        static int GL_QUADS = 0x0007;
        static int GL_POLYGON = 0x0009;

        static int GL_FRONT_AND_BACK = 0x0408;

        static int GL_LIGHTING = 0x0B50;
        static int GL_COLOR_MATERIAL = 0x0B57;
        static int GL_DEPTH_TEST = 0x0B71;
        static int GL_NORMALIZE = 0x0BA1;

        static int GL_AMBIENT = 0x1200;
        static int GL_DIFFUSE = 0x1201;
        static int GL_SPECULAR = 0x1202;
        static int GL_POSITION = 0x1203;

        static int GL_UNSIGNED_BYTE = 0x1401;

        static int GL_SHININESS = 0x1601;
        static int GL_AMBIENT_AND_DIFFUSE = 0x1602;

        static int GL_MODELVIEW = 0x1700;
        static int GL_PROJECTION = 0x1701;

        static int GL_LIGHT0 = 0x4000;

        static int GL_DEPTH_BUFFER_BIT = 0x00000100;
        static int GL_COLOR_BUFFER_BIT = 0x00004000;

        /// <summary>
        /// The fields are in Win32 order, and C# structs default to sequential layout, so the
        /// marshalled memory matches what CreateDIBSection reads. Only one colour entry is
        /// declared; a 24-bit DIB has no colour table.
        /// </summary>
        struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public RGBQUAD bmiColors;
        };

        struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        };

        /// <summary>
        /// Field order and sizes match the Win32 descriptor; RenderStart fills nSize from
        /// Marshal.SizeOf, so adding or reordering fields would change what ChoosePixelFormat
        /// reads.
        /// </summary>
        struct PIXELFORMATDESCRIPTOR
        {
            public short nSize;
            public short nVersion;
            public int dwFlags;
            public byte iPixelType;
            public byte cColorBits;
            public byte cRedBits;
            public byte cRedShift;
            public byte cGreenBits;
            public byte cGreenShift;
            public byte cBlueBits;
            public byte cBlueShift;
            public byte cAlphaBits;
            public byte cAlphaShift;
            public byte cAccumBits;
            public byte cAccumRedBits;
            public byte cAccumGreenBits;
            public byte cAccumBlueBits;
            public byte cAccumAlphaBits;
            public byte cDepthBits;
            public byte cStencilBits;
            public byte cAuxBuffers;
            public byte iLayerType;
            public byte bReserved;
            public int dwLayerMask;
            public int dwVisibleMask;
            public int dwDamageMask;
        };

        [DllImport("User32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);
        [DllImport("User32.dll")]
        static extern int FillRect(IntPtr hdc, ref RECT lprc, IntPtr hbr);

        [DllImport("User32.dll")]
        static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("Gdi32.dll")]
        static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("Gdi32.dll")]
        static extern int SaveDC(IntPtr hdc);
        [DllImport("Gdi32.dll")]
        static extern bool RestoreDC(IntPtr hdc, int nSavedDC);

        [DllImport("Gdi32.dll")]
        static extern bool DeleteDC(IntPtr hdc);

        [DllImport("User32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("Gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("Gdi32.dll")]
        static extern IntPtr GetStockObject(int fnObject);
        [DllImport("Gdi32.dll")]
        static extern IntPtr DeleteObject(IntPtr hObject);

        [DllImport("Gdi32.dll")]
        static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, int iUsage, ref IntPtr ppvBits, IntPtr hSection, int dwOffset);

        [DllImport("Gdi32.dll")]
        static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR p_pfd);
        [DllImport("Gdi32.dll")]
        static extern bool SetPixelFormat(IntPtr hdc, int iPixelFormat, ref PIXELFORMATDESCRIPTOR p_pfd);

        struct RGBQUAD
        {
            public byte rgbBlue;
            public byte rgbGreen;
            public byte rgbRed;
            public byte rgbReserved;
        };

        struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        };

        // ##### OPENGL32 ######################################################################################

        [DllImport("opengl32.dll")]
        static extern IntPtr wglCreateContext(IntPtr hdc);

        [DllImport("opengl32.dll")]
        static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);
        [DllImport("opengl32.dll")]
        static extern bool wglDeleteContext(IntPtr hglrc);

        [DllImport("opengl32.dll")]
        static extern bool wglUseFontOutlines(IntPtr hdc, int first, int count, int listBase, float deviation, float extrusion, int format, IntPtr lpgmf);

        // BEGIN FONTS .....

        [DllImport("opengl32.dll")]
        static extern int glGenLists(int range);
        [DllImport("opengl32.dll")]
        static extern void glDeleteLists(int list, int range);

        // END FONTS .......

        [DllImport("opengl32.dll")]
        static extern void glViewport(int x, int y, int width, int height);

        [DllImport("opengl32.dll")]
        static extern void glMatrixMode(int mode);
        [DllImport("opengl32.dll")]
        static extern void glPushMatrix();
        [DllImport("opengl32.dll")]
        static extern void glPopMatrix();
        [DllImport("opengl32.dll")]
        static extern void glLoadIdentity();

        [DllImport("opengl32.dll")]
        static extern void glOrtho(double left, double right, double bottom, double top, double zNear, double zFar);

        [DllImport("opengl32.dll")]
        static extern void glEnable(int cap);

        [DllImport("opengl32.dll")]
        static extern void glLightfv(int light, int pname, [MarshalAs(UnmanagedType.LPArray)] float[] paramsx);

        [DllImport("opengl32.dll")]
        static extern void glColorMaterial(int face, int mode);
        [DllImport("opengl32.dll")]
        static extern void glMaterialfv(int face, int pname, [MarshalAs(UnmanagedType.LPArray)] float[] paramsx);
        [DllImport("opengl32.dll")]
        static extern void glMateriali(int face, int pname, int param);

        [DllImport("opengl32.dll")]
        static extern void glClear(int mask);
        [DllImport("opengl32.dll")]
        static extern void glClearColor(float red, float green, float blue, float alpha);
        [DllImport("opengl32.dll")]
        static extern void glColor4f(float red, float green, float blue, float alpha);

        [DllImport("opengl32.dll")]
        static extern void glTranslatef(float x, float y, float z);
        [DllImport("opengl32.dll")]
        static extern void glRotatef(float angle, float x, float y, float z);
        [DllImport("opengl32.dll")]
        static extern void glScalef(float x, float y, float z);

        [DllImport("opengl32.dll")]
        static extern void glFlush();

        [DllImport("opengl32.dll")]
        static extern void glBegin(int mode);
        [DllImport("opengl32.dll")]
        static extern void glEnd();

        [DllImport("opengl32.dll")]
        static extern void glPointSize(float size);
        [DllImport("opengl32.dll")]
        static extern void glLineWidth(float width);
        [DllImport("opengl32.dll")]
        static extern void glNormal3f(float nx, float ny, float nz);
        [DllImport("opengl32.dll")]
        static extern void glVertex3f(float x, float y, float z);

        [DllImport("opengl32.dll")]
        static extern void glListBase(int basex);

        [DllImport("opengl32.dll")]
        static extern void glCallLists(int n, int type, [MarshalAs(UnmanagedType.LPArray)] byte[] lists);

        // ########## WINDOWS...

        [DllImport("Gdi32.dll")]
        static extern bool SwapBuffers(IntPtr hdc);

        // ################################################################################################################

        IntPtr hWindow;
        /// <summary>
        /// hWindow and hBitmap are the two possible targets. The WindowHandle setter and BitmapNew
        /// each clear the other first, so at most one is non-zero, and RenderStart and RenderStop
        /// rely on that to pick the DC handling and the pixel-format flags.
        /// </summary>
        IntPtr hBitmap;
        /// <summary>
        /// Drawing area in pixels, used only for the viewport. It comes from the window's client
        /// rectangle when WindowHandle is set, or from BitmapNew's size, and goes back to zero when
        /// the target is dropped.
        /// </summary>
        int xdraw;
        int ydraw;
        /// <summary>
        /// hDC and hRC are non-zero only between RenderStart and the next RenderStop; hDC is a
        /// borrowed window DC or a memory DC this class created, depending on the target.
        /// </summary>
        IntPtr hDC;
        IntPtr hRC;
        /// <summary>
        /// First of 128 consecutive display lists holding glyphs for codes 0 to 127, or 0 when none
        /// exist.
        /// </summary>
        int font;
        /// <summary>
        /// Levels pushed by MatrixPush and not yet pulled; it does not count the view-rotation
        /// level that RenderStart pushes.
        /// </summary>
        int stack;

        public Draw3d()
        {
            hWindow = IntPtr.Zero;
            hBitmap = IntPtr.Zero;
            xdraw = 0;
            ydraw = 0;
            hDC = IntPtr.Zero;
            hRC = IntPtr.Zero;
            font = 0;
            stack = 0;
            LoadLibrary("opengl32.dll");
        }

        public IntPtr WindowHandle
        {
            get { return hWindow; }
            // Setting a handle ends any render and frees any bitmap, then reads the client area
            // size once; a later window resize is not seen until the property is set again.
            // Setting IntPtr.Zero only clears the target.
            set
            {
                WindowDelete();
                BitmapDelete();
                hWindow = value;
                if (hWindow != IntPtr.Zero)
                {
                    RECT r = new RECT();
                    GetClientRect(hWindow, ref r);
                    xdraw = r.right - r.left;
                    ydraw = r.bottom - r.top;
                }
            }
        }

        public IntPtr BitmapHandle
        {
            // Reading the handle first ends any active render, so GL output is flushed and the
            // memory DC is restored and deleted before the caller uses the bitmap. This object
            // still owns the bitmap, and BitmapDelete or a new target frees it.
            get
            {
                if (hBitmap != IntPtr.Zero) RenderStop();
                return hBitmap;
            }
        }

        /// <summary>
        /// Replaces any target with a bottom-up 24-bit DIB section of xsize by ysize pixels
        /// (biHeight is positive) and fills it once through a stock brush. The memory DC used for
        /// the fill is freed before returning; RenderStart makes its own.
        /// </summary>
        public void BitmapNew(int xsize, int ysize)
        {
            WindowDelete();
            BitmapDelete();
            // A DC compatible with the screen, needed only to hold the bitmap while it is filled.
            IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
            if (hdc != IntPtr.Zero)
            {
                BITMAPINFO bi = new BITMAPINFO();
                // biSize must be the header's own size, because Windows reads it to tell which
                // header version it got.
                bi.bmiHeader.biSize = Marshal.SizeOf(bi.bmiHeader);
                bi.bmiHeader.biWidth = xsize;
                bi.bmiHeader.biHeight = ysize;
                bi.bmiHeader.biPlanes = 1;
                bi.bmiHeader.biBitCount = 24;
                bi.bmiHeader.biCompression = 0;
                // CreateDIBSection writes the pixel pointer here; it is not kept.
                IntPtr bits = IntPtr.Zero;
                hBitmap = CreateDIBSection(hdc, ref bi, 0, ref bits, IntPtr.Zero, 0);
                if (hBitmap != IntPtr.Zero)
                {
                    // Saving before selecting lets RestoreDC(-1) put the DC's original bitmap
                    // back, so the DIB is no longer selected when the DC is deleted.
                    SaveDC(hdc);
                    SelectObject(hdc, hBitmap);
                    RECT r = new RECT();
                    r.left = 0;
                    r.top = 0;
                    r.right = xsize;
                    r.bottom = ysize;
                    FillRect(hdc, ref r, GetStockObject(4));
                    RestoreDC(hdc, -1);
                    xdraw = xsize;
                    ydraw = ysize;
                }
                else
                {
                    DeleteDC(hdc);
                    throw new System.Exception("Library.Draw3d - Cannot make the bitmap");
                }
                DeleteDC(hdc);
            }
            else throw new System.Exception("Library.Draw3d - Cannot make the device context");
        }

        /// <summary>
        /// RenderStop runs first because the bitmap may still be selected into the render DC; only
        /// then is it deleted. With no bitmap this does nothing.
        /// </summary>
        public void BitmapDelete()
        {
            if (hBitmap != IntPtr.Zero)
            {
                RenderStop();
                DeleteObject(hBitmap);
                hBitmap = IntPtr.Zero;
                xdraw = 0;
                ydraw = 0;
            }
        }

        /// <summary>
        /// Ends any earlier render, opens a DC for the current target and builds a GL context on
        /// it. The projection is an orthographic box of the given size, centred on the origin. For
        /// example, size (200, 100, 50) shows x from -100 to 100, y from -50 to 50 and z from -25
        /// to 25, stretched over the whole drawing area whatever its aspect. The method returns
        /// with the view rotation pushed on the modelview stack, and RenderStop pops it.
        /// </summary>
        public void RenderStart(Vector3d size, ArrayList rotate_view, ArrayList rotate_light, int color)
        {
            RenderStop();
            if (hWindow != IntPtr.Zero)
            {
                // The window DC is borrowed and later given back with ReleaseDC; SaveDC lets
                // RenderStop restore its state.
                hDC = GetDC(hWindow);
                if (hDC != IntPtr.Zero) SaveDC(hDC);
                else throw new System.Exception("Library.Draw3d - Cannot make the device context");
            }
            if (hBitmap != IntPtr.Zero)
            {
                // For a bitmap, a new memory DC with the DIB selected is the framebuffer;
                // RenderStop deletes it.
                hDC = CreateCompatibleDC(IntPtr.Zero);
                if (hDC != IntPtr.Zero)
                {
                    SaveDC(hDC);
                    SelectObject(hDC, hBitmap);
                }
                else throw new System.Exception("Library.Draw3d - Cannot make the device context");
            }
            if (hDC != IntPtr.Zero)
            {
                PIXELFORMATDESCRIPTOR pfd = new PIXELFORMATDESCRIPTOR();
                pfd.nSize = (short)Marshal.SizeOf(pfd);
                pfd.nVersion = 1;
                // Only one of these two lines applies, because the window and bitmap targets never
                // coexist. A window gets a double-buffered format, which RenderStop presents with
                // SwapBuffers; a bitmap gets a single buffer drawn in place.
                if (hWindow != IntPtr.Zero) pfd.dwFlags = PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER;
                if (hBitmap != IntPtr.Zero) pfd.dwFlags = PFD_DRAW_TO_BITMAP | PFD_SUPPORT_OPENGL;
                pfd.iPixelType = PFD_TYPE_RGBA;
                pfd.cColorBits = 24;
                pfd.cRedBits = 8;
                pfd.cGreenBits = 8;
                pfd.cBlueBits = 8;
                // 32 depth bits are requested for GL_DEPTH_TEST; ChoosePixelFormat returns the
                // closest format it has, so the real depth may be lower.
                pfd.cDepthBits = 32;
                pfd.iLayerType = PFD_MAIN_PLANE;
                // A result of 0 means no format matched.
                int pf = ChoosePixelFormat(hDC, ref pfd);
                if (pf > 0)
                {
                    if (SetPixelFormat(hDC, pf, ref pfd) == true)
                    {
                        // Any exception from here on leaves hDC set. The next RenderStop, which
                        // RenderStart, BitmapDelete and WindowDelete call, restores and frees it.
                        hRC = wglCreateContext(hDC);
                        if (hRC != IntPtr.Zero)
                        {
                            wglMakeCurrent(hDC, hRC);
                            // BEGIN FONTS .....
                            font = glGenLists(128);
                            // glGenLists returns 0 when it cannot reserve the 128 lists, and text
                            // drawing and TextFont then do nothing. The glyphs come from whatever
                            // font the DC holds, until TextFont replaces them.
                            if (font != 0)
                            {
                                float depth = 0.1f; // Characters with a Z dimension.
                                wglUseFontOutlines(hDC, 0, 128, font, 0.0f, depth, WGL_FONT_POLYGONS, IntPtr.Zero);
                            }
                            // END FONTS .......
                            glViewport(0, 0, xdraw, ydraw);
                            // The viewport spans the whole drawing area. The projection matrix is
                            // reset before glOrtho because glOrtho multiplies onto the current
                            // matrix, and the modelview matrix is reset for the same reason.
                            glMatrixMode(GL_PROJECTION);
                            glLoadIdentity();
                            float x = size.X / 2.0f;
                            float y = size.Y / 2.0f;
                            float z = size.Z / 2.0f;
                            glOrtho(-x, x, -y, y, -z, z);
                            glMatrixMode(GL_MODELVIEW);
                            glLoadIdentity();
                            // GL_NORMALIZE rescales normals after glScalef, so the unit normals
                            // from DrawCube and DrawPolygon stay unit length under size scaling or
                            // MatrixPush, and lighting is not brightened or dimmed by the scale.
                            glEnable(GL_NORMALIZE);
                            glEnable(GL_DEPTH_TEST);
                            glEnable(GL_LIGHTING);
                            float[] light_ambient = new float[] { 0.25f, 0.25f, 0.25f, 1.0f };
                            float[] light_diffuse = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
                            float[] light_specular = new float[] { 1.25f, 1.25f, 1.25f, 1.0f };
                            glLightfv(GL_LIGHT0, GL_AMBIENT, light_ambient);
                            glLightfv(GL_LIGHT0, GL_DIFFUSE, light_diffuse);
                            glLightfv(GL_LIGHT0, GL_SPECULAR, light_specular);
                            float[] light_position = new float[4]; light_position[2] = 1.0f; // Z = +1 Horizontal.
                            // GL transforms the light position by the modelview matrix current at
                            // glLightfv, so rotate_light turns the light's direction. The push and
                            // pop keep that rotation out of the view, and w = 0 makes it a
                            // directional light rather than a point light.
                            glPushMatrix();
                            RotateSpace(rotate_light);
                            glLightfv(GL_LIGHT0, GL_POSITION, light_position);
                            glPopMatrix();
                            glEnable(GL_LIGHT0);
                            // With GL_COLOR_MATERIAL on, each glColor4f call sets the ambient and
                            // diffuse material colour for both faces. That is how the color
                            // arguments of the Draw methods reach the lit surfaces; the specular
                            // colour stays white.
                            glEnable(GL_COLOR_MATERIAL);
                            glColorMaterial(GL_FRONT_AND_BACK, GL_AMBIENT_AND_DIFFUSE);
                            float[] material_specular = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
                            glMaterialfv(GL_FRONT_AND_BACK, GL_SPECULAR, material_specular);
                            // 128 is the largest shininess OpenGL 1.x accepts, giving the tightest
                            // highlight.
                            glMateriali(GL_FRONT_AND_BACK, GL_SHININESS, 128);
                            float[] c = new float[4];
                            ConvertColor(color, c);
                            // The background colour uses the same byte layout as every other
                            // colour; see ConvertColor.
                            glClearColor(c[0], c[1], c[2], c[3]);
                            glClear(GL_COLOR_BUFFER_BIT | GL_DEPTH_BUFFER_BIT);
                            // This level stays pushed while drawing, so every later draw happens
                            // under the view rotation. RenderStop's first glPopMatrix after the
                            // MatrixPush levels balances it.
                            glPushMatrix();
                            RotateSpace(rotate_view);
                        }
                        else throw new System.Exception("Library.Draw3d - Cannot make the render context");
                    }
                    else throw new System.Exception("Library.Draw3d - Pixel format failure");
                }
                else throw new System.Exception("Library.Draw3d - Pixel format failure");
            }
            else throw new System.Exception("Library.Draw3d - No framebuffer");
        }

        /// <summary>
        /// Does nothing when no DC is held, so it can be called before any change of target. The
        /// order matters. The matrices and display lists are released while the context is still
        /// current. Then the context is unbound and deleted, and only after that is the DC restored
        /// and released or deleted.
        /// </summary>
        public void RenderStop()
        {
            if (hDC != IntPtr.Zero)
            {
                if (hRC != IntPtr.Zero)
                {
                    while (stack > 0) MatrixPull();
                    // Pops the view-rotation level pushed at the end of RenderStart, after the
                    // loop above has removed any MatrixPush levels left open.
                    glPopMatrix();
                    glFlush(); // If no drawings are pending, will do nothing.
                    if (hWindow != IntPtr.Zero) SwapBuffers(hDC); // Overwrite the window with backbuffer.
                    // BEGIN FONTS .....
                    if (font != 0)
                    {
                        // The lists are deleted before the context is unbound, because GL calls
                        // need a current context.
                        glDeleteLists(font, 128);
                        font = 0;
                    }
                    // END FONTS .......
                    wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                    wglDeleteContext(hRC);
                    hRC = IntPtr.Zero;
                }
                // Undoes the SaveDC from RenderStart; for a bitmap this also reselects the DC's
                // original bitmap, so the DIB is free before the DC is deleted.
                RestoreDC(hDC, -1);
                // A window DC is borrowed and given back; a memory DC was created here and is
                // deleted.
                if (hWindow != IntPtr.Zero) ReleaseDC(hWindow, hDC);
                if (hBitmap != IntPtr.Zero) DeleteDC(hDC);
                hDC = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Rebuilds the 128 glyph lists from the GDI font h with the given extrusion depth along Z.
        /// SaveDC and RestoreDC put the DC's previous font back, and h is neither kept nor deleted,
        /// so the caller still owns it. The change lasts only until RenderStop frees the lists; the
        /// next RenderStart builds them again from the new DC's font with depth 0.1.
        /// </summary>
        public void TextFont(IntPtr h, float depth)
        {
            if (hRC != IntPtr.Zero)
            {
                if (font != 0)
                {
                    SaveDC(hDC);
                    SelectObject(hDC, h);
                    wglUseFontOutlines(hDC, 0, 128, font, 0.0f, depth, WGL_FONT_POLYGONS, IntPtr.Zero);
                    RestoreDC(hDC, -1);
                }
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Each UTF-8 byte of text calls one display list, offset by glListBase, so 'A' (65) runs
        /// list font + 65. Lists exist only for codes 0 to 127, so ASCII text maps one character to
        /// one glyph. The text starts at point and is scaled by size on all three axes, extruded
        /// depth included. The push and pop discard the translation, the scale and any per-glyph
        /// advance the lists apply.
        /// </summary>
        public void DrawString(Vector3d point, float size, int color, string text)
        {
            if (hRC != IntPtr.Zero)
            {
                if (font != 0)
                {
                    float[] c = new float[4];
                    ConvertColor(color, c);
                    glColor4f(c[0], c[1], c[2], c[3]);
                    glPushMatrix();
                    glTranslatef(point.X, point.Y, point.Z);
                    glScalef(size, size, size);
                    glListBase(font);
                    byte[] t = new System.Text.UTF8Encoding().GetBytes(text);
                    glCallLists(t.Length, GL_UNSIGNED_BYTE, t);
                    glPopMatrix();
                }
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws a box centred on origin. The faces are those of the cube from -1 to +1, scaled by
        /// half of size, so size (2, 4, 6) spans x from -1 to 1, y from -2 to 2 and z from -3 to 3
        /// around origin. Translating before rotating turns the box about its own centre, and
        /// scaling last stretches it along its own rotated axes. A mask of 0 draws nothing.
        /// </summary>
        public void DrawCube(Vector3d origin, ArrayList rotate, Vector3d size, int color, int mask)
        {
            if (hRC != IntPtr.Zero)
            {
                if (mask != 0)
                {
                    float[] c = new float[4];
                    ConvertColor(color, c);
                    glColor4f(c[0], c[1], c[2], c[3]);
                    glPushMatrix();
                    glTranslatef(origin.X, origin.Y, origin.Z);
                    RotateSpace(rotate);
                    glScalef(size.X / 2.0f, size.Y / 2.0f, size.Z / 2.0f);
                    // Each bit of mask selects one face: 1 is +Z, 2 is +X, 4 is -Z, 8 is -X, 16 is
                    // +Y and 32 is -Y, so 63 draws all six. Normals are set here directly, not
                    // through DrawPolygon.
                    if ((mask & 1) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(0.0f, 0.0f, 1.0f);
                        glVertex3f(-1.0f, +1.0f, +1.0f);
                        glVertex3f(+1.0f, +1.0f, +1.0f);
                        glVertex3f(+1.0f, -1.0f, +1.0f);
                        glVertex3f(-1.0f, -1.0f, +1.0f);
                        glEnd();
                    }
                    if ((mask & 2) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(1.0f, 0.0f, 0.0f);
                        glVertex3f(+1.0f, +1.0f, +1.0f);
                        glVertex3f(+1.0f, +1.0f, -1.0f);
                        glVertex3f(+1.0f, -1.0f, -1.0f);
                        glVertex3f(+1.0f, -1.0f, +1.0f);
                        glEnd();
                    }
                    if ((mask & 4) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(0.0f, 0.0f, -1.0f);
                        glVertex3f(+1.0f, +1.0f, -1.0f);
                        glVertex3f(-1.0f, +1.0f, -1.0f);
                        glVertex3f(-1.0f, -1.0f, -1.0f);
                        glVertex3f(+1.0f, -1.0f, -1.0f);
                        glEnd();
                    }
                    if ((mask & 8) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(-1.0f, 0.0f, 0.0f);
                        glVertex3f(-1.0f, +1.0f, -1.0f);
                        glVertex3f(-1.0f, +1.0f, +1.0f);
                        glVertex3f(-1.0f, -1.0f, +1.0f);
                        glVertex3f(-1.0f, -1.0f, -1.0f);
                        glEnd();
                    }
                    if ((mask & 16) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(0.0f, 1.0f, 0.0f);
                        glVertex3f(-1.0f, +1.0f, -1.0f);
                        glVertex3f(+1.0f, +1.0f, -1.0f);
                        glVertex3f(+1.0f, +1.0f, +1.0f);
                        glVertex3f(-1.0f, +1.0f, +1.0f);
                        glEnd();
                    }
                    if ((mask & 32) != 0)
                    {
                        glBegin(GL_QUADS);
                        glNormal3f(0.0f, -1.0f, 0.0f);
                        glVertex3f(-1.0f, -1.0f, +1.0f);
                        glVertex3f(+1.0f, -1.0f, +1.0f);
                        glVertex3f(+1.0f, -1.0f, -1.0f);
                        glVertex3f(-1.0f, -1.0f, -1.0f);
                        glEnd();
                    }
                    glPopMatrix();
                }
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws a cylinder, or a cone frustum, along the local X axis from -length/2 to +length/2,
        /// with each circle in the Y-Z plane (y = r·sin a, z = r·cos a). Each sector gives a quad
        /// side, or a triangle where that end's radius is 0, which makes a cone. Mask 0x01 draws
        /// the sides, 0x02 the cap at -X and 0x04 the cap at +X. A cap whose radius is 0 gets an
        /// empty outline, so its bit must be clear or DrawPolygon throws.
        /// </summary>
        public void DrawCylinder(Vector3d origin, ArrayList rotate, float radius_from, float radius_to, float length, int slice, int color, int mask)
        {
            if (hRC != IntPtr.Zero)
            {
                // These checks run before the mask test, so bad dimensions throw even when nothing
                // would be drawn.
                if (radius_from == 0.0f && radius_to == 0.0f) throw new System.Exception("Library.Draw3d - The cylinder must have a radius");
                if (length == 0.0f) throw new System.Exception("Library.Draw3d - The cylinder must have a length");
                if (slice < 3) throw new System.Exception("Library.Draw3d - The cylinder must have a minimum of 3 slices");
                if (mask != 0)
                {
                    glPushMatrix();
                    glTranslatef(origin.X, origin.Y, origin.Z);
                    RotateSpace(rotate);
                    float half = length / 2.0f;
                    ArrayList v = new ArrayList();
                    ArrayList v_from = new ArrayList();
                    ArrayList v_to = new ArrayList();
                    for (int i = 0; i < slice; i++)
                    {
                        // Sector i spans 2π·i/slice to 2π·(i+1)/slice. With slice 4 the sectors
                        // start at 0, π/2, π and 3π/2, and the last one stops at 2π, back at the
                        // first point.
                        float a_start = (float)(2.0 * Math.PI * i / slice);
                        float a_stop = (float)(2.0 * Math.PI * (i + 1) / slice);
                        // v holds one side face at a time and is drawn before the next sector
                        // clears it, while v_from and v_to grow across all sectors.
                        v.Clear();
                        if (radius_from == 0.0f)
                        {
                            v.Add(new Vector3d(-half, 0.0f, 0.0f));
                        }
                        else
                        {
                            // Each cap takes one point a slice, its start, so that no point repeats
                            // and the cap's normal is taken from three distinct points.
                            int a = v.Add(new Vector3d(-half, (float)(radius_from * Math.Sin(a_start)), (float)(radius_from * Math.Cos(a_start))));
                            v.Add(new Vector3d(-half, (float)(radius_from * Math.Sin(a_stop)), (float)(radius_from * Math.Cos(a_stop))));
                            v_from.Add(v[a]);
                        }
                        if (radius_to == 0.0f)
                        {
                            v.Add(new Vector3d(+half, 0.0f, 0.0f));
                        }
                        else
                        {
                            v.Add(new Vector3d(+half, (float)(radius_to * Math.Sin(a_stop)), (float)(radius_to * Math.Cos(a_stop))));
                            int b = v.Add(new Vector3d(+half, (float)(radius_to * Math.Sin(a_start)), (float)(radius_to * Math.Cos(a_start))));
                            // The end vertices are added in swapped order so that the quads keep a
                            // consistent winding; the first cap is reversed below so that both caps
                            // face out.
                            v_to.Add(v[b]);
                        }
                        if ((mask & 0x01) != 0) DrawPolygon(v, color);
                    }
                    if ((mask & 0x02) != 0)
                    {
                        v_from.Reverse();
                        DrawPolygon(v_from, color);
                    }
                    if ((mask & 0x04) != 0) DrawPolygon(v_to, color);
                    glPopMatrix();
                }
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws a sphere centred on origin with its poles on the Y axis. slice divides the full
        /// turn around Y, and stack divides the half turn from the north pole (b = 0, y = radius)
        /// to the south pole (b = π). The top and bottom rows are triangles meeting at a pole and
        /// the rows between are quads, so slice 4 with stack 2 gives 8 triangles. No rotation is
        /// applied. The stack parameter hides the field of the same name, so the MatrixPush count
        /// is untouched here.
        /// </summary>
        public void DrawSphere(Vector3d origin, float radius, int slice, int stack, int color)
        {
            if (hRC != IntPtr.Zero)
            {
                if (radius == 0.0f) throw new System.Exception("Library.Draw3d - The sphere must have a radius");
                if (slice < 3) throw new System.Exception("Library.Draw3d - The sphere must have a minimum of 3 slices");
                if (stack < 2) throw new System.Exception("Library.Draw3d - The sphere must have a minimum of 2 stacks");
                glPushMatrix();
                glTranslatef(origin.X, origin.Y, origin.Z);
                ArrayList v = new ArrayList();
                for (int i = 0; i < slice; i++)
                {
                    float a_start = (float)(2.0 * Math.PI * i / slice);
                    float a_stop = (float)(2.0 * Math.PI * (i + 1) / slice);
                    for (int j = 0; j < stack; j++)
                    {
                        float b_start = (float)(Math.PI * j / stack);
                        float b_stop = (float)(Math.PI * (j + 1) / stack);
                        v.Clear();
                        if (j == 0)
                        {
                            v.Add(new Vector3d(0.0f, radius, 0.0f));
                        }
                        else
                        {
                            // The row's upper edge is at polar angle b_start, with height
                            // radius·cos b and ring radius radius·sin b. The upper points go
                            // a_stop then a_start and the lower points a_start then a_stop, so
                            // each quad runs round its edge in one direction.
                            float y = (float)(radius * Math.Cos(b_start));
                            float r = (float)(radius * Math.Sin(b_start));
                            v.Add(new Vector3d((float)(r * Math.Cos(a_stop)), y, (float)(r * Math.Sin(a_stop))));
                            v.Add(new Vector3d((float)(r * Math.Cos(a_start)), y, (float)(r * Math.Sin(a_start))));
                        }
                        if (j == stack - 1)
                        {
                            v.Add(new Vector3d(0.0f, -radius, 0.0f));
                        }
                        else
                        {
                            float y = (float)(radius * Math.Cos(b_stop));
                            float r = (float)(radius * Math.Sin(b_stop));
                            v.Add(new Vector3d((float)(r * Math.Cos(a_start)), y, (float)(r * Math.Sin(a_start))));
                            v.Add(new Vector3d((float)(r * Math.Cos(a_stop)), y, (float)(r * Math.Sin(a_stop))));
                        }
                        // DrawPolygon sets one flat normal per face, so the sphere is faceted
                        // rather than smoothly shaded.
                        DrawPolygon(v, color);
                    }
                }
                glPopMatrix();
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws the part of a cylinder about the local Y axis between angle_from and angle_to, in
        /// radians, measured from +Z toward +X (x = r·sin a, z = r·cos a), with y from -length/2 to
        /// +length/2. Mask 0x01 draws the curved side, 0x02 the cap at -Y, 0x04 the cap at +Y, 0x08
        /// the flat face at angle_from and 0x10 the flat face at angle_to. When angle_from is not
        /// below angle_to, the wedge wraps through 0.
        /// </summary>
        public void DrawWedge(Vector3d origin, ArrayList rotate, float radius, float length, float angle_from, float angle_to, int slice, int color, int mask)
        {
            if (hRC != IntPtr.Zero)
            {
                if (radius == 0.0f) throw new System.Exception("Library.Draw3d - The wedge must have a radius");
                if (length == 0.0f) throw new System.Exception("Library.Draw3d - The wedge must have a length");
                if (slice < 3) throw new System.Exception("Library.Draw3d - The wedge must have a minimum of 3 slices");
                // Angles above 2π are brought back by whole turns, so 7.0 becomes about 0.717. An
                // angle of exactly 2π stays as it is, and the loop's extra pass handles it.
                float f_2pi = (float)(2.0 * Math.PI);
                while (angle_from > f_2pi) angle_from -= f_2pi;
                while (angle_to > f_2pi) angle_to -= f_2pi;
                if (mask != 0)
                {
                    glPushMatrix();
                    glTranslatef(origin.X, origin.Y, origin.Z);
                    RotateSpace(rotate);
                    ArrayList vertex_high = new ArrayList();
                    ArrayList vertex_low = new ArrayList();
                    // The loop runs slice + 1 times; the last pass spans 2π to 2π plus one step,
                    // which catches a boundary equal to 2π. Example with slice 4, angle_from 0.5
                    // and angle_to 2.0: pass 0 (0 to π/2) holds the start, giving WedgeStart(0.5)
                    // and a slice from 0.5 to π/2. Pass 1 holds the stop, giving a slice from π/2
                    // to 2.0 and WedgeStop. Later passes add nothing, and the low cap outline is
                    // centre, rim 0.5, rim π/2, rim 2.0, centre.
                    for (int i = 0; i <= slice; i++)
                    {
                        float slice_from = (float)(2.0 * Math.PI * i / slice);
                        float slice_to = (float)(2.0 * Math.PI * (i + 1) / slice);
                        bool is_start = false;
                        bool is_stop = false;
                        // A boundary belongs to the pass whose range starts at or below it and
                        // ends above it; for angles from 0 to 2π exactly one pass matches each
                        // boundary.
                        if (slice_from <= angle_from && slice_to > angle_from) is_start = true;
                        if (slice_from <= angle_to && slice_to > angle_to) is_stop = true;
                        if (is_start == true && is_stop == true)
                        {
                            // When start and stop fall in one pass and from < to, the whole wedge
                            // lies inside it. Otherwise the wedge wraps, and equal angles give a
                            // full turn: this pass closes the part that began at 0 with the stop,
                            // then opens the start and runs to the pass's end.
                            if (angle_from < angle_to)
                            {
                                WedgeStart(vertex_low, vertex_high, radius, length, color, mask, angle_from);
                                WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, angle_from, angle_to);
                                WedgeStop(vertex_low, vertex_high, radius, length, color, mask, angle_to);
                            }
                            else
                            {
                                WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, slice_from, angle_to);
                                WedgeStop(vertex_low, vertex_high, radius, length, color, mask, angle_to);
                                WedgeStart(vertex_low, vertex_high, radius, length, color, mask, angle_from);
                                WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, angle_from, slice_to);
                            }
                        }
                        else if (is_start == true)
                        {
                            WedgeStart(vertex_low, vertex_high, radius, length, color, mask, angle_from);
                            WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, angle_from, slice_to);
                        }
                        else if (is_stop == true)
                        {
                            WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, slice_from, angle_to);
                            WedgeStop(vertex_low, vertex_high, radius, length, color, mask, angle_to);
                        }
                        else
                        {
                            if (angle_from < angle_to)
                            {
                                // A non-wrapping wedge covers a whole pass only when the pass lies
                                // strictly after the start and ends by the stop; passes holding
                                // the start or stop are handled above.
                                if (slice_from > angle_from && slice_to <= angle_to) WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, slice_from, slice_to);
                            }
                            else
                            {
                                // A wrapping wedge covers every slice above the start, up to 2π, or
                                // below the stop.
                                if ((slice_from > angle_from && slice_to <= f_2pi) || slice_to <= angle_to) WedgeSlice(vertex_low, vertex_high, radius, length, color, mask, slice_from, slice_to);
                            }
                        }
                    }
                    // The low cap is drawn in collected order and the high cap reversed, so the
                    // two caps share one outline at opposite heights but face opposite ways.
                    if ((mask & 0x02) != 0) DrawPolygon(vertex_low, color);
                    if ((mask & 0x04) != 0)
                    {
                        vertex_high.Reverse();
                        DrawPolygon(vertex_high, color);
                    }
                    glPopMatrix();
                }
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// The point is lit like other geometry, using the last normal set. The point size stays in
        /// GL state for later points until it is changed.
        /// </summary>
        public void DrawPoint(Vector3d point, float size, int color)
        {
            if (hRC != IntPtr.Zero)
            {
                float[] c = new float[4];
                ConvertColor(color, c);
                glColor4f(c[0], c[1], c[2], c[3]);
                glPointSize(size);
                glBegin(GL_POINTS);
                glVertex3f(point.X, point.Y, point.Z);
                glEnd();
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws a segment in the current modelview frame; the width is in pixels and stays set for
        /// later lines.
        /// </summary>
        public void DrawLine(Vector3d point_from, Vector3d point_to, float width, int color)
        {
            if (hRC != IntPtr.Zero)
            {
                float[] c = new float[4];
                ConvertColor(color, c);
                glColor4f(c[0], c[1], c[2], c[3]);
                glLineWidth(width);
                glBegin(GL_LINES);
                glVertex3f(point_from.X, point_from.Y, point_from.Z);
                glVertex3f(point_to.X, point_to.Y, point_to.Z);
                glEnd();
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Draws one flat face from the Vector3d points in order: three make a triangle, four a
        /// quad, and more a GL_POLYGON, which GL draws correctly only when convex. One normal, from
        /// VectorNormal on the first three points, is set before the first vertex and so applies to
        /// all of them. The count check throws before glBegin, so no primitive is left open.
        /// </summary>
        public void DrawPolygon(ArrayList vertex, int color)
        {
            if (hRC != IntPtr.Zero)
            {
                float[] c = new float[4];
                ConvertColor(color, c);
                glColor4f(c[0], c[1], c[2], c[3]);
                int count = vertex.Count;
                switch (count)
                {
                    case 0:
                    case 1:
                    case 2: throw new System.Exception("Library.Draw3d - Vertex list must have a minimum of three points");
                    case 3: glBegin(GL_TRIANGLES); break;
                    case 4: glBegin(GL_QUADS); break;
                    default: glBegin(GL_POLYGON); break;
                }
                for (int i = 0; i < count; i++)
                {
                    if (i == 0)
                    {
                        float[] n = new float[3];
                        VectorNormal(vertex, n);
                        glNormal3f(n[0], n[1], n[2]);
                    }
                    Vector3d v = (Vector3d)vertex[i];
                    glVertex3f(v.X, v.Y, v.Z);
                }
                glEnd();
            }
            else throw new System.Exception("Library.Draw3d - No render context");
        }

        /// <summary>
        /// Pushes a local frame: translate to origin, apply the rotations, then scale, so points
        /// are scaled first, rotated next and moved last. Pushes are counted so MatrixPull can
        /// match them and RenderStop can pop any left open.
        /// </summary>
        public void MatrixPush(Vector3d origin, ArrayList rotate, Vector3d scale)
        {
            stack += 1;
            glPushMatrix();
            glTranslatef(origin.X, origin.Y, origin.Z);
            RotateSpace(rotate);
            glScalef(scale.X, scale.Y, scale.Z);
        }

        /// <summary>
        /// The counter stops a pull from popping the view-rotation level RenderStart pushed;
        /// pulling with nothing pushed throws.
        /// </summary>
        public void MatrixPull()
        {
            if (stack > 0)
            {
                glPopMatrix();
                stack -= 1;
            }
            else throw new System.Exception("Library.Draw3d - Stack empty");
        }

        // ############################################################################################################

        void WindowDelete()
        {
            // Ends any render before dropping the handle, because the render DC belongs to that
            // window; the window itself is not destroyed.
            if (hWindow != IntPtr.Zero)
            {
                RenderStop();
                hWindow = IntPtr.Zero;
                xdraw = 0;
                ydraw = 0;
            }
        }

        /// <summary>
        /// Scales v in place to unit length, so (3, 4, 0) becomes (0.6, 0.8, 0). A zero vector is
        /// left as it is, which avoids a division by zero.
        /// </summary>
        void VectorReduce(float[] v)
        {
            if (v[0] != 0.0f || v[1] != 0.0f || v[2] != 0.0f)
            {
                float m = (float)(Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]));
                v[0] /= m;
                v[1] /= m;
                v[2] /= m;
            }
        }

        /// <summary>
        /// This is the cross product (v1 - v2) × (v0 - v1), normalised. For the points (0,0,0),
        /// (1,0,0), (0,1,0) it gives (0,0,-1): the normal points to the side from which the
        /// vertices are seen wound clockwise.
        /// </summary>
        void VectorNormal(ArrayList vertex, float[] n)
        {
            // Only the first three points are used. If they coincide or lie on one line, the cross
            // product, and so the normal, is the zero vector.
            Vector3d v0 = (Vector3d)vertex[0];
            Vector3d v1 = (Vector3d)vertex[1];
            Vector3d v2 = (Vector3d)vertex[2];
            float[] v = new float[3];
            float[] w = new float[3];
            v[0] = v1.X - v2.X;
            v[1] = v1.Y - v2.Y;
            v[2] = v1.Z - v2.Z;
            w[0] = v0.X - v1.X;
            w[1] = v0.Y - v1.Y;
            w[2] = v0.Z - v1.Z;
            n[0] = v[1] * w[2] - v[2] * w[1];
            n[1] = v[2] * w[0] - v[0] * w[2];
            n[2] = v[0] * w[1] - v[1] * w[0];
            VectorReduce(n);
        }

        /// <summary>
        /// Applies each Rotate3d in list order with glRotatef, angle in degrees about the axis
        /// given by point. Each call multiplies onto the current matrix, so the last rotation in
        /// the list is the first to act on vertices: for [90° about X, 45° about Y], a vertex is
        /// turned about Y, then about X. An empty list applies nothing.
        /// </summary>
        void RotateSpace(ArrayList rotate)
        {
            for (int i = 0; i < rotate.Count; i++)
            {
                Rotate3d r = (Rotate3d)rotate[i];
                glRotatef(r.angle, r.point.X, r.point.Y, r.point.Z);
            }
        }

        /// <summary>
        /// Reads red from the low byte, green from the next byte and blue from the third; the top
        /// byte is ignored and alpha is always 1. For example, 0x0080FF00 gives red 0, green 1.0
        /// and blue 128/255 ≈ 0.502.
        /// </summary>
        void ConvertColor(int color, float[] c)
        {
            int r = (color & 0x000000FF);
            int g = (color & 0x0000FF00) >> 8;
            int b = (color & 0x00FF0000) >> 16;
            c[0] = r == 0x00 ? 0.0f : (r == 0xFF ? 1.0f : r / 255.0f);
            c[1] = g == 0x00 ? 0.0f : (g == 0xFF ? 1.0f : g / 255.0f);
            c[2] = b == 0x00 ? 0.0f : (b == 0xFF ? 1.0f : b / 255.0f);
            c[3] = 1.0f;
        }

        /// <summary>
        /// Mask 0x08 draws the flat start face from the axis to the rim at a_start. For positive
        /// radius and length, VectorNormal gives it the normal (-cos a, 0, sin a), which points
        /// away from the wedge's interior.
        /// </summary>
        void WedgeStart(ArrayList v_low, ArrayList v_high, float radius, float length, int color, int mask, float a_start)
        {
            float half = length / 2.0f;
            // Each wedge end adds the axis centre point to both cap outlines, so the caps close
            // through the centre; the start also adds its rim point, which the slices do not.
            v_low.Add(new Vector3d(0.0f, -half, 0.0f));
            v_high.Add(new Vector3d(0.0f, +half, 0.0f));
            v_low.Add(new Vector3d((float)(radius * Math.Sin(a_start)), -half, (float)(radius * Math.Cos(a_start))));
            v_high.Add(new Vector3d((float)(radius * Math.Sin(a_start)), +half, (float)(radius * Math.Cos(a_start))));
            if ((mask & 0x08) != 0)
            {
                ArrayList t = new ArrayList();
                t.Add(new Vector3d(0.0f, +half, 0.0f));
                t.Add(new Vector3d((float)(radius * Math.Sin(a_start)), +half, (float)(radius * Math.Cos(a_start))));
                t.Add(new Vector3d((float)(radius * Math.Sin(a_start)), -half, (float)(radius * Math.Cos(a_start))));
                t.Add(new Vector3d(0.0f, -half, 0.0f));
                DrawPolygon(t, color);
            }
        }

        void WedgeSlice(ArrayList v_low, ArrayList v_high, float radius, float length, int color, int mask, float a_start, float a_stop)
        {
            float half = length / 2.0f;
            // A slice adds only its stop point to the cap outlines, and its start point only when
            // it opens them, as the first slice of a wrapping wedge does. So no point repeats and
            // the caps' normals are taken from distinct points; a slice of no width, which a stop
            // on a slice boundary makes, adds nothing.
            if (a_start == a_stop) return;
            Vector3d hs = new Vector3d((float)(radius * Math.Sin(a_start)), +half, (float)(radius * Math.Cos(a_start)));
            Vector3d ls = new Vector3d((float)(radius * Math.Sin(a_start)), -half, (float)(radius * Math.Cos(a_start)));
            if (v_low.Count == 0)
            {
                v_high.Add(hs);
                v_low.Add(ls);
            }
            // The indices returned by Add fetch back the stop points, so the side quad shares the
            // same objects as the outlines. The quad runs high start, high stop, low stop, low
            // start.
            int i_he = v_high.Add(new Vector3d((float)(radius * Math.Sin(a_stop)), +half, (float)(radius * Math.Cos(a_stop))));
            int i_le = v_low.Add(new Vector3d((float)(radius * Math.Sin(a_stop)), -half, (float)(radius * Math.Cos(a_stop))));
            if ((mask & 0x01) != 0)
            {
                ArrayList t = new ArrayList();
                t.Add(hs);
                t.Add(v_high[i_he]);
                t.Add(v_low[i_le]);
                t.Add(ls);
                DrawPolygon(t, color);
            }
        }

        /// <summary>
        /// Closes both outlines with the axis centre. Mask 0x10 draws the flat stop face with its
        /// points in the reverse order of WedgeStart's face, so for positive radius and length its
        /// normal (cos a, 0, -sin a) also points away from the interior.
        /// </summary>
        void WedgeStop(ArrayList v_low, ArrayList v_high, float radius, float length, int color, int mask, float a_stop)
        {
            float half = length / 2.0f;
            v_low.Add(new Vector3d(0.0f, -half, 0.0f));
            v_high.Add(new Vector3d(0.0f, +half, 0.0f));
            if ((mask & 0x10) != 0)
            {
                ArrayList t = new ArrayList();
                t.Add(new Vector3d(0.0f, -half, 0.0f));
                t.Add(new Vector3d((float)(radius * Math.Sin(a_stop)), -half, (float)(radius * Math.Cos(a_stop))));
                t.Add(new Vector3d((float)(radius * Math.Sin(a_stop)), +half, (float)(radius * Math.Cos(a_stop))));
                t.Add(new Vector3d(0.0f, +half, 0.0f));
                DrawPolygon(t, color);
            }
        }

        // ################################################################################################################
    }
}
