/*
 * Stores one encrypted entitlements value per user, unique on UserGuid, with its last update time.
 */
using System;

namespace VelveNo.WindowsApp.Data.Models;

public class LocalEntitlementsCache
{
    public int Id { get; set; }
    public Guid UserGuid { get; set; }
    public string EncryptedData { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
