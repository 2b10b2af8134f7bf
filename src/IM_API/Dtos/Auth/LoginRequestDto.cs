/*
 * Holds the credentials LoginAsync matches against the Users table.
 */
namespace IM_API.Dtos.Auth;

public class LoginRequestDto
{
    public string Username { get; set; } = null!;

    public string Password { get; set; } = null!;
}
