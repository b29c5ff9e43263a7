/*
 * Registers Alt+Q as a system-wide hotkey on the pet window's handle and runs a stored callback
 * when Windows posts WM_HOTKEY for it. Register hooks the window's message procedure once, then
 * registers the key. Unregister releases the key but leaves the hook and handle in place, so a
 * later Register only re-registers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ObviZo.UI;

/// <summary>
/// 全局快捷键（Alt+Q）。
/// 注册在宠物主窗口句柄上；收到 WM_HOTKEY 后触发回调。
/// </summary>
public static class GlobalHotkey
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;   // MOD_ALT
    private const uint VK_Q = 0x51;        // 'Q'
    private const int HOTKEY_ID = 0xC4A7;  // 任意 id，只要在本窗口注册内唯一

    private static nint _hwnd = nint.Zero;
    private static bool _hooked;
    private static bool _registered;
    private static Action? _onHotkey;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>在主窗口注册 Alt+Q。返回是否注册成功（热键被别的程序占用时为 false）。</summary>
    public static bool Register(System.Windows.Window window, Action onHotkey)
    {
        // The callback is replaced even when the key is already registered, so calling Register
        // again just swaps the handler.
        _onHotkey = onHotkey;
        if (_registered) return true;

        var helper = new WindowInteropHelper(window);
        _hwnd = helper.Handle;
        // The handle is zero until the window has a Win32 handle, so registering too early returns
        // false.
        if (_hwnd == nint.Zero) return false;

        if (!_hooked)
        {
            var src = HwndSource.FromHwnd(_hwnd);
            if (src == null) return false;
            src.AddHook(WndProc);
            _hooked = true;
        }

        // If this fails, the hook stays installed and _registered stays false, so a later call
        // retries only the registration.
        _registered = RegisterHotKey(_hwnd, HOTKEY_ID, MOD_ALT, VK_Q);
        return _registered;
    }

    public static void Unregister()
    {
        if (!_registered || _hwnd == nint.Zero) return;
        UnregisterHotKey(_hwnd, HOTKEY_ID);
        _registered = false;
    }

    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            _onHotkey?.Invoke();
            // Marking the message handled stops WPF from passing it on.
            handled = true;
        }
        return nint.Zero;
    }
}
