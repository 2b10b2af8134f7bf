/*
 * Handles login and registration against the Users table. Login looks up a row that matches both
 * username and password, then caches the user's info under the same key UserService reads, so a
 * later GetUserInfoAsync is served from Redis. Registration rejects a username that is already
 * taken, then inserts the mapped User.
 */
using AutoMapper;
using IM_API.Dtos.Auth;
using IM_API.Dtos.User;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using Microsoft.EntityFrameworkCore;

namespace IM_API.Services;

public class AuthService
{
    private readonly ImContext _context;
    private readonly ILogger<AuthService> _logger;
    private readonly IMapper _mapper;
    private readonly ICacheService _cacheService;

    public AuthService(ImContext context, ILogger<AuthService> logger, IMapper mapper, ICacheService cacheService)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _cacheService = cacheService;
    }

    /// <summary>
    /// 登录：用户名（区分大小写）与密码都匹配才成功，用户信息写入缓存
    /// </summary>
    public async Task<UserInfoDto> LoginAsync(LoginRequestDto dto)
    {
        // Both conditions run in one query, so a wrong username and a wrong password give the same
        // error.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == dto.Username && u.Password == dto.Password)
            ?? throw new BaseException("用户名或密码错误");
        var userInfo = _mapper.Map<UserInfoDto>(user);
        // Written without an expiry; the entry stays until UserService removes it on an update.
        await _cacheService.SetAsync(UserService.UserCacheKey(user.Id), userInfo);
        _logger.LogInformation("用户 {Username} 登录", user.Username);
        return userInfo;
    }

    /// <summary>
    /// 注册：用户名已存在时抛出异常
    /// </summary>
    public async Task<UserInfoDto> RegisterAsync(RegisterRequestDto dto)
    {
        // 在查询之外读取用户名，dto 为 null 时抛出 NullReferenceException
        var username = dto.Username;
        if (await _context.Users.AnyAsync(u => u.Username == username))
        {
            throw new BaseException("用户名已存在");
        }
        // Only Username and Password are copied; OnlineStatus stays 0, which is Offline, and the
        // database sets Id on save.
        var user = _mapper.Map<User>(dto);
        _context.Users.Add(user);
        await _context.SaveChangesAsync();
        _logger.LogInformation("用户 {Username} 注册", user.Username);
        // Mapped after SaveChangesAsync so the returned Id is the generated one.
        return _mapper.Map<UserInfoDto>(user);
    }
}
