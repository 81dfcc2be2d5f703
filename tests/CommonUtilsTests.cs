/*
 * xUnit tests that pin down the common utility library: a time-limited cache, fallback and merging
 * dictionaries, 3DES, object-to-table and object-to-object copying, value conversion, member
 * paths, ordered text replacement, XML serialization, string and time helpers, and composable
 * filter expressions. Each test builds its own inputs in memory or in fresh temp files, so no test
 * depends on another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Common.Utils.WhereExtensions;
using Xunit;

public class CommonUtilsTests
{
    /// <summary>
    /// Overrides the fetch hook to count calls and return "v" plus the key, so a test can tell a
    /// fetched value from one set through the indexer and see how often the cache went to its
    /// source.
    /// </summary>
    class CountingCache : Cache<int, string>
    {
        public int Fetches;
        public CountingCache(TimeSpan ttl) : base(ttl) { }
        protected override string FetchNewValue(int key) { Fetches++; return "v" + key; }
    }

    [Fact]
    public void CacheFetchesOnDemandAndKeepsUntilTtl()
    {
        var cache = new CountingCache(TimeSpan.FromHours(1));
        Assert.Equal("v1", cache[1]);
        // The second read must come from the cache, which is why Fetches stays at 1 on the next
        // line.
        Assert.Equal("v1", cache[1]);
        Assert.Equal(1, cache.Fetches);
        cache[1] = "set";
        // A value set through the indexer is returned as is, with no fetch replacing it.
        Assert.Equal("set", cache[1]);
    }

    [Fact]
    public void CacheRefetchesExpiredItemsAndBaseCacheMissThrows()
    {
        // A negative TTL makes every entry already expired, so the "old" value set next is
        // refetched as "v1" on read.
        var cache = new CountingCache(TimeSpan.FromSeconds(-1));
        cache[1] = "old";
        Assert.Equal("v1", cache[1]);
        // The test expects a miss on a plain Cache to throw KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => new Cache<int, string>()[1]);
    }

    [Fact]
    public void DictionariesFallBackAddAndMerge()
    {
        // Defaults hold {"a": 1}; writes go to the dictionary's own entries while reads fall back
        // to Defaults, so after setting "a" to 2 Defaults still reads 1, and a key in neither
        // throws.
        var dd = new DefaultDictionary<string, int>(null, new Dictionary<string, int> { { "a", 1 } });
        Assert.Equal(1, dd["a"]);
        dd["a"] = 2;
        Assert.Equal(2, dd["a"]);
        Assert.Equal(1, dd.Defaults["a"]);
        Assert.Throws<KeyNotFoundException>(() => dd["b"]);

        var cd = new ConvenientDictionary<string, int>();
        cd["x"] = 5;
        Assert.Equal(5, cd["x"]);

        var target = new Dictionary<string, int> { { "a", 1 } };
        // With true, MergeFrom keeps existing keys and only adds missing ones ("a" stays 1, "b" is
        // added); without the flag the source overwrites, so "a" becomes 9.
        target.MergeFrom(new Dictionary<string, int> { { "a", 9 }, { "b", 2 } }, true);
        Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, target);
        target.MergeFrom(new Dictionary<string, int> { { "a", 9 } });
        Assert.Equal(9, target["a"]);
    }

    [Fact]
    public void TripleDesRoundTripsWithPaddedBlocks()
    {
        // A 24-byte key and an 8-byte IV; the 10 data bytes pad up to two 8-byte blocks, giving
        // the 16 bytes asserted below.
        var key = Enumerable.Range(1, 24).Select(x => (byte)x).ToArray();
        var iv = new byte[8];
        var data = Encoding.ASCII.GetBytes("0123456789");
        var enc = CryptoUtils.Encrypt3DES(data, key, iv);
        Assert.Equal(16, enc.Length);
        Assert.Equal(data, CryptoUtils.Decrypt3DES(enc, key, iv));
    }

    /// <summary>
    /// Mixes plain properties, a nullable int, a public field and a property backed by a private
    /// field, so copying, tables and member paths each meet every member kind.
    /// </summary>
    public class Person
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? Age { get; set; }
        public string Note;
        private Person inner;
        public Person Inner { get { return inner; } set { inner = value; } }
    }
    /// <summary>
    /// Shares ID and Note with Person but has Age as a string and Title in place of Name, to
    /// exercise name mapping and mismatched types.
    /// </summary>
    public class OtherPerson
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public string Age { get; set; }
        public string Note;
    }

    [Fact]
    public void DataTablesFromObjectsAndRowIndex()
    {
        // The nullable Age column gets int as its type and nulls become DBNull; GetRowDictionary
        // keys rows by a column, and Age holds two DBNulls, so keying by it must throw
        // ArgumentException.
        var dt = new[] { new Person { ID = 1 }, new Person { ID = 2, Age = 30 }, new Person { ID = 3 } }.ToDataTable();
        Assert.Equal(typeof(int), dt.Columns["Age"].DataType);
        Assert.Equal(DBNull.Value, dt.Rows[0]["Age"]);
        Assert.Equal(30, dt.GetRowDictionary("ID")[2]["Age"]);
        Assert.Throws<ArgumentException>(() => dt.GetRowDictionary("Age"));
    }

    [Fact]
    public void ObjectsCopyByNameMappingAndFilters()
    {
        // The copier is limited to ID and Name, with Name written to Title.
        var copier = new ObjectCopier<Person, OtherPerson>(new[] { "ID", "Name" }, null, new Dictionary<string, string> { { "Name", "Title" } });
        var dst = new OtherPerson { ID = 7, Title = "keep" };
        // With true, the null Name leaves Title at "keep"; the call without the flag copies the
        // null over it.
        copier.Copy(new Person { ID = 1 }, dst, true);
        Assert.Equal(1, dst.ID);
        Assert.Equal("keep", dst.Title);
        copier.Copy(new Person { ID = 1 }, dst);
        Assert.Null(dst.Title);

        // Note is excluded, so it stays null; the test expects Age, whose type differs between the
        // classes, to keep "x" while ID is copied.
        var other = (OtherPerson)new Person { ID = 3, Age = 4, Note = "n" }.CopyMembersTo(new OtherPerson { Age = "x" }, null, new[] { "Note" });
        Assert.Equal(3, other.ID);
        Assert.Equal("x", other.Age);
        Assert.Null(other.Note);
    }

    public enum Colour { Red = 1, Blue = 2 }

    [Fact]
    public void ValuesConvert()
    {
        // To<T> covers nullable targets, DBNull to default, enum names, enum names in another case
        // ("nvarchar"), ints to enums, and colour names or hex codes to Color.
        Assert.Equal(5, "5".To<int>());
        Assert.Equal(5, "5".To<int?>());
        Assert.Equal(0, DBNull.Value.To<int>());
        Assert.Equal(Colour.Blue, "Blue".To<Colour>());
        Assert.Equal(SqlDbType.NVarChar, "nvarchar".To<SqlDbType>());
        Assert.Equal(Colour.Red, 1.To<Colour>());
        Assert.Equal(Color.Red, "Red".To<Color>());
        Assert.Equal(255, "#FF0000".To<Color>().R);
        // TryTo gives the fallback for text that fails to parse, yet the test expects a plain
        // object to throw InvalidCastException.
        Assert.Equal(-1, "x".TryTo<int>(-1));
        Assert.Throws<InvalidCastException>(() => new object().TryTo<int>(-1));
        Assert.Equal(3, DBNull.Value.Default(3));
        Assert.True(DBNull.Value.IsNull());
        Assert.True(2.In(1, 2));
        // False because 2 equals neither 1L nor 3.
        Assert.False(2.In(1L, 3));
    }

    [Fact]
    public void MemberPathsGetAndSet()
    {
        // Paths may name a private field ("inner"); a null link on the way or an unknown member
        // gives null instead of throwing.
        var p = new Person { Inner = new Person { Name = "in" } };
        Assert.Equal("in", ReflectUtils.GetRelativeObject(p, "inner.Name"));
        Assert.Null(ReflectUtils.GetRelativeObject(p, "Inner.Inner.Name"));
        Assert.Null(ReflectUtils.GetRelativeObject(p, "Missing"));
        // The text "41" is converted to the int? type of Age.
        ReflectUtils.SetRelativeProperty(p, "Inner.Age", "41");
        Assert.Equal(41, p.Inner.Age);
        // Passes through a null Inner.Inner; the test only requires that this does not throw.
        ReflectUtils.SetRelativeProperty(p, "Inner.Inner.Age", "1");
    }

    [Fact]
    public void ReplacerRunsExpressionsInOrderOnStringsAndFileLines()
    {
        // Expressions run in the order added: "axa\nay" first becomes "bxb\nby", then the anchored
        // regex matches at the start of each line, giving "[x]b\n[y]".
        var r = new Replacer();
        r.Expressions.Add(new ReplaceText("a", "b"));
        r.Expressions.Add(new ReplaceRegEx("^b(.)", "[$1]"));
        Assert.Equal("[x]b\n[y]", r.ReplaceString("axa\nay"));
        var input = Path.GetTempFileName();
        var output = Path.GetTempFileName();
        File.WriteAllText(input, "ax\nay");
        // The file "ax\nay" becomes the two lines "[x]" and "[y]".
        r.ReplaceFile(input, output);
        Assert.Equal(new[] { "[x]", "[y]" }, File.ReadAllLines(output));
    }

    [Fact]
    public void XmlSerializesToStringStreamAndFile()
    {
        var p = new Person { ID = 4, Name = "x", Age = 2 };
        var back = SerializeUtils.FromXmlString<Person>(SerializeUtils.ToXmlString(p));
        Assert.Equal(new object[] { 4, "x", 2 }, new object[] { back.ID, back.Name, back.Age });
        var file = Path.GetTempFileName();
        SerializeUtils.ToXmlFile(p, file);
        Assert.Equal(4, SerializeUtils.FromXmlFile<Person>(file).ID);
        var writer = new StringWriter();
        SerializeUtils.ToXmlStream(p, writer);
        Assert.Equal("x", SerializeUtils.FromXmlStream<Person>(new StringReader(writer.ToString())).Name);
        // XML whose root is not Person deserializes to null rather than throwing.
        Assert.Null(SerializeUtils.FromXmlString<Person>("<Other />"));
    }

    [Fact]
    public void LeftCutsAtMostLength()
    {
        Assert.Equal("ab", "abc".Left(2));
        // A length past the end returns the whole string.
        Assert.Equal("abc", "abc".Left(5));
    }

    /// <summary>
    /// "0830" splits four digits into hour and minute, "8" is an hour alone, "25.70" accepts a
    /// period and clamps to 23:59, and an unreadable minute in "7:x" becomes 00.
    /// </summary>
    [Theory]
    [InlineData("8:30", "08:30")]
    [InlineData("0830", "08:30")]
    [InlineData("8", "08:00")]
    [InlineData("25.70", "23:59")]
    [InlineData("7:x", "07:00")]
    public void TextBecomesClampedTime(string text, string expected)
    {
        var time = TimeUtils.TextToTime(text);
        // Every parsed time carries the same fixed date part, so only the time of day differs.
        Assert.Equal(new DateTime(9999, 12, 31), time.Date);
        Assert.Equal(expected, TimeUtils.TimeToText(time));
    }

    [Fact]
    public void FilterExpressionsCombineTransformAndBound()
    {
        // The two lambdas use different parameter names, so And and Or must bind both bodies to
        // one parameter.
        Expression<Func<int, bool>> over2 = x => x > 2;
        Expression<Func<int, bool>> under5 = y => y < 5;
        var and = over2.And(under5).Compile();
        Assert.True(and(3));
        Assert.False(and(6));
        Assert.True(over2.Or(under5).Compile()(6));
        // Combining with null returns the other expression itself, and two nulls give null.
        Assert.Same(over2, over2.And(null));
        Assert.Null(WhereUtils.Or<int>(null, null));
        // Transform rewrites the int predicate onto Person through the p.ID selector.
        var onPerson = over2.Transform((Person p) => p.ID).Compile();
        Assert.True(onPerson(new Person { ID = 3 }));

        // "2" with no upper bound means ID >= 2.
        var between = WhereUtils.MakeBetween((Person p) => p.ID, "2", null).Compile();
        Assert.True(between(new Person { ID = 100 }));
        Assert.False(between(new Person { ID = 1 }));
        // An unparseable lower bound is dropped, leaving ID <= 4, so -5 passes and 5 fails.
        var badFrom = WhereUtils.MakeBetween((Person p) => p.ID, "x", 4).Compile();
        Assert.True(badFrom(new Person { ID = -5 }));
        Assert.False(badFrom(new Person { ID = 5 }));
        // With both bounds null there is no filter, and the result is null.
        Assert.Null(WhereUtils.MakeBetween((Person p) => p.ID, null, null));
        var people = new[] { new Person { Age = 30 }, new Person { Age = null }, new Person { Age = 12 } };
        // With only an upper bound of 20 on a nullable Age, 30 and null are both excluded, leaving
        // 12.
        var ages = people.Where(WhereUtils.MakeBetween<Person, int?>(p => p.Age, null, 20).Compile()).ToList();
        Assert.Equal(new int?[] { 12 }, ages.Select(p => p.Age));
    }
}
