using System;
using System.Collections.Generic;
using System.Threading;
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.Services;
using Carbon.Online;
using Carbon.Online.Authentication;
using Systems.Online.Epic;
using Systems.Online.Epic.Authentication;

namespace Host
{
    /// <summary>
    /// The game's part for one player: its provider, bound to the host's data, ticked on the
    /// thread that created it.
    /// </summary>
    public sealed class Player
    {
        public readonly string Name;
        public readonly EpicServiceProvider Services;

        public Player(string name, AttributeDatabase attributes = null, LevelMetadataService levels = null)
        {
            Name = name;
            Services = new EpicServiceProvider();
            ((IUse<IAttributeDatabase>)Services).Bind(attributes ?? HostData.Attributes());
            ((IUse<ILevelMetadataService>)Services).Bind(levels ?? HostData.Levels());
        }

        public void Tick()
        {
            Services.Update();
            Services.Networking?.Update();
            Thread.Sleep(1);
        }

        /// <summary>
        /// Ticks until the condition holds; false when the time runs out first.
        /// </summary>
        public bool Until(Func<bool> done, double seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) { return false; }
                Tick();
            }
            return true;
        }

        public T Run<T>(T request) where T : IRequest
        {
            request.Execute();
            Until(request.IsComplete);
            return request;
        }

        /// <summary>
        /// Signs in with developer credentials named after the player, or with none.
        /// </summary>
        public IRequest<IOnlineSession> SignIn(bool developer = true)
        {
            GlobalOptions.Raw.SetForThread("online.eosCredentialsTypeDeveloper", developer.ToString());
            GlobalOptions.Raw.SetForThread("online.eosCredentialsId", GlobalOptions.Raw.GetValue("online.eosCredentialsId", "localhost:host"));
            GlobalOptions.Raw.SetForThread("online.eosCredentialsToken", Name);
            var request = Run(Services.Authentication.AuthenticateSession(null));
            var auth = (AuthenticationService)Services.Authentication;
            Console.WriteLine($"sign-in {Name}: {request.Status} account={auth.accountId} product user={auth.productUserId}");
            return request;
        }

        /// <summary>
        /// Runs each script on a thread of its own and rethrows the first failure.
        /// </summary>
        public static void RunAll(params Action[] scripts)
        {
            var errors = new List<Exception>();
            var threads = new List<Thread>();
            foreach (Action script in scripts)
            {
                var thread = new Thread(() =>
                {
                    try { script(); }
                    catch (Exception e) { lock (errors) { errors.Add(e); } }
                });
                threads.Add(thread);
                thread.Start();
            }
            threads.ForEach(t => t.Join());
            if (errors.Count > 0) { throw new AggregateException(errors); }
        }
    }

    /// <summary>
    /// Steps shared by player threads: each waits, ticking, until another has reached one.
    /// </summary>
    public class Steps
    {
        int mStep;

        public void Reach(int step)
        {
            Volatile.Write(ref mStep, step);
        }

        public bool Reached(int step)
        {
            return Volatile.Read(ref mStep) >= step;
        }

        public void Wait(Player player, int step)
        {
            if (!player.Until(() => Reached(step), 10))
            {
                throw new TimeoutException($"{player.Name} waited for step {step}");
            }
        }
    }
}
