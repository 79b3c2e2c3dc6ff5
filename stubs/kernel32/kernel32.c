/*
 * Stand-in for the kernel32.dll functions the program calls (AllocConsole, AttachConsole,
 * SetDllDirectory), which only Windows has. The start script preloads it, so Mono finds them in
 * the process. The process keeps the terminal it was started from, and the start script puts
 * the ERP install folder on the library path, so each call has nothing left to do but succeed.
 */
int AllocConsole(void)
{
    return 1;
}

int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}

int SetDllDirectory(const char *directory)
{
    (void)directory;
    return 1;
}
