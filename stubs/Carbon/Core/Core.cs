// Stand-in for the Carbon engine's core services (logging, options, clocks, small utilities): written from their callers.
using System;
using System.Collections.Generic;

namespace Carbon.Core
{
    public static class Log
    {
        [Flags]
        public enum Channel
        {
            Online = 1,
            Info = 2,
            Network = 4,
        }

        public static void Write(Channel channel, string format, params object[] args)
        {
            Print("Info", channel, format, args);
        }

        public static void Warning(Channel channel, string format, params object[] args)
        {
            Print("Warning", channel, format, args);
        }

        public static void Error(Channel channel, string format, params object[] args)
        {
            Print("Error", channel, format, args);
        }

        static void Print(string level, Channel channel, string format, object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
            Console.WriteLine("[{0}][{1}] {2}", level, channel, text);
        }
    }

    public static class DevLogger
    {
        public static void LogInfo(string message)
        {
            Log.Write(Log.Channel.Info, message);
        }
    }

    // Settings the host sets (e.g. from its command line); a value set for a thread hides the process-wide one on that thread.
    public sealed class OptionSet
    {
        readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        [ThreadStatic] static Dictionary<string, string> sThreadValues;

        public void Set(string key, string value)
        {
            lock (mValues)
            {
                mValues[key] = value;
            }
        }

        public void SetForThread(string key, string value)
        {
            if (sThreadValues == null)
                sThreadValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            sThreadValues[key] = value;
        }

        public string GetValue(string key, string defaultValue)
        {
            string value;
            if (sThreadValues != null && sThreadValues.TryGetValue(key, out value))
                return value;
            lock (mValues)
            {
                return mValues.TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        public bool GetBool(string key, bool defaultValue)
        {
            string text = GetValue(key, null);
            bool flag;
            int number;
            if (bool.TryParse(text, out flag))
                return flag;
            if (int.TryParse(text, out number))
                return number != 0;
            return defaultValue;
        }
    }

    public static class GlobalOptions
    {
        public static readonly OptionSet Raw = new OptionSet();
    }

    // A setting named "category.name" in GlobalOptions, else its default; kept within [min, max] when given.
    public abstract class ConfigVar<T> where T : struct, IComparable<T>
    {
        readonly T mDefault;
        readonly T? mMin;
        readonly T? mMax;

        public string Name { get; }
        public string Description { get; }

        protected ConfigVar(string category, string name, string description, T defaultValue, T? minValue, T? maxValue)
        {
            Name = category + "." + name;
            Description = description;
            mDefault = defaultValue;
            mMin = minValue;
            mMax = maxValue;
        }

        public T Value
        {
            get
            {
                T value = Read(Name, mDefault);
                if (mMin.HasValue && value.CompareTo(mMin.Value) < 0)
                    value = mMin.Value;
                if (mMax.HasValue && value.CompareTo(mMax.Value) > 0)
                    value = mMax.Value;
                return value;
            }
        }

        protected abstract T Read(string key, T defaultValue);
    }

    public sealed class ConfigBoolVar : ConfigVar<bool>
    {
        public ConfigBoolVar(string category, string name, string description, bool defaultValue, bool? minValue, bool? maxValue)
            : base(category, name, description, defaultValue, minValue, maxValue)
        {
        }

        protected override bool Read(string key, bool defaultValue)
        {
            return GlobalOptions.Raw.GetBool(key, defaultValue);
        }
    }

    public sealed class ConfigIntVar : ConfigVar<int>
    {
        public ConfigIntVar(string category, string name, string description, int defaultValue, int? minValue, int? maxValue)
            : base(category, name, description, defaultValue, minValue, maxValue)
        {
        }

        protected override int Read(string key, int defaultValue)
        {
            int value;
            return int.TryParse(GlobalOptions.Raw.GetValue(key, null), out value) ? value : defaultValue;
        }
    }

    // Elapsed is in seconds.
    public sealed class Stopwatch
    {
        readonly System.Diagnostics.Stopwatch mWatch = new System.Diagnostics.Stopwatch();

        public float Elapsed => (float)mWatch.Elapsed.TotalSeconds;

        public void Restart()
        {
            mWatch.Restart();
        }
    }

    public interface IClock
    {
        void StartClock();
        long GetElapsedTimeSinceStart();
    }

    // Milliseconds since the clock was created or last started.
    public sealed class RealTimeClock : IClock
    {
        long mStart = HighPrecisionSplitTime.Now;

        public void StartClock()
        {
            mStart = HighPrecisionSplitTime.Now;
        }

        public long GetElapsedTimeSinceStart()
        {
            return (long)HighPrecisionSplitTime.CalculateDelta(mStart, HighPrecisionSplitTime.Now).TotalMilliseconds;
        }
    }

    public static class HighPrecisionSplitTime
    {
        public static long Now => System.Diagnostics.Stopwatch.GetTimestamp();

        public static TimeSpan CalculateDelta(long start, long end)
        {
            return System.Diagnostics.Stopwatch.GetElapsedTime(start, end);
        }
    }
}

namespace Carbon.Core.Services
{
    public interface IUse<T>
    {
        void Bind(T service);
        void Unbind(T service);
    }
}

namespace Carbon.Core.Collections
{
    public class Collection<T> : List<T>
    {
        public Collection()
        {
        }

        public Collection(int capacity)
            : base(capacity)
        {
        }
    }
}

namespace Carbon.Core.Utility.Profiler
{
    // A plain stand-in for the engine's profiler: samples open and close, and nothing is recorded.
    public sealed class ScopeBasedProfiler<TCategory> where TCategory : struct, Enum
    {
        public Sample StartSample(int category, string name, bool enabled)
        {
            return default;
        }

        public readonly struct Sample : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace Carbon.Core.Numerics.Q64
{
    // Fixed point with 32 fraction bits.
    public readonly struct Real
    {
        public readonly long Raw;

        public Real(long raw)
        {
            Raw = raw;
        }

        public static Real UnsafeFromFloat(float value)
        {
            return new Real((long)((double)value * 4294967296.0));
        }

        public static int IntValue(Real value)
        {
            return (int)(value.Raw >> 32);
        }
    }

    public static class Math
    {
        public static Real Round(Real value)
        {
            return new Real((value.Raw + (1L << 31)) & ~0xFFFFFFFFL);
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }
    }
}

// These namespaces are only named by usings; a namespace needs a type to be seen from another assembly.
namespace Carbon.Core.Pipeline { static class NamespaceMarker { } }
namespace Carbon.Platform.Performance { static class NamespaceMarker { } }
namespace Carbon.Simulation { static class NamespaceMarker { } }
namespace Carbon.Simulation.Data { static class NamespaceMarker { } }
