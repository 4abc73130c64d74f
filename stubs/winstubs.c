/* Stand-in for the Windows pieces Lanrivo.dll calls that do not exist here (a stand-in, not the real thing):
 * kernel32 LoadLibrary/GetProcAddress/FreeLibrary/SetThreadLocale, oleaut32 VariantClear, and the ERP engine
 * XDll.dll's XInitFromNet, which hands out the invoke function that the host stand-in registered with
 * XSetInvoke. Calls between the managed host stand-in and Lanrivo.dll pass through the native functions below, so
 * that each side gets a native function pointer, as it does from the real ERP. Built for armhf as XDll.dll; Lanrivo.dll.config maps kernel32.dll and oleaut32.dll to it. */
#include <dlfcn.h>
#include <stdlib.h>
#include <stdint.h>
#include <stdio.h>

void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }
int SetThreadLocale(int locale) { return 1; }

/* VARIANT: vt in the first two bytes, value at offset 8 */
int VariantClear(void *v)
{
  uint16_t *vt = (uint16_t *)v;
  void *val = *(void **)((char *)v + 8);
  if (*vt == 8 && val)                       /* VT_BSTR: Mono's StringToBSTR mallocs 4 bytes before it */
    free((char *)val - 4);
  else if ((*vt == 9 || *vt == 13) && val)   /* VT_DISPATCH, VT_UNKNOWN: IUnknown::Release */
    ((unsigned (*)(void *))(*(void ***)val)[2])(val);
  *vt = 0;
  return 0;
}

/* the registration is kept in the process environment, so that another copy of this library finds it too */
typedef int (*invoke_fn)(int, int, int, int, int);
static invoke_fn registered(void)
{
  const char *p = getenv("LANRIVO_HOST_INVOKE");
  return p ? (invoke_fn)strtoul(p, 0, 16) : 0;
}
static int host_invoke(int prm0, int prm1, int prm2, int prm3, int prm4) { return registered()(prm0, prm1, prm2, prm3, prm4); }
void XSetInvoke(invoke_fn p)
{
  char hex[16];
  snprintf(hex, sizeof hex, "%lx", (unsigned long)p);
  setenv("LANRIVO_HOST_INVOKE", hex, 1);
}
void *XInitFromNet(int winhandle) { return registered() ? (void *)host_invoke : 0; }

/* the host stand-in calls NetControlFunc (4 arguments) and event callbacks (3 arguments) through these */
int XCall4(int (*fn)(int, int, int, int), int a, int b, int c, int d) { return fn(a, b, c, d); }
int XCall3(int (*fn)(int, int, int), int a, int b, int c) { return fn(a, b, c); }
