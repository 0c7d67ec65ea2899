/*
 * Opens one winmm input device for 16 kHz mono 16-bit PCM and keeps four native blocks of 1600
 * bytes (800 samples) cycling through the driver. It raises Level with each block's RMS. The
 * driver callback only queues each filled header; a background thread drains the queue, measures
 * the block and hands it back with waveInAddBuffer. The sync lock guards the device handle and
 * header array across Start, Stop and that requeue. Start calls Stop first, so each instance has
 * at most one device open. Stop resets the device, completes the queue, waits for the thread, and
 * then frees the buffers and closes the device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTo.Bridge
{
    /// <summary>
    /// Captures the avatar's microphone through winmm wave input (16 kHz mono, 16-bit, blocks of
    /// 50 ms) and reports the RMS level of each block, 0..1. Filled buffers are handed from the
    /// driver's callback to a thread of its own, which measures and requeues them.
    /// </summary>
    internal sealed class AvatarMicrophone : IDisposable
    {
        /// <summary>
        /// BlockBytes = 16000 / 20 * 2 = 1600: one twentieth of a second of two-byte samples.
        /// </summary>
        private const int SampleRate = 16000, BlockBytes = SampleRate / 20 * 2, Buffers = 4;
        /// <summary>
        /// The open flag that makes the driver call a function, and the message the driver sends
        /// when an input buffer is full.
        /// </summary>
        private const uint CallbackFunction = 0x30000, WimData = 0x3C0;
        private readonly object sync = new object();
        /// <summary>
        /// Kept in a field so the delegate passed to waveInOpen stays reachable for as long as
        /// native code may call it.
        /// </summary>
        private readonly WaveInProc callback;
        private IntPtr device;
        private IntPtr[] headers = new IntPtr[0];
        private BlockingCollection<IntPtr> filled;
        private Thread reader;
        /// <summary>
        /// Volatile because the reader thread reads it without the lock while Stop sets it.
        /// </summary>
        private volatile bool stopping;

        public AvatarMicrophone() { callback = OnWaveIn; }

        public event Action<double> Level;
        public event Action<string> Failed;

        public static List<AvatarMicrophoneChoice> Devices()
        {
            var result = new List<AvatarMicrophoneChoice>();
            uint count = waveInGetNumDevs();
            // The loop index is also the device ID; Start maps a key back to an ID through this
            // same order.
            for (uint i = 0; i < count; i++)
            {
                var caps = new WaveInCaps();
                if (waveInGetDevCapsW((UIntPtr)i, ref caps, (uint)Marshal.SizeOf(typeof(WaveInCaps))) != 0) continue;
                string name = caps.Name, key = name;
                // Devices with the same name are told apart by their order.
                for (int copy = 2; result.Exists(item => item.Key == key); copy++) key = name + " #" + copy;
                result.Add(new AvatarMicrophoneChoice { Key = key, Name = key });
            }
            return result;
        }

        public void Start(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Выберите микрофон.");
            // The device list is read again here, so a stale key fails if devices were added or
            // removed since the list was shown.
            int index = Devices().FindIndex(item => item.Key == key);
            if (index < 0) throw new InvalidOperationException("Микрофон не найден. Обновите список и выберите его заново.");
            // Called outside the lock because Stop takes the lock itself and may join the reader
            // thread.
            Stop();
            lock (sync)
            {
                var format = new WaveFormat { FormatTag = 1, Channels = 1, SamplesPerSec = SampleRate, AvgBytesPerSec = SampleRate * 2, BlockAlign = 2, BitsPerSample = 16 };
                uint result = waveInOpen(out device, (UIntPtr)(uint)index, ref format, callback, IntPtr.Zero, CallbackFunction);
                if (result != 0) { device = IntPtr.Zero; throw new InvalidOperationException("Windows не открыла микрофон (код " + result + "). Проверьте доступ к нему в настройках Windows."); }
                stopping = false;
                filled = new BlockingCollection<IntPtr>();
                headers = new IntPtr[Buffers];
                for (int i = 0; i < Buffers; i++)
                {
                    headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveHeader)));
                    Marshal.StructureToPtr(new WaveHeader { Data = Marshal.AllocHGlobal(BlockBytes), BufferLength = BlockBytes }, headers[i], false);
                    waveInPrepareHeader(device, headers[i], (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    waveInAddBuffer(device, headers[i], (uint)Marshal.SizeOf(typeof(WaveHeader)));
                }
                // The thread captures this queue rather than the field, so a later Start with a
                // new queue leaves the old thread draining its own.
                var queue = filled;
                reader = new Thread(() => Measure(queue)) { IsBackground = true, Name = "Avatar microphone" };
                reader.Start();
                // Recording starts last, after every buffer is queued and the reader thread is
                // running.
                waveInStart(device);
            }
        }

        private void OnWaveIn(IntPtr handle, uint message, IntPtr instance, IntPtr header, IntPtr unused)
        {
            // Runs on a driver thread and only queues the pointer. After CompleteAdding, Add
            // throws InvalidOperationException, which is swallowed while Stop runs.
            if (message != WimData) return;
            var queue = filled;
            try { if (queue != null) queue.Add(header); } catch (InvalidOperationException) { }
        }

        private void Measure(BlockingCollection<IntPtr> queue)
        {
            foreach (IntPtr pointer in queue.GetConsumingEnumerable())
            {
                // Buffers that waveInReset returns during Stop are drained here, but they are
                // neither measured nor requeued.
                if (stopping) continue;
                var header = (WaveHeader)Marshal.PtrToStructure(pointer, typeof(WaveHeader));
                int samples = (int)header.BytesRecorded / 2;
                if (samples > 0)
                {
                    double sum = 0;
                    // Each sample is scaled to -1..1 and squared. A block held at 16384 gives
                    // sqrt(0.25) = 0.5, and silence gives 0. Level handlers run on this reader
                    // thread.
                    for (int i = 0; i < samples; i++) { double value = Marshal.ReadInt16(header.Data, i * 2) / 32768.0; sum += value * value; }
                    var level = Level;
                    if (level != null) level(Math.Sqrt(sum / samples));
                }
                uint result;
                // Done under the lock so the requeue cannot overlap Stop's unprepare and close;
                // while stopping, a result of 0 means no failure.
                lock (sync) result = stopping || device == IntPtr.Zero ? 0 : waveInAddBuffer(device, pointer, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                if (result != 0)
                {
                    // The device went away mid-session: stop on another thread and tell the owner.
                    Task.Run(() => { Stop(); var failed = Failed; if (failed != null) failed("Микрофон перестал передавать звук (код " + result + "). Проверьте устройство и нажмите «Начать» снова."); });
                    return;
                }
            }
        }

        public void Stop()
        {
            Thread current;
            lock (sync)
            {
                // A second Stop, or a Stop before any Start, does nothing.
                if (device == IntPtr.Zero) return;
                stopping = true;
                // Reset hands every queued buffer back to the callback, which lets the thread
                // finish once adding is complete.
                waveInReset(device);
                current = reader;
            }
            filled.CompleteAdding();
            // The join is skipped when Stop runs on the reader thread itself; otherwise it waits
            // at most two seconds.
            if (current != null && current != Thread.CurrentThread) current.Join(2000);
            lock (sync)
            {
                foreach (IntPtr pointer in headers)
                {
                    var header = (WaveHeader)Marshal.PtrToStructure(pointer, typeof(WaveHeader));
                    waveInUnprepareHeader(device, pointer, (uint)Marshal.SizeOf(typeof(WaveHeader)));
                    Marshal.FreeHGlobal(header.Data);
                    Marshal.FreeHGlobal(pointer);
                }
                headers = new IntPtr[0];
                waveInClose(device);
                device = IntPtr.Zero;
                reader = null;
            }
        }

        public Task StopAsync() { return Task.Run(new Action(Stop)); }

        public void Dispose() { Stop(); }

        private delegate void WaveInProc(IntPtr handle, uint message, IntPtr instance, IntPtr param1, IntPtr param2);

        /// <summary>
        /// Pack 2 matches the packed layout winmm expects for this format struct; Size stays 0 for
        /// plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat { public ushort FormatTag, Channels; public uint SamplesPerSec, AvgBytesPerSec; public ushort BlockAlign, BitsPerSample, Size; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader { public IntPtr Data; public uint BufferLength, BytesRecorded; public IntPtr User; public uint Flags, Loops; public IntPtr Next, Reserved; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps
        {
            public ushort Mid, Pid;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Formats;
            public ushort Channels, Reserved;
        }

        [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetDevCapsW(UIntPtr device, ref WaveInCaps caps, uint size);
        [DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr handle, UIntPtr device, ref WaveFormat format, WaveInProc callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr handle);
    }
}
