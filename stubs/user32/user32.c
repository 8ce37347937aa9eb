/* Stand-in for Windows' user32.dll under Mono on Linux: Mono finds libuser32.dll.so next to the exe.
 * Only the functions the program imports. ToUnicodeEx, MapVirtualKeyW and VkKeyScanExW know the US (HKL 0x04090409)
 * and Russian ЙЦУКЕН (0x04190419) layouts; the rest answer as a desktop with no windows, no keys down and a hook that
 * never fires; GetClipboardSequenceNumber counts the owner changes of the X clipboard (the CLIPBOARD selection of the
 * default display, through XFixes) and answers 0 without a display. x86-64: BOOL is int, WCHAR is uint16_t (Linux
 * wchar_t is 4 bytes), handles are pointers. */
#include <stdint.h>
#include <stddef.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* Physical keys in the same order as the four strings below. */
static const uint8_t vks[] = {
    0xC0, '1', '2', '3', '4', '5', '6', '7', '8', '9', '0', 0xBD, 0xBB,
    'Q', 'W', 'E', 'R', 'T', 'Y', 'U', 'I', 'O', 'P', 0xDB, 0xDD, 0xDC,
    'A', 'S', 'D', 'F', 'G', 'H', 'J', 'K', 'L', 0xBA, 0xDE,
    'Z', 'X', 'C', 'V', 'B', 'N', 'M', 0xBC, 0xBE, 0xBF, 0x20 };
#define NKEYS sizeof vks
static const uint16_t us[] = u"`1234567890-=qwertyuiop[]\\asdfghjkl;'zxcvbnm,./ ";
static const uint16_t usS[] = u"~!@#$%^&*()_+QWERTYUIOP{}|ASDFGHJKL:\"ZXCVBNM<>? ";
static const uint16_t ru[] = u"ё1234567890-=йцукенгшщзхъ\\фывапролджэячсмитьбю. ";
static const uint16_t ruS[] = u"Ё!\"№;%:?*()_+ЙЦУКЕНГШЩЗХЪ/ФЫВАПРОЛДЖЭЯЧСМИТЬБЮ, ";

/* Set-1 scan codes 0x00-0x39 of a US keyboard → virtual key. */
static const uint8_t sc2vk[] = {
    0, 0x1B, '1', '2', '3', '4', '5', '6', '7', '8', '9', '0', 0xBD, 0xBB, 0x08, 0x09,
    'Q', 'W', 'E', 'R', 'T', 'Y', 'U', 'I', 'O', 'P', 0xDB, 0xDD, 0x0D, 0x11, 'A', 'S',
    'D', 'F', 'G', 'H', 'J', 'K', 'L', 0xBA, 0xDE, 0xC0, 0x10, 0xDC, 'Z', 'X', 'C', 'V',
    'B', 'N', 'M', 0xBC, 0xBE, 0xBF, 0x10, 0x6A, 0x12, 0x20, 0x14 };

static int russian(const void *hkl) { return ((uintptr_t)hkl & 0x3FF) == 0x19; }
static int key_index(uint32_t vk) { for (size_t i = 0; i < NKEYS; i++) if (vks[i] == vk) return (int)i; return -1; }
static int is_letter(uint16_t c) { return (c >= 'a' && c <= 'z') || (c >= 0x430 && c <= 0x44F) || c == 0x451; }

/* Символ клавиши: Shift — старший бит state[0x10] (или левого/правого), Caps Lock — младший бит state[0x14],
 * Caps меняет регистр только у букв (в русской раскладке и у ё х ъ ж э б ю). */
int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t *state, uint16_t *buf, int cch, uint32_t flags, void *hkl)
{
    (void)scan; (void)flags;
    if (!buf || cch < 1) return 0;
    int shift = state && ((state[0x10] | state[0xA0] | state[0xA1]) & 0x80), caps = state && (state[0x14] & 1);
    uint16_t c = 0;
    int i = key_index(vk);
    if (i >= 0) {
        const uint16_t *lo = russian(hkl) ? ru : us, *hi = russian(hkl) ? ruS : usS;
        if (caps && is_letter(lo[i])) shift = !shift;
        c = shift ? hi[i] : lo[i];
    } else if (vk >= 0x60 && vk <= 0x69) c = '0' + (vk - 0x60);               /* цифровой блок */
    else if (vk == 0x6E) c = russian(hkl) ? ',' : '.';                          /* VK_DECIMAL */
    else if (vk == 0x08 || vk == 0x09 || vk == 0x0D || vk == 0x1B) c = (uint16_t)vk;
    if (!c) { buf[0] = 0; return 0; }
    buf[0] = c;
    if (cch > 1) buf[1] = 0;
    return 1;
}

/* Раскладка потока — US (GetKeyboardLayout). 0 VK→скан-код, 1 скан-код→VK, 2 VK→символ, 3 скан-код→VK (лев./прав.). */
uint32_t MapVirtualKeyW(uint32_t code, uint32_t type)
{
    switch (type) {
    case 0:
        if (code == 0xA0) return 0x2A;
        if (code == 0xA1) return 0x36;
        if (code == 0xA2) return 0x1D;
        if (code == 0xA4) return 0x38;
        for (uint32_t s = 1; s < sizeof sc2vk; s++) if (code && sc2vk[s] == code) return s;
        return 0;
    case 1: case 3:
        if (code >= sizeof sc2vk) return 0;
        if (type == 3 && (code == 0x2A || code == 0x36 || code == 0x1D || code == 0x38))
            return code == 0x2A ? 0xA0 : code == 0x36 ? 0xA1 : code == 0x1D ? 0xA2 : 0xA4;
        return sc2vk[code];
    case 2: {
        int i = key_index(code);
        if (i >= 0) return is_letter(us[i]) ? usS[i] : us[i];
        return (code == 0x08 || code == 0x09 || code == 0x0D || code == 0x1B) ? code : 0;
    }
    }
    return 0;
}

/* Клавиша для символа: младший байт — VK, 0x100 — нужен Shift; -1 — такой клавиши нет. */
int16_t VkKeyScanExW(uint16_t ch, void *hkl)
{
    const uint16_t *lo = russian(hkl) ? ru : us, *hi = russian(hkl) ? ruS : usS;
    for (size_t i = 0; i < NKEYS; i++) {
        if (lo[i] == ch) return vks[i];
        if (hi[i] == ch) return (int16_t)(0x100 | vks[i]);
    }
    if (ch == 0x08 || ch == 0x09 || ch == 0x0D || ch == 0x1B) return (int16_t)ch;
    return -1;
}

void *GetKeyboardLayout(uint32_t thread) { (void)thread; return (void *)(uintptr_t)0x04090409; }

/* Окон нет: ни переднего окна, ни фокуса, ни каретки. */
void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { (void)hwnd; if (pid) *pid = 0; return 0; }
int GetGUIThreadInfo(uint32_t thread, void *info) { (void)thread; (void)info; return 0; }
int ClientToScreen(void *hwnd, POINT *pt) { (void)hwnd; (void)pt; return 0; }
intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, intptr_t wp, intptr_t lp, uint32_t fl, uint32_t ms, intptr_t *res)
{ (void)hwnd; (void)msg; (void)wp; (void)lp; (void)fl; (void)ms; if (res) *res = 0; return 0; }
int GetClassNameW(void *hwnd, uint16_t *buf, int n) { (void)hwnd; if (buf && n > 0) buf[0] = 0; return 0; }
int GetWindowTextW(void *hwnd, uint16_t *buf, int n) { (void)hwnd; if (buf && n > 0) buf[0] = 0; return 0; }
int GetWindowRect(void *hwnd, RECT *r) { (void)hwnd; if (r) *r = (RECT){0, 0, 0, 0}; return 0; }
int32_t GetWindowLongW(void *hwnd, int32_t index) { (void)hwnd; (void)index; return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { (void)a; (void)b; (void)attach; return 0; }
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }
int PostMessageW(void *hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 1; }
intptr_t SendMessageA(void *hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }
int ReleaseCapture(void) { return 1; }

/* Клавиши не нажаты. */
int16_t GetAsyncKeyState(int32_t vk) { (void)vk; return 0; }
int16_t GetKeyState(int32_t vk) { (void)vk; return 0; }

/* Хук ставится, но не срабатывает никогда; ввод «уходит» целиком. */
void *SetWindowsHookExW(int32_t id, void *proc, void *mod, uint32_t thread) { (void)id; (void)proc; (void)mod; (void)thread; return (void *)(uintptr_t)1; }
int UnhookWindowsHookEx(void *hook) { (void)hook; return 1; }
intptr_t CallNextHookEx(void *hook, int32_t code, intptr_t wp, intptr_t lp) { (void)hook; (void)code; (void)wp; (void)lp; return 0; }
uint32_t SendInput(uint32_t n, const void *inputs, int32_t size) { (void)inputs; (void)size; return n; }

/* Номер буфера обмена — сколько раз у CLIPBOARD сменился владелец: дисплей открывается при первом вызове,
 * события XFixes выбираются без ожидания. Без дисплея — 0. */
static Display *dpy;
static int opened, xfixes;
static uint32_t clip_seq;

uint32_t GetClipboardSequenceNumber(void)
{
    if (!opened) {
        int err;
        opened = 1;
        dpy = XOpenDisplay(NULL);
        if (dpy && XFixesQueryExtension(dpy, &xfixes, &err))
            XFixesSelectSelectionInput(dpy, DefaultRootWindow(dpy), XInternAtom(dpy, "CLIPBOARD", False),
                                       XFixesSetSelectionOwnerNotifyMask);
        else if (dpy) { XCloseDisplay(dpy); dpy = NULL; }
    }
    while (dpy && XPending(dpy)) {
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type == xfixes + XFixesSelectionNotify) clip_seq++;
    }
    return clip_seq;
}
