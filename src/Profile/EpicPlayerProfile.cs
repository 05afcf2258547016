/*
 * Player profile holding a display name and an Epic avatar for an Epic account; Id is always
 * empty.
 */
using Carbon.Online;
using Carbon.Online.Profile;
using Systems.Online.Epic.Authentication;
using Systems.Online.Epic.Statistics;

using Epic.OnlineServices;
using Epic.OnlineServices.UserInfo;

namespace Systems.Online.Epic.Profile
{
    internal class EpicPlayerProfile : IPlayerProfile
    {
        public string Id { get { return ""; }}

        public string DisplayName { get; set; }

        /// <summary>
        /// The interface's Avatar returns the same typed avatar object.
        /// </summary>
        IPlayerAvatar IPlayerProfile.Avatar { get { return Avatar; } }

        public EpicPlayerAvatar Avatar { get; private set; }

        EpicAccountId mAccountID;

        public EpicPlayerProfile()
        {
            Avatar = new EpicPlayerAvatar();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one starts DisplayName as an empty string
        /// rather than null.
        /// </summary>
        public EpicPlayerProfile(EpicAccountId AccountID)
        { 
            mAccountID = AccountID;

            DisplayName = string.Empty;
            
            Avatar = new EpicPlayerAvatar();
        }
    }
}
