/*
 * Wraps StackExchange.Redis in static helpers for strings, counters, sets, key patterns and
 * pub/sub. Each method that takes a key or key list first runs it through MergeKey to prepend the
 * configured prefix, then picks a database through GetDatabase, where index -1 means the default
 * database 0. Values are mostly stored as JSON text, and reads return the type's default when the
 * key is absent. Connections come from GetManager, which reads the configured connection string
 * and attaches the event handlers. Instance holds the shared connection behind a lock, and
 * GetConnectionMultiplexer keeps one connection per connection string.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace TALVARIO.Util
{
    public class RedisHelper
    {
        /// <summary>
        /// Shared by GetConnectionMultiplexer and Instance, so building a per-string connection and
        /// building the shared one wait on each other.
        /// </summary>
        private readonly static object _locker = new object();
        /// <summary>
        /// Keyed by the exact connection string text, so two strings that differ only in spacing or
        /// option order get separate connections; entries are never removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConnectionMultiplexer> ConnectionCache = new ConcurrentDictionary<string, ConnectionMultiplexer>();
        /// <summary>
        /// 获取Redis连接(多例模式）
        /// </summary>
        public static ConnectionMultiplexer GetConnectionMultiplexer(string connectionString) {
            // The lock keeps two threads from each connecting for the same string.
            lock (_locker) {
                // The test and the insert sit inside the lock together, so only the first caller
                // for a given string pays for the blocking connect.
                if (!ConnectionCache.ContainsKey(connectionString)) {
                    ConnectionCache[connectionString] = GetManager(connectionString);
                }
            }
            // Read outside the lock; the entry is present because it was added above and nothing
            // in this class removes it.
            return ConnectionCache[connectionString];
        }

        /// <summary>
        /// redis配置
        /// </summary>
        private readonly static string redisConnectionString = AppSettingsConfig.GetConfigValue("redis:conn");
        /// <summary>
        /// Assigned only by the Instance getter, under _locker.
        /// </summary>
        private static ConnectionMultiplexer _instance;
        /// <summary>
        /// The database that GetDatabase uses whenever a caller passes -1, the default for every
        /// index parameter.
        /// </summary>
        public static readonly int dbIndex = 0; // 系统常规redis数据库索引
        /// <summary>
        /// Read once when the type is initialized; callers pass it as the index argument to reach
        /// that database.
        /// </summary>
        public static readonly int crawlerIndex = AppSettingsConfig.GetConfigValue("redis:crawlerIndex").ToInt32(); // 小爬虫数据库索引
        /// <summary>
        /// A missing setting falls back to an empty prefix, so keys are used exactly as given.
        /// </summary>
        public static readonly string prefixKey = AppSettingsConfig.GetConfigValue("redis:key") ?? ""; // 项目key前缀

        /// <summary>
        /// 单例获取
        /// 
        /// 参考以下连接自己模拟实现单例多例
        /// https://stackexchange.github.io/StackExchange.Redis/Configuration
        /// </summary>
        public static ConnectionMultiplexer Instance {
            get {
                // The outer test skips the lock once a connection exists; the inner test repeats
                // it under the lock so threads queued behind the first one do not connect again.
                if (_instance == null) {
                    lock (_locker) {
                        if (_instance == null || !_instance.IsConnected) {
                            _instance = GetManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 缓存连接
        /// </summary>
        private static Lazy<ConnectionMultiplexer> lazyConnection = new Lazy<ConnectionMultiplexer>(() => {
            // Passes no connection string, so this connects with the configured "redis:conn"
            // value.
            ConnectionMultiplexer manager = GetManager();
            manager.ConnectionFailed += MuxerConnectionFailed;
            manager.ConnectionRestored += MuxerConnectionRestored;
            manager.ErrorMessage += MuxerErrorMessage;
            manager.ConfigurationChanged += MuxerConfigurationChanged;
            manager.HashSlotMoved += MuxerHashSlotMoved;
            manager.InternalError += MuxerInternalError;

            return manager;
        });

        /// <summary>
        /// 获取连接管理
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static ConnectionMultiplexer GetManager(string connectionString = null) {
            // A null argument means the configured connection string; Instance always takes this
            // path.
            connectionString = connectionString ?? redisConnectionString;
            // Connect is synchronous, so the first caller of Instance or GetConnectionMultiplexer
            // waits until the connection is made.
            var connect = ConnectionMultiplexer.Connect(connectionString);

            //注册如下事件
            connect.ConnectionFailed += MuxerConnectionFailed;
            connect.ConnectionRestored += MuxerConnectionRestored;
            connect.ErrorMessage += MuxerErrorMessage;
            connect.ConfigurationChanged += MuxerConfigurationChanged;
            connect.HashSlotMoved += MuxerHashSlotMoved;
            connect.InternalError += MuxerInternalError;

            return connect;
        }

        /// <summary>
        /// 获取Redis事务(事务要满足4个条件：1，MULTI 开始事务 2，EXEC 执行  3，DISCARD 就是将所有在MULTI后的命令都丢了，并且释放事务。 4，WATCH 监视某Key，也就说在WATCH后的事务是不能执行的，除非其他请客户端修改了这个值。)
        /// </summary>
        public ITransaction CreateTransaction() {
            // Transactions always run on dbIndex, database 0, whatever index the caller uses with
            // the other helpers.
            return GetDatabase(RedisHelper.dbIndex).CreateTransaction();
        }

        /// <summary>
        /// 获取Redis数据库下标index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static IDatabase GetDatabase(int index) {
            // Only -1 is remapped; any other value goes straight to the connection, so index 3
            // opens database 3 and -1 opens database 0.
            return Instance.GetDatabase((index == -1) ? dbIndex : index);
        }

        /// <summary>
        /// 获取服务端
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static IServer GetServer(string host, int port) {
            // The host and port must name an endpoint of the shared connection.
            var server = Instance.GetServer(host, port);
            return server;
        }

        /// <summary>
        /// 获取全部终结点
        /// </summary>
        /// <returns></returns>
        public static EndPoint[] GetEndPoints() {
            var endpoint = Instance.GetEndPoints();
            return endpoint;
        }

        /// <summary>
        /// redis配置更改时
        /// </summary>
        private static void MuxerConfigurationChanged(object sender, EndPointEventArgs e) {
        }

        /// <summary>
        /// redis连接和Redis服务器通信过程中遇到错误时
        /// </summary>
        private static void MuxerErrorMessage(object sender, RedisErrorEventArgs e) {
        }

        /// <summary>
        /// redis连接关闭重连成功时
        /// </summary>
        private static void MuxerConnectionRestored(object sender, ConnectionFailedEventArgs e) {
        }

        /// <summary>
        /// redis连接关闭
        /// </summary>
        private static void MuxerConnectionFailed(object sender, ConnectionFailedEventArgs e) {
        }

        /// <summary>
        /// redis哈希槽发生更改时
        /// </summary>
        private static void MuxerHashSlotMoved(object sender, HashSlotMovedEventArgs e) {
        }

        /// <summary>
        /// redis连接和Redis服务器通信过程中遇到错误时
        /// </summary>
        private static void MuxerInternalError(object sender, InternalErrorEventArgs e) {
        }

        #region String类型

        /// <summary>
        /// 合并Redis 中配置的项目key和自定义key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string MergeKey(string key) {
          // Plain concatenation with no separator, so prefix "shop:" and key "cart" give
          // "shop:cart"; any separator must be part of the prefix setting.
          return prefixKey + key;
        }

        /// <summary>
        /// Json序列化对象
        /// </summary>
        public static T Get<T>(string key,int index =-1) {
          key = MergeKey(key);
          var o = GetDatabase(index).StringGet(key);
          // An absent key yields default(T): null for reference types, 0 for an int.
          if (o.IsNull) {
            return default(T);
          }
          // The stored text is parsed as JSON, so a value written raw with Set(..., isJson: true)
          // parses only if that text is itself valid JSON for T.
          return JsonConvert.DeserializeObject<T>(o);
        }


        /// <summary>
        /// Json序列化对象 并
        /// </summary>
        public static async Task<T> GetAsync<T>(string key, int index=-1) {
          key = MergeKey(key);
          RedisValue value = await GetDatabase(index).StringGetAsync(key);
          if (value.IsNull) {
            return default(T);
          }
          return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// 取常规的string
        /// </summary>
        public static object Get(string key, bool isJson = false, int index = -1) {
          key = MergeKey(key);
          var o = GetDatabase(index).StringGet(key);
          if (o.IsNull) {
            return default(object);
          }
          // With isJson the text goes through JsonHelper.ConvertJson; otherwise the raw RedisValue
          // comes back boxed as object.
          if (isJson) {
            return JsonHelper.ConvertJson(o.ToString());
          }
          return o;
        }

        /// <summary>
        /// 异步取常规的值
        /// </summary>
        public static async Task<object> GetAsync(string key, int index = -1) {
          key = MergeKey(key);
          // Unlike the other readers, an absent key is not turned into null here: the result is a
          // boxed RedisValue whose IsNull is true.
          object value = await GetDatabase(index).StringGetAsync(key);
          return value;
        }


        /// <summary>
        /// 写入常规的string
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="isJson">是否json格式</param>
        /// <param name="timespan">缓存时间如果为空则永久不过期</param>
        /// </summary>
        /// <returns></returns>
        public static void Set(string key, object value, bool isJson = false, int index = -1 ,TimeSpan? timespan=null) {
          key = MergeKey(key);
          // With isJson true, value.ToString() is stored as it is; otherwise the value goes
          // through JsonHelper.Serialize first. A null timespan stores the key with no expiry.
          if (isJson) {
            GetDatabase(index).StringSet(key, value.ToString(), timespan);
          } else {
            string json = JsonHelper.Serialize(value);
            GetDatabase(index).StringSet(key, json, timespan);
          }
        }

        /// <summary>
        /// Json序列化对象
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="isJson">是否Json格式，否则为二进制</param>
        /// <param name="timespan">过期时间</param>
        /// <returns></returns>
        public static async Task SetAsync(string key, object value, bool isJson = false, int index = -1, TimeSpan? timespan = null) {
          key = MergeKey(key);
          // Same split as Set: isJson true stores value.ToString(), false stores
          // JsonHelper.Serialize output.
          if (isJson) {
            await GetDatabase(index).StringSetAsync(key, value.ToString(), timespan);
          } else {
            string json = JsonHelper.Serialize(value);
            await GetDatabase(index).StringSetAsync(key, json, timespan);
          }
        }

        /// <summary>
        /// 序列化对象为字节后写入
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="timespan">过期时间</param>
        /// <returns></returns>
        public static async Task SetAsync(string key, object value, int index = -1, TimeSpan? timespan = null) {
          key = MergeKey(key);
          // This overload stores the UTF-8 bytes of Json.NET output, produced by Serialize below.
          await GetDatabase(index).StringSetAsync(key, Serialize(value), timespan);
        }

        /// <summary>
        /// 判断某个数据是否已经被缓存
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool Exists(string key,int index = -1) {
          key = MergeKey(key);
          return GetDatabase(index).KeyExists(key);
        }

        /// <summary>
        /// 判断某个数据是否已经被缓存
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static async Task<bool> ExistsAsync(string key, int index = -1) {
          key = MergeKey(key);
          return await GetDatabase(index).KeyExistsAsync(key);
        }

        /// <summary>
        /// 移除指定ID的缓存
        /// </summary>
        ///<param name="key"></param>
        public static bool Remove(string key, int index = -1) {
          key = MergeKey(key);
          // True only when the key existed and was deleted.
          return GetDatabase(index).KeyDelete(key);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="keys"></param>
        public static long Remove(string[] keys, int index = -1) {
          // The caller's array is rewritten in place: with prefix "p:", keys ["a","b"] become
          // ["p:a","p:b"] after the call. The returned count includes only keys that existed.
          RedisKey[] rediskeys = new RedisKey[keys.Count()];
          for (var i = 0; i < keys.Count(); i++) {
            keys[i] = MergeKey(keys[i]);
            rediskeys[i] = keys[i];
          }
          return GetDatabase(index).KeyDelete(rediskeys);
        }
        /// <summary>
        /// 累加
        /// </summary>
        public static long Increment(string key, int index = -1) {
          key = MergeKey(key);
          // An absent key counts from 0, so the first call returns 1.
          return GetDatabase(index).StringIncrement(key);
        }

        /// <summary>
        /// 累加
        /// </summary>
        public static async Task<long> IncrAsync(string key, int index = -1) {
          key = MergeKey(key);
          var res = await GetDatabase(index).StringIncrementAsync(key);
          return res;
        }

        /// <summary>
        /// 递减
        /// </summary>
        public static long Decrement(string key, string value, int index = -1) {
          key = MergeKey(key);
          // Works on a hash, not a string: value names a field inside the hash at key, and that
          // field drops by 1. An absent field starts at 0, so the first call returns -1.
          return GetDatabase(index).HashDecrement(key, value);
        }

        #endregion
        #region Object类型

        /// <summary>
        /// 对象序列化
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private static byte[] Serialize(object o) {
            // Null in gives null out; otherwise the object becomes JSON text encoded as UTF-8.
            if (o == null) {
                return null;
            }
            string json = JsonConvert.SerializeObject(o);
            byte[] objectDataAsStream = Encoding.UTF8.GetBytes(json);
            return objectDataAsStream;
        }

        /// <summary>
        /// 对象反序列化
        /// </summary>
        private static T Deserialize<T>(byte[] stream) {
            // Mirror of Serialize: UTF-8 bytes back to JSON text, then to T; null bytes give
            // default(T).
            if (stream == null)
                return default(T);
            string json = Encoding.UTF8.GetString(stream);
            T result = JsonConvert.DeserializeObject<T>(json);
            return result;
        }
        #endregion
        #region 发布订阅
        /// <summary>
        /// Redis发布订阅  发布
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="message"></param>
        public static long Publish(string channel, string message) {
          // Pub/sub goes through the shared connection, and the channel name is not prefixed.
          ISubscriber sub = Instance.GetSubscriber();
          // Returns the count Redis reports for clients that received the message.
          return sub.Publish(channel, message);
        }

        public static void Subscribe(string channelFrom) {
          ISubscriber sub = Instance.GetSubscriber();
          // Each message on the channel is written to the console; the handler stays registered on
          // the shared connection's subscriber.
          sub.Subscribe(channelFrom, (channel, message) => {
            Console.WriteLine(message);
          });
        }
        #endregion


        #region lua脚本
        /// <summary>
        /// 根据pattern获取所有的key
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string[] GetKeysByPttern(string pattern, int index = -1) {
          // Starts as an empty array so a null script result still returns a non-null array.
          var result = new string[] { };
          // The pattern is not prefixed, and "*" is appended: "order:" matches "order:1" and
          // "order:15". Returned names are the full stored keys, prefix included. KEYS scans every
          // key in the chosen database in a single call.
          var fastKeysResult = GetDatabase(index)
              .ScriptEvaluate(
                  LuaScript.Prepare(" local res = redis.call('KEYS', @keypattern)  return res "),
                  new { keypattern = pattern + "*" }
              );
          if (!fastKeysResult.IsNull)
            result = (string[])fastKeysResult;

            return result;
        }
        #endregion


        #region Set类型

        /// <summary>
        /// 将数据添加到指定的redis集合中去，并设置过期时间
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="span">过期时间</param>
        /// <returns></returns> 
        public static bool SetAdd(string key, string value, TimeSpan? span = null, int index = -1) {
          try {
            key = MergeKey(key);
            // False means either the member was already present or the call threw; the two cases
            // are not told apart. A given span sets the whole set's expiry.
            bool added = GetDatabase(index).SetAdd(key, value);
            // Expiry is a separate call after the add, and it runs even when the member was
            // already present.
            if (span != null) GetDatabase(index).KeyExpire(key, span);
            return added;
          } catch (Exception) {
            return false;
          }
        }

        /// <summary>
        /// 将数据批量添加到指定的redis集合中去
        /// </summary>
        /// <param name="key"></param>
        /// <param name="arryList"></param>
        /// <returns></returns> 
        public static long SetAdd(string key, List<string> arryList, int index = -1) {
          try {
            key = MergeKey(key);
            // Returns how many members were new; an exception also returns 0, the same as when
            // every member was already present.
            RedisValue[] list = arryList.Select(u => (RedisValue)u).ToArray();
            return GetDatabase(index).SetAdd(key, list);
          } catch (Exception) {
            return 0;
          }
        }

        /// <summary>
        /// 添加列表对于的集合（修复了缓存问题改为回去时转换集合，避免缓存使用时找不到侧HashSet设置为背后）
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="list"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static long SetAddList<T>(string key, IEnumerable<T> list, int index = -1) where T : class {

          try {
            // Each item becomes its Json.NET text, so two items with identical JSON count as one
            // set member.
            List<RedisValue> vals = new List<RedisValue>();
            foreach (var item in list) {
              string modelStr = JsonConvert.SerializeObject(item);
              vals.Add(modelStr);
            }
            key = MergeKey(key);     
            // Returns how many serialized items were new; any exception yields 0.
            return GetDatabase(index).SetAdd(key, vals.ToArray());
          } catch (Exception) {
            return 0;
          }
        }

        /// <summary>
        /// 获取集合中的数据总量
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static long SetLength(string key, int index = -1) {
          try {
            key = MergeKey(key);
            // A missing key has length 0, and so does any exception.
            return GetDatabase(index).SetLength(key);
          } catch (Exception) {
            return 0;
          }
        }

        /// <summary>
        /// 判断某个数据是否已经被缓存 HashSet集合
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool ExistsInSet(string key, string value, int index = -1) {
          try {
            key = MergeKey(key);
            // The value is compared as exact text against the stored members.
            return GetDatabase(index).SetContains(key, value);
          } catch (Exception) {
            return false;
          }
        }

        /// <summary>
        /// 获取某个key对应的集合
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static IEnumerable<string> GetMembers(string key, int index = -1) {
          try {
            key = MergeKey(key);
            var vals = GetDatabase(index).SetMembers(key);
            // Members are fetched now; the ToString conversion runs when the caller enumerates the
            // result.
            return vals.Select(ob => ob.ToString());
          } catch (Exception) {
            throw;
          }
        }

        /// <summary>
        /// 获取某个key对应的集合 返回List集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public static List<T> GetAllMembers<T>(string key, int index = -1) where T : class {
          // An absent key gives an empty list, while any exception, such as a member that is not
          // valid JSON for T, gives null instead.
          var result = new List<T>();
          try {
            key = MergeKey(key);
            RedisValue[] vals = GetDatabase(index).SetMembers(key);
            foreach (RedisValue val in vals) {
              // Empty members are skipped, as are members that deserialize to null.
              if (val.IsNullOrEmpty == false) {
                var model = JsonConvert.DeserializeObject<T>(val);
                if (model != null)
                  result.Add(model);
              }
            }
          } catch (Exception) {
            return null;
          }
          return result;
        }
        /// <summary>
        /// 随机获取集合中的一条记录,但不删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetRandomMember(string key, int index = -1) {
          try {
            key = MergeKey(key);
            // Reads a random member and leaves it in the set.
            var val = GetDatabase(index).SetRandomMember(key);
            return val.ToString();
          } catch (Exception) {
            throw;
          }
        }

        /// <summary>
        /// 随机获取集合中指定数量的记录,但不删除
        /// </summary>
        /// <param name="key"></param>
        /// <param name="count">随机个数</param>
        /// <returns></returns>
        public static IEnumerable<string> GetRandomMembers(string key, long count, int index = -1) {
          try {
            key = MergeKey(key);
            // Returns up to count members and leaves them in the set.
            var vals = GetDatabase(index).SetRandomMembers(key, count);
            return vals.Select(ob => ob.ToString());
          } catch (Exception) {
            throw;
          }
        }

        /// <summary>
        /// 随机获取集合中的一条记录并删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetRandomRemovePop(string key, int index = -1) {
          try {
            key = MergeKey(key);
            // Unlike GetRandomMember, the returned member is removed from the set.
            var val = GetDatabase(index).SetPop(key);
            return val.ToString();
          } catch (Exception) {
            throw;
          }
        }

        /// <summary>
        /// 获取集合中指定数量的随机记录并删除
        /// </summary>
        /// <param name="key"></param>
        /// <param name="count">随机个数</param>
        /// <returns></returns>
        public static IEnumerable<string> GetRandomRemovePops(string key, long count, int index = -1) {
          try {
            key = MergeKey(key);
            // Removes the returned members from the set.
            var vals = GetDatabase(index).SetPop(key, count);
            return vals.Select(ob => ob.ToString());
          } catch (Exception) {
            throw;
          }
        }

        /// <summary>
        /// 集合的计算操作
        /// </summary>
        /// <param name="operation">SetOperation：Union、Intersect、Difference</param>
        /// <param name="keyList">用于计算的集合Key</param>
        /// <returns></returns>
        public static IEnumerable<string> GetCombines(SetOperation operation, List<string> keyList, int index = -1) {
          try {
            // Every key gets the prefix; with prefix "p:", Difference over ["a","b"] returns the
            // members of "p:a" that are not in "p:b".
            RedisKey[] keys = keyList.Select(u => (RedisKey)MergeKey(u)).ToArray();
            var vals = GetDatabase(index).SetCombine(operation, keys);
            return vals.Select(ob => ob.ToString());
          } catch (Exception) {
            throw;
          }
        }
        #endregion
    }
}
