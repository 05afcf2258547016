using Carbon.Online.MatchMaking;

namespace Systems.Online.MatchMaking
{
    // Which waiting lobbies a search looks for: ally searches join lobbies waiting for allies,
    // opponent searches join lobbies waiting for opponents.
    internal enum LobbyEvaluationState
    {
        IncomingAllies,
        OpponentEvaluation
    }

    internal enum LobbyCompareResult
    {
        Success,
        Failed
    }

    // A lobby returned by an automatch search, with what the search states compare it by.
    internal class LobbyEvaluationInfo
    {
        public enum EvaluationResult
        {
            Success,
            MatchTypeMismatch,
            AutomatchCompleted,
            NotOpen,
            WrongState,
            PlaylistMismatch,
            TooManyPlayers
        }

        public IAutomatchLobby Lobby { get; }

        public int PlayerCount => Lobby.SlotsActive;

        // The MMR gap to this lobby, set by the search state; int.MaxValue until then.
        public int MinMMRDiff { get; set; } = int.MaxValue;

        public LobbyEvaluationInfo(IAutomatchLobby lobby)
        {
            Lobby = lobby;
        }

        private static AutomatchState WantedState(LobbyEvaluationState state)
        {
            return state == LobbyEvaluationState.IncomingAllies ? AutomatchState.WaitingForAllies : AutomatchState.WaitingForOpponents;
        }

        public static EvaluationResult IsLobbyValid(LobbyEvaluationInfo info, LobbyEvaluationState state, uint playlistBitmask, IAutomatchLobby ours, int slots)
        {
            IAutomatchLobby lobby = info.Lobby;
            if (lobby.MatchType != ours.MatchType)
            {
                return EvaluationResult.MatchTypeMismatch;
            }

            if (lobby.AutomatchCompleted)
            {
                return EvaluationResult.AutomatchCompleted;
            }

            if (lobby.JoinState != LobbyJoinableState.OpenToAll)
            {
                return EvaluationResult.NotOpen;
            }

            if (lobby.AutomatchState != WantedState(state))
            {
                return EvaluationResult.WrongState;
            }

            if (!uint.TryParse(lobby.Playlist, out uint lobbyPlaylist) || (lobbyPlaylist & playlistBitmask) == 0)
            {
                return EvaluationResult.PlaylistMismatch;
            }

            // Allies join the other lobby's team, so both parties must fit; opponents fill a team of
            // their own.
            int players = state == LobbyEvaluationState.IncomingAllies ? info.PlayerCount + ours.SlotsActive : info.PlayerCount;
            return players > slots ? EvaluationResult.TooManyPlayers : EvaluationResult.Success;
        }

        // Our team's MMR and the MMR of the other lobby's team (its most populated one); false when
        // either is not known (-1).
        public static bool GetMMRRatings(LobbyEvaluationInfo info, LobbyEvaluationState state, AutomatchTeamInfo ourTeam, ref int myTeamMMR, ref int otherTeamMMR)
        {
            AutomatchTeamInfo[] teams = info.Lobby?.TeamInfo;
            if (ourTeam == null || ourTeam.MMR == -1 || teams == null)
            {
                return false;
            }

            AutomatchTeamInfo other = null;
            foreach (AutomatchTeamInfo team in teams)
            {
                if (team != null && team.PlayerCount > 0 && (other == null || team.PlayerCount > other.PlayerCount))
                {
                    other = team;
                }
            }

            if (other == null || other.MMR == -1)
            {
                return false;
            }

            myTeamMMR = ourTeam.MMR;
            otherTeamMMR = other.MMR;
            return true;
        }

        public static LobbyCompareResult CompareRanked(LobbyEvaluationInfo info, LobbyEvaluationInfo candidate, LobbyEvaluationState state, uint playlistBitmask)
        {
            return info.MinMMRDiff < candidate.MinMMRDiff ? LobbyCompareResult.Success : LobbyCompareResult.Failed;
        }

        public static LobbyCompareResult CompareUnranked(LobbyEvaluationInfo info, LobbyEvaluationInfo candidate, LobbyEvaluationState state, uint playlistBitmask)
        {
            return info.PlayerCount > candidate.PlayerCount ? LobbyCompareResult.Success : LobbyCompareResult.Failed;
        }
    }
}
