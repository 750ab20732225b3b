using System.Collections.Generic;
using System.Linq;
using GarleVik.Log;
using GarleVik.Users;

namespace GarleVik.Session
{
    /// <summary>
    /// The users signed in to this machine, without domain, as UserProvider finds them.
    /// </summary>
    public class Session
    {
        private readonly UserProvider _userProvider;

        public Session(ILogger logger)
        {
            _userProvider = new UserProvider(logger);
            Update();
        }

        public List<string> ActiveUsers { get; private set; } = new List<string>();

        /// <summary>
        /// The first signed-in user, null when nobody is signed in; asks again on each read.
        /// </summary>
        public string ActiveUser
        {
            get
            {
                Update();
                return ActiveUsers.FirstOrDefault();
            }
        }

        public void Update()
        {
            ActiveUsers = _userProvider.GetActiveUsers();
        }
    }
}
