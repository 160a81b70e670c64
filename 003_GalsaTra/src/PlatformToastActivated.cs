/*
 * Wraps an optional callback as a COM-visible object so a toast's Activated event can call managed
 * code.
 */
using System.Runtime.InteropServices;
namespace GalsaTra;

// COM-visible activation handler registered on a toast; a click runs the
// supplied callback, whose failures are swallowed.
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class PlatformToastActivated : IPlatformToastActivated
{
    private readonly Action? _clicked;

    internal PlatformToastActivated(Action? clicked)
    {
        _clicked = clicked;
    }

    public int Invoke(nint sender, nint args)
    {
        try
        {
            Action? clicked = _clicked;
            if (clicked != null) clicked();
        }
        catch { }
        // Zero is S_OK, so the caller never sees an error, even when the callback threw.
        return 0;
    }
}
