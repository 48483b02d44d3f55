/*
 * These xUnit tests cover input checks, token round trips, property copying, object comparison,
 * change logs, DataTable conversion, paging, random codes and captcha images. The small types at
 * the top exist to feed the tests. TrackedOrder and its parts carry the tracking attributes that
 * EntityChangeLogExtend reads. Each test builds its own inputs.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Drawing;
using TALVARIO.Util;
using Xunit;

namespace TALVARIO.Util.Tests;

public class Person
{
    [Required(ErrorMessage = "Name is required")]
    public string Name { get; set; }
}

public class CopySource
{
    public string Name { get; set; }
    public string Note { get; set; }
    public int Age { get; set; }
    public long Code { get; set; }
    /// <summary>
    /// UpdateList names the properties whose null values must still be copied onto the target. Any
    /// other null is skipped.
    /// </summary>
    public List<string> UpdateList { get; set; }
}

public class CopyTarget
{
    public string Name { get; set; }
    public string Note { get; set; }
    public int Age { get; set; }
    public int Code { get; set; }
}

public enum OrderState
{
    [Description("新建")] New,
    [Description("已发货")] Shipped,
    /// <summary>
    /// Closed has no Description, so the change log shows its name, while New and Shipped show
    /// their Description text.
    /// </summary>
    Closed
}

public class TrackedAddress
{
    [EntityChangeTrackingItem("城市")] public string City { get; set; }
}

public class TrackedLine : IEntityChange
{
    /// <summary>
    /// Old and new lines are paired by Sku. In the change-log test, x is matched and updated, y has
    /// no partner and is deleted, and z is added.
    /// </summary>
    public string Identifies => Sku;
    [EntityChangeTrackingItem("SKU")] public string Sku { get; set; }
    [EntityChangeTrackingItem("数量")] public int Qty { get; set; }
}

/// <summary>
/// The label given here becomes the ItemName of the top-level log entry for the order itself.
/// </summary>
[EntityChangeTracking("订单", typeof(TrackedOrder))]
public class TrackedOrder
{
    [EntityChangeTrackingItem("单号")] public string No { get; set; }
    /// <summary>
    /// With ignore set, the change of Remark from r1 to r2 produces no log item.
    /// </summary>
    [EntityChangeTrackingItem("备注", ignore: true)] public string Remark { get; set; }
    [EntityChangeTrackingItem("状态", EnumSubItemSort.GeneralProperty, typeof(OrderState))] public OrderState State { get; set; }
    /// <summary>
    /// A null Outcome shows as an empty old value, so null to Closed logs as "&gt;Closed".
    /// </summary>
    [EntityChangeTrackingItem("结果", EnumSubItemSort.GeneralProperty, typeof(OrderState))] public OrderState? Outcome { get; set; }
    /// <summary>
    /// Address is null before and set after, so it logs as an add on its own entry.
    /// </summary>
    [EntityChangeTrackingItem("地址", EnumSubItemSort.Subclass, typeof(TrackedAddress))] public TrackedAddress Address { get; set; }
    [EntityChangeTrackingItem("明细", EnumSubItemSort.SubclassSet, typeof(TrackedLine))] public List<TrackedLine> Lines { get; set; }
}

public class TableItem
{
    public string Name { get; set; }
    public DateTime Date { get; set; }
    public DateTime? Shipped { get; set; }
    public int? Count { get; set; }
    public List<string> Tags { get; set; }
    public Dictionary<string, int> Scores { get; set; }
}

public class TableEntity
{
    public int? Number { get; set; }
    public decimal? Price { get; set; }
    public DateTime? When { get; set; }
    /// <summary>
    /// A non-nullable Guid cannot hold null, so a DBNull cell leaves Guid.Empty.
    /// </summary>
    public Guid Key { get; set; }
    public Guid? Other { get; set; }
    public bool? Active { get; set; }
    public string Name { get; set; }
}

public class CoreTests
{
    [Fact]
    public void InputChecksThrowInvalidInputExceptionWithTheMessage()
    {
        // NotNull on a null reference throws InvalidInputException with the caller's text as the
        // message.
        Assert.Equal("null", Assert.Throws<InvalidInputException>(() => ((Person)null).NotNull("null")).Message);
        Assert.Equal("empty", Assert.Throws<InvalidInputException>(() => "".NotNullOrEmpty("empty")).Message);
        // An empty string still counts as empty after boxing. A non-string value only has to be
        // non-null.
        Assert.Equal("boxed", Assert.Throws<InvalidInputException>(() => ((object)"").NotNullOrEmpty("boxed")).Message);
        ((object)0).NotNullOrEmpty("a value that is no string only needs to be there");
        Assert.Equal("Name is required", Assert.Throws<InvalidInputException>(() => new Person().EnsureValid()).Message);
        new Person { Name = "Kim" }.EnsureValid();
    }

    [Fact]
    public void TokenDecodesOnlyWithItsSecret()
    {
        var user = Guid.NewGuid();
        var expire = new DateTime(2030, 1, 2, 3, 4, 5);
        // The arguments are the user id, the expiry, the random text and the secret.
        string token = TokenHelper.Encode(user, expire, "r-1", "secret-1");

        var decoded = TokenHelper.Decode(token, "secret-1");
        Assert.Equal(user.ToString(), decoded.Item1);
        Assert.Equal(expire, decoded.Item2);
        Assert.Equal("r-1", decoded.Item3);
        // Without a secret, Encode and Decode agree with each other, and a missing random part
        // decodes as "".
        Assert.Equal("", TokenHelper.Decode(TokenHelper.Encode(user, expire)).Item3);
        string fixedKey = TokenHelper.Encode(user, expire, null, "CHANGE_ME_SECRET");
        Tuple<string, DateTime, string> forged = null;
        // Decode may throw or return a tuple. Record.Exception lets either outcome pass, and the
        // test only requires that the user id is not recovered.
        Record.Exception(() => forged = TokenHelper.Decode(fixedKey));
        Assert.True(forged == null || forged.Item1 != user.ToString());

        Tuple<string, DateTime, string> other = null;
        // A different secret must not recover the user either, whether Decode throws or returns
        // garbage.
        Record.Exception(() => other = TokenHelper.Decode(token, "secret-2"));
        Assert.True(other == null || other.Item1 != user.ToString());
    }

    [Fact]
    public void CopyObjToObjCopiesNullsOnlyWhenListedInUpdateList()
    {
        var target = new CopyTarget { Name = "old", Note = "kept", Age = 1, Code = 7 };
        var source = new CopySource { Name = null, Note = null, Age = 30, Code = 99, UpdateList = new List<string> { "Name" } };

        // Properties are matched by name and type. Trace: Name is null but listed, so it is
        // copied. Note is null and not listed, so it stays "kept". Age 30 is copied.
        EntityHandler.CopyObjToObj(source, target);

        Assert.Null(target.Name);
        Assert.Equal("kept", target.Note);
        Assert.Equal(30, target.Age);
        Assert.Equal(7, target.Code); // long and int do not match, so Code is left alone

        var sources = new List<CopySource> { new CopySource { Name = "a", Age = 1 }, new CopySource { Name = "b", Age = 2 } };
        Assert.Equal(new[] { "a", "b" }, EntityHandler.CopyListToList<CopySource, CopyTarget>(sources).Select(t => t.Name));
        // The overload that takes an assembly gives the same copy, with the items in the same
        // order.
        Assert.Equal(new[] { 1, 2 }, EntityHandler.CopyListToList<CopySource, CopyTarget>(sources, typeof(CopyTarget).Assembly).Select(t => t.Age));
    }

    [Fact]
    public void ComparatorListsTheDifferences()
    {
        // Compare returns AreEqual plus one Difference per differing property, named by
        // PropertyName.
        var result = EntityHandler.CreateComparator().Compare(new Person { Name = "a" }, new Person { Name = "b" });
        Assert.False(result.AreEqual);
        Assert.Equal("Name", Assert.Single(result.Differences).PropertyName);
        Assert.True(EntityHandler.CreateComparator().Compare(new Person { Name = "a" }, new Person { Name = "a" }).AreEqual);
    }

    [Fact]
    public void ChangeLogListsFieldsSubObjectAndListEntries()
    {
        var before = new TrackedOrder
        {
            No = "1", Remark = "r1", State = OrderState.New,
            Lines = new List<TrackedLine> { new TrackedLine { Sku = "x", Qty = 1 }, new TrackedLine { Sku = "y", Qty = 2 } }
        };
        var after = new TrackedOrder
        {
            No = "2", Remark = "r2", State = OrderState.Shipped, Outcome = OrderState.Closed, Address = new TrackedAddress { City = "Seoul" },
            Lines = new List<TrackedLine> { new TrackedLine { Sku = "x", Qty = 5 }, new TrackedLine { Sku = "z", Qty = 3 } }
        };

        // The before and after orders differ in No, Remark, State, Outcome, Address and two of the
        // three lines.
        var logs = before.EntityChangeLogExtend(after).Logs;

        // Show renders an entry as "label operation: item old>new" so the whole log can be
        // compared as strings.
        string Show(LogData log) => log.ItemName + " " + log.OperatName + ": " + string.Join(", ", log.Logs.Select(i => $"{i.ItemName} {i.OldValue}>{i.NewValue}"));
        // Order of entries: the top-level update first, then the sub-object, then list entries as
        // matched, deleted and added. A matched line lists only its changed fields. A deleted or
        // added line lists every tracked field, with "" or 0 on the missing side.
        Assert.Equal(new[]
        {
            "订单 更新: 单号 1>2, 状态 新建>已发货, 结果 >Closed",
            "地址 添加: 城市 >Seoul",
            "明细 更新: 数量 1>5",
            "明细 删除: SKU y>, 数量 2>0",
            "明细 添加: SKU >z, 数量 0>3",
        }, logs.Select(Show));
        // A null new object throws a plain Exception rather than giving an empty log.
        Assert.Throws<Exception>(() => before.EntityChangeLogExtend<TrackedOrder>(null));
    }

    [Fact]
    public void ObjListToDataTaleFormatsDatesAndLeavesOutLists()
    {
        var items = new List<TableItem> { new TableItem { Name = "a", Date = new DateTime(2024, 3, 5, 10, 0, 0), Count = null, Scores = new Dictionary<string, int>() } };

        DataTable dt = DataTableHandler.ObjListToDataTale(items);

        Assert.Equal(new[] { "Name", "Date", "Shipped", "Count" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(int), dt.Columns["Count"].DataType);
        // A DateTime becomes a yyyy-MM-dd string, so the time of day is dropped.
        Assert.Equal("2024-03-05", dt.Rows[0]["Date"]);
        // A null DateTime? also becomes a string, the formatted DateTime.MinValue.
        Assert.Equal("0001-01-01", dt.Rows[0]["Shipped"]);
        // The int? column is typed int, and a null value becomes DBNull.
        Assert.Equal(DBNull.Value, dt.Rows[0]["Count"]);

        DataTable copy = new[] { new Person { Name = "p" } }.CopyToDataTable();
        Assert.Equal("p", copy.Rows[0]["Name"]);
        DataTable nullable = new[] { new TableEntity { Number = 4 }, new TableEntity() }.CopyToDataTable();
        // CopyToDataTable likewise unwraps Nullable<int> to an int column and stores null as
        // DBNull.
        Assert.Equal((typeof(int), 4, DBNull.Value), (nullable.Columns["Number"].DataType, nullable.Rows[0]["Number"], nullable.Rows[1]["Number"]));
    }

    [Fact]
    public void DataTableToEntityForUpdateConvertsNullableTypes()
    {
        var key = Guid.NewGuid();
        var dt = new DataTable();
        // Object columns hold strings that must be converted to each property's type. Unknown has
        // no matching property and is ignored.
        foreach (var name in new[] { "Number", "Price", "When", "Key", "Other", "Active", "Name", "Unknown" })
            dt.Columns.Add(name, typeof(object));
        dt.Rows.Add("5", "1.25", "2024-03-05", key.ToString(), key.ToString(), true, "n", "x");
        dt.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

        var list = DataTableHandler.DataTableToEntityForUpdate<TableEntity>(dt);

        Assert.Equal(5, list[0].Number);
        Assert.Equal(1.25m, list[0].Price);
        Assert.Equal(new DateTime(2024, 3, 5), list[0].When);
        Assert.Equal(key, list[0].Key);
        Assert.Equal(key, list[0].Other);
        Assert.True(list[0].Active);
        Assert.Equal("n", list[0].Name);
        var empty = list[1];
        Assert.True(empty.Number == null && empty.Price == null && empty.When == null && empty.Other == null && empty.Active == null && empty.Name == null);
        Assert.Equal(Guid.Empty, empty.Key);
    }

    [Fact]
    public void GetPagedTableTakesOnePage()
    {
        var dt = new DataTable();
        dt.Columns.Add("N", typeof(int));
        for (int i = 0; i < 25; i++) dt.Rows.Add(i);

        // Pages count from 1. Page 2 of size 10 is rows 10 to 19, and page 3 holds only the last
        // five rows.
        Assert.Equal(Enumerable.Range(10, 10), DataTableHandler.GetPagedTable(dt, 2, 10).Rows.Cast<DataRow>().Select(r => (int)r["N"]));
        Assert.Equal(Enumerable.Range(20, 5), DataTableHandler.GetPagedTable(dt, 3, 10).Rows.Cast<DataRow>().Select(r => (int)r["N"]));
        // A page past the end is empty but keeps the columns, and page 0 returns the very same
        // table.
        var past = DataTableHandler.GetPagedTable(dt, 4, 10);
        Assert.Equal(0, past.Rows.Count);
        Assert.Equal(1, past.Columns.Count);
        Assert.Same(dt, DataTableHandler.GetPagedTable(dt, 0, 10));
    }

    [Fact]
    public void RandomCodesHaveTheirLengthAndAlphabet()
    {
        string num = RandomHandler.RandomNum(12);
        Assert.Matches("^[0-9]{12}$", num);
        // No digit in the result stands directly next to the same digit.
        Assert.DoesNotContain(num.Zip(num.Skip(1)), p => p.First == p.Second);
        Assert.Matches("^[2345689ABCDEFGHJKLMNPRSTWXY]{20}$", RandomHandler.RandomCode(20));
        // With only the first flag set, the result is digits only. With the second flag set and
        // "#" passed, lowercase letters mix with the extra characters.
        Assert.Matches("^[0-9]{15}$", RandomHandler.GetRandomString(15, true, false, false, false, null));
        Assert.Matches("^[a-z#]{15}$", RandomHandler.GetRandomString(15, false, true, false, false, "#"));

        var hundred = RandomHandler.GetHundredArray("A");
        // There are 99 entries, the prefix followed by 01 to 99. GetThousandArray likewise gives
        // 001 to 999.
        Assert.Equal(99, hundred.Length);
        Assert.Equal(("A01", "A99"), (hundred[0], hundred[98]));
        var thousand = RandomHandler.GetThousandArray();
        Assert.Equal(999, thousand.Length);
        Assert.Equal(("001", "999"), (thousand[0], thousand[998]));
    }

    [Fact]
    public void CaptchaImagesArePngPictures()
    {
        string code = "x";
        // Four letters or digits are appended to the string passed by ref, and the picture comes
        // back as an 80 by 30 PNG.
        byte[] png = RandomHandler.GetVerifyCode("key", ref code);
        Assert.Matches("^x[0-9a-zA-Z]{4}$", code);
        using (var image = Image.FromStream(new MemoryStream(png)))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
            Assert.Equal(new Size(80, 30), image.Size);
        }

        string uri = RandomHandler.VerifyCodeToBase64("AB12");
        Assert.StartsWith("data:image/png;base64,", uri);
        using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(uri.Substring("data:image/png;base64,".Length)))))
        {
            // The width grows by 22 pixels per character plus 6. For "AB12" that is 4*22+6 = 94,
            // and the height is 38.
            Assert.Equal(new Size(4 * 22 + 6, 38), image.Size);
        }
    }
}
