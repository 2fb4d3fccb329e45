namespace VelveNo.WindowsApp.Core.Host.Startup;

public enum StartupStages
{
    /// <summary>
    /// Gaps of ten allow a stage to be inserted without renumbering; only the relative order
    /// matters.
    /// </summary>
    Infrastructure = 0,
    DataAccess = 10,
    /// <summary>The database migration's name for the data-access stage.</summary>
    Database = DataAccess,
    Messaging = 20,
    Consumers = 30,
    Producers = 40,
    Api = 50,
    Background = 60
}
