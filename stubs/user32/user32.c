/* Stand-in for the two calls of Windows' user32.dll that DspMonitor makes, RegisterWindowMessage and
 * SendNotifyMessage. The build compiles it into libuser32.so beside DspMonitor.exe, where Mono looks
 * for "user32.dll". A message is posted to the windows of the X display in the form that Mono's
 * Windows Forms reads as a posted message: a ClientMessage "_SWF_PostMessageAtom" carrying hwnd, msg,
 * wParam and lParam. */
#include <string.h>
#include <X11/Xlib.h>

#define HWND_BROADCAST ((Window)-1)

/* The same id for the same string in every process, in Windows' range 0xC000 to 0xFFFF. */
unsigned int RegisterWindowMessage(const char *name)
{
	unsigned int hash = 2166136261u;

	while (*name)
		hash = (hash ^ (unsigned char)*name++) * 16777619u;
	return 0xC000 + hash % 0x4000;
}

static int ignore_error(Display *display, XErrorEvent *error)
{
	return 0;
}

/* Posts the message to window and, with all set, to every window below it. */
static void post(Display *display, Window window, unsigned int msg, int wParam, int lParam, int all)
{
	XEvent event;
	Window root, parent, *children;
	unsigned int count, i;

	memset(&event, 0, sizeof event);
	event.xclient.type = ClientMessage;
	event.xclient.window = window;
	event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
	event.xclient.format = 32;
	event.xclient.data.l[0] = window;
	event.xclient.data.l[1] = msg;
	event.xclient.data.l[2] = wParam;
	event.xclient.data.l[3] = lParam;
	XSendEvent(display, window, False, NoEventMask, &event);
	if (all && XQueryTree(display, window, &root, &parent, &children, &count)) {
		for (i = 0; i < count; i++)
			post(display, children[i], msg, wParam, lParam, all);
		if (children)
			XFree(children);
	}
}

int SendNotifyMessage(void *hWnd, unsigned int msg, int wParam, int lParam)
{
	Display *display = XOpenDisplay(NULL);
	XErrorHandler handler;

	if (!display)
		return 0;
	/* A window that closes while the message goes out is passed over. */
	handler = XSetErrorHandler(ignore_error);
	if ((Window)hWnd == HWND_BROADCAST)
		post(display, DefaultRootWindow(display), msg, wParam, lParam, 1);
	else
		post(display, (Window)hWnd, msg, wParam, lParam, 0);
	XSync(display, False);
	XSetErrorHandler(handler);
	XCloseDisplay(display);
	return 1;
}
