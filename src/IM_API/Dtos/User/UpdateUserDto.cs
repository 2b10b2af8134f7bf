/*
 * Body for a user update; its NickName is copied onto the stored User, including a null value.
 */
namespace IM_API.Dtos.User;

public class UpdateUserDto
{
    public string? NickName { get; set; }
}
