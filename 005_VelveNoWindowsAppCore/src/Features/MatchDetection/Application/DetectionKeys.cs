namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Canonical keys for extraction input metadata and ocr_results/entities extraction rows. Operator
/// pipeline documents reference these same strings; they are a stable contract and must not change.
/// </summary>
public static class DetectionKeys
{
    // Pipeline input
    public const string OcrResults = "ocr_results";

    // OCR result row fields (extractor input rows)
    public const string Text = "text";
    /// <summary>
    /// Row field keys are matched against operator pipeline documents by exact string, so the
    /// lowercase snake_case spelling is part of the contract.
    /// </summary>
    public const string Confidence = "confidence";
    public const string Category = "category";

    // Extraction output
    public const string Type = "type";
    /// <summary>
    /// Output keys share one string space with the row fields above; a new key must not reuse an
    /// existing value.
    /// </summary>
    public const string Value = "value";
    public const string Source = "source";
    public const string RegionId = "region_id";
    public const string Keywords = "keywords";
    public const string Patterns = "patterns";
    public const string Entities = "entities";
    public const string Name = "name";
    public const string Groups = "groups";
    public const string Attributes = "attributes";
}
