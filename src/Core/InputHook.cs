using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObviZo.Core;

/// <summary>
/// 全局键盘/鼠标低级钩子（WH_KEYBOARD_LL / WH_MOUSE_LL），装在自己的线程上并由该线程的消息循环驱动；
/// KeyPressed / MouseClicked 都在这条输入线程上触发，只数按下。
/// </summary>
public class InputHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const uint WM_QUIT = 0x0012;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_XBUTTONDOWN = 0x020B;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    // The delegates live in fields so the GC never collects a proc that native code still calls.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private nint _keyboardHook;
    private nint _mouseHook;
    private Thread? _thread;
    private uint _threadId;

    // Written from the UI thread (settings), read on the input thread.
    private volatile bool _listenKeyboard;
    private volatile bool _listenMouse;

    public bool ListenKeyboard { get => _listenKeyboard; set => _listenKeyboard = value; }
    public bool ListenMouse { get => _listenMouse; set => _listenMouse = value; }

    public event Action? KeyPressed;
    public event Action? MouseClicked;

    public InputHook()
    {
        _keyboardProc = KeyboardProc;
        _mouseProc = MouseProc;
    }

    /// <summary>
    /// Starts the input thread and waits until both hooks are installed; a failure on that thread
    /// is rethrown here.
    /// </summary>
    public void Start()
    {
        Exception? error = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                _threadId = GetCurrentThreadId();
                var hMod = GetModuleHandle(null);
                _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, hMod, 0);
                if (_keyboardHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, hMod, 0);
                if (_mouseHook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                error = ex;
                Unhook();
                ready.Set();
                return;
            }
            ready.Set();
            // Low-level hooks are called through this thread's message loop; WM_QUIT ends it.
            while (GetMessage(out _, 0, 0, 0) > 0) { }
            Unhook();
        })
        { IsBackground = true, Name = "InputHook" };
        thread.Start();
        ready.Wait();
        if (error != null) throw error;
        _thread = thread;
    }

    private nint KeyboardProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && _listenKeyboard && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            // A throwing subscriber must not unwind into native code.
            try { KeyPressed?.Invoke(); } catch { }
        }
        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    private nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && _listenMouse
            && (wParam == WM_LBUTTONDOWN || wParam == WM_RBUTTONDOWN
                || wParam == WM_MBUTTONDOWN || wParam == WM_XBUTTONDOWN))
        {
            try { MouseClicked?.Invoke(); } catch { }
        }
        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private void Unhook()
    {
        if (_keyboardHook != 0) { UnhookWindowsHookEx(_keyboardHook); _keyboardHook = 0; }
        if (_mouseHook != 0) { UnhookWindowsHookEx(_mouseHook); _mouseHook = 0; }
    }

    public void Dispose()
    {
        if (_thread == null) return;
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        // Waits briefly so no event fires after the services behind the handlers are disposed.
        _thread.Join(1000);
        _thread = null;
    }
}
