namespace SelnoLor;

/// <summary>
/// Audio utilities: trimming takes, retiming and tone, loudness measurement, peak limiting and the
/// ducked music bed.
/// </summary>
internal static class DSP
{
    // ---------- trim ----------

    /// <summary>
    /// Trims a take to its content. Leading and trailing audio below -35 dB of the take's own peak is cut,
    /// keeping a short lead-in and the room tail after the last word. With <paramref name="inner"/>, pauses
    /// longer than 400 ms inside the take are shortened and joined with an equal-power crossfade. The ends
    /// get short fades.
    /// </summary>
    public static float[] Tidy(float[] x, double sr, bool inner = true)
    {
        // Analysis runs on 10 ms frames, which is 441 samples at 44.1 kHz. The max keeps a frame
        // from being empty at very low rates.
        int w = Math.Max(1, (int)(sr * 0.010));
        int nf = x.Length / w;
        // A take shorter than nine frames (90 ms) comes back as the same array, not a copy. So
        // does a silent take below.
        if (nf <= 8) return x;
        var rms = new float[nf]; float peak = 0;
        for (int i = 0; i < nf; i++)
        {
            float s = 0; for (int j = i * w; j < (i + 1) * w; j++) s += x[j] * x[j];
            rms[i] = MathF.Sqrt(s / w); peak = Math.Max(peak, rms[i]);
        }
        if (peak <= 1e-4f) return x;
        float floor = peak * 0.0178f;                 // -35 dB from the content's own peak
        int first = Array.FindIndex(rms, v => v >= floor);
        int last = Array.FindLastIndex(rms, v => v >= floor);
        if (first < 0) return x;
        // The room tail is measured against the 90th percentile of the frames that aren't digital silence.
        var sorted = rms.Where(v => v >= peak * 0.001f).OrderBy(v => v).ToArray();
        // The peak frame always passes the 1/1000-of-peak filter, so sorted is never empty. The
        // index truncates: with 101 frames it picks element 90.
        float h = sorted[(int)(0.90 * (sorted.Length - 1))];
        float tail = h * 0.00126f;                    // h minus 58 dB
        // The end starts 4 frames (40 ms) past the last loud frame. It extends while the room tail
        // stays above the threshold, to at most 15 frames (150 ms).
        int e0 = Math.Min(nf, last + 1 + 4);
        while (e0 < nf && e0 < last + 1 + 15 && rms[e0] > tail) e0++;
        float quiet = float.MaxValue; int burst = -1;
        // This scans up to 30 frames after the last word for a late burst. A burst frame is 20 dB
        // over the tail threshold and 12 dB over the quietest frame seen so far in the scan. The
        // last such frame wins.
        for (int i = last + 1; i < Math.Min(nf, last + 31); i++)
        {
            quiet = Math.Min(quiet, rms[i]);
            if (rms[i] > tail * 10 && rms[i] > quiet * 4) burst = i;
        }
        if (burst >= 0)
        {
            // The burst is followed while it stays above the tail, for at most 10 frames, and 2
            // more frames are kept after it.
            int e = burst;
            while (e < nf && e < burst + 10 && rms[e] > tail) e++;
            e0 = Math.Max(e0, Math.Min(nf, e + 2));   // past a late burst after the last word
        }
        int s0 = Math.Max(0, first - 4);              // leading edge: 4 frames of lead-in, more while the room tail continues
        while (s0 > 0 && s0 > first - 6 && rms[s0 - 1] > tail) s0--;
        // This offset centres each 20 ms crossfade on the 150 ms mark. It equals w whenever
        // sr*0.010 is at least 1.
        int pre = (int)(sr * 0.010);
        var outlist = new List<float>(x.Length);
        int t = s0;
        while (t < e0)
        {
            // Inner pause: a long one keeps 150 ms at each side, joined by a crossfade; a short one passes
            // through untouched.
            if (rms[t] < floor && t > first && t < last)
            {
                // Only pauses strictly between the first and last loud frame qualify, and the scan
                // stops at last, so the edges are never shortened here.
                int r = t; while (r < last && rms[r] < floor) r++;
                // Over 40 frames (400 ms) counts as long. Any long pause comes out at exactly 30
                // frames, (15w - pre) + 2*pre + (15w - pre), which is 300 ms whatever its original
                // length.
                if (inner && r - t > 40)
                {
                    int a = (t + 15) * w - pre, b = (r - 15) * w - pre; int fade = 2 * pre;
                    outlist.AddRange(new ArraySegment<float>(x, t * w, a - t * w));   // head of the pause
                    for (int k = 0; k < fade; k++)                                    // equal-power crossfade
                    {
                        // Cos squared plus sin squared is one, so uncorrelated room noise keeps
                        // its level through the join. A linear fade would dip by 3 dB midway.
                        double ph = (k + 0.5) / fade * Math.PI / 2;
                        outlist.Add((float)(x[a + k] * Math.Cos(ph) + x[b + k] * Math.Sin(ph)));
                    }
                    outlist.AddRange(new ArraySegment<float>(x, b + fade, r * w - (b + fade))); // tail of the pause
                }
                else outlist.AddRange(new ArraySegment<float>(x, t * w, (r - t) * w));
                // r stops on a frame at or above the floor (last is one), so the next pass copies
                // that frame whole.
                t = r;
            }
            else { outlist.AddRange(new ArraySegment<float>(x, t * w, w)); t++; }
        }
        // Samples after the last whole frame are kept only when the kept range reaches the final
        // frame. Otherwise they lie in the cut tail.
        if (e0 == nf && nf * w < x.Length) outlist.AddRange(new ArraySegment<float>(x, nf * w, x.Length - nf * w));
        var o = outlist.ToArray();
        // The end fades are 25 ms out and 10 ms in, each capped at half the output so they cannot
        // overlap. Both are raised-cosine, so the first and last samples land at exactly zero.
        int fadeOut = Math.Min(o.Length / 2, (int)(sr * 0.025)), fadeIn = Math.Min(o.Length / 2, (int)(sr * 0.010));
        for (int i = 0; i < fadeOut; i++) o[o.Length - fadeOut + i] *= (float)(0.5 + 0.5 * Math.Cos(Math.PI * (i + 1) / fadeOut));
        for (int i = 0; i < fadeIn; i++) o[i] *= (float)(0.5 - 0.5 * Math.Cos(Math.PI * i / fadeIn));
        return o;
    }

    // ---------- edit DSP ----------

    /// <summary>
    /// Rate/pitch/tone in one pass. The tone is a warmth low shelf at 180 Hz, a presence peak at 3.5 kHz and
    /// a high shelf at 9 kHz; room adds a reverb tail.
    /// </summary>
    internal static float[] Render(float[] x, double sr, float rate = 1, float pitchCents = 0, Tone tone = default)
    {
        // Below a 0.1% rate change and half a cent, the retime is skipped. If the tone is also
        // flat, the input array itself is returned.
        bool retime = Math.Abs(rate - 1) > 0.001 || Math.Abs(pitchCents) > 0.5;
        if (!retime && tone.IsFlat) return x;
        float[] y = x;
        if (retime)
        {
            // stretch by pitch/rate, then resample back to the original rate so the pitch moves
            double pitch = Math.Pow(2, pitchCents / 1200), factor = pitch / rate;
            // Rate 1 at +1200 cents gives pitch 2 and factor 2. The stretch doubles the length and
            // the resample from 2*sr to sr halves it, so duration holds and pitch doubles. Rate
            // 1.25 at 0 cents is a 0.8 stretch alone.
            y = Stretch(y, sr, factor);
            if (Math.Abs(pitch - 1) > 1e-4) y = AudioIO.Resample(y, sr * pitch, sr);
            if (y.Length > (int)(sr * 0.03)) // short fades at both ends
            { y = (float[])y.Clone(); int edge = (int)(sr * 0.010), rise = (int)(sr * 0.003);
              // The clone above matters because Stretch returns its input unchanged near unity, so
              // y can still be the caller's array. The fades are 10 ms out and 3 ms in.
              for (int i = 0; i < edge; i++) y[y.Length - edge + i] *= (float)(0.5 + 0.5 * Math.Cos(Math.PI * (i + 1) / edge));
              for (int i = 0; i < rise; i++) y[i] *= (float)(0.5 - 0.5 * Math.Cos(Math.PI * i / rise)); }
        }
        if (!tone.IsFlat)
        {
            // Gains in dB are warmth*4 at 180 Hz and clarity*4 on a 1.2-octave peak. The high
            // shelf is clarity*2 less 1.5 per unit of positive warmth, so warmth also darkens the
            // top. Each Run returns a new array.
            y = Biquad.Run(y, Biquad.LowShelf(sr, 180, tone.Warmth * 4));
            y = Biquad.Run(y, Biquad.Peak(sr, 3500, 1.2, tone.Clarity * 4));
            y = Biquad.Run(y, Biquad.HighShelf(sr, 9000, tone.Clarity * 2 - Math.Max(0, tone.Warmth) * 1.5));
            if (tone.Room > 0.01)
            {
                // Appending 0.6 s of zeros gives the reverb tail room, so the output is longer
                // than the input.
                var padded = new float[y.Length + (int)(sr * 0.6)];
                Array.Copy(y, padded, y.Length);
                // The last argument scales with sr/44100: 0.55 at 44.1 kHz, about 0.6 at 48 kHz.
                y = SoundLib.Reverb(padded, tone.Room * 0.28f, 0.55 * sr / 44100);
            }
        }
        return y;
    }

    /// <summary>Rate change by waveform-similarity overlap-add: ~30 ms Hann grains at 50% overlap, each
    /// grain's source offset searched around the nominal position for the best match with the continuation
    /// of the previous grain.</summary>
    internal static float[] Stretch(float[] x, double sr, double factor)
    {
        // The same array is returned for a near-unity factor or for fewer than 64 samples.
        if (Math.Abs(factor - 1) < 1e-4 || x.Length < 64) return x;
        // The grain length is forced even so hop is exactly half. At 44.1 kHz, win is 1322, hop is
        // 661 and search is ±165 samples.
        int win = Math.Max(64, (int)(sr * 0.030) & ~1), hop = win / 2, search = Math.Max(8, win / 8);
        // Output advances hop per grain while input advances hop/factor, so factor 2 reads at half
        // speed and doubles the length.
        double aHop = hop / factor;
        int outLen = (int)(x.Length * factor);
        // The extra win samples let the last grain be added in full. The array is cut back to
        // outLen at the end.
        var o = new float[outLen + win]; var w = new float[win];
        // A periodic Hann window at 50% overlap sums to a constant 1, so overlapping grains keep
        // the level.
        for (int i = 0; i < win; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / win));
        int prevOff = 0;
        for (int f = 0; ; f++)
        {
            int pos = f * hop; if (pos >= outLen) break;
            int off = (int)(f * aHop);
            if (f > 0)
            {
                // tail is where the previous grain's source would naturally continue. The candidate
                // most like it, tried at every 2nd offset and compared on every 4th sample,
                // becomes this grain's offset.
                int tail = prevOff + hop; double best = double.NegativeInfinity; int bestOff = off;
                // Candidates stay at least win samples from the end so that a whole grain can be
                // read.
                int lo = Math.Max(0, off - search), hi = Math.Min(x.Length - win, off + search);
                for (int c = lo; c <= hi; c += 2)
                {
                    double s = 0; // dot product at a stride of 4 over the overlap
                    for (int i = 0; i < hop; i += 4)
                    {
                        int a = tail + i, b = c + i;
                        if (a >= x.Length || b >= x.Length) break;
                        s += x[a] * x[b];
                    }
                    // raw dot product, no level normalization
                    if (s > best) { best = s; bestOff = c; }
                }
                // no search range left near the end: clamp the nominal offset into the input
                if (hi < lo) bestOff = Math.Max(0, Math.Min(off, x.Length - 1));
                off = bestOff;
            }
            // Samples past the input end are skipped, so a grain near the end is shortened.
            for (int i = 0; i < win && pos + i < o.Length; i++) { int si = off + i; if (si >= x.Length) break; o[pos + i] += x[si] * w[i]; }
            prevOff = off;
        }
        Array.Resize(ref o, outLen); return o;
    }

    // ---------- loudness (ITU-R BS.1770 integrated) ----------

    /// <summary>Full 400 ms / 75% overlap gating as the standard specifies, plus the K-weighting prefilter.
    /// Gates: -70 LUFS absolute, then -10 LU relative to the mean of the blocks that passed the absolute
    /// gate. Input shorter than one block is measured ungated.</summary>
    internal static double Loudness(float[] x, double sr)
    {
        // The shelf stage runs first, then the high-pass, both recomputed for the actual sample
        // rate. One channel is measured, with no per-channel weights.
        var y = Biquad.Run(Biquad.Run(x, KShelf(sr)), KHighPass(sr));
        // The blocks are 400 ms long, taken every 100 ms: at 48 kHz that is 19200 and 4800
        // samples.
        int win = (int)(0.400 * sr), step = (int)(0.100 * sr);
        if (y.Length <= win)
        {
            double msq0 = 0; foreach (float v in y) msq0 += v * v;
            msq0 /= Math.Max(1, y.Length);
            // The 1e-12 floor turns digital silence into about -120.7 LUFS instead of minus
            // infinity.
            return -0.691 + 10 * Math.Log10(Math.Max(msq0, 1e-12));
        }
        var blocks = new List<double>();
        for (int off = 0; off + win <= y.Length; off += step)
        {
            double msq = 0;
            for (int i = off; i < off + win; i++) msq += y[i] * y[i];
            blocks.Add(msq / win);
        }
        // The gates compare block loudness, but the averages are always taken over mean-square
        // power, never over dB values.
        var over = blocks.Where(p => -0.691 + 10 * Math.Log10(Math.Max(p, 1e-12)) > -70).ToList();
        // When every block is under -70 LUFS, -70 is the result.
        if (over.Count == 0) return -70;
        double rel = -0.691 + 10 * Math.Log10(over.Average()) - 10;
        var gated = over.Where(p => -0.691 + 10 * Math.Log10(Math.Max(p, 1e-12)) > rel).ToList();
        // If nothing clears the relative gate, rel + 10 is the loudness of the absolute-gated
        // mean.
        return gated.Count == 0 ? rel + 10 : -0.691 + 10 * Math.Log10(gated.Average());
    }

    private static Biquad.Coef KShelf(double sr)
    {
        const double f0 = 1681.974450955533, g = 3.999843853973347, q = 0.7071752369554196;
        // This is a bilinear transform with tan prewarping. DC gain works out to 1 and the gain at
        // Nyquist to vh.
        double k = Math.Tan(Math.PI * f0 / sr), vh = Math.Pow(10, g / 20), vb = Math.Pow(vh, 0.4996667741545416);
        double a0 = 1 + k / q + k * k;
        return new((vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0, (vh - vb * k / q + k * k) / a0,
            2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }
    private static Biquad.Coef KHighPass(double sr)
    {
        const double f0 = 38.13547087602444, q = 0.5003270373238773;
        // The prewarped form is the same. b0+b1+b2 is zero, so DC is fully rejected.
        double k = Math.Tan(Math.PI * f0 / sr);
        double a0 = 1 + k / q + k * k;
        return new(1 / a0, -2 / a0, 1 / a0, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }

    /// <summary>Lookahead peak limiter, in place: the gain each sample needs to stay under the ceiling is
    /// taken as the minimum over a 5 ms lookahead, smoothed by a moving average, applied with instant attack
    /// and an 80 ms release, and backed by a hard clip at the ceiling.</summary>
    internal static void Limit(float[] x, double sr, double ceilingDB)
    {
        // The ceiling is linear here: -1 dB gives 0.891.
        float ceiling = (float)Math.Pow(10, ceilingDB / 20);
        // The lookahead is 5 ms, 220 samples at 44.1 kHz, and at least one sample.
        int lookahead = Math.Max(1, (int)(0.005 * sr));
        // This is the one-pole release: the gap to the target shrinks by 1/e every 80 ms.
        float rel = (float)Math.Exp(-1.0 / (0.08 * sr));
        var want = new float[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            float m = Math.Abs(x[i]);
            // This is the gain that brings the sample exactly to the ceiling, or 1 where it is
            // already under.
            want[i] = m > ceiling ? ceiling / m : 1;
        }
        var ahead = new float[x.Length];
        // The queue stays monotonic, because each new value removes larger ones at the back. Its
        // front is the minimum want over [i, i + lookahead].
        var queue = new LinkedList<(int Index, float Value)>();
        // Starting lookahead samples early fills the queue with the first window, so a peak in
        // the first 5 ms is seen ahead too.
        for (int i = -lookahead; i < x.Length; i++)
        {
            int j = i + lookahead;
            if (j < x.Length)
            {
                while (queue.Count > 0 && queue.Last!.Value.Value >= want[j]) queue.RemoveLast();
                queue.AddLast((j, want[j]));
            }
            while (queue.Count > 0 && queue.First!.Value.Index < i) queue.RemoveFirst();
            if (i < 0) continue;
            // ahead[i] is the smallest gain any sample in the coming window needs, so the gain
            // starts falling before a peak arrives.
            ahead[i] = Math.Min(want[i], queue.Count > 0 ? queue.First!.Value.Value : 1f);
        }
        float gain = 1;
        // The sum is seeded with ones so the gain starts at unity instead of ramping up from zero.
        double sum = lookahead;
        var ring = new float[lookahead];
        Array.Fill(ring, 1f);
        for (int i = 0; i < x.Length; i++)
        {
            sum += (double)ahead[i] - ring[i % lookahead];
            ring[i % lookahead] = ahead[i];
            float s = Math.Min((float)(sum / lookahead), want[i]); // peak-safe before the release curve too
            // Downward moves are instant, and upward moves follow the release curve.
            gain = s < gain ? s : s - (s - gain) * rel;
            x[i] *= gain;
            if (Math.Abs(x[i]) > ceiling) x[i] = x[i] > 0 ? ceiling : -ceiling; // safety ceiling, not the normal path
        }
    }

    /// <summary>
    /// This converts dB to a linear factor and applies it in place: -6 dB multiplies by about
    /// 0.501.
    /// </summary>
    internal static void Gain(float[] x, double db)
    { float f = (float)Math.Pow(10, db / 20); for (int i = 0; i < x.Length; i++) x[i] *= f; }

    /// <summary>Looped bed under the whole narration, ducked while the voice's envelope (30 ms attack,
    /// 450 ms release) shows speech, with fade-in and fade-out at the ends.</summary>
    internal static float[] MixBed(float[] voice, float[] bed, double sr, double volumeDB, double duckDB, double fadeIn, double fadeOut)
    {
        // An empty voice or bed returns the voice array itself, not a copy.
        if (bed.Length == 0 || voice.Length == 0) return voice;
        var o = (float[])voice.Clone();
        float atk = (float)Math.Exp(-1.0 / (0.03 * sr)), rel = (float)Math.Exp(-1.0 / (0.45 * sr));
        // 0.02 is about -34 dBFS on the envelope. Above it the bed is ducked.
        float env = 0, speechFloor = 0.02f;
        // duckDB stacks on volumeDB, so -18 and -12 put the ducked bed at -30 dB.
        float full = (float)Math.Pow(10, volumeDB / 20), ducked = (float)Math.Pow(10, duckDB / 20);
        int fi = (int)(fadeIn * sr), fo = (int)(fadeOut * sr);
        // Starting at full, the bed enters unducked even if speech begins at once.
        float cur = full;
        for (int i = 0; i < o.Length; i++)
        {
            float a = Math.Abs(voice[i]);
            env = a > env ? atk * env + (1 - atk) * a : rel * env + (1 - rel) * a;
            // The glide below closes 0.06% of the gap each sample, a time constant of about 1667
            // samples (38 ms at 44.1 kHz).
            float target = env > speechFloor ? full * ducked : full;
            cur += (target - cur) * 0.0006f;     // gradual glide: the bed breathes under the words
            float f = 1;
            if (fi > 0 && i < fi) f = (float)i / fi;
            // The fades are linear. The fade-out reaches 1/fo at the last sample, not zero, and a
            // zero or negative length skips a fade.
            if (fo > 0 && i > o.Length - fo) f = Math.Min(f, (float)(o.Length - i) / fo);
            // The bed loops by index and stops with the voice, so nothing past the voice's length
            // is mixed.
            o[i] += bed[i % bed.Length] * cur * f;
        }
        return o;
    }
}
