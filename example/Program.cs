using System;
using System.Runtime.InteropServices;

using WiimoteHandler;

// Does a native host's part: registers a function pointer, connects, sets the lights from
// standard input and disconnects at the first line that is not a number.
public static class Program {
    // Kept in a field so the delegate behind the function pointer lives for the whole run.
    private static readonly WiiCallback callback = (subject, changed, isPressed) =>
        Console.WriteLine(changed + (isPressed ? " pressed" : " released"));

    public static int Main(string[] args) {
        IWiimote wiimote = args.Length > 0 && args[0] == "mock" ? new MockWiimote() : new CSWiimote();
        wiimote.SetCallback(Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero);
        if (!wiimote.Connect()) {
            Console.WriteLine("No controller found.");
            return 1;
        }

        while (true) {
            Console.WriteLine("LEDs " + wiimote.LEDStatus + ", battery " + wiimote.BatteryState);
            if (!int.TryParse(Console.ReadLine(), out int leds)) break;
            wiimote.LEDStatus = leds;
        }
        wiimote.Disconnect();
        return 0;
    }
}
