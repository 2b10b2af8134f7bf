/*
 * Shape returned for each friend row, filled from Friend by matching member names.
 */
namespace IM_API.Dtos.Friend;

public class FriendInfoDto
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int FriendId { get; set; }

    public string RemarkName { get; set; } = null!;
}
