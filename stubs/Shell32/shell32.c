/* Stand-in for Windows' Shell32.dll, which is not here: only SHChangeNotify, which
   TileCreator calls to refresh Explorer. There is no shell to tell, so it does nothing. */
#include <stdio.h>

int SHChangeNotify(int wEventID, int uFlags, int dwItem1, int dwItem2)
{
    fprintf(stderr, "Shell32 stand-in: SHChangeNotify(0x%x) called\n", wEventID);
    return 0;
}
