/*
 * Social service whose friend operations (adding, listing and removing) each return an
 * UnimplementedTask without calling any Epic service.
 */
using System.Collections.Generic;
using Carbon.Network;
using Carbon.Online.Social;
using Carbon.Online.Profile;
using Carbon.Online;

namespace Systems.Online.Epic.Social
{
    class SocialService:ServiceProxy, ISocialService
    {
        public SocialService(EpicRunner runner)
            :base(runner, "social")
        {

        }

        /// <summary>
        /// The friend ID is ignored here, as it is in RemoveFriend.
        /// </summary>
        public IRequest<EmptyResponse>AddFriend(string friendId)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        public IRequest<IEnumerable<IPlayerProfile>> GetFriendList()
        {
            return new UnimplementedTask<IEnumerable<IPlayerProfile>>();
        }

        public IRequest<EmptyResponse> RemoveFriend(string friendId)
        {
            return new UnimplementedTask<EmptyResponse>();
        }
    }
}
