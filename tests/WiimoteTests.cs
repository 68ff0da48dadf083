/*
 * Tests CSWiimote in two ways: by calling its WiimoteChanged handler directly with built reports,
 * and by connecting to the file named by WIIMOTE_STANDIN and appending lines to it. Every callback
 * lands in the calls list as (obj, button, pressed). MockWiimote is checked only for connect and
 * disconnect results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WiimoteHandler;
using WiimoteLib;
using Xunit;

public class WiimoteTests {
    private readonly List<(IntPtr, WiimoteButton, bool)> calls = new List<(IntPtr, WiimoteButton, bool)>();

    /// <summary>
    /// The lock matters because, once connected to the file, callbacks come from WiimoteLib's
    /// follower thread rather than the test thread.
    /// </summary>
    private void Record(IntPtr subject, WiimoteButton changed, bool isPressed) {
        lock (calls) calls.Add((subject, changed, isPressed));
    }

    private static WiimoteChangedEventArgs Report(ButtonState buttons, byte battery) {
        return new WiimoteChangedEventArgs(new WiimoteState { ButtonState = buttons, BatteryRaw = battery });
    }

    [Fact]
    public void ButtonChangesReachTheCallbackOnce() {
        CSWiimote wiimote = new CSWiimote();
        wiimote.SetCallback(Record, (IntPtr)42);
        ButtonState held = new ButtonState { A = true, Home = true };

        // A and Home pressed together are expected as two calls, A first, each with the obj 42
        // given to SetCallback.
        wiimote.WiimoteChanged(null, Report(held, 180));
        Assert.Equal(new[] { ((IntPtr)42, WiimoteButton.A, true), ((IntPtr)42, WiimoteButton.Home, true) }, calls);
        Assert.Equal(180, wiimote.BatteryState);

        // An identical report must add no calls, so only changes reach the callback.
        wiimote.WiimoteChanged(null, Report(held, 180));
        Assert.Equal(2, calls.Count);

        // Releasing A alone should give exactly one more call: A, released.
        held.A = false;
        wiimote.WiimoteChanged(null, Report(held, 180));
        Assert.Equal(((IntPtr)42, WiimoteButton.A, false), calls[2]);
    }

    [Fact]
    public void NativeFunctionPointerIsCalledWithObj() {
        WiiCallback callback = Record;
        CSWiimote wiimote = new CSWiimote();
        wiimote.SetCallback(Marshal.GetFunctionPointerForDelegate(callback), (IntPtr)7);

        wiimote.WiimoteChanged(null, Report(new ButtonState { Two = true }, 0));
        Assert.Equal(new[] { ((IntPtr)7, WiimoteButton.Two, true) }, calls);
        // Keeps the delegate alive until after the call through its function pointer.
        GC.KeepAlive(callback);
    }

    [Fact]
    public void ConnectFollowsTheStandIn() {
        string file = Path.GetTempFileName();
        CSWiimote wiimote = new CSWiimote();
        wiimote.SetCallback(Record, IntPtr.Zero);
        try {
            // Appending ".none" names no existing file, so FindAllWiimotes throws and Connect is
            // expected to return false.
            Environment.SetEnvironmentVariable("WIIMOTE_STANDIN", file + ".none");
            Assert.False(wiimote.Connect());
            Assert.False(wiimote.Disconnect());

            // The line already in the file is read at connection without raising, so battery
            // becomes 200 while calls stays empty.
            File.WriteAllText(file, "200\n");
            Environment.SetEnvironmentVariable("WIIMOTE_STANDIN", file);
            Assert.True(wiimote.Connect());
            Assert.True(wiimote.Connect());
            Assert.True(wiimote.IsConnected());
            Assert.Equal(200, wiimote.BatteryState);
            Assert.Equal(1, wiimote.LEDStatus);
            wiimote.LEDStatus = 17;
            Assert.Equal(1, wiimote.LEDStatus);
            wiimote.LEDStatus = -1;
            Assert.Equal(15, wiimote.LEDStatus);

            // Polling runs every 20 ms, so the loop waits up to 5 s for the press of B and the
            // release that the empty line brings.
            File.AppendAllText(file, "B\n");
            File.AppendAllText(file, "\n");
            for (int waited = 0; waited < 5000 && calls.Count < 2; waited += 20) Thread.Sleep(20);

            Assert.True(wiimote.Disconnect());
            Assert.Equal(new[] { (IntPtr.Zero, WiimoteButton.B, true), (IntPtr.Zero, WiimoteButton.B, false) }, calls);
            Assert.False(wiimote.IsConnected());
            Assert.False(wiimote.Disconnect());
        } finally {
            // Clearing the variable keeps other tests from finding this file.
            Environment.SetEnvironmentVariable("WIIMOTE_STANDIN", null);
            File.Delete(file);
        }
    }

    [Fact]
    public void MockConnectsOnlyWhenBuiltToConnect() {
        IWiimote mock = new MockWiimote(true);
        Assert.True(mock.Connect());
        Assert.True(mock.IsConnected());
        Assert.True(mock.Disconnect());
        Assert.False(mock.Disconnect());

        mock = new MockWiimote(false);
        Assert.False(mock.Connect());
        Assert.False(mock.IsConnected());
        Assert.False(mock.Disconnect());
    }
}
