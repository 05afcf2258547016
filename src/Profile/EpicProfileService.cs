/*
 * Supplies the local player's profile. GetPlayerProfile creates a profile task, and when that task
 * finishes it passes its profile back through OnProfileRetrieved, which stores it as LocalProfile.
 * EpicPlayerIDManager reads LocalProfile for the local display name, so the value is null until a
 * task finishes or it is set directly.
 */
using Carbon.Online;
using Carbon.Online.Profile;
using Systems.Online.Epic.Profile.Tasks;
using Systems.Online.Epic.Authentication;

namespace Systems.Online.Epic.Profile
{
    class EpicProfileService : ServiceProxy, IProfileService
    {
        public event OnPlayerProfileChanged OnPlayerProfileChanged = delegate { };

        EpicPlayerProfile mLocalProfile;
        internal EpicPlayerProfile LocalProfile
        {
            get { return mLocalProfile; }
            set { mLocalProfile = value; }
        }

        AuthenticationService mAuthenticationService;

        public EpicProfileService(EpicRunner runner, AuthenticationService authenticationService)
            : base(runner, "profiles")
        {
            mAuthenticationService = authenticationService;
        }

        public void Stop()
        {
            
        }

        public IRequest<IPlayerProfile> GetPlayerProfile()
        {
            // Each call builds a new task; none is cached or reused.
            return new EpicPlayerProfileTask(Runner, OnProfileRetrieved, mAuthenticationService);
        }

        private void OnProfileRetrieved(EpicPlayerProfile profile)
        {
            mLocalProfile = profile;
        }
    }
}
