/*
 * Reads and updates user accounts. A lookup by Id checks the cache first: the info under
 * "user:{id}" is returned if present, and otherwise it is loaded from the database and stored.
 * Changes to fields that UserInfoDto carries go through SaveAndClearCacheAsync, which saves and
 * then drops the cached entry so the next read reloads it. A lookup by username skips the cache.
 */
using AutoMapper;
using IM_API.Dtos.User;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using Microsoft.EntityFrameworkCore;
using StackExchange.Redis;

namespace IM_API.Services;

public class UserService
{
    private readonly ImContext _context;
    private readonly ILogger<UserService> _logger;
    private readonly IMapper _mapper;
    private readonly ICacheService _cacheService;
    private readonly IConnectionMultiplexer _redis;

    public UserService(ImContext context, ILogger<UserService> logger, IMapper mapper, ICacheService cacheService, IConnectionMultiplexer redis)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _cacheService = cacheService;
        _redis = redis;
    }

    // Moq 只能代理有无参构造函数的类（GroupServiceTests 中 new Mock<UserService>()），依赖注入仍使用上面的构造函数
    protected UserService() : this(null!, null!, null!, null!, null!)
    {
    }

    /// <summary>
    /// 用户信息的缓存键
    /// </summary>
    public static string UserCacheKey(int id) => $"user:{id}";

    /// <summary>
    /// 按 Id 获取用户信息，先读缓存，未命中时查数据库并写入缓存
    /// </summary>
    public async Task<UserInfoDto> GetUserInfoAsync(int id)
    {
        // Example: id 7 reads the key "user:7", the same key AuthService.LoginAsync writes.
        var cached = await _cacheService.GetAsync<UserInfoDto>(UserCacheKey(id));
        if (cached != null)
        {
            return cached;
        }
        // FindUserAsync throws a BaseException for an unknown id, so nothing gets cached for that
        // id.
        var userInfo = _mapper.Map<UserInfoDto>(await FindUserAsync(id));
        await _cacheService.SetAsync(UserCacheKey(id), userInfo);
        return userInfo;
    }

    public async Task<UserInfoDto> GetUserInfoByUsernameAsync(string username)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == username)
            ?? throw new BaseException("用户不存在");
        return _mapper.Map<UserInfoDto>(user);
    }

    public async Task<UserInfoDto> UpdateUserAsync(int id, UpdateUserDto dto)
    {
        var user = await FindUserAsync(id);
        // Copies NickName onto the tracked entity, including null, so the next save writes it.
        _mapper.Map(dto, user);
        await SaveAndClearCacheAsync(id);
        return _mapper.Map<UserInfoDto>(user);
    }

    public async Task<bool> ResetPasswordAsync(int id, string oldPassword, string newPassword)
    {
        var user = await FindUserAsync(id);
        if (user.Password != oldPassword)
        {
            throw new BaseException("原密码错误");
        }
        user.Password = newPassword;
        // Saves without clearing the cache because the cached UserInfoDto holds no password.
        await _context.SaveChangesAsync();
        _logger.LogInformation("用户 {Id} 修改密码", id);
        return true;
    }

    public async Task<bool> UpdateOnlineStatusAsync(int id, UserOnlineStatus status)
    {
        var user = await FindUserAsync(id);
        // The cache must be cleared here because the cached info includes OnlineStatusEnum.
        user.OnlineStatusEnum = status;
        await SaveAndClearCacheAsync(id);
        return true;
    }

    private async Task<User> FindUserAsync(int id)
    {
        // FindAsync returns an entity this context already tracks without querying; otherwise it
        // queries by primary key.
        return await _context.Users.FindAsync(id) ?? throw new BaseException("用户不存在");
    }

    /// <summary>
    /// 保存修改并删除缓存，避免读到旧的用户信息
    /// </summary>
    private async Task SaveAndClearCacheAsync(int id)
    {
        // The save comes before the removal, so a read after the removal loads the new values.
        await _context.SaveChangesAsync();
        await _cacheService.RemoveAsync(UserCacheKey(id));
    }
}
