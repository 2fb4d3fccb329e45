/*
 * Port that hands out the default VelveNoAppSettings value.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

public interface IDefaultSettingsProvider
{
    VelveNoAppSettings GetDefaults();
}
