// A stand-in for Windows: the user32.dll and kernel32.dll calls that src/Program.cs makes, with thread
// message queues, hotkeys, and a keyboard whose presses are lines of "modifiers key" read from the FIFO
// that HOTKEY_KEYBOARD names.
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <unistd.h>

#define WM_QUIT 0x0012
#define WM_HOTKEY 0x0312
#define MOD_NOREPEAT 0x4000

typedef struct { void *window; unsigned id; uintptr_t wparam; intptr_t lparam; unsigned time; int x, y; unsigned reserved; } Message;
typedef struct Queued { unsigned thread; Message message; struct Queued *next; } Queued;
typedef struct Hotkey { unsigned thread; int id; unsigned modifiers, key; struct Hotkey *next; } Hotkey;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static unsigned owners[256];
static int ownerCount;
static Queued *messages;
static Hotkey *hotkeys;

unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }

static int HasQueue(unsigned thread)
{
    for (int index = 0; index < ownerCount; index++) if (owners[index] == thread) return 1;
    return 0;
}

// Repeats are not modelled, so MOD_NOREPEAT plays no part in which press a hotkey takes.
static int Same(Hotkey *hotkey, unsigned modifiers, unsigned key) { return hotkey->key == key && (hotkey->modifiers | MOD_NOREPEAT) == (modifiers | MOD_NOREPEAT); }

// The caller holds the lock.
static void Post(unsigned thread, unsigned id, uintptr_t wparam, intptr_t lparam)
{
    Queued **link = &messages;
    while (*link) link = &(*link)->next;
    *link = calloc(1, sizeof(Queued));
    (*link)->thread = thread;
    (*link)->message = (Message){ .id = id, .wparam = wparam, .lparam = lparam };
    pthread_cond_broadcast(&posted);
}

// The caller holds the lock. A thread's first look at its messages gives it a queue, as on Windows.
static int Take(Message *message, unsigned min, unsigned max, int remove)
{
    unsigned thread = GetCurrentThreadId();
    if (!HasQueue(thread) && ownerCount < 256) owners[ownerCount++] = thread;
    for (Queued **link = &messages; *link; link = &(*link)->next)
    {
        Queued *item = *link;
        if (item->thread != thread || ((min || max) && (item->message.id < min || item->message.id > max))) continue;
        *message = item->message;
        if (remove) { *link = item->next; free(item); }
        return 1;
    }
    return 0;
}

int PeekMessage(Message *message, void *window, unsigned min, unsigned max, unsigned remove)
{
    pthread_mutex_lock(&lock);
    int found = Take(message, min, max, remove & 1);
    pthread_mutex_unlock(&lock);
    return found;
}

int GetMessage(Message *message, void *window, unsigned min, unsigned max)
{
    pthread_mutex_lock(&lock);
    while (!Take(message, min, max, 1)) pthread_cond_wait(&posted, &lock);
    pthread_mutex_unlock(&lock);
    return message->id != WM_QUIT;
}

int PostThreadMessage(unsigned thread, unsigned id, uintptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    int queued = HasQueue(thread);
    if (queued) Post(thread, id, wparam, lparam);
    pthread_mutex_unlock(&lock);
    return queued;
}

// With no window, a hotkey belongs to the calling thread, and its presses go to that thread's queue.
int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key)
{
    unsigned thread = GetCurrentThreadId();
    pthread_mutex_lock(&lock);
    Hotkey *taken = hotkeys;
    while (taken && !(taken->thread == thread && taken->id == id) && !Same(taken, modifiers, key)) taken = taken->next;
    if (!taken)
    {
        Hotkey *hotkey = malloc(sizeof(Hotkey));
        *hotkey = (Hotkey){ thread, id, modifiers, key, hotkeys };
        hotkeys = hotkey;
    }
    pthread_mutex_unlock(&lock);
    return !taken;
}

int UnregisterHotKey(void *window, int id)
{
    unsigned thread = GetCurrentThreadId();
    pthread_mutex_lock(&lock);
    Hotkey **link = &hotkeys;
    while (*link && !((*link)->thread == thread && (*link)->id == id)) link = &(*link)->next;
    Hotkey *hotkey = *link;
    if (hotkey) { *link = hotkey->next; free(hotkey); }
    pthread_mutex_unlock(&lock);
    return hotkey != NULL;
}

static void *Keyboard(void *path)
{
    // Opened for writing too, so the FIFO never reads as ended when a writer closes, and the next
    // writer's presses still arrive.
    FILE *file = fopen(path, "r+");
    char line[256];
    unsigned modifiers, key;
    while (file && fgets(line, sizeof line, file))
    {
        if (sscanf(line, "%u %u", &modifiers, &key) != 2) continue;
        pthread_mutex_lock(&lock);
        for (Hotkey *hotkey = hotkeys; hotkey; hotkey = hotkey->next)
            if (Same(hotkey, modifiers, key)) Post(hotkey->thread, WM_HOTKEY, (uintptr_t)hotkey->id, 0);
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

__attribute__((constructor)) static void Start(void)
{
    pthread_t thread;
    char *path = getenv("HOTKEY_KEYBOARD");
    if (path) pthread_create(&thread, NULL, Keyboard, path);
}
