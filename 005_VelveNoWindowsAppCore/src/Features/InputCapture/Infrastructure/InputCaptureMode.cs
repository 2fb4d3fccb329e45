namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Input capture source. <see cref="Auto"/> (the default) polls the controller only when one has been
/// seen stable-connected+active within the one-time first-capture window on this Monitor process;
/// otherwise it falls back to KBM (the detected mode). Pinning the server value to
/// <see cref="Controller"/> or <see cref="Kbm"/> opts into the corresponding path with no auto-detect.
/// </summary>
public enum InputCaptureMode
{
    /// <summary>Default: poll controller only when one has ever been device-seen & active-stable,
    /// within the one-time first-capture window on this Monitor process, else fall back to KBM.</summary>
    Auto = 0,

    /// <summary>Force the controller-polling + cache + FCtx-evaluator path; no GDK at launch.</summary>
    Controller = 1,

    /// <summary>Force the KBM GetAsyncKeyState/WM_* path.</summary>
    Kbm = 2,
}
