/* Stand-in for Windows' user32 (RegisterHotKey, UnregisterHotKey) and dwmapi (DwmFlush), which
   Linux lacks. It is not Windows: it keeps a table of hotkeys and refuses a key and modifiers that
   another window or id already holds, but it delivers no WM_HOTKEY. */
#define MOD_NOREPEAT 0x4000
#define MAX_HOTKEYS 64

static struct { void *window; int id; unsigned modifiers, key, used; } table[MAX_HOTKEYS];

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    int i, slot = -1;
    modifiers &= ~MOD_NOREPEAT;
    for (i = 0; i < MAX_HOTKEYS; i++)
    {
        if (!table[i].used)
        {
            if (slot < 0) slot = i;
        }
        else if (table[i].modifiers == modifiers && table[i].key == key)
            return table[i].window == window && table[i].id == id;
    }
    if (slot < 0) return 0;
    table[slot].window = window;
    table[slot].id = id;
    table[slot].modifiers = modifiers;
    table[slot].key = key;
    table[slot].used = 1;
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    int i, found = 0;
    for (i = 0; i < MAX_HOTKEYS; i++)
        if (table[i].used && table[i].window == window && table[i].id == id)
            table[i].used = 0, found = 1;
    return found;
}

long DwmFlush(void)
{
    return 0;
}
