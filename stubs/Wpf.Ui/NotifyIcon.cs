// Stand-in for the Wpf.Ui package (not served here): the tray icon (Wpf.Ui.Tray.Controls.NotifyIcon),
// put in the notification area through Shell_NotifyIcon.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wpf.Ui.Tray.Controls
{
    /// <summary>
    /// An icon in the notification area with a tooltip, a right-click menu and a double-click event.
    /// It registers itself when loaded and can be registered and removed by hand.
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly DependencyProperty TooltipTextProperty = DependencyProperty.Register(
            nameof(TooltipText), typeof(string), typeof(NotifyIcon),
            new PropertyMetadata(string.Empty, (d, _) => ((NotifyIcon)d).Update()));

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(ImageSource), typeof(NotifyIcon),
            new PropertyMetadata(null, (d, _) => ((NotifyIcon)d).Update()));

        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register(
            nameof(Menu), typeof(ContextMenu), typeof(NotifyIcon), new PropertyMetadata(null));

        public static readonly DependencyProperty MenuOnRightClickProperty = DependencyProperty.Register(
            nameof(MenuOnRightClick), typeof(bool), typeof(NotifyIcon), new PropertyMetadata(true));

        private const int WM_APP_TRAY = 0x8000 + 0x51;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
        private const int NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
        private static int _nextId = 1;

        private readonly int _id = _nextId++;
        private HwndSource _host;
        private IntPtr _hIcon;

        public NotifyIcon()
        {
            Loaded += (_, _) => { if (!IsRegistered) Register(); };
        }

        public event RoutedEventHandler LeftDoubleClick;

        public string TooltipText
        {
            get => (string)GetValue(TooltipTextProperty);
            set => SetValue(TooltipTextProperty, value);
        }

        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public ContextMenu Menu
        {
            get => (ContextMenu)GetValue(MenuProperty);
            set => SetValue(MenuProperty, value);
        }

        public bool MenuOnRightClick
        {
            get => (bool)GetValue(MenuOnRightClickProperty);
            set => SetValue(MenuOnRightClickProperty, value);
        }

        public bool IsRegistered { get; private set; }

        public void Register()
        {
            if (IsRegistered) return;
            if (_host == null)
            {
                var p = new HwndSourceParameters("NotifyIconHost") { Width = 0, Height = 0, WindowStyle = 0, ParentWindow = new IntPtr(-3) };
                _host = new HwndSource(p);
                _host.AddHook(WndProc);
            }
            var data = MakeData();
            IsRegistered = Shell_NotifyIcon(NIM_ADD, ref data);
        }

        public void Unregister()
        {
            if (IsRegistered)
            {
                var data = MakeData();
                Shell_NotifyIcon(NIM_DELETE, ref data);
                IsRegistered = false;
            }
            if (_hIcon != IntPtr.Zero)
            {
                DestroyIcon(_hIcon);
                _hIcon = IntPtr.Zero;
            }
            _host?.Dispose();
            _host = null;
        }

        private void Update()
        {
            if (!IsRegistered) return;
            var data = MakeData();
            Shell_NotifyIcon(NIM_MODIFY, ref data);
        }

        private NOTIFYICONDATA MakeData()
        {
            if (_hIcon != IntPtr.Zero)
            {
                DestroyIcon(_hIcon);
                _hIcon = IntPtr.Zero;
            }
            _hIcon = IconHandle(Icon as BitmapSource);
            string tip = TooltipText ?? string.Empty;
            return new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _host?.Handle ?? IntPtr.Zero,
                uID = _id,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_APP_TRAY,
                hIcon = _hIcon,
                szTip = tip.Length > 127 ? tip.Substring(0, 127) : tip
            };
        }

        /// <summary>
        /// Only a left double-click raises an event here, and a right-button release opens Menu at
        /// the mouse; all other tray mouse messages are ignored, whereas Wpf.Ui's NotifyIcon also
        /// raises events such as LeftClick and RightClick.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_APP_TRAY || wParam.ToInt32() != _id) return IntPtr.Zero;
            int mouse = lParam.ToInt32() & 0xFFFF;
            if (mouse == WM_LBUTTONDBLCLK)
            {
                LeftDoubleClick?.Invoke(this, new RoutedEventArgs());
                handled = true;
            }
            else if (mouse == WM_RBUTTONUP && MenuOnRightClick && Menu != null)
            {
                SetForegroundWindow(hwnd);
                Menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                Menu.IsOpen = true;
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>Makes a 32x32 icon handle from the image (32-bit colour plus an empty mask).</summary>
        private static IntPtr IconHandle(BitmapSource source)
        {
            if (source == null) return LoadIcon(IntPtr.Zero, new IntPtr(32512));
            const int size = 32;
            var scaled = new TransformedBitmap(source, new ScaleTransform(size / (double)source.PixelWidth, size / (double)source.PixelHeight));
            var bgra = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var pixels = new byte[w * h * 4];
            bgra.CopyPixels(pixels, w * 4, 0);
            IntPtr color = CreateBitmap(w, h, 1, 32, pixels);
            IntPtr mask = CreateBitmap(w, h, 1, 1, new byte[((w + 15) / 16) * 2 * h]);
            var info = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = color };
            IntPtr icon = CreateIconIndirect(ref info);
            DeleteObject(color);
            DeleteObject(mask);
            return icon;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref ICONINFO info);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr name);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateBitmap(int width, int height, int planes, int bitsPerPixel, byte[] bits);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);
    }
}
