/*
 * Group row; which users belong to it is kept separately in GroupMember rows.
 */
namespace IM_API.Models;

public class Group
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string Avatar { get; set; } = null!;
}
