namespace VelveNo.Models.Sync;

/// <summary>
/// Upload complete request.
/// </summary>
public class UploadCompleteDto
{
    /// <summary>
    /// Is raw video uploaded.
    /// </summary>
    public bool IsRawVideoUploaded { get; set; }

    /// <summary>
    /// Is input data uploaded.
    /// </summary>
    public bool IsInputDataUploaded { get; set; }
}
