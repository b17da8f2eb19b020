/*
 * Declares the contract for turning captured frames into EncodedVideoPacket values. Synchronous
 * encoders implement Encode over BGRA byte arrays and inherit default frame-submission and flush
 * paths. Pipelined encoders also accept frames through SubmitFrameOnly and return results in
 * submission order through WaitForNextEncodedPacket.
 */
namespace CyviVia.Core.Codecs;

using System;
using System.Threading;
using CyviVia.Core.Capture;

public sealed record EncodedVideoPacket(
    byte[] Data,
    int Width,
    int Height,
    byte CodecId,
    byte Flags);

public interface IVideoEncoder : IDisposable
{
    byte CodecId { get; }
    string CodecName { get; }
    bool PrefersGpuNv12 { get; }
    
    int Width { get; }
    int Height { get; }
    void RequestKeyframe();
    EncodedVideoPacket? Encode(byte[] bgraData, int width, int height, long timestamp100Ns);
    /// <summary>
    /// The default does nothing, so encoders without runtime rate control ignore bitrate changes.
    /// </summary>
    void UpdateDynamicBitrate(int bitrateKbps) { }

    // Default implementation for synchronous encoders that may or may not support frame-only submission.
    // Async encoders override this to avoid blocking the executor.
    EncodedVideoPacket? EncodeFrame(CapturedFrame frame, long timestamp100Ns)
    {
        // A frame with no CPU-side BGRA buffer yields null here instead of reaching Encode, which
        // accepts only byte arrays.
        if (frame.BgraData == null)
        {
            return null;
        }

        return Encode(frame.BgraData, frame.Width, frame.Height, timestamp100Ns);
    }

    // Force-flush any output that was submitted to the encoder pipeline but not returned yet.
    // Returns null if nothing could be drained.
    EncodedVideoPacket? TryFlushPendingOutput()
    {
        return null;
    }
}

public interface IAsyncPipelinedVideoEncoder : IVideoEncoder
{
    Vortice.Direct3D11.ID3D11Device? BoundD3DDevice { get; }
    bool SupportsAsyncPipeline { get; }

    // Frame IUnknown ownership: packet responsibility transfers to encoder on successful submit.
    bool SubmitFrameOnly(CapturedFrame frame, long timestamp100Ns, CancellationToken ct);

    // Blocking wait for the NEXT encoded output packet in pipeline order.
    // Never returns null forever; implementations must be fail-fast on pipeline errors/device loss.
    EncodedVideoPacket? WaitForNextEncodedPacket(CancellationToken ct);

    /// <summary>
    /// Defaults to zero for implementations that do not count pending submissions.
    /// </summary>
    int InFlightCount => 0;
}
