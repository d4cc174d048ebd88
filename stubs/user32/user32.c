/* Stand-in for Windows' user32.dll: the two calls with which the preview window hands a drag to the
   window manager. None takes it here, so both answer as Windows does when it has nothing to do. */
int SendMessage(void *hwnd, int msg, int wparam, int lparam)
{
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}
