/*
 * Routes each accepted connection by its first packet. Starting a new full session cancels the
 * previous one under a lock.
 */
using System.Buffers.Binary;
using CyviVia.Core.Codecs;
using CyviVia.Core.Protocol;
using CyviVia.Core.SystemUtils;

namespace CyviVia.Core.Network;

/// <summary>Serveur simple “desktop sharing” : accepte une session, envoie des frames JPEG et reçoit clavier/souris.</summary>
public sealed partial class RemoteHostServer : IDisposable
{
    /// <summary>Lit le premier paquet (10 s max) puis dirige la connexion : alimentation rapide, envoi de fichier rapide ou session complète.</summary>
    private async Task HandleIncomingConnectionAsync(
        IRemoteTransport transport,
        int? bitrateCapKbps,
        CancellationToken serverCt)
    {
        PacketFrame? first;
        try
        {
            // The linked source limits the hello read to ten seconds and still honours server
            // shutdown.
            using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            helloCts.CancelAfter(TimeSpan.FromSeconds(10));
            first = await PacketCodec.ReadPacketAsync(transport.Stream, helloCts.Token).ConfigureAwait(false);
        }
        catch
        {
            // A timeout, a cancellation or a read error all end here: the transport is disposed
            // and no reply is sent.
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // A null frame also closes the connection without a reply.
        if (first is null)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        // Quick requests are handled without a session and never touch _activeSessionCts, so they
        // do not interrupt a running session.
        if (first.Value.Type == PacketType.QuickPower)
        {
            await HandleQuickPowerPacketAsync(transport, first.Value, serverCt).ConfigureAwait(false);
            return;
        }

        if (first.Value.Type == PacketType.QuickFilePush)
        {
            await HandleQuickFilePushAsync(first.Value, transport, serverCt).ConfigureAwait(false);
            return;
        }

        // Any other first packet type is refused by closing the transport.
        if (first.Value.Type != PacketType.Hello)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
            return;
        }

        CancellationTokenSource sessionCts;
        lock (_sessionLock)
        {
            try
            {
                // Only one full session runs at a time: the previous one is cancelled before the
                // new source is published, and _sessionLock keeps two concurrent hellos from both
                // surviving.
                _activeSessionCts?.Cancel();
            }
            catch
            {
            }

            // Linked to serverCt, so server shutdown also ends the session.
            sessionCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            _activeSessionCts = sessionCts;
        }

        await HandleSessionAsync(transport, first.Value, sessionCts.Token, bitrateCapKbps).ConfigureAwait(false);
    }
}
