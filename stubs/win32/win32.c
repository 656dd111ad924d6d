/*
 * Stand-in for the few calls of Windows' user32.dll and gdi32.dll that the program makes,
 * done on the X display named by $DISPLAY. The program's .exe.config maps both DLLs here.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/Xcomposite.h>
#include <mono/metadata/image.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>
#include <pthread.h>
#include <poll.h>
#include <stdlib.h>
#include <unistd.h>

typedef int BOOL;

/* libgdiplus, where an HDC is the GpGraphics itself */
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipDisposeImage(void *image);
int GdipDeleteGraphics(void *graphics);
int GdipGetDC(void *graphics, void **hdc);
int GdipReleaseDC(void *graphics, void *hdc);

#define PixelFormat32bppARGB 0x26200a
#define WM_HOTKEY 0x0312
#define SW_RESTORE 9
#define MAX_WINDOWS 64
#define MAX_HOTKEYS 16

/* one connection of our own, used under the lock from the program's thread and the hotkey thread */
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int redirected, repaint;

struct hotkey
{
	Window hwnd;
	int id;
	unsigned int modifiers, vk, mask;
	KeyCode code;
};
static struct hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;
static int listening;

/* a screen DC is the graphics of a 1x1 bitmap of its own, freed with it by DeleteDC */
struct dc
{
	void *graphics, *bitmap;
	struct dc *next;
};
static struct dc *dcs;

/* the grabs also hold with Caps Lock and Num Lock on */
static const unsigned int lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static Display *open_display(void)
{
	if(!display)
	{
		display = XOpenDisplay(NULL);
	}
	return display;
}

static Window parent_of(Window w)
{
	Window root, parent = 0, *children;
	unsigned int count;
	if(XQueryTree(display, w, &root, &parent, &children, &count) && children)
	{
		XFree(children);
	}
	return parent;
}

static int wm_state(Window w, long *state)
{
	Atom wm_state = XInternAtom(display, "WM_STATE", False), type;
	int format;
	unsigned long count, after;
	unsigned char *data = NULL;
	if(XGetWindowProperty(display, w, wm_state, 0, 2, False, wm_state, &type, &format, &count, &after, &data) != Success || !data)
	{
		return 0;
	}
	*state = count ? *(long *) data : 0;
	XFree(data);
	return 1;
}

/* the window the window manager sees as the program's: the one with WM_STATE */
static Window client_of(Window w, long *state)
{
	Window found;
	for(found = w; found && found != DefaultRootWindow(display); found = parent_of(found))
	{
		if(wm_state(found, state))
		{
			return found;
		}
	}
	*state = 0;
	return w;
}

/* a window manager's frame whose window has already been taken off the screen */
static int withdrawn(Window frame)
{
	Window root, parent, *children = NULL;
	unsigned int count = 0, i;
	XWindowAttributes a;
	long state;
	int unmapped = 0;
	XQueryTree(display, frame, &root, &parent, &children, &count);
	for(i = 0; i < count; i++)
	{
		if(wm_state(children[i], &state) && XGetWindowAttributes(display, children[i], &a) && a.map_state != IsViewable)
		{
			unmapped = 1;
		}
	}
	if(children)
	{
		XFree(children);
	}
	return unmapped;
}

static MonoObject *invoke(MonoObject *target, MonoClass *klass, const char *name, void **args, int count)
{
	MonoMethod *method = NULL;
	MonoObject *exception = NULL;
	for(klass = target ? mono_object_get_class(target) : klass; klass && !method; klass = mono_class_get_parent(klass))
	{
		method = mono_class_get_method_from_name(klass, name, count);
	}
	return method ? mono_runtime_invoke(method, target, args, &exception) : NULL;
}

static Window top_level(Window w)
{
	Window parent;
	while((parent = parent_of(w)) && parent != DefaultRootWindow(display))
	{
		w = parent;
	}
	return w;
}

static MonoClass *forms_class(const char *name)
{
	MonoImage *image = mono_image_loaded("System.Windows.Forms");
	return image ? mono_class_from_name(image, "System.Windows.Forms", name) : NULL;
}

static int get_bool(MonoObject *target, const char *name)
{
	return *(MonoBoolean *) mono_object_unbox(invoke(target, NULL, name, NULL, 0));
}

/*
 * The top-level windows of the program's open forms: the layered ones, and the shown ones
 * that are not. Windows leaves layered windows out of a copy of the screen, and a form with a
 * TransparencyKey is layered; X does not know which those are, so the forms are asked.
 */
static void open_forms(Window *layered, int *layered_count, Window *shown, int *shown_count)
{
	MonoClass *klass = forms_class("Application");
	MonoObject *forms = klass ? invoke(NULL, klass, "get_OpenForms", NULL, 0) : NULL;
	MonoObject *list = forms ? invoke(forms, NULL, "get_InnerList", NULL, 0) : NULL, *form;
	int i, n = list ? *(int *) mono_object_unbox(invoke(list, NULL, "get_Count", NULL, 0)) : 0;
	Window handle;
	int layered_form, shown_form;
	*layered_count = *shown_count = 0;
	for(i = 0; i < n && *layered_count < MAX_WINDOWS && *shown_count < MAX_WINDOWS; i++)
	{
		void *args[] = { &i };
		form = invoke(list, NULL, "get_Item", args, 1);
		handle = (Window) *(void **) mono_object_unbox(invoke(form, NULL, "get_Handle", NULL, 0));
		layered_form = get_bool(form, "get_AllowTransparency");
		shown_form = get_bool(form, "get_Visible");
		pthread_mutex_lock(&lock);
		if(layered_form)
		{
			layered[(*layered_count)++] = top_level(handle);
		}
		else if(shown_form)
		{
			shown[(*shown_count)++] = top_level(handle);
		}
		pthread_mutex_unlock(&lock);
	}
}

/*
 * Windows shows, hides and sizes a window at once, while X's window manager does it later: the
 * copy waits until the windows on the screen have stood still for 100 ms. When the program has
 * shown a form that is not layered since the last copy, its messages are pumped meanwhile, so
 * that the form is painted where it stays.
 */
static void settle(void)
{
	static int settling, seen_count;
	static Window seen[MAX_WINDOWS];
	MonoClass *cursor = forms_class("Cursor");
	Window layered[MAX_WINDOWS], shown[MAX_WINDOWS], root, parent, *children;
	int layered_count, shown_count = 0, round, quiet = 0, pumping = repaint, i, j;
	unsigned int count;
	unsigned long place, last = 0;
	XWindowAttributes a;
	if(settling || !cursor)
	{
		return;
	}
	settling = 1;
	/* once redirected, the windows repaint their own content: the program's too */
	repaint = 0;
	/* a round trip on the program's own connection: X then has all the program asked of it */
	invoke(NULL, cursor, "get_Position", NULL, 0);
	for(round = 0; round < 100 && quiet < 5; round++)
	{
		open_forms(layered, &layered_count, shown, &shown_count);
		place = 1;
		pthread_mutex_lock(&lock);
		for(i = 0; i < shown_count; i++)
		{
			for(j = 0; j < seen_count && seen[j] != shown[i]; j++)
			{
			}
			pumping |= j == seen_count;
		}
		children = NULL;
		count = 0;
		XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
		for(i = 0; i < (int) count; i++)
		{
			if(XGetWindowAttributes(display, children[i], &a) && a.map_state == IsViewable)
			{
				place = (((place * 31 + children[i]) * 31 + a.x) * 31 + a.y) * 31 * 31 + a.width * 31 + a.height;
			}
		}
		if(children)
		{
			XFree(children);
		}
		pthread_mutex_unlock(&lock);
		quiet = place == last ? quiet + 1 : 0;
		last = place;
		if(pumping)
		{
			invoke(NULL, forms_class("Application"), "DoEvents", NULL, 0);
		}
		usleep(20000);
	}
	for(seen_count = 0; seen_count < shown_count; seen_count++)
	{
		seen[seen_count] = shown[seen_count];
	}
	settling = 0;
}

void *CreateDC(const char *driver, const char *device, const char *output, void *init)
{
	void *bitmap, *graphics = NULL;
	struct dc *dc;
	pthread_mutex_lock(&lock);
	if(open_display() && !redirected)
	{
		/* every top-level window keeps its own content, even where another covers it */
		XCompositeRedirectSubwindows(display, DefaultRootWindow(display), CompositeRedirectAutomatic);
		XSync(display, False);
		redirected = repaint = 1;
	}
	if(display && GdipCreateBitmapFromScan0(1, 1, 0, PixelFormat32bppARGB, NULL, &bitmap) == 0)
	{
		GdipGetImageGraphicsContext(bitmap, &graphics);
		if((dc = malloc(sizeof(struct dc))))
		{
			dc->graphics = graphics;
			dc->bitmap = bitmap;
			dc->next = dcs;
			dcs = dc;
		}
	}
	pthread_mutex_unlock(&lock);
	return graphics;
}

BOOL DeleteDC(void *hdc)
{
	struct dc **link, *dc;
	pthread_mutex_lock(&lock);
	for(link = &dcs; *link && (*link)->graphics != hdc; link = &(*link)->next)
	{
	}
	dc = *link;
	if(dc)
	{
		*link = dc->next;
		GdipDeleteGraphics(dc->graphics);
		GdipDisposeImage(dc->bitmap);
		free(dc);
	}
	pthread_mutex_unlock(&lock);
	return dc != NULL;
}

/*
 * Copies the display's rectangle (sx, sy, width, height) into dest at (x, y): the top-level
 * windows bottom to top over opaque black, the layered ones left out.
 */
BOOL BitBlt(void *dest, int x, int y, int width, int height, void *src, int sx, int sy, int rop)
{
	Window layered[MAX_WINDOWS], shown[MAX_WINDOWS], root, parent, *children = NULL;
	int layered_count, shown_count, i, j, left, top, right, bottom, px, py;
	unsigned int count = 0;
	unsigned int *pixels;
	void *bitmap;
	XWindowAttributes a;
	XImage *part;
	if(!display || width <= 0 || height <= 0 || !(pixels = malloc((size_t) width * height * 4)))
	{
		return 0;
	}
	for(i = 0; i < width * height; i++)
	{
		pixels[i] = 0xff000000;
	}
	settle();
	open_forms(layered, &layered_count, shown, &shown_count);
	pthread_mutex_lock(&lock);
	XSync(display, False);
	XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
	for(i = 0; i < (int) count; i++)
	{
		for(j = 0; j < layered_count && layered[j] != children[i]; j++)
		{
		}
		if(j < layered_count || !XGetWindowAttributes(display, children[i], &a) || a.map_state != IsViewable || withdrawn(children[i]))
		{
			continue;
		}
		a.x += a.border_width;
		a.y += a.border_width;
		left = a.x > sx ? a.x : sx;
		top = a.y > sy ? a.y : sy;
		right = a.x + a.width < sx + width ? a.x + a.width : sx + width;
		bottom = a.y + a.height < sy + height ? a.y + a.height : sy + height;
		if(left >= right || top >= bottom)
		{
			continue;
		}
		part = XGetImage(display, children[i], left - a.x, top - a.y, right - left, bottom - top, AllPlanes, ZPixmap);
		if(!part)
		{
			continue;
		}
		for(py = top; py < bottom; py++)
		{
			for(px = left; px < right; px++)
			{
				pixels[(py - sy) * width + px - sx] = 0xff000000 | XGetPixel(part, px - left, py - top);
			}
		}
		XDestroyImage(part);
	}
	if(children)
	{
		XFree(children);
	}
	pthread_mutex_unlock(&lock);
	/* dest is busy between GetHdc and ReleaseHdc: free it to draw, then take it again */
	if(GdipCreateBitmapFromScan0(width, height, width * 4, PixelFormat32bppARGB, (unsigned char *) pixels, &bitmap) == 0)
	{
		GdipReleaseDC(dest, dest);
		GdipDrawImageRectI(dest, bitmap, x, y, width, height);
		GdipGetDC(dest, &dest);
		GdipDisposeImage(bitmap);
	}
	free(pixels);
	return 1;
}

/* waits on our connection for the grabbed keys and posts WM_HOTKEY to their windows */
static void *listen_hotkeys(void *unused)
{
	struct pollfd fd;
	XEvent event, message;
	int i;
	fd.fd = ConnectionNumber(display);
	fd.events = POLLIN;
	for(;;)
	{
		poll(&fd, 1, 100);
		pthread_mutex_lock(&lock);
		while(XPending(display))
		{
			XNextEvent(display, &event);
			for(i = 0; event.type == KeyPress && i < hotkey_count; i++)
			{
				if(hotkeys[i].code == event.xkey.keycode && hotkeys[i].mask == (event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)))
				{
					message.xclient.type = ClientMessage;
					message.xclient.window = hotkeys[i].hwnd;
					message.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
					message.xclient.format = 32;
					message.xclient.data.l[0] = hotkeys[i].hwnd;
					message.xclient.data.l[1] = WM_HOTKEY;
					message.xclient.data.l[2] = hotkeys[i].id;
					message.xclient.data.l[3] = (hotkeys[i].vk << 16) | hotkeys[i].modifiers;
					XSendEvent(display, hotkeys[i].hwnd, False, NoEventMask, &message);
				}
			}
		}
		XFlush(display);
		pthread_mutex_unlock(&lock);
	}
	return unused;
}

static void grab(struct hotkey *key, int on)
{
	int i;
	for(i = 0; i < 4; i++)
	{
		if(on)
		{
			XGrabKey(display, key->code, key->mask | lock_masks[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
		}
		else
		{
			XUngrabKey(display, key->code, key->mask | lock_masks[i], DefaultRootWindow(display));
		}
	}
	XFlush(display);
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
	pthread_t thread;
	struct hotkey *key;
	/* a letter or a digit */
	KeySym sym = vk >= 'A' && vk <= 'Z' ? XK_a + vk - 'A' : vk >= '0' && vk <= '9' ? XK_0 + vk - '0' : NoSymbol;
	BOOL done = 0;
	pthread_mutex_lock(&lock);
	if(open_display() && sym != NoSymbol && hotkey_count < MAX_HOTKEYS)
	{
		key = &hotkeys[hotkey_count];
		key->hwnd = (Window) hwnd;
		key->id = id;
		key->modifiers = modifiers;
		key->vk = vk;
		key->mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0) | (modifiers & 8 ? Mod4Mask : 0);
		key->code = XKeysymToKeycode(display, sym);
		if(key->code)
		{
			grab(key, 1);
			hotkey_count++;
			done = 1;
			if(!listening && pthread_create(&thread, NULL, listen_hotkeys, NULL) == 0)
			{
				pthread_detach(thread);
				listening = 1;
			}
		}
	}
	pthread_mutex_unlock(&lock);
	return done;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
	int i;
	BOOL done = 0;
	pthread_mutex_lock(&lock);
	for(i = 0; i < hotkey_count; i++)
	{
		if(hotkeys[i].hwnd == (Window) hwnd && hotkeys[i].id == id)
		{
			grab(&hotkeys[i], 0);
			hotkeys[i--] = hotkeys[--hotkey_count];
			done = 1;
		}
	}
	pthread_mutex_unlock(&lock);
	return done;
}

/* Main calls the three below only for a second instance, which Mono never starts */
BOOL SetForegroundWindow(void *hwnd)
{
	long state;
	pthread_mutex_lock(&lock);
	if(open_display())
	{
		XRaiseWindow(display, client_of((Window) hwnd, &state));
		XSetInputFocus(display, (Window) hwnd, RevertToParent, CurrentTime);
		XFlush(display);
	}
	pthread_mutex_unlock(&lock);
	return display != NULL;
}

BOOL ShowWindowAsync(void *hwnd, int show)
{
	long state;
	pthread_mutex_lock(&lock);
	if(open_display() && show == SW_RESTORE)
	{
		XMapRaised(display, client_of((Window) hwnd, &state));
		XFlush(display);
	}
	pthread_mutex_unlock(&lock);
	return display != NULL;
}

BOOL IsIconic(void *hwnd)
{
	long state = 0;
	pthread_mutex_lock(&lock);
	if(open_display())
	{
		client_of((Window) hwnd, &state);
	}
	pthread_mutex_unlock(&lock);
	return state == IconicState;
}
