/*
 * Public user data, returned by the API and also cached under the user key; it has no Password
 * member.
 */
using IM_API.Models;

namespace IM_API.Dtos.User;

public class UserInfoDto
{
    public int Id { get; set; }

    public string Username { get; set; } = null!;

    public string? NickName { get; set; }

    public UserOnlineStatus OnlineStatusEnum { get; set; }
}
