namespace VelveNo.Models.Account;

/// <summary>
/// Login request DTO
/// </summary>
public class LoginModel
{
	/// <summary>
	/// Both fields are nullable, so handlers must check for missing values themselves.
	/// </summary>
	public string? Username { get; set; }
	public string? Password { get; set; }
}

/// <summary>
/// Registration request DTO
/// </summary>
public class RegisterModel
{
	public string? Username { get; set; }
	public string? Email { get; set; }
	public string? Password { get; set; }
}
