/*
 * EF Core context holding the five tables; primary keys come from the Id convention, and one
 * column gets an explicit collation.
 */
using Microsoft.EntityFrameworkCore;

namespace IM_API.Models;

public class ImContext : DbContext
{
    public ImContext(DbContextOptions<ImContext> options) : base(options)
    {
    }

    public virtual DbSet<User> Users { get; set; }

    public virtual DbSet<Friend> Friends { get; set; }

    public virtual DbSet<FriendRequest> FriendRequests { get; set; }

    public virtual DbSet<Group> Groups { get; set; }

    public virtual DbSet<GroupMember> GroupMembers { get; set; }

    /// <summary>
    /// The binary collation keeps "Alice" and "alice" distinct, which login and the registration
    /// duplicate check both depend on.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // 用户名区分大小写
        modelBuilder.Entity<User>().Property(u => u.Username).UseCollation("utf8mb4_bin");
    }
}
