/*
 * Registers the AutoMapper maps Program loads. Most maps copy members with matching names; the
 * friend-request-to-friend map instead sets UserId and FriendId from the request's two user ids.
 */
using AutoMapper;
using IM_API.Dtos.Auth;
using IM_API.Dtos.Friend;
using IM_API.Dtos.Group;
using IM_API.Dtos.User;
using IM_API.Models;

namespace IM_API.Configs;

public class MapperConfig : Profile
{
    public MapperConfig()
    {
        CreateMap<RegisterRequestDto, User>();
        CreateMap<User, UserInfoDto>();
        CreateMap<UpdateUserDto, User>();
        CreateMap<Friend, FriendInfoDto>();
        // FromUserId and ToUserId have no target members with the same names, so only Description
        // and RemarkName are copied; SendFriendRequestAsync sets the rest.
        CreateMap<FriendRequestDto, FriendRequest>();
        // 同意申请：接收方的好友记录，好友为申请人
        CreateMap<FriendRequest, Friend>()
            .ForMember(d => d.Id, o => o.Ignore())
            .ForMember(d => d.UserId, o => o.MapFrom(s => s.ResponseUser))
            .ForMember(d => d.FriendId, o => o.MapFrom(s => s.RequestUser));
        CreateMap<Group, GroupInfoDto>();
    }
}
