/* Native stand-in for the kernel32/user32 calls of the plug-in and of the host CAD program's message loop, on
   Linux: registered window procedures and one thread-safe queue of posted messages, which DispatchMessageW
   hands to their window's procedure on the calling thread. */
#include <pthread.h>
#include <stdint.h>
#include <time.h>

typedef intptr_t (*WNDPROC)(void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam);
typedef struct { unsigned style; WNDPROC proc; } WNDCLASSW; /* the fields read here */
typedef struct { void *hWnd; unsigned msg; uintptr_t wParam; intptr_t lParam; unsigned time; int x, y; } MSG;

#define SLOTS 64
#define QUEUE 1024
static WNDPROC classes[SLOTS], windows[SLOTS]; /* at atom - 1 and at window handle - 1 */
static MSG queue[QUEUE];
static unsigned head, count, nextMessage = 0xC000;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void Sleep(unsigned ms)
{
    struct timespec t = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&t, 0);
}

static uintptr_t take(WNDPROC *table, WNDPROC proc) /* the handle of a free slot, or 0 */
{
    pthread_mutex_lock(&lock);
    uintptr_t i = 0;
    while (i < SLOTS && table[i]) i++;
    if (i < SLOTS) table[i] = proc;
    pthread_mutex_unlock(&lock);
    return i < SLOTS ? i + 1 : 0;
}

static int release(WNDPROC *table, void *id)
{
    uintptr_t i = (uintptr_t)id - 1;
    pthread_mutex_lock(&lock);
    int ok = i < SLOTS && table[i];
    if (ok) table[i] = 0;
    pthread_mutex_unlock(&lock);
    return ok;
}

static WNDPROC get(WNDPROC *table, void *id)
{
    uintptr_t i = (uintptr_t)id - 1;
    pthread_mutex_lock(&lock);
    WNDPROC proc = i < SLOTS ? table[i] : 0;
    pthread_mutex_unlock(&lock);
    return proc;
}

unsigned RegisterWindowMessageW(const uint16_t *name) { return __sync_fetch_and_add(&nextMessage, 1); }
uint16_t RegisterClassW(const WNDCLASSW *wc) { return take(classes, wc->proc); }
int UnregisterClassW(void *atom, void *inst) { return release(classes, atom); }

void *CreateWindowExW(unsigned exStyle, void *atom, const uint16_t *title, unsigned style, int x, int y, int w, int h,
                      void *parent, void *menu, void *inst, void *param)
{
    WNDPROC proc = get(classes, atom);
    return proc ? (void *)take(windows, proc) : 0;
}

int DestroyWindow(void *hWnd) { return release(windows, hWnd); }
intptr_t DefWindowProcW(void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam) { return 0; }

int PostMessageW(void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    int ok = get(windows, hWnd) != 0;
    pthread_mutex_lock(&lock);
    ok = ok && count < QUEUE;
    if (ok) queue[(head + count++) % QUEUE] = (MSG){ hWnd, msg, wParam, lParam };
    pthread_mutex_unlock(&lock);
    return ok;
}

int PeekMessageW(MSG *m, void *hWnd, unsigned min, unsigned max, unsigned remove)
{
    pthread_mutex_lock(&lock);
    int found = count > 0;
    if (found) *m = queue[head];
    if (found && (remove & 1)) head = (head + 1) % QUEUE, count--;
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t DispatchMessageW(const MSG *m)
{
    WNDPROC proc = get(windows, m->hWnd);
    return proc ? proc(m->hWnd, m->msg, m->wParam, m->lParam) : 0;
}
