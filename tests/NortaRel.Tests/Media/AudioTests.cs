using System.Diagnostics;
using Concentus;
using Concentus.Enums;
using NortaRel.Media.Audio;

namespace NortaRel.Tests.Media;

public class AudioTests
{
    [Fact]
    public void JitterTargetRisesWithArrivalJitterAndJumpsOnAnUnderrun()
    {
        var jitter = new AdaptiveJitterController();
        // ms is the number of Stopwatch ticks per millisecond.
        long t = Stopwatch.GetTimestamp(), ms = Stopwatch.Frequency / 1000;
        jitter.Reset(t);
        for (int i = 0; i < 40; i++)
            jitter.OnPacketArrived(t += 150 * ms);

        // P95 150 ms gives a goal of 230 ms, reached by a 30 % step from 150: ceil(174) = 174.
        Assert.Equal(174, jitter.GetTargetMs(t));
        // max(174 + 20, ceil(174 * 1.2)) = 209, also held as the learned floor.
        Assert.Equal(209, jitter.OnConfirmedUnderrun(t));
        Assert.Equal(209, jitter.GetSnapshot(t).LearnedFloorMs);
    }

    [Fact]
    public void JitterTargetWaitsForEnoughSamples()
    {
        var jitter = new AdaptiveJitterController();
        long t = Stopwatch.GetTimestamp(), ms = Stopwatch.Frequency / 1000;
        jitter.Reset(t);
        // 20 arrivals are too few, so the target stays at the initial value.
        for (int i = 0; i < 20; i++)
            jitter.OnPacketArrived(t += 300 * ms);

        Assert.Equal(AdaptiveJitterController.INITIAL_TARGET_MS, jitter.GetTargetMs(t));
    }

    [Fact]
    public void PcmRingBufferKeepsTheNewestSamplesAcrossTheWrap()
    {
        // Capacity is 4, so writing 6 overwrites the two oldest, and each overflow returns 1.
        var ring = new PcmSampleRingBuffer(4);
        int overflows = 0;
        for (short s = 1; s <= 6; s++)
            overflows += ring.Write(s);

        var read = new short[8];
        Assert.Equal(2, overflows);
        Assert.Equal(4, ring.Read(read));
        Assert.Equal(new short[] { 3, 4, 5, 6 }, read[..4]);
        // A read drains the buffer, and the next read returns 0.
        Assert.Equal(0, ring.Read(read));
    }

    [Fact]
    public void OpusToneDecodesThroughTheReusableDecoder()
    {
        var encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        var decoder = new ReusableOpusDecoder(48000, 1);
        // 960 samples is 20 ms at 48 kHz mono.
        var pcm = new short[960];
        // 1275 bytes is the largest Opus frame.
        var packet = new byte[1275];
        int decoded = 0;
        short[] output = [];
        for (int frame = 0; frame < 5; frame++)
        {
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * 960 + i) / 48000.0));
            int length = encoder.Encode(pcm, 960, packet, packet.Length);
            decoded = decoder.Decode(packet.AsSpan(0, length), out output);
        }

        Assert.Equal(960, decoded);
        Assert.True(AudioSilenceSuspensionPolicy.HasMeaningfulSignal(output.AsSpan(0, decoded), 1000));
        // An empty packet decodes to 0 samples.
        Assert.Equal(0, decoder.Decode(ReadOnlySpan<byte>.Empty, out _));
    }

    [Fact]
    public void SilencePolicySuspendsAfterARunOfQuietFramesOnly()
    {
        // A peak equal to the threshold (4) counts as quiet, and 5 is loud.
        var policy = new AudioSilenceSuspensionPolicy(peakThreshold: 4, silentFramesBeforeSuspend: 3);
        short[] quiet = [4, -4, 0], loud = [0, 5, 0];

        Assert.False(policy.ObserveFrame(quiet));
        Assert.False(policy.ObserveFrame(quiet));
        Assert.False(policy.ObserveFrame(loud));   // signal restarts the run
        Assert.False(policy.ObserveFrame(quiet));
        Assert.False(policy.ObserveFrame(quiet));
        // The third quiet frame in a row suspends.
        Assert.True(policy.ObserveFrame(quiet));
        // |short.MinValue| is 32768, which is above 32767, so taking the magnitude must not
        // overflow.
        Assert.True(AudioSilenceSuspensionPolicy.HasMeaningfulSignal([short.MinValue], 32767));
    }
}
