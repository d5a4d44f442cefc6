/* Stand-in for Windows' user32.dll: only SetProcessDPIAware, which Program.Start calls before
   the first window opens. There is no DPI scaling to switch off here, so it only reports success. */

int SetProcessDPIAware(void)
{
    return 1;
}
