/*
 * Stand-in for Windows' user32 (GetWindowRect, IsIconic), for running the overlay under Mono.
 * A desktop with one window: every handle is that window. Its state is read at each
 * call from the text file named by the environment variable TCOVERLAY_DESKTOP, one line:
 *     left top right bottom minimized(0/1)
 * With no variable or no readable file the window is at 0 0 640 480, not minimized.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct { int left, top, right, bottom; } RECT;

static void read_desktop(RECT *r, int *minimized)
{
	const char *path = getenv("TCOVERLAY_DESKTOP");
	FILE *f;
	RECT t;
	int m = 0;

	r->left = 0; r->top = 0; r->right = 640; r->bottom = 480;
	*minimized = 0;
	if (path == NULL || (f = fopen(path, "r")) == NULL)
		return;
	if (fscanf(f, "%d %d %d %d %d", &t.left, &t.top, &t.right, &t.bottom, &m) >= 4) {
		*r = t;
		*minimized = m != 0;
	}
	fclose(f);
}

int GetWindowRect(void *hwnd, RECT *rect)
{
	int minimized;
	if (rect == NULL)
		return 0;
	read_desktop(rect, &minimized);
	return 1;
}

int IsIconic(void *hwnd)
{
	RECT r;
	int minimized;
	read_desktop(&r, &minimized);
	return minimized;
}
