/*
 * Compile-time build constants: environment name, mock-service switch, API base address and IPC
 * pipe name.
 */
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Configuration;

public static class BuildConfig
{
    public const string Environment = "Production";
    public const bool UseMockServices = false;
    
    public const string ApiBaseUrl = "https://api.service.example";
    /// <summary>
    /// Both ends of the named pipe must use this exact name to connect.
    /// </summary>
    public const string IpcPipeName = "velveno-ipc-v1";

}
