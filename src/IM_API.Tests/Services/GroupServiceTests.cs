/*
 * Checks GroupService's group listing against an in-memory EF Core store. The constructor builds
 * the store anew for each test, since xUnit creates one class instance per test. The service runs
 * with the application's MapperConfig profile and mocked logger and publish endpoint. Seeding
 * three groups and their memberships, then asking for a short descending page, shows both page
 * size and ordering by Id. A user with no memberships gets an empty list.
 */
using IM_API.Configs;
using IM_API.Models;
using IM_API.Services; // 确保你的 GroupService 在这里
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Moq;
using MassTransit;
using Xunit;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IM_API.Interface.Services;

namespace IM_API.Tests.Services
{
    public class GroupServiceTests
    {
        // 假设这是你的 Service 构造函数里需要的依赖
        private readonly ImContext _context;
        private readonly IMapper _mapper;
        private readonly Mock<ILogger<GroupService>> _loggerMock = new();
        
        // 这是一个关键点：GroupService 可能会发 MQ，所以我们需要 Mock
        private readonly Mock<IPublishEndpoint> _publishMock = new();

        /// <summary>
        /// Runs before every test, so _context always starts with an empty, uniquely named store.
        /// </summary>
        public GroupServiceTests()
        {
            // 1. 准备一个全新的内存数据库
            var options = new DbContextOptionsBuilder<ImContext>()
                .UseInMemoryDatabase(databaseName: Guid.NewGuid().ToString())
                .Options;
            
            _context = new ImContext(options);

            // 2. 配置 AutoMapper
            var mapperConfig = new MapperConfiguration(cfg => {
                cfg.AddProfile<MapperConfig>();
            });
            _mapper = mapperConfig.CreateMapper();
        }

        [Fact]
        public async Task GetGroupList_ShouldReturnPagedAndOrderedData()
        {
            // Arrange (准备测试数据)
            int userId = 1;
            
            // 添加群：ID 101, 102, 103
            var groups = new List<Group>
            {
                new Group { Id = 101, Name = "Group A", Avatar = "1111" },
                new Group { Id = 102, Name = "Group B", Avatar = "1111"  },
                new Group { Id = 103, Name = "Group C", Avatar = "1111"  }
            };
            // Groups and memberships are saved together in one SaveChangesAsync, so every
            // GroupMember refers to an existing Group.
            _context.Groups.AddRange(groups);

            // 添加关系：用户1 属于 101, 102, 103
            var members = new List<GroupMember>
            {
                new GroupMember { UserId = userId, GroupId = 101 },
                new GroupMember { UserId = userId, GroupId = 102 },
                new GroupMember { UserId = userId, GroupId = 103 }
            };
            _context.GroupMembers.AddRange(members);

            await _context.SaveChangesAsync();

            // 构造 Service (这里需要 Mock 其他的构造函数依赖，视你的代码而定)
            var userServiceMock = new Mock<UserService>();
            var userService = userServiceMock.Object;

            var service = new GroupService(_context, _mapper, _loggerMock.Object, _publishMock.Object, userService);

            // Act (执行操作)
            // 假设我们要查第 1 页，每页 2 条
            var result = await service.GetGroupListAsync(userId, pageIndex: 1, pageSize: 2, isDescending: true);

            // Assert (断言)
            Assert.NotNull(result);
            // With three memberships, page 1 of size 2 in descending order gives 103 and then 102;
            // 101 falls to page 2.
            Assert.Equal(2, result.Count);          // 验证分页是否生效
            
            // 验证排序：Descending = 103, 102, 101
            Assert.Equal(103, result[0].Id); 
            Assert.Equal(102, result[1].Id); 
        }
        
        [Fact]
        public async Task GetGroupList_ShouldReturnEmpty_WhenUserHasNoGroups()
        {
            // Arrange
            var userServiceMock = new Mock<UserService>();
            var userService = userServiceMock.Object;
            // Nothing is seeded in this test's store, so user 999 has no memberships and the
            // result must be an empty collection, not null.
            var service = new GroupService(_context, _mapper, _loggerMock.Object, _publishMock.Object, userService);
            // Act
            var result = await service.GetGroupListAsync(999, 1, 10, false); // 查不存在的用户

            // Assert
            Assert.Empty(result);
        }
    }
}
