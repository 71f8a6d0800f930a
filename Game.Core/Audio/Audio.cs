/*
 * Mixes synthesized sounds into interleaved stereo buffers. Play starts a voice and returns an id
 * that Fade, Stop and IsPlaying use later. Mix is called once per output buffer and advances every
 * voice through its gain ramp, its group and master faders, and a pan and falloff measured from
 * the listener set by SetListener. All shared state sits behind one lock, so control calls and Mix
 * may run on different threads. Voices that end, fade to silence or are evicted are dropped from
 * the list.
 */
namespace Game.Core.Audio;

using System.Numerics;

/// <summary>The buses a voice can sit on; each has its own fader above master.</summary>
public enum AudioGroup
{
    Music,
    Effects,
    Interface,
}

/// <summary>Mixes the playing voices into stereo, each through its group's fader and from its place.</summary>
public sealed class Mixer
{
    public const int SampleRate = 48000;
    public const int MaxVoices = 32;
    /// <summary>Within this, a voice plays at full gain.</summary>
    public const float NearMetres = 2f;
    /// <summary>Beyond this, it is inaudible.</summary>
    public const float FarMetres = 36f;
    /// <summary>
    /// Scales every mixed sample before Limit: one full-scale centred voice gives 0.707 × 0.7 ≈
    /// 0.49, well under the 0.8 knee.
    /// </summary>
    private const float Headroom = 0.7f;

    private readonly object _lock = new();
    private readonly List<Voice> _voices = new();
    /// <summary>
    /// Indexed by the AudioGroup value, so the three slots follow the enum's order.
    /// </summary>
    private readonly float[] _groups = [1f, 1f, 1f];
    private float _master = 1f;
    private int _nextId = 1;
    private Vector3 _listener;
    private Vector3 _right = Vector3.UnitX;

    /// <summary>How many voices are sounding right now.</summary>
    public int Playing
    {
        get { lock (_lock) return _voices.Count; }
    }

    /// <summary>Volumes are curved -- a quiet setting means quiet, not merely quieter.</summary>
    public void SetVolumes(int master, int music, int effects, int ui)
    {
        // Clamps to 0..100 and squares the fraction: 50 becomes 0.25 and 10 becomes 0.01.
        static float Curve(int volume) => MathF.Pow(Math.Clamp(volume, 0, 100) / 100f, 2f);
        lock (_lock)
        {
            _master = Curve(master);
            _groups[(int)AudioGroup.Music] = Curve(music);
            _groups[(int)AudioGroup.Effects] = Curve(effects);
            _groups[(int)AudioGroup.Interface] = Curve(ui);
        }
    }

    /// <summary>Where a 3-D voice is heard from -- a position and which way the ear faces.</summary>
    public void SetListener(Vector3 position, Vector3 right)
    {
        // Only the horizontal part pans; if none remains, the ear falls back to the world X axis.
        right.Y = 0f;
        lock (_lock)
        {
            _listener = position;
            _right = right.LengthSquared() > 1e-6f ? Vector3.Normalize(right) : Vector3.UnitX;
        }
    }

    /// <summary>Starts a voice; returns its id (0 when nothing was started).</summary>
    public int Play(Sound sound, AudioGroup group, float gain = 1f, float pitch = 1f,
        Vector3? at = null, bool loop = false, float fadeIn = 0f)
    {
        ArgumentNullException.ThrowIfNull(sound);
        // These start nothing and return 0, which no real voice gets since ids start at 1.
        if (sound.Samples.Length == 0 || gain <= 0f || pitch <= 0f) return 0;
        lock (_lock)
        {
            // Quietness is the current Gain, so a voice still fading in counts as quiet; with only
            // looping voices playing, the new one is refused.
            if (_voices.Count >= MaxVoices)
            {
                // The quietest non-looping voice gives way, so ambience never stops.
                Voice? victim = _voices.Where(v => !v.Loop).MinBy(v => v.Gain);
                if (victim == null) return 0;
                _voices.Remove(victim);
            }
            // A fade-in starts at silence and climbs gain / (fadeIn × 48000) per frame, so gain 1
            // over 0.5 s climbs 1/24000 per frame. Step is the pitch ratio: the number of source
            // samples read per output frame.
            var voice = new Voice
            {
                Id = _nextId++, Sound = sound, Step = pitch, Group = group, At = at,
                Loop = loop, Gain = fadeIn > 0f ? 0f : gain, Target = gain,
                FadePerSample = fadeIn > 0f ? gain / (fadeIn * SampleRate) : 0f,
            };
            _voices.Add(voice);
            return voice.Id;
        }
    }

    /// <summary>Moves a voice's gain toward a target over a time -- how swells and crossfades happen.</summary>
    public void Fade(int voice, float gain, float seconds)
    {
        lock (_lock)
        {
            Voice? v = _voices.Find(x => x.Id == voice);
            if (v == null) return;
            v.Target = Math.Max(0f, gain);
            // A zero or negative time jumps to the target on the next frame; otherwise fading 0.8
            // to 0.2 over 1 s moves 0.6/48000 per frame.
            v.FadePerSample = seconds <= 0f ? float.MaxValue
                : MathF.Abs(v.Target - v.Gain) / (seconds * SampleRate);
            // Only a fade to zero ends the voice when it arrives.
            v.StopAtSilence = v.Target == 0f;
        }
    }

    /// <summary>Stops a voice now; unknown ids are ignored.</summary>
    public void Stop(int voice)
    {
        lock (_lock) _voices.RemoveAll(v => v.Id == voice);
    }

    /// <summary>Stops every voice -- scene changes use this so nothing carries over.</summary>
    public void StopAll()
    {
        lock (_lock) _voices.Clear();
    }

    /// <summary>Whether a voice is still sounding.</summary>
    public bool IsPlaying(int voice)
    {
        lock (_lock) return _voices.Exists(v => v.Id == voice);
    }

    /// <summary>
    /// Fills a frame's stereo span with every voice mixed through its bus and place, then limited --
    /// never clipped -- so a full schedule degrades gracefully in quality, not by distorting.
    /// </summary>
    public void Mix(Span<float> stereo)
    {
        stereo.Clear();
        // The span is interleaved left, right; an odd last element stays zero.
        var frames = stereo.Length / 2;
        lock (_lock)
        {
            // Walking backwards lets RemoveAt drop a voice without skipping the next one.
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                Voice voice = _voices[i];
                float bus = _master * _groups[(int)voice.Group];
                (float left, float right) = Spatial(voice.At);
                bool alive = MixVoice(voice, stereo, frames, bus * left, bus * right);
                if (!alive) _voices.RemoveAt(i);
            }
        }
        for (int i = 0; i < stereo.Length; i++) stereo[i] = Limit(stereo[i] * Headroom);
    }

    private (float Left, float Right) Spatial(Vector3? at)
    {
        // Unpositioned voices sit centred at equal power, about 0.707 per side.
        if (at is not Vector3 source) return (MathF.Cos(MathF.PI / 4f), MathF.Sin(MathF.PI / 4f));
        Vector3 toward = source - _listener;
        float distance = toward.Length();
        // Falloff runs from 0 at 2 m to 1 at 36 m and is squared into gain: 19 m gives falloff 0.5
        // and gain 0.25.
        float falloff = Math.Clamp((distance - NearMetres) / (FarMetres - NearMetres), 0f, 1f);
        float gain = (1f - falloff) * (1f - falloff);
        // This is the projection onto the ear axis, capped at ±0.8 so no source is wholly in one
        // ear; height adds to distance but not to pan.
        float angle = distance < 0.01f ? 0f
            : Math.Clamp(Vector3.Dot(toward / distance, _right), -1f, 1f) * 0.8f;
        // A source due right gives pan 0.45π, so left is about 0.16 and right about 0.99.
        float pan = (angle + 1f) * MathF.PI / 4f;
        return (MathF.Cos(pan) * gain, MathF.Sin(pan) * gain);
    }

    private static bool MixVoice(Voice voice, Span<float> stereo, int frames, float left, float right)
    {
        float[] samples = voice.Sound.Samples;
        int count = samples.Length;
        for (int i = 0; i < frames; i++)
        {
            if (voice.Gain != voice.Target)
            {
                voice.Gain = voice.Gain < voice.Target
                    ? MathF.Min(voice.Target, voice.Gain + voice.FadePerSample)
                    : MathF.Max(voice.Target, voice.Gain - voice.FadePerSample);
                if (voice.Gain <= 0f && voice.StopAtSilence) return false;
            }
            int at = (int)voice.Position;
            if (at >= count)
            {
                if (!voice.Loop) return false;
                // Wrapping by the length keeps the fractional position, so the step stays even
                // across the seam, however many lengths one step spans.
                voice.Position %= count;
                at = (int)voice.Position;
            }
            // Linear interpolation -- what pitch shifting needs not to sound grainy.
            float frac = (float)(voice.Position - at);
            // Past the last sample, the neighbour is the first sample when looping and silence
            // otherwise.
            float next = at + 1 < count ? samples[at + 1] : voice.Loop ? samples[0] : 0f;
            float sample = (samples[at] + (next - samples[at]) * frac) * voice.Gain;
            stereo[2 * i] += sample * left;
            stereo[2 * i + 1] += sample * right;
            voice.Position += voice.Step;
        }
        return true;
    }

    /// <summary>Tame the peaks politely instead of clipping -- a loud schedule then sounds loud, not broken.</summary>
    private static float Limit(float x)
    {
        float magnitude = MathF.Abs(x);
        if (magnitude <= 0.8f) return x;
        // The excess over 0.8, in units of 0.2, is squeezed by over/(1+over), so the output
        // approaches 1 without reaching it: 1.0 gives 0.9 and 1.4 gives 0.95.
        float over = (magnitude - 0.8f) / 0.2f;
        return MathF.CopySign(0.8f + 0.2f * over / (1f + over), x);
    }

    /// <summary>
    /// Per-voice playback state, changed only under the mixer's lock.
    /// </summary>
    private sealed class Voice
    {
        public int Id;
        public Sound Sound = null!;
        public double Position;
        public double Step = 1.0;
        public float Gain;
        public float Target;
        public float FadePerSample;
        public bool StopAtSilence;
        public bool Loop;
        public AudioGroup Group;
        public Vector3? At;
    }
}
