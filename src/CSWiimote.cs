/*
 * Wraps the first controller WiimoteLib finds behind IWiimote and turns its button reports into
 * one callback per button that changed. Connect picks the controller, asks for button reports,
 * subscribes WiimoteChanged and lights the first LED. Each report then updates BatteryState,
 * compares the buttons with the previous report and calls the delegate stored by SetCallback.
 * SetCallback should therefore run before Connect, since reports can arrive as soon as the handler
 * is subscribed. Disconnect disposes the controller, so the next Connect searches again.
 */
using System;
using System.Collections.Generic;

using WiimoteLib;

namespace WiimoteHandler {
    [System.Runtime.InteropServices.GuidAttribute("8159828a-38bc-4956-8861-cac237247b4f")]
    public class CSWiimote : IWiimote {

        /// <summary>
        /// The delegate is invoked once per changed button, and objDelegate is the pointer passed
        /// back to it as its first argument.
        /// </summary>
        private WiiCallback myDelegate;
        private IntPtr objDelegate;
        private Wiimote wm;
        /// <summary>
        /// Holds the buttons from the previous report, the baseline each new report is compared
        /// with to find presses and releases.
        /// </summary>
        private ButtonState lastState;

        private bool m_bIsConnected;

        public CSWiimote() {
            myDelegate = null;
            wm = null;
            m_bIsConnected = false;
        }

        private int nLEDStatus;
        public int LEDStatus {
            get { return nLEDStatus; }
            set {
                // Only the four low bits are kept, one per light, so 17 becomes 1 and -1 becomes 15.
                // Throws if called before Connect has set wm.
                value &= 15;
                wm.SetLEDs(value);
                nLEDStatus = value;
            }
        }

        private byte byBatteryState;
        public byte BatteryState {
            get { return byBatteryState; }
            private set { byBatteryState = value; }
        }

        /// <summary>
        /// Returns false when no controller is found or the library reports an error. A call while
        /// connected changes nothing and returns true.
        /// </summary>
        public bool Connect() {
            if (m_bIsConnected) return true;
            try {
                // The search runs only on the first call or after Disconnect; a controller found
                // by an earlier failed attempt is reused. Index 0 is the first controller found.
                if (wm == null) {
                    WiimoteCollection mWC = new WiimoteCollection();
                    mWC.FindAllWiimotes();
                    wm = mWC[0];
                }

                wm.Connect();
                // Passing false turns off continuous reporting, so reports come when the buttons
                // change.
                wm.SetReportType(InputReport.Buttons, false);
                wm.WiimoteChanged += WiimoteChanged;
                wm.GetStatus();
                // This goes through the property, so the lights are set on the device and not just
                // in the field.
                LEDStatus = 1;
                // The flag is set last, so an exception from any step above leaves the object
                // reporting disconnected.
                m_bIsConnected = true;
            } catch (WiimoteNotFoundException) {
                m_bIsConnected = false;
                return false;
            } catch (WiimoteException) {
                m_bIsConnected = false;
                return false;
            }

            return true;
        }

        public bool Disconnect() {
            if (!m_bIsConnected)
            {
                return false;
            }
            try {
                wm.Dispose();
                // Dropping the reference forces a fresh search on the next Connect.
                wm = null;
                m_bIsConnected = false;
            } catch (WiimoteNotFoundException) {
                return false;
            } catch (WiimoteException) {
                return false;
            }

            return true;
        }

        public bool IsConnected() {
            if (m_bIsConnected) return true;
            return false;
        }

        /// <summary>
        /// Turns a native function pointer into a WiiCallback, so unmanaged callers can register a
        /// plain function.
        /// </summary>
        public void SetCallback(IntPtr funcPtr, IntPtr obj) {
            SetCallback(System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<WiiCallback>(funcPtr), obj);
        }

        public void SetCallback(WiiCallback aDelegate, IntPtr obj) {
            myDelegate = aDelegate;
            objDelegate = obj;
        }

        public void WiimoteChanged(object sender, WiimoteLib.WiimoteChangedEventArgs args) {
            // The battery value is updated on every report, even one with no button change.
            BatteryState = args.WiimoteState.BatteryRaw;

            // Changes are collected first and delivered afterwards in the enum's order. For
            // example, pressing A and releasing Home in one report gives (A, true) and then (Home,
            // false).
            List<KeyValuePair<WiimoteButton, bool>> changedButtons = new List<KeyValuePair<WiimoteButton,bool>>();
            ButtonState newState = args.WiimoteState.ButtonState;
            if (newState.A != lastState.A) {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.A, newState.A));
            }

            if (newState.B != lastState.B)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.B, newState.B));
            }

            if (newState.Up != lastState.Up)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Up, newState.Up));
            }

            if (newState.Down != lastState.Down)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Down, newState.Down));
            }

            if (newState.Left != lastState.Left)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Left, newState.Left));
            }

            if (newState.Right != lastState.Right)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Right, newState.Right));
            }
            
            if (newState.Plus != lastState.Plus)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Plus, newState.Plus));
            }

            if (newState.Minus != lastState.Minus)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Minus, newState.Minus));
            }

            if (newState.One != lastState.One)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.One, newState.One));
            }

            if (newState.Two != lastState.Two)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Two, newState.Two));
            }

            if (newState.Home != lastState.Home)
            {
                changedButtons.Add(new KeyValuePair<WiimoteButton,bool>(WiimoteButton.Home, newState.Home));
            }


            // Each call receives the pointer given to SetCallback, so a delegate must be
            // registered before any button changes.
            foreach (KeyValuePair<WiimoteButton, bool> change in changedButtons) {
                myDelegate.Invoke(objDelegate, change.Key, change.Value);
            }

            // The baseline is saved after the callbacks, so the next report is compared with this
            // one. If a callback throws, the old baseline stays.
            this.lastState = newState;
        }
    }
}
