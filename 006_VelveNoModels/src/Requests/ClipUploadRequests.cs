namespace VelveNo.Models.Requests;

// The clip-share upload requests that Core's IClipShareService takes. Only the interface names
// them: no code here reads or writes their members.

public class ClipUploadRequest { }

public class ClipUploadCompleteRequest { }

public class ClipUploadAbortRequest { }
