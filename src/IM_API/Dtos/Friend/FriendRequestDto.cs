/*
 * Body of a friend request; the service copies FromUserId into RequestUser and ToUserId into
 * ResponseUser.
 */
namespace IM_API.Dtos.Friend;

public class FriendRequestDto
{
    public int FromUserId { get; set; }

    public int ToUserId { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// 发起人给对方的备注名
    /// </summary>
    public string RemarkName { get; set; } = null!;
}
