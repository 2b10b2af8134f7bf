/*
 * Tests FriendService's send-request, block, list and accept flows on a fresh in-memory EF Core
 * store per test. It uses a mocked MassTransit publish endpoint, whose calls can be verified, and
 * a mocked logger. Most tests build a small AutoMapper config by hand, and its
 * FriendRequest-to-Friend map swaps sides so the responder becomes UserId and the requester
 * becomes FriendId. The accept test instead loads the application's own MapperConfig profile. Data
 * is seeded through the same context the service receives and read back afterwards to check what
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using IM_API.Configs;
using IM_API.Dtos.Friend;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using IM_API.Services;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Moq;
using StackExchange.Redis;
using Xunit;

public class FriendServiceTests
{
    // 公用的Mock对象
    private readonly Mock<IPublishEndpoint> _mockEndpoint = new();
    private readonly Mock<ILogger<FriendService>> _mockLogger = new();

    // 辅助方法：创建独立的内存DB
    private ImContext CreateDbContext()
    {
        var options = new DbContextOptionsBuilder<ImContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .Options;
        return new ImContext(options);
    }

    // 辅助方法：创建 Mapper
    private IMapper CreateMapper()
    {
        var mapperConfig = new MapperConfiguration(cfg =>
        {
            // 手动对齐配置
             cfg.CreateMap<Friend, FriendInfoDto>();
             cfg.CreateMap<FriendRequestDto, FriendRequest>();
             // For a request from user 1 to user 2, this yields a Friend with UserId 2 and
             // FriendId 1, which is the receiver's side of the relationship.
             cfg.CreateMap<FriendRequest, Friend>()
                .ForMember(d => d.UserId, o => o.MapFrom(s => s.ResponseUser))
                .ForMember(d => d.FriendId, o => o.MapFrom(s => s.RequestUser));
        });
        return mapperConfig.CreateMapper();
    }

    // 辅助方法：创建 Service 实例
    private FriendService CreateService(ImContext context)
    {
        var mapper = CreateMapper();
        return new FriendService(
            context,
            _mockLogger.Object,
            mapper,
            _mockEndpoint.Object
        );
    }

    // ==========================================
    // 核心方法测试
    // ==========================================

    [Fact]
    public async Task SendFriendRequestAsync_Success_ShouldSaveAndPublish()
    {
        // 1. Arrange
        var context = CreateDbContext();
        // Both users must exist, since sending to a missing user throws, as the next test shows.
        context.Users.AddRange(
            new User { Id = 1, Username = "Sender", Password = "..." },
            new User { Id = 2, Username = "Receiver", Password = "..." }
        );
        await context.SaveChangesAsync();

        var service = CreateService(context);
        var dto = new FriendRequestDto
        {
            ToUserId = 2,
            FromUserId = 1,
            Description = "Hello",
            RemarkName = "测试备注"
        };

        // 2. Act
        var requestId = await service.SendFriendRequestAsync(dto);

        // 3. Assert
        var saved = await context.FriendRequests.FindAsync(requestId);
        Assert.Equal(1, saved.RequestUser);
        Assert.Equal(2, saved.ResponseUser);
        // Publish must be called exactly once with an argument equal to the request that was just
        // saved.
        _mockEndpoint.Verify(p => p.Publish(saved, It.IsAny<CancellationToken>()), Times.Once);
    }

    [Fact]
    public async Task SendFriendRequestAsync_UserNotFound_ShouldThrow()
    {
        var context = CreateDbContext();
        var service = CreateService(context);
        // Only ToUserId is set and no users are seeded, so the lookup of user 99 fails and
        // BaseException is expected.
        var dto = new FriendRequestDto { ToUserId = 99 };
        
        await Assert.ThrowsAsync<BaseException>(() => service.SendFriendRequestAsync(dto));
    }

    /// <summary>
    /// 测试发起好友申请时，是否重复申请的验证
    /// </summary>
    /// <returns></returns>
    [Fact]
    public async Task SendFriendRequestAsync_AlreadyExists_ShouldThrow()
    {
        // Arrange
        var context = CreateDbContext();

        // 1. 准备基础测试数据（用户）
        context.Users.Add(new User { Id = 2, Password = "123", Username = "111" });
        context.Users.Add(new User { Id = 1, Password = "123", Username = "000" });
        
        // A pending request (State 0) from 1 to 2 already exists, so an identical second one must
        // be rejected with the exact message checked below.
        context.FriendRequests.Add(new FriendRequest { 
            RequestUser = 1, 
            ResponseUser = 2, 
            State = 0,
            RemarkName = "测试备注"
        });
        await context.SaveChangesAsync();

        // 2. 创建被测服务
        var service = CreateService(context);
        
        // 3. 确保新增好友走了异常
        var ex = await Assert.ThrowsAsync<BaseException>(() => service.SendFriendRequestAsync(new FriendRequestDto { FromUserId = 1, ToUserId = 2 }));
        Assert.Equal("好友申请已发送，请勿重复申请", ex.Message);
    }

    [Fact]
    public async Task BlockFriendAsync_ValidId_ShouldUpdateStatus()
    {
        // 1. Arrange
        var context = CreateDbContext();

        // 1. 准备基础测试数据（好友关系）
        var friend = new Friend
        {
            UserId = 1,
            FriendId = 2,
            Id = 50,
            StatusEnum = FriendStatus.Normal,
            RemarkName = "测试备注"
        };
        context.Friends.Add(friend);
        await context.SaveChangesAsync();

       // 2. 创建被测服务
        var service = CreateService(context);

        // 3. 拉黑好友
        await service.BlockFriendAsync(50);
        
        // 5. Assert
        var updatedFriend = await context.Friends.FindAsync(50);
        Assert.Equal(FriendStatus.Block, updatedFriend.StatusEnum);
    }


    [Fact]
    public async Task GetFriendListAsync_ShouldFilterByStatus()
    {
        // 1. Arrange
        var context = CreateDbContext();

        // 1. 准备基础测试数据（好友关系）
        context.Friends.AddRange(
            new Friend { UserId = 1, FriendId = 2, StatusEnum = FriendStatus.Normal, RemarkName = "111"},
            new Friend { UserId = 1, FriendId = 3, StatusEnum = FriendStatus.Block, RemarkName = "222"}
        );
        await context.SaveChangesAsync();

        // For user 1, page 1 of size 10 with false as the last flag must return only the Normal
        // row to user 2 and leave out the blocked row to user 3.
        var service = CreateService(context);

        // 4. Act: 请求获取非拉黑自己的列表
        var result = await service.GetFriendListAsync(1, 1, 10, false);

        // 5. Assert: 只返回正常状态的好友
        var only = Assert.Single(result);
        Assert.Equal(2, only.FriendId);
    }

    [Fact]
    public async Task AcceptFriendRequestAsync_ShouldAddBothFriends_OnlyOnce()
    {
        var context = CreateDbContext();
        context.FriendRequests.Add(new FriendRequest { Id = 7, RequestUser = 1, ResponseUser = 2, State = 0, RemarkName = "备注" });
        await context.SaveChangesAsync();

        // 使用程序自己的 MapperConfig
        var mapper = new MapperConfiguration(cfg => cfg.AddProfile<MapperConfig>()).CreateMapper();
        // The application's profile supplies the real map from an accepted request to Friend rows.
        var service = new FriendService(context, _mockLogger.Object, mapper, _mockEndpoint.Object);

        await service.AcceptFriendRequestAsync(7);

        // State goes from 0 to 1 once the request is accepted.
        Assert.Equal(1, (await context.FriendRequests.FindAsync(7)).State);
        // Each side must see the other exactly once (1 sees 2, and 2 sees 1), and a second accept
        // on the now-handled request 7 must throw BaseException.
        Assert.Single(await service.GetFriendListAsync(1, 1, 10, false), f => f.FriendId == 2);
        Assert.Single(await service.GetFriendListAsync(2, 1, 10, false), f => f.FriendId == 1);
        // 已处理的申请不能再同意
        await Assert.ThrowsAsync<BaseException>(() => service.AcceptFriendRequestAsync(7));
    }
}
