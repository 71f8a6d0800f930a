/*
 * Wraps a sample array, refusing null, and derives its duration by dividing the sample count by
 * 48000: 96000 samples last 2 seconds.
 */
namespace Game.Core.Audio;

/// <summary>
/// A mono PCM sound: 48 kHz float samples.
/// </summary>
public sealed class Sound
{
    public Sound(float[] samples) => Samples = samples ?? throw new ArgumentNullException(nameof(samples));

    public float[] Samples { get; }
    public double Seconds => Samples.Length / (double)Mixer.SampleRate;
}
