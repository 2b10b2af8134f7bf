/*
 * Exercises AuthService login and registration against a fresh in-memory EF Core store per test,
 * with a real AutoMapper that holds only the two maps these paths need, plus a mocked logger and
 * cache. Each test seeds users through the same ImContext it passes to the service, so whatever
 * the service writes can be read straight back. The cases cover valid and wrong credentials,
 * case-sensitive usernames and duplicate registration. They also cover how mapper failures, save
 * failures and null input reach the caller.
 */
using AutoMapper;
using IM_API.Configs;
using IM_API.Dtos.Auth;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using IM_API.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Moq;
using Xunit;
using IM_API.Dtos.User;

public class AuthServiceTests
{
    // 每个测试使用唯一的 DB 名称以隔离状态
    private ImContext CreateDbContext()
    {
        // A new Guid as the database name gives every call its own store, so rows seeded in one
        // test never appear in another; a fixed name would share data across the whole run.
        var options = new DbContextOptionsBuilder<ImContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .Options;

        return new ImContext(options);
    }

    // 手动配置最小化的 AutoMapper（只包含我们在测试/被测代码中需要的映射）
    private IMapper CreateMapper()
    {
        // RegisterRequestDto to User feeds registration, and User to UserInfoDto shapes the
        // returned result; any other map the service requests is not configured here and would
        // throw at run time.
        var config = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<RegisterRequestDto, User>();
            cfg.CreateMap<User, UserInfoDto>();
        });

        return config.CreateMapper();
    }

    // 创建被测服务：logger mock、真实 IMapper、ICacheService mock（返回默认）
    private AuthService CreateService(ImContext context, IMapper mapper = null)
    {
        var loggerMock = new Mock<ILogger<AuthService>>();
        // A test may inject its own mapper, as the mapper-failure case does; otherwise the minimal
        // real mapper is used.
        var realMapper = mapper ?? CreateMapper();
        // With no setup, the cache mock's methods return default values, so any cache read comes
        // back empty and the service falls through to the database.
        var cacheMock = new Mock<ICacheService>();
        // 不需要设置返回值，Moq 默认返回 default

        return new AuthService(context, loggerMock.Object, realMapper, cacheMock.Object);
    }

    [Fact]
    public async Task LoginAsync_ShouldReturnUser_WhenValidCredentials()
    {
        // 安排
        var context = CreateDbContext();
        // The seeded Id 1 and Username "Tom" are exactly what the assertions below compare against
        // the returned user.
        context.Users.Add(new User { Id = 1, Username = "Tom", Password = "123456", NickName = "测试用户" });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        var dto = new LoginRequestDto { Username = "Tom", Password = "123456" };

        // 行动
        var result = await service.LoginAsync(dto);

        // 断言
        Assert.NotNull(result);
        Assert.Equal(1, result.Id);
        Assert.Equal("Tom", result.Username);
    }

    [Fact]
    public async Task LoginAsync_ShouldThrowException_WhenInvalidCredentials()
    {
        var context = CreateDbContext();
        var service = CreateService(context);

        var dto = new LoginRequestDto { Username = "NotExist", Password = "wrong" };

        // With an empty store, an unknown username must end in BaseException rather than a null
        // result.
        await Assert.ThrowsAsync<BaseException>(async () =>
        {
            await service.LoginAsync(dto);
        });
    }

    [Fact]
    public async Task LoginAsync_IsCaseSensitive_ForUsername()
    {
        var context = CreateDbContext();
        context.Users.Add(new User { Id = 10, Username = "Tom", Password = "p" });
        await context.SaveChangesAsync();

        var service = CreateService(context);

        // 使用小写 'tom' 登录时应失败（因为数据库中用户名大小写不同）
        await Assert.ThrowsAsync<BaseException>(async () =>
        {
            // Only the case differs from the stored "Tom", so this passes only while the service's
            // lookup distinguishes upper and lower case.
            await service.LoginAsync(new LoginRequestDto { Username = "tom", Password = "p" });
        });
    }

    [Fact]
    public async Task RegisterAsync_ShouldPersistUserAndReturnDto_WhenNewUser()
    {
        var context = CreateDbContext();
        var service = CreateService(context);

        var req = new RegisterRequestDto { Username = "Jerry", Password = "123456" };

        var result = await service.RegisterAsync(req);

        // 断言返回 DTO 正确
        Assert.NotNull(result);
        Assert.Equal("Jerry", result.Username);
        // The request carries no Id, so a positive value shows the entity was saved and the
        // generated key flowed back into the returned DTO.
        Assert.True(result.Id > 0); // EF 应写入 Id

        // 确认数据库中存在该记录
        var persisted = await context.Users.FirstOrDefaultAsync(u => u.Username == "Jerry");
        Assert.NotNull(persisted);
        Assert.Equal("Jerry", persisted.Username);
    }

    [Fact]
    public async Task RegisterAsync_ShouldThrowException_WhenUserExists()
    {
        // 创建数据库并插入已存在的用户
        var context = CreateDbContext();
        // No Id is given and the store assigns one; only the repeated username "Tom" matters for
        // this case.
        context.Users.Add(new User { Username = "Tom", Password = "12223" });
        await context.SaveChangesAsync();
        
        var service = CreateService(context);
        
        var req = new RegisterRequestDto { Username = "Tom", Password = "123" };
        
        await Assert.ThrowsAsync<BaseException>(() => service.RegisterAsync(req));
    }

    [Fact]
    public async Task RegisterAsync_ShouldThrow_WhenMapperThrows()
    {
        // 使用标准的内存 DB
        var context = CreateDbContext();

        // 模拟 IMapper，并让 Map<User>(dto) 抛出异常
        var mapperMock = new Mock<IMapper>();
        // Any RegisterRequestDto makes Map<User> throw, so the exact-type assertion below passes
        // only if the service lets this plain Exception out unchanged, not wrapped in
        // BaseException.
        mapperMock.Setup(m => m.Map<User>(It.IsAny<RegisterRequestDto>()))
                  .Throws(new Exception("Mapping failed"));

        // 直接通过构造函数创建服务并传入 mock mapper
        var service = new AuthService(context, Mock.Of<ILogger<AuthService>>(), mapperMock.Object, Mock.Of<ICacheService>());

        var req = new RegisterRequestDto { Username = "X", Password = "P" };

        // 断言 RegisterAsync 会把 mapper 的异常向上传播
        var ex = await Assert.ThrowsAsync<Exception>(() => service.RegisterAsync(req));
        Assert.Equal("Mapping failed", ex.Message);
    }

    // 可写一个自定义 ImContext 的派生类，在 SaveChangesAsync 时抛异常
    private class ThrowOnSaveImContext : ImContext
    {
        private readonly bool _throw;
        /// <summary>
        /// A derived context whose save can be made to fail, so the service's persist step can be
        /// tested without a real database fault.
        /// </summary>
        public ThrowOnSaveImContext(DbContextOptions<ImContext> options, bool throwOnSave) : base(options)
        {
            _throw = throwOnSave;
        }

        /// <summary>
        /// Only this overload is intercepted; the synchronous SaveChanges and the overload taking
        /// acceptAllChangesOnSuccess are not, so the service's save call must go through this one
        /// for the failure to appear.
        /// </summary>
        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            if (_throw) throw new InvalidOperationException("Simulated DB save error");
            return base.SaveChangesAsync(cancellationToken);
        }
    }

    [Fact]
    public async Task RegisterAsync_ShouldPropagateSaveException_WhenSaveFails()
    {
        // 使用一个会在 SaveChangesAsync 抛异常的自定义 DbContext（继承 ImContext）
        var options = new DbContextOptionsBuilder<ImContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .Options;

        // Passing true makes every save throw, so adding the entity succeeds but persisting it
        // fails.
        var throwingContext = new ThrowOnSaveImContext(options, true);

        // 使用服务带真实 AuthService（用真实 mapper）
        var service = CreateService(throwingContext);

        var req = new RegisterRequestDto { Username = "X", Password = "P" };

        // The exact type InvalidOperationException is required, so the service must not catch or
        // wrap the save error.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegisterAsync(req));

        Assert.Contains("Simulated DB save error", ex.Message);
    }

    [Fact]
    public async Task RegisterAsync_NullDto_ThrowsNullReferenceException_CurrentBehavior()
    {
        // 当前行为：传入 null 会导致 NullReferenceException
        var context = CreateDbContext();
        var service = CreateService(context);

        // This pins down the present outcome for a null request, a NullReferenceException; any
        // change to input handling has to update this expectation.
        await Assert.ThrowsAsync<NullReferenceException>(async () =>
        {
            await service.RegisterAsync(null);
        });
    }
}
