/* 替身 (stand-in): Windows 的 SetForegroundWindow（User32.dll）在 Mono 下不存在。
 * A plain stand-in for the Windows call, built into libUser32.so beside the exe and mapped in
 * by App.config's dllmap; it brings no window forward and answers whether a window was named. */
int SetForegroundWindow(void *hWnd)
{
    return hWnd != 0;
}
