// Stand-in for WiimoteLib and a Wii Remote together, with only the members that WiimoteHandler
// calls, so the library builds and runs without them. A controller is found when the environment
// variable WIIMOTE_STANDIN names an existing text file. Each line of that file is one report: the
// buttons then held (A B Up Down Left Right Plus Minus One Two Home), separated by spaces; a number
// 0-255 sets the raw battery level, kept until another number comes; an empty line releases every
// button; other words are ignored. Lines appended while connected are reported as they come.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace WiimoteLib {
    public struct ButtonState {
        public bool A, B, Up, Down, Left, Right, Plus, Minus, One, Two, Home;
    }

    public class WiimoteState {
        public ButtonState ButtonState;
        public byte BatteryRaw;
    }

    public class WiimoteChangedEventArgs : EventArgs {
        public WiimoteState WiimoteState;

        public WiimoteChangedEventArgs(WiimoteState state) {
            WiimoteState = state;
        }
    }

    public class WiimoteException : Exception {
        public WiimoteException(string message, Exception inner = null) : base(message, inner) {
        }
    }

    public class WiimoteNotFoundException : WiimoteException {
        public WiimoteNotFoundException(string message) : base(message) {
        }
    }

    public enum InputReport { Buttons };

    public class WiimoteCollection : Collection<Wiimote> {
        public void FindAllWiimotes() {
            string path = Environment.GetEnvironmentVariable("WIIMOTE_STANDIN");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                throw new WiimoteNotFoundException("No Wiimote found: WIIMOTE_STANDIN names no file.");
            }
            Add(new Wiimote(path));
        }
    }

    public class Wiimote : IDisposable {
        public event EventHandler<WiimoteChangedEventArgs> WiimoteChanged;

        private readonly string path;
        private readonly object sync = new object();
        private readonly StringBuilder line = new StringBuilder();
        private ButtonState buttons;
        private byte battery;
        private StreamReader reader;
        private Thread follower;
        private volatile bool stopping;

        public Wiimote(string path) {
            this.path = path;
        }

        /// <summary>
        /// Takes the lines already in the file as the state at connection, then follows the file.
        /// </summary>
        public void Connect() {
            if (reader != null) return;
            try {
                reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                ReadAvailable(false);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                throw new WiimoteException("Cannot read " + path, e);
            }
            stopping = false;
            follower = new Thread(() => {
                while (!stopping) {
                    if (!ReadAvailable(true)) Thread.Sleep(20);
                }
            }) { IsBackground = true };
            follower.Start();
        }

        // Every line is already a report of one change.
        public void SetReportType(InputReport type, bool continuous) {
        }

        public void GetStatus() {
            lock (sync) Raise();
        }

        public void SetLEDs(int leds) {
            Console.Error.WriteLine("Wiimote LEDs: " + Convert.ToString(leds & 15, 2).PadLeft(4, '0'));
        }

        public void Dispose() {
            stopping = true;
            follower?.Join();
            follower = null;
            reader?.Dispose();
            reader = null;
        }

        // Reports each whole line the file holds now, or at connection takes every line as the
        // state without raising; returns whether anything was read.
        private bool ReadAvailable(bool raise) {
            bool any = false;
            int c;
            while ((c = reader.Read()) != -1) {
                any = true;
                if (c == '\n') {
                    Report(raise);
                } else if (c != '\r') {
                    line.Append((char)c);
                }
            }
            if (!raise && line.Length > 0) Report(false);
            return any;
        }

        private void Report(bool raise) {
            lock (sync) {
                string text = line.ToString();
                line.Clear();
                object held = new ButtonState();
                bool named = false;
                foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
                    if (byte.TryParse(word, out byte level)) {
                        battery = level;
                    } else if (typeof(ButtonState).GetField(word) is FieldInfo field) {
                        field.SetValue(held, true);
                        named = true;
                    }
                }
                if (named || text.Trim().Length == 0) buttons = (ButtonState)held;
                if (raise) Raise();
            }
        }

        private void Raise() {
            WiimoteState state = new WiimoteState { ButtonState = buttons, BatteryRaw = battery };
            WiimoteChanged?.Invoke(this, new WiimoteChangedEventArgs(state));
        }
    }
}
