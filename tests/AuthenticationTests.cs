/*
 * Each test builds a Player from Host and drives the Epic authentication service through it. The
 * first sign-in must yield an account and a product user whose id becomes the local network player
 * id, and a second Player of the same name must reuse that user. Sign-in without developer
 * credentials must end in error with no result. The profile request must fail before sign-in and
 * carry the display name after it, and a connect login given a lifetime of 1 through an
 * environment variable must finish authenticating at least twice.
 */
using System;
using Carbon.Network;
using Carbon.Online;
using Host;
using Systems.Online.Epic.Authentication;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class AuthenticationTests
    {
        [Fact]
        public void FirstSignInCreatesTheUserAndASecondFindsIt()
        {
            var player = new Player("auth-first");
            var request = player.SignIn();
            var auth = (AuthenticationService)player.Services.Authentication;

            Assert.Equal(RequestStatus.Success, request.Status);
            // The request's result is the auth token, and its LocalUserID must be the same account
            // id the service keeps.
            Assert.Equal(auth.accountId, ((AuthToken)request.Result).LocalUserID);
            auth.productUserId.ToString(out string productUser);
            // The product user id's string form, wrapped as a network player id, must equal the
            // manager's local player id, so sign-in has registered the local player.
            Assert.Equal(new NetworkPlayerID(productUser), NetworkPlayerIDManager.Instance.LocalPlayerID);

            // The same name gives the same product user id only if the first sign-in's user is
            // found again rather than created anew.
            var again = new Player("auth-first");
            again.SignIn();
            Assert.Equal(auth.productUserId, ((AuthenticationService)again.Services.Authentication).productUserId);
        }

        [Fact]
        public void SignInWithoutCredentialsEndsInError()
        {
            var player = new Player("auth-none");
            var request = player.SignIn(developer: false);
            Assert.Equal(RequestStatus.Error, request.Status);
            Assert.Null(request.Result);
        }

        [Fact]
        public void ProfileHoldsTheDisplayNameAndFailsBeforeSignIn()
        {
            var player = new Player("auth-profile");
            // No account yet: the user info query fails and so does the request, without waiting for its timeout.
            var none = player.Services.Profiles.GetPlayerProfile();
            none.Execute();
            Assert.True(player.Until(none.IsComplete, 5));
            Assert.Equal(RequestStatus.Error, none.Status);

            player.SignIn();
            var profile = player.Run(player.Services.Profiles.GetPlayerProfile());
            Assert.Equal(RequestStatus.Success, profile.Status);
            Assert.Equal("auth-profile", profile.Result.DisplayName);
        }

        [Fact]
        public void ExpiredConnectLoginLogsInAgain()
        {
            // It is cleared in finally, so the short lifetime does not outlive this test even when
            // an assertion throws.
            Environment.SetEnvironmentVariable("EOS_CONNECT_LOGIN_LIFETIME", "1");
            try
            {
                var player = new Player("auth-expiry");
                var auth = (AuthenticationService)player.Services.Authentication;
                int logins = 0;
                // Each finished authentication task adds one, so a count of two shows that a
                // second login followed the first.
                auth.mOnAuthenticationTaskFinish += s => logins++;
                player.SignIn();
                Assert.True(player.Until(() => logins >= 2, 10));
                Assert.True(auth.productUserId.IsValid());
            }
            finally
            {
                Environment.SetEnvironmentVariable("EOS_CONNECT_LOGIN_LIFETIME", null);
            }
        }
    }
}
