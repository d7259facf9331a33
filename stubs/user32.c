/*
 * Stand-in for the Windows desktop (user32.dll, and kernel32.dll's GetModuleHandle) where
 * TorneLor-CBT.exe runs under Mono. The desktop is a host program and is not rebuilt: these are
 * the members Native declares, with plain answers so the kiosk's own code runs. No hook is
 * really installed, no key is held, there is no foreground window and no taskbar.
 */
#include <stdint.h>

typedef void *HANDLE;

HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, uint32_t thread) { return (HANDLE)1; }
int UnhookWindowsHookEx(HANDLE hook) { return 1; }
HANDLE CallNextHookEx(HANDLE hook, int code, HANDLE wparam, HANDLE lparam) { return 0; }
short GetAsyncKeyState(int key) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(HANDLE window) { return 0; }
int ShowWindow(HANDLE window, int show) { return 0; }
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *pid) { *pid = 0; return 0; }
HANDLE FindWindow(const void *cls, const void *name) { return 0; }
HANDLE GetModuleHandle(const char *name) { return (HANDLE)1; }
