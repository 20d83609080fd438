using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Data;
using EltaRen.Integration.Overlay;
using EltaRen.UI.Html;
using Rage;
using Rage.Native;

namespace EltaRen.Integration
{
    /// <summary>
    /// Two-phase native-ped-headshot pipeline:
    ///
    ///   REGISTRATION (synchronous, lightweight)
    ///     The caller hands over a spawned <see cref="Rage.Ped"/>. We allocate
    ///     ONE <c>PedheadshotId</c> slot per unique persona name and queue it
    ///     for the background worker.
    ///
    ///   ASYNC PIPELINE (background GameFiber)
    ///     1. Poll <c>IS_PEDHEADSHOT_READY</c> every 150 ms, up to 60 polls.
    ///     2. On ready: <c>GET_PEDHEADSHOT_TXD_STRING</c> → the TXD name.
    ///     3. Start GTA WGC capture.
    ///     4. Drive <c>DRAW_RECT</c> + <c>DRAW_SPRITE</c> at a fixed 48x48
    ///        rect near the bottom centre of the screen for a few frames.
    ///     5. Grab that screen region via WGC, reject an essentially black
    ///        capture, encode it to PNG and pass it to
    ///        <see cref="PedHeadshotImageHost.PublishPng"/>.
    ///     6. Release the engine slot and raise a records refresh.
    /// </summary>
    internal static class PedHeadshotProvider
    {
        /// <summary>
        /// Entry fields are written by the worker fiber after the entry is published in _byName,
        /// and Register reads them.
        /// </summary>
        private sealed class Entry
        {
            public string FullName;
            public int Handle;
            public string TxdName;
            public bool Bake_Ready;     // IS_PEDHEADSHOT_READY
            public bool Png_Ready;      // PNG successfully extracted + published
            public DateTime RegisteredAt;
        }

        /// <summary>
        /// OrdinalIgnoreCase makes names that differ only in letter case share one entry and one
        /// engine slot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> _byName
            = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentQueue<string> _queue
            = new ConcurrentQueue<string>();

        // Engine bake polling.
        private const int BakePollIntervalMs = 150;
        private const int BakeMaxPolls = 60;       // 60 * 150 ms = 9 s timeout

        private static GameFiber _worker;
        private static volatile bool _running;

        // Capture rect size (screen pixels at 1920x1080) and draw/grab attempts.
        private const int    CaptureWidth           = 48;
        private const int    CaptureHeight          = 48;
        private const int    DrawFramesPerCapture   = 3;
        private const int    CapturePollAttempts    = 30;

        // Normalised screen centre of the capture rect.
        private const float TargetNormCenterX = 0.5f;
        private const float TargetNormCenterY = 0.96f;

        private const float MugshotGamma = 1.7f;

        public static void Start()
        {
            // A second Start while running does nothing, so only one worker fiber polls the queue.
            if (_running) return;
            _running = true;
            _worker  = GameFiber.StartNew(WorkerLoop, "EltaRen.PedHeadshotProvider");
            Log.Info("PedHeadshotProvider: started.");
        }

        public static void Stop()
        {
            // The worker sees _running false at its next check and exits. Every tracked slot is
            // then released and the table cleared.
            _running = false;
            _worker  = null;
            foreach (var e in _byName.Values)
            {
                try { UnregisterNative(e.Handle); } catch { }
            }
            _byName.Clear();
            Log.Info("PedHeadshotProvider: stopped.");
        }

        /// <summary>
        /// Caller hands us a spawned ped. We queue a headshot registration so
        /// the engine + our PNG-extraction pipeline both run in the background.
        /// Returns the TXD name when the PNG is already cached, otherwise null.
        /// Caller falls through to procedural.
        /// </summary>
        public static string Register(Ped ped)
        {
            // Without WGC support no engine slot is taken at all, and the caller uses the
            // procedural image.
            if (!GtaWgcCapture.IsSupported()) return null;
            if (ped == null)
            {
                Log.Info("PedHeadshotProvider.Register: null ped — skipped.");
                return null;
            }
            try { if (!ped.Exists()) { Log.Info("PedHeadshotProvider.Register: ped no longer exists — skipped."); return null; } }
            catch { return null; }

            string fullName = null;
            try
            {
                var persona = Functions.GetPersonaForPed(ped);
                if (persona != null) fullName = persona.FullName;
            }
            catch (Exception ex)
            {
                Log.Info("PedHeadshotProvider.Register: persona lookup threw — " + ex.Message);
                return null;
            }

            if (string.IsNullOrWhiteSpace(fullName))
            {
                Log.Info("PedHeadshotProvider.Register: persona had no FullName — skipped.");
                return null;
            }

            if (_byName.TryGetValue(fullName, out var existing))
            {
                Log.Info(string.Format(
                    "PedHeadshotProvider.Register: '{0}' already tracked (Png_Ready={1}, Bake_Ready={2}, handle={3}).",
                    fullName, existing.Png_Ready, existing.Bake_Ready, existing.Handle));
                // A name that is already tracked is never queued again. Callers get the TXD name
                // only once its PNG is published; while the bake is pending they get null.
                return existing.Png_Ready ? existing.TxdName : null;
            }

            // Frees a slot before asking the engine for one, so at most MaxRegistrations entries
            // are tracked when the new one is added.
            EvictIfFull();

            int handle = TryRegisterNative(ped);
            if (handle == 0)
            {
                // First attempt returned 0 — force an eviction and retry once.
                if (EvictOldest())
                {
                    handle = TryRegisterNative(ped);
                    if (handle != 0)
                        Log.Info(string.Format(
                            "PedHeadshotProvider.Register: '{0}' recovered after evicting oldest entry — got handle {1}.",
                            fullName, handle));
                }

                if (handle == 0)
                {
                    Log.Warn(string.Format(
                        "PedHeadshotProvider.Register: REGISTER_PEDHEADSHOT returned 0 for '{0}' even after eviction pass (full byNameCount={1}). Engine pool genuinely exhausted.",
                        fullName, _byName.Count));
                    return null;
                }
            }

            var entry = new Entry
            {
                FullName     = fullName,
                Handle       = handle,
                TxdName      = null,
                Bake_Ready   = false,
                Png_Ready    = false,
                RegisteredAt = DateTime.Now,
            };
            // The entry is stored before its name is queued, so the worker can always find it when
            // it dequeues the name, unless the entry is evicted in between.
            _byName[fullName] = entry;
            _queue.Enqueue(fullName);
            Log.Info(string.Format(
                "PedHeadshotProvider.Register: registered '{0}' (handle={1}, queueDepth={2}, totalTracked={3}).",
                fullName, handle, _queue.Count, _byName.Count));
            return null;
        }

        /// <summary>Returns the engine-assigned TXD name once the PNG has been
        /// extracted and published, or null otherwise.</summary>
        public static string TryGetReadyTxdName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            if (_byName.TryGetValue(fullName, out var e) && e.Png_Ready) return e.TxdName;
            return null;
        }

        // ------------------------------------------------------------------
        // Worker
        // ------------------------------------------------------------------

        private static void WorkerLoop()
        {
            // The first tick is delayed by two seconds after the worker starts.
            try { GameFiber.Sleep(2000); } catch { }
            while (_running)
            {
                try { Tick(); }
                catch (Exception ex)
                {
                    // Throttles repeated Tick failures. A warning is logged only when TickCount
                    // falls in the first 150 ms of each 10 s window, so a fault that repeats every
                    // loop logs about once per 10 s rather than about 66 times.
                    if (Environment.TickCount % 10000 < BakePollIntervalMs)
                        Log.Warn("PedHeadshotProvider.Tick: " + ex.GetType().Name + ": " + ex.Message);
                }
                try { GameFiber.Sleep(BakePollIntervalMs); } catch { }
            }
        }

        private static void Tick()
        {
            string fullName;
            // Only one name is handled per tick, so bakes and captures run one at a time. A new
            // name waits behind any bake still polling.
            if (!_queue.TryDequeue(out fullName)) return;

            Entry e;
            if (!_byName.TryGetValue(fullName, out e))
            {
                Log.Warn("PedHeadshotProvider.Tick: dequeued '" + fullName
                    + "' but no _byName entry (got evicted between Register and Tick?) — skipped.");
                return;
            }

            Log.Info(string.Format(
                "PedHeadshotProvider.Tick: PROCESSING '{0}' (handle={1}, queueRemaining={2}).",
                fullName, e.Handle, _queue.Count));

            // Phase 1 — engine bake poll. The timeout path unregisters and
            // removes the entry, so the next detection triggers a fresh bake.
            int polls = 0;
            // A ready result exits early. Clearing _running also ends the loop, so Stop cuts a
            // pending bake short within one poll interval.
            while (polls++ < BakeMaxPolls && _running)
            {
                if (TryIsReady(e.Handle)) break;
                try { GameFiber.Sleep(BakePollIntervalMs); } catch { return; }
            }

            // Reaching the poll limit counts as a timeout. Removing the entry and freeing its slot
            // lets the next Register for the same name start a fresh bake instead of getting stuck
            // on a dead one.
            if (polls >= BakeMaxPolls)
            {
                Log.Warn(string.Format(
                    "PedHeadshotProvider.Tick: '{0}' bake TIMED OUT after {1} polls × {2}ms (handle={3}) — abandoning. " +
                    "Engine never set IS_PEDHEADSHOT_READY=true. Likely pool slot pressure or async-bake backlog.",
                    e.FullName, polls, BakePollIntervalMs, e.Handle));
                Entry removed;
                _byName.TryRemove(e.FullName, out removed);
                try { UnregisterNative(e.Handle); } catch { }
                return;
            }

            Log.Info(string.Format(
                "PedHeadshotProvider.Tick: '{0}' bake READY after {1} polls.",
                e.FullName, polls));

            // Phase 2 — TXD name.
            string txd = TryGetTxdString(e.Handle);
            if (string.IsNullOrEmpty(txd))
            {
                Log.Warn(string.Format(
                    "PedHeadshotProvider.Tick: '{0}' TXD string EMPTY after bake (handle={1}) — abandoning. " +
                    "GET_PEDHEADSHOT_TXD_STRING returned null/empty after IS_PEDHEADSHOT_READY=true.",
                    e.FullName, e.Handle));
                Entry removedTxd;
                _byName.TryRemove(e.FullName, out removedTxd);
                return;
            }
            e.TxdName  = txd;
            e.Bake_Ready = true;
            Log.Info("PedHeadshotProvider.Tick: '" + e.FullName + "' TXD resolved to '" + txd + "'.");

            // Phase 3 — start GTA WGC capture so we can read engine-owned pixels.
            bool wgcOk = false;
            try { wgcOk = GtaWgcCapture.EnsureStarted(); }
            catch (Exception ex) { Log.Warn("PedHeadshotProvider.Tick: WGC EnsureStarted threw — " + ex.Message); }
            if (!wgcOk)
            {
                Log.Warn("PedHeadshotProvider.Tick: '" + e.FullName + "' could not start WGC — abandoning.");
                Entry removedWgc;
                _byName.TryRemove(e.FullName, out removedWgc);
                try { UnregisterNative(e.Handle); } catch { }
                return;
            }

            // Phase 4 — extract PNG via the fixed capture rect + WGC readback.
            if (!ExtractPng(e))
            {
                Log.Warn("PedHeadshotProvider.Tick: '" + e.FullName + "' PNG extract FAILED — abandoning.");
                Entry removedPng;
                _byName.TryRemove(e.FullName, out removedPng);
                try { UnregisterNative(e.Handle); } catch { }
                return;
            }

            // Png_Ready is set only after PublishPng has run, so TryGetReadyTxdName never hands
            // out a name with nothing published.
            e.Png_Ready = true;
            Log.Info("PedHeadshotProvider.Tick: '" + e.FullName + "' PNG READY (txd='" + txd + "'). Pipeline complete.");

            // Release the engine's pooled slot now that the PNG is cached.
            try
            {
                UnregisterNative(e.Handle);
                Log.Info(string.Format(
                    "PedHeadshotProvider.Tick: released engine slot (handle={0}) for '{1}' — PNG remains cached.",
                    e.Handle, e.FullName));
            }
            catch (Exception ex) { Log.Info("UNREGISTER_PEDHEADSHOT post-extract threw — " + ex.Message); }
            // Handle 0 marks the slot as already released. Eviction skips such entries when it
            // looks for a slot to free, and their PNG stays served.
            e.Handle = 0;

            // Re-render any card that was waiting for this PNG.
            try { RecordsStore.RaiseRecordsChanged(); } catch { }
        }

        // ------------------------------------------------------------------
        // PNG extraction: draw the headshot sprite on screen for a few
        // frames, grab the capture rect through WGC, check it is not black,
        // then encode and publish it via PedHeadshotImageHost.
        // ------------------------------------------------------------------
        private static bool ExtractPng(Entry e)
        {
            // WGC's first frames after session start report a zero content
            // size; force a draw, wait briefly and re-check once.
            int gfxW, gfxH;
            var cs = GtaWgcCapture.ContentSize;
            gfxW = cs.Item1; gfxH = cs.Item2;
            if (gfxW <= 0 || gfxH <= 0)
            {
                // Forces a frame with the sprite so that WGC has content, then re-checks the size
                // once after 50 ms.
                DrawSpriteUnderMdt(e.TxdName);  // force frame and wait for WGC
                try { GameFiber.Sleep(50); }
                catch { return false; }
                var cs2 = GtaWgcCapture.ContentSize;
                gfxW = cs2.Item1; gfxH = cs2.Item2;
                if (gfxW <= 0 || gfxH <= 0)
                {
                    Log.Warn("PedHeadshotProvider.ExtractPng: WGC has no frames yet — skipping. Will retry on next request.");
                    return false;
                }
            }

            // Map the 1920x1080 capture rect onto the WGC frame size.
            float centerX = (CaptureRectX() + (float)CaptureWidth / 2f) / 1920f;
            float centerY = (CaptureRectY() + (float)CaptureHeight / 2f) / 1080f;
            float wFrac = (float)CaptureWidth / 1920f;
            float hFrac = (float)CaptureHeight / 1080f;
            // Scales the 1920x1080 rect onto the real frame. On a 2560x1440 frame, capW =
            // round(0.025*2560) = 64, capH = round(0.0444*1440) = 64, capX = round(0.4875*2560) =
            // 1248 and capY = round(0.938*1440) = 1351. Max(1, ...) keeps the size at least one
            // pixel, and Max(0, ...) keeps the origin on the frame.
            int capW = Math.Max(1, (int)Math.Round(wFrac * gfxW));
            int capH = Math.Max(1, (int)Math.Round(hFrac * gfxH));
            int capX = Math.Max(0, (int)Math.Round((centerX - wFrac / 2f) * gfxW));
            int capY = Math.Max(0, (int)Math.Round((centerY - hFrac / 2f) * gfxH));

            Log.Info(string.Format(
                "PedHeadshotProvider.ExtractPng: capturing '{0}' txd='{1}' WGC pixel rect=({2},{3},{4}x{5}) frame={6}x{7}.",
                e.FullName, e.TxdName, capX, capY, capW, capH, gfxW, gfxH));

            // Each DRAW_* call shows only for the frame in which it is made. The sprite is redrawn
            // every frame and the fiber yields, so the engine renders frames containing it before
            // the grab.
            for (int f = 0; f < DrawFramesPerCapture && _running; f++)
            {
                DrawSpriteUnderMdt(e.TxdName);
                try { GameFiber.Yield(); } catch { return false; }
            }

            byte[] bgra = null;
            int w = 0, h = 0;
            bool got = false;
            int polls = 0;
            for (int attempt = 0; attempt < CapturePollAttempts && _running; attempt++)
            {
                polls = attempt + 1;
                if (GtaWgcCapture.TryGrabSubregion(capX, capY, capW, capH, 120, out bgra, out w, out h))
                {
                    got = true;
                    break;
                }
                // Keeps the sprite on screen between failed grab attempts, so a later frame still
                // contains it.
                DrawSpriteUnderMdt(e.TxdName);
                try { GameFiber.Yield(); } catch { return false; }
            }

            if (!got || bgra == null || w <= 0 || h <= 0)
            {
                Log.Warn("PedHeadshotProvider.ExtractPng: WGC produced no usable subregion after " + polls + " attempts "
                    + "(got=" + got + ", bytes=" + (bgra == null ? 0 : bgra.Length) + ", w=" + w + ", h=" + h + ").");
                return false;
            }
            Log.Info("PedHeadshotProvider.ExtractPng: captured '" + e.FullName + "' in " + polls + " poll(s): " + w + "x" + h + ".");

            // Analyze brightness on the captured subregion. A pure-black
            // result means the sprite did not show up in the capture; skip
            // publish so the MDT falls through to a procedural render.
            var stats = MeasureBrightness(bgra);
            Log.Info("PedHeadshotProvider.ExtractPng brightness for '" + e.FullName + "': "
                + "R(min=" + stats.RMin + ", max=" + stats.RMax + ", avg=" + stats.RAvg.ToString("F1") + ") "
                + "G(min=" + stats.GMin + ", max=" + stats.GMax + ", avg=" + stats.GAvg.ToString("F1") + ") "
                + "B(min=" + stats.BMin + ", max=" + stats.BMax + ", avg=" + stats.BAvg.ToString("F1") + ").");

            int peakChannel = Math.Max(stats.RMax, Math.Max(stats.GMax, stats.BMax));
            // An empty buffer gives averages of 0 and a peak of 0, so it is treated as black and
            // nothing is published.
            double overallAvg = (stats.RAvg + stats.GAvg + stats.BAvg) / 3.0;
            // Threshold: if average brightness is below 20/255 AND peak
            // is below 40/255, the buffer is essentially black.
            if (overallAvg < 20.0 && peakChannel < 40)
            {
                Log.Warn("PedHeadshotProvider.ExtractPng: capture for '" + e.FullName + "' is essentially black "
                    + "(avg=" + overallAvg.ToString("F1") + ", peak=" + peakChannel + "). "
                    + "WGC likely can't see the script GFX layer on this system — falling back to procedural mugshot. "
                    + "(No publish, MDT card stays clean.)");
                return false;
            }

            byte[] png = null;
            try { png = EncodeBgraToPng(bgra, w, h, w * 4); }
            catch (Exception ex) { Log.Error("PedHeadshotProvider: PNG encode failed.", ex); }
            if (png == null || png.Length == 0) return false;

            PedHeadshotImageHost.PublishPng(e.TxdName, png);
            return true;
        }

        // ------------------------------------------------------------------
        // Brightness analysis — validates that the captured pedheadshot
        // content actually contains pixels (vs. all-zero black).
        // ------------------------------------------------------------------
        private struct ChannelStats
        {
            public byte RMin, RMax, GMin, GMax, BMin, BMax;
            public double RAvg, GAvg, BAvg;
        }

        /// <summary>
        /// Per-channel min, max and average over every 4-byte BGRA pixel. Alpha is ignored.
        /// </summary>
        private static ChannelStats MeasureBrightness(byte[] bgra)
        {
            var s = new ChannelStats { RMin = 255, GMin = 255, BMin = 255, RMax = 0, GMax = 0, BMax = 0 };
            // The min and max values start inverted (min 255, max 0). If no pixels are scanned,
            // the result reads as all-zero brightness.
            if (bgra == null || bgra.Length < 4) return s;
            long rs = 0, gs = 0, bs = 0;
            // BGRA in the buffer: index 0 = B, 1 = G, 2 = R, 3 = A.
            int pixels = bgra.Length / 4;
            for (int i = 0; i < bgra.Length; i += 4)
            {
                byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2];
                if (b < s.BMin) s.BMin = b;
                if (b > s.BMax) s.BMax = b;
                if (g < s.GMin) s.GMin = g;
                if (g > s.GMax) s.GMax = g;
                if (r < s.RMin) s.RMin = r;
                if (r > s.RMax) s.RMax = r;
                rs += r; gs += g; bs += b;
            }
            if (pixels > 0)
            {
                s.RAvg = (double)rs / pixels;
                s.GAvg = (double)gs / pixels;
                s.BAvg = (double)bs / pixels;
            }
            return s;
        }

        // ------------------------------------------------------------------
        // Capture rect — top-left corner in 1920x1080 screen pixels of the
        // 48x48 rect centred on the normalised target point.
        // ------------------------------------------------------------------

        private static int CaptureRectX()
        {
            // With centre X 0.5, this is round(960) - 24 = 936, so the rect spans x 936..984 and
            // its centre maps back to exactly 0.5.
            return (int)Math.Round(TargetNormCenterX * 1920f) - CaptureWidth / 2;
        }

        private static int CaptureRectY()
        {
            // With centre Y 0.96, this is round(1036.8) - 24 = 1013. The rect centre is 1037/1080,
            // about 0.9602, slightly off 0.96 because of the rounding.
            return (int)Math.Round(TargetNormCenterY * 1080f) - CaptureHeight / 2;
        }

        // ------------------------------------------------------------------
        // DRAW_RECT (backdrop) + DRAW_SPRITE (headshot) at the capture rect,
        // both centred on the same normalised point.
        // ------------------------------------------------------------------
        private static void DrawSpriteUnderMdt(string txd)
        {
            if (string.IsNullOrEmpty(txd)) return;
            try
            {
                float centerX = (CaptureRectX() + (float)CaptureWidth  / 2f) / 1920f;
                float centerY = (CaptureRectY() + (float)CaptureHeight / 2f) / 1080f;
                float wFrac   = (float)CaptureWidth  / 1920f;
                float hFrac   = (float)CaptureHeight / 1080f;

                // The backdrop rect is drawn first so the sprite lands on top of it. The sprite's
                // alpha of 220 blends it over that backdrop.
                NativeFunction.Natives.DRAW_RECT(centerX, centerY, wFrac, hFrac, 25, 28, 38, 200);
                NativeFunction.Natives.DRAW_SPRITE(
                    txd,
                    txd,
                    centerX,
                    centerY,
                    wFrac,
                    hFrac,
                    0f,
                    255, 255, 255, 220);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Engine API wrappers
        // ------------------------------------------------------------------

        private static int TryRegisterNative(Ped ped)
        {
            // Try the transparent variant first, then the plain one.
            try
            {
                // The transparent variant is tried first. Its handle is used if non-zero;
                // otherwise the plain register call is made, and 0 means neither gave a slot.
                int h = NativeFunction.Natives.REGISTER_PEDHEADSHOT_TRANSPARENT<int>(ped);
                if (h != 0) return h;
            }
            catch (Exception e) { Log.Info("PedHeadshotProvider: REGISTER_PEDHEADSHOT_TRANSPARENT threw — " + e.Message); }
            try { return NativeFunction.Natives.REGISTER_PEDHEADSHOT<int>(ped); }
            catch { return 0; }
        }

        private static bool TryIsReady(int handle)
        {
            try { return NativeFunction.Natives.IS_PEDHEADSHOT_READY<bool>(handle); }
            catch { return false; }
        }

        private static string TryGetTxdString(int handle)
        {
            try
            {
                IntPtr p = NativeFunction.Natives.GET_PEDHEADSHOT_TXD_STRING<IntPtr>(handle);
                if (p == IntPtr.Zero) return null;
                // Copies the engine-owned string into managed memory before the slot is later
                // released.
                return Marshal.PtrToStringAnsi(p);
            }
            catch { return null; }
        }

        // Hard cap on simultaneously-registered engine headshots. When the
        // cap is reached we evict the oldest entry to free its slot before
        // accepting the new registration.
        private const int MaxRegistrations = 25;

        private static void EvictIfFull()
        {
            if (_byName.Count < MaxRegistrations) return;
            EvictOldest();
        }

        /// <summary>Unconditional oldest-entry eviction. Returns true if an
        /// entry was successfully evicted (caller may retry the engine
        /// operation this unblocks).
        /// Why a non-conditional variant exists: <see cref="EvictIfFull"/>
        /// only fires when the cap is reached, but the engine can return 0
        /// for REGISTER_PEDHEADSHOT below the cap. By forcing an eviction
        /// on engine failure we free a slot and let the next register
        /// attempt try again.</summary>
        private static bool EvictOldest()
        {
            // Prefer the oldest entry that still holds an engine slot
            // (Handle != 0).
            Entry oldest = null;
            foreach (var kv in _byName)
            {
                var e = kv.Value;
                // Entries that still hold an engine slot are evicted first, because only removing
                // those frees an engine registration.
                if (e.Handle == 0) continue;      // already unregistered
                if (oldest == null || e.RegisteredAt < oldest.RegisteredAt)
                    oldest = e;
            }
            // Fallback: if no Handle!=0 entry exists, evict the absolute
            // oldest entry.
            if (oldest == null)
            {
                foreach (var kv in _byName)
                {
                    var e = kv.Value;
                    if (oldest == null || e.RegisteredAt < oldest.RegisteredAt) oldest = e;
                }
            }
            if (oldest == null) return false;
            // Entries whose slot was already released are removed without a second unregister
            // call.
            if (oldest.Handle != 0)
            {
                try { UnregisterNative(oldest.Handle); } catch { }
            }
            Entry removed;
            _byName.TryRemove(oldest.FullName, out removed);
            // Stop serving the PNG.
            try { PedHeadshotImageHost.RemovePng(oldest.TxdName); } catch { }
            Log.Info(string.Format(
                "PedHeadshotProvider: evicted '{0}' (handle={1}, freeing engine slot).",
                oldest.FullName, oldest.Handle));
            return true;
        }

        // ------------------------------------------------------------------
        // Brightness pass-through (gamma = 1.7) for PNG encoding
        // ------------------------------------------------------------------
        // A 256-entry LUT applied to the B, G and R channels at encode time
        // brightens the captured headshot. Alpha is forced opaque.
        // ------------------------------------------------------------------
        private static readonly byte[] _brightnessLut = BuildBrightnessLut(gamma: MugshotGamma);

        // Input is the WGC BGRA capture, 4 bytes per pixel, written row by
        // row into a Format32bppArgb bitmap and saved as PNG.
        private static byte[] EncodeBgraToPng(byte[] bgra, int width, int height, int stride)
        {
            // An empty or zero-size input gives null, which ExtractPng treats as a failed encode.
            if (bgra == null || bgra.Length == 0 || width <= 0 || height <= 0) return null;
            using (var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var rect = new Rectangle(0, 0, width, height);
                var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int dstStride = data.Stride;
                    int srcOff = 0;
                    int dstOff = 0;
                    int rowBytes = width * 4;
                    var rowTmp = new byte[rowBytes];
                    // The gamma table is applied to B, G and R only, so hue stays the same while
                    // midtones brighten.
                    var lut = _brightnessLut;          // local copy
                    for (int y = 0; y < height; y++)
                    {
                        Array.Copy(bgra, srcOff, rowTmp, 0, rowBytes);
                        for (int i = 0; i < rowBytes; i += 4)
                        {
                            // WGC BGRA frame: index 0 = B, 1 = G, 2 = R, 3 = A.
                            // NOTE: The LUT applies a gamma boost for encode-time lighting.
                            rowTmp[i]     = lut[rowTmp[i]];     // B
                            rowTmp[i + 1] = lut[rowTmp[i + 1]]; // G
                            rowTmp[i + 2] = lut[rowTmp[i + 2]]; // R
                            // The captured alpha is discarded, so the PNG is fully opaque whatever
                            // alpha the capture held.
                            rowTmp[i + 3] = 255;                // A — force opaque
                        }
                        Marshal.Copy(rowTmp, 0, data.Scan0 + dstOff, rowBytes);
                        // The source advances by the caller's stride and the destination by the
                        // bitmap stride, which may include padding. Only width*4 bytes are copied
                        // per row, so padding bytes are never read as pixels.
                        srcOff += stride;
                        dstOff += dstStride;
                    }
                }
                finally { bmp.UnlockBits(data); }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds the 256-entry gamma table once; it is shared by every encode.
        /// </summary>
        private static byte[] BuildBrightnessLut(float gamma)
        {
            var lut = new byte[256];
            // The floor of 0.01 stops a zero or negative gamma from dividing by zero or inverting
            // the curve.
            double inv = 1.0 / Math.Max(0.01, gamma);
            for (int i = 0; i < 256; i++)
            {
                // Raises each level to the power 1/gamma. Values stay in 0..255 and 0 and 255 are
                // unchanged, while dark tones lift. With gamma 1.7 (exponent about 0.588), input
                // 64 maps to round(0.251^0.588 * 255) = 113.
                int v = (int)Math.Round(Math.Pow(i / 255.0, inv) * 255.0);
                if (v < 0)   v = 0;
                if (v > 255) v = 255;
                lut[i] = (byte)v;
            }
            return lut;
        }

        private static void UnregisterNative(int handle)
        {
            NativeFunction.Natives.UNREGISTER_PEDHEADSHOT(handle);
        }
    }
}
