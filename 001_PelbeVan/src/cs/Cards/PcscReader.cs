/*
 * Watches PC/SC smart-card readers through winscard on a background thread and reports each newly
 * placed card's UID as a hex string through the constructor's callback. Run owns the context: it
 * establishes one and lets Watch block on status changes until the reader list changes or an error
 * occurs. It then releases the context and starts again. Watch compares each reader's previous and
 * new state and reads the UID only when a card appears. Dispose sets the stop flag and cancels the
 * pending wait so that the thread leaves its loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace PelbeVan.cs.Cards;

/// <summary>Minimal PC/SC client: enumerate readers, fire once per card placement, read the UID</summary>
internal sealed class PcscReader : IDisposable
{
    private const uint ScopeUser = 0;
    private const uint ShareShared = 2;
    private const uint ProtocolAny = 3;
    private const uint LeaveCard = 0;
    private const uint StateUnaware = 0;
    private const uint StateChanged = 0x0002;
    private const uint StatePresent = 0x0020;
    private const uint Infinite = 0xFFFFFFFF;
    private const int ECancelled = unchecked((int)0x80100002);
    private const int ETimeout = unchecked((int)0x8010000A);
    private const int ENoReaders = unchecked((int)0x8010002E);
    private const string PnpReader = @"\\?PnP?\Notification";
    private readonly Action<string> _onCard;
    /// <summary>
    /// Written by Dispose on the caller's thread and read by the worker thread, hence volatile.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Created and released by the worker, and cancelled by Dispose from another thread.
    /// </summary>
    private IntPtr _context;
    private Thread _thread;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReaderState
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Reader;
        public nint UserData;
        public uint CurrentState;
        public uint EventState;
        public uint AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] Atr;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct IoRequest
    {
        public uint Protocol;
        public uint PciLength;
    }
    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(uint scope, nint r1, nint r2, out nint context);
    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint context);
    [DllImport("winscard.dll")]
    private static extern int SCardCancel(nint context);
    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint context, string groups, char[] readers, ref uint length);
    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    private static extern int SCardGetStatusChange(nint context, uint timeout, [In][Out] ReaderState[] states, int count);
    [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint context, string reader, uint share, uint protocols, out nint card, out uint active);
    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint card, uint disposition);
    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(nint card, ref IoRequest send, byte[] sendBuf, int sendLen, nint recv, byte[] recvBuf, ref int recvLen);
    /// <summary>
    /// Replaced by the worker each time the reader list is re-read, and read by the hub from the UI
    /// thread.
    /// </summary>
    public IReadOnlyList<string> Readers { get; private set; } = Array.Empty<string>();
    public PcscReader(Action<string> onCard) => _onCard = onCard;
    public void Start()
    {
        if (_thread != null)
            return;
        // Being a background thread, it does not keep the process alive at exit.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "PelbeVan PC/SC card reader"
        };
        _thread.Start();
    }
    public void Dispose()
    {
        // Cancelling makes a blocked SCardGetStatusChange return ECancelled, so Watch and Run see
        // _stop and exit.
        _stop = true;
        if (_context != IntPtr.Zero)
            SCardCancel(_context);
    }
    private void Run()
    {
        while (!_stop)
            try
            {
                // A failed context setup is retried after ten seconds.
                if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out _context) != 0)
                {
                    Sleep(10000);
                    continue;
                }
                Watch();
            }
            catch
            {
                // After any exception the loop waits five seconds before trying again.
                Sleep(5000);
            }
            finally
            {
                // The context is released after every pass, so each retry or reader-list change
                // starts with a new one.
                if (_context != IntPtr.Zero)
                {
                    SCardReleaseContext(_context);
                    _context = IntPtr.Zero;
                }
            }
    }
    private void Watch()
    {
        var readers = ListReaders();
        Readers = readers;
        // index 0..n-1 readers, last is the pseudo-reader that fires on any plug/unplug
        var states = new ReaderState[readers.Count + 1];
        // StateUnaware makes the first wait return at once with the current state, so a card
        // already on a reader when watching starts counts as newly present.
        for (int i = 0; i < readers.Count; i++)
            states[i] = new ReaderState
            {
                Reader = readers[i],
                CurrentState = StateUnaware,
                Atr = new byte[36]
            };
        // The upper 16 bits carry the known reader count, so the wait reports StateChanged once
        // the attached count differs; two readers give 0x20000.
        states[readers.Count] = new ReaderState
        {
            Reader = PnpReader,
            CurrentState = (uint)(readers.Count << 16),
            Atr = new byte[36]
        };
        while (!_stop)
        {
            // Blocks until a state differs from its CurrentState or the context is cancelled.
            int rv = SCardGetStatusChange(_context, Infinite, states, states.Length);
            if (rv == ECancelled || _stop)
                return;
            if (rv == ETimeout)
                continue;
            if (rv != 0)
            {
                // Other errors pause two seconds and return, so Run releases the context and
                // starts over.
                Sleep(2000);
                return;
            }
            if ((states[readers.Count].EventState & StateChanged) != 0)
                return; // reader list changed — re-establish
            for (int i = 0; i < readers.Count; i++)
            {
                var before = states[i].CurrentState;
                var evt = states[i].EventState;
                // Storing the new state without the change bit acknowledges it, so the next wait
                // blocks until something else changes.
                states[i].CurrentState = evt & ~StateChanged;
                bool wasPresent = (before & StatePresent) != 0;
                bool isPresent = (evt & StatePresent) != 0;
                // Only an absent-to-present transition reads the card, so a card left in place
                // fires once and removal fires nothing.
                if (isPresent && !wasPresent)
                {
                    var uid = ReadUid(readers[i]);
                    if (!string.IsNullOrEmpty(uid))
                        _onCard(uid);
                }
            }
        }
    }
    private List<string> ListReaders()
    {
        uint len = 0;
        // The first call passes no buffer and only reports the needed length in characters.
        int rv = SCardListReaders(_context, null!, null!, ref len);
        if (rv == ENoReaders || rv != 0 || len == 0)
            return [];
        var buf = new char[len];
        if (SCardListReaders(_context, null!, buf, ref len) != 0)
            return [];
        // The result is a run of null-terminated names ending in an extra null, so "A\0B\0\0"
        // splits, with empties dropped, into A and B.
        return new string(buf, 0, (int)len).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }
    /// <summary>Reads the card UID, null when it can't</summary>
    private string ReadUid(string reader)
    {
        // Shared mode lets other applications use the reader at the same time.
        if (SCardConnect(_context, reader, ShareShared, ProtocolAny, out var card, out var active) != 0)
            return null;
        try
        {
            // PC/SC part 3: FF CA 00 00 00 — UID under SW 90 00
            var req = new IoRequest
            {
                Protocol = active,
                PciLength = (uint)Marshal.SizeOf<IoRequest>()
            };
            var apdu = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            var recv = new byte[64];
            int recvLen = recv.Length;
            // A successful reply is the UID followed by two status bytes, so fewer than three
            // bytes means there is no UID.
            if (SCardTransmit(card, ref req, apdu, apdu.Length, IntPtr.Zero, recv, ref recvLen) != 0 || recvLen < 3)
                return null;
            if (recv[recvLen - 2] != 0x90 || recv[recvLen - 1] != 0x00)
                return null;
            var sb = new StringBuilder();
            // Every byte before the status word becomes two uppercase hex digits, so the reply 04
            // A1 B2 90 00 gives "04A1B2".
            for (int i = 0; i < recvLen - 2; i++)
                sb.Append(recv[i].ToString("X2"));
            return sb.ToString();
        }
        finally
        {
            // The connection is closed even when reading failed, and the card is left as it is.
            SCardDisconnect(card, LeaveCard);
        }
    }
    private void Sleep(int ms)
    {
        // Sleeps in 250 ms slices so a stop request is noticed within about a quarter second;
        // Sleep(10000) is forty slices.
        for (int i = 0; i < ms && !_stop; i += 250)
            Thread.Sleep(250);
    }
}
