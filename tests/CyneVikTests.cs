/*
 * Exercises the CyneVik helper library in-process with xUnit. It covers JSON marshalling and
 * copying onto objects, INI files, keyed wait handles, reflection-based event binding, keyed
 * locks, file and hash helpers, string, math and list helpers, and a byte buffer. The nested types
 * are the shapes that the assertions deserialize into or bind to. File tests work on fresh temp
 * files from TempFile. The wait and lock helpers are static and addressed by string key, so each
 * test uses its own keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyneVik;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

public class CyneVikTests
{
    public enum Color { Red, Green, Blue }

    public class Inner { public int Count { get; set; } }

    /// <summary>
    /// Target has one property for each conversion that CopyToObj is checked on: bool, string,
    /// DateTime, enum, nested object, nullable int, float, Guid, list and decimal.
    /// </summary>
    public class Target
    {
        public bool Flag { get; set; }
        public string Name { get; set; }
        public DateTime When { get; set; }
        public Color Color { get; set; }
        public Inner Inner { get; set; }
        public int? Count { get; set; }
        public float Ratio { get; set; }
        public Guid Key { get; set; }
        public List<string> Tags { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Point is [Serializable] and has public fields only; it is round-tripped through
    /// ObjectSerialze and ArrayDeserialize.
    /// </summary>
    [Serializable] public class Point { public int X; public int Y; public string Name; }

    public interface IShape { int Sides { get; set; } }
    public class Square : IShape { public int Sides { get; set; } }
    /// <summary>
    /// The property is typed as the interface, and the JsonConverter attribute names Square as the
    /// concrete type to create when it is read.
    /// </summary>
    public class Holder
    {
        [JsonConverter(typeof(InterfaceJsonConverter<Square>))]
        public IShape Shape { get; set; }
    }

    /// <summary>
    /// Path.GetTempFileName creates an empty file and returns its path; when text is given it
    /// replaces that content.
    /// </summary>
    private static string TempFile(string text = null)
    {
        var path = Path.GetTempFileName();
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void JsonHelperMarshalSortsKeysAndWritesWholeFloatsAsIntegers()
    {
        // Keys come out sorted at every level (a before b, c before d), and 2.0 is written as 2
        // while 1.5 keeps its fraction.
        var json = JsonHelper.Marshal(new { b = 2.0, a = new { d = 1.5, c = "x" } });
        Assert.Equal("{\"a\":{\"c\":\"x\",\"d\":1.5},\"b\":2}", json);
    }

    [Fact]
    public void JsonHelperRoundTripsAndFailsSoftly()
    {
        // Deserialize and Serialize return null rather than throwing on bad text or a null object;
        // JObjectParse throws an Exception that quotes the text when it is not a JSON object.
        var list = JsonHelper.Deserialize<List<int>>(JsonHelper.Serialize(new List<int> { 1, 2 }));
        Assert.Equal(new List<int> { 1, 2 }, list);
        Assert.Null(JsonHelper.Deserialize<List<int>>("not json"));
        Assert.Null(JsonHelper.Serialize(null));
        Assert.Equal("abc", JsonHelper.ArrayDeserialize(JsonHelper.ObjectSerialze("abc")));
        Assert.Equal(new List<int> { 1, 2 }, JsonHelper.ArrayDeserialize(JsonHelper.ObjectSerialze(new List<int> { 1, 2 })));
        var point = (Point)JsonHelper.ArrayDeserialize(JsonHelper.ObjectSerialze(new Point { X = 3, Y = 4, Name = "bin" }));
        Assert.Equal((3, 4, "bin"), (point.X, point.Y, point.Name));
        Assert.Equal(3, (int)JsonHelper.JObjectParse("{\"n\":3}")["n"]);
        var ex = Assert.Throws<Exception>(() => JsonHelper.JObjectParse("[1]"));
        Assert.Contains("[1]", ex.Message);
    }

    [Fact]
    public void JsonGenerateHelperBuildsNestedObjects()
    {
        var json = JsonGenerateHelper.Generate(j => j.Add("a", 1).AddArray("list", new object[] { 1, 2 }).AddChild("c", c => c.Add("d", "e")));
        Assert.Equal("{\"a\":1,\"list\":[1,2],\"c\":{\"d\":\"e\"}}", json);
        // Adding the same key twice makes Generate return null instead of JSON.
        Assert.Null(JsonGenerateHelper.Generate(j => j.Add("a", 1).Add("a", 2)));
    }

    [Fact]
    public void CopyToObjHandlesDatesEnumsAndNestedObjects()
    {
        var target = new Target();
        // The string "True" still sets the bool, and the number-like string for When is read as
        // milliseconds since the Unix epoch, which the assertion compares in UTC.
        JsonToObjectHelper.CopyToObj(JObject.Parse("{\"Flag\":\"True\",\"Name\":\"n\",\"When\":\"1700000000000\",\"Color\":\"Blue\",\"Inner\":{\"Count\":4}}"), target);
        Assert.True(target.Flag);
        Assert.Equal("n", target.Name);
        Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), target.When.ToUniversalTime());
        Assert.Equal(Color.Blue, target.Color);
        Assert.Equal(4, target.Inner.Count);
        // A second copy onto the same object fills the rest: a nullable int, a float, a Guid from
        // its string form and a JSON array into List<string>.
        JsonToObjectHelper.CopyToObj(JObject.Parse("{\"Count\":5,\"Ratio\":1.5,\"Key\":\"0f8fad5b-d9cb-469f-a165-70867728950e\",\"Tags\":[\"a\",\"b\"]}"), target);
        Assert.Equal((5, 1.5f, new Guid("0f8fad5b-d9cb-469f-a165-70867728950e")), (target.Count, target.Ratio, target.Key));
        Assert.Equal(new List<string> { "a", "b" }, target.Tags);

        // From a NameValueCollection every value is text: the enum is taken by its number ("1"
        // gives Green), and the date and decimal are parsed. An unparsable bool such as "maybe"
        // throws Exception.
        var form = new NameValueCollection { { "Color", "1" }, { "When", "2020-01-02" }, { "Price", "2.5" }, { "Count", "7" } };
        JsonToObjectHelper.CopyToObj(form, target);
        Assert.Equal(Color.Green, target.Color);
        Assert.Equal((2.5m, 7), (target.Price, target.Count));
        Assert.Equal(new DateTime(2020, 1, 2), target.When);
        Assert.Throws<Exception>(() => JsonToObjectHelper.CopyToObj(new NameValueCollection { { "Flag", "maybe" } }, target));
    }

    [Fact]
    public void InterfaceJsonConvertersPickTheConcreteType()
    {
        // The attribute on Holder.Shape yields a Square. The two-type converter does the same for
        // a top-level IShape, but its CanConvert is false for Square itself, so it applies to the
        // interface only.
        var holder = JsonConvert.DeserializeObject<Holder>("{\"Shape\":{\"Sides\":4}}");
        Assert.IsType<Square>(holder.Shape);
        var shape = JsonConvert.DeserializeObject<IShape>("{\"Sides\":3}", new InterfaceJsonConverter2<Square, IShape>());
        Assert.Equal(3, shape.Sides);
        Assert.False(new InterfaceJsonConverter2<Square, IShape>().CanConvert(typeof(Square)));
    }

    [Fact]
    public void IniSetInsertsIntoSectionsAndAnnotates()
    {
        // Traced into the expected lines: name=old becomes name=new and is then commented out as
        // #name=new; y=2 goes directly under [Other], ahead of x=1; the unknown section [Added] is
        // appended at the end with z=3.
        var path = TempFile("[Config]\nname=old\n[Other]\nx=1\n");
        var ini = new IniInstance(path);
        ini.Set("Config", "name", "new");
        ini.Set("Other", "y", "2");
        ini.Set("Added", "z", "3");
        ini.SetAnnotation("Config", "name=new", true);
        Assert.Equal(new[] { "[Config]", "#name=new", "[Other]", "y=2", "x=1", "[Added]", "z=3" }, File.ReadAllLines(path));
        Assert.Equal("2", ini.Get("Other", "y", ""));
        // Get of the commented-out key falls back to the default, and so does Get on a file that
        // does not exist. Set on a missing file creates it with just the section and the key.
        Assert.Equal("def", ini.Get("Config", "name", "def"));
        Assert.Equal("def", new IniInstance(path + ".missing").Get("Config", "name", "def"));
        new IniInstance(path + ".new").Set("New", "k", "v");
        Assert.Equal(new[] { "[New]", "k=v" }, File.ReadAllLines(path + ".new"));
        // With both the read and save encodings set to GB2312, non-ASCII values are written and
        // read back in that encoding.
        ini.ReadEncoding = ini.SaveEncoding = Encoding.GetEncoding("GB2312");
        ini.Set("S", "k", "中文");
        Assert.Contains("k=中文", File.ReadAllLines(path, ini.SaveEncoding));
        Assert.Equal("中文", ini.Get("S", "k", ""));

        // IniHelper is the static form, bound to one file by SetConfig. Get<int> parses "81",
        // while Get("host", 5) returns the default 5 because "h" is not an int.
        IniHelper.SetConfig(TempFile("[Config]\nport=81\n"));
        IniHelper.Set("host", "h");
        Assert.Equal(81, IniHelper.Get<int>("port"));
        Assert.Equal(5, IniHelper.Get("host", 5));
        Assert.Equal("h", IniHelper.Get("host"));
    }

    [Fact]
    public void KeyedWaitIsReleasedBySetFromAnotherThreadAndTimesOut()
    {
        // The callback gets the handle for the key, and another thread Sets that key after 100 ms,
        // which releases WaitOne well within 5 s. After the callback returns, the key no longer
        // exists.
        var released = EventWaitHandleHelper.WaitOneStruct("wait-key", handle =>
        {
            Task.Run(() => { Thread.Sleep(100); EventWaitHandleHelper.Set("wait-key"); });
            return handle.WaitOne(5000);
        });
        Assert.True(released);
        Assert.False(EventWaitHandleHelper.IsExist("wait-key"));

        // Nothing Sets the key this time, so WaitOneAsync(100) completes false and the callback
        // returns "timeout".
        var timedOut = EventWaitHandleHelper.WaitOne("wait-key", handle => handle.WaitOneAsync(100).Result ? "set" : "timeout");
        Assert.Equal("timeout", timedOut);
    }

    public class Source
    {
        public event EventHandler<EventArgs> Changed;
        public event EventHandler Closed;
        public void Raise() { Changed?.Invoke(this, EventArgs.Empty); Closed?.Invoke(this, EventArgs.Empty); }
    }

    [Fact]
    public void EventsAreBoundRaisedAndHandledByReflection()
    {
        var source = new Source();
        var names = new List<string>();
        var trigger = new EventTriggerHelper();
        // Bind reports each event of the object in declaration order, hence Changed and then
        // Closed.
        trigger.Bind(source, e => names.Add(e.Name));
        Assert.Equal(new[] { "Changed", "Closed" }, names);
        Assert.True(trigger.IsExistEvent("Changed"));

        var seen = new List<string>();
        source.Changed += (s, e) => seen.Add("direct");
        // Traced: DynamicInvoke raises Changed once, which adds "direct". Raise then runs
        // Changed's handlers in subscription order (direct, trigger, name), followed by Closed's
        // (trigger, name), giving the six entries.
        trigger.DynamicInvoke(source, "Changed", source, EventArgs.Empty);
        trigger.EventExecuteAction = (sender, e) => seen.Add("trigger");
        trigger.Register(source);
        EventCommonHandleHelper.Handle(source, (name, sender, e) => seen.Add(name));
        source.Raise();
        Assert.Equal(new[] { "direct", "direct", "trigger", "Changed", "trigger", "Closed" }, seen);
    }

    [Fact]
    public async Task LockHelperSerialisesCallsOnOneKey()
    {
        // inside counts the callers that are in the critical section at the same time, and most
        // keeps its peak. A peak of 1 shows that the two calls on lock-key never overlapped.
        int inside = 0, most = 0;
        void Work()
        {
            most = Math.Max(most, Interlocked.Increment(ref inside));
            Thread.Sleep(50);
            Interlocked.Decrement(ref inside);
        }
        await Task.WhenAll(Task.Run(() => LockHelper.Lock("lock-key", Work)), Task.Run(() => LockHelper.Lock("lock-key", Work)));
        Assert.Equal(1, most);

        async Task<int> WorkAsync()
        {
            most = Math.Max(most, Interlocked.Increment(ref inside));
            await Task.Delay(50);
            return Interlocked.Decrement(ref inside);
        }
        most = 0;
        // The async form serialises calls the same way, and each call sees inside fall back to 0
        // as it leaves. An exception thrown inside Lock reaches the caller as is.
        var results = await Task.WhenAll(LockHelper.LockAsync("lock-key", WorkAsync), LockHelper.LockAsync("lock-key", WorkAsync));
        Assert.Equal(1, most);
        Assert.Equal(new[] { 0, 0 }, results);
        Assert.Throws<InvalidOperationException>(() => LockHelper.Lock<int>("lock-key", () => throw new InvalidOperationException()));

        // An hour later the cleanup runs: a lock that is still held stays in force.
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // LongRunning gives the holder its own thread, because it blocks on release for most of
        // the test; held signals that it owns old-key.
        var holder = Task.Factory.StartNew(() => LockHelper.Lock("old-key", () => { held.Set(); release.Wait(); }), TaskCreationOptions.LongRunning);
        Assert.True(held.Wait(5000));
        // Through the private static fields, the held entry's UpdateDateTime is moved two hours
        // back and the last cleanup one hour back, so the next Lock call meets the cleanup while
        // the entry is still in use.
        var entry = ((System.Collections.IDictionary)typeof(LockHelper).GetField("_lockObjects", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))["old-key"];
        entry.GetType().GetProperty("UpdateDateTime").SetValue(entry, DateTime.Now.AddHours(-2));
        typeof(LockHelper).GetField("_lastRemoveDateTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddHours(-1));
        var second = Task.Factory.StartNew(() => LockHelper.Lock("old-key", () => { }), TaskCreationOptions.LongRunning);
        // The second caller must still be blocked after 300 ms; setting release lets both tasks
        // finish.
        Assert.False(second.Wait(300));
        release.Set();
        await Task.WhenAll(holder, second);
    }

    [Fact]
    public void FileHelpersCopyHashAndRead()
    {
        // CopyFile returns false when the target exists and overwrite is not asked for. It
        // succeeds with overwrite even while the source is open with FileShare.Read, throws on an
        // empty source path, and returns false for a missing source when the last flag is false.
        var source = TempFile("hello");
        var copy = source + ".copy";
        Assert.True(FileHelper.CopyFile(source, copy));
        Assert.False(FileHelper.CopyFile(source, copy));
        using (new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.True(FileHelper.CopyFile(source, copy, true));
        }
        Assert.Throws<Exception>(() => FileHelper.CopyFile("", copy));
        Assert.False(FileHelper.CopyFile(source + ".missing", copy, true, false));
        // The same digest comes back in lowercase from GetMD5HashFromFile and in uppercase from
        // GetMd5Hash and from MD5ToString32 of the text itself.
        Assert.Equal("5d41402abc4b2a76b9719d911017c592", Md5Helper.GetMD5HashFromFile(copy));
        Assert.Equal("5D41402ABC4B2A76B9719D911017C592", FileHelper.GetMd5Hash(copy));
        Assert.Equal("5D41402ABC4B2A76B9719D911017C592", Md5Helper.MD5ToString32("hello"));
        Assert.True(FileHelper.RemoveFile(copy));
        Assert.False(File.Exists(copy));
        Assert.Equal("0.0.0.0", FileVersionHelper.GetFileVersion(copy));

        string read = null;
        // The resource is chosen by a name predicate and handed to the callback as a stream, which
        // needs a resource ending in Resource.txt embedded in the test assembly. A predicate that
        // matches nothing gives null.
        ManifestResourceHelper.GetResource(typeof(CyneVikTests).Assembly, n => n.EndsWith("Resource.txt"), (name, stream) => read = new StreamReader(stream).ReadToEnd());
        Assert.Equal("resource", read.Trim());
        Assert.Null(ManifestResourceHelper.GetResource(typeof(CyneVikTests).Assembly, n => n.EndsWith(".none")));
    }

    [Fact]
    public void StringExtensionsParseAndSplit()
    {
        // SplitEx splits on the comma, the double bar and the full-width comma alike.
        Assert.Equal(new[] { "a", "b", "c", "d" }, "a,b||c，d".SplitEx());
        Assert.Equal(0u, " ".ToUint());
        Assert.True("0".ToBool());
        Assert.False("true".ToBool());
        // AnalysisUrl finds URLs written with escaped slashes and returns them unescaped;
        // DeleteAllUrl returns the pieces of text around a URL.
        Assert.Equal(new List<string> { "http://a.com/x" }, "see http:\\/\\/a.com\\/x now".AnalysisUrl());
        Assert.Equal(new List<string> { "see ", " now" }, "see http://a.com/x now".DeleteAllUrl());
        Assert.True("192.168.1.1".ValidateIPAddress());
        Assert.False("256.1.1.1".ValidateIPAddress());
        Assert.Equal("a+b", "a b".ToUrlEncode());
        // The second argument is the number of decoding passes: %2541 becomes %41 after one pass
        // and A after two.
        Assert.Equal("A", "%2541".ToUrlDecode(2));
        Assert.True("Hello".Contains("hello", StringComparison.OrdinalIgnoreCase));
        // ToAllTrim removes whitespace inside the string as well as at its ends, and IsJson does
        // not accept a JSON array.
        Assert.Equal("ab", " a\tb\n".ToAllTrim());
        Assert.False("[1]".IsJson());
    }

    [AttributeUsage(AttributeTargets.All)]
    public class MarkAttribute : Attribute { }
    public class SubMarkAttribute : MarkAttribute { }
    public class Marked { [SubMark] public int A { get; set; } [Mark] public int B { get; set; } }

    [Fact]
    public void PropertyInfoExMatchesTheExactAttributeType()
    {
        // These calls match the attribute type exactly, so a SubMarkAttribute does not count as a
        // MarkAttribute.
        Assert.Null(typeof(Marked).GetProperty("A").GetCustomAttribute<MarkAttribute>(true));
        Assert.Single(typeof(Marked).GetProperty("B").GetCustomAttributes<MarkAttribute>(true));
    }

    [Fact]
    public void NumbersListsAndMessageIds()
    {
        // ChinaRound moves halves upward: -2.5 gives -2 and 2.345 gives 2.35, while -2.6 still
        // gives -3.
        Assert.Equal(-2.0, MathHelper.ChinaRound(-2.5, 0));
        Assert.Equal(-3.0, MathHelper.ChinaRound(-2.6, 0));
        Assert.Equal(2.35, MathHelper.ChinaRound(2.345, 2));
        var list = new List<int> { 1, 2, 3, 4, 5 };
        // Pages are numbered from 1: page 3 of size 2 holds only the fifth item, and page 4 is
        // empty.
        Assert.Equal(new List<int> { 5 }, ListHelper.ToPageList(list, 3, 2));
        Assert.Empty(ListHelper.ToPageList(list, 4, 2));
        Assert.Equal(5, ListHelper.GetRandomList(list).Count);
        // IsDistinct tells whether the id was seen before: false the first time, when the id is
        // recorded, and true on a repeat. An empty id gives false.
        var distinct = new MessageIdDistinctHelper();
        Assert.False(distinct.IsDistinct("m1"));
        Assert.True(distinct.IsDistinct("m1"));
        Assert.False(distinct.IsDistinct(""));
    }

    [Fact]
    public void MyByteBufferReadsBackWhatItWrites()
    {
        var buffer = new MyByteBuffer(new MemoryStream());
        // Writes are chained and read back in the same order. The UTF-8 string's length is read
        // first with ReadUInt32 and passed to ReadUTF8String, and HasRemaining being false shows
        // that no bytes were left over.
        buffer.Write((ushort)7).Write(9u).Write(-5L).Write(true).WriteToken(new byte[] { 1, 2 }).WriteUTF8String("hi");
        var read = new MyByteBuffer(new MemoryStream(), buffer.ToArray());
        Assert.Equal(7, read.ReadUInt16());
        Assert.Equal(9u, read.ReadUInt32());
        Assert.Equal(-5L, read.ReadLong());
        Assert.True(read.ReadBool());
        Assert.Equal(new byte[] { 1, 2 }, read.ReadToken());
        Assert.Equal("hi", read.ReadUTF8String(read.ReadUInt32()));
        Assert.False(read.HasRemaining);
    }
}
