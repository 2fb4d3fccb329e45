/*
 * Checks one category/key JSON value against the given entitlement caps and returns a
 * ValidationResult.
 */
using System.Text.Json;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public interface ISettingsValidator
{
    ValidationResult Validate(string category, string key, JsonElement value, EntitlementCaps caps);
}
