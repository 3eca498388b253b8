/* Stand-in for the host's native WinFormsAddin library: there is no host main window here. */
#include <stdio.h>

int GetAppHWND(void)
{
	return 0;
}

/* The host would raise this window; the stand-in only says which window it was asked to raise. */
void SetTopLevelWindow(int wnd)
{
	fprintf(stderr, "SetTopLevelWindow: %d\n", wnd);
}
