/*
 * Exercises FileTransferEngine with two instances wired back to back, each with its own temporary
 * receive folder. A test injects an offer packet into one engine, then polls the shared record of
 * sent packets for the reply it expects, such as an accept or a completion. The cases cover
 * resuming from a partial file, saving under a new name on a clash, and refusing a missing source
 * or a skipped name.
 */
using CyviVia.Core.Network;
using CyviVia.Core.Protocol;
using Xunit;

namespace CyviVia.Tests;

public sealed class FileTransferEngineTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cyvivia-ft-").FullName;
    /// <summary>
    /// Both engines' send callbacks write to this list, possibly from different tasks, so every
    /// access takes the lock.
    /// </summary>
    private readonly List<(string From, PacketType Type, byte[] Payload)> _sent = new();
    private readonly FileTransferEngine _host, _peer;

    public FileTransferEngineTests()
    {
        // Two engines back to back: what one sends, the other handles; every packet is recorded.
        _host = new FileTransferEngine((t, p) => Deliver("host", t, p, _peer), _ => { }, Dir("host"));
        _peer = new FileTransferEngine((t, p) => Deliver("peer", t, p, _host), _ => { }, Dir("peer"));
    }

    public void Dispose()
    {
        _host.Dispose();
        _peer.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }

    private async Task<bool> Deliver(string from, PacketType type, byte[] payload, FileTransferEngine to)
    {
        lock (_sent) _sent.Add((from, type, payload));
        // The sender's call completes only after the receiving engine has handled the packet, and
        // it always reports success.
        await to.HandlePacketAsync(new PacketFrame(type, 0, 0, 0, payload));
        return true;
    }

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// The frame's other header fields are zero; only the type and the JSON payload matter here.
    /// </summary>
    private static PacketFrame Offer(FileOfferDto o) => new(PacketType.FileOffer, 0, 0, 0, PacketCodec.SerializeJson(o));

    private async Task<T> WaitFor<T>(string from, PacketType type)
    {
        // Polls up to 400 times at 25 ms, about 10 s. It takes the latest matching packet, so a
        // repeated type yields its newest payload.
        for (int i = 0; i < 400; i++)
        {
            lock (_sent)
            {
                var hit = _sent.LastOrDefault(s => s.From == from && s.Type == type);
                // A default tuple has a null payload, which means no match has been sent yet.
                if (hit.Payload != null) return PacketCodec.DeserializeJson<T>(hit.Payload)!;
            }
            await Task.Delay(25);
        }
        throw new TimeoutException($"{from} sent no {type}");
    }

    private string Source(string name, int size)
    {
        var data = new byte[size];
        // Seeding with the size makes the content repeatable for each size.
        new Random(size).NextBytes(data);
        var path = Path.Combine(Dir("src"), name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task Upload_ResumesFromPartFile_AndRenamesOnComplete()
    {
        var src = Source("report.bin", 300_000);
        var part = Path.Combine(_root, "host", "report.bin.cyvivia.part");
        // The first 100 000 bytes of the source, saved under the receiver's partial-file name,
        // stand for an interrupted upload.
        File.WriteAllBytes(part, File.ReadAllBytes(src)[..100_000]);

        await _host.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "u1", FileName = "report.bin", TotalSize = 300_000, ConflictPolicy = "resume" }));
        var accept = await WaitFor<FileAcceptDto>("host", PacketType.FileAccept);
        Assert.True(accept.Accepted);
        // The offset the host names is the length of that partial file.
        Assert.Equal(100_000, accept.ResumeOffset);

        // The sending engine streams the rest from the offset the receiver named.
        await _peer.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "u1", Direction = "download", RemotePath = src, TotalSize = accept.ResumeOffset }));
        var done = await WaitFor<FileCompleteDto>("host", PacketType.FileComplete);

        Assert.Equal(Path.Combine(_root, "host", "report.bin"), done.SavedPath);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(done.SavedPath));
        // On completion the partial file is renamed to the plain name, so the partial file no
        // longer exists.
        Assert.False(File.Exists(part));
    }

    [Fact]
    public async Task Download_IntoFolderWithSameName_IsSavedUnderNewName()
    {
        var src = Source("photo.jpg", 150_000);
        File.WriteAllText(Path.Combine(_root, "peer", "photo.jpg"), "old");

        await _peer.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "d1", FileName = "photo.jpg", TotalSize = 150_000 }));
        // photo.jpg already exists in the peer's folder, so the accept names the next free
        // variant.
        Assert.Equal("photo (1).jpg", (await WaitFor<FileAcceptDto>("peer", PacketType.FileAccept)).ResolvedName);

        await _host.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "d1", Direction = "download", RemotePath = src, PreferredChunkSize = 32 * 1024 }));
        var done = await WaitFor<FileCompleteDto>("peer", PacketType.FileComplete);

        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(done.SavedPath));
        // The earlier file keeps its content.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "peer", "photo.jpg")));
    }

    [Fact]
    public async Task Refused_MissingSourceAndSkippedExistingName()
    {
        await _host.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "x1", Direction = "download", RemotePath = Path.Combine(_root, "nope.bin") }));
        var missing = await WaitFor<FileAcceptDto>("host", PacketType.FileAccept);
        // A download request for a path that does not exist is refused.
        Assert.False(missing.Accepted);

        File.WriteAllText(Path.Combine(_root, "host", "a.txt"), "keep");
        await _host.HandlePacketAsync(Offer(new FileOfferDto { TransferId = "x2", FileName = "a.txt", TotalSize = 4, ConflictPolicy = "skip" }));
        var skipped = await WaitFor<FileAcceptDto>("host", PacketType.FileAccept);
        // With the skip policy an existing name is refused and the transfer id is echoed. Neither
        // the existing file nor a partial file is touched.
        Assert.Equal(("x2", false), (skipped.TransferId, skipped.Accepted));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(_root, "host", "a.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "host", "a.txt.cyvivia.part")));
    }
}
