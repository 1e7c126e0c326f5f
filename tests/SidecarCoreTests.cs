/*
 * Pins down SidecarCore's pure helpers: futures symbol normalization, fill ID building, fill JSON
 * serialization, reply classification and lightweight JSON field reads. Each test checks exact
 * outputs, including the edge cases.
 */
using Recap;
using Xunit;

public class SidecarCoreTests
{
    [Fact]
    public void SymbolsAndFillIds()
    {
        // The month "03" becomes code H and year "25" keeps its last digit.
        Assert.Equal("ESH5", SidecarCore.NormalizeFuturesSymbol("ES 03-25"));
        Assert.Equal("AAPL", SidecarCore.NormalizeFuturesSymbol("AAPL"));
        // Month 13 is out of range, so the symbol passes through unchanged.
        Assert.Equal("ES 13-25", SidecarCore.NormalizeFuturesSymbol("ES 13-25"));
        Assert.Equal(SidecarCore.MakeFillId("E1", "Sim101", "O1", 5), SidecarCore.MakeFillId("E1", "Sim101", "O1", 5));
        // Moving a "|" between parts must still give different IDs, so the parts can't simply be
        // joined with that separator.
        Assert.NotEqual(SidecarCore.MakeFillId("E1|x", "y", "O1", 5), SidecarCore.MakeFillId("E1", "x|y", "O1", 5));
    }

    [Fact]
    public void FillJsonEscapesStringsAndWritesInvariantNumbers()
    {
        var rec = new FillRecord
        {
            FillId = "a\"b\\c", Account = "Sim\n101", Instrument = "ESH5", Side = "sell",
            Size = 2, Price = 4500.25, Timestamp = "2026-12-11T14:30:00.000Z"
        };
        // Quote, backslash and newline are escaped, and size and price are written as bare numbers
        // with a dot decimal.
        Assert.Equal("{\"fill_id\":\"a\\\"b\\\\c\",\"account\":\"Sim\\n101\",\"instrument\":\"ESH5\",\"side\":\"sell\"," +
                     "\"size\":2,\"price\":4500.25,\"timestamp\":\"2026-12-11T14:30:00.000Z\"}", SidecarCore.BuildFillJson(rec));
    }

    [Fact]
    public void RepliesAreClassifiedFromTheBody()
    {
        Assert.Equal(SendOutcome.Accepted, SidecarCore.ClassifyResponse("{\"ok\":true}"));
        Assert.Equal(SendOutcome.Unauthorized, SidecarCore.ClassifyResponse("{\"ok\":false,\"error\":\"unauthorized\"}"));
        Assert.Equal(SendOutcome.InvalidFill, SidecarCore.ClassifyResponse("{\"ok\":false,\"error\":\"invalid_fill\"}"));
        // An empty body counts as transient rather than accepted.
        Assert.Equal(SendOutcome.TransientError, SidecarCore.ClassifyResponse(""));
    }

    [Fact]
    public void FieldsAreReadFromTheirOwnMember()
    {
        // The "note" value equals the key "token", so a lookup matching values instead of member
        // names would return the wrong field.
        string json = "{ \"note\" : \"token\", \"token\": \"a\\\"b\\u0041\", \"enabled\": false, \"count\": 3 }";
        Assert.Equal("a\"bA", SidecarCore.ExtractJsonStringField(json, "token"));
        Assert.Equal("", SidecarCore.ExtractJsonStringField(json, "base_url"));
        Assert.Equal("", SidecarCore.ExtractJsonStringField(json, "count"));
        Assert.False(SidecarCore.ExtractJsonBoolField(json, "enabled", true));
        Assert.True(SidecarCore.ExtractJsonBoolField(json, "verbose", true));
        // A string-valued member isn't a boolean, so the default is returned.
        Assert.True(SidecarCore.ExtractJsonBoolField(json, "note", true));
    }
}
