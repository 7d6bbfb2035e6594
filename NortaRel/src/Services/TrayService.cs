using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// The notification-area icon (Shell_NotifyIcon) that keeps the program reachable while its main
/// window is hidden: a click shows the window again, a right-click opens its menu (Open, Exit).
/// Before the process exits for an update the icon is removed (NIM_DELETE), and put back (NIM_ADD)
/// if the exit is aborted.
/// </summary>
internal sealed class TrayService : IDisposable
{
    private const int WM_APP_TRAY = 0x8000 + 1;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4;
    private const int IDI_APPLICATION = 32512;

    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private readonly Window _owner;
    private HwndSource? _source;
    private IntPtr _icon;
    private bool _ownsIcon;
    private bool _added;

    public TrayService(Window owner)
    {
        _owner = owner;
    }

    /// <summary>Raised when Exit is chosen in the icon's menu: the owner closes for real.</summary>
    public event Action? ExitRequested;

    /// <summary>Creates the message window and adds the icon; throws when the shell refuses it.</summary>
    public void Initialize()
    {
        if (_source != null) return;
        var parameters = new HwndSourceParameters("NortaRelTray")
        {
            // A message-only window: it receives the icon's callbacks and is never shown.
            ParentWindow = new IntPtr(-3),
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
        LoadIcon();
        if (!AddIcon())
            throw new InvalidOperationException("Shell_NotifyIcon NIM_ADD failed");
    }

    /// <summary>Shows, restores and activates the main window.</summary>
    public void ShowWindow()
    {
        _owner.Show();
        if (_owner.WindowState == WindowState.Minimized)
            _owner.WindowState = WindowState.Normal;
        _owner.Activate();
    }

    /// <summary>Removes the icon before the process exits, so no dead icon stays behind.</summary>
    public bool RemoveIconForProcessExit() => RemoveIcon();

    /// <summary>Puts the icon back after an exit (update) that did not happen.</summary>
    public bool RestoreIconAfterAbortedExit() => _added || AddIcon();

    public void Dispose()
    {
        RemoveIcon();
        if (_source != null)
        {
            _source.RemoveHook(WndProc);
            _source.Dispose();
            _source = null;
        }
        if (_ownsIcon && _icon != IntPtr.Zero)
            DestroyIcon(_icon);
        _icon = IntPtr.Zero;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_APP_TRAY)
        {
            int mouse = unchecked((int)lParam.ToInt64()) & 0xFFFF;
            if (mouse is WM_LBUTTONUP or WM_LBUTTONDBLCLK)
                SafeRun.Safe(ShowWindow);
            else if (mouse == WM_RBUTTONUP)
                SafeRun.Safe(ShowMenu);
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>The icon's menu at the mouse, in the current language.</summary>
    private void ShowMenu()
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        menu.Items.Add(DarkMenu.Item(Strings.Get("TrayOpen"), false, (_, _) => SafeRun.Safe(ShowWindow)));
        menu.Items.Add(DarkMenu.Divider());
        menu.Items.Add(DarkMenu.Item(Strings.Get("TrayExit"), false, (_, _) => ExitRequested?.Invoke()));
        menu.IsOpen = true;
        // The menu's own window takes the foreground, so a click elsewhere closes it.
        if (PresentationSource.FromVisual(menu) is HwndSource popup)
            SetForegroundWindow(popup.Handle);
    }

    private void LoadIcon()
    {
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe) && ExtractIconEx(exe, 0, IntPtr.Zero, out var small, 1) > 0 && small != IntPtr.Zero)
        {
            _icon = small;
            _ownsIcon = true;
            return;
        }
        _icon = LoadIconW(IntPtr.Zero, new IntPtr(IDI_APPLICATION));
        _ownsIcon = false;
    }

    private bool AddIcon()
    {
        if (_source == null) return false;
        var data = NewData();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        data.uCallbackMessage = WM_APP_TRAY;
        data.hIcon = _icon;
        data.szTip = "NortaRel";
        _added = Shell_NotifyIcon(NIM_ADD, ref data);
        if (!_added) LogHelper.Write(_logFile, "Tray NIM_ADD failed");
        return _added;
    }

    private bool RemoveIcon()
    {
        if (!_added || _source == null) return true;
        var data = NewData();
        bool removed = Shell_NotifyIcon(NIM_DELETE, ref data);
        if (removed) _added = false;
        return removed;
    }

    private NOTIFYICONDATA NewData() => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _source!.Handle,
        uID = 1,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public uint uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr phiconLarge, out IntPtr phiconSmall, uint nIcons);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern IntPtr LoadIconW(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
