/*
 * Checks BuildShortDirLabel: an empty directory gives the fallback, a drive root stays whole, and
 * other paths give their last folder, ignoring the trailing slash.
 */
using CyviVia.Core.SystemUtils;
using Xunit;

namespace CyviVia.Tests;

public class ShellDropTargetResolverTests
{
    [Theory]
    [InlineData("", "接收目录", "接收目录")]
    [InlineData("D:\\", "x", "D:\\")]
    [InlineData("C:/Users/me/Downloads/", "x", "Downloads")]
    public void ShortDirLabel(string dir, string fallback, string expected) =>
        Assert.Equal(expected, ShellDropTargetResolver.BuildShortDirLabel(dir, fallback));
}
