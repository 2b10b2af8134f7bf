/*
 * Group fields returned by the group list, mapped one to one from Group.
 */
namespace IM_API.Dtos.Group;

public class GroupInfoDto
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string Avatar { get; set; } = null!;
}
