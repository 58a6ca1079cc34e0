/* Stand-in for the two user32 calls Splendid makes (RegisterWindowMessage, SendMessage), which
 * don't exist outside Windows. There are no windows here: SendMessage hands every message to one
 * handler that managed code sets with SetMessageHandler; with none set the message reaches no
 * window and 0 comes back. Mono maps User32.dll and user32.dll to this library (Splendid.dll.config). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*message_handler)(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam);

static message_handler handler;
static char *names[0x3FFF];
static unsigned name_count;

void SetMessageHandler(message_handler h)
{
    handler = h;
}

/* The same id for the same name every time, counting from 0xC000 as Windows does. */
uint32_t RegisterWindowMessage(const char *name)
{
    unsigned i;
    for (i = 0; i < name_count && strcmp(names[i], name) != 0; i++)
        ;
    if (i == name_count) {
        if (name_count == sizeof names / sizeof names[0])
            return 0; /* the table is full: Windows answers 0 too */
        names[name_count++] = strdup(name);
    }
    return 0xC000 + i;
}

intptr_t SendMessage(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    message_handler h = handler;
    return h ? h(hwnd, msg, wparam, lparam) : 0;
}
