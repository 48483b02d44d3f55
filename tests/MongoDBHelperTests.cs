/*
 * Integration tests that run MongoDBHelper against a MongoDB server: collection creation, inserts,
 * updates, deletes, finds with projection, sorting and paging, and counts. Each test works in its
 * own collection, named from a per-instance field. Order builds a document with a fresh ObjectId
 * and nested data. Seed inserts a batch of these, and Find reads one back through the string form
 * of its id. Most assertions compare only with documents seeded earlier in the same test.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TALVARIO.Util;
using Xunit;

namespace TALVARIO.Util.Tests;

public class MongoAddress
{
    public string City { get; set; }
    public string Street { get; set; }
}

public class MongoLine
{
    public string Sku { get; set; }
    public int Qty { get; set; }
}

/// <summary>
/// Holds a sub-document, a list of sub-documents, a string list and a dictionary, so the update
/// tests can check that a partial change leaves nested siblings untouched; the Id property maps to
/// _id by the driver's naming convention.
/// </summary>
public class MongoOrder
{
    public ObjectId Id { get; set; }
    public string Name { get; set; }
    public int Amount { get; set; }
    public MongoAddress Address { get; set; }
    public List<MongoLine> Lines { get; set; }
    public List<string> Tags { get; set; }
    public Dictionary<string, int> Stock { get; set; }
}

public class MongoDBHelperTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own collection and no test
    /// sees documents left by another.
    /// </summary>
    private readonly string coll = "orders_" + Guid.NewGuid().ToString("N");
    private static readonly FilterDefinition<MongoOrder> All = Builders<MongoOrder>.Filter.Empty;

    /// <summary>
    /// Each call draws a new ObjectId, so two orders with the same name and amount are still
    /// distinct documents.
    /// </summary>
    private static MongoOrder Order(string name, int amount) => new MongoOrder
    {
        Id = ObjectId.GenerateNewId(),
        Name = name,
        Amount = amount,
        Address = new MongoAddress { City = "Seoul", Street = "Main" },
        Lines = new List<MongoLine> { new MongoLine { Sku = "a", Qty = 1 }, new MongoLine { Sku = "b", Qty = 2 } },
        Tags = new List<string> { "x", "y" },
        Stock = new Dictionary<string, int> { { "a", 1 } }
    };

    /// <summary>
    /// Names are "o" plus the amount, so Seed(1, 2, 2) gives two documents named "o2"; the list
    /// comes back in argument order, which the tests index into.
    /// </summary>
    private List<MongoOrder> Seed(params int[] amounts)
    {
        var orders = amounts.Select(a => Order("o" + a, a)).ToList();
        MongoDBHelper.InsertMany(coll, orders);
        return orders;
    }

    private MongoOrder Find(MongoOrder order) => MongoDBHelper.FindOne<MongoOrder>(coll, order.Id.ToString());

    [Fact]
    public void CreateCollectionWithIndexesOnlyOnce()
    {
        MongoDBHelper.CreateCollection<MongoOrder>(coll, new[] { "Name", "Amount" });
        MongoDBHelper.CreateCollectionIndex<MongoOrder>(coll, new[] { "Amount" });

        // The collection already exists after the first call, so a second create is expected to
        // fail with a server command error rather than succeed silently.
        var error = Assert.Throws<MongoCommandException>(() => MongoDBHelper.CreateCollection<MongoOrder>(coll));
        Assert.Equal(48, error.Code);
    }

    [Fact]
    public async Task InsertedDocumentsAreFound()
    {
        var one = Order("one", 1);
        Assert.Equal(1, MongoDBHelper.Insert(coll, one));
        Assert.Equal(1, await MongoDBHelper.InsertAsync(coll, Order("two", 2)));
        // The result is 1 for a two-document batch, so InsertMany reports success of the whole
        // batch, not the number of documents.
        Assert.Equal(1, MongoDBHelper.InsertMany(coll, new List<MongoOrder> { Order("three", 3), Order("four", 4) }));
        Assert.Equal(1, await MongoDBHelper.InsertManyAsync(coll, new List<MongoOrder> { Order("five", 5) }));
        // Inserting the same Id again returns 0 instead of throwing, and adds nothing: the count
        // below is 5, from one, two, three, four and five.
        Assert.Equal(0, MongoDBHelper.Insert(coll, one));

        Assert.Equal(5, MongoDBHelper.Count(coll, All));
        var found = Find(one);
        Assert.Equal(("one", "Seoul", "b", "y"), (found.Name, found.Address.City, found.Lines[1].Sku, found.Tags[1]));

        var typed = Order("typed", 6);
        // These overloads take no collection name and write to the collection named after the
        // type, as the FindOne on nameof(MongoOrder) shows; each run gets a fresh ObjectId, so
        // that shared collection does not make the second insert fail from a past run.
        Assert.Equal(1, MongoDBHelper.Insert(typed));
        Assert.Equal(0, MongoDBHelper.Insert(typed));
        Assert.Equal(0, MongoDBHelper.InsertMany(new List<MongoOrder> { typed }));
        Assert.Equal("typed", MongoDBHelper.FindOne<MongoOrder>(nameof(MongoOrder), typed.Id.ToString()).Name);
    }

    [Fact]
    public async Task UpdatesChangeWhatTheyName()
    {
        var orders = Seed(1, 2, 3);
        var helper = new MongoDBHelper();

        var byId = Order("renamed", 10);
        // The replacement carries its own new Id, but the test expects the document to stay under
        // orders[0].Id with the new name and amount.
        MongoDBHelper.Update(coll, byId, orders[0].Id.ToString());
        Assert.Equal(("renamed", 10), (Find(orders[0]).Name, Find(orders[0]).Amount));

        // One array element, one tag, one nested field and a new dictionary key are changed; the
        // assertions below expect these to land while Lines[0].Qty 1, Lines[1].Sku "b", Tags[1]
        // "y" and Street "Main" survive.
        var changed = orders[1];
        changed.Lines[1].Qty = 9;
        changed.Tags[0] = "z";
        changed.Address.City = "Busan";
        changed.Stock["b"] = 4;
        Assert.Equal(1, helper.Update(coll, changed, o => o.Name == "o2").ModifiedCount);
        var found = Find(changed);
        Assert.Equal((9, "b", 1, "z", "y", "Busan", "Main"), (found.Lines[1].Qty, found.Lines[1].Sku, found.Lines[0].Qty, found.Tags[0], found.Tags[1], found.Address.City, found.Address.Street));
        Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 4 } }, found.Stock);

        helper.Update(coll, changed, o => o.Id == changed.Id, Builders<MongoOrder>.Update.Set(o => o.Amount, 42));
        Assert.Equal(42, Find(changed).Amount);

        await MongoDBHelper.UpdateAsync(coll, Order("async", 7), orders[2].Id.ToString(), true);
        Assert.Equal("async", Find(orders[2]).Name);

        // Maps field names to new values; even with a key that no document has, all three
        // documents are expected to be modified.
        var names = new Dictionary<string, string> { { "Name", "bulk" }, { "NoSuchField", "x" } };
        Assert.Equal(3, MongoDBHelper.UpdateManay(coll, names, All).ModifiedCount);
        names["Name"] = "bulk2";
        // Amounts are now 10, 42 and 7, so Gt 7 matches two documents; the one at 7 keeps "bulk",
        // giving the sorted names bulk, bulk2, bulk2.
        Assert.Equal(2, (await MongoDBHelper.UpdateManayAsync(coll, names, Builders<MongoOrder>.Filter.Gt(o => o.Amount, 7))).ModifiedCount);
        Assert.Equal(new[] { "bulk", "bulk2", "bulk2" }, MongoDBHelper.FindList(coll, All).Select(o => o.Name).OrderBy(n => n));

        var many = Find(orders[0]);
        many.Amount = 11;
        Assert.Equal(1, MongoDBHelper.UpdateMany(coll, many, o => o.Amount == 10).ModifiedCount);
        Assert.Equal(11, Find(orders[0]).Amount);
    }

    [Fact]
    public async Task DeletesRemoveWhatTheyName()
    {
        // Eight documents, with 2 and 6 each appearing twice, so the predicate deletes below can
        // be told apart from the DeleteMany calls.
        var orders = Seed(1, 2, 2, 3, 4, 5, 6, 6);

        Assert.Equal(1, MongoDBHelper.Delete<MongoOrder>(coll, orders[0].Id.ToString()).DeletedCount);
        // The single-delete overload removes one of the two amount-2 documents, which leaves the
        // count at 1; left after each later step: 2, 3, 4, 5, 6, 6, then 2, 4, 5, 6, 6, then 2, 5,
        // 6, 6, then 2 and 5, then none.
        MongoDBHelper.Delete<MongoOrder>(coll, o => o.Amount == 2);
        Assert.Equal(1, MongoDBHelper.Count<MongoOrder>(coll, o => o.Amount == 2));
        Assert.Equal(1, (await MongoDBHelper.DeleteAsync<MongoOrder>(coll, orders[3].Id.ToString())).DeletedCount);
        Assert.Equal(1, MongoDBHelper.DeleteMany(coll, Builders<MongoOrder>.Filter.Eq(o => o.Amount, 4)).DeletedCount);
        Assert.Equal(2, MongoDBHelper.DeleteMany<MongoOrder>(coll, o => o.Amount == 6).DeletedCount);
        Assert.Equal(2, (await MongoDBHelper.DeleteManyAsync(coll, All)).DeletedCount);
        Assert.Equal(0, MongoDBHelper.Count(coll, All));
    }

    [Fact]
    public async Task FindsProjectSortAndPage()
    {
        var orders = Seed(3, 1, 5, 2, 4);
        var byAmount = Builders<MongoOrder>.Sort.Descending(o => o.Amount);

        // With a Name-only projection, Amount comes back as 0 and Address as null, but Id is still
        // filled.
        var one = MongoDBHelper.FindOne<MongoOrder>(coll, orders[0].Id.ToString(), true, new[] { "Name" });
        Assert.Equal(("o3", 0, null), (one.Name, one.Amount, one.Address));
        Assert.Equal(orders[0].Id, one.Id);
        Assert.Equal(3, (await MongoDBHelper.FindOneAsync<MongoOrder>(coll, orders[0].Id.ToString())).Amount);
        Assert.Null(MongoDBHelper.FindOne<MongoOrder>(coll, ObjectId.GenerateNewId().ToString()));

        var list = MongoDBHelper.FindList(coll, All, new[] { "Amount" }, byAmount);
        Assert.Equal(new[] { 5, 4, 3, 2, 1 }, list.Select(o => o.Amount));
        Assert.All(list, o => Assert.Null(o.Name));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, (await MongoDBHelper.FindListAsync(coll, All, null, Builders<MongoOrder>.Sort.Ascending(o => o.Amount))).Select(o => o.Amount));
        // With no sort given, the test expects insertion order, so the amounts read 3, 5, 4 as
        // seeded.
        Assert.Equal(new[] { 3, 5, 4 }, new MongoDBHelper().FindList<MongoOrder>(coll, o => o.Amount > 2).Select(o => o.Amount));

        // Amounts above 1 are 3, 5, 2 and 4, so count is 4; sorted descending they read 5, 4, 3,
        // 2, so page 2 of size 3 holds just 2, which shows pages are numbered from 1.
        var page = MongoDBHelper.FindListByPage(coll, Builders<MongoOrder>.Filter.Gt(o => o.Amount, 1), 2, 3, out int count, null, byAmount);
        Assert.Equal(4, count);
        Assert.Equal(new[] { 2 }, page.Select(o => o.Amount));
        Assert.Equal(new[] { 3, 2 }, (await MongoDBHelper.FindListByPageAsync(coll, All, 2, 2, null, byAmount)).Select(o => o.Amount));

        // Amounts under 5 are 3, 1, 2 and 4, sorted by the key selector descending; page 9 lies
        // past the two pages of size 3, yet the test expects the last page, [1].
        var last = MongoDBHelper.FindListByPage<MongoOrder, int>(coll, o => o.Amount < 5, o => o.Amount, 9, 3, out int total);
        Assert.Equal(4, total);
        Assert.Equal(new[] { 1 }, last.Select(o => o.Amount));
        Assert.Equal(new[] { 4, 3, 2 }, MongoDBHelper.FindListByPage<MongoOrder, int>(coll, o => o.Amount < 5, o => o.Amount, 1, 3, out total).Select(o => o.Amount));
    }

    [Fact]
    public async Task CountsAndAny()
    {
        Seed(1, 2, 3);
        // Against amounts 1, 2 and 3, big matches two documents and none matches nothing.
        var big = Builders<MongoOrder>.Filter.Gte(o => o.Amount, 2);
        var none = Builders<MongoOrder>.Filter.Gt(o => o.Amount, 3);

        Assert.Equal(2, MongoDBHelper.Count(coll, big));
        Assert.Equal(1, MongoDBHelper.Count<MongoOrder>(coll, o => o.Amount < 2));
        Assert.Equal(3, await MongoDBHelper.CountAsync(coll, All));
        Assert.True(MongoDBHelper.Any(coll, big));
        Assert.False(await MongoDBHelper.AnyAsync(coll, none));
        Assert.True(await MongoDBHelper.AnyAsync(coll, big));
    }
}
