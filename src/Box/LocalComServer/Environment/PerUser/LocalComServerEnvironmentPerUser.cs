/*
 * Gives request handlers the user name of the current thread.
 */
using Box.LocalComCore;

namespace Box.LocalComServer.Environment.PerUser
{
    public class LocalComServerEnvironmentPerUser : ILocalComServerEnvironment
    {
        /// <summary>
        /// Written fully qualified because, inside this namespace, a bare Environment would resolve
        /// to the enclosing namespace segment of that name.
        /// </summary>
        public string UserName => System.Environment.UserName;
    }
}
