/*
 * Friendship row stored once per direction: UserId owns the row and FriendId is the other user.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IM_API.Models;

public class Friend
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int FriendId { get; set; }

    /// <summary>
    /// 好友状态（数据库字段）
    /// </summary>
    public sbyte Status { get; set; }

    /// <summary>
    /// Not mapped to a column, so queries filter on Status instead; EF Core can't turn this
    /// property into SQL.
    /// </summary>
    [NotMapped]
    public FriendStatus StatusEnum
    {
        get => (FriendStatus)Status;
        set => Status = (sbyte)value;
    }

    public string RemarkName { get; set; } = null!;
}
