/*
 * Holds the inputs and running state of one automatch attempt. The inputs are the local playlist
 * bitmask, the local MMR, the callbacks for a found match and for an error, the table of game-mode
 * search attributes mapped to level ids, and the rules. The constructor sets every property once,
 * and only SatisfiedGameMode has a setter that other code can use. PendingPlayerTransitions and
 * MMRExpandingClock are new instances for each object, so separate attempts never share them.
 */
using Carbon.Core;
using Carbon.Attributes;
using System;
using System.Collections.Generic;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    internal class AutomatchStateData
    {
        internal UInt32 LocalPlaylistBitmask
        {
            get;
            private set;
        }

        internal int LocalPlayerMMR
        {
            get;
            private set;
        }

        internal Action<EpicGameLobby, int> OnMatchFound
        {
            get;
            private set;
        }

        internal Action OnMatchmakingError
        {
            get;
            private set;
        }

        internal IDictionary<GameModeSearchAttribute, Suid[]> GameModeSearchAttributes
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts as null in the constructor and is the only property that stays writable after
        /// construction, so null means no game mode has been chosen yet.
        /// </summary>
        internal GameModeSearchAttribute SatisfiedGameMode
        {
            get;
            set;
        }

        internal MatchMakingRulesAttributes MatchMakingRules
        {
            get;
            private set;
        }

        internal RealTimeClock MMRExpandingClock
        {
            get;
            private set;
        }

        /// <summary>
        /// Getter-only, so the dictionary reference is fixed for the object's life, but holders may
        /// still add and remove entries.
        /// </summary>
        internal Dictionary<string, bool> PendingPlayerTransitions
        {
            get;
        }

        internal AutomatchStateData(Action<EpicGameLobby, int> onMatchFound, Action onMatchmakingError,
            UInt32 localPlaylistBitmask, int localPlayerMMR, IDictionary<GameModeSearchAttribute, Suid[]> gameModeSearchAttributes, MatchMakingRulesAttributes matchMakingRules)
        {
            LocalPlaylistBitmask = localPlaylistBitmask;
            LocalPlayerMMR = localPlayerMMR;
            OnMatchFound = onMatchFound;
            OnMatchmakingError = onMatchmakingError;
            GameModeSearchAttributes = gameModeSearchAttributes;
            SatisfiedGameMode = null;
            // A new clock is made for each instance, so timing is never shared across automatch
            // attempts.
            MMRExpandingClock = new RealTimeClock();
            MatchMakingRules = matchMakingRules;

            PendingPlayerTransitions = new Dictionary<string, bool>();
        }
    }
}
