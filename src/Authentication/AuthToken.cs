/*
 * Session object that holds the Epic account ID from a successful Auth login; Load reports success
 * without doing any work.
 */
using Epic.OnlineServices;
using Carbon.Online.Authentication;

namespace Systems.Online.Epic.Authentication
{
    class AuthToken : IOnlineSession
    {
        public EpicAccountId LocalUserID { get; set; }
        public AuthToken() { }

        public bool Load()
        {
            return true;
        }
    }
}
