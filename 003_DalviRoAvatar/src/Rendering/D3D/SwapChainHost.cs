/*
 * Hosts a child Win32 window inside WPF so a Direct3D 11 swap chain can render into its handle.
 * BuildWindowCore creates it under the WPF parent and raises SurfaceReady; the WndProc override
 * then reports non-zero resizes, converts mouse moves and left clicks to WPF logical units, sets
 * or hides the cursor and suppresses background erasing. The window class is registered once at
 * type initialisation with a procedure forwarding to DefWindowProc; if that fails, the stock
 * "static" class is used.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>Finestra Win32 figlia che ospita la superficie del swap chain.</summary>
    internal sealed class SwapChainHost : HwndHost
    {
        public SwapChainHost()
        {
        }

        /// <summary>
        /// Mirror of WNDCLASSEX; sequential layout and Unicode strings match what RegisterClassEx
        /// expects, and cbSize must hold the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WndClassEx
        {
            public int cbSize;
            public int style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszClassName;
            public IntPtr hIconSm;
        }

        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipChildren = 0x02000000;
        private const int WsClipSiblings = 0x04000000;

        private const int CsOwnDc = 0x0020;

        private const int WmSize = 0x0005;
        private const int WmEraseBkgnd = 0x0014;
        private const int WmSetCursor = 0x0020;
        private const int WmMouseMove = 0x0200;
        private const int WmLButtonDown = 0x0201;
        private const int HtClient = 1;
        private const int IdcArrow = 32512;

        // Classe registrata con un WndProc proprio; se la registrazione fallisce si ripiega su "static".
        private static readonly IntPtr ClassAtom = RegisterClass();

        private delegate IntPtr WndProcDelegate(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Freccia di sistema impostata su WM_SETCURSOR quando il cursore non e' nascosto.
        private static readonly IntPtr Arrow = LoadCursor(IntPtr.Zero, IdcArrow);
        /// <summary>
        /// Holds the registered delegate, since a function pointer does not keep its delegate
        /// alive. It has no initializer: static initializers run in textual order, so one here
        /// would run after RegisterClass and overwrite the stored delegate.
        /// </summary>
        private static WndProcDelegate? _keepAlive;

        /// <summary>
        /// SetLastError lets BuildWindowCore read the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassEx(ref WndClassEx wc);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName,
            int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance,
            IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorName);

        [DllImport("user32.dll")]
        private static extern IntPtr SetCursor(IntPtr cursor);

        /// <summary>Comunica l'handle della finestra host e la sua area utile, in pixel fisici.</summary>
        public event Action<IntPtr, int, int>? SurfaceReady;

        /// <summary>
        /// Zero before creation, after destruction, or when creation failed.
        /// </summary>
        public IntPtr Surface => _hwnd;

        private IntPtr _hwnd;

        /// <summary>
        /// Mouse events carry WPF logical coordinates; SurfaceResized carries physical client
        /// pixels.
        /// </summary>
        public event Action<double, double>? MouseClicked;
        public event Action<double, double>? MouseMoved;
        public event Action<int, int>? SurfaceResized;

        /// <summary>
        /// Read on each WM_SETCURSOR, so a change shows once the mouse next moves over the surface.
        /// </summary>
        public bool HideCursor { get; set; }

        /// <summary>
        /// Last non-zero size from WM_SIZE, zero until the first one; used to scale mouse
        /// coordinates.
        /// </summary>
        private int _clientW;
        private int _clientH;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            // Rounded up and at least 1, so an ActualWidth of 0 before layout still gives a
            // 1-pixel window.
            int w = Math.Max(1, (int)Math.Ceiling(ActualWidth));
            int h = Math.Max(1, (int)Math.Ceiling(ActualHeight));
            // The registered name must match lpszClassName in RegisterClass; a zero atom selects
            // the built-in "static" class.
            _hwnd = CreateWindowEx(0, ClassAtom == IntPtr.Zero ? "static" : "RaldaLiaAvatarSurface", "",
                WsChild | WsVisible | WsClipChildren | WsClipSiblings, 0, 0, w, h,
                hwndParent.Handle, IntPtr.Zero, Marshal.GetHINSTANCE(typeof(SwapChainHost).Module), IntPtr.Zero);
            // A failed creation is logged and a zero handle returned; SurfaceReady fires only for
            // a real window.
            if (_hwnd == IntPtr.Zero)
                Log.Warn("D3D11: creazione della finestra di superficie fallita, errore " + Marshal.GetLastWin32Error());
            else
                SurfaceReady?.Invoke(_hwnd, w, h);
            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (hwnd.Handle != IntPtr.Zero) DestroyWindow(hwnd.Handle);
            // Surface then reports zero once the window is gone.
            _hwnd = IntPtr.Zero;
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WmSize:
                    {
                        // Width is the low word of lParam, height the high word; zero sizes, as
                        // when minimized, are ignored so the last real size stays.
                        int w = (int)((long)lParam & 0xFFFF);
                        int h = (int)(((long)lParam >> 16) & 0xFFFF);
                        if (w > 0 && h > 0)
                        {
                            _clientW = w;
                            _clientH = h;
                            SurfaceResized?.Invoke(w, h);
                        }
                        break;
                    }
                case WmLButtonDown:
                case WmMouseMove:
                    ClientToLogical(lParam, out double x, out double y);
                    var target = msg == WmLButtonDown ? MouseClicked : MouseMoved;
                    // Handler exceptions are logged and swallowed so they do not escape the window
                    // procedure.
                    if (target != null) { try { target(x, y); } catch (Exception ex) { Log.Warn("D3D11: input sulla superficie: " + ex.Message); } }
                    handled = true;
                    return IntPtr.Zero;
                case WmSetCursor:
                    // The low word is the hit-test code; only the client area is handled. A zero
                    // cursor handle hides the cursor, and returning 1 stops processing that would
                    // reset it.
                    if (((int)(long)lParam & 0xFFFF) == HtClient)
                    {
                        SetCursor(HideCursor ? IntPtr.Zero : Arrow);
                        handled = true;
                        return new IntPtr(1);
                    }
                    break;
                case WmEraseBkgnd:
                    // Nonzero marks the background as erased, so nothing is painted over the
                    // rendered output.
                    handled = true;
                    return new IntPtr(1);
            }
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        /// <summary>
        /// Scales physical pixels by ActualWidth over the client width: with ActualWidth 800 and a
        /// 1000-pixel client, sx is 0.8 and pixel 500 maps to 400.
        /// </summary>
        private void ClientToLogical(IntPtr lParam, out double x, out double y)
        {
            int l = (int)(long)lParam;
            // The packed coordinates are signed 16-bit values; casting through short keeps
            // negative ones negative.
            int px = (short)(l & 0xFFFF);
            int py = (short)((l >> 16) & 0xFFFF);
            // Scale is 1 before the first WM_SIZE, and also when the ratio is non-positive, NaN or
            // infinite.
            double sx = _clientW > 0 ? ActualWidth / _clientW : 1.0;
            double sy = _clientH > 0 ? ActualHeight / _clientH : 1.0;
            if (sx <= 0 || double.IsNaN(sx) || double.IsInfinity(sx)) sx = 1.0;
            if (sy <= 0 || double.IsNaN(sy) || double.IsInfinity(sy)) sy = 1.0;
            x = px * sx;
            y = py * sy;
        }

        // Registra la classe della superficie con DefWindowProc come procedura; il delegato resta vivo in _keepAlive.
        private static IntPtr RegisterClass()
        {
            try
            {
                // Stored before its pointer is taken, so the class never calls a collected
                // delegate.
                _keepAlive = DefWindowProcManaged;
                var cls = new WndClassEx
                {
                    cbSize = Marshal.SizeOf(typeof(WndClassEx)),
                    style = CsOwnDc,
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_keepAlive),
                    hInstance = Marshal.GetHINSTANCE(typeof(SwapChainHost).Module),
                    hbrBackground = IntPtr.Zero,
                    lpszClassName = "RaldaLiaAvatarSurface"
                };
                ushort atom = RegisterClassEx(ref cls);
                // A zero atom or an exception returns zero, sending BuildWindowCore to "static".
                if (atom == 0)
                {
                    Log.Warn("D3D11: registrazione della classe fallita, si usa \"static\"");
                    return IntPtr.Zero;
                }
                return new IntPtr(atom);
            }
            catch (Exception ex)
            {
                Log.Warn("D3D11: registrazione della classe fallita (" + ex.Message + "), si usa \"static\"");
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only forwards to DefWindowProc; the host's WndProc override handles the messages it
        /// needs.
        /// </summary>
        private static IntPtr DefWindowProcManaged(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
            => DefWindowProc(hWnd, msg, wParam, lParam);
    }
}
