namespace IM_API.Models;

/// <summary>
/// 用户在线状态
/// </summary>
public enum UserOnlineStatus
{
    Offline,
    Online
}
