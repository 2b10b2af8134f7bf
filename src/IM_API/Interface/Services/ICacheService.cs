/*
 * Generic key-value cache contract, implemented by RedisCacheService and used for per-user info
 * entries.
 */
namespace IM_API.Interface.Services;

public interface ICacheService
{
    Task<T?> GetAsync<T>(string key);

    Task SetAsync<T>(string key, T value, TimeSpan? expiry = null);

    Task RemoveAsync(string key);
}
