/*
 * Checks the audit log's round trip through a temporary settings directory, and the text that
 * FormatDuration produces.
 */
using CyviVia.Core.SystemUtils;
using Xunit;

namespace CyviVia.Tests;

// HostSettings.SettingsDirectory is process-wide: tests that change it share this collection.
[Collection("HostSettings")]
public class ConnectionAuditLogStoreTests
{
    [Fact]
    public void RecordsEndsListsNewestFirstAndClears()
    {
        var saved = HostSettings.SettingsDirectory;
        var dir = Directory.CreateTempSubdirectory("cyvivia-audit-").FullName;
        HostSettings.SettingsDirectory = dir;
        try
        {
            // RecordStart returns the entry id that RecordEnd later uses to close the entry.
            var id = ConnectionAuditLogStore.RecordStart("Phone", "远程控制", "LAN-TCP", "127.0.0.1:5000", "局域网免密", "完整控制");
            ConnectionAuditLogStore.RecordOneShot("Tablet", "快传文件", "LAN-TCP", "127.0.0.1:5001", "-", "已拒绝(安全密码错误)", "", null);
            // Entries come newest first, so index 1 is the Phone entry. It still shows the
            // in-progress result because RecordEnd has not run yet.
            Assert.Equal("连接中", ConnectionAuditLogStore.LoadRecent(10)[1].Result);

            ConnectionAuditLogStore.RecordEnd(id, 75, "已断开");
            Assert.NotEmpty(Directory.GetFiles(dir));

            var recent = ConnectionAuditLogStore.LoadRecent(10);
            Assert.Equal(new[] { "Tablet", "Phone" }, recent.Select(e => e.ClientName));
            // Ending updates the entry in place: it keeps its position and gains the duration and
            // the final result.
            Assert.Equal(("已断开", 75, "LAN-TCP", "完整控制"), (recent[1].Result, recent[1].DurationSeconds, recent[1].RouteMode, recent[1].Detail));
            // The count argument caps how many entries come back.
            Assert.Single(ConnectionAuditLogStore.LoadRecent(1));

            ConnectionAuditLogStore.Clear();
            Assert.Empty(ConnectionAuditLogStore.LoadRecent(10));
        }
        finally
        {
            HostSettings.SettingsDirectory = saved;
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData(45, "45秒")]
    [InlineData(125, "2分5秒")]
    [InlineData(3725, "1小时2分")]
    public void FormatDuration(int seconds, string expected)
    {
        // 3725 s is 1 h 2 min 5 s. At hour scale the seconds are dropped, while 125 s keeps them
        // as 2 min 5 s.
        Assert.Equal(expected, ConnectionAuditLogStore.FormatDuration(seconds));
    }
}
