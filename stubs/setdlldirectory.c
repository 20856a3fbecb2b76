/* Stand-in for kernel32's SetDllDirectoryW, which Mono lacks (it answers kernel32.dll imports
   from its own process). Preloaded with LD_PRELOAD by the README's start commands; there is no
   DLL search path to change here, so it only reports success, as Windows does. */
int SetDllDirectoryW(const void *path)
{
    (void)path;
    return 1;
}
