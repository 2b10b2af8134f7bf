/*
 * Stored account row; OnlineStatus is the database column and OnlineStatusEnum is a typed view of
 * it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IM_API.Models;

public class User
{
    public int Id { get; set; }

    public string Username { get; set; } = null!;

    public string Password { get; set; } = null!;

    public string? NickName { get; set; }

    /// <summary>
    /// 在线状态（数据库字段）
    /// </summary>
    public sbyte OnlineStatus { get; set; }

    /// <summary>
    /// Not mapped to a column; AutoMapper fills UserInfoDto.OnlineStatusEnum from it by name, 0
    /// giving Offline and 1 giving Online.
    /// </summary>
    [NotMapped]
    public UserOnlineStatus OnlineStatusEnum
    {
        get => (UserOnlineStatus)OnlineStatus;
        set => OnlineStatus = (sbyte)value;
    }
}
