/* Stands in for Windows' winmm.dll under Mono on Linux: there is no Windows sound output, so
   sounds are skipped and reported as played. */
int PlaySoundW(const void *sound, void *module, unsigned flags) { return 1; }
