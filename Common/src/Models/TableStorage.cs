/*
 * Table entities derived from GingerTable, with a constant name for each entity type. Each Create
 * factory copies an input entity into a new one with a fresh GUID EntityId, a PartitionKey fixed
 * to the type name and a RowKey taken from the input, so the input's own keys and EntityId are
 * discarded.
 */
using Common.Storage;
using System;

namespace Common.Models
{
    public class TableStorage
    {
        public class EntityTypes
        {
            /// <summary>
            /// These names serve both as the partition keys that the Create factories set and as
            /// the PartitionKeySuffix values.
            /// </summary>
            public const string UserTokenEntity = "UserTokenEntity";
            public const string RunningKeyEntity = "RunningKeyEntity";
            public const string HistoryEntity = "HistoryEntity";
        }
        #region UserTokenEntity
        public class UserTokenEntity : GingerTable
        {
            public string UserName { get; set; }
            public string UPN { get; set; }
            public string TenantId { get; set; }
            public string ObjectId { get; set; }
            public string EntityId { get; set; }
            public string RefreshToken { get; set; }
            public string W365AccessToken { get; set; }
            public static readonly string PartitionKeySuffix = EntityTypes.UserTokenEntity;
            public static UserTokenEntity Create(UserTokenEntity entity)
            {
                // UPN and UserName are lowercased, so a UPN of AbC gives the RowKey abc, the same
                // RowKey as a UPN of abc. A null UPN, UserName, ObjectId or TenantId throws
                // NullReferenceException.
                return new UserTokenEntity
                {
                    EntityId = Guid.NewGuid().ToString(),
                    PartitionKey = EntityTypes.UserTokenEntity,
                    RowKey = entity.UPN.ToLower(),
                    RefreshToken = entity.RefreshToken,
                    W365AccessToken = entity.W365AccessToken,
                    UserName = entity.UserName.ToLower(),
                    UPN = entity.UPN.ToLower(),
                    ObjectId = entity.ObjectId.ToString(),
                    TenantId = entity.TenantId.ToString(),
                };
            }
        }
        #endregion UserTokenEntity
        #region RunningKeyEntity
        public class RunningKeyEntity : GingerTable
        {
            public string Key { get; set; }
            public string EntityId { get; set; }
            public string Type { get; set; }
            public string Status { get; set; }
            public string LastUpdatedTime { get; set; }
            public static readonly string PartitionKeySuffix = EntityTypes.RunningKeyEntity;
            public static RunningKeyEntity Create(RunningKeyEntity entity)
            {
                // RowKey is the Key as given, with no change of case, so keys that differ only in
                // case stay distinct. Type, Status and LastUpdatedTime are copied unchanged.
                return new RunningKeyEntity
                {
                    EntityId = Guid.NewGuid().ToString(),
                    PartitionKey = EntityTypes.RunningKeyEntity,
                    RowKey = entity.Key,
                    Key = entity.Key,
                    Type = entity.Type,
                    Status = entity.Status,
                    LastUpdatedTime = entity.LastUpdatedTime
                };
            }
        }
        #endregion RunningKeyEntity
    }
}
