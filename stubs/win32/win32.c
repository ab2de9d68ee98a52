/* Stand-in for the Windows DLLs shlwapi.dll (PathIsNetworkPath) and kernel32.dll
   (OutputDebugString) as the program calls them by P/Invoke. Mono passes a string as a UTF-8
   char* and takes a bool back as a 4-byte int. */
#include <stdio.h>

/* True for a UNC path: \\server\... or //server/... */
int PathIsNetworkPath(const char *path)
{
    if (path == NULL)
        return 0;
    return (path[0] == '\\' || path[0] == '/') && path[1] == path[0];
}

/* Windows hands the text to an attached debugger; here it goes to stderr. */
void OutputDebugString(const char *text)
{
    fprintf(stderr, "%s\n", text != NULL ? text : "");
    fflush(stderr);
}
