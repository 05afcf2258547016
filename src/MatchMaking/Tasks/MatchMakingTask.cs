/*
 * Common base for the Epic lobby tasks. It stores the matchmaking helper and its runner, hooks the
 * abstract OnEpicStateChanged into the base task, and turns Epic result codes into task errors.
 */
using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Metrics;
using Epic.OnlineServices.UserInfo;
using static Epic.OnlineServices.Lobby.AttributeData;
using static Epic.OnlineServices.Lobby.LobbyModificationAddMemberAttributeOptions;
using static Epic.OnlineServices.Lobby.LobbyModificationSetMemberAttributeOptions;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    abstract class MatchMakingTask<TGameResp> : EpicTask<TGameResp>
    {
        public enum eMatchMakingErrors
        {
            Invalid = 0,
            CreateLobbyFailed,
            JoinLobbyFailed,
        }
        
        protected EpicRunner mRunner = null;
        protected EpicOnlineMatchMakingHelper MatchMakingHelper = null;
        public MatchMakingTask(EpicOnlineMatchMakingHelper matchmakingHelper) : base(null)
        {
            MatchMakingHelper = matchmakingHelper;
            mRunner = matchmakingHelper.Runner;
            // Hooks the subclass's OnEpicStateChanged in as the base task's state handler.
            mEpicStateHandler = OnEpicStateChanged;
        }

        /// <summary>
        /// Success is ignored. Any other code is stored as its integer value with a message such as
        /// "[EOS] Matchmaking Error: NotFound", and the task enters ResultError.
        /// </summary>
        public void OnMatchMakingError(Result errorCode)
        {
            if(errorCode == global::Epic.OnlineServices.Result.Success)
            {
                return;
            }

            mTaskError = new EpicError()
            {
                ErrorCode = (int)errorCode,
                Message = $"[EOS] Matchmaking Error: {errorCode.ToString()}"
            };
            EpicState = eEpicState.ResultError;
        }

        protected abstract void OnEpicStateChanged(EpicTask<TGameResp> task, eEpicState oldState, eEpicState newState);
    }
}
