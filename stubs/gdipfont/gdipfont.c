/* Works around two ways in which libgdiplus (6.1, with pango >= 1.48 as on Debian 12) breaks a
   PrivateFontCollection; loaded with LD_PRELOAD.
   1. The collection gets a pango font map over an FcConfig of its own, and the font files are added
      to that FcConfig afterwards; pango has read the config's fonts already, so text drawn in such
      a font comes out as empty boxes. Before a context is made on a font map whose FcConfig gained
      application fonts, the map is told that its config changed.
   2. The collection's families are listed with FcFontList, whose order follows a hash that takes in
      the file name, and AddMemoryFont writes each font to a randomly named temporary file: the
      family indices change from run to run. A listing of such an FcConfig is put back in the order
      in which its fonts were added. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

typedef void PangoFontMap;
typedef void PangoContext;
typedef void FcConfig;
typedef void FcPattern;
typedef void FcObjectSet;
typedef struct { int nfont; int sfont; FcPattern **fonts; } FcFontSet;
enum { FcSetApplication = 1 };
enum { FcResultMatch = 0 };

extern unsigned long pango_fc_font_map_get_type(void);
extern FcConfig *pango_fc_font_map_get_config(PangoFontMap *map);
extern void pango_fc_font_map_config_changed(PangoFontMap *map);
extern FcFontSet *FcConfigGetFonts(FcConfig *config, int set);
extern int FcPatternGetString(const FcPattern *p, const char *object, int n, unsigned char **s);
extern int g_type_check_instance_is_a(void *instance, unsigned long type);
extern void *g_object_get_data(void *object, const char *key);
extern void g_object_set_data(void *object, const char *key, void *data);

PangoContext *pango_font_map_create_context(PangoFontMap *map)
{
	static PangoContext *(*real)(PangoFontMap *);
	if (!real)
		real = (PangoContext *(*)(PangoFontMap *))dlsym(RTLD_NEXT, "pango_font_map_create_context");
	if (map && g_type_check_instance_is_a(map, pango_fc_font_map_get_type())) {
		FcConfig *config = pango_fc_font_map_get_config(map);
		FcFontSet *app = config ? FcConfigGetFonts(config, FcSetApplication) : 0;
		intptr_t n = app ? app->nfont : 0;
		if (n != (intptr_t)g_object_get_data(map, "gdip-app-fonts")) {
			g_object_set_data(map, "gdip-app-fonts", (void *)n);
			pango_fc_font_map_config_changed(map);
		}
	}
	return real(map);
}

static int same_file(FcPattern *a, FcPattern *b)
{
	unsigned char *fa, *fb;
	return FcPatternGetString(a, "file", 0, &fa) == FcResultMatch
		&& FcPatternGetString(b, "file", 0, &fb) == FcResultMatch
		&& strcmp((char *)fa, (char *)fb) == 0;
}

FcFontSet *FcFontList(FcConfig *config, FcPattern *p, FcObjectSet *os)
{
	static FcFontSet *(*real)(FcConfig *, FcPattern *, FcObjectSet *);
	if (!real)
		real = (FcFontSet *(*)(FcConfig *, FcPattern *, FcObjectSet *))dlsym(RTLD_NEXT, "FcFontList");
	FcFontSet *list = real(config, p, os);
	FcFontSet *app = config ? FcConfigGetFonts(config, FcSetApplication) : 0;
	if (list && app) {
		int next = 0;
		for (int i = 0; i < app->nfont; i++) {
			for (int j = next; j < list->nfont; j++) {
				if (same_file(app->fonts[i], list->fonts[j])) {
					FcPattern *t = list->fonts[next];
					list->fonts[next] = list->fonts[j];
					list->fonts[j] = t;
					next++;
				}
			}
		}
	}
	return list;
}
