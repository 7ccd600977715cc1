/*
 * Checks GlobalHelper.IsInjected: ordinary titles and file names must pass, and strings with
 * quotes or shell, path or SQL-comment characters must be flagged.
 */
using Common;
using Xunit;

namespace XXXiaoRenShu.Tests;

public class GlobalHelperTests
{
    [Fact]
    public void IsInjected_SearchKeywordsAndFileNames()
    {
        string[] lPlain = { "西游记", "Journey to the West", "2026121410917.jpg", "a-b" };
        string[] lInjected = { "x' or '1'='1", "\"", ";", "|", "$", "@", "&", "<", ">", "%", "*", "?", "\\", "/", "c:x", "a -- b" };
        // Each input doubles as the assertion message, so a failure names it.
        Assert.All(lPlain, s => Assert.False(GlobalHelper.IsInjected(s), s));
        Assert.All(lInjected, s => Assert.True(GlobalHelper.IsInjected(s), s));
    }
}
