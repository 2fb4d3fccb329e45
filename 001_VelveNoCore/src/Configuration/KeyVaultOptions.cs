/*
 * Holds the vault Uri and tenant id bound from the KeyVault section.
 */
namespace VelveNo.Core.Configuration;

public sealed class KeyVaultOptions
{
    public const string ConfigurationSection = "KeyVault";

    public string? Uri { get; set; }

    public string? TenantId { get; set; }
}
