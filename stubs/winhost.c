/*
 * Stand-in for the Windows host (kernel32, User32, Gdi32 and opengl32) that Library.Draw3d
 * reaches through DllImport. It is not the real host: it does only what Draw3d calls, on Linux.
 * - OpenGL is Mesa's own (OSMesa, software rendering into memory); the gl* functions are found
 *   through this library's link with libOSMesa and are not wrapped here.
 * - An HBITMAP is a libgdiplus bitmap over a buffer owned here (4 bytes a pixel, B,G,R,0xFF,
 *   top row first), so Mono's Image.FromHbitmap reads it.
 * - A window handle is an X11 window id; SwapBuffers puts the frame into it.
 * - wglUseFontOutlines builds no real glyphs: each printable character is a plain box.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/osmesa.h>

typedef struct { unsigned int version; void *callback; int no_thread; int no_codecs; } GdiplusStartupInput;
int GdiplusStartup(unsigned long *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDisposeImage(void *image);

typedef struct Bitmap { void *image; unsigned char *bits; int w, h; struct Bitmap *next; } Bitmap;
typedef struct { void *selected; void *saved[16]; int nsaved; Window window; unsigned char *frame; int w, h; } Dc;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int biSize, biWidth, biHeight; } BitmapInfoHeader;

static Bitmap *bitmaps;
static Dc *current;
static Display *display;
static unsigned int stock[5] = { 0xFFFFFF, 0xC0C0C0, 0x808080, 0x404040, 0x000000 };

static Bitmap *find_bitmap(void *h)
{
    for (Bitmap *b = bitmaps; b; b = b->next)
        if (b->image == h) return b;
    return NULL;
}

static void window_size(Window w, int *width, int *height)
{
    Window root;
    int x, y;
    unsigned int uw = 0, uh = 0, border, depth;
    if (!display) display = XOpenDisplay(NULL);
    if (display) XGetGeometry(display, w, &root, &x, &y, &uw, &uh, &border, &depth);
    *width = uw;
    *height = uh;
}

/* GL's frame (R,G,B,A, bottom row first) into 4-byte B,G,R,0xFF pixels, top row first. */
static void copy_frame(Dc *dc, unsigned char *out)
{
    glFinish();
    for (int y = 0; y < dc->h; y++)
        for (int x = 0; x < dc->w; x++)
        {
            unsigned char *s = dc->frame + ((dc->h - 1 - y) * dc->w + x) * 4, *d = out + (y * dc->w + x) * 4;
            d[0] = s[2]; d[1] = s[1]; d[2] = s[0]; d[3] = 0xFF;
        }
}

/* ##### kernel32 ##### */

void *LoadLibrary(const char *name)
{
    return dlopen("libOSMesa.so.8", RTLD_NOW | RTLD_GLOBAL);
}

/* ##### User32 ##### */

int GetClientRect(Window w, Rect *r)
{
    r->left = r->top = 0;
    window_size(w, &r->right, &r->bottom);
    return r->right > 0;
}

int FillRect(Dc *dc, Rect *r, unsigned int *brush)
{
    Bitmap *b = find_bitmap(dc->selected);
    if (!b) return 0;
    for (int y = r->top; y < r->bottom && y < b->h; y++)
        for (int x = r->left; x < r->right && x < b->w; x++)
        {
            unsigned char *p = b->bits + (y * b->w + x) * 4;
            p[0] = *brush >> 16; p[1] = *brush >> 8; p[2] = *brush; p[3] = 0xFF;
        }
    return 1;
}

Dc *GetDC(Window w)
{
    Dc *dc = calloc(1, sizeof(Dc));
    dc->window = w;
    return dc;
}

int ReleaseDC(Window w, Dc *dc)
{
    free(dc->frame);
    free(dc);
    return 1;
}

/* ##### Gdi32 ##### */

Dc *CreateCompatibleDC(Dc *dc)
{
    return GetDC(0);
}

int DeleteDC(Dc *dc)
{
    return ReleaseDC(0, dc);
}

int SaveDC(Dc *dc)
{
    if (dc->nsaved == 16) return 0;
    dc->saved[dc->nsaved++] = dc->selected;
    return dc->nsaved;
}

int RestoreDC(Dc *dc, int level)
{
    if (dc->nsaved == 0) return 0;
    dc->selected = dc->saved[--dc->nsaved];
    return 1;
}

void *SelectObject(Dc *dc, void *h)
{
    void *previous = dc->selected;
    dc->selected = h;
    return previous;
}

void *GetStockObject(int i)
{
    return i >= 0 && i < 5 ? &stock[i] : NULL;
}

void *DeleteObject(void *h)
{
    for (Bitmap **p = &bitmaps; *p; p = &(*p)->next)
        if ((*p)->image == h)
        {
            Bitmap *b = *p;
            *p = b->next;
            GdipDisposeImage(b->image);
            free(b->bits);
            free(b);
            return h;
        }
    return NULL;
}

void *CreateDIBSection(Dc *dc, BitmapInfoHeader *info, int usage, unsigned char **bits, void *section, int offset)
{
    static unsigned long token;
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    Bitmap *b = calloc(1, sizeof(Bitmap));
    if (!token) GdiplusStartup(&token, &input, NULL);
    b->w = info->biWidth;
    b->h = abs(info->biHeight);
    b->bits = calloc((size_t)b->w * b->h, 4);
    if (b->w <= 0 || b->h <= 0 || GdipCreateBitmapFromScan0(b->w, b->h, b->w * 4, 0x00022009, b->bits, &b->image) != 0)
    {
        free(b->bits);
        free(b);
        return NULL;
    }
    b->next = bitmaps;
    bitmaps = b;
    *bits = b->bits;
    return b->image;
}

int ChoosePixelFormat(Dc *dc, void *pfd)
{
    return 1;
}

int SetPixelFormat(Dc *dc, int format, void *pfd)
{
    return format == 1;
}

int SwapBuffers(Dc *dc)
{
    if (!dc->frame || !display) return 0;
    char *data = malloc((size_t)dc->w * dc->h * 4);
    copy_frame(dc, (unsigned char *)data);
    XImage *image = XCreateImage(display, DefaultVisual(display, DefaultScreen(display)), 24, ZPixmap, 0, data, dc->w, dc->h, 32, dc->w * 4);
    XPutImage(display, dc->window, DefaultGC(display, DefaultScreen(display)), image, 0, 0, 0, 0, dc->w, dc->h);
    XSync(display, False);
    XDestroyImage(image);
    return 1;
}

/* ##### opengl32 ##### */

OSMesaContext wglCreateContext(Dc *dc)
{
    return OSMesaCreateContextExt(OSMESA_RGBA, 24, 0, 0, NULL);
}

int wglMakeCurrent(Dc *dc, OSMesaContext context)
{
    if (!context)
    {
        Bitmap *b = current ? find_bitmap(current->selected) : NULL;
        if (b && b->w == current->w && b->h == current->h) copy_frame(current, b->bits);
        current = NULL;
        return OSMesaMakeCurrent(NULL, NULL, 0, 0, 0);
    }
    Bitmap *b = find_bitmap(dc->selected);
    if (b)
    {
        dc->w = b->w;
        dc->h = b->h;
    }
    else window_size(dc->window, &dc->w, &dc->h);
    free(dc->frame);
    dc->frame = calloc((size_t)dc->w * dc->h, 4);
    current = dc;
    return OSMesaMakeCurrent(context, dc->frame, GL_UNSIGNED_BYTE, dc->w, dc->h);
}

int wglDeleteContext(OSMesaContext context)
{
    OSMesaDestroyContext(context);
    return 1;
}

/* Corners: bit 0 = x, bit 1 = y, bit 2 = front (z = 0) or back (z = -depth). */
int wglUseFontOutlines(Dc *dc, int first, int count, int list_base, float deviation, float extrusion, int format, void *metrics)
{
    static const int quad[6][4] = { { 4, 5, 7, 6 }, { 0, 2, 3, 1 }, { 1, 3, 7, 5 }, { 0, 4, 6, 2 }, { 2, 6, 7, 3 }, { 0, 1, 5, 4 } };
    static const float normal[6][3] = { { 0, 0, 1 }, { 0, 0, -1 }, { 1, 0, 0 }, { -1, 0, 0 }, { 0, 1, 0 }, { 0, -1, 0 } };
    for (int i = 0; i < count; i++)
    {
        glNewList(list_base + i, GL_COMPILE);
        if (first + i > ' ' && first + i < 127)
        {
            glBegin(GL_QUADS);
            for (int f = 0; f < 6; f++)
            {
                glNormal3fv(normal[f]);
                for (int k = 0; k < 4; k++)
                {
                    int c = quad[f][k];
                    glVertex3f(c & 1 ? 0.55f : 0.05f, c & 2 ? 1.0f : 0.0f, c & 4 ? 0.0f : -extrusion);
                }
            }
            glEnd();
        }
        glTranslatef(0.6f, 0.0f, 0.0f);
        glEndList();
    }
    return 1;
}
