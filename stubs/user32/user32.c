/* Stand-in for the two functions of Windows' user32.dll that CyreTo calls, built into
   libuser32.so so that Mono finds them. There is no Revit window to focus nor keyboard to
   send keys to: both only report success. */

int SetForegroundWindow(void *window)
{
    return 1;
}

int keybd_event(unsigned char virtualKey, unsigned char scanCode, int flags, int extraInfo)
{
    return 1;
}
