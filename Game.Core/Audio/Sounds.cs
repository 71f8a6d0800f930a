/*
 * Builds every sound as a mono float array at the mixer's sample rate from noise, gliding tones,
 * filtered sweeps, bells and Karplus-Strong plucks. Effects are shaped per Sfx, scaled to a peak
 * of at most 1 and kept in a dictionary after the first request. Music and ambience are built once
 * per place through lazily valued concurrent caches, and Menu shares Island's entries. Every
 * generator draws from a Random seeded from the requested enum value, so a given sound comes out
 * the same each time it is built. Ambience is crossfaded into a seamless loop and music tails wrap
 * to the clip start, so both can play with Loop set.
 */
namespace Game.Core.Audio;

using System.Collections.Concurrent;
using System.Numerics;

/// <summary>The game's sounds. Every one is synthesized.</summary>
public enum Sfx
{
    Step, Swing, Hit, Kill, Chop, Rock, Collect, Place, PickUp, Upgrade, Click, Error,
    Portal, StepDone, Quake, Growl, Kindle, Blast, Snort, Rush,
}

/// <summary>Where the background sound sits.</summary>
public enum AudioPlace
{
    Menu,
    Island,
    Meadow,
    Canyon,
    Volcanic,
    Dungeon,
    Hub,
}

/// <summary>
/// Makes the game's sounds -- effects, music and ambience all built from sine waves, noise and
/// physically modelled strings (a Karplus-Strong plucked string is two lines of maths and sounds
/// like one), so no audio files are needed.
///
/// Makes as it is asked and caches what it made, so no player pays for a location or a jingle
/// they never visit.
/// </summary>
public sealed class SoundBank
{
    private const int Rate = Mixer.SampleRate;

    /// <summary>Ambience is generated at this length in seconds, then looped seamlessly.</summary>
    private const float AmbienceSeconds = 12f;

    private readonly Dictionary<Sfx, Sound> _effects = new();
    /// <summary>
    /// Lazy makes each place's clip generate at most once even when threads race, because only the
    /// stored Lazy is ever evaluated.
    /// </summary>
    private readonly ConcurrentDictionary<AudioPlace, Lazy<Sound>> _music = new();
    private readonly ConcurrentDictionary<AudioPlace, Lazy<Sound>> _ambience = new();

    /// <summary>The sound for an effect, made the first time it is asked for.</summary>
    public Sound Effect(Sfx sfx)
    {
        // The effect is scaled to a peak of 1 once, when first made; later calls return the cached
        // Sound.
        if (!_effects.TryGetValue(sfx, out Sound? sound)) _effects[sfx] = sound = new Sound(Peaking(MakeEffect(sfx), 1f));
        return sound;
    }

    private static float[] Peaking(float[] samples, float peak)
    {
        // Scales only downward: a peak of 2 is halved, a peak of 0.5 is left alone, and an empty
        // clip returns untouched.
        float loudest = samples.Length == 0 ? 0f : samples.Max(MathF.Abs);
        if (loudest > peak) for (int i = 0; i < samples.Length; i++) samples[i] *= peak / loudest;
        return samples;
    }


    /// <summary>The music for a place, generated the first time that place is played.</summary>
    public Sound Music(AudioPlace place) =>
        _music.GetOrAdd(Key(place), key => new Lazy<Sound>(() => new Sound(MakeMusic(key)))).Value;

    /// <summary>The ambience for a place. Separate from the music, so each can be set independently.</summary>
    public Sound Ambience(AudioPlace place) =>
        _ambience.GetOrAdd(Key(place), key => new Lazy<Sound>(() => new Sound(MakeAmbience(key)))).Value;

    /// <summary>
    /// Menu shares Island's music, ambience and cache entries.
    /// </summary>
    private static AudioPlace Key(AudioPlace place) => place == AudioPlace.Menu ? AudioPlace.Island : place;

    private static float[] MakeEffect(Sfx sfx)
    {
        // Seeding from the effect's value gives each effect its own noise, the same on every
        // build.
        var random = new Random(1000 + (int)sfx);
        // Argument order is Noise(seconds, random, lowpass, attack, decay, gain), Tone(seconds,
        // from Hz, to Hz, decay, gain, square), Sweep(seconds, random, low, high, gain) and
        // Notes(notes, seconds, gain, bell). An unlisted Sfx gives an empty clip, which Play
        // refuses.
        return sfx switch
        {
            Sfx.Step => Mix(
                Noise(0.07f, random, 0.08f, 0.002f, 0.05f, 0.9f),
                Tone(0.07f, 90f, 70f, 0.03f, 0.4f)),
            Sfx.Swing => Sweep(0.2f, random, 0.03f, 0.25f, 0.55f),
            Sfx.Hit => Mix(
                Noise(0.12f, random, 0.3f, 0.001f, 0.06f, 0.7f),
                Tone(0.16f, 150f, 60f, 0.08f, 0.8f)),
            Sfx.Kill => Mix(
                Tone(0.45f, 320f, 90f, 0.3f, 0.5f, true),
                Noise(0.3f, random, 0.1f, 0.005f, 0.2f, 0.4f)),
            // Two partials at unrelated frequencies inharmonically -- chopping a tree must not
            // sound like a drum.
            Sfx.Chop => Mix(
                Tone(0.18f, 240f, 200f, 0.07f, 0.8f),
                Tone(0.12f, 610f, 560f, 0.04f, 0.3f),
                Noise(0.05f, random, 0.5f, 0.0005f, 0.015f, 0.6f)),
            Sfx.Rock => Mix(
                Tone(0.14f, 1250f, 1100f, 0.035f, 0.45f),
                Tone(0.14f, 2300f, 2100f, 0.025f, 0.25f),
                Noise(0.09f, random, 0.7f, 0.0005f, 0.03f, 0.6f)),
            Sfx.Collect =>     Notes([(88, 0f), (95, 0.07f)], 0.45f, 0.45f, true),
            Sfx.Place => Mix(
                Tone(0.22f, 95f, 55f, 0.1f, 0.9f),
                Noise(0.16f, random, 0.12f, 0.002f, 0.08f, 0.6f)),
            Sfx.PickUp =>     Notes([(76, 0f), (83, 0.05f)], 0.25f, 0.35f, false),
            Sfx.Upgrade =>     Notes([(72, 0f), (76, 0.08f), (79, 0.16f), (84, 0.24f), (88, 0.32f)], 0.9f, 0.4f, true),
            // Short on purpose -- a click that lingers is a drag underneath the next scene.
            Sfx.Click =>     Tone(0.035f, 1500f, 1300f, 0.012f, 0.35f),
            Sfx.Error =>     Tone(0.18f, 180f, 150f, 0.12f, 0.35f, true),
            Sfx.Portal => Mix(
                Sweep(1.3f, random, 0.02f, 0.6f, 0.6f),
                Tone(1.3f, 220f, 880f, 0.9f, 0.25f)),
            Sfx.StepDone =>     Notes([(79, 0f), (83, 0.09f), (86, 0.18f), (91, 0.27f)], 1f, 0.4f, true),
            Sfx.Quake => Mix(
                Tone(0.7f, 75f, 32f, 0.35f, 1f),
                Noise(0.6f, random, 0.05f, 0.003f, 0.25f, 0.9f),
                Noise(0.12f, random, 0.6f, 0.0005f, 0.03f, 0.5f)),
            Sfx.Growl => Mix(
                Tone(0.8f, 70f, 95f, 0.5f, 0.35f, true),
                Noise(0.8f, random, 0.04f, 0.35f, 0.4f, 0.5f)),
            Sfx.Kindle => Mix(
                Sweep(1.2f, random, 0.01f, 0.12f, 0.5f),
                Tone(1.2f, 180f, 440f, 0.9f, 0.1f),
                Noise(1.2f, random, 0.5f, 0.6f, 0.4f, 0.15f)),
            Sfx.Snort => Mix(
                Noise(0.18f, random, 0.3f, 0.005f, 0.05f, 0.7f),
                After(0.2f, Noise(0.35f, random, 0.25f, 0.01f, 0.12f, 0.8f)),
                After(0.15f, Tone(0.4f, 140f, 90f, 0.2f, 0.25f, true))),
            Sfx.Rush => Mix(new[] { Sweep(0.5f, random, 0.03f, 0.2f, 0.35f) }
                .Concat(Enumerable.Range(0, 6).Select(i => After(i * 0.07f, Tone(0.12f, 95f, 50f, 0.04f, 0.6f))))
                .ToArray()),
            Sfx.Blast => Mix(
                Noise(0.7f, random, 0.15f, 0.002f, 0.3f, 0.85f),
                Tone(0.5f, 120f, 45f, 0.25f, 0.7f),
                Sweep(0.45f, random, 0.05f, 0.3f, 0.4f)),
            _ => [],
        };
    }

    // -- synthesis building blocks (mono, [-1,1]) ---------------------

    private static float[] Noise(float seconds, Random random, float lowpass, float attack, float decay, float gain)
    {
        // Length truncates to whole samples, so 0.07 s is 3360 samples.
        var s = new float[(int)(seconds * Rate)];
        float filtered = 0f;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            float white = (float)(random.NextDouble() * 2.0 - 1.0);
            // A one-pole low-pass closes this fraction of the gap each sample: a value near 1
            // stays almost white, while 0.05 leaves a dull rumble.
            filtered += lowpass * (white - filtered);
            s[i] = filtered * Envelope(t, attack, decay) * gain * 2.2f;
        }
        return s;
    }

    /// <summary>A tone whose pitch falls from one frequency to another; <paramref name="square"/> adds odd harmonics for a buzz.</summary>
    private static float[] Tone(float seconds, float from, float to, float decay, float gain, bool square = false)
    {
        var s = new float[(int)(seconds * Rate)];
        double phase = 0;
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            float frequency = from + (to - from) * (t / seconds);
            // Accumulating phase makes the heard pitch follow the glide; sin(2πft) with a changing
            // f would not.
            phase += 2 * Math.PI * frequency / Rate;
            float value = (float)Math.Sin(phase);
            // tanh(3x) flattens the sine toward a square, adding odd harmonics, and 0.7 trims the
            // louder result.
            if (square) value = MathF.Tanh(value * 3f) * 0.7f;
            s[i] = value * Envelope(t, 0.002f, decay) * gain;
        }
        return s;
    }

    /// <summary>A filtered-noise wash that swells to a peak and away -- the move swooshes, the portal opening, the kindle.</summary>
    private static float[] Sweep(float seconds, Random random, float low, float high, float gain)
    {
        var s = new float[(int)(seconds * Rate)];
        float lowPass = 0f, bandPass = 0f;
        for (int i = 0; i < s.Length; i++)
        {
            // Time is normalised to 0..1 over the clip, so the shape is the same at any length.
            float t = i / (float)s.Length;
            float frequency = low + (high - low) * MathF.Sin(MathF.PI * t);
            float white = (float)(random.NextDouble() * 2.0 - 1.0);
            // A state-variable filter: lowPass is the low-pass stage and bandPass is the band-pass
            // stage whose centre follows frequency, while 0.6 sets the damping.
            lowPass += frequency * bandPass;
            float highPass = white - lowPass - 0.6f * bandPass;
            bandPass += frequency * highPass;
            // The sin(πt) window is zero at both ends, so the sweep swells in and out.
            s[i] = bandPass * MathF.Sin(MathF.PI * t) * gain;
        }
        return s;
    }

    /// <summary>A run of notes at the given times; <paramref name="bell"/> rings them as bells rather than plucking them.</summary>
    private static float[] Notes((int Note, float At)[] notes, float seconds, float gain, bool bell)
    {
        var s = new float[(int)(seconds * Rate)];
        foreach ((int note, float at) in notes)
        {
            // Note 69 is 440 Hz, so note 88 rings near 1319 Hz.
            float freq = Frequency(note);
            int start = (int)(at * Rate);
            // Each note runs to the end of the run, and a plucked note is seeded by its number, so
            // it sounds the same every time.
            float[] voice = bell ? Bell(freq, seconds - at) : Pluck(freq, seconds - at, new Random(note));
            for (int i = 0; i < voice.Length && start + i < s.Length; i++) s[start + i] += voice[i] * gain;
        }
        return s;
    }

    /// <summary>
    /// A struck bell: a sine with two inharmonic overtones at their own decay rates. The ratios
    /// are fixed, so every bell is the same bell at a different pitch.
    /// </summary>
    private static float[] Bell(float frequency, float seconds)
    {
        var s = new float[(int)(seconds * Rate)];
        for (int i = 0; i < s.Length; i++)
        {
            float t = i / (float)Rate;
            // Overtones at 2.76× and 5.40× die at rates of 9 and 16 per second, faster than the
            // 0.22 s envelope, so the strike is bright and the ring settles toward a pure sine.
            float angular = 2 * MathF.PI * frequency * t;
            s[i] = (MathF.Sin(angular)
                + 0.35f * MathF.Sin(2.76f * angular) * MathF.Exp(-t * 9f)
                + 0.20f * MathF.Sin(5.40f * angular) * MathF.Exp(-t * 16f)) * Envelope(t, 0.003f, 0.22f) * 0.6f;
        }
        return s;
    }

    /// <summary>
    /// Karplus-Strong: a noise burst through a filtered delay line, rung like a string that
    /// remembers its own resonance. The length of the line sets the note, the damping how long it
    /// sustains -- so a brighter note dies before a lower one, as it does in the real world.
    /// </summary>
    private static float[] Pluck(float frequency, float seconds, Random random, float damping = 0.996f)
    {
        var output = new float[(int)(seconds * Rate)];
        // The length is rounded down to whole samples: 440 Hz gives 109 where 109.09 is exact. A
        // minimum of 2 keeps a and b apart.
        int length = Math.Max(2, (int)(Rate / frequency));
        var buffer = new float[length];
        // The line starts as a burst of noise, which is the pluck itself.
        for (int i = 0; i < length; i++) buffer[i] = (float)(random.NextDouble() * 2 - 1);
        float lowpass = 0f;
        for (int i = 0; i < output.Length; i++)
        {
            int a = i % length, b = (i + 1) % length;
            float sample = buffer[a];
            // Averaging a sample with its neighbour low-passes the loop, so high partials fade
            // first, and damping takes a little off every pass.
            buffer[a] = damping * 0.5f * (buffer[a] + buffer[b]);
            lowpass += 0.5f * (sample - lowpass);
            // A short fade at the end, so a note never clicks off.
            float fade = Math.Min(1f, (output.Length - i) / 960f);
            // The fade multiplier drops below 1 only in the last 960 samples, 20 ms.
            output[i] = lowpass * 0.8f * fade;
        }
        return output;
    }

    /// <summary>A fast attack into an exponential decay.</summary>
    private static float Envelope(float t, float attack, float decay) =>
        (t < attack ? t / attack : 1f) * MathF.Exp(-(t - attack) / decay);

    /// <summary>
    /// Equal temperament from 69 = 440 Hz, so 57 is 220 Hz and 81 is 880 Hz.
    /// </summary>
    private static float Frequency(int note) => 440f * MathF.Pow(2f, (note - 69) / 12f);

    /// <summary>A sound after a stretch of silence.</summary>
    private static float[] After(float seconds, float[] sound)
    {
        // The delay truncates to whole samples, and the result is a new array.
        float[] silence = new float[(int)(seconds * Rate)];
        return [.. silence, .. sound];
    }

    /// <summary>Sounds on top of one another, the way things happen together.</summary>
    private static float[] Mix(params float[][] parts)
    {
        // The output is as long as the longest part; parts are summed unscaled, so overlaps can
        // exceed 1 until Peaking scales them.
        var output = new float[parts.Max(p => p.Length)];
        foreach (float[] part in parts)
            for (int i = 0; i < part.Length; i++) output[i] += part[i];
        return output;
    }

    private static float[] MakeAmbience(AudioPlace place)
    {
        // Seeded per place, so each place's ambience is the same on every build.
        var random = new Random(2000 + (int)place);
        // 576000 samples, twelve seconds, before Seamless shortens the clip by half a second.
        int count = (int)(Rate * AmbienceSeconds);
        var samples = new float[count];
        (float level, float air, float rumble) = place switch
        {
            AudioPlace.Island => (0.16f, 0.5f, 0f),
            AudioPlace.Meadow => (0.14f, 0.4f, 0f),
            AudioPlace.Canyon => (0.26f, 0.7f, 0.05f),
            AudioPlace.Volcanic => (0.10f, 0.3f, 0.35f),
            AudioPlace.Dungeon => (0.04f, 0.2f, 0.12f),
            _ => (0.06f, 0.2f, 0f),
        };
        // bright is a brighter noise band opened by swell and air; deep, with a fixed 0.002
        // coefficient, is a deep rumble that is absent where rumble is 0. Places not listed, such
        // as Hub, take the default levels.
        float bright = 0f, deep = 0f;
        for (int i = 0; i < count; i++)
        {
            // the sea comes and goes rather than sitting at one level like static
            float t = (float)i / count;
            // Swell stays within 0.2..1, and both sines complete whole cycles, so it is 0.6 at
            // both ends of the clip.
            float swell = 0.6f + 0.4f * MathF.Sin(2 * MathF.PI * (t * 2 + 0.3f)) * MathF.Sin(2 * MathF.PI * t * 3);
            float white = (float)(random.NextDouble() * 2.0 - 1.0);
            // The coefficient ranges from 0.015 to 0.015 + 0.02 × air, so windier places and
            // louder swells sound brighter.
            bright += (0.015f + 0.02f * swell * air) * (white - bright);
            deep += 0.002f * (white - deep);
            samples[i] = bright * level * swell * 6f + deep * rumble * 14f;
        }
        // events -- birds, vents, drips -- so the place has life rather than white noise
        switch (place)
        {
            case AudioPlace.Menu:
            case AudioPlace.Island:
            case AudioPlace.Meadow:
                // calls scattered through the clip, more of them in the meadow
                int cricket = 0;
                // Six calls, or nine in the meadow.
                while (cricket < (place == AudioPlace.Meadow ? 9 : 6))
                {
                    AddChirp(samples, random);
                    cricket++;
                }

                break;
            case AudioPlace.Volcanic:
                for (int c = 0; c < 40; c++) AddClick(samples, random, 0.25f);
                break;
            case AudioPlace.Dungeon:
                // A 55 Hz hum beneath five drips.
                AddDrone(samples, 55f, 0.08f);
                for (int i = 0; i < 5; i++) AddDrip(samples, random);
                break;
            case AudioPlace.Hub:
                AddMurmur(samples, random);
                break;
        }
        // Crossfades the clip so it can play with Loop set without a jump.
        return Seamless(samples);
    }

    /// <summary>A bird chirp or an insect call somewhere in the clip.</summary>
    private static void AddChirp(float[] samples, Random random)
    {
        // Leaves a second of room; the longest call, four notes, spans 0.4 s.
        int start = random.Next(0, samples.Length - Rate);
        float peak = 2400f + (float)random.NextDouble() * 1800f;
        // Two to four notes, since the upper bound is exclusive.
        int notes = random.Next(2, 5);
        for (int n = 0; n < notes; n++)
        {
            // Notes start 110 ms apart (5280 samples) and last 70 ms (3360 samples).
            int at = start + n * (Rate * 11 / 100);
            int length = Rate * 7 / 100;
            double phase = 0;
            for (int i = 0; i < length && at + i < samples.Length; i++)
            {
                // a rise and a fall within the note makes it a call rather than a buzz
                float t = i / (float)length;
                // Pitch falls from 1.15 to 0.85 of peak across each note.
                float frequency = peak * (1.15f - 0.3f * t);
                phase += 2 * Math.PI * frequency / Rate;
                samples[at + i] += (float)Math.Sin(phase) * MathF.Sin(MathF.PI * t) * 0.06f;
            }
        }
    }

    /// <summary>A volcanic vent's click.</summary>
    private static void AddClick(float[] samples, Random random, float gain)
    {
        // Leaves 2000 samples for a 600-sample click that decays with a 90-sample time constant,
        // about 2 ms; strength varies from 0.3 to 1.3 times gain.
        int at = random.Next(0, samples.Length - 2000);
        float strength = gain * (0.3f + (float)random.NextDouble());
        for (int i = 0; i < 600; i++) samples[at + i] += (float)(random.NextDouble() * 2 - 1) * MathF.Exp(-i / 90f) * strength;
    }

    /// <summary>A slow cave drip -- the pitch varies, so no two drips are alike.</summary>
    private static void AddDrip(float[] samples, Random random)
    {
        // Half a second of room covers the 200 ms drip.
        int at = random.Next(0, samples.Length - Rate / 2);
        float pitch = 900f + (float)random.NextDouble() * 700f;
        double phase = 0;
        int length = Rate / 5;
        for (int i = 0; i < length; i++)
        {
            float t = i / (float)Rate;
            // Pitch rises as the drip rings: at 0.2 s it is 1.5 times the starting pitch, which
            // lies between 900 and 1600 Hz.
            phase += 2 * Math.PI * pitch * (1f + 2.5f * t) / Rate;
            samples[at + i] += (float)Math.Sin(phase) * MathF.Exp(-t * 30f) * 0.12f;
        }
    }

    /// <summary>A deep two-tone hum giving the dungeon its mass.</summary>
    private static void AddDrone(float[] samples, float frequency, float gain)
    {
        // The second sine sits 0.25 Hz higher, so the pair beats once every four seconds; the
        // third partial is a fifth up.
        float beat = 0.25f;
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)Rate;
            samples[i] += (MathF.Sin(2 * MathF.PI * frequency * t)
                + MathF.Sin(2 * MathF.PI * (frequency + beat) * t)
                + 0.3f * MathF.Sin(2 * MathF.PI * frequency * 1.5f * t)) * gain;
        }
    }

    /// <summary>Murmur -- band-passed noise rising and falling, for a place full of people.</summary>
    private static void AddMurmur(float[] samples, Random random)
    {
        float low = 0f, band = 0f, level = 0f, presence = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            // A new crowd-level target is drawn every 2400 samples, 50 ms.
            if (i % (Rate / 20) == 0) presence = (float)random.NextDouble();
            // Level closes 0.2% of the gap per sample, so the crowd swells rather than jumps.
            level += 0.002f * (presence - level);
            float white = (float)(random.NextDouble() * 2.0 - 1.0);
            // A state-variable filter with coefficient 0.06 and damping 0.9; band, the band-pass
            // stage, is the output.
            low += 0.06f * band;
            float high = white - low - 0.9f * band;
            band += 0.06f * high;
            samples[i] += band * level * 0.35f;
        }
    }

    /// <summary>Overlaps the tail onto the start so the clip loops with no click -- wind and sea have no steady state to return to.</summary>
    private static float[] Seamless(float[] samples)
    {
        int overlap = Rate / 2;
        // The last half second, 24000 samples, is cut off and blended into the start instead.
        float[] looped = new float[samples.Length - overlap];
        Array.Copy(samples, looped, looped.Length);
        for (int i = 0; i < overlap; i++)
        {
            float fade = i / (float)overlap;
            // At i = 0 the sample is wholly the one that followed the loop's last sample, so
            // wrapping is continuous; by the end of the overlap the original start has taken over.
            looped[i] = looped[i] * fade + samples[looped.Length + i] * (1f - fade);
        }
        return looped;
    }

    // -- music ----------------------------------------------------------

    private static readonly int[] Major = [0, 2, 4, 5, 7, 9, 11];
    /// <summary>
    /// Semitone offsets from the root for the seven degrees.
    /// </summary>
    private static readonly int[] Minor = [0, 2, 3, 5, 7, 8, 10];
    private static readonly int[] Dorian = [0, 2, 3, 5, 7, 9, 10];

    /// <summary>
    /// Eight bars of four beats: a pad, a plucked bass, a random melody and, where beat is set,
    /// drums, all in one clip whose overhanging tails wrap to the start.
    /// </summary>
    private static float[] MakeMusic(AudioPlace place)
    {
        (int bpm, int root, int[] scale, int[] progression, bool beat, double density) = place switch
        {
            AudioPlace.Meadow => (104, 57, Major, new[] { 0, 5, 3, 4 }, true, 0.6),
            AudioPlace.Canyon => (96, 52, Dorian, new[] { 0, 3, 6, 4 }, true, 0.55),
            AudioPlace.Volcanic => (112, 50, Minor, new[] { 0, 5, 3, 4 }, true, 0.65),
            AudioPlace.Dungeon => (72, 48, Minor, new[] { 0, 5, 0, 4 }, false, 0.35),
            AudioPlace.Hub => (100, 60, Major, new[] { 0, 3, 4, 3 }, false, 0.55),
            _ => (84, 55, Major, new[] { 0, 3, 5, 4 }, false, 0.45),
        };

        // degrees past the end of the scale wrap into the next octave
        int ScaleNote(int degree) => root + 12 * (int)Math.Floor(degree / 7.0) + scale[(degree % 7 + 7) % 7];
        // One Random feeds the melody rolls, the plucks and the drum noise, so any change to the
        // order of draws changes the tune.
        var random = new Random(3000 + (int)place);
        // At 104 bpm a beat is about 0.577 s, and the eight bars fill about 18.5 s.
        float beatSeconds = 60f / bpm;
        int bars = 8;
        var samples = new float[(int)(bars * 4 * beatSeconds * Rate)];
        for (int b = 0; b < bars; b++)
        {
            // Progressions cycle per bar in scale degrees; with root 57 in Major, ScaleNote maps
            // degree 9 to 57 + 12 + 4 = 73 and degree -1 to 57 - 12 + 11 = 56.
            int chord = progression[b % progression.Length];
            int bar = (int)(b * 4 * beatSeconds * Rate);
            // a triad on the chord's degree, an octave up, held across the bar
            foreach (int degree in new[] { chord, chord + 2, chord + 4 })
                AddPad(samples, bar, (int)(4 * beatSeconds * Rate), Frequency(ScaleNote(degree) + 12), 0.035f);
            // a plucked bass note carries the progression
            for (int i = 0; i < 4; i += 2)
                AddInto(samples, (int)((b * 4 + i) * beatSeconds * Rate), Pluck(Frequency(ScaleNote(chord) - 12), beatSeconds * 1.8f, random, 0.993f), 0.5f);
            // a melody over the scale
            for (int i = 0; i < 8; i++)
            {
                // Each of the eight half-beat slots plays with probability density, so Dungeon's
                // 0.35 averages 2.8 notes a bar.
                if (random.NextDouble() > density) continue;
                int[] tune = [chord + 7, chord + 9, chord + 11, chord + 14, chord + 8];
                int degree = tune[random.Next(tune.Length)];
                AddInto(samples, (int)((b * 4 + i * 0.5f) * beatSeconds * Rate), Pluck(Frequency(ScaleNote(degree)), beatSeconds * 2f, random, 0.995f), 0.32f);
            }
            if (beat)
                for (int i = 0; i < 4; i++)
                {
                    // A kick lands on every beat, louder on one and three, and a noise burst marks
                    // two and four.
                    AddInto(samples, (int)((b * 4 + i) * beatSeconds * Rate), Kick(), i % 2 == 0 ? 0.55f : 0.3f);
                    if (i % 2 == 1) AddInto(samples, (int)((b * 4 + i) * beatSeconds * Rate), Noise(0.08f, random, 0.6f, 0.001f, 0.03f, 0.18f), 1f);
                }
        }
        return samples;
    }

    /// <summary>
    /// A kick: a tone falling from 110 to 40 Hz.
    /// </summary>
    private static float[] Kick() => Tone(0.25f, 110f, 40f, 0.09f, 0.9f);

    private static void AddInto(float[] samples, int start, float[] sound, float gain)
    {
        // Indices wrap modulo the clip length, so a note ringing past the end sounds at the start
        // and the loop stays continuous.
        for (int i = 0; i < sound.Length; i++) samples[(start + i) % samples.Length] += sound[i] * gain;
    }

    /// <summary>A pad -- several partials just apart, because an exact unison sounds thin.</summary>
    private static void AddPad(float[] samples, int start, int length, float frequency, float gain)
    {
        for (int i = 0; i < length; i++)
        {
            // Time restarts at each pad, but the swell is zero at both ends of the bar, which
            // hides the restart.
            float t = i / (float)Rate;
            float progress = (float)i / length;
            float swell = MathF.Sin(MathF.PI * progress);
            // Two sines 0.4% apart beat slowly, and the third term is an octave up at quarter
            // level.
            float sound = MathF.Sin(2 * MathF.PI * frequency * t)
                + MathF.Sin(2 * MathF.PI * frequency * 1.004f * t)
                + 0.25f * MathF.Sin(4 * MathF.PI * frequency * t);
            samples[(start + i) % samples.Length] += sound * swell * gain;
        }
    }
}
