using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Selrivio.Core;

/// <summary>
/// The phone's trackpad and keyboard (RemoteMsg.Input, JSON), injected with SendInput:
/// {kind:"move", dx, dy} relative pointer motion; {kind:"button", button:"left"|"right"|"middle",
/// down}; {kind:"wheel", delta} (120 per notch); {kind:"key", vk, down} a virtual-key code;
/// {kind:"text", text} typed characters.
/// </summary>
internal static class RemoteInput
{
    /// <summary>
    /// Fields are read without defaults, so a message missing one for its kind throws instead of
    /// sending a zeroed event. An unknown kind sends nothing.
    /// </summary>
    public static void Apply(byte[] payload)
    {
        var m = JsonNode.Parse(payload)!;
        // Text sends a down/up pair per UTF-16 unit, as a Unicode scan code with no virtual key:
        // "hi" gives four events. Null or empty text sends nothing.
        INPUT[] inputs = (string?)m["kind"] switch
        {
            "move" => [Mouse(MOUSEEVENTF_MOVE, (int)m["dx"]!, (int)m["dy"]!, 0)],
            "button" => [Mouse(ButtonFlag((string?)m["button"], (bool)m["down"]!), 0, 0, 0)],
            "wheel" => [Mouse(MOUSEEVENTF_WHEEL, 0, 0, (int)m["delta"]!)],
            "key" => [Key((ushort)(int)m["vk"]!, 0, (bool)m["down"]! ? 0 : KEYEVENTF_KEYUP)],
            "text" => ((string?)m["text"] ?? "")
                .SelectMany(c => new[] { Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) })
                .ToArray(),
            _ => [],
        };
        // Fewer inserted events than sent means another desktop (UAC, lock screen) blocked them.
        if (inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            AppState.Log("remote: input blocked");
    }

    /// <summary>
    /// Anything but "right" or "middle", null included, means the left button.
    /// </summary>
    private static uint ButtonFlag(string? button, bool down) => button switch
    {
        "right" => down ? 0x0008u : 0x0010u,   // MOUSEEVENTF_RIGHTDOWN / RIGHTUP
        "middle" => down ? 0x0020u : 0x0040u,  // MOUSEEVENTF_MIDDLEDOWN / MIDDLEUP
        _ => down ? 0x0002u : 0x0004u,         // MOUSEEVENTF_LEFTDOWN / LEFTUP
    };

    private static INPUT Mouse(uint flags, int dx, int dy, int data) => new()
    {
        type = INPUT_MOUSE,
        u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } }
    };

    private static INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } }
    };

    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_WHEEL = 0x0800;
    private const uint KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    /// <summary>
    /// Both members share offset 0 to match the native union. Marshal.SizeOf&lt;INPUT&gt; is passed
    /// as cbSize and must equal the native size, so keep the field types and order as declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);
}
