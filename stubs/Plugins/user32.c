/* Stand-in for Windows' user32 library: the one function the program imports from it. There is no
   window system here, so bringing the program's window to the front succeeds with nothing to do. */
int SetForegroundWindow(void *window)
{
    return 1;
}
