// Stand-in for the Carbon engine's attribute ids, attribute database and level metadata service: in-memory, filled by the host.
using System.Collections.Generic;
using System.Linq;

namespace Carbon.Attributes
{
    public readonly record struct Suid(ulong Value)
    {
        public static readonly Suid Empty = default;

        public static Suid Parse(string text)
        {
            return new Suid(ulong.Parse(text));
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public interface IAttributeDatabase
    {
        IEnumerable<T> GetAll<T>(bool includeDisabled);
    }

    public class AttributeDatabase : IAttributeDatabase
    {
        private readonly List<(object Attribute, bool Disabled)> mAttributes = new List<(object, bool)>();

        public void Add(object attribute, bool disabled = false)
        {
            lock (mAttributes)
            {
                mAttributes.Add((attribute, disabled));
            }
        }

        public IEnumerable<T> GetAll<T>(bool includeDisabled)
        {
            lock (mAttributes)
            {
                return mAttributes.Where(a => includeDisabled || !a.Disabled).Select(a => a.Attribute).OfType<T>().ToList();
            }
        }
    }

    public class LevelMetadata
    {
        public Suid ID { get; set; }
    }

    public interface ILevelMetadataService
    {
        IEnumerable<LevelMetadata> ListLevelsByGameModeSearch(Suid gameModeSearchId);
    }

    public class LevelMetadataService : ILevelMetadataService
    {
        private readonly List<(LevelMetadata Level, Suid[] GameModeSearches)> mLevels = new List<(LevelMetadata, Suid[])>();

        public void AddLevel(Suid levelId, params Suid[] gameModeSearchIds)
        {
            lock (mLevels)
            {
                mLevels.Add((new LevelMetadata { ID = levelId }, gameModeSearchIds));
            }
        }

        public IEnumerable<LevelMetadata> ListLevelsByGameModeSearch(Suid gameModeSearchId)
        {
            lock (mLevels)
            {
                return mLevels.Where(l => l.GameModeSearches.Contains(gameModeSearchId)).Select(l => l.Level).ToList();
            }
        }
    }
}
