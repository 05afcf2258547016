/*
 * Holds the shared runner and a short service name for the Epic services built on it.
 */
namespace Systems.Online.Epic
{
    internal class ServiceProxy
    {
        public string Name { get; private set; }
        public EpicRunner Runner { get; private set; }

        public ServiceProxy(EpicRunner runner, string name)
        {
            Name = name;
            Runner = runner;
        }
    }
}
