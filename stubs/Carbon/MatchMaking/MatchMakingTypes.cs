// Stand-in for the Carbon engine's matchmaking types (states, filters, team info, attributes, handlers): written from their callers.
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Network;

namespace Carbon.Online.MatchMaking
{
    public enum AutomatchState
    {
        NotConfigured,
        Idle,
        NotSet,
        Searching = NotSet,
        SearchingForAllies,
        TeamPicking,
        WaitingForAllies = TeamPicking,
        TeamFilling,
        FoundAllies = TeamFilling,
        OtherTeamEvaluating,
        SearchingForOpponents = OtherTeamEvaluating,
        OtherTeamPicking,
        WaitingForOpponents = OtherTeamPicking,
        OtherTeamFilling,
        FoundOpponents = OtherTeamFilling,
        MatchFound,
        ConnectedAllReady = MatchFound,
        MigratingLobby,
        Migrating = MigratingLobby,
        TransitioningPlayers,
        WaitingSearchComplete,
        GameLobbyCreated,
        RequeueInitiated
    }

    public enum MatchType
    {
        Casual,
        Ranked,
        Competitive = Ranked,
        Match
    }

    public enum LobbyJoinableState
    {
        NotJoinable,
        Joinable,
        Private,
        LoungeOnly,
        OpenToAll
    }

    public enum PlayerChatType
    {
        All,
        Team
    }

    public class LobbyFilter
    {
        public enum eFilterType
        {
            Empty,
            String,
            Number,
            GreaterThan,
            TEXT_EQUALS = String,
            NUMERICAL_EQUALS = Number
        }

        public eFilterType FilterType { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public double NumericValue { get; set; }
    }

    // Published in lobby data as LitJson text and read back, so every member is public and mappable.
    public struct AutomatchLobbyMember
    {
        public string ID;
        public string Playlist;
        public int MMR;

        public AutomatchLobbyMember(string id)
        {
            ID = id;
            Playlist = string.Empty;
            MMR = -1;
        }
    }

    public class AutomatchTeamInfo
    {
        public int TeamID;
        public int MMR = -1;
        public Dictionary<string, AutomatchLobbyMember> Members = new Dictionary<string, AutomatchLobbyMember>();

        public int PlayerCount => Members.Count;

        public AutomatchTeamInfo()
        {
        }

        public AutomatchTeamInfo(int teamID)
        {
            TeamID = teamID;
        }
    }

    public class RankingStatReference
    {
        public Suid ReferenceID { get; set; }
    }

    public class MatchmakingStageAttributes
    {
        public float MMRRangePercentBelow { get; set; }
        public float MMRRangePercentAbove { get; set; }
        public int MinRangeBelow { get; set; }
        public int MinRangeAbove { get; set; }
        public float TimeInStage { get; set; }
    }

    public class MatchMakingRulesAttributes
    {
        public int MinMMR { get; set; }
        public MatchmakingStageAttributes[] RankedMatchmakingStages { get; set; } = new MatchmakingStageAttributes[0];
    }

    public class MatchMakingRankingInfoAttribute
    {
        public RankingStatReference RankingStat { get; set; }
        public MatchMakingRulesAttributes ExpansionRules { get; set; }
    }

    public class GameModeSearchAttribute
    {
        public Suid ID { get; set; }
        public string GameModeSearchID { get; set; }
        public int TeamSize { get; set; }
        public int TeamCount { get; set; }
        public MatchMakingRankingInfoAttribute RankingInfo { get; set; }
    }

    public delegate void AutmatchStateMachineUpdateHandler(AutomatchState oldState, AutomatchState newState);
    public delegate void OnLobbyDataChanged(ulong lobbyID);
    public delegate void OnLobbyHostMigrated(string lobbyId);
    public delegate void OnLobbyMemberJoined(string lobbyId, string memberNo);
    public delegate void OnLobbyMemberLeft(string lobbyId, string memberNo);
    public delegate void AutomacthPlayerInfoChangedHandler(ulong playerID, bool removed);
    public delegate void AutomatchLobbyStartHandler(string lobbyId, MatchType matchType);
    public delegate void PlayerJoinLobbyHandler(NetworkPlayerID playerID);
    public delegate void PlayerLeaveLobbyHandler();
    public delegate void LocalPlayerLeaveLobbyHandler();
    public delegate void OnPlayerMigratingFailedHandler(ulong playerID);
    public delegate void PlayerGroupPlayerChatHandler(NetworkPlayerID playerID, PlayerChatType chatType, string chatText);
}
