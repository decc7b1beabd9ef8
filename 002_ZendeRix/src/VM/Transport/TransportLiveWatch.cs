using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.VM.Transport
{
    /// <summary>
    /// تحديث الشاشة المفتوحة فوراً — بلا قراءة سجلات ولا تكرار.
    ///     • عبر الشبكة: تعديل من أي جهاز يغيّر «الختم» → مؤقت واحد
    ///       يفحص الختم كل 8 ثوانٍ (أخف بكثير من قراءة التفاصيل)، وإذا تغيّر يُخطر المشتركين.
    ///     • على الجهاز نفسه: محفز فوري من PelbeVanTransportLive.
    /// وإن تعذّرت القراءة تتوقف المحاولة لتلك الدورة دون أن تسقط الشاشة.
    /// </summary>
    public sealed class TransportLiveWatch : IDisposable
    {
        public const int PollSeconds = 8;

        static readonly object Gate = new object();
        static readonly List<TransportLiveWatch> Watches = new List<TransportLiveWatch>();
        static System.Threading.Timer? _timer;
        static string _lastStamp = "";
        static int _polling;

        readonly ITransportLive _screen;
        readonly SynchronizationContext? _ui;
        int _busy;          // إعادة قراءة واحدة لكل شاشة في وقت واحد
        bool _pending;      // تغيّر وصل أثناء القراءة → جولة تالية
        string _pendingTrip = "";

        private TransportLiveWatch(ITransportLive screen)
        {
            _screen = screen;
            // Captured at construction, so Start must run on the UI thread for refreshes to be
            // posted back there.
            _ui = SynchronizationContext.Current;
        }

        /// <summary>يبدأ المراقبة للشاشة (مؤقت واحد لكل الشاشات المفتوحة).</summary>
        public static TransportLiveWatch Start(ITransportLive screen)
        {
            var w = new TransportLiveWatch(screen);
            lock (Gate)
            {
                Watches.Add(w);
                // Only the first open screen subscribes and starts the shared timer; the last
                // Dispose stops it.
                if (Watches.Count == 1)
                {
                    cs.PelbeVanTransportLive.Changed += OnChanged;
                    _lastStamp = "";
                    // First poll after one second, then every PollSeconds (8) seconds.
                    _timer = new System.Threading.Timer(_ => _ = PollAsync(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(PollSeconds));
                }
            }
            return w;
        }

        public void Dispose()
        {
            lock (Gate)
            {
                // A second Dispose of the same watch does nothing.
                if (!Watches.Remove(this)) return;
                if (Watches.Count == 0)
                {
                    cs.PelbeVanTransportLive.Changed -= OnChanged;
                    _timer?.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>تغيير محلي (حفظ/حذف) → إخطار فوري للشاشات.</summary>
        static void OnChanged(string tripNo)
        {
            // Resetting makes the next poll only record a baseline, so the same local save is not
            // notified twice.
            _lastStamp = ""; // الاستطلاع التالي يُعدّ أولاً فلا يُخطر مرة ثانية
            NotifyAll(tripNo);
        }

        /// <summary>الاستطلاع الشبكي: ختم خفيف، وعند تغيّره يُخطر الجميع.
        /// أول استطلاع لا يُخطر — الشاشة تقرأ عند الفتح.</summary>
        static async Task PollAsync()
        {
            // Skips a tick while the previous poll is still awaiting the stamp.
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                string stamp = await cs.PelbeVanTransportLive.StampAsync("");
                // An empty stamp leaves the baseline as it was.
                if (stamp.Length == 0) return;
                bool first = _lastStamp.Length == 0;
                bool changed = stamp != _lastStamp;
                _lastStamp = stamp;
                if (!first && changed) NotifyAll();
            }
            catch
            {
                // لا متصل بالشبكة — لا تحديث
            }
            finally { Interlocked.Exchange(ref _polling, 0); }
        }

        static void NotifyAll(string tripNo = "")
        {
            List<TransportLiveWatch> snapshot;
            // Copied under the lock so refreshes run outside it, and a Dispose during the loop
            // cannot break the enumeration.
            lock (Gate) { snapshot = Watches.ToList(); }
            foreach (var w in snapshot) w.Notify(tripNo);
        }

        void Notify(string tripNo)
        {
            lock (this)
            {
                // A change during a running refresh only queues one more round; several changes
                // collapse into it.
                if (_busy == 1) { _pending = true; _pendingTrip = _pendingTrip == tripNo ? tripNo : ""; return; }
                _busy = 1;
            }
            if (_ui != null) _ui.Post(_ => _ = RunAsync(tripNo), null);
            else _ = RunAsync(tripNo);
        }

        async Task RunAsync(string tripNo)
        {
            try { await _screen.LiveRefreshAsync(tripNo); }
            catch (Exception ex) { cs.MessageBox2.GetService().Debug(ex.Message, "Transport.Live"); }
            lock (this)
            {
                // Reached even when the refresh throws, so the screen never stays blocked.
                _busy = 0;
                if (!_pending) return;
                _pending = false;
                tripNo = _pendingTrip;
                _pendingTrip = "";
            }
            // Called outside the lock because Notify takes it again.
            Notify(tripNo);
        }
    }

    // ===== شاشات الإدخال الجديدة =====

    /// <summary>شاشة شحنة جديدة — تُفتح دائماً جديدة.</summary>
    public class TransportNewTripVM : TransportTripsVM
    {
        public TransportNewTripVM() : this("", null) { }
        public TransportNewTripVM(string tripNo) : this(tripNo, null) { }
        public TransportNewTripVM(cs.TransportOrder order) : this("", order) { }
        private TransportNewTripVM(string tripNo, cs.TransportOrder? order) : base(entryPage: true)
            => StartEntryAsync(tripNo, order);
    }

    /// <summary>شاشة مركبة جديدة — تُفتح دائماً جديدة.</summary>
    public class TransportNewVehicleVM : TransportVehiclesVM
    {
        public TransportNewVehicleVM() : this("") { }
        public TransportNewVehicleVM(string vehicleId) : base(newOnly: true)
            => StartEntryAsync(vehicleId);
    }
}
