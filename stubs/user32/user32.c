/* Stand-in for the user32 entry points that mono lacks (FindWindowEx, SetWindowText,
 * SetForegroundWindow, GetWindowText), loaded in user32.dll's place through a dllmap. Window
 * handles are X window ids; the work is done on the X server of $DISPLAY. Strings are UTF-8. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Display *display(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

/* The window's title: _NET_WM_NAME, else WM_NAME; free it with XFree. */
static char *title(Window w)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *s = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &after, &s) == Success && s)
        return (char *)s;
    char *name = NULL;
    XFetchName(dpy, w, &name);
    return name;
}

/* The first child of parent (the root for 0) after childAfter whose title is windowName. */
intptr_t FindWindowEx(intptr_t parent, intptr_t childAfter, const char *className, const char *windowName)
{
    intptr_t found = 0;
    pthread_mutex_lock(&lock);
    if (display())
    {
        Window root, up, *kids = NULL;
        unsigned int n = 0, i = 0;
        XQueryTree(dpy, parent ? (Window)parent : DefaultRootWindow(dpy), &root, &up, &kids, &n);
        if (childAfter)
            while (i < n && kids[i++] != (Window)childAfter)
                ;
        for (; i < n && !found; i++)
        {
            char *t = title(kids[i]);
            if (t && (!windowName || strcmp(t, windowName) == 0))
                found = (intptr_t)kids[i];
            if (t)
                XFree(t);
        }
        if (kids)
            XFree(kids);
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int SetWindowText(intptr_t hWnd, const char *text)
{
    pthread_mutex_lock(&lock);
    int ok = display() != NULL;
    if (ok)
    {
        XStoreName(dpy, (Window)hWnd, text);
        XChangeProperty(dpy, (Window)hWnd, XInternAtom(dpy, "_NET_WM_NAME", False), XInternAtom(dpy, "UTF8_STRING", False),
                        8, PropModeReplace, (const unsigned char *)text, strlen(text));
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetWindowText(intptr_t hWnd, char *buffer, int size)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    if (display() && size > 0)
    {
        char *t = title((Window)hWnd);
        buffer[0] = 0;
        if (t)
        {
            strncat(buffer, t, size - 1);
            n = strlen(buffer);
            XFree(t);
        }
    }
    pthread_mutex_unlock(&lock);
    return n;
}

int SetForegroundWindow(intptr_t hWnd)
{
    pthread_mutex_lock(&lock);
    int ok = hWnd && display() != NULL;
    if (ok)
    {
        XRaiseWindow(dpy, (Window)hWnd);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
