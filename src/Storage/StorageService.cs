/*
 * Storage requests for the Epic backend. Each call returns a new file task bound to the runner and
 * the authentication service.
 */
using Carbon.Online;
using Carbon.Online.Storage;
using Systems.Online.Epic.Authentication;
using Systems.Online.Epic.Storage.Tasks;

namespace Systems.Online.Epic.Storage
{
    internal class StorageService : ServiceProxy, IStorageService
    {
        private AuthenticationService mAuthenticationService;

        public StorageService(EpicRunner runner, AuthenticationService authenticationService) : base(runner, "storage")
        {
            this.mAuthenticationService = authenticationService;
        }

        /// <summary>
        /// playerId is not forwarded; the task receives the filename, the folder to write it to and
        /// the authentication service.
        /// </summary>
        public IRequest<EmptyResponse> DownloadStorageObject(string playerId, string filename, string fileDir)
        {
            return new DownloadRemoteFileTask(Runner, filename, fileDir, this.mAuthenticationService);
        }

        /// <summary>
        /// playerId is not forwarded; the read task gets only the filename.
        /// </summary>
        public IRequest<IStorageObject> GetStorageObject(string playerId, string filename)
        {
            return new ReadRemoteFileTask(Runner, filename, this.mAuthenticationService);
        }

        /// <summary>
        /// playerId is not forwarded; the stream is passed to the task as given.
        /// </summary>
        public IRequest<string> UploadStorageObject(string playerId, string filename, System.IO.Stream data)
        {
            return new WriteRemoteFileTask(Runner, filename, data, this.mAuthenticationService);
        }
    }
}
