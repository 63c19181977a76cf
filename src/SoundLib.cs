/*
 * Synthesizes a fixed catalogue of music loops, ambience beds and short effects, and caches each
 * one as a WAV file the first time it is requested. PathOf checks the id against the three
 * catalogues. Under one lock it then either returns the cached file or calls Make, normalizes the
 * samples by category and writes them. Make seeds a deterministic generator from a hash of the id
 * and builds the sound from shared blocks: oscillators, filters, noise bursts, Add for mixing at a
 * time offset, Reverb and Loop. All sample counts and frequencies assume the fixed rate in Sr.
 */
using System.Text;

namespace SelnoLor;

internal static class SoundLib {
    internal static readonly string[] Music = ["calm", "hopeful", "mystery", "lullaby", "suspense", "oud"];
    internal static readonly string[] Ambience = ["rain", "storm", "wind", "ocean", "fire", "night", "river", "birds"];
    internal static readonly string[] Effects = ["knock", "thunder", "bell", "magic", "whoosh", "heartbeat", "clock", "page", "steps", "gong", "sting"];
    /// <summary>
    /// Sample rate shared by N, Coef, Hz, BP.Set and the WAV writer.
    /// </summary>
    const double Sr = 44100;

    /// <summary>
    /// Anything not in Music or Ambience counts as an effect, so the id must already be validated,
    /// as PathOf does.
    /// </summary>
    static string Kind(string id) => Music.Contains(id) ? "music" : (Ambience.Contains(id) ? "ambience" : "effect");
    /// <summary>
    /// Serializes generation so two callers asking for the same id cannot both synthesize and write
    /// the same file.
    /// </summary>
    static readonly object Lock = new();
    static string Dir { get { var d = Path.Combine(Store.Support, "sounds"); Directory.CreateDirectory(d); return d; } }

    /// <summary>
    /// Returns null for unknown ids, empty synthesis or a failed write. A file already on disk is
    /// returned as is, so changes to Make only take effect once the cached file is gone or the name
    /// prefix changes.
    /// </summary>
    internal static string? PathOf(string id) {
        if (!Music.Concat(Ambience).Concat(Effects).Contains(id)) return null;
        lock (Lock) {
            var path = Path.Combine(Dir, "v1-" + id + ".wav");
            if (File.Exists(path)) return path;
            var x = Make(id);
            if (x.Length == 0) return null;
            if (Kind(id) == "effect") {
                // Effects are peak-normalized to 0.7: a peak of 2.8 gives gain 0.25. Silent output
                // is left alone, which avoids dividing by zero.
                float peak = 0; foreach (var v in x) peak = Math.Max(peak, Math.Abs(v));
                if (peak > 0) { var g = 0.7f / peak; for (int i = 0; i < x.Length; i++) x[i] *= g; }
            } else {
                // Loops are matched by measured loudness instead, with target minus measurement as
                // the gain: a music reading of -14 gives -6. Readings at or below -69 skip the
                // gain, but the limiter still runs.
                var lUfs = DSP.Loudness(x, Sr);
                if (lUfs > -69) DSP.Gain(x, (Kind(id) == "music" ? -20 : -22) - lUfs);
                DSP.Limit(x, Sr, -2);
            }
            // Any write exception becomes null rather than reaching the caller.
            try { AudioIO.WriteWav(x, Sr, path, 16); return path; } catch { return null; }
        }
    }

    // ---- blocks ----
    struct LP { public float Y; public float Run(float x, float c) { Y += c * (x - Y); return Y; } }
    /// <summary>
    /// Band-pass biquad whose b1 is zero and therefore left out of Run. Set can be called between
    /// samples without clearing x1/x2/y1/y2, which wind and whoosh use to sweep the centre.
    /// </summary>
    struct BP { // RBJ
        float b0, b2, a1, a2, x1, x2, y1, y2;
        public void Set(double f, double q) { double w = 2 * Math.PI * f / Sr, a = Math.Sin(w) / (2 * q), a0 = 1 + a;
            b0 = (float)(a / a0); b2 = (float)(-a / a0); a1 = (float)(-2 * Math.Cos(w) / a0); a2 = (float)((1 - a) / a0); }
        public float Run(float x) { float o = b0 * x + b2 * x2 - a1 * y1 - a2 * y2; x2 = x1; x1 = x; y2 = y1; y1 = o; return o; }
    }
    /// <summary>
    /// Coefficient for LP, whose Run moves Y a fraction c toward the input. For example, Coef(1000)
    /// = 1 - exp(-2π·1000/44100) ≈ 0.133. Subtracting an LP's output from its input keeps the part
    /// above its cutoff, as NoiseBurst and the ambience code do.
    /// </summary>
    static float Coef(double hz) => (float)(1 - Math.Exp(-2 * Math.PI * hz / Sr));
    /// <summary>
    /// Truncates: N(1) = 44100, N(0.03) = 1323.
    /// </summary>
    static int N(double secs) => (int)(secs * Sr);
    /// <summary>
    /// MIDI note to Hz: 69 gives 440, 81 gives 880, 57 gives 220.
    /// </summary>
    static double Hz(double midi) => 440 * Math.Pow(2, (midi - 69) / 12);
    /// <summary>
    /// Mixes src into x from time at, growing x when src runs past its end. x is passed by ref
    /// because Array.Resize replaces the array, which lets callers start from an empty array.
    /// </summary>
    static void Add(ref float[] x, float[] src, double at, float gain = 1) {
        int start = N(at); if (start + src.Length > x.Length) Array.Resize(ref x, start + src.Length);
        for (int i = 0; i < src.Length; i++) x[start + i] += src[i] * gain;
    }
    /// <summary>
    /// Appends silence because Reverb returns exactly as many samples as it receives, so a tail
    /// needs room to decay.
    /// </summary>
    static float[] Pad0(float[] x, double secs) { var o = new float[x.Length + N(secs)]; Array.Copy(x, o, x.Length); return o; }
    /// <summary>
    /// Four damped feedback combs (gain 0.84) run in parallel into late, which then passes through
    /// two series allpass stages. size scales only the comb lengths, so 1557 at size 1.3 becomes
    /// 2024 samples. The result is a dry/wet crossfade.
    /// </summary>
    internal static float[] Reverb(float[] x, float mix, double size = 1) { // 4 combs + 2 allpass
        int[] combs = [1557, 1617, 1491, 1422]; var late = new float[x.Length];
        foreach (int d in combs) { int L = Math.Max(1, (int)(d * size)); var buf = new float[L]; int ix = 0; float lp = 0;
            for (int i = 0; i < x.Length; i++) { float o = buf[ix]; lp = o * 0.8f + lp * 0.2f; buf[ix] = x[i] + lp * 0.84f; late[i] += o * 0.25f;
                if (++ix == L) ix = 0; } }
        foreach (int d in new[] { 225, 556 }) { var buf = new float[d]; int ix = 0;
            for (int i = 0; i < late.Length; i++) { float o = buf[ix], inv = -late[i] + o; buf[ix] = late[i] + o * 0.5f; late[i] = inv;
                if (++ix == d) ix = 0; } }
        var y = new float[x.Length]; for (int i = 0; i < x.Length; i++) y[i] = x[i] * (1 - mix) + late[i] * mix;
        return y;
    }
    /// <summary>
    /// Cuts the last fade seconds and crossfades them into the start, so y[0] is the first cut
    /// sample and playback wraps from the new end straight into it. A 64 s buffer with fade 3 loses
    /// 132300 samples and lasts 61 s. Input no longer than twice the fade is returned unchanged.
    /// </summary>
    static float[] Loop(float[] x, double fade) { int f = N(fade); if (x.Length <= f * 2) return x;
        var y = x[..^f]; for (int i = 0; i < f; i++) { float t = (float)i / f; y[i] = y[i] * t + x[x.Length - f + i] * (1 - t); } return y; }

    // ---- synth ----
    static float Env(int i, int len, double att, double rel) { int a = N(att), r = N(rel);
        // Linear attack, flat middle, linear release over the last rel seconds. Max(1, …) keeps
        // zero-length stages from dividing by zero.
        if (i < a) return (float)i / Math.Max(1, a); if (i > len - r) return Math.Max(0, (float)(len - i) / Math.Max(1, r)); return 1; }
    /// <summary>
    /// Each note gets three saws detuned by -0.07, 0 and +0.06 semitones, with random start phases,
    /// through two LP stages. rng is passed by ref, so reordering any rng use in Make changes every
    /// later random value of that sound.
    /// </summary>
    static float[] Pad(double[] notes, double secs, double cutoff, ref Rng rng) {  int len = N(secs);
        var o = new float[len];
        foreach (double n in notes) foreach (double det in new[] { -0.07, 0.0, 0.06 }) {
            double f = Hz(n + det), ph = (rng.F() + 1) / 2; var lp = new LP(); var lp2 = new LP(); float c = Coef(cutoff);
            for (int i = 0; i < len; i++) { ph += f / Sr; if (ph >= 1) ph -= 1;
                o[i] += lp2.Run(lp.Run((float)(2 * ph - 1), c), c) * 0.06f * Env(i, len, secs * 0.3, secs * 0.35); } }
        return o;
    }
    /// <summary>
    /// sweep is a linear pitch change in Hz per second (negative falls), and decay is the
    /// exponential time constant. The 40-sample fade-in avoids a click.
    /// </summary>
    static float[] Sine(double f, double secs, double decay, float amp = 1, double sweep = 0) {
        int len = N(secs); double ph = 0; var o = new float[len];
        for (int i = 0; i < len; i++) { double t = i / Sr; ph += (f + sweep * t) / Sr;
            o[i] = (float)(Math.Sin(2 * Math.PI * ph) * Math.Exp(-t / decay)) * amp * Math.Min(1, i / 40f); }
        return o;
    }
    /// <summary>
    /// Partials are (frequency ratio, decay multiplier, gain). The box set is near-harmonic and the
    /// other set inharmonic, and their sum is scaled by 0.3.
    /// </summary>
    static float[] Bell(double f, double secs, double decay, bool box = false) {
        var partials = box ? new[] { (1.0, 1.0, 1f), (2.0, 0.6, 0.35f), (3.0, 0.4, 0.15f), (4.2, 0.25, 0.08f) }
                             : new[] { (1.0, 1.0, 1f), (2.0, 0.7, 0.6f), (2.76, 0.5, 0.45f), (5.4, 0.3, 0.25f), (8.93, 0.2, 0.12f) };
        var o = new float[N(secs)];
        foreach (var (m, dc, g) in partials) { var p = Sine(f * m, secs, decay * dc, g); for (int i = 0; i < o.Length; i++) o[i] += p[i]; }
        for (int i = 0; i < o.Length; i++) o[i] *= 0.3f; return o;
    }
    /// <summary>
    /// Karplus-Strong: a noise-filled delay of Sr/f samples (200 at 220 Hz) is read in a circle.
    /// Each sample is replaced by a blend with its neighbour, times 0.996, so the tone decays and
    /// darkens. bright 0 gives blend 0.5 and bright 1 gives 0.05, which keeps more highs.
    /// </summary>
    static float[] Pluck(double f, double secs, float bright, ref Rng rng) {
        int n = Math.Max(2, (int)(Sr / f)); var delay = new float[n];
        for (int i = 0; i < n; i++) delay[i] = rng.F();
        var o = new float[N(secs)]; int p = 0; float damp = 0.996f;
        float blend = 0.5f - 0.45f * bright;
        for (int i = 0; i < o.Length; i++) { float s = delay[p], nx = delay[(p + 1) % n];
            delay[p] = (s * (1 - blend) + nx * blend) * damp; o[i] = s * 0.5f; p = (p + 1) % n; }
        return o;
    }
    /// <summary>
    /// Low-passing at highHz and then removing the part below lowHz leaves roughly that band, which
    /// decays exponentially.
    /// </summary>
    static float[] NoiseBurst(double secs, double decay, double lowHz, double highHz, ref Rng rng) {
        var hp = new LP(); var lp = new LP(); float c1 = Coef(highHz), c0 = Coef(lowHz);
        var o = new float[N(secs)];
        for (int i = 0; i < o.Length; i++) { double t = i / Sr; float b = hp.Run(rng.F(), c1); o[i] = (b - lp.Run(b, c0)) * (float)Math.Exp(-t / decay); }
        return o;
    }

    /// <summary>
    /// Linear congruential generator whose top 53 bits, modulo 2,000,000, map to [-1, 1) in steps
    /// of 1e-6. Exactly -1 can occur, so Math.Abs(F()) can reach 1.
    /// </summary>
    struct Rng { public ulong S; public float F() { S = S * 6364136223846793005UL + 1442695040888963407UL; return (long)(S >> 11) % 2_000_000L / 1_000_000f - 1f; } }

    static float[] Make(string id) {
        // FNV-1a hash of the UTF-8 id, so each id always renders the same audio.
        ulong h = 1469598103934665603; foreach (byte b in Encoding.UTF8.GetBytes(id)) { h ^= b; h *= 1099511628211UL; }
        var rng = new Rng { S = h };
        switch (id) {
            // Sixteen bars cycle four chords at 4 s per bar (5 s for mystery). Each bar's pad of
            // the upper three notes lasts 1.6 bars so pads overlap, plus a sine an octave below
            // the first note.
            case "calm": case "hopeful": case "mystery": {
                double[][] chords = id == "mystery" ? [[50, 57, 62, 65], [46, 53, 58, 62], [43, 55, 58, 62], [45, 52, 57, 61]]
                                  : id == "hopeful" ? [[48, 55, 64, 67], [43, 55, 62, 67], [45, 52, 60, 64], [41, 53, 60, 65]]
                                  : [[48, 55, 59, 64], [45, 52, 60, 64], [41, 53, 57, 64], [43, 55, 59, 62]];
                double bar = id == "mystery" ? 5 : 4; var c = new float[0];
                for (int b = 0; b < 16; b++) {
                    var ch = chords[b % 4];
                    Add(ref c, Pad(ch[1..], bar * 1.6, id == "mystery" ? 700 : 1300, ref rng), b * bar, 1.0f);
                    Add(ref c, Sine(Hz(ch[0] - 12), bar * 1.4, bar * 1.0, 0.18f), b * bar, 1.0f);
                    // Eight plucks per bar an octave up, picking chord notes by the index pattern.
                    if (id == "hopeful") for (int k = 0; k < 8; k++) Add(ref c, Pluck(Hz(ch[new[] { 1, 2, 3, 2, 1, 3, 2, 3 }[k]] + 12), 1.2, 0.3f, ref rng), b * bar + k * bar / 8.0, 0.25f);
                    if (id == "mystery" && b % 2 == 0) Add(ref c, Bell(Hz(ch[3] + 12), 4, 2.5), b * bar + bar * 0.5, 0.25f);
                }
                return Loop(Reverb(c, 0.35f, 1.3), bar);
            }
            case "lullaby": {
                // The phrase sums to 32 beats and plays twice at 0.55 s per beat, so t ends at
                // 35.2 s.
                var phrase = new (double n, double b)[] { (72, 1), (76, 1), (79, 2), (77, 1), (76, 1), (74, 2), (72, 1), (74, 1),
                    (76, 1), (72, 1), (71, 2), (67, 2), (72, 1), (76, 1), (79, 2), (81, 1), (79, 1), (77, 2), (76, 1), (74, 1), (72, 2), (72, 4) };
                double beat = 0.55, t = 0; var c = new float[0];
                for (int rep = 0; rep < 2; rep++) foreach (var (n, b) in phrase) { Add(ref c, Bell(Hz(n), 2.5, 1.2, true), t, 0.8f); t += b * beat; }
                var ch = new[] { new[] { 60, 64, 67 }, new[] { 65, 69, 72 }, new[] { 67, 71, 74 }, new[] { 60, 64, 67 } };
                // A pad every 8 beats (4.4 s) lasting 1.4 times that gives eight pads over 35.2 s.
                // k is a double cast to int for the index.
                for (double bar = 0, k = 0; bar < t; bar += beat * 8, k++) Add(ref c, Pad(Array.ConvertAll(ch[(int)k % 4], x => (double)x), beat * 8 * 1.4, 900, ref rng), bar, 0.7f);
                return Loop(Reverb(c, 0.3f, 1.0), 2);
            }
            // A saw at MIDI 26 (about 36.7 Hz) low-passed at 160 Hz, paired thumps every 1.6 s,
            // and a semitone pad every 10 s from 3 s.
            case "suspense": { int n = N(64); var c = new float[n]; var lp = new LP(); double ph = 0;
                for (int i = 0; i < n; i++) { ph += Hz(26) / Sr; if (ph > 1) ph -= 1; c[i] = lp.Run((float)(2 * ph - 1), Coef(160)) * 0.25f; }
                for (double t = 0; t < 63; t += 1.6) { Add(ref c, Sine(48, 0.5, 0.12, 0.7f), t); Add(ref c, Sine(44, 0.5, 0.12, 0.5f), t + 0.28); }
                for (int k = 0; k < 6; k++) Add(ref c, Pad([77, 78], 8, 2500, ref rng), k * 10 + 3, 0.25f);
                return Loop(Reverb(c, 0.3f, 1.0), 3);
            }
            case "oud": {
                // -1 maps to MIDI 60 and other degrees sound an octave below scale. Six passes of
                // 24 notes at 0.42 s total 60.48 s.
                double[] scale = [62, 63, 66, 67, 69, 70, 72, 74]; int[] mel = [0, 1, 2, 3, 2, 1, 0, -1, 0, 2, 3, 4, 5, 4, 3, 2, 3, 2, 1, 0, 1, 2, 1, 0];
                double step = 0.42; var c = new float[0];
                for (int r = 0; r < 6; r++) for (int k = 0; k < mel.Length; k++) { int deg = mel[k];
                    double m = deg < 0 ? 60 : scale[deg] - 12;
                    Add(ref c, Pluck(Hz(m), 1.6, 0.7f, ref rng), (r * mel.Length + k) * step, 0.55f); }
                double total = 6 * mel.Length * step;
                Add(ref c, Pad([50, 57], total + 2, 500, ref rng), 0, 0.8f);
                // Each 1.68 s cycle has hits at 0, 0.21, 0.63, 0.84 and 1.26 s. The kicks are
                // falling 70 Hz sines and the rest are noise bursts.
                for (double t = 0; t < total; t += 4 * step) foreach (var (off, kick) in new[] { (0, true), (1, false), (3, false), (4, true), (6, false) })
                { if (kick) Add(ref c, Sine(70, 0.6, 0.15, 0.8f, -40), t + off * step / 2); else Add(ref c, NoiseBurst(0.15, 0.03, 1500, 7000, ref rng), t + off * step / 2, 0.5f); }
                return Loop(Reverb(c, 0.28f, 1.0), 2);
            }
            // Noise low-passed at 5000 Hz, minus its part below 350 Hz, with its level swayed by
            // noise smoothed at 0.3 Hz. Droplets follow every 4 to 34 ms.
            case "rain": case "storm": { int n = N(64); var c = new float[n]; var hp = new LP(); var lp = new LP(); var lp2 = new LP();
                for (int i = 0; i < n; i++) { float v = hp.Run(rng.F(), Coef(5000)), body = v - lp.Run(v, Coef(350));
                    float mod = 0.75f + 0.25f * lp2.Run(rng.F(), Coef(0.3)) * 8; c[i] = body * 0.5f * mod; }
                for (double t = 0; t < 63.9; ) { Add(ref c, NoiseBurst(0.03, 0.006, 1500, 6000, ref rng), t, 0.25f + 0.25f * Math.Abs(rng.F())); t += 0.004 + 0.03 * Math.Abs(rng.F()); }
                // Four 7 s rumbles at 25 to 140 Hz, ramped in over 0.6 s, starting 15 s apart plus
                // up to 5 s of jitter.
                if (id == "storm") for (int roll = 0; roll < 4; roll++) { var th = NoiseBurst(7, 2.2, 25, 140, ref rng); for (int i = 0; i < th.Length; i++) th[i] *= Math.Min(1, (float)i / N(0.6)) * 3; Add(ref c, th, 4 + roll * 15 + Math.Abs(rng.F()) * 5, 1.2f); }
                return Loop(c, 3); }
            case "wind": { int n = N(64); var c = new float[n]; var bp = new BP(); var lp = new LP(); var lp2 = new LP();
                // The centre comes from lp.Y before this sample's lp.Run, floored at 120 Hz, and
                // is retuned every 64 samples. Gust is 0.4 plus the positive part of noise
                // smoothed at 0.15 Hz.
                for (int i = 0; i < n; i++) { if (i % 64 == 0) { double fc = 350 + 300 * (lp.Y * 20); bp.Set(Math.Max(120, fc), 1.2); }
                    float gust = 0.4f + Math.Max(0, lp2.Run(rng.F(), Coef(0.15)) * 25); lp.Run(rng.F(), Coef(0.08)); c[i] = bp.Run(rng.F()) * gust; }
                return Loop(c, 4); }
            case "ocean": { int n = N(64); var c = new float[n]; var hp = new LP(); var lp = new LP(); var lp2 = new LP();
                // Over each 8 s cycle the gate rises quadratically, then decays: phase 0.2 gives
                // 0.25, 0.4 gives 1, and 1.0 gives about 0.027. It opens the hiss cutoff from 600
                // toward 3100 Hz and raises its level.
                for (int i = 0; i < n; i++) { double sec = (i / Sr) % 8, phase = sec / 8;
                    float gate = (float)(phase < 0.4 ? Math.Pow(phase / 0.4, 2) : Math.Exp(-(phase - 0.4) * 6));
                    float hiss = hp.Run(rng.F(), Coef(600 + 2500 * gate)); float rumble = lp.Run(rng.F(), Coef(90)) * 4f;
                    c[i] = (hiss - lp2.Run(hiss, Coef(60))) * (0.15f + 0.85f * gate) + rumble * 0.3f; }
                return Loop(c, 4); }
            case "fire": { int n = N(64); var c = new float[n]; var lp = new LP();
                for (int i = 0; i < n; i++) c[i] = lp.Run(rng.F(), Coef(250)) * 1.6f;
                // Clusters of one to five tiny bursts 12 ms apart every 50 to 400 ms. cnt is drawn
                // once per cluster.
                for (double t = 0; t < 63.9; t += 0.05 + 0.35 * Math.Abs(rng.F())) for (int k = 0, cnt = (int)(1 + Math.Abs(rng.F()) * 4); k < cnt; k++)
                    Add(ref c, NoiseBurst(0.02, 0.002 + 0.004 * Math.Abs(rng.F()), 800, 9000, ref rng), t + k * 0.012, 0.3f + 0.7f * Math.Abs(rng.F()));
                return Loop(c, 3); }
            case "night": { int n = N(64); var c = new float[n]; var lp = new LP();
                for (int i = 0; i < n; i++) c[i] = lp.Run(rng.F(), Coef(400)) * 0.25f;
                // Four voices that get higher and quieter with k (a goes from 0.33 to about 0.14).
                // Each chirp is three 22 ms blips, repeating every interval with ±10% jitter.
                for (int k = 0; k < 4; k++) { double fc = 4200 + k * 350, interval = 0.55 + k * 0.13, t = Math.Abs(rng.F()); float a = 0.25f / (k + 1) + 0.08f;
                    while (t < 63.5) { for (int r = 0; r < 3; r++) Add(ref c, Sine(fc, 0.022, 0.02, a), t + r * 0.032); t += interval * (0.9 + 0.2 * Math.Abs(rng.F())); } }
                return Loop(c, 3); }
            case "river": { int n = N(64); var c = new float[n]; var bp = new BP[3]; double[] fc = [500, 1200, 2600];
                for (int i = 0; i < 3; i++) bp[i].Set(fc[i], 0.8); var gs = new LP[3];
                // bp[k] and gs[k] run in place as array elements; copying one to a local would
                // drop its filter state.
                for (int i = 0; i < n; i++) { float o = 0; for (int k = 0; k < 3; k++) o += bp[k].Run(rng.F()) * (0.5f + gs[k].Run(rng.F(), Coef(1.5 + k)) * 12); c[i] = o * 0.4f; }
                // Short sines sweeping up at 4000 Hz/s, starting between 300 and 800 Hz.
                for (double t = 0; t < 63.8; t += 0.05 + 0.25 * Math.Abs(rng.F())) Add(ref c, Sine(300f + 500f * Math.Abs(rng.F()), 0.06, 0.03, 0.15f, 4000), t);
                return Loop(c, 3); }
            case "birds": { int n = N(64); var c = new float[n]; var lp = new LP();
                for (int i = 0; i < n; i++) c[i] = lp.Run(rng.F(), Coef(500)) * 0.3f;
                // Calls come every 0.8 to 3.3 s, each with 2 + floor(5·|F|) notes 120 Hz apart,
                // all sweeping up 9000 Hz/s or down 7000 Hz/s.
                for (double t = 0.5; t < 62; t += 0.8 + 2.5 * Math.Abs(rng.F())) { double f0 = 2200f + 2500f * Math.Abs(rng.F()); int nn = 2 + (int)(Math.Abs(rng.F()) * 5); double sw = rng.F() > 0 ? 9000 : -7000;
                    for (int k = 0; k < nn; k++) Add(ref c, Sine(f0 + k * 120, 0.09, 0.05, 0.25f, sw), t + k * 0.11); }
                return Loop(Reverb(c, 0.25f, 1.5), 3); }
            case "knock": { double[] at = [0.1, 1]; var ks = new float[0];
                // Two groups of three knocks, 0.17 s apart, each a falling 150 Hz thump plus band
                // noise.
                foreach (double a in at) for (int k = 0; k < 3; k++) { double t = a + k * 0.17;
                    Add(ref ks, Sine(150, 0.15, 0.035, 0.9f, -200), t); Add(ref ks, NoiseBurst(0.08, 0.012, 200, 2500, ref rng), t, 0.8f); } return Reverb(Pad0(ks, 0.5), 0.15f, 0.6); }
            case "thunder": { var c = NoiseBurst(0.4, 0.08, 400, 8000, ref rng).Select(v => v * 1.2f).ToArray(); var rumble = NoiseBurst(6, 1.8, 25, 180, ref rng);
                // The rumble ramps in over 0.25 s, is tripled and starts at 50 ms; Add extends c
                // to fit it.
                for (int i = 0; i < rumble.Length; i++) rumble[i] *= 3 * Math.Min(1, (float)i / N(0.25));
                Add(ref c, rumble, 0.05);
                return Reverb(c, 0.3f, 1.6); }
            case "bell": return Reverb(Pad0(Bell(Hz(81), 4, 2.2, false), 0.5), 0.3f, 1.0);
            case "magic": { var scale = new double[] { 72, 76, 79, 84, 88, 91, 96, 100 }; var c = new float[0];
                for (int k = 0; k < scale.Length; k++) Add(ref c, Bell(Hz(scale[k]), 1.8, 0.7), k * 0.07, 0.8f); return Reverb(Pad0(c, 1), 0.45f, 1.4); }
            // Centre and level follow one half sine over 1.1 s, so the centre goes from 300 to
            // 3100 Hz and back.
            case "whoosh": { int n = N(1.1); var c = new float[n]; var bp = new BP();
                for (int i = 0; i < n; i++) { double pos = (double)i / n;
                    if (i % 32 == 0) bp.Set(300 + 2800 * Math.Sin(Math.PI * pos), 1.4);
                    c[i] = bp.Run(rng.F()) * (float)Math.Sin(Math.PI * pos) * 2.5f; } return c; }
            case "heartbeat": { var c = new float[0];
                for (int k = 0; k < 5; k++) { double t = k * 0.9;
                    // Five beats 0.9 s apart, each made of two falling low sines 0.26 s apart.
                    Add(ref c, Sine(55, 0.3, 0.07, 1, -30), t); Add(ref c, Sine(48, 0.3, 0.07, 0.7f, -20), t + 0.26); } return Pad0(c, 0.4); }
            case "clock": { var c = new float[0];
                // Ticks alternate between a higher and a lower click.
                for (int k = 0; k < 8; k++) { int hi = k % 2 == 0 ? 2500 : 1600;
                    Add(ref c, NoiseBurst(0.03, 0.004, hi, 9000, ref rng), k * 0.5); Add(ref c, Sine(hi == 2500 ? 2100 : 1700, 0.03, 0.008, 0.4f), k * 0.5); } return Reverb(Pad0(c, 0.3), 0.12f, 0.5); }
            case "page": { int n = N(0.6); var c = new float[n]; var bp = new BP(); bp.Set(3500, 0.7); var lp = new LP();
                // Half-sine envelope with flutter from noise smoothed at 25 Hz.
                for (int i = 0; i < n; i++) { float env = (float)i / n; c[i] = bp.Run(rng.F()) * MathF.Sin(env * MathF.PI) * (0.4f + Math.Max(0, lp.Run(rng.F(), Coef(25)) * 30)); } return c; }
            case "steps": { var c = new float[0];
                for (int i = 0; i < 5; i++) { double t = i * 0.55;
                    Add(ref c, Sine(90, 0.2, 0.03, 0.8f, -60), t); Add(ref c, NoiseBurst(0.12, 0.025, 150, 1800, ref rng), t + 0.01, 0.7f); }
                return Reverb(Pad0(c, 0.4), 0.15f, 0.7); }
            case "gong": { var c = new float[N(7)];
                // Each partial of 98 Hz is paired with a copy 0.4% sharp, so they beat (about 0.39
                // Hz at the fundamental). Higher ratios decay faster through 3.2/ratio.
                foreach (var (ratio, a) in new[] { (1.0, 1f), (1.48, 0.6f), (2.03, 0.5f), (2.74, 0.35f), (3.6, 0.2f) })
                {
                    var p = Sine(98 * ratio, 7, 3.2 / ratio, a); var p2 = Sine(98 * ratio * 1.004, 7, 3.2 / ratio, a * 0.7f);
                    for (int i = 0; i < c.Length; i++) c[i] += (p[i] + p2[i]) * 0.3f;
                }
                return Reverb(c, 0.3f, 1.5); }
            case "sting": { var c = new float[0]; var chord = Pad([38, 45, 50, 53, 57], 3, 2200, ref rng);
                // Adds an exponential fall with a 0.9 s time constant on top of the pad's
                // envelope, times four.
                for (int i = 0; i < chord.Length; i++) chord[i] *= (float)Math.Exp(-i / Sr / 0.9) * 4;
                Add(ref c, chord, 0); Add(ref c, Sine(60, 1.5, 0.4, 0.9f, -15), 0); Add(ref c, NoiseBurst(0.5, 0.1, 60, 800, ref rng), 0, 0.8f); return Reverb(c, 0.3f, 1.3); }
        }
        // Reached only for ids without a case, which PathOf turns into null.
        return [];
    }
}
