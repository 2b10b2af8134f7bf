/*
 * Friend request from RequestUser to ResponseUser; accepting it maps it into two Friend rows.
 */
namespace IM_API.Models;

public class FriendRequest
{
    public int Id { get; set; }

    public int RequestUser { get; set; }

    public int ResponseUser { get; set; }

    /// <summary>
    /// 申请状态：0 待处理，1 已同意
    /// </summary>
    public sbyte State { get; set; }

    public string? Description { get; set; }

    public string RemarkName { get; set; } = null!;
}
