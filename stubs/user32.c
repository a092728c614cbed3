/* Stand-in for Windows' user32.dll under Mono, which has none. MainForm sends
   EM_SETCUEBANNER through SendMessage; here the message goes nowhere and 0 comes back. */
void *SendMessageW(void *hwnd, int msg, void *wparam, void *lparam) {
    return 0;
}
