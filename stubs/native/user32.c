/* Stand-in for Windows' user32.dll: only mouse_event, which Controller Chords' cursor calls.
 * Each call is handed to the Unity stand-in (it registers its handler), which turns the flags
 * into mouse events at the pointer, as Windows would. */
typedef void (*mouse_handler)(unsigned int flags, int data);

static mouse_handler handler;

void set_mouse_event_handler(mouse_handler h) { handler = h; }

void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, int data, void *extra)
{
    (void)dx; (void)dy; (void)extra;
    if (handler) handler(flags, data);
}
