/*
 * Stand-in for user32 (GetForegroundWindow, GetWindowThreadProcessId) and oleacc
 * (AccessibleObjectFromWindow) with the foreground application's IAccessible2 objects, for running
 * CaretContext's accessible-prefix mode under Mono on Linux. It reads the focused field from the
 * description file named by CARET_FIELD (see the README): `process` and `foreground` process ids,
 * `text`, `selection` as "start,end" or a caret offset (default: caret at the end) and
 * `protected`. The window's client object hands focus to the field object, which serves
 * IAccessibleText through IServiceProvider. Vtables follow the native IAccessible (dual),
 * IServiceProvider and IAccessibleText layouts up to the last slot CaretContext calls; BSTRs are
 * allocated as Mono frees them (g_free of the pointer less its 4-byte length prefix).
 * Build: gcc -shared -fPIC -o libuser32.so oleacc.c && cp libuser32.so liboleacc.so
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { uint16_t vt, r1, r2, r3; union { int32_t lVal; void *pdispVal; }; void *extra; } VARIANT;
enum { S_OK = 0, E_NOINTERFACE = (int32_t)0x80004002, E_NOTIMPL = (int32_t)0x80004001, E_INVALIDARG = (int32_t)0x80070057 };
enum { VT_I4 = 3, VT_DISPATCH = 9, STATE_FOCUSED = 0x4, STATE_PROTECTED = 0x20000000 };

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAccessible = {0x618736E0, 0x3C3D, 0x11CF, {0x81, 0x0C, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71}};
static const GUID IID_IServiceProvider = {0x6D5140C1, 0x7436, 0x11CE, {0x80, 0x34, 0x00, 0xAA, 0x00, 0x60, 0x09, 0xFA}};
static const GUID IID_IAccessibleText = {0x24FD2FFB, 0x3AAD, 0x4A08, {0x83, 0x35, 0xA3, 0xAD, 0x89, 0xC0, 0xFB, 0x4B}};

/* The described field: text as UTF-16, selection anchor and caret (active end). */
static struct { int loaded; uint32_t process, foreground; int isProtected; uint16_t text[8192]; int length, anchor, caret; } field;

static void Load(void) {
  const char *path = getenv("CARET_FIELD");
  FILE *file = path ? fopen(path, "r") : NULL;
  char line[8192];
  if (field.loaded || !file) return;
  field.loaded = 1; field.anchor = field.caret = -1;
  while (fgets(line, sizeof line, file)) {
    char *value = strchr(line, '=');
    if (!value) continue;
    *value++ = 0; value[strcspn(value, "\r\n")] = 0;
    if (!strcmp(line, "process")) field.process = (uint32_t)strtoul(value, NULL, 10);
    else if (!strcmp(line, "foreground")) field.foreground = (uint32_t)strtoul(value, NULL, 10);
    else if (!strcmp(line, "protected")) field.isProtected = atoi(value);
    else if (!strcmp(line, "selection")) { char *comma = strchr(value, ','); field.anchor = atoi(value); field.caret = comma ? atoi(comma + 1) : field.anchor; }
    else if (!strcmp(line, "text"))
      /* UTF-8 to UTF-16 for the Basic Multilingual Plane. */
      for (unsigned char *p = (unsigned char *)value; *p && field.length < 8192; p++) {
        uint16_t c = *p;
        if (c >= 0xE0 && p[1] && p[2]) { c = (uint16_t)((c & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F)); p += 2; }
        else if (c >= 0xC0 && p[1]) { c = (uint16_t)((c & 0x1F) << 6 | (p[1] & 0x3F)); p++; }
        field.text[field.length++] = c;
      }
  }
  fclose(file);
  if (!field.foreground) field.foreground = field.process;
  if (field.caret < 0) field.anchor = field.caret = field.length;
}

/* The one window handle handed out; the UI Automation stand-in knows it too. */
#define FOREGROUND_WINDOW ((void *)(intptr_t)0x10010)

void *GetForegroundWindow(void) { Load(); return field.loaded ? FOREGROUND_WINDOW : NULL; }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) {
  Load();
  if (!field.loaded || window != FOREGROUND_WINDOW) { *process = 0; return 0; }
  *process = field.foreground; return 1;
}

/* One COM object per accessible: the window's client object, or the focused field. */
typedef struct Accessible { const void *accessible, *services; int references, isField; } Accessible;
typedef struct { const void *vtable; int references; } Text;

static HRESULT NotImplemented(void) { return E_NOTIMPL; }
static int Same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }

static uint32_t AddRef(Accessible *self) { return (uint32_t)++self->references; }
static uint32_t Release(Accessible *self) { int left = --self->references; if (!left) free(self); return (uint32_t)left; }
static HRESULT QueryInterface(Accessible *self, const GUID *id, void **out) {
  if (Same(id, &IID_IUnknown) || Same(id, &IID_IDispatch) || Same(id, &IID_IAccessible)) *out = &self->accessible;
  else if (Same(id, &IID_IServiceProvider)) *out = &self->services;
  else { *out = NULL; return E_NOINTERFACE; }
  AddRef(self); return S_OK;
}
static Accessible *NewAccessible(int isField);

/* Both flags report on the object itself (child id 0): the focus, and on the field the protection. */
static HRESULT GetState(Accessible *self, VARIANT child, VARIANT *state) {
  if (child.vt != VT_I4 || child.lVal != 0) return E_INVALIDARG;
  state->vt = VT_I4; state->lVal = self->isField ? STATE_FOCUSED | (field.isProtected ? STATE_PROTECTED : 0) : 0;
  return S_OK;
}
static HRESULT GetFocus(Accessible *self, VARIANT *focus) {
  memset(focus, 0, sizeof *focus);
  if (self->isField) { focus->vt = VT_I4; focus->lVal = 0; }
  else { focus->vt = VT_DISPATCH; focus->pdispVal = &NewAccessible(1)->accessible; }
  return S_OK;
}
static const void *AccessibleTable[] = {
  QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
  NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
  GetState, NotImplemented, NotImplemented, NotImplemented, GetFocus};

/* IServiceProvider methods receive the interface pointer one slot into the object. */
static Accessible *Owner(void *services) { return (Accessible *)((char *)services - sizeof(void *)); }
static HRESULT ServicesQueryInterface(void *self, const GUID *id, void **out) { return QueryInterface(Owner(self), id, out); }
static uint32_t ServicesAddRef(void *self) { return AddRef(Owner(self)); }
static uint32_t ServicesRelease(void *self) { return Release(Owner(self)); }
static const void *TextTable[];
static HRESULT QueryService(void *self, const GUID *service, const GUID *id, void **out) {
  Text *text;
  if (!Owner(self)->isField || !Same(id, &IID_IAccessibleText)) { *out = NULL; return E_NOINTERFACE; }
  text = calloc(1, sizeof *text); text->vtable = TextTable; text->references = 1; *out = text;
  return S_OK;
}
static const void *ServicesTable[] = {ServicesQueryInterface, ServicesAddRef, ServicesRelease, QueryService};

static Accessible *NewAccessible(int isField) {
  Accessible *self = calloc(1, sizeof *self);
  self->accessible = AccessibleTable; self->services = ServicesTable; self->references = 1; self->isField = isField;
  return self;
}

static uint32_t TextAddRef(Text *self) { return (uint32_t)++self->references; }
static uint32_t TextRelease(Text *self) { int left = --self->references; if (!left) free(self); return (uint32_t)left; }
static HRESULT TextQueryInterface(Text *self, const GUID *id, void **out) {
  if (!Same(id, &IID_IUnknown) && !Same(id, &IID_IAccessibleText)) { *out = NULL; return E_NOINTERFACE; }
  *out = self; TextAddRef(self); return S_OK;
}
static HRESULT GetCaretOffset(Text *self, int32_t *offset) { *offset = field.caret; return S_OK; }
static HRESULT GetSelectionCount(Text *self, int32_t *count) { *count = field.anchor != field.caret; return S_OK; }
static HRESULT GetSelection(Text *self, int32_t index, int32_t *start, int32_t *end) {
  if (index != 0 || field.anchor == field.caret) return E_INVALIDARG;
  *start = field.anchor; *end = field.caret; return S_OK;
}
static HRESULT GetText(Text *self, int32_t start, int32_t end, uint16_t **text) {
  uint32_t bytes;
  char *block;
  if (start < 0 || end < start || end > field.length) { *text = NULL; return E_INVALIDARG; }
  bytes = (uint32_t)(end - start) * 2;
  block = malloc(4 + bytes + 2);
  memcpy(block, &bytes, 4); memcpy(block + 4, field.text + start, bytes); memset(block + 4 + bytes, 0, 2);
  *text = (uint16_t *)(block + 4);
  return S_OK;
}
static const void *TextTable[] = {
  TextQueryInterface, TextAddRef, TextRelease, NotImplemented, NotImplemented, GetCaretOffset,
  NotImplemented, GetSelectionCount, NotImplemented, GetSelection, GetText};

int32_t AccessibleObjectFromWindow(void *window, uint32_t id, const GUID *requested, void **out) {
  Accessible *root;
  HRESULT result;
  Load();
  if (!field.loaded || window != FOREGROUND_WINDOW || id != 0xFFFFFFFCu) { *out = NULL; return E_INVALIDARG; }
  root = NewAccessible(0);
  result = QueryInterface(root, requested, out);
  Release(root);
  return result;
}
