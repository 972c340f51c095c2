/* Stands in for Windows' shcore.dll under Mono on Linux: every monitor reports the standard
   96 dpi. */
int GetDpiForMonitor(void *monitor, int type, unsigned *x, unsigned *y) { *x = *y = 96; return 0; }
