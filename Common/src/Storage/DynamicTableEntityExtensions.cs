/*
 * Maps GingerTable objects to and from Azure Table Storage DynamicTableEntity rows by reflection
 * and runs table operations on that mapping. Writes use GetDynamicTableEntity, which turns each
 * non-null public property into a column, with marker attributes choosing int storage, JSON text,
 * omission, or one column per dictionary entry. Reads use GetNewObjectFromDynamicTable, which
 * creates a fresh instance of the same runtime type and fills it back from the row. Each write
 * returns a new object rebuilt from the entity the operation returned, not the one passed in.
 */
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Common.Storage
{
    public static class GingerTableExtension
    {

        


        /// <summary>
        /// A null RowKey is filled by SetRowKey before the insert; a null Result from the operation
        /// raises ArgumentException.
        /// </summary>
        public static async Task<GingerTable> Insert(this GingerTable table, string tableName)
        {
            if (table.RowKey == null)
            {
                table.SetRowKey();
            }

            var tableResult = await GetTable( tableName).ExecuteAsync(TableOperation.Insert(table.GetDynamicTableEntity()));

            var result = (DynamicTableEntity)tableResult.Result;

            if (result == null)
            {
                throw new ArgumentException();
            }

            return GetNewObjectFromDynamicTable(table, result) as GingerTable;
        }

        /// <summary>
        /// Same flow as Insert, but an existing row with the same keys is merged instead of
        /// rejected, so stored columns this object does not send are kept.
        /// </summary>
        public static async Task<GingerTable> InsertOrMerge(this GingerTable table, string tableName)
        {
            if (table.RowKey == null)
            {
                table.SetRowKey();
            }

            var tableResult = await GetTable(tableName).ExecuteAsync(TableOperation.InsertOrMerge(table.GetDynamicTableEntity()));

            var result = (DynamicTableEntity)tableResult.Result;

            if (result == null)
            {
                throw new ArgumentException();
            }
            return GetNewObjectFromDynamicTable(table, result) as GingerTable;
        }

        private static CloudTable GetTable(string tableName)
        {
            return CloudStorage.GetCloudTable(tableName);
        }

        public static async Task<GingerTable> Merge(this GingerTable table, string tableName)
        {
            var dynamicTable = table.GetDynamicTableEntity();

            // The wildcard ETag makes the merge unconditional, overwriting whatever version is
            // stored; unlike Insert, no RowKey is generated, so both keys must already be set.
            dynamicTable.ETag = "*";

            var tableResult = await GetTable(tableName).ExecuteAsync(TableOperation.Merge(dynamicTable));

            var result = (DynamicTableEntity)tableResult.Result;

            if (result == null)
            {
                throw new ArgumentException();
            }
            return GetNewObjectFromDynamicTable(table, result) as GingerTable;
        }

        public static DynamicTableEntity GetDynamicTableEntity(this GingerTable data)
        {
            DynamicTableEntity entity = new DynamicTableEntity();
            foreach (var property in data.GetType().GetProperties())
            {
                bool ignoreDefaultSetter = false;
                var value = property.GetValue(data);
                // Null values produce no column at all, so a merge leaves the stored value of a
                // null property untouched.
                if (value != null)
                {

                    // Keys go to the entity's own fields rather than Properties; Timestamp is
                    // skipped because the service sets it.
                    if (property.Name.Equals("PartitionKey"))
                    {
                        entity.PartitionKey = value.ToString();
                        ignoreDefaultSetter = true;
                    }
                    else if (property.Name.Equals("RowKey"))
                    {
                        entity.RowKey = value.ToString();
                        ignoreDefaultSetter = true;
                    }
                    else if (property.Name.Equals("Timestamp"))
                    {
                        ignoreDefaultSetter = true;
                        continue;
                    }

                    else
                    {
                        // The first recognised marker attribute decides how the property is stored
                        // and the break ends the scan; an EnumAttribute property holding the
                        // member with value 3 is stored as the int 3.
                        foreach (var attribute in property.GetCustomAttributes(false))
                        {
                            if (attribute.GetType().Equals(typeof(EnumAttribute)))
                            {
                                ignoreDefaultSetter = true;
                                entity.Properties.Add(property.Name, EntityProperty.GeneratePropertyForInt((int)value));
                                break;
                            }
                            else if (attribute.GetType().Equals(typeof(ComplexDataAttribute)))
                            {
                                ignoreDefaultSetter = true;
                                entity.Properties.Add(property.Name, EntityProperty.GeneratePropertyForString(JsonConvert.SerializeObject(value)));
                                break;
                            }
                            else if (attribute.GetType().Equals(typeof(BlobDataAttribute)))
                            {
                                // BlobData properties are not written to the table.
                                ignoreDefaultSetter = true;
                                break;
                            }
                            else if (attribute.GetType().Equals(typeof(DynamicPropertiesAttribute)))
                            {
                                // Each dictionary entry becomes its own column named by its key; a
                                // key matching another column name makes Properties.Add throw.
                                Dictionary<string, object> dictionary = value as Dictionary<string, object>;
                                foreach (var item in dictionary)
                                    entity.Properties.Add(item.Key, EntityProperty.CreateEntityPropertyFromObject(item.Value));
                                ignoreDefaultSetter = true;
                                break;
                            }
                        }

                    }

                    // Unmarked properties are stored by CreateEntityPropertyFromObject, which
                    // chooses the column type from the runtime value.
                    if (!ignoreDefaultSetter)
                    {
                        entity.Properties.Add(property.Name, EntityProperty.CreateEntityPropertyFromObject(value));
                    }
                }
            }

            return entity;
        }

        /// <summary>
        /// Reads by the object's PartitionKey and RowKey; a missing row gives null here instead of
        /// an exception.
        /// </summary>
        public static async Task<GingerTable> Get(this GingerTable data, string tableName)
        {
            var entity = await data.GetSingle(tableName);
            return entity == null ? null : GetNewObjectFromDynamicTable(data, entity) as GingerTable;
        }

        /// <summary>
        /// Reads a single segment of at most top rows for an OData filter string, resuming from the
        /// given keys when both are non-null; each row becomes an instance of data's runtime type.
        /// </summary>
        public static async Task<List<object>> GetAllForQuery(this GingerTable data, string tableName, string query,string nextPartitionKey,string nextRowKey, int top)
        {
            var retVal = new List<object>();

            TableContinuationToken token = null;
            if (nextPartitionKey != null & nextRowKey != null)
            {
                token = new TableContinuationToken
                {
                    NextPartitionKey = nextPartitionKey,
                    NextRowKey = nextRowKey
                };
            }
            var res = await CloudStorage.GetCloudTable(tableName)
                .ExecuteQuerySegmentedAsync(new TableQuery().Where(query).Take(top), token);
            foreach (var entity in res)
            {
                 retVal.Add(GetNewObjectFromDynamicTable(data.GetType(), entity));
            }
            if (token!=null)
            {
                nextPartitionKey = token.NextPartitionKey;
                nextRowKey = token.NextRowKey;
            }
            return retVal;


        }

        /// <summary>
        /// Reads every segment, following the continuation token.
        /// </summary>
        public static async Task<List<object>> GetAllForQuery(this GingerTable data, string tableName, string query)
        {
            var retVal = new List<object>();
            TableContinuationToken token = null;
            // Stops when the service returns no continuation token; a large result arrives in
            // several segments, e.g. 2500 matching rows as segments of at most 1000.
            do
            {
                var res = await CloudStorage.GetCloudTable(tableName)
                    .ExecuteQuerySegmentedAsync(new TableQuery().Where(query), token);
                token = res.ContinuationToken;

                foreach (var entity in res)
                    retVal.Add(GetNewObjectFromDynamicTable(data.GetType(), entity));
            } while (token != null);
            return retVal;
            

        }

      
        /// <summary>
        /// The row is retrieved first so the delete carries its stored ETag, which makes the delete
        /// fail if the row changed between the two calls.
        /// </summary>
        public static async Task Delete(this GingerTable data, string tableName)
        {
            var retrieveTable = GetTable(tableName);

            TableResult result = await retrieveTable.ExecuteAsync(TableOperation.Retrieve(data.PartitionKey, data.RowKey));

            await retrieveTable.ExecuteAsync(TableOperation.Delete((DynamicTableEntity)result.Result));
        }


        /// <summary>
        /// Returns the raw entity, or null when no row has these keys.
        /// </summary>
        public static async Task<DynamicTableEntity> GetSingle(this GingerTable data , string tableName)
        {

            var tableResult = await GetTable(tableName).ExecuteAsync(TableOperation.Retrieve(data.PartitionKey, data.RowKey));
            return (DynamicTableEntity)tableResult.Result;
        }




        public static object GetNewObjectFromDynamicTable(this GingerTable table, DynamicTableEntity data)
        {
            return GetNewObjectFromDynamicTable(table.GetType(),data);
        }

        private static object GetNewObjectFromDynamicTable(Type type, DynamicTableEntity data)
        {
            data.ArgumentNotNull(nameof(data));

            // The type needs a public parameterless constructor; properties with no matching
            // column keep their default values.
            var obj = Activator.CreateInstance(type);

            foreach (var property in type.GetProperties())
            {

                if (property.Name.Equals("PartitionKey"))
                    property.SetValue(obj, data.PartitionKey);

                else if (property.Name.Equals("RowKey"))
                    property.SetValue(obj, data.RowKey);

                else if (property.Name.Equals("Timestamp"))
                    property.SetValue(obj, data.Timestamp);

                else if (property.CustomAttributes.Count() > 0 && property.CustomAttributes.ElementAt(0).AttributeType.Equals(typeof(DynamicPropertiesAttribute)))
                {

                    // Columns whose names match no property of the type are gathered into the
                    // dictionary: a row with columns Name and Color read into a type having only
                    // Name yields a dictionary holding Color. The attribute checks in this method
                    // look only at a property's first custom attribute.
                    var dynamicProps = data.Properties.Keys.Except(type.GetProperties().Select(prop => prop.Name));
                    Dictionary<string, object> newDictionary = new Dictionary<string, object>();
                    foreach (string prop in dynamicProps)
                        newDictionary.Add(prop, data.Properties[prop].PropertyAsObject);
                    property.SetValue(obj, newDictionary);
                }
                    

                else if (data.Properties.ContainsKey(property.Name))
                {
                    if (property.CustomAttributes.Count() > 0 && property.CustomAttributes.ElementAt(0).AttributeType.Equals(typeof(EnumAttribute)))
                    {
                        // For a nullable enum the enum type comes from the generic argument, so a
                        // stored 3 becomes that enum's member with value 3.
                        var enumtype = ((property.PropertyType.GenericTypeArguments.Count() > 0) ? property.PropertyType.GenericTypeArguments[0] : property.PropertyType);
                        var dataToSet = Enum.ToObject(enumtype, data.Properties[property.Name].PropertyAsObject);

                        property.SetValue(obj, dataToSet);
                    }
                    else if (property.CustomAttributes.Count() > 0 && property.CustomAttributes.ElementAt(0).AttributeType.Equals(typeof(ComplexDataAttribute)))
                    {
                        // ComplexData columns hold the JSON text written by GetDynamicTableEntity
                        // and are deserialized to the property's declared type.
                        property.SetValue(obj, JsonConvert.DeserializeObject((string)data.Properties[property.Name].PropertyAsObject, property.PropertyType));
                    }
                    else if (data.Properties.ContainsKey(property.Name))
                        property.SetValue(obj, data.Properties[property.Name].PropertyAsObject);
                }

            }


            return obj;
        }

    }

    /// <summary>
    /// Marker attributes with no members; the mapping methods above check for their types on
    /// properties.
    /// </summary>
    public class EnumAttribute : Attribute
    {

    }

    public class ComplexDataAttribute : Attribute
    {

    }

    public class DynamicPropertiesAttribute : Attribute
    {

    }

    public class BlobDataAttribute:Attribute
    {

    }


}
