/*
 * Integration tests for RedisHelper against a Redis server. They cover string values, counters,
 * sets, publish/subscribe, key lookup by pattern, connections and transactions. Each test instance
 * draws a unique key prefix and passes unprefixed keys to the helper, which stores them under
 * prefixKey. Raw database calls and key patterns use Stored, the full stored form of that prefix,
 * and Dispose deletes every key under it after each test.
 */
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using TALVARIO.Util;
using Xunit;

namespace TALVARIO.Util.Tests;

public class CachedUser
{
    public string Name { get; set; }
    public int Age { get; set; }
}

public class RedisHelperTests : IDisposable
{
    /// <summary>
    /// A new instance per test gives each test its own key space.
    /// </summary>
    private readonly string prefix = "test:" + Guid.NewGuid().ToString("N") + ":";

    // The key as stored: tests/appsettings.json sets the redis:key prefix "app:".
    private string Stored => RedisHelper.prefixKey + prefix;

    public void Dispose()
    {
        foreach (string key in RedisHelper.GetKeysByPttern(Stored)) RedisHelper.GetDatabase(-1).KeyDelete(key);
    }

    [Fact]
    public async Task ValuesRoundTrip()
    {
        RedisHelper.Set(prefix + "user", new CachedUser { Name = "Kim", Age = 3 });
        Assert.Equal("Kim", RedisHelper.Get<CachedUser>(prefix + "user").Name);
        Assert.Null(RedisHelper.Get<CachedUser>(prefix + "missing"));
        Assert.Null(await RedisHelper.GetAsync<CachedUser>(prefix + "missing"));
        // The untyped async get hands back a RedisValue, which is null for a missing key instead
        // of throwing.
        Assert.True(((RedisValue)await RedisHelper.GetAsync(prefix + "missing")).IsNull);

        RedisHelper.Set(prefix + "json", "{\"a\":1}", isJson: true);
        Assert.Equal(1, ((JObject)RedisHelper.Get(prefix + "json", isJson: true))["a"].Value<int>());
        // With isJson the stored text is parsed into a JObject, while without it the raw JSON
        // string comes back.
        Assert.Equal("{\"a\":1}", RedisHelper.Get(prefix + "json").ToString());

        await RedisHelper.SetAsync(prefix + "ttl", new CachedUser { Name = "Lee" }, false, -1, TimeSpan.FromMinutes(5));
        await RedisHelper.SetAsync(prefix + "bytes", new CachedUser { Name = "Park" }, -1, null);
        // The five-minute expiry is expected to show as a TTL between four and five minutes on the
        // stored key.
        Assert.InRange(RedisHelper.GetDatabase(-1).KeyTimeToLive(Stored + "ttl").Value, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        Assert.Equal("Lee", (await RedisHelper.GetAsync<CachedUser>(prefix + "ttl")).Name);
        Assert.Equal("Park", RedisHelper.Get<CachedUser>(prefix + "bytes").Name);
        Assert.True(RedisHelper.Exists(prefix + "ttl") && await RedisHelper.ExistsAsync(prefix + "ttl"));

        Assert.True(RedisHelper.Remove(prefix + "ttl"));
        Assert.False(RedisHelper.Exists(prefix + "ttl"));
        // "ttl" is already gone and "missing" never existed, so only user and json count, giving
        // 2.
        Assert.Equal(2, RedisHelper.Remove(new[] { prefix + "user", prefix + "json", prefix + "missing" }));

        Assert.Equal(1, RedisHelper.Increment(prefix + "count"));
        Assert.Equal(2, await RedisHelper.IncrAsync(prefix + "count"));
        // Decrement works on a hash field of the stored key, so a missing field starts from 0 and
        // reaches -1, then -2.
        Assert.Equal(-1, RedisHelper.Decrement(prefix + "stock", "apples"));
        Assert.Equal(-2, RedisHelper.Decrement(prefix + "stock", "apples"));
        Assert.Equal(-2, (int)RedisHelper.GetDatabase(-1).HashGet(Stored + "stock", "apples"));
    }

    [Fact]
    public void SetsAddTakeAndCombine()
    {
        string a = prefix + "a", b = prefix + "b", users = prefix + "users";
        Assert.True(RedisHelper.SetAdd(a, "1"));
        // The member already exists, so the result is false, yet the TTL check below shows the
        // expiry is still applied.
        Assert.False(RedisHelper.SetAdd(a, "1", TimeSpan.FromMinutes(5)));
        Assert.InRange(RedisHelper.GetDatabase(-1).KeyTimeToLive(Stored + "a").Value, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
        // The duplicate "3" and the existing member count once, so only 2 and 3 are new.
        Assert.Equal(2, RedisHelper.SetAdd(a, new List<string> { "2", "3", "3" }));
        RedisHelper.SetAdd(b, new List<string> { "3", "4" });
        Assert.Equal(3, RedisHelper.SetLength(a));
        Assert.True(RedisHelper.ExistsInSet(a, "2"));
        Assert.False(RedisHelper.ExistsInSet(a, "4"));
        Assert.Equal(new[] { "1", "2", "3" }, RedisHelper.GetMembers(a).OrderBy(m => m));
        Assert.Contains(RedisHelper.GetRandomMember(a), new[] { "1", "2", "3" });
        Assert.Equal(2, RedisHelper.GetRandomMembers(a, 2).Distinct().Count());

        Assert.Equal(new[] { "1", "2", "3", "4" }, RedisHelper.GetCombines(SetOperation.Union, new List<string> { a, b }).OrderBy(m => m));
        Assert.Equal(new[] { "3" }, RedisHelper.GetCombines(SetOperation.Intersect, new List<string> { a, b }));
        // a is {1, 2, 3} and b is {3, 4}, so the difference, a minus b, is {1, 2}.
        Assert.Equal(new[] { "1", "2" }, RedisHelper.GetCombines(SetOperation.Difference, new List<string> { a, b }).OrderBy(m => m));

        string popped = RedisHelper.GetRandomRemovePop(a);
        Assert.False(RedisHelper.ExistsInSet(a, popped));
        // Only two members remain after the single pop, so asking for five returns two and empties
        // the set.
        Assert.Equal(2, RedisHelper.GetRandomRemovePops(a, 5).Count());
        Assert.Equal(0, RedisHelper.SetLength(a));

        // The two objects named "x" count as one member, giving 2.
        Assert.Equal(2, RedisHelper.SetAddList(users, new[] { new CachedUser { Name = "x" }, new CachedUser { Name = "y" }, new CachedUser { Name = "x" } }));
        Assert.Equal(new[] { "x", "y" }, RedisHelper.GetAllMembers<CachedUser>(users).Select(u => u.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task PublishReachesTheSubscriber()
    {
        string channel = prefix + "channel";
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // The subscriber writes to Console from another thread, so the capture writer is
        // synchronized; the loop then polls up to 50 times at 100 ms, about five seconds.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            RedisHelper.Subscribe(channel);
            Assert.Equal(1, RedisHelper.Publish(channel, "hello " + channel));
            for (int i = 0; i < 50 && !output.ToString().Contains("hello " + channel); i++) await Task.Delay(100);
        }
        finally
        {
            // The real console writer is restored even when an assertion or the wait fails.
            Console.SetOut(console);
        }
        Assert.Contains("hello " + channel, output.ToString());
    }

    [Fact]
    public void KeysByPatternStartWithIt()
    {
        RedisHelper.Set(prefix + "k:1", 1);
        RedisHelper.Set(prefix + "k:2", 2);
        RedisHelper.Set(prefix + "other", 3);

        // "other" shares the prefix but not "k:", so only the two k keys match.
        Assert.Equal(new[] { Stored + "k:1", Stored + "k:2" }, RedisHelper.GetKeysByPttern(Stored + "k:").OrderBy(k => k));
        Assert.Empty(RedisHelper.GetKeysByPttern(Stored + "none"));
    }

    [Fact]
    public async Task ConnectionServerAndTransaction()
    {
        Assert.True(RedisHelper.Instance.IsConnected);
        Assert.True(RedisHelper.GetConnectionMultiplexer("127.0.0.1:6379").IsConnected);
        Assert.Equal("127.0.0.1:6379", RedisHelper.GetEndPoints().Single().ToString());
        Assert.True(RedisHelper.GetServer("127.0.0.1", 6379).IsConnected);
        Assert.Equal(0, RedisHelper.GetDatabase(-1).Database);
        // crawlerIndex selects database 1, separate from the default database 0.
        Assert.Equal(1, RedisHelper.GetDatabase(RedisHelper.crawlerIndex).Database);

        ITransaction transaction = new RedisHelper().CreateTransaction();
        Task set = transaction.StringSetAsync(Stored + "tx", "v");
        Assert.True(await transaction.ExecuteAsync());
        // A queued transaction command's task completes only once the transaction executes, so it
        // is awaited after ExecuteAsync.
        await set;
        Assert.Equal("v", (string)RedisHelper.GetDatabase(-1).StringGet(Stored + "tx"));
    }
}
