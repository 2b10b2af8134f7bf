/*
 * Implements the cache by storing values as JSON strings in Redis and deserializing them on read.
 */
using System.Text.Json;
using IM_API.Interface.Services;
using StackExchange.Redis;

namespace IM_API.Services;

/// <summary>
/// 基于 Redis 的缓存，值以 JSON 保存
/// </summary>
public class RedisCacheService : ICacheService
{
    private readonly IDatabase _database;

    public RedisCacheService(IConnectionMultiplexer redis)
    {
        _database = redis.GetDatabase();
    }

    public async Task<T?> GetAsync<T>(string key)
    {
        var value = await _database.StringGetAsync(key);
        // A missing key yields default, which is null for reference types such as UserInfoDto.
        return value.IsNullOrEmpty ? default : JsonSerializer.Deserialize<T>(value.ToString());
    }

    public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null)
    {
        // A null expiry stores the key with no time limit.
        return _database.StringSetAsync(key, JsonSerializer.Serialize(value), expiry);
    }

    public Task RemoveAsync(string key)
    {
        // Deleting a key that doesn't exist is not an error.
        return _database.KeyDeleteAsync(key);
    }
}
