namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// One poll of a controller: sticks in [-1, 1] (up is negative on Y, as SDL reports it), triggers in
/// [0, 1], and the indices of the pressed buttons (SDL_GamepadButton order).
/// </summary>
public sealed record ControllerState(
    float LeftStickX,
    float LeftStickY,
    float RightStickX,
    float RightStickY,
    float LeftTrigger,
    float RightTrigger,
    IReadOnlyList<int> PressedButtons);
