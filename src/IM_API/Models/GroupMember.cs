/*
 * Links one user to one group; the group list finds a user's groups through these rows.
 */
namespace IM_API.Models;

public class GroupMember
{
    public int Id { get; set; }

    public int GroupId { get; set; }

    public int UserId { get; set; }
}
