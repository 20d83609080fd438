using System;
using System.Runtime.InteropServices;
using System.Threading;
using EltaRen.Core;

namespace EltaRen.Integration.Overlay
{
    /// <summary>
    /// Windows.Graphics.Capture of the game window (<see cref="OverlayController.GameWindow"/>) through
    /// the raw WinRT / Direct3D 11 interfaces: a free-threaded frame pool keeps the latest frame, and
    /// a subregion of it is copied to a CPU-readable texture as tightly packed BGRA.
    /// Unsupported (false / empty) when the overlay did not start or Windows lacks capture support.
    /// </summary>
    internal static class GtaWgcCapture
    {
        [StructLayout(LayoutKind.Sequential)] private struct SizeInt32 { public int Width, Height; }
        [StructLayout(LayoutKind.Sequential)] private struct TexDesc { public uint Width, Height, MipLevels, ArraySize; public int Format; public uint SampleCount, SampleQuality; public int Usage; public uint BindFlags, CpuAccessFlags, MiscFlags; }
        [StructLayout(LayoutKind.Sequential)] private struct Box { public uint Left, Top, Front, Right, Bottom, Back; }
        [StructLayout(LayoutKind.Sequential)] private struct Mapped { public IntPtr Data; public uint RowPitch, DepthPitch; }

        private delegate int NoArgs(IntPtr self);
        private delegate int OutPtr(IntPtr self, out IntPtr result);
        private delegate int PtrOutPtr(IntPtr self, IntPtr arg, out IntPtr result);
        private delegate int IidOutPtr(IntPtr self, ref Guid iid, out IntPtr result);
        private delegate int HwndIidOutPtr(IntPtr self, IntPtr hwnd, ref Guid iid, out IntPtr result);
        private delegate int OutSize(IntPtr self, out SizeInt32 size);
        private delegate int OutByte(IntPtr self, out byte value);
        private delegate int CreatePoolFn(IntPtr self, IntPtr device, int format, int buffers, SizeInt32 size, out IntPtr pool);
        private delegate int CreateTextureFn(IntPtr self, ref TexDesc desc, IntPtr initial, out IntPtr texture);
        private delegate void CopyRegionFn(IntPtr self, IntPtr dst, uint dstSub, uint x, uint y, uint z, IntPtr src, uint srcSub, ref Box box);
        private delegate int MapFn(IntPtr self, IntPtr resource, uint sub, int type, uint flags, out Mapped mapped);
        private delegate void UnmapFn(IntPtr self, IntPtr resource, uint sub);

        [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags, IntPtr levels, uint levelCount, uint sdkVersion, out IntPtr device, out int level, out IntPtr context);
        [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr device);
        [DllImport("combase.dll")] private static extern int RoInitialize(int type);
        [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
        [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string text, int length, out IntPtr hstring);
        [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr hstring);

        private static readonly Guid IID_SessionStatics = new Guid("2224A540-5974-49AA-B232-0882536F4CB5");
        private static readonly Guid IID_ItemInterop = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
        private static readonly Guid IID_Item = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        private static readonly Guid IID_PoolStatics2 = new Guid("589B103F-6BBC-5DF5-A991-02E28B3B66D5");
        private static readonly Guid IID_Direct3DDevice = new Guid("A37624AB-8D5F-4650-9D3E-9EAE3D9BC670");
        private static readonly Guid IID_DxgiDevice = new Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
        private static readonly Guid IID_DxgiAccess = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
        private static readonly Guid IID_Texture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
        private static readonly Guid IID_Closable = new Guid("30D5A829-7FA4-4026-83BB-D75BAE4EA99E");
        private const int BgraFormat = 87, StagingUsage = 3, CpuRead = 0x20000, MapRead = 1;

        private static readonly object _lock = new object();
        private static bool? _supported;
        private static IntPtr _device, _context, _rtDevice, _item, _pool, _session, _frame, _staging;
        private static int _frameTick, _contentW, _contentH, _stagingW, _stagingH;
        private static volatile int _lastUse;

        /// <summary>True within a second of the last capture call while a session runs (the overlay covers the rect then).</summary>
        internal static bool InUse => _session != IntPtr.Zero && Environment.TickCount - _lastUse < 1000;

        public static bool IsSupported()
        {
            if (OverlayController.GameWindow == IntPtr.Zero) return false;
            if (_supported == null)
            {
                try
                {
                    IntPtr statics = Factory("Windows.Graphics.Capture.GraphicsCaptureSession", IID_SessionStatics);
                    try { _supported = Vt<OutByte>(statics, 6)(statics, out byte ok) >= 0 && ok != 0; }
                    finally { Marshal.Release(statics); }
                }
                catch (Exception ex)
                {
                    Log.Warn("GtaWgcCapture: capture support probe failed — " + ex.Message);
                    _supported = false;
                }
                Log.Info("GtaWgcCapture: supported=" + _supported + ".");
            }
            return _supported.Value;
        }

        /// <summary>Starts the capture session once; true while it runs.</summary>
        public static bool EnsureStarted()
        {
            lock (_lock)
            {
                _lastUse = Environment.TickCount;
                if (_session != IntPtr.Zero) return true;
                if (!IsSupported()) return false;
                try
                {
                    Check(D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, 0x20, IntPtr.Zero, 0, 7, out _device, out _, out _context));
                    IntPtr dxgi = QueryInterface(_device, IID_DxgiDevice), inspectable = IntPtr.Zero;
                    try
                    {
                        Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out inspectable));
                        _rtDevice = QueryInterface(inspectable, IID_Direct3DDevice);
                    }
                    finally { Release(ref dxgi); Release(ref inspectable); }
                    IntPtr interop = Factory("Windows.Graphics.Capture.GraphicsCaptureItem", IID_ItemInterop);
                    try { Guid iid = IID_Item; Check(Vt<HwndIidOutPtr>(interop, 3)(interop, OverlayController.GameWindow, ref iid, out _item)); }
                    finally { Release(ref interop); }
                    Check(Vt<OutSize>(_item, 7)(_item, out SizeInt32 size));
                    IntPtr statics = Factory("Windows.Graphics.Capture.Direct3D11CaptureFramePool", IID_PoolStatics2);
                    try { Check(Vt<CreatePoolFn>(statics, 6)(statics, _rtDevice, BgraFormat, 2, size, out _pool)); }
                    finally { Release(ref statics); }
                    Check(Vt<PtrOutPtr>(_pool, 10)(_pool, _item, out _session));
                    Check(Vt<NoArgs>(_session, 6)(_session));
                    Log.Info("GtaWgcCapture: capturing the game window (" + size.Width + "x" + size.Height + ").");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("GtaWgcCapture: start failed — " + ex.Message);
                    StopLocked();
                    return false;
                }
            }
        }

        /// <summary>Width and height of the latest frame's content; (0, 0) before the first frame.</summary>
        public static (int, int) ContentSize
        {
            get
            {
                lock (_lock)
                {
                    _lastUse = Environment.TickCount;
                    try { Pump(); }
                    catch (Exception ex) { Log.Warn("GtaWgcCapture: frame read failed — " + ex.Message); }
                    return (_contentW, _contentH);
                }
            }
        }

        /// <summary>
        /// Copies a rect of a frame that arrives within <paramref name="timeoutMs"/> as tightly packed
        /// BGRA (clipped to the content). False when no frame came or the copy failed.
        /// </summary>
        public static bool TryGrabSubregion(int x, int y, int width, int height, int timeoutMs, out byte[] bgra, out int w, out int h)
        {
            bgra = null;
            w = h = 0;
            lock (_lock)
            {
                _lastUse = Environment.TickCount;
                if (_pool == IntPtr.Zero) return false;
                try
                {
                    int start = Environment.TickCount;
                    while (true)
                    {
                        Pump();
                        if (_frame != IntPtr.Zero && _frameTick - start >= 0) break;
                        if (Environment.TickCount - start >= timeoutMs) return false;
                        Thread.Sleep(2);
                    }
                    x = Math.Max(0, x);
                    y = Math.Max(0, y);
                    int cw = Math.Min(width, _contentW - x), ch = Math.Min(height, _contentH - y);
                    if (cw <= 0 || ch <= 0) return false;
                    IntPtr surface = IntPtr.Zero, access = IntPtr.Zero, texture = IntPtr.Zero;
                    try
                    {
                        Check(Vt<OutPtr>(_frame, 6)(_frame, out surface));
                        access = QueryInterface(surface, IID_DxgiAccess);
                        Guid iid = IID_Texture2D;
                        Check(Vt<IidOutPtr>(access, 3)(access, ref iid, out texture));
                        EnsureStaging(cw, ch);
                        var box = new Box { Left = (uint)x, Top = (uint)y, Right = (uint)(x + cw), Bottom = (uint)(y + ch), Back = 1 };
                        Vt<CopyRegionFn>(_context, 46)(_context, _staging, 0, 0, 0, 0, texture, 0, ref box);
                        Check(Vt<MapFn>(_context, 14)(_context, _staging, 0, MapRead, 0, out Mapped m));
                        try
                        {
                            var data = new byte[cw * ch * 4];
                            for (int row = 0; row < ch; row++) Marshal.Copy(m.Data + row * (int)m.RowPitch, data, row * cw * 4, cw * 4);
                            bgra = data;
                        }
                        finally { Vt<UnmapFn>(_context, 15)(_context, _staging, 0); }
                    }
                    finally { Release(ref texture); Release(ref access); Release(ref surface); }
                    w = cw;
                    h = ch;
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("GtaWgcCapture: grab failed — " + ex.Message);
                    return false;
                }
            }
        }

        public static void Stop()
        {
            lock (_lock) StopLocked();
        }

        private static void StopLocked()
        {
            Close(ref _frame);
            Close(ref _session);
            Close(ref _pool);
            Release(ref _item);
            Release(ref _staging);
            Release(ref _rtDevice);
            Release(ref _context);
            Release(ref _device);
            _contentW = _contentH = _stagingW = _stagingH = 0;
        }

        /// <summary>Drains the pool, keeping only the newest frame and its content size.</summary>
        private static void Pump()
        {
            if (_pool == IntPtr.Zero) return;
            while (Vt<OutPtr>(_pool, 7)(_pool, out IntPtr next) >= 0 && next != IntPtr.Zero)
            {
                Close(ref _frame);
                _frame = next;
                _frameTick = Environment.TickCount;
                if (Vt<OutSize>(next, 8)(next, out SizeInt32 cs) >= 0)
                {
                    _contentW = cs.Width;
                    _contentH = cs.Height;
                }
            }
        }

        private static void EnsureStaging(int width, int height)
        {
            if (_staging != IntPtr.Zero && _stagingW == width && _stagingH == height) return;
            Release(ref _staging);
            var desc = new TexDesc { Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = BgraFormat, SampleCount = 1, Usage = StagingUsage, CpuAccessFlags = CpuRead };
            Check(Vt<CreateTextureFn>(_device, 5)(_device, ref desc, IntPtr.Zero, out _staging));
            _stagingW = width;
            _stagingH = height;
        }

        private static IntPtr Factory(string runtimeClass, Guid iid)
        {
            RoInitialize(1);
            Check(WindowsCreateString(runtimeClass, runtimeClass.Length, out IntPtr name));
            try { Check(RoGetActivationFactory(name, ref iid, out IntPtr factory)); return factory; }
            finally { WindowsDeleteString(name); }
        }

        private static T Vt<T>(IntPtr obj, int slot) where T : class
        {
            IntPtr fn = Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(fn, typeof(T));
        }

        private static IntPtr QueryInterface(IntPtr obj, Guid iid)
        {
            Check(Marshal.QueryInterface(obj, ref iid, out IntPtr result));
            return result;
        }

        private static void Check(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        private static void Release(ref IntPtr obj)
        {
            if (obj != IntPtr.Zero) Marshal.Release(obj);
            obj = IntPtr.Zero;
        }

        /// <summary>Closes a WinRT object (IClosable) and releases it.</summary>
        private static void Close(ref IntPtr obj)
        {
            if (obj == IntPtr.Zero) return;
            Guid iid = IID_Closable;
            if (Marshal.QueryInterface(obj, ref iid, out IntPtr closable) >= 0)
            {
                Vt<NoArgs>(closable, 6)(closable);
                Marshal.Release(closable);
            }
            Release(ref obj);
        }
    }
}
