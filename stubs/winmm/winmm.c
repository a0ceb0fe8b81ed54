/*
 * winmm.c: a stand-in for Windows' timer API (winmm.dll), for Linux only.
 * Built to libwinmm.dll.so, which DllImport("winmm.dll") loads from the app's folder.
 * Linux timers need no raised resolution, so both calls only report success.
 */
#define TIMERR_NOERROR 0u

__attribute__((visibility("default"))) unsigned int timeBeginPeriod(unsigned int uPeriod)
{
    (void) uPeriod;
    return TIMERR_NOERROR;
}

__attribute__((visibility("default"))) unsigned int timeEndPeriod(unsigned int uPeriod)
{
    (void) uPeriod;
    return TIMERR_NOERROR;
}
