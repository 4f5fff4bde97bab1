using Common.Storage;
using System.Threading.Tasks;
using static Common.Models.TableStorage;

namespace Common.Service
{
    /// <summary>
    /// Keeps the users' token entities in one Azure table, through GingerTable. CloudStorage's
    /// ConnectionString must be set first.
    /// </summary>
    public class TableStorageService
    {
        private readonly string _userTableName;

        public TableStorageService(string userTableName)
        {
            _userTableName = userTableName;
        }

        /// <summary>
        /// Writes the user's token entity, keyed by UserTokenEntity.Create (lower-cased UPN), over
        /// any stored one and gives the stored entity back.
        /// </summary>
        public async Task<UserTokenEntity> CreateOrUpdateUserInfoInTableStorage(UserTokenEntity userInfo)
        {
            await UserTokenEntity.Create(userInfo).InsertOrMerge(_userTableName);
            return await GingerTable.Get<UserTokenEntity>(_userTableName, UserTokenEntity.PartitionKeySuffix, userInfo.UPN.ToLower());
        }
    }
}
