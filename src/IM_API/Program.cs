/*
 * Wires up the API: MySQL through EF Core, a Redis-backed cache, AutoMapper, an in-memory
 * MassTransit bus and four scoped services, then maps minimal-API endpoints onto them. At startup
 * it creates the schema if absent. A middleware turns a BaseException from any service into a 400
 * response. Each request gets its own ImContext, shared by the services resolved in that request.
 */
using IM_API.Configs;
using IM_API.Dtos.Auth;
using IM_API.Dtos.Friend;
using IM_API.Dtos.User;
using IM_API.Exceptions;
using IM_API.Interface.Services;
using IM_API.Models;
using IM_API.Services;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using StackExchange.Redis;

var builder = WebApplication.CreateBuilder(args);

var connectionString = builder.Configuration.GetConnectionString("Default")!;
// AutoDetect opens a connection to read the server version, so MySQL must be reachable at startup.
builder.Services.AddDbContext<ImContext>(options =>
    options.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString)));
// One multiplexer connects at startup and is shared by all requests.
builder.Services.AddSingleton<IConnectionMultiplexer>(
    ConnectionMultiplexer.Connect(builder.Configuration.GetConnectionString("Redis")!));
builder.Services.AddSingleton<ICacheService, RedisCacheService>();
builder.Services.AddAutoMapper(typeof(MapperConfig));
// 内存传输的消息总线，不需要消息代理
builder.Services.AddMassTransit(x => x.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context)));
// Scoped, so the services in one request share one ImContext; GroupService receives UserService
// the same way.
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<UserService>();
builder.Services.AddScoped<FriendService>();
builder.Services.AddScoped<GroupService>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated creates the database and tables when they are missing and does nothing when
    // the database already has tables.
    scope.ServiceProvider.GetRequiredService<ImContext>().Database.EnsureCreated();
}

// 业务异常返回 400 和 {"message": ...}
app.Use(async (context, next) =>
{
    // Only BaseException is caught; any other exception passes on to the default error handling.
    try
    {
        await next();
    }
    catch (BaseException ex)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { message = ex.Message });
    }
});

// DTO parameters bind from the JSON body, and the returned object is written out as JSON.
app.MapPost("/api/auth/register", (RegisterRequestDto dto, AuthService service) => service.RegisterAsync(dto));
app.MapPost("/api/auth/login", (LoginRequestDto dto, AuthService service) => service.LoginAsync(dto));

app.MapGet("/api/users/{id}", (int id, UserService service) => service.GetUserInfoAsync(id));
app.MapGet("/api/users/by-name/{username}", (string username, UserService service) =>
    service.GetUserInfoByUsernameAsync(username));
app.MapPut("/api/users/{id}", (int id, UpdateUserDto dto, UserService service) => service.UpdateUserAsync(id, dto));
// oldPassword and newPassword are not route values, so they bind from the query string and are
// required.
app.MapPost("/api/users/{id}/password", (int id, string oldPassword, string newPassword, UserService service) =>
    service.ResetPasswordAsync(id, oldPassword, newPassword));
app.MapPost("/api/users/{id}/status/{status}", (int id, UserOnlineStatus status, UserService service) =>
    service.UpdateOnlineStatusAsync(id, status));

app.MapPost("/api/friends/requests", (FriendRequestDto dto, FriendService service) => service.SendFriendRequestAsync(dto));
app.MapPost("/api/friends/requests/{id}/accept", (int id, FriendService service) => service.AcceptFriendRequestAsync(id));
app.MapPost("/api/friends/{id}/block", (int id, FriendService service) => service.BlockFriendAsync(id));
// page, limit and desc come from the query string; page numbering starts at 1.
app.MapGet("/api/friends/{userId}", (int userId, int page, int limit, bool desc, FriendService service) =>
    service.GetFriendListAsync(userId, page, limit, desc));

app.MapGet("/api/groups/{userId}", (int userId, int pageIndex, int pageSize, bool isDescending, GroupService service) =>
    service.GetGroupListAsync(userId, pageIndex, pageSize, isDescending));

app.Run();
