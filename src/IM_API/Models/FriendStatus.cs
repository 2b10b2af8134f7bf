namespace IM_API.Models;

/// <summary>
/// 好友关系状态
/// </summary>
public enum FriendStatus
{
    Normal,
    Block
}
