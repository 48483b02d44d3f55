/*
 * Wraps the MongoDB .NET driver in static helpers for creating collections and indexes and for
 * inserting, updating, deleting, counting and querying documents. Every operation reaches the
 * server through GetDatabase, which builds one client and database handle on first use and shares
 * it for the life of the process. Overloads that take no collection name use the simple name of
 * the type argument and then forward to the overload that does. The Insert methods turn any
 * failure into a 0 result, while the other methods let exceptions reach the caller. The update
 * overloads that take a whole object use BuildUpdateDefinition to turn its properties into
 * field-by-field $set operations.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace TALVARIO.Util
{
    public class MongoDBHelper
    {
        /// <summary>
        /// Read once, when the class is first used, from the "mongo:name" and "mongo:conn"
        /// settings; both values are used only by GetDatabase.
        /// </summary>
        private static readonly string dbName = AppSettingsConfig.GetConfigValue("mongo:name");
        private static readonly string connStr = AppSettingsConfig.GetConfigValue("mongo:conn");
        /// <summary>
        /// Guards the one-time creation of _database, so concurrent first calls build a single
        /// client.
        /// </summary>
        private static readonly object lockHelper = new object();
        /// <summary>
        /// Stays null until the first GetDatabase call, then holds the same handle for every later
        /// call.
        /// </summary>
        private static IMongoDatabase _database = null;
        /// <summary>
        /// Returns the same handle as GetDatabase; each use of Instance in the methods below goes
        /// through the lazy creation there.
        /// </summary>
        public static IMongoDatabase Instance
        {
            get
            {
                return GetDatabase();
            }
        }

        /// <summary>
        /// The outer null check lets callers skip the lock once the handle exists. The inner check
        /// stops a thread that waited on the lock from building a second client after another
        /// thread has already set the field.
        /// </summary>
        public static IMongoDatabase GetDatabase()
        {
            if (_database == null)
            {
                lock (lockHelper)
                {
                    if (_database == null)
                    {
                        var url = new MongoUrl(connStr);
                        var settings = MongoClientSettings.FromUrl(url);
                        // Pooled connections older than one second are closed and replaced rather
                        // than reused.
                        settings.MaxConnectionLifeTime = TimeSpan.FromMilliseconds(1000);
                        var client = new MongoClient(settings);
                        _database = client.GetDatabase(dbName);
                    }
                }
            }
            return _database;
        }
        private static IMongoCollection<T> GetCollection<T>(string collectionName) where T : class, new()
        {
            return Instance.GetCollection<T>(collectionName);

        }

        /// <summary>
        /// Builds one compound index in which every listed field is descending, in array order. For
        /// example, ["a", "b"] gives the key a: -1, b: -1. A null array returns at once, and an
        /// empty array leaves indexkey null, so neither case creates an index.
        /// </summary>
        private static void CreateIndex<T>(IMongoCollection<T> col, string[] indexFields, CreateIndexOptions options = null) where T : class, new()
        {


            if (indexFields == null)
            {
                return;
            }

            var index = Builders<T>.IndexKeys;
            IndexKeysDefinition<T> indexkey = null;
            if (indexFields.Length > 0)
            {
                indexkey = index.Descending(indexFields[0]);
            }
            // Starts at 1 because the first field seeded the key above; each pass appends one more
            // descending field.
            for (int i = 1; i < indexFields.Length; i++)
            {
                indexkey = indexkey.Descending(indexFields[i]);
            }
            if (indexkey != null)
            {
                col.Indexes.CreateOne(indexkey, options);
            }

        }
        /// <summary>
        /// Does not call CreateCollection; it only adds the index to the collection the name refers
        /// to.
        /// </summary>
        public static void CreateCollectionIndex<T>(string collectionName, string[] indexFields, CreateIndexOptions options = null) where T : class, new()
        {
            var col = Instance.GetCollection<T>(collectionName);
            CreateIndex<T>(col, indexFields, options);

        }
        /// <summary>
        /// Names the collection after the type's simple name, so a class Order maps to "Order" with
        /// no namespace.
        /// </summary>
        public static void CreateCollection<T>(string[] indexFields = null, CreateIndexOptions options = null) where T : class, new()
        {
            string collectionName = typeof(T).Name;
            CreateCollection<T>(collectionName, indexFields, options);
        }
        /// <summary>
        /// Creates the collection explicitly before building the index, so the two steps must run
        /// in this order. A null or empty indexFields creates only the collection.
        /// </summary>
        public static void CreateCollection<T>(string collectionName, string[] indexFields = null, CreateIndexOptions options = null) where T : class, new()
        {
            Instance.CreateCollection(collectionName);

            var col = Instance.GetCollection<T>(collectionName);
            CreateIndex<T>(col, indexFields, options);

        }

        /// <summary>
        /// Returns 1 when the driver accepts the document and 0 on any exception, such as a
        /// duplicate _id or a lost connection. Callers therefore have to check the result, since
        /// nothing is thrown.
        /// </summary>
        public static int Insert<T>(string collectionName, T t) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                col.InsertOne(t);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Forwards to the named overload, which already returns 0 on failure; the outer catch only
        /// covers failures before that call.
        /// </summary>
        public static int Insert<T>(T t) where T : class, new()
        {
            try
            {
                string collectionName = typeof(T).Name;
                return Insert(collectionName, t);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Async form of Insert with the same 1-or-0 result; exceptions raised while awaiting are
        /// caught as well.
        /// </summary>
        public static async Task<int> InsertAsync<T>(string collectionName, T t) where T : class, new()
        {
            try
            {
                var collection = Instance.GetCollection<T>(collectionName);
                await collection.InsertOneAsync(t);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Inserts the whole list in one call and returns 1 or 0 for the batch as a whole. A 0
        /// therefore does not say how many documents, if any, were stored before the failure.
        /// </summary>
        public static int InsertMany<T>(string collectionName, List<T> list) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                col.InsertMany(list);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Uses the element type's simple name as the collection name.
        /// </summary>
        public static int InsertMany<T>(List<T> list) where T : class, new()
        {
            try
            {
                string collectionName = typeof(T).Name;
                return InsertMany(collectionName, list);
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Async batch insert with the same 1-or-0 result for the whole list.
        /// </summary>
        public static async Task<int> InsertManyAsync<T>(string collectionName, List<T> list) where T : class, new()
        {
            try
            {
                var collection = Instance.GetCollection<T>(collectionName);
                await collection.InsertManyAsync(list);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Flattens an object into a list of $set operations keyed by dotted field paths, which the
        /// update overloads combine into one update. parent is null at the top level and holds the
        /// path prefix while recursing. For example, a doc with Name = "x", Address = { City = "c"
        /// } and Tags = ["a", "b"] yields sets for Name, Address.City, Tags.0 and Tags.1.
        /// </summary>
        private static List<UpdateDefinition<TDoc>> BuildUpdateDefinition<TDoc>(Object doc, string parent)
        {
            List<UpdateDefinition<TDoc>> list = new List<UpdateDefinition<TDoc>>();
            // Indexers have no value of their own, so they are left out.
            var properties = doc.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);
            foreach (System.Reflection.PropertyInfo pi in properties)
            {
                // Prefixes nested names with the parent path, so City under Address becomes
                // Address.City, and City under element 2 of Items becomes Items.2.City.
                var fieldName = parent == null ? pi.Name : $"{parent}.{pi.Name}";
                // Strings and dictionaries are reference types but are treated here as scalar
                // values. A null nested object falls to the else branch, so the whole field is set
                // to null.
                if ((pi.PropertyType.IsClass || pi.PropertyType.IsInterface) && pi.PropertyType != typeof(string) && pi.GetValue(doc) != null && !(pi.GetValue(doc) is System.Collections.IDictionary))
                {
                    // Any IList, arrays included, is written element by element with the index as
                    // a path segment. Stored array elements past the list's length are therefore
                    // left in place.
                    if (typeof(System.Collections.IList).IsAssignableFrom(pi.PropertyType))
                    {
                        int i = 0;
                        var o = pi.GetValue(doc);
                        foreach (Object item in (o as System.Collections.IList))
                        {

                            // Class items recurse with their element path as parent; value-type
                            // and string items are set directly at their index.
                            if ((item.GetType().IsClass || item.GetType().IsInterface) && !(item is string))
                            {
                                list.AddRange(BuildUpdateDefinition<TDoc>(item, $"{fieldName}.{i}"));
                            }
                            else
                            {
                                list.Add(Builders<TDoc>.Update.Set($"{fieldName}.{i}", item));
                            }
                            i++;
                        }
                    }
                    else
                    {
                        // A nested object that is not a list is opened only one level deep. Each
                        // of its properties is set whole at parent.child, so objects nested inside
                        // it are written as complete values rather than split further.
                        var o = pi.GetValue(doc);
                        foreach (var subpi in pi.PropertyType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                        {
                            list.Add(Builders<TDoc>.Update.Set($"{fieldName}.{subpi.Name}", subpi.GetValue(o)));

                        }
                    }
                }
                else
                {
                    // Value types also land here, so an int or DateTime property is set directly
                    // under its own field name.
                    list.Add(Builders<TDoc>.Update.Set(fieldName, pi.GetValue(doc)));
                }
            }
            return list;
        }
        /// <summary>
        /// Sets every property of t except one named id, in any letter case, on the first document
        /// whose _id matches. When isObjectId is true, id must be a 24-digit hex ObjectId string or
        /// the ObjectId constructor throws; when it is false, _id is compared as a plain string.
        /// Unlike the expression overloads, nested objects are set whole here, not field by field.
        /// </summary>
        public static UpdateResult Update<T>(string collectionName, T t, string id, bool isObjectId = true) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }
                var updateFields = new List<UpdateDefinition<T>>();
                foreach (var field in t.GetType().GetProperties())
                {
                    // Skips a property named Id, ID or id, leaving it out of the $set list.
                    if (field.Name.ToLower() == "id")
                    {
                        continue;
                    }
                    // Uses the property name as the field name and its current value, so null
                    // properties are stored as null.
                    updateFields.Add(Builders<T>.Update.Set(field.Name, field.GetValue(t)));
                }
                var update = Builders<T>.Update.Combine(updateFields);
                return col.UpdateOne(filter, update);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Instance method that updates the first document matching the expression in the
        /// collection named after T. It builds the update with BuildUpdateDefinition, so nested
        /// objects and lists are set by dotted path and no property is skipped.
        /// </summary>
        public UpdateResult Update<T>(T t, Expression<Func<T, bool>> filter, UpdateOptions options = null)
        {
            try
            {
                var collectionName = typeof(T).Name;
                var col = Instance.GetCollection<T>(collectionName);

                var updateFields = BuildUpdateDefinition<T>(t, null);

                return col.UpdateOne(filter, Builders<T>.Update.Combine(updateFields), options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same as the overload above, but with an explicit collection name; options can ask for an
        /// upsert.
        /// </summary>
        public UpdateResult Update<T>(string collectionName, T t, Expression<Func<T, bool>> filter, UpdateOptions options = null)
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                var updateFields = BuildUpdateDefinition<T>(t, null);
                return col.UpdateOne(filter, Builders<T>.Update.Combine(updateFields), options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Applies the caller's update definition as given to the first match, in the collection
        /// named after T.
        /// </summary>
        public UpdateResult Update<T>(T t, Expression<Func<T, bool>> filter, UpdateDefinition<T> updateFields, UpdateOptions options = null)
        {
            try
            {
                var collectionName = typeof(T).Name;
                return Update<T>(collectionName, t, filter, updateFields, options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Sends updateFields unchanged to UpdateOne, so only the first document matching filter is
        /// changed.
        /// </summary>
        public UpdateResult Update<T>(string collectionName, T t, Expression<Func<T, bool>> filter, UpdateDefinition<T> updateFields, UpdateOptions options = null)
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);

                return col.UpdateOne(filter, updateFields, options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Async counterpart of the id-based Update, with the same id parsing and the same skipping
        /// of an id property; isObjectId has no default here.
        /// </summary>
        public static async Task<UpdateResult> UpdateAsync<T>(string collectionName, T t, string id, bool isObjectId) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }
                var updateFields = new List<UpdateDefinition<T>>();
                foreach (var field in t.GetType().GetProperties())
                {
                    if (field.Name.ToLower() == "id")
                    {
                        continue;
                    }
                    updateFields.Add(Builders<T>.Update.Set(field.Name, field.GetValue(t)));
                }
                var update = Builders<T>.Update.Combine(updateFields);
                return await col.UpdateOneAsync(filter, update);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// On every document matching filter, sets each property of T whose name is a key in dic,
        /// using the string value from dic. Keys that match no property name are ignored. Values
        /// are stored as strings whatever the property type, so {"Age": "5"} writes the string "5".
        /// A new T is built only to read its property list.
        /// </summary>
        public static UpdateResult UpdateManay<T>(string collectionName, Dictionary<string, string> dic, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                var tType = new T();

                var updateFields = new List<UpdateDefinition<T>>();
                foreach (var field in tType.GetType().GetProperties())
                {
                    // The lookup uses dic's own comparer, so whether names match case-sensitively
                    // depends on how the caller built the dictionary.
                    if (!dic.ContainsKey(field.Name))
                    {
                        continue;
                    }
                    var vl = dic[field.Name];
                    updateFields.Add(Builders<T>.Update.Set(field.Name, vl));
                }
                var update = Builders<T>.Update.Combine(updateFields);
                return col.UpdateMany(filter, update);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses T's simple name as the collection name and forwards to the overload below.
        /// </summary>
        public static UpdateResult UpdateMany<T>(T t, Expression<Func<T, bool>> filter, UpdateOptions options = null)
        {
            try
            {
                var collectionName = typeof(T).Name;
                return UpdateMany<T>(collectionName, t, filter, options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the expression Update overload, but applies the flattened $set list to every
        /// matching document rather than the first.
        /// </summary>
        public static UpdateResult UpdateMany<T>(string collectionName, T t, Expression<Func<T, bool>> filter, UpdateOptions options = null)
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);

                var updateFields = BuildUpdateDefinition<T>(t, null);

                return col.UpdateMany(filter, Builders<T>.Update.Combine(updateFields), options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Async form of UpdateManay with the same key matching and string values.
        /// </summary>
        public static async Task<UpdateResult> UpdateManayAsync<T>(string collectionName, Dictionary<string, string> dic, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                var tType = new T();

                var updateFields = new List<UpdateDefinition<T>>();
                foreach (var field in tType.GetType().GetProperties())
                {
                    if (!dic.ContainsKey(field.Name))
                    {
                        continue;
                    }
                    var vl = dic[field.Name];
                    updateFields.Add(Builders<T>.Update.Set(field.Name, vl));
                }
                var update = Builders<T>.Update.Combine(updateFields);
                return await col.UpdateManyAsync(filter, update);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Removes at most one document whose _id matches; id is parsed by the same rule as in
        /// Update.
        /// </summary>
        public static DeleteResult Delete<T>(string collectionName, string id, bool isObjectId = true) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }
                return col.DeleteOne(filter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses T's simple name as the collection name.
        /// </summary>
        public static void Delete<T>(Expression<Func<T, bool>> filter, DeleteOptions options = null) where T : class, new()
        {
            string collectionName = typeof(T).Name;
            Delete<T>(collectionName, filter, options);
        }
        /// <summary>
        /// Removes at most the first document matching the expression and discards the result, so
        /// the caller cannot tell whether anything was deleted.
        /// </summary>
        public static void Delete<T>(string collectionName, Expression<Func<T, bool>> filter, DeleteOptions options = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                col.DeleteOne(filter, options);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }
        /// <summary>
        /// Async single delete by _id that returns the driver's result, including the deleted
        /// count.
        /// </summary>
        public static async Task<DeleteResult> DeleteAsync<T>(string collectionName, string id, bool isObjectId = true) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }

                return await col.DeleteOneAsync(filter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Removes every document matching filter; an empty filter matches the whole collection.
        /// </summary>
        public static DeleteResult DeleteMany<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);


                return col.DeleteMany(filter);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }
        /// <summary>
        /// Uses T's simple name as the collection name.
        /// </summary>
        public static DeleteResult DeleteMany<T>(Expression<Func<T, bool>> filter, DeleteOptions options = null) where T : class, new()
        {
            try
            {
                string collectionName = typeof(T).Name;
                return DeleteMany<T>(collectionName, filter, options);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }
        /// <summary>
        /// Removes all matches and returns the driver's result, whose DeletedCount tells how many
        /// documents were removed.
        /// </summary>
        public static DeleteResult DeleteMany<T>(string collectionName, Expression<Func<T, bool>> filter, DeleteOptions options = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                return col.DeleteMany(filter, options);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }
        /// <summary>
        /// Async form of DeleteMany that takes a filter definition.
        /// </summary>
        public static async Task<DeleteResult> DeleteManyAsync<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var collection = Instance.GetCollection<T>(collectionName);
                return await collection.DeleteManyAsync(filter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Counts matching documents with CountDocuments, which runs a counting query on the server
        /// rather than reading collection metadata, so the number reflects the filter exactly.
        /// </summary>
        public static long Count<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                return col.CountDocuments(filter);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }

        /// <summary>
        /// Same count, but with a LINQ expression that the driver translates into a filter.
        /// </summary>
        public static long Count<T>(string collectionName, Expression<Func<T, bool>> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                return col.CountDocuments(filter);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }
        /// <summary>
        /// Async form of the filter-definition Count.
        /// </summary>
        public static async Task<long> CountAsync<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var collection = Instance.GetCollection<T>(collectionName);
                return await collection.CountDocumentsAsync(filter);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Returns the first document whose _id matches, or null when none does. When field is
        /// given, only those fields plus _id are fetched, and the other properties of the returned
        /// T keep their defaults.
        /// </summary>
        public static T FindOne<T>(string collectionName, string id, bool isObjectId = true, string[] field = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }
                // A null or empty field array means no projection, so the whole document is read.
                if (field == null || field.Length == 0)
                {
                    return col.Find(filter).FirstOrDefault();
                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    // Combines the includes into one projection, so ["Name", "Age"] yields Name:
                    // 1, Age: 1.
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    return col.Find(filter).Project<T>(projection).FirstOrDefault();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Async form of FindOne with the same id parsing and projection rules.
        /// </summary>
        public static async Task<T> FindOneAsync<T>(string collectionName, string id, bool isObjectId = true, string[] field = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                FilterDefinition<T> filter;
                if (isObjectId)
                {
                    filter = Builders<T>.Filter.Eq("_id", new ObjectId(id));
                }
                else
                {
                    filter = Builders<T>.Filter.Eq("_id", id);
                }
                if (field == null || field.Length == 0)
                {
                    return await col.Find(filter).FirstOrDefaultAsync();
                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    return await col.Find(filter).Project<T>(projection).FirstOrDefaultAsync();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns every matching document as a list, optionally projected to the given fields and
        /// ordered by sort. When both are null, full documents come back in the server's natural
        /// order.
        /// </summary>
        public static List<T> FindList<T>(string collectionName, FilterDefinition<T> filter, string[] field = null, SortDefinition<T> sort = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                if (field == null || field.Length == 0)
                {
                    if (sort == null)
                    {
                        return col.Find(filter).ToList();
                    }
                    else
                    {
                        return col.Find(filter).Sort(sort).ToList();
                    }
                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    if (sort == null)
                    {
                        return col.Find(filter).Project<T>(projection).ToList();
                    }
                    return col.Find(filter).Sort(sort).Project<T>(projection).ToList();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Instance method that uses T's simple name as the collection name.
        /// </summary>
        public List<T> FindList<T>(Expression<Func<T, bool>> filter, FindOptions options = null) where T : class, new()
        {
            try
            {
                string collectionName = typeof(T).Name;
                return FindList<T>(collectionName, filter, options);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Passes options straight to Find, so cursor settings such as batch size or collation come
        /// from the caller.
        /// </summary>
        public List<T> FindList<T>(string collectionName, Expression<Func<T, bool>> filter, FindOptions options = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                return col.Find(filter, options).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Async form of FindList with the same projection and sort choices.
        /// </summary>
        public static async Task<List<T>> FindListAsync<T>(string collectionName, FilterDefinition<T> filter, string[] field = null, SortDefinition<T> sort = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                if (field == null || field.Length == 0)
                {
                    if (sort == null)
                    {
                        return await col.Find(filter).ToListAsync();
                    }
                    else
                    {
                        return await col.Find(filter).Sort(sort).ToListAsync();
                    }
                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    if (sort == null)
                    {
                        return await col.Find(filter).Project<T>(projection).ToListAsync();
                    }
                    else
                    {
                        return await col.Find(filter).Sort(sort).Project<T>(projection).ToListAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns one page, counting pages from 1, and sets count to the total number of matches.
        /// The total comes from a separate query run before the page is read, so the two can
        /// disagree if documents change in between. For example, pageIndex 3 with pageSize 20 skips
        /// 40 documents and takes 20.
        /// </summary>
        public static List<T> FindListByPage<T>(string collectionName, FilterDefinition<T> filter, int pageIndex, int pageSize, out int count, string[] field = null, SortDefinition<T> sort = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                // Casts the long from CountDocuments to int for the out parameter.
                count = (int)col.CountDocuments(filter);
                if (field == null || field.Length == 0)
                {
                    if (sort == null)
                    {
                        return col.Find(filter).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToList();
                    }
                    else
                    {
                        return col.Find(filter).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToList();
                    }

                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    if (sort == null)
                    {
                        // Here the projection is applied before Skip and Limit; this changes only
                        // the order of the builder calls, not which documents are returned.
                        return col.Find(filter).Project<T>(projection).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToList();
                    }
                    else
                    {
                        return col.Find(filter).Sort(sort).Project<T>(projection).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Uses T's simple name as the collection name; unlike most methods here, it has no class
        /// constraint on T.
        /// </summary>
        public static List<T> FindListByPage<T, TResult>(Expression<Func<T, bool>> filter, Expression<Func<T, TResult>> keySelector, int pageIndex, int pageSize, out int rsCount)
        {
            try
            {
                var collectionName = typeof(T).Name;
                return FindListByPage(collectionName, filter, keySelector, pageIndex, pageSize, out rsCount);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Counts matches, then clamps pageIndex into 1..pageCount before reading the page, ordered
        /// by keySelector descending. For example, 45 matches with pageSize 20 give 3 pages, and a
        /// request for page 5 returns page 3. With no matches, pageCount is 0, so pageIndex becomes
        /// 0 and then 1. A pageSize of 0 throws on the division.
        /// </summary>
        public static List<T> FindListByPage<T, TResult>(string collectionName, Expression<Func<T, bool>> filter, Expression<Func<T, TResult>> keySelector, int pageIndex, int pageSize, out int rsCount)
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                rsCount = col.AsQueryable().Where(filter).Count();
                // Ceiling division in integers: the remainder adds one page for a partial last
                // page, so 45 / 20 gives 2 + 1.
                var pageCount = rsCount / pageSize + (rsCount % pageSize > 0 ? 1 : 0);
                if (pageIndex > pageCount)
                    pageIndex = pageCount;
                if (!(pageIndex > 0))
                    pageIndex = 1;
                // AllowDiskUse lets the aggregation built from this query spill its sort to disk
                // instead of failing at the server's in-memory sort limit.
                return col.AsQueryable(new AggregateOptions { AllowDiskUse = true }).Where(filter).OrderByDescending(keySelector).Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Async page read like FindListByPage, but it returns no total count and does not clamp
        /// pageIndex.
        /// </summary>
        public static async Task<List<T>> FindListByPageAsync<T>(string collectionName, FilterDefinition<T> filter, int pageIndex, int pageSize, string[] field = null, SortDefinition<T> sort = null) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                if (field == null || field.Length == 0)
                {
                    if (sort == null)
                    {
                        return await col.Find(filter).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToListAsync();
                    }
                    else
                    {
                        return await col.Find(filter).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToListAsync();
                    }

                }
                else
                {
                    var lstProjFields = new List<ProjectionDefinition<T>>();
                    for (int i = 0; i < field.Length; i++)
                    {
                        lstProjFields.Add(Builders<T>.Projection.Include(field[i]));
                    }
                    var projection = Builders<T>.Projection.Combine(lstProjFields);
                    lstProjFields?.Clear();
                    if (sort == null)
                    {
                        return await col.Find(filter).Project<T>(projection).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToListAsync();
                    }
                    else
                    {
                        return await col.Find(filter).Sort(sort).Project<T>(projection).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToListAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when at least one document matches; CountDocumentsAsync counts every match
        /// rather than stopping at the first.
        /// </summary>
        public static async Task<bool> AnyAsync<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var collection = Instance.GetCollection<T>(collectionName);
                var count = await collection.CountDocumentsAsync(filter);
                return count > 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Synchronous form of AnyAsync, with the same full count of matches.
        /// </summary>
        public static bool Any<T>(string collectionName, FilterDefinition<T> filter) where T : class, new()
        {
            try
            {
                var col = Instance.GetCollection<T>(collectionName);
                var count = col.CountDocuments(filter);
                return count > 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
