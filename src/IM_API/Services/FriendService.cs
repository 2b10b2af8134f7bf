/*
 * Manages friend requests and friendships. Sending checks that both users exist and that no
 * request in the same direction is pending, then saves the request and publishes it on the bus.
 * Accepting marks the request accepted and inserts one Friend row per direction in a single save.
 * Blocking changes the status of one row, and listing pages through a user's rows that are not
 * blocked.
 */
using AutoMapper;
using IM_API.Dtos.Friend;
using IM_API.Exceptions;
using IM_API.Models;
using MassTransit;
using Microsoft.EntityFrameworkCore;

namespace IM_API.Services;

public class FriendService
{
    private readonly ImContext _context;
    private readonly ILogger<FriendService> _logger;
    private readonly IMapper _mapper;
    private readonly IPublishEndpoint _publishEndpoint;

    public FriendService(ImContext context, ILogger<FriendService> logger, IMapper mapper, IPublishEndpoint publishEndpoint)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _publishEndpoint = publishEndpoint;
    }

    /// <summary>
    /// 发起好友申请，保存后发布申请消息，返回申请 Id
    /// </summary>
    public async Task<int> SendFriendRequestAsync(FriendRequestDto dto)
    {
        // Two separate existence queries, one for the sender and one for the receiver, both
        // reporting the same error.
        if (!await _context.Users.AnyAsync(u => u.Id == dto.FromUserId) || !await _context.Users.AnyAsync(u => u.Id == dto.ToUserId))
        {
            throw new BaseException("用户不存在");
        }
        // Only a pending request from the same sender to the same receiver counts; a request in
        // the opposite direction is still allowed.
        if (await _context.FriendRequests.AnyAsync(r => r.RequestUser == dto.FromUserId && r.ResponseUser == dto.ToUserId && r.State == 0))
        {
            throw new BaseException("好友申请已发送，请勿重复申请");
        }
        // AutoMapper copies only Description and RemarkName, so the user ids and the state are set
        // by hand.
        var request = _mapper.Map<FriendRequest>(dto);
        request.RequestUser = dto.FromUserId;
        request.ResponseUser = dto.ToUserId;
        request.State = 0;
        _context.FriendRequests.Add(request);
        await _context.SaveChangesAsync();
        // Published after saving so the message carries the Id the database generated.
        await _publishEndpoint.Publish(request);
        _logger.LogInformation("用户 {From} 向 {To} 发起好友申请", dto.FromUserId, dto.ToUserId);
        return request.Id;
    }

    /// <summary>
    /// 同意好友申请：双方各添加一条好友记录
    /// </summary>
    public async Task AcceptFriendRequestAsync(int requestId)
    {
        // Filtering on State 0 makes an accepted request report as not existing, so a second
        // accept adds no duplicate rows.
        var request = await _context.FriendRequests.FirstOrDefaultAsync(r => r.Id == requestId && r.State == 0)
            ?? throw new BaseException("好友申请不存在");
        request.State = 1;
        var friend = _mapper.Map<Friend>(request);
        // Example: a request from user 5 to user 9 gives rows (UserId 9, FriendId 5) and (UserId
        // 5, FriendId 9), both with the request's RemarkName and Status 0.
        _context.Friends.AddRange(friend, new Friend { UserId = friend.FriendId, FriendId = friend.UserId, RemarkName = friend.RemarkName });
        // One save stores the state change and both new rows together.
        await _context.SaveChangesAsync();
    }

    public async Task BlockFriendAsync(int friendId)
    {
        // Looks up by the friend row's Id, not by a user id, so only this direction's row is
        // blocked.
        var friend = await _context.Friends.FindAsync(friendId) ?? throw new BaseException("好友关系不存在");
        friend.StatusEnum = FriendStatus.Block;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// 好友列表（不含已拉黑），按 Id 排序，页码从 1 开始
    /// </summary>
    public async Task<List<FriendInfoDto>> GetFriendListAsync(int userId, int page, int limit, bool desc)
    {
        // Filters on the Status column because StatusEnum is not mapped.
        var query = _context.Friends.Where(f => f.UserId == userId && f.Status == (sbyte)FriendStatus.Normal);
        query = desc ? query.OrderByDescending(f => f.Id) : query.OrderBy(f => f.Id);
        // Example: page 3 with limit 20 skips 40 rows and takes the next 20.
        return _mapper.Map<List<FriendInfoDto>>(await query.Skip((page - 1) * limit).Take(limit).ToListAsync());
    }
}
