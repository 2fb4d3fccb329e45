namespace VelveNo.Models.Content;

/// <summary>
/// Source of loaded content - indicates whether content comes from
/// embedded defaults or an operator-supplied override.
/// </summary>
public enum ContentSource
{
	/// <summary>
	/// Content loaded from embedded resource.
	/// </summary>
	Embedded,

	/// <summary>
	/// Content loaded from an operator override.
	/// </summary>
	Override
}
