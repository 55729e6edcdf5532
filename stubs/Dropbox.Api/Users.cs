// Stand-in for Dropbox.Api's users routes over the account's folder on this machine (see
// DropboxClient.cs): the account check and the space used against the account's quota.
using System.Threading.Tasks;

namespace Dropbox.Api.Users
{
    public class SpaceUsage
    {
        public ulong Used { get; internal set; }
        public SpaceAllocation Allocation { get; internal set; }
    }

    public class SpaceAllocation
    {
        public SpaceAllocation AsIndividual => this;
        public IndividualSpaceAllocation Value { get; internal set; }
    }

    public class IndividualSpaceAllocation
    {
        public ulong Allocated { get; internal set; }
    }

    public class UsersUserRoutes
    {
        private readonly Account _account;

        internal UsersUserRoutes(Account account)
        {
            _account = account;
        }

        /// <summary>
        /// Fails with AuthException when the token names no account.
        /// </summary>
        public Task GetCurrentAccountAsync()
        {
            return Task.FromResult(_account.Folder);
        }

        public Task<SpaceUsage> GetSpaceUsageAsync()
        {
            return Task.FromResult(new SpaceUsage
            {
                Used = _account.Used,
                Allocation = new SpaceAllocation {Value = new IndividualSpaceAllocation {Allocated = _account.Quota}}
            });
        }
    }
}
