/*
 * Declares the contract shared by the real and mock controllers, together with the callback
 * signature and the set of buttons used to report changes through COM.
 */
using System;

using WiimoteLib;

namespace WiimoteHandler {
    [System.Runtime.InteropServices.GuidAttribute("0efac265-dbfa-4947-885b-4c683b6758be")]
    public interface IWiimote {
        bool Connect();
        bool Disconnect();
        bool IsConnected();

        void SetCallback(IntPtr funcPtr, IntPtr objPointer);
        void SetCallback(WiiCallback aDelegate, IntPtr objPointer);
        void WiimoteChanged(object sender, WiimoteLib.WiimoteChangedEventArgs args);
        int LEDStatus { get; set; }
        byte BatteryState { get; }
    }



    // Callback definitions
    [System.Runtime.InteropServices.GuidAttribute("591f2aa5-f49d-41d2-8566-e41390109026")]
    public delegate void WiiCallback(IntPtr subject, WiimoteButton changed, bool isPressed);

    /// <summary>
    /// Values run from A as 0 to Home as 10, which is the order CSWiimote reports changes in.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("c0d75578-a4a0-4f3a-8246-38f6c2a8609b")]
    public enum WiimoteButton { A, B, Up, Down, Left, Right, Plus, Minus, One, Two, Home };

}
