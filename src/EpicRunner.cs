/*
 * Runs Epic Online Services requests through a fixed pipeline. EnqueueTask queues a task and
 * starts the platform. UpdateNetwork admits queued tasks, ticks the platform and sweeps active
 * tasks for completion or timeout. Update then hands finished tasks back by moving them to
 * FinalizeState. Each step moves a task forward by setting its EpicState, whose setter calls that
 * task's own transition handler. The request and result queues are locked because EnqueueTask,
 * InternalUpdate, FinishTask and RunPendingResults all use them, while the active list is touched
 * only inside InternalUpdate.
 */
using Carbon.Core;
using Epic.OnlineServices;
using Epic.OnlineServices.Platform;
using System;
using System.Collections.Generic;
using System.IO;

namespace Systems.Online.Epic
{
    /// <summary>
    /// Identifiers and credentials copied into the platform options by InitEpicPlatformInterface.
    /// They are read only when a platform is created, so changes apply only at the next successful
    /// startup.
    /// </summary>
    internal class ConfigSettings
    {
        public string ProductId { get; set; }
        public string SandboxId { get; set; }
        public string DeploymentId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    internal class EpicError : Carbon.Online.IRequestError
    {
        public Carbon.Online.ErrorReason Reason { get; set; }
        public int ErrorCode { get; set; }
        public Exception Exception { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Shared instance: every request that fails for this reason holds this same object, so a
        /// change to one of its properties shows in all of them.
        /// </summary>
        public static EpicError TimeOutErr = new EpicError()
        {
            Reason = Carbon.Online.ErrorReason.Timeout,
            ErrorCode = 0,
            Message = "Request timed out."
        };

        public static EpicError FeatureUnavailableErr = new EpicError()
        {
            Reason = Carbon.Online.ErrorReason.ServiceUnavailable,
            ErrorCode = 0,
            Message = "Feature Unavailable."
        };

        public static EpicError CancelledErr = new EpicError()
        {
            Reason = Carbon.Online.ErrorReason.UserCancellation,
            ErrorCode = 0,
            Message = "Request canceled."
        };

        public static EpicError FailedErr = new EpicError()
        {
            Reason = Carbon.Online.ErrorReason.Unknown,
            ErrorCode = 0,
            Message = "Request failed."
        };
    }

    internal class EpicRunner
    {
        /// <summary>
        /// Cap on tasks in flight. Only one queued task is admitted per InternalUpdate call, so
        /// with 10 active and 3 waiting nothing new starts until a sweep removes a finished one.
        /// </summary>
        private const int kMaxActiveTasks = 10;

        private readonly Queue<EpicTask> mRequestList;
        private readonly Queue<EpicTask> mResultList;
        private bool mIsInitialized;

        /// <summary>
        /// Admitted tasks, each paired with the stopwatch started on admission; the sweep compares
        /// that stopwatch with the task's TaskTimeout.
        /// </summary>
        private readonly List<KeyValuePair<EpicTask, Stopwatch>> mActiveTasks;

        public ConfigSettings Config { get; private set; }

        public bool IsAlive { get; private set; }

        public PlatformInterface Platform { get; private set; }

        public EpicRunner(ConfigSettings config)
        {
            mRequestList = new Queue<EpicTask>();
            mResultList = new Queue<EpicTask>();

            Config = config;
            IsAlive = false;
            mIsInitialized = false;

            mActiveTasks = new List<KeyValuePair<EpicTask, Stopwatch>>(kMaxActiveTasks);
        }

        public void Start()
        {
            if (IsAlive) { return; }
            // A failed startup leaves IsAlive false, so the next Start or EnqueueTask tries to
            // create the platform again.
            IsAlive = InternalStartup();
        }

        public void Stop()
        {
            if (!IsAlive) { return; }
            InternalShutdown();
        }

        public void Update()
        {
            // Results finished before a Stop stay in the result queue until the runner is alive
            // again.
            if (IsAlive)
            {
                // We have dequeued the results, now we run all of them
                RunPendingResults();
            }
        }

        public void UpdateNetwork()
        {
            if (IsAlive)
            {
                InternalUpdate();
            }
        }

        private bool InternalStartup()
        {
            if (!mIsInitialized)
            {
                mIsInitialized = InitEpicPlatformInterface();
            }
            return mIsInitialized;
        }

        private void InternalShutdown()
        {
            // Platform is released only once. Nulling it stops InternalUpdate from ticking a
            // released handle, and clearing mIsInitialized makes the next Start create a new one.
            if (mIsInitialized && Platform != null)
            {
                Platform.Release();
                Platform = null;
                mIsInitialized = false;
            }

            IsAlive = false;
        }

        private void InternalUpdate()
        {
            // At most one task is admitted per call, and only while the active list is under the
            // cap.
            if (mActiveTasks.Count < kMaxActiveTasks && mRequestList.Count > 0)
            {
                EpicTask newTask;
                lock (mRequestList)
                {
                    newTask = mRequestList.Dequeue();
                }

                Stopwatch sw = new Stopwatch();
                mActiveTasks.Add(new KeyValuePair<EpicTask, Stopwatch>(newTask, sw));

                // The stopwatch runs before the Activate transition, so time spent in the task's
                // Activate handler counts toward its timeout.
                sw.Restart();
                // A request terminated while it was queued is not started; the sweep below
                // finishes it.
                if (newTask.EpicState == EpicTask.eEpicState.Enqueue)
                {
                    // This setter call runs the task's Activate handler synchronously. A handler
                    // that moves straight to a result, as RetrieveInstalledItemsTask does, is
                    // finished by the sweep in this same call.
                    newTask.EpicState = EpicTask.eEpicState.Activate;
                }
            }

            if (Platform != null)
            {
                Platform.Tick(); // this actually processes all the epic events and reroutes the callbacks
            }

            // Walked from the end, so removing the current entry does not shift entries still to
            // be visited. Tick returns true for any state other than PendingResult, which is how a
            // result, an error or a timeout ends a task.
            for (var i = mActiveTasks.Count - 1; i >= 0; --i)
            {
                KeyValuePair<EpicTask, Stopwatch> activeTask = mActiveTasks[i];
                if (activeTask.Value.Elapsed >= activeTask.Key.TaskTimeout)
                {
                    // Forcing ResultTimeout makes the Tick just below return true, so the task
                    // finishes in this pass. EpicTask<T> fills in the timeout error only if no
                    // error is set yet.
                    activeTask.Key.EpicState = EpicTask.eEpicState.ResultTimeout;
                }

                if (activeTask.Key.Tick())
                {
                    // we've completed our task
                    mActiveTasks.Remove(activeTask);
                    FinishTask(activeTask.Key);
                }
            }
        }

        /// <summary>
        /// Reached from a task's own Enqueue handler. The Start call makes sure the platform exists
        /// before the task can be admitted.
        /// </summary>
        public void EnqueueTask(EpicTask task)
        {
            lock (mRequestList)
            {
                mRequestList.Enqueue(task);
            }

            Start();
        }

        private void FinishTask(EpicTask task)
        {
            // We cannot call the user callback yet since they may execute the same command again in the event handler, that will cause an infinite loop or stack smash.
            // Instead we enqueue them to be processed later.
            task.EpicState = EpicTask.eEpicState.Complete;
            lock (mResultList)
            {
                mResultList.Enqueue(task);
            }
        }

        private void RunPendingResults()
        {
            // The queue is copied and cleared under the lock, and the FinalizeState transitions
            // run after the lock is released. This lets handlers enqueue new work without touching
            // a queue that is locked or being walked; anything finished meanwhile waits for the
            // next Update.
            List<EpicTask> tempList = null;
            lock (mResultList)
            {
                if (mResultList.Count > 0)
                {
                    tempList = new List<EpicTask>(mResultList.Count);
                    foreach (EpicTask task in mResultList)
                    {
                        tempList.Add(task);
                    }
                    mResultList.Clear();
                }
            }

            if (tempList != null)
            {
                foreach (EpicTask task in tempList)
                {
                    task.EpicState = EpicTask.eEpicState.FinalizeState;
                }
            }
        }

        private bool InitEpicPlatformInterface()
        {
            // AlreadyConfigured is accepted along with Success, so a Start after Stop, when the
            // SDK is already initialized, still creates a new platform. Any other result returns
            // false without creating one.
            Result result = PlatformInterface.Initialize(new InitializeOptions
            {
                ProductName = "Orca",
                ProductVersion = "1.1.0",
            });

            switch (result)
            {
                case Result.Success:
                case Result.AlreadyConfigured:
                    {
                        var options = new global::Epic.OnlineServices.Platform.Options();
                        options.ProductId = Config.ProductId;
                        options.SandboxId = Config.SandboxId;
                        options.ClientCredentials = new ClientCredentials
                        {
                            ClientId = Config.ClientId,
                            ClientSecret = Config.ClientSecret
                        };
                        options.DeploymentId = Config.DeploymentId;
                        options.EncryptionKey = "1111111111111111111111111111111111111111111111111111111111111111";

                        // The cache folder sits under the user's application-data folder.
                        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Orca");
                        options.CacheDirectory = cacheDir;

                        this.Platform = PlatformInterface.Create(options);
                        // A null handle leaves mIsInitialized false, so the runner stays not alive
                        // and the next Start retries.
                        if (Platform == null)
                        {
                            Log.Error(Log.Channel.Network, "Epic Runner start InitEpicPlatformInterface, PlatformInterface create error");
                            return false;
                        }
                        return true;
                    }
            }
            return false;
        }
    }
}
