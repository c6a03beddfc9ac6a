/* Stand-in for the Windows system functions that the agent's start path calls through DllImport
 * (kernel32, shell32, ...). Built into libwinapi.so by the build and mapped by the <dllmap> entries
 * of each assembly's .dll.config. Each function does on this machine what its caller needs. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

static char dll_directory[4096];

/* kernel32: native libraries are found through dllmap here; the folder is only remembered. */
BOOL SetDllDirectory(const char *path)
{
    strncpy(dll_directory, path ? path : "", sizeof(dll_directory) - 1);
    return 1;
}

/* shell32: there is no shell to tell that file associations or icons changed. */
void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
}

/* shell32: the selection the shell hands an extension is a DROPFILES block (CF_HDROP): the names
 * follow the header at pFiles, each ending in a NUL, the list ending in another. iFile 0xFFFFFFFF
 * asks for the count, a NULL buffer for the length of one name. The caller's buffer is LPTStr, which
 * Mono marshals as UTF-8 here, so UTF-16 names are written in UTF-8 (cch bytes at most). */
typedef struct
{
    uint32_t pFiles;
    int32_t x, y;
    BOOL fNC;
    BOOL fWide;
} DROPFILES;

static uint32_t put_utf8(char *out, uint32_t at, uint32_t size, uint32_t c)
{
    char bytes[4];
    uint32_t n = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
    if (n == 1)
        bytes[0] = (char)c;
    else
    {
        for (uint32_t i = n - 1; i > 0; i--, c >>= 6)
            bytes[i] = (char)(0x80 | (c & 0x3F));
        bytes[0] = (char)((0xF00 >> n) | c);
    }
    if (out && at + n < size)
        memcpy(out + at, bytes, n);
    return n;
}

uint32_t DragQueryFile(const DROPFILES *drop, uint32_t iFile, char *buffer, uint32_t cch)
{
    const char *names = (const char *)drop + drop->pFiles;
    for (uint32_t index = 0;; index++)
    {
        const WCHAR *wide = (const WCHAR *)names;
        uint32_t length = 0, size = 0, end = 0;
        for (; drop->fWide ? wide[length] != 0 : names[length] != 0; length++)
        {
            uint32_t c = drop->fWide ? wide[length] : (unsigned char)names[length];
            if (drop->fWide && c >= 0xD800 && c < 0xDC00)
                c = 0x10000 + ((c - 0xD800) << 10) + (wide[++length] - 0xDC00);
            uint32_t n = put_utf8(index == iFile ? buffer : NULL, size, cch, c);
            if (size + n < cch)
                end = size + n;
            size += n;
        }
        if (length == 0)
            return iFile == 0xFFFFFFFF ? index : 0;
        if (index == iFile)
        {
            if (buffer && cch > 0)
                buffer[end] = 0;
            return size;
        }
        names += (length + 1) * (drop->fWide ? sizeof(WCHAR) : 1);
    }
}

/* ole32: the data object's medium; an HGLOBAL here is memory from Marshal.AllocHGlobal (malloc). */
typedef struct
{
    uint32_t tymed;
    void *handle;
    void *unkForRelease;
} STGMEDIUM;

void ReleaseStgMedium(STGMEDIUM *medium)
{
    if (medium->tymed == 1 /* TYMED_HGLOBAL */)
        free(medium->handle);
    medium->handle = NULL;
}

/* user32: a popup menu is a list of items (id, state, text, bitmap) in memory, filled by
 * InsertMenuItem and read back by position, which is what a host needs to show it. */
typedef struct
{
    uint32_t cbSize, fMask, fType, fState, wID;
    void *hSubMenu, *hbmpChecked, *hbmpUnchecked, *dwItemData;
    const WCHAR *dwTypeData;
    uint32_t cch;
    void *hbmpItem;
} MENUITEMINFO;

typedef struct
{
    uint32_t id, state;
    void *bitmap;
    WCHAR text[256];
} MENU_ITEM;

typedef struct
{
    uint32_t count;
    MENU_ITEM items[64];
} MENU;

void *CreatePopupMenu(void)
{
    return calloc(1, sizeof(MENU));
}

BOOL DestroyMenu(MENU *menu)
{
    free(menu);
    return 1;
}

BOOL InsertMenuItem(MENU *menu, uint32_t item, BOOL byPosition, const MENUITEMINFO *info)
{
    uint32_t position = menu->count;
    if (byPosition && item < menu->count)
        position = item;
    for (uint32_t i = 0; !byPosition && i < menu->count; i++)
        if (menu->items[i].id == item)
            position = i;
    if (menu->count == sizeof(menu->items) / sizeof(menu->items[0]))
        return 0;
    memmove(&menu->items[position + 1], &menu->items[position], (menu->count - position) * sizeof(MENU_ITEM));
    MENU_ITEM *entry = &menu->items[position];
    memset(entry, 0, sizeof(*entry));
    if (info->fMask & 0x2 /* MIIM_ID */)
        entry->id = info->wID;
    if (info->fMask & 0x1 /* MIIM_STATE */)
        entry->state = info->fState;
    if (info->fMask & 0x80 /* MIIM_BITMAP */)
        entry->bitmap = info->hbmpItem;
    for (uint32_t i = 0; (info->fMask & 0x40 /* MIIM_STRING */) && info->dwTypeData && info->dwTypeData[i] && i < 255; i++)
        entry->text[i] = info->dwTypeData[i];
    menu->count++;
    return 1;
}

int GetMenuItemCount(const MENU *menu)
{
    return menu->count;
}

uint32_t GetMenuItemID(const MENU *menu, int position)
{
    return position >= 0 && (uint32_t)position < menu->count ? menu->items[position].id : 0xFFFFFFFF;
}

uint32_t GetMenuState(const MENU *menu, uint32_t position, uint32_t flags)
{
    return position < menu->count ? menu->items[position].state : 0xFFFFFFFF;
}

int GetMenuString(const MENU *menu, uint32_t position, WCHAR *buffer, int cch, uint32_t flags)
{
    if (position >= menu->count || cch <= 0)
        return 0;
    int length = 0;
    for (; menu->items[position].text[length] && length < cch - 1; length++)
        buffer[length] = menu->items[position].text[length];
    buffer[length] = 0;
    return length;
}

/* user32, gdi32, uxtheme: the menu icon is drawn into a 32-bit DIB. There is no screen: a DC is a
 * slot for the selected object, a DIB is its pixel memory, and drawing leaves the pixels as they are
 * (the placeholder icon is blank). */
int GetSystemMetrics(int index)
{
    return index == 49 /* SM_CXSMICON */ || index == 50 /* SM_CYSMICON */ ? 16 : 0;
}

static char stock_bitmap;

void *CreateCompatibleDC(void *hdc)
{
    void **dc = malloc(sizeof(void *));
    *dc = &stock_bitmap;
    return dc;
}

BOOL DeleteDC(void **hdc)
{
    free(hdc);
    return 1;
}

typedef struct
{
    uint32_t biSize;
    int32_t biWidth, biHeight;
    uint16_t biPlanes, biBitCount;
} BITMAPINFOHEADER;

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *info, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    int32_t height = info->biHeight < 0 ? -info->biHeight : info->biHeight;
    *bits = calloc((size_t)info->biWidth * height, info->biBitCount / 8);
    return *bits;
}

void *SelectObject(void **hdc, void *object)
{
    void *previous = *hdc;
    *hdc = object;
    return previous;
}

void *BeginBufferedPaint(void *hdc, const void *target, int format, const void *params, void **paintDc)
{
    *paintDc = hdc;
    return hdc;
}

int32_t EndBufferedPaint(void *paint, BOOL updateTarget)
{
    return 0;
}

BOOL DrawIconEx(void *hdc, int x, int y, void *icon, int width, int height, int step, void *brush, int flags)
{
    return 1;
}
