namespace VelveNo.WindowsApp.Core.Features.Connectivity.Domain;

public sealed class ConnectivityStateChangedEventArgs : EventArgs
{
    public ConnectivityStateChangedEventArgs(ConnectivityState oldState, ConnectivityState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public ConnectivityState OldState { get; }

    public ConnectivityState NewState { get; }
}
