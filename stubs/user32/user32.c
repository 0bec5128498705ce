/* Stand-in for Windows' user32.dll and the DBWin debug-output window, which these machines lack.
   The DBWin window is the file DBWin.txt in the working directory: it is open while that file exists,
   and its edit control takes the text that EM_REPLACESEL sends, appended at the end of the file. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define DBWIN_FILE "DBWin.txt"
#define DBWIN_WINDOW ((intptr_t)1)
#define DBWIN_EDIT ((intptr_t)2)
#define GW_CHILD 5
#define EM_SETSEL 0x00b1
#define EM_SCROLLCARET 0x00b7
#define EM_REPLACESEL 0x00c2

intptr_t FindWindow(const uint16_t *ClsName, const uint16_t *WinName)
{
    const char *dbwin = "DBWin";
    int i;

    (void)WinName;
    if (ClsName == NULL || access(DBWIN_FILE, F_OK) != 0)
        return 0;
    for (i = 0; dbwin[i] != '\0'; ++i)
        if (ClsName[i] != (uint16_t)dbwin[i])
            return 0;
    return ClsName[i] == 0 ? DBWIN_WINDOW : 0;
}

intptr_t GetWindow(intptr_t hWnd, int cmd)
{
    return (hWnd == DBWIN_WINDOW && cmd == GW_CHILD) ? DBWIN_EDIT : 0;
}

int32_t SendMessage(intptr_t hWnd, uint32_t Msg, intptr_t wParam, intptr_t lParam)
{
    FILE *f;

    (void)wParam;
    if (hWnd != DBWIN_EDIT)
        return 0;
    if (Msg == EM_SETSEL || Msg == EM_SCROLLCARET)
        return 1;
    if (Msg != EM_REPLACESEL || lParam == 0 || (f = fopen(DBWIN_FILE, "ab")) == NULL)
        return 0;
    fputs((const char *)lParam, f);
    fclose(f);
    return 1;
}
