using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Source-capture selection policy. Pure and host-agnostic: a session records WHICHEVER of
/// gamepad/KBM is present, so this resolves the availability (user setting AND detected
/// device) into the <see cref="InputCaptureMode"/> to record. Returns <c>null</c> when no
/// source is available, since there is nothing to record.
/// </summary>
public static class InputCaptureSelection
{
    /// <summary>
    /// Resolves settings + detection into a capture mode. Inputs are the ACTUAL
    /// availability - the user setting already ANDed with the detected-device state.
    /// An explicit Controller or Kbm request resolves only to that source.
    /// </summary>
    public static InputCaptureMode? Resolve(bool controllerOn, bool keyboardMouseOn, InputCaptureMode requested)
        => requested == InputCaptureMode.Controller ? (controllerOn ? InputCaptureMode.Controller : null)
            : requested == InputCaptureMode.Kbm ? (keyboardMouseOn ? InputCaptureMode.Kbm : null)
            : (controllerOn, keyboardMouseOn) switch
            {
                (true, true) => InputCaptureMode.Auto,
                (true, false) => InputCaptureMode.Controller,
                (false, true) => InputCaptureMode.Kbm,
                _ => null
            };
}
