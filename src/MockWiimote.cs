/*
 * Imitates a controller without hardware. The constructor flag decides what Connect and Disconnect
 * return, callbacks and report events are ignored, and LEDStatus and BatteryState are plain stored
 * values with no masking.
 */
using System;
using System.Runtime.InteropServices;

namespace WiimoteHandler {
    [ComVisible(false)]
    public class MockWiimote : IWiimote {
        private bool canConnect;
        private bool isConnected;

        public int LEDStatus { get; set; }
        public byte BatteryState { get; set; }

        public MockWiimote() : this(true) {
        }

        public MockWiimote(bool shouldConnect) {
            canConnect = shouldConnect;
            isConnected = false;
        }

        public bool Connect() {
            // The object is marked connected even when Connect returns false, so
            // MockWiimote(false) gives false from Connect, IsConnected and Disconnect.
            isConnected = true;
            return canConnect;
        }

        public bool Disconnect() {
            if (isConnected) {
                isConnected = false;
                return canConnect;
            }

            return false;
        }

        public bool IsConnected() {
            return canConnect && isConnected;
        }


        public void SetCallback(IntPtr callback, IntPtr obj) {
        }

        public void SetCallback(WiiCallback aDelegate, IntPtr obj) {
        }

        public void WiimoteChanged(object sender, WiimoteLib.WiimoteChangedEventArgs args) {
        }
    }
}
