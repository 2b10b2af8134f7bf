/*
 * Carries a new account's username and password, which AutoMapper copies into a User.
 */
namespace IM_API.Dtos.Auth;

public class RegisterRequestDto
{
    public string Username { get; set; } = null!;

    public string Password { get; set; } = null!;
}
