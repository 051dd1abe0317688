/*
 * Reads unaccelerated mouse movement from the WM_INPUT raw channel for the window behind an
 * HwndSource. The constructor registers the window for raw mouse input and then hooks WndProc into
 * the source. From then on, every WM_INPUT message adds its motion to the _dx/_dy pair. The caller
 * drains that pair once per frame with Consume, or drops it with Discard. ConfineToWindow and
 * ReleaseConfinement clip and free the system cursor on their own. Dispose undoes the setup in
 * reverse: it releases the clip, removes the hook, unregisters the device and frees the buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// Mouse unaccelerato per il mouselook, dal canale WM_INPUT di Windows.
    ///
    /// Perche': la posizione del cursore e' accelerata da "Enhance Pointer Precision",
    /// e in mouselook si girava in modo imprevedibile rispetto alla mano. WM_INPUT
    /// consegna i movimenti come li manda il driver, senza acceleratore.
    /// </summary>
    internal sealed class RawMouseInput : IDisposable
    {
        private const int WM_INPUT = 0x00FF;

        /// <summary>
        /// Asks GetRawInputData for the full RAWINPUT, header plus device data, rather than the
        /// header alone.
        /// </summary>
        private const int RID_INPUT = 0x10000003;
        private const int RIM_TYPEMOUSE = 0;
        private const ushort HID_USAGE_PAGE_GENERIC = 0x01;
        private const ushort HID_USAGE_GENERIC_MOUSE = 0x02;
        /// <summary>
        /// Bit of RAWMOUSE.usFlags; when it is clear, lLastX/lLastY are relative deltas.
        /// </summary>
        private const ushort MOUSE_MOVE_ABSOLUTE = 0x01;

        // RAWINPUT come esce da GetRawInputData: RAWINPUTHEADER(24) poi RAWMOUSE.
        // Il dispositivo dice sempre se il movimento e' assoluto (tavolette, macchine
        // virtuali, RDP) o relativo, e i due si gestiscono in modo diverso.
        private const int OffsetType = 0;
        /// <summary>
        /// usFlags opens RAWMOUSE right after the 24-byte header; the button union and raw buttons
        /// sit between it and lLastX.
        /// </summary>
        private const int OffsetMouseFlags = 24;     // RAWMOUSE.usFlags
        private const int OffsetLastX = 36;          // LONG lLastX
        private const int OffsetLastY = 40;          // LONG lLastY
        private const int HeaderSize = 24;
        // RAWINPUT del mouse piu' margine.
        private const int BufferSize = 64;

        private readonly IntPtr _hwnd;
        private readonly HwndSource _source;
        /// <summary>
        /// Unmanaged buffer, allocated once in the constructor, reused by every WM_INPUT and freed
        /// only in Dispose.
        /// </summary>
        private IntPtr _buffer;
        /// <summary>
        /// These three flags record what Dispose has to undo, so it never undoes a step that never
        /// happened.
        /// </summary>
        private bool _registered;
        private bool _hooked;
        private bool _clipped;

        // Per i relativi il driver manda gia' il delta. Per gli assoluti si deriva dalla
        // differenza con la posizione precedente.
        private int _lastAbsX, _lastAbsY;
        /// <summary>
        /// While this is false, an absolute sample only seeds the last position and adds no delta,
        /// so the first sample after a Discard causes no jump.
        /// </summary>
        private bool _hasAbsolute;

        /// <summary>
        /// Sum of all WM_INPUT motion since the last Consume; relative deltas of 3 and then -1 in
        /// one frame leave 2 here.
        /// </summary>
        private double _dx, _dy;

        public bool IsAvailable { get; private set; }

        public RawMouseInput(HwndSource source)
        {
            _source = source;
            _hwnd = source != null ? source.Handle : IntPtr.Zero;
            // With no handle nothing is allocated or hooked, IsAvailable stays false and Consume
            // keeps returning zero.
            if (_hwnd == IntPtr.Zero)
                return;

            try
            {
                // Allocated before registration, so a failed registration still leaves a buffer;
                // Dispose frees it because it checks _buffer rather than _registered.
                _buffer = Marshal.AllocHGlobal(BufferSize);

                RAWINPUTDEVICE[] devices =
                {
                    new RAWINPUTDEVICE
                    {
                        // Usage page 1 with usage 2 selects the generic desktop mouse.
                        UsagePage = HID_USAGE_PAGE_GENERIC,
                        Usage = HID_USAGE_GENERIC_MOUSE,
                        Flags = 0,
                        Target = _hwnd
                    }
                };
                _registered = RegisterRawInputDevices(devices, 1,
                    Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
                if (!_registered)
                {
                    Log.Warn("RawMouseInput: RegisterRawInputDevices fallita (err "
                        + Marshal.GetLastWin32Error() + "), si usa il fallback.");
                    return;
                }

                // The hook is added only after registration succeeds, so IsAvailable being true
                // means both steps are done.
                _source.AddHook(WndProc);
                _hooked = true;
                IsAvailable = true;
                Log.Info("RawMouseInput attivo.");
            }
            catch (Exception ex)
            {
                Log.Error("RawMouseInput: inizializzazione fallita", ex);
                IsAvailable = false;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            // Other messages pass straight through; handled is never set, so WM_INPUT also goes on
            // to default processing.
            if (msg != WM_INPUT)
                return IntPtr.Zero;
            try
            {
                // size goes in as the buffer capacity, and read comes back as the number of bytes
                // copied.
                uint size = (uint)BufferSize;
                uint read = GetRawInputData(lParam, RID_INPUT, _buffer, ref size,
                    (uint)HeaderSize);
                // uint.MaxValue is the error return; a result shorter than the header carries no
                // mouse data.
                if (read == uint.MaxValue || read < HeaderSize)
                    return IntPtr.Zero;
                // dwType sits at offset 0; anything that is not a mouse record is ignored.
                if (Marshal.ReadInt32(_buffer, OffsetType) != RIM_TYPEMOUSE)
                    return IntPtr.Zero;

                // Reading a signed Int16 and casting it back to ushort keeps the flag bits intact.
                ushort flags = (ushort)Marshal.ReadInt16(_buffer, OffsetMouseFlags);
                int x = Marshal.ReadInt32(_buffer, OffsetLastX);
                int y = Marshal.ReadInt32(_buffer, OffsetLastY);

                if ((flags & MOUSE_MOVE_ABSOLUTE) != 0)
                {
                    // Per i movimenti assoluti il delta e' la differenza fra due arrivi
                    // consecutivi.
                    if (_hasAbsolute)
                    {
                        // Absolute samples of 1000 and then 1030 add +30 to _dx.
                        _dx += x - _lastAbsX;
                        _dy += y - _lastAbsY;
                    }
                    _lastAbsX = x;
                    _lastAbsY = y;
                    _hasAbsolute = true;
                }
                else
                {
                    // Relative input: the driver's delta is added as it is, with no pointer
                    // acceleration.
                    _dx += x;
                    _dy += y;
                }
            }
            catch
            {
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Read-and-clear: it returns the total since the previous call, so it should be called
        /// once per frame.
        /// </summary>
        public void Consume(out double dx, out double dy)
        {
            dx = _dx;
            dy = _dy;
            _dx = 0;
            _dy = 0;
        }

        /// <summary>
        /// Unlike Consume, this also forgets the last absolute position.
        /// </summary>
        public void Discard()
        {
            _dx = 0;
            _dy = 0;
            _hasAbsolute = false;
        }

        public void ConfineToWindow(bool recenter)
        {
            if (_hwnd == IntPtr.Zero)
                return;
            try
            {
                RECT r;
                if (!GetWindowRect(_hwnd, out r))
                    return;
                // Entro di 4 px perche' al bordo della finestra si esce dalla vista.
                RECT inner = new RECT
                {
                    Left = r.Left + 4,
                    Top = r.Top + 4,
                    Right = Math.Max(r.Left + 8, r.Right - 4),
                    Bottom = Math.Max(r.Top + 8, r.Bottom - 4)
                };
                // Math.Max keeps Right at least Left+8, so even a tiny window leaves a clip 4 px
                // wide.
                ClipCursor(ref inner);
                _clipped = true;
                // A window from x 100 to 900 clips to 104..896, and the cursor is recentred at x
                // 500.
                if (recenter)
                    SetCursorPos((inner.Left + inner.Right) / 2, (inner.Top + inner.Bottom) / 2);
            }
            catch (Exception ex)
            {
                Log.Warn("RawMouseInput.ConfineToWindow: " + ex.Message);
            }
        }

        /// <summary>
        /// Only lifts a clip that this instance set.
        /// </summary>
        public void ReleaseConfinement()
        {
            if (!_clipped)
                return;
            try
            {
                // A null rectangle removes any cursor clip.
                ClipCursor(IntPtr.Zero);
            }
            catch
            {
            }
            _clipped = false;
        }

        /// <summary>
        /// The clip is released first, then the hook is removed before unregistering, and the
        /// buffer is freed last, after the hook is gone.
        /// </summary>
        public void Dispose()
        {
            ReleaseConfinement();

            if (_hooked && _source != null)
            {
                try
                {
                    _source.RemoveHook(WndProc);
                }
                catch
                {
                }
                _hooked = false;
            }

            if (_registered)
            {
                try
                {
                    RAWINPUTDEVICE[] remove =
                    {
                        new RAWINPUTDEVICE
                        {
                            UsagePage = HID_USAGE_PAGE_GENERIC,
                            Usage = HID_USAGE_GENERIC_MOUSE,
                            Flags = RIDEV_REMOVE,
                            Target = IntPtr.Zero
                        }
                    };
                    // With RIDEV_REMOVE the target is zero; any failure is swallowed so that
                    // Dispose always finishes.
                    RegisterRawInputDevices(remove, 1, Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
                }
                catch
                {
                }
                _registered = false;
            }

            if (_buffer != IntPtr.Zero)
            {
                try
                {
                    Marshal.FreeHGlobal(_buffer);
                }
                catch
                {
                }
                _buffer = IntPtr.Zero;
            }

            IsAvailable = false;
        }

        // ---------------------------------------------------------------- API

        private struct RAWINPUTDEVICE
        {
            /// <summary>
            /// The field order matches the Win32 RAWINPUTDEVICE, since structs default to
            /// sequential layout.
            /// </summary>
            public ushort UsagePage;
            public ushort Usage;
            public int Flags;
            public IntPtr Target;
        }

        /// <summary>
        /// Filled by GetWindowRect in screen coordinates, the same space that ClipCursor and
        /// SetCursorPos use.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // RIDEV_REMOVE: lascia il canale.
        private const int RIDEV_REMOVE = 0x00000001;

        /// <summary>
        /// SetLastError lets the constructor report the failure through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices,
            int numDevices, int size);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint command,
            IntPtr data, ref uint size, uint headerSize);

        /// <summary>
        /// The IntPtr overload makes it possible to pass null, which removes the clip.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ClipCursor(IntPtr rect);

        [DllImport("user32.dll")]
        private static extern bool ClipCursor(ref RECT rect);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);
    }
}
