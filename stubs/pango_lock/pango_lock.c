/*
 * Serializes the text calls of libgdiplus, for Mono on Linux; not a stand-in: it is preloaded
 * (LD_PRELOAD) into the window programs and the test host, which use System.Drawing from more than one thread.
 * libgdiplus 6.1 lays out and measures all text through the one PangoFontMap of its system font
 * collection, from whatever thread draws, and pango's font maps are not thread-safe: a window's thread
 * and a worker thread of the program measuring text at once corrupt the heap ("malloc(): invalid size",
 * "double free or corruption"). Each pango function that libgdiplus calls, and g_object_unref, by which
 * it frees its layouts and contexts, runs here under one lock and goes on to the real one.
 * Pango's font map also matches and sorts fonts in threads of its own, and such a thread, when it ends,
 * lets go of its share of the font map's pattern entry (g_atomic_rc_box_release_full); the last share
 * takes the entry out of the font map's table, which the drawing threads read at the same time: that
 * release runs under the lock too.
 * Every one of them takes at most six integer or pointer arguments, passed in registers, so one
 * form of wrapper forwards them all.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

typedef long (*fn6)(long, long, long, long, long, long);

/* the real function: libpangocairo's handle also reaches libpango, libpangoft2 and libgobject */
static fn6 real(const char *name)
{
	static void *lib;
	if (!lib)
		lib = dlopen("libpangocairo-1.0.so.0", RTLD_LAZY);
	return (fn6)dlsym(lib, name);
}

#define WRAP(name) \
long name(long a, long b, long c, long d, long e, long f) \
{ \
	static fn6 next; \
	long r; \
	pthread_mutex_lock(&lock); \
	if (!next) \
		next = real(#name); \
	r = next(a, b, c, d, e, f); \
	pthread_mutex_unlock(&lock); \
	return r; \
}

WRAP(g_atomic_rc_box_release_full)
WRAP(g_object_unref)
WRAP(pango_attr_fallback_new)
WRAP(pango_attr_list_insert)
WRAP(pango_attr_list_new)
WRAP(pango_attr_list_ref)
WRAP(pango_attr_list_unref)
WRAP(pango_attr_strikethrough_new)
WRAP(pango_attr_underline_new)
WRAP(pango_cairo_font_map_new_for_font_type)
WRAP(pango_cairo_layout_path)
WRAP(pango_cairo_show_layout)
WRAP(pango_cairo_update_context)
WRAP(pango_cairo_update_layout)
WRAP(pango_context_set_base_dir)
WRAP(pango_context_set_base_gravity)
WRAP(pango_context_set_gravity_hint)
WRAP(pango_fc_font_map_set_config)
WRAP(pango_font_description_free)
WRAP(pango_font_description_new)
WRAP(pango_font_description_set_family)
WRAP(pango_font_description_set_size)
WRAP(pango_font_description_set_style)
WRAP(pango_font_description_set_weight)
WRAP(pango_font_get_hb_font)
WRAP(pango_font_map_create_context)
WRAP(pango_font_map_load_font)
WRAP(pango_layout_context_changed)
WRAP(pango_layout_get_attributes)
WRAP(pango_layout_get_iter)
WRAP(pango_layout_get_pixel_extents)
WRAP(pango_layout_get_text)
WRAP(pango_layout_index_to_pos)
WRAP(pango_layout_iter_at_last_line)
WRAP(pango_layout_iter_free)
WRAP(pango_layout_iter_get_char_extents)
WRAP(pango_layout_iter_get_index)
WRAP(pango_layout_iter_get_line_readonly)
WRAP(pango_layout_iter_get_line_yrange)
WRAP(pango_layout_iter_next_char)
WRAP(pango_layout_iter_next_line)
WRAP(pango_layout_new)
WRAP(pango_layout_set_alignment)
WRAP(pango_layout_set_attributes)
WRAP(pango_layout_set_auto_dir)
WRAP(pango_layout_set_ellipsize)
WRAP(pango_layout_set_font_description)
WRAP(pango_layout_set_height)
WRAP(pango_layout_set_tabs)
WRAP(pango_layout_set_text)
WRAP(pango_layout_set_width)
WRAP(pango_layout_set_wrap)
WRAP(pango_tab_array_free)
WRAP(pango_tab_array_new)
WRAP(pango_tab_array_set_tab)
