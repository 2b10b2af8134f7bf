/*
 * Lists the groups a user belongs to. Membership is tested with a subquery on GroupMembers. The
 * matching groups are then ordered by group Id, paged and mapped to GroupInfoDto.
 */
using AutoMapper;
using IM_API.Dtos.Group;
using IM_API.Models;
using MassTransit;
using Microsoft.EntityFrameworkCore;

namespace IM_API.Services;

public class GroupService
{
    private readonly ImContext _context;
    private readonly IMapper _mapper;
    private readonly ILogger<GroupService> _logger;
    private readonly IPublishEndpoint _publishEndpoint;
    private readonly UserService _userService;

    public GroupService(ImContext context, IMapper mapper, ILogger<GroupService> logger, IPublishEndpoint publishEndpoint, UserService userService)
    {
        _context = context;
        _mapper = mapper;
        _logger = logger;
        _publishEndpoint = publishEndpoint;
        _userService = userService;
    }

    /// <summary>
    /// 用户所在的群，按群 Id 排序，页码从 1 开始
    /// </summary>
    public async Task<List<GroupInfoDto>> GetGroupListAsync(int userId, int pageIndex, int pageSize, bool isDescending)
    {
        // An existence test rather than a join, so a group appears once even if the user has
        // several member rows for it.
        var query = _context.Groups.Where(g => _context.GroupMembers.Any(m => m.GroupId == g.Id && m.UserId == userId));
        query = isDescending ? query.OrderByDescending(g => g.Id) : query.OrderBy(g => g.Id);
        // Example: pageIndex 2 with pageSize 10 skips 10 groups and returns up to 10.
        return _mapper.Map<List<GroupInfoDto>>(await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync());
    }
}
