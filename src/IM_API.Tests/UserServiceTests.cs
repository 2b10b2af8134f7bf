/*
 * Tests UserService lookups, password reset, online-status changes and profile updates against a
 * fresh in-memory store per test. It uses a minimal real AutoMapper and mocks for the logger, the
 * cache and the Redis connection. The cache mock returns default unless set up, so reads fall
 * through to the database. The last test primes the cache for one key to show that a read is
 * served from the cache and that the status update removes that same key. Not-found cases expect
 * BaseException rather than a null result.
 */
using System;
using System.Threading.Tasks;
using AutoMapper;
using IM_API.Configs;
using IM_API.Dtos.User;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using IM_API.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Moq;
using StackExchange.Redis;
using Xunit;

public class UserServiceTests
{
    // 辅助方法：创建内存 DB
    private ImContext CreateDbContext()
    {
        var options = new DbContextOptionsBuilder<ImContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .Options;
        return new ImContext(options);
    }

    // 辅助方法：创建 AutoMapper 配置
    private IMapper CreateMapper()
    {
        var config = new MapperConfiguration(cfg =>
        {
            // User to UserInfoDto shapes every lookup result, and UpdateUserDto to User applies
            // profile changes; any other map the service requests would fail.
            cfg.CreateMap<User, UserInfoDto>();
            cfg.CreateMap<UpdateUserDto, User>(); // 对应 UserService.UpdateUserAsync 中的映射
        });
        return config.CreateMapper();
    }

    // 辅助方法：创建 Service 实例 (包含 Mocks)
    private UserService CreateService(ImContext context)
    {
        var loggerMock = new Mock<ILogger<UserService>>();
        var mapper = CreateMapper();
        var cacheMock = new Mock<ICacheService>();
        // Passed only to satisfy the constructor; nothing is set up, so any call on it returns a
        // default value.
        var redisMock = new Mock<IConnectionMultiplexer>(); // 构造函数需要 multiplexer

        return new UserService(
            context,
            loggerMock.Object,
            mapper,
            cacheMock.Object,
            redisMock.Object
        );
    }

    [Fact]
    public async Task GetUserInfoAsync_ShouldReturnUser_WhenExists()
    {
        // Arrange
        var context = CreateDbContext();
        // The cache mock returns default, so the lookup reaches this row and maps it to a DTO.
        context.Users.Add(new User { Id = 1, Username = "Tom", Password = "123456" });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        // Act
        var result = await service.GetUserInfoAsync(1);

        // Assert
        Assert.NotNull(result);
        Assert.Equal("Tom", result.Username);
    }

    [Fact]
    public async Task GetUserInfoAsync_ShouldThrow_WhenNotFound()
    {
        // Arrange
        var context = CreateDbContext();
        var service = CreateService(context);

        // Act & Assert
        await Assert.ThrowsAsync<BaseException>(() => service.GetUserInfoAsync(999));
    }

    [Fact]
    public async Task GetUserInfoByUsernameAsync_ShouldReturn_WhenExists()
    {
        var context = CreateDbContext();
        context.Users.Add(new User { Id = 2, Username = "Jerry", Password = "aaa" });
        await context.SaveChangesAsync();

        var service = CreateService(context);
        // Lookup by the exact stored username; the returned Id 2 confirms the right row came back.
        var result = await service.GetUserInfoByUsernameAsync("Jerry");

        Assert.NotNull(result);
        Assert.Equal(2, result.Id);
    }

    [Fact]
    public async Task GetUserInfoByUsernameAsync_ShouldThrow_WhenNotFound()
    {
        var context = CreateDbContext();
        var service = CreateService(context);

        await Assert.ThrowsAsync<BaseException>(() =>
            service.GetUserInfoByUsernameAsync("Nobody"));
    }

    [Fact]
    public async Task ResetPasswordAsync_ShouldReset_WhenCorrectPassword()
    {
        // Arrange
        var context = CreateDbContext();
        // The supplied old password "old" matches the stored value, so the reset succeeds and the
        // row is read back holding "new".
        context.Users.Add(new User { Id = 3, Username = "test", Password = "old" });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        // Act
        bool result = await service.ResetPasswordAsync(3, "old", "new");

        // Assert
        Assert.True(result);
        var user = await context.Users.FindAsync(3);
        Assert.Equal("new", user.Password);
    }

    [Fact]
    public async Task ResetPasswordAsync_ShouldThrow_WhenWrongPassword()
    {
        // Arrange
        var context = CreateDbContext();
        // The stored value is "oldPwd" but "wrong" is supplied, so the reset must be refused with
        // BaseException.
        context.Users.Add(new User { Id = 4, Username = "test", Password = "oldPwd" });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        // Act & Assert
        await Assert.ThrowsAsync<BaseException>(() =>
            service.ResetPasswordAsync(4, "wrong", "new"));
    }

    [Fact]
    public async Task ResetPasswordAsync_ShouldThrow_WhenUserNotFound()
    {
        // Arrange
        var context = CreateDbContext();
        var service = CreateService(context);

        // Act & Assert
        await Assert.ThrowsAsync<BaseException>(() =>
            service.ResetPasswordAsync(123, "anything", "new"));
    }

    [Fact]
    public async Task UpdateOnlineStatusAsync_ShouldUpdateStatus()
    {
        // Arrange
        var context = CreateDbContext();
        // The user starts Offline, so switching to Online is a real change that must be saved and
        // read back.
        context.Users.Add(new User
        {
            Id = 5,
            Username = "test",
            Password = "p",
            OnlineStatusEnum = UserOnlineStatus.Offline
        });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        // Act
        bool result = await service.UpdateOnlineStatusAsync(5, UserOnlineStatus.Online);

        // Assert
        Assert.True(result);
        var user = await context.Users.FindAsync(5);
        Assert.Equal(UserOnlineStatus.Online, user.OnlineStatusEnum);
    }

    [Fact]
    public async Task UpdateOnlineStatusAsync_ShouldThrow_WhenUserNotFound()
    {
        var context = CreateDbContext();
        var service = CreateService(context);

        await Assert.ThrowsAsync<BaseException>(() =>
            service.UpdateOnlineStatusAsync(999, UserOnlineStatus.Online));
    }

    [Fact]
    public async Task UpdateUserAsync_ShouldUpdateUserFields()
    {
        // Arrange
        var context = CreateDbContext();
        context.Users.Add(new User { Id = 6, Username = "test", Password = "p", NickName = "OldName" });
        await context.SaveChangesAsync();

        var service = CreateService(context);
        // Only NickName is set; the test checks that this field replaces the seeded "OldName".
        var dto = new UpdateUserDto
        {
            NickName = "NewName"
        };

        // Act
        var result = await service.UpdateUserAsync(6, dto);

        // Assert
        Assert.NotNull(result);
        var user = await context.Users.FindAsync(6);
        Assert.Equal("NewName", user.NickName);
    }

    [Fact]
    public async Task UpdateUserAsync_ShouldThrow_WhenNotFound()
    {
        var context = CreateDbContext();
        var service = CreateService(context);

        await Assert.ThrowsAsync<BaseException>(() =>
            service.UpdateUserAsync(123, new UpdateUserDto { NickName = "Test" }));
    }

    [Fact]
    public async Task UpdateOnlineStatusAsync_ShouldRemoveTheCachedUserInfo()
    {
        var context = CreateDbContext();
        context.Users.Add(new User { Id = 7, Username = "test", Password = "p" });
        await context.SaveChangesAsync();

        // 缓存中有该用户的旧信息
        var cacheMock = new Mock<ICacheService>();
        // The stale DTO's Username "cached" differs from the stored "test", so Assert.Same proves
        // the first read came from the cache and not the database.
        var stale = new UserInfoDto { Id = 7, Username = "cached" };
        // The setup matches only the exact key "user:7"; a service that used another key format
        // would miss it and read the database instead.
        cacheMock.Setup(c => c.GetAsync<UserInfoDto>("user:7")).ReturnsAsync(stale);
        var service = new UserService(context, Mock.Of<ILogger<UserService>>(), CreateMapper(), cacheMock.Object, Mock.Of<IConnectionMultiplexer>());

        Assert.Same(stale, await service.GetUserInfoAsync(7));
        // After the status change, Verify requires exactly one RemoveAsync call with the same key
        // that served the cached read.
        await service.UpdateOnlineStatusAsync(7, UserOnlineStatus.Online);

        // 状态改变后删除同一个缓存键
        cacheMock.Verify(c => c.RemoveAsync("user:7"), Times.Once);
    }
}
