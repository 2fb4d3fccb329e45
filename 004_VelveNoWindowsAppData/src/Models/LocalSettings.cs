/*
 * Stores one JSON value per user, category and key; a unique index keeps that triple distinct, and
 * UserGuid is stored as text.
 */
using System;

namespace VelveNo.WindowsApp.Data.Models;

public class LocalSettings
{
    public int Id { get; set; }
    public string UserGuid { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string ValueJson { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
