/*
 * Renders one frame of an animated backdrop onto a SkiaSharp canvas. Draw picks a design by id,
 * colours it from a Theme, and animates it from the time t. The level argument is read only by
 * "pulse", and the cover image only by "cover". Local helpers share a single paint, and every
 * scattered layout comes from an Rng with a fixed seed, so the same arguments always produce the
 * same pixels. The shapes treat y = 0 as the bottom edge, and DrawUpright flips images to match.
 */
using SkiaSharp;

namespace SelnoLor;

/// <summary>Video-mode backdrops: 18 seamless animated looping designs.</summary>
internal static class Backdrops
{
    /// <summary>
    /// Ids accepted by Draw. Each one except "minimal" has its own case; "minimal" and any
    /// unmatched id fall through to the default gradient.
    /// </summary>
    internal static readonly string[] Designs =
    {
        "aurora", "starry", "desert", "lanterns", "geometric", "fireplace", "rain", "snow", "bokeh",
        "fireflies", "skyline", "sunset", "waves", "dust", "paper", "pulse", "cover", "minimal",
    };
    /// <summary>
    /// Display order of the themes. Every entry is a key of Themes, so looking up any of these
    /// names succeeds.
    /// </summary>
    internal static readonly string[] ThemeOrder =
    {
        "tangerine", "midnight", "forest", "rose", "ocean", "gold", "plum", "mono",
    };
    /// <summary>
    /// In every theme below, B is darker than A and Ink is white. C and Accent tint highlights such
    /// as aurora bands, halos, lanterns and the sun.
    /// </summary>
    internal sealed record Theme(SKColor A, SKColor B, SKColor C, SKColor Ink, SKColor Accent);
    /// <summary>
    /// Components are written as 0..1 fractions and converted by Rgb, so tangerine's A, Rgb(0.93,
    /// 0.40, 0.09), becomes the bytes (237, 102, 23).
    /// </summary>
    internal static readonly Dictionary<string, Theme> Themes = new()
    {
        ["tangerine"] = new(Rgb(0.93, 0.40, 0.09), Rgb(0.45, 0.10, 0.2), Rgb(1.0, 0.75, 0.35), Rgb(1, 1, 1), Rgb(1, 0.8, 0.45)),
        ["midnight"]  = new(Rgb(0.1, 0.12, 0.32), Rgb(0.02, 0.03, 0.1), Rgb(0.45, 0.55, 1.0), Rgb(1, 1, 1), Rgb(1, 0.82, 0.45)),
        ["forest"]    = new(Rgb(0.08, 0.35, 0.25), Rgb(0.02, 0.1, 0.08), Rgb(0.55, 0.85, 0.55), Rgb(1, 1, 1), Rgb(0.95, 0.9, 0.55)),
        ["rose"]      = new(Rgb(0.75, 0.25, 0.45), Rgb(0.2, 0.05, 0.18), Rgb(1.0, 0.65, 0.75), Rgb(1, 1, 1), Rgb(1, 0.85, 0.65)),
        ["ocean"]     = new(Rgb(0.05, 0.45, 0.6), Rgb(0.01, 0.1, 0.2), Rgb(0.4, 0.85, 0.95), Rgb(1, 1, 1), Rgb(1, 0.85, 0.5)),
        ["gold"]      = new(Rgb(0.62, 0.45, 0.12), Rgb(0.12, 0.08, 0.02), Rgb(1, 0.85, 0.45), Rgb(1, 1, 1), Rgb(1, 0.9, 0.6)),
        ["plum"]      = new(Rgb(0.42, 0.18, 0.55), Rgb(0.08, 0.03, 0.12), Rgb(0.8, 0.55, 0.95), Rgb(1, 1, 1), Rgb(1, 0.78, 0.5)),
        ["mono"]      = new(Rgb(0.3, 0.31, 0.34), Rgb(0.05, 0.05, 0.06), Rgb(0.8, 0.8, 0.82), Rgb(1, 1, 1), Rgb(0.98, 0.62, 0.3)),
    };

    /// <summary>
    /// Clamps each component to 0..1, scales by 255 and rounds, so 1.2 becomes 255, -0.1 becomes 0
    /// and 0.5 becomes 128. Alpha defaults to opaque.
    /// </summary>
    internal static SKColor Rgb(double r, double g, double b, double a = 1) => new(
        (byte)Math.Round(Math.Clamp(r, 0, 1) * 255), (byte)Math.Round(Math.Clamp(g, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(b, 0, 1) * 255), (byte)Math.Round(Math.Clamp(a, 0, 1) * 255));
    /// <summary>
    /// Keeps the RGB channels and replaces only the alpha, clamped and rounded the same way;
    /// With(c, 0.35) gives alpha 89.
    /// </summary>
    internal static SKColor With(SKColor c, double a) => c.WithAlpha((byte)Math.Round(Math.Clamp(a, 0, 1) * 255));
    /// <summary>
    /// Interpolates each channel linearly, where k = 0 gives a and k = 1 gives b. The result is
    /// built from three bytes, so it is opaque whatever the inputs' alpha. For example,
    /// Mix(theme.B, black, 0.6) turns a channel of 115 into 46.
    /// </summary>
    private static SKColor Mix(SKColor a, SKColor b, double k) => new(
        (byte)Math.Round(a.Red + (b.Red - a.Red) * k), (byte)Math.Round(a.Green + (b.Green - a.Green) * k),
        (byte)Math.Round(a.Blue + (b.Blue - a.Blue) * k)); 

    /// <summary>
    /// Paints the whole frame for design id. Speeds in the cases are expressed per unit of t, and
    /// nothing here changes between calls, so all motion comes from t.
    /// </summary>
    internal static void Draw(string id, Theme theme, SKCanvas c, float w, float h, double t, float level, SKImage? cover)
    {
        // b is the longer side. U scales pixel sizes so that a 1080 long side gives U = 1 and a
        // 1920-wide frame gives about 1.78.
        float b = Math.Max(w, h);
        float T = (float)t, U = b / 1080f;
        // One paint serves every helper below. Each helper that installs a shader clears it
        // afterwards, so a following Fill draws solid colour.
        using var p = new SKPaint { IsAntialias = true };

        // Only prepares p; the caller does the drawing. Shader and Style are reset because an
        // earlier step may have left them set.
        void Fill(SKColor col) { p.Shader = null; p.Style = SKPaintStyle.Fill; p.Color = col; }
        // Fills the canvas with a two-stop gradient from (0, h) to (w*angle, 0). The angle is
        // really the horizontal fraction reached at y = 0, so 0.1 is nearly vertical and 0.9 is
        // diagonal.
        void Grad(SKColor c1, SKColor c2, float angle = 0.9f) { using var s = SKShader.CreateLinearGradient(new SKPoint(0, h), new SKPoint(w * angle, 0), new[] { c1, c2}, null, SKShaderTileMode.Clamp); p.Shader = s; p.Style = SKPaintStyle.Fill; c.DrawRect(0, 0, w, h, p); p.Shader = null; }
        // Radial fade from alpha a at the centre to transparent at radius r. A radius of zero or
        // less draws nothing.
        void Glow(float x, float y, float r, SKColor col, double a) { if (r <= 0) return; using var s = SKShader.CreateRadialGradient(new SKPoint(x, y), r, new[] { With(col, a), With(col, 0) }, null, SKShaderTileMode.Clamp); p.Shader = s; p.Style = SKPaintStyle.Fill; c.DrawCircle(x, y, r, p); p.Shader = null; }
        // With Clamp tiling, the end colours continue past the from/to points, so an area larger
        // than the gradient span stays flat beyond them. A null pos spaces the stops evenly.
        void VGrad(SKPoint from, SKPoint to, SKColor[] cols, float[]? pos, SKRect area) { using var s = SKShader.CreateLinearGradient(from, to, cols, pos, SKShaderTileMode.Clamp); p.Shader = s; p.Style = SKPaintStyle.Fill; c.DrawRect(area, p); p.Shader = null; }
        // shared "night" sky gradient; Stars adds the stars
        void Night(double glowK = 0.35)
        {
            // deep is B darkened 60% toward black and sits at y = h. mid blends B toward A by
            // glowK and sits at y = 0, so a larger glowK brightens that edge (0.5 for lanterns,
            // 0.15 for rain).
            var deep = Mix(theme.B, Rgb(0, 0, 0), 0.6);
            var mid = Mix(theme.B, theme.A, glowK);
            VGrad(new SKPoint(0, h), new SKPoint(0, 0), new[] { deep, theme.B, mid }, new[] { 0, 0.55f, 1 }, new SKRect(0, 0, w, h));
        }
        void Stars(int n, ulong seed, float top = 0f)
        {
            // The fixed seed gives identical stars every frame. Next runs exactly five times per
            // star, so changing that count moves every later star.
            var r = new Rng { S = seed };
            for (int i = 0; i < n; i++)
            {
                // top is the fraction of height left empty above y = 0; with top = 0.4, sy falls
                // in 0.4h..h.
                double sx = r.Next() * w, sy = h * (top + r.Next() * (1 - top));
                // The product of two uniforms skews sizes small: the range is 0.8U to 4U, with
                // most stars near the bottom of it.
                double ds = (0.8 + r.Next() * r.Next() * 3.2) * U;
                double ph = r.Next() * 6.28, sp = 0.3 + r.Next() * 1.2;
                // Twinkle brightness stays between 0.35 and 1, and each star has its own phase and
                // speed.
                double tw = 0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(T * sp + ph));
                Fill(With(Rgb(1, 0.98, 0.92), tw * 0.95));
                c.DrawOval((float)sx, (float)sy, (float)ds, (float)ds, p);
                // Only stars larger than 2.4U, where the uniform product exceeds 0.5, get a halo
                // five times their size.
                if (ds > 2.4 * U) Glow((float)sx, (float)sy, (float)(ds * 5), Rgb(1, 0.95, 0.85), 0.18 * tw);
            }
        }

        switch (id)
        {
            // Three translucent bands, each a wavy ribbon used as a clip and filled with a fading
            // gradient.
            case "aurora":
                Night(0.25);
                Stars(160, 5, 0);
                for (int i = 0; i < 3; i++)
                {
                    float fi = i;
                    float baseY = h * (0.42f + 0.1f * fi), amp = h * (0.28f + 0.06f * fi);
                    var pts = new List<SKPoint>();
                    // The edge is sampled every 16 px from 20 px before the left edge to 20 px
                    // past the right, so it reaches beyond the canvas.
                    for (float x = -20; x <= w + 20; x += 16)
                    {
                        // A broad wave (5.2 rad across the width) plus a finer ripple (13 rad)
                        // moving the other way. fi gives each band its own speed and phase.
                        float y = baseY + h * 0.07f * MathF.Sin(x / w * 5.2f + T * (0.18f + 0.05f * fi) + fi * 2.1f)
                                        + h * 0.025f * MathF.Sin(x / w * 13 - T * 0.4f + fi);
                        pts.Add(new SKPoint(x, y));
                    }
                    using var path = new SKPath();
                    path.MoveTo(pts[0]);
                    foreach (var q in pts) path.LineTo(q);
                    // Walking back over the same points, offset by amp times 0.6..1.0, closes the
                    // ribbon, so its thickness breathes between 60% and 100% of amp.
                    for (int k = pts.Count - 1; k >= 0; k--) path.LineTo(pts[k].X, pts[k].Y + amp * (0.8f + 0.2f * MathF.Sin(pts[k].X / w * 3f + T * 0.3f)));
                    path.Close();
                    // The middle band is pure C; the outer two are mixed halfway toward Accent.
                    var col = i == 1 ? theme.C : Mix(theme.C, theme.Accent, 0.5);
                    c.Save();
                    // The gradient fills the whole canvas but shows only inside the ribbon.
                    // Restore drops the clip before the next band.
                    c.ClipPath(path, SKClipOperation.Intersect, true);
                    // Alpha falls from 0.55 - 0.1*fi just before baseY to 0 at baseY + amp, so
                    // each band fades toward its far edge.
                    VGrad(new SKPoint(0, baseY - h * 0.1f), new SKPoint(0, baseY + amp), new[] { With(col, 0.55 - 0.1 * fi), With(col, 0.18), With(col, 0) }, new[] { 0, 0.35f, 1f }, new SKRect(0, 0, w, h));
                    c.Restore();
                }
                break;
            case "starry":
                Night(0.3);
                Stars(320, 7, 0);
                Glow(w * 0.72f, h * 0.7f, b * 0.4f, theme.C, 0.12);
                // cyc runs from 0 to 11.25 over each 9-unit cycle, and the meteor shows only while
                // cyc < 1, which is the first 0.8 of the cycle. At T = 9.4, cyc = 0.5: the head is
                // halfway along the span with alpha 0.4.
                float cyc = (T % 9f) / 0.8f;
                if (cyc < 1)
                {
                    var start = new SKPoint(w * 0.25f, h * 0.85f);
                    float span = b * 0.25f;
                    var end = new SKPoint(start.X + span * cyc, start.Y - span * 0.4f * cyc);
                    // The tail stays 35% of the span behind the head. The gradient runs from
                    // transparent at the tail to the head.
                    var tail = new SKPoint(end.X - span * 0.35f, end.Y + span * 0.14f);
                    using var shader = SKShader.CreateLinearGradient(tail, end,
                        new[] { With(Rgb(1, 1, 1), 0), With(Rgb(1, 1, 1), 0.8 * (1 - cyc)) }, null, SKShaderTileMode.Clamp);
                    using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f * U, StrokeCap = SKStrokeCap.Round, Shader = shader };
                    c.DrawLine(tail, end, line);
                }
                break;
            case "rain":
                Night(0.15);
                Glow(w * 0.3f, h * 0.9f, b * 0.6f, theme.C, 0.08);
                {
                    // One generator serves both passes, with five Next calls per drop.
                    var rr = new Rng { S = 11 };
                    using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round };
                    // far drops, then faster near drops on top
                    for (int pass = 0; pass < 2; pass++)
                        for (int i = 0; i < (pass == 0 ? 140 : 70); i++)
                        {
                            // ox spans w + 0.2h because each drop shifts left by up to about
                            // 0.12(h + dlen) as it falls. The wider range keeps the right side
                            // filled.
                            double ox = rr.Next() * (w + h * 0.2), sp = (0.7 + rr.Next() * 0.5) * (pass == 0 ? 1.0 : 1.4);
                            double dlen = (pass == 0 ? 18 + rr.Next() * 22 : 34 + rr.Next() * 30) * U;
                            // The modulo wraps over h + 2*dlen, so py falls from h + dlen to just
                            // above -dlen. A drop is fully off-screen before it reappears, and
                            // near drops fall 1.4 times faster.
                            double py = (h - (rr.Next() * h + T * 900 * sp * U) % (h + dlen * 2)) + dlen;
                            line.Color = With(Rgb(0.85, 0.9, 1), (pass == 0 ? 0.18 : 0.32) + 0.12 * rr.Next());
                            line.StrokeWidth = (pass == 0 ? 1.2f : 2f) * U;
                            // The x offset grows with the distance fallen (h - py), and the streak
                            // leans by the same 0.12 ratio along its own length.
                            c.DrawLine((float)(ox - (h - py) * 0.12), (float)py, (float)(ox - (h - py) * 0.12 - dlen * 0.12), (float)(py - dlen), line);
                        }
                    // A pale mist band rising from y = 0 to 0.3h, drawn over the drops.
                    VGrad(new SKPoint(0, 0), new SKPoint(0, h * 0.3f), new[] { With(Rgb(0.8, 0.85, 0.95), 0.18), With(Rgb(0.8, 0.85, 0.95), 0) }, null, new SKRect(0, 0, w, h * 0.3f));
                }
                break;
            case "bokeh":
                Grad(theme.B, theme.A, 0.9f);
                // Seven Next calls per circle: x, y, radius, drift, colour choice and alpha, in
                // that order.
                var rb = new Rng { S = 23 };
                for (int i = 0; i < 34; i++)
                {
                    double bx = rb.Next() * w, by = rb.Next() * h;
                    double br = (30 + rb.Next() * 110) * U;
                    double drift = 6 + rb.Next() * 16;
                    // Climbs by drift*U per unit and wraps only after the whole disc has cleared
                    // the edge. With br = 50 and h = 1080, py stays in [-50, 1130).
                    double py = (by + T * drift * U) % (h + br * 2) - br;
                    // by doubles as the sway phase, and a coin flip picks C or Accent.
                    Glow((float)(bx + 30 * Math.Sin(T * 0.3 + by)), (float)py, (float)br, rb.Next() > 0.5 ? theme.C : theme.Accent, 0.2 + 0.15 * rb.Next());
                }
                break;
            case "waves":
                Grad(theme.B, theme.A, 0.2f);
                for (int layer = 0; layer < 5; layer++)
                {
                    float lf = layer;
                    // Five bands with baselines from 0.18h to 0.70h; amplitude grows 30% per
                    // layer.
                    float by = h * (0.18f + 0.13f * lf), amp = h * 0.035f * (1 + lf * 0.3f);
                    using var path = new SKPath();
                    // The path runs from (0, 0) along the wave and back along y = 0, so each layer
                    // fills from the bottom edge up to its crest. Higher layers draw over lower
                    // ones with alpha rising from 0.10 to 0.26.
                    path.MoveTo(0, 0);
                    for (float x = 0; x <= w + 8; x += 8)
                        path.LineTo(x, by + amp * MathF.Sin(x / w * 6.28f * (1.2f + lf * 0.2f) + T * (0.5f + lf * 0.15f) + lf));
                    path.LineTo(w, 0);
                    path.Close();
                    Fill(With(layer % 2 == 0 ? theme.C : theme.A, 0.1 + 0.04 * lf));
                    c.DrawPath(path, p);
                }
                break;
            case "paper":
                Fill(Rgb(0.97, 0.94, 0.87)); c.DrawRect(0, 0, w, h, p);
                // A warm highlight drifting slowly from side to side.
                Glow(w * (0.5f + 0.2f * MathF.Sin(T * 0.07f)), h * 0.6f, b * 0.7f, Rgb(1, 0.99, 0.94), 0.6);
                var rp = new Rng { S = 31 };
                // 900 specks, each using three Next calls: alpha, x and y.
                for (int i = 0; i < 900; i++) { Fill(With(Rgb(0.45, 0.35, 0.25), 0.03 + rp.Next() * 0.05)); c.DrawRect((float)(rp.Next() * w), (float)(rp.Next() * h), 1.5f * U, 1.5f * U, p); }
                // Vignette that is clear out to 55% of radius 0.75b, then darkens to alpha 0.16.
                using (var tone = SKShader.CreateRadialGradient(new SKPoint(w / 2, h / 2), b * 0.75f, new[] { With(Rgb(0.4, 0.3, 0.2), 0), With(Rgb(0.4, 0.3, 0.2), 0.16) }, new[] { 0.55f, 1f }, SKShaderTileMode.Clamp)) { p.Shader = tone; p.Style = SKPaintStyle.Fill; c.DrawRect(0, 0, w, h, p); p.Shader = null; }
                // Frame inset 3.5% on every side.
                using (var frame = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3 * U, Color = With(theme.A, 0.55) })
                    c.DrawRect(w * 0.035f, h * 0.035f, w * 0.93f, h * 0.93f, frame);
                break;
            case "fireplace":
                Fill(Mix(theme.B, Rgb(0.06, 0.02, 0.01), 0.7)); c.DrawRect(0, 0, w, h, p);
                // Flicker factor between 0.84 and 1.0, shared by both glows.
                float draft = 0.92f + 0.05f * MathF.Sin(T * 1.7f) + 0.03f * MathF.Sin(T * 2.9f + 1);
                // Both glows are centred on the y = 0 edge, the hearth.
                Glow(w * 0.5f, 0, b * 0.6f * draft, Rgb(1, 0.45, 0.12), 0.32);
                Glow(w * 0.5f, h * 0.06f, b * 0.22f * draft, Rgb(1, 0.75, 0.3), 0.4);
                for (int i = 0; i < 7; i++)
                {
                    float fi = i;
                    // Seven flames span 0.35w..0.65w. Base height is 0.26..0.42h, fixed per index,
                    // times a flicker of 0.76..1.0.
                    float fx = w * (0.35f + 0.05f * fi), fb = h * (0.26f + 0.16f * MathF.Abs(MathF.Sin(fi * 1.7f + 0.6f))) * (0.88f + 0.12f * MathF.Sin(T * (1.3f + fi * 0.2f) + fi));
                    float fw = b * 0.065f, sway = fw * 0.5f * MathF.Sin(T * (1.1f + 0.15f * fi) + fi);
                    using var flame = new SKPath();
                    // The outline runs from the left base to the tip and back to the right base.
                    // The tip sways fully and the shoulders sway by half.
                    flame.MoveTo(fx - fw, 0);
                    flame.QuadTo(fx - fw * 0.9f + sway * 0.5f, fb * 0.55f, fx + sway, fb);
                    flame.QuadTo(fx + fw * 0.9f + sway * 0.5f, fb * 0.55f, fx + fw, 0);
                    flame.Close();
                    c.Save(); c.ClipPath(flame, SKClipOperation.Intersect, true);
                    // Math.Max(1, fb) keeps the painted rect at least 1 tall. Colour goes from
                    // pale yellow at the base to transparent red at the tip.
                    VGrad(new SKPoint(0, 0), new SKPoint(0, fb), new[] { Rgb(1, 0.92, 0.6, 0.95), Rgb(1, 0.6, 0.15, 0.8), Rgb(0.85, 0.22, 0.05, 0) }, new[] { 0, 0.45f, 1f }, new SKRect(0, 0, w, Math.Max(1, fb)));
                    c.Restore();
                }
                var rf = new Rng { S = 41 }; // sparks rising
                for (int i = 0; i < 60; i++)
                {
                    // Five Next calls per spark: x, speed, start, green tint and size.
                    double x = w * (0.3 + rf.Next() * 0.4), speed = (40 + rf.Next() * 70) * U, range = h * 0.75;
                    // py climbs from 0 to range and wraps. Alpha (1 - py/range) reaches zero at
                    // the top, so the wrap is never visible.
                    double py = (rf.Next() * range + T * speed) % range; // start at the hearth, drift up and out
                    // The sideways wobble depends on height, so each spark snakes as it rises.
                    double dx = x + 22 * U * Math.Sin(T * 1.2 + py / (50 * U));
                    Fill(With(Rgb(1, 0.7 + rf.Next() * 0.25, 0.3), (1 - py / range) * 0.9));
                    double ds = (2 + rf.Next() * 2.5) * U;
                    c.DrawOval(new SKRect((float)dx, (float)py, (float)(dx + ds), (float)(py + ds)), p);
                }
                break;
            case "pulse":
                Grad(theme.B, theme.A, 0.9f);
                int bars = 48; float bw = w / bars * 0.55f;
                for (int i = 0; i < bars; i++)
                {
                    float n = i / (float)bars;
                    // Height is a 4% floor plus up to 30% scaled by level, a travelling sine, and
                    // an envelope that is 1 at the centre and 0.3 at the left edge. With level 1
                    // and the centre bar at its peak, the height is 0.34h; with level 0, every bar
                    // is 0.04h.
                    float hgt = h * (0.04f + 0.3f * level * (0.5f + 0.5f * MathF.Sin(n * 9f + T * 6f)) * (1 - MathF.Abs(n - 0.5f) * 1.4f));
                    Fill(With(i % 2 == 0 ? theme.Accent : theme.C, 0.75));
                    float x = w * n + (w / bars - bw) / 2;
                    // Bars are centred on the middle line, with a minimum length of 4 px. A corner
                    // radius of half the bar width gives pill ends.
                    c.DrawRoundRect(new SKRect(x, h * 0.5f - hgt / 2, x + bw, h * 0.5f - hgt / 2 + Math.Max(4, hgt)), bw / 2, bw / 2, p);
                }
                break;
            case "cover":
                Grad(theme.B, theme.A, 0.9f);
                // Without an image, only the gradient remains.
                if (cover is not null)
                {
                    // dimmed, slowly zooming backdrop with a dark scrim
                    float z = 1.15f + 0.05f * MathF.Sin(T * 0.05f);
                    // Taking the larger ratio makes the image cover the frame and crop the excess.
                    // A 1000×1000 image on 1920×1080 gets 1.92*z.
                    float scale = Math.Max(w / cover.Width, h / cover.Height) * z;
                    // The paint's alpha of 89 (about 35%) draws the image at that opacity over the
                    // gradient.
                    using (var dim = new SKPaint { Color = SKColors.White.WithAlpha(89) })
                        DrawUpright(c, cover, new SKRect((w - cover.Width * scale) / 2, (h - cover.Height * scale) / 2, (w + cover.Width * scale) / 2, (h + cover.Height * scale) / 2), dim);
                    Fill(With(Rgb(0, 0, 0), 0.35)); c.DrawRect(0, 0, w, h, p);
                    float side = Math.Min(w, h) * 0.42f;
                    // The square's side is 42% of the shorter side, centred horizontally. Its Top
                    // sits at 0.52h in portrait and 0.4h otherwise.
                    var dest = SKRect.Create((w - side) / 2, h * (h > w ? 0.52f : 0.4f), side, side);
                    using (var shadow = new SKPaint { IsAntialias = true, Color = With(Rgb(0, 0, 0), 0.5), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, side * 0.04f) })
                        c.DrawRoundRect(SKRect.Create(dest.Left, dest.Top - side * 0.03f, side, side), side * 0.04f, side * 0.04f, shadow);
                    c.Save();
                    // Clipping to the rounded square rounds the image's corners; Restore removes
                    // the clip.
                    c.ClipRoundRect(new SKRoundRect(dest, side * 0.04f, side * 0.04f), SKClipOperation.Intersect, true);
                    DrawUpright(c, cover, dest, null);
                    c.Restore();
                }
                break;
            case "desert":
                Night(0.45);
                Stars(180, 53, 0.4f);
                // soft moon
                float mr = b * 0.065f, mx = w * 0.76f, my = h * 0.76f;
                Glow(mx, my, mr * 5, theme.Accent, 0.22);
                c.Save(); using (var moon = new SKPath()) { moon.AddOval(SKRect.Create(mx - mr, my - mr, mr * 2, mr * 2)); c.ClipPath(moon, SKClipOperation.Intersect, true); }
                // Even-odd fill paints the square minus an offset oval, and the disc clip trims
                // that to a crescent.
                using (var mp = new SKPath()) { mp.FillType = SKPathFillType.EvenOdd; mp.AddRect(SKRect.Create(mx - mr, my - mr, mr * 2, mr * 2)); mp.AddOval(SKRect.Create(mx - mr * 0.45f, my - mr * 0.85f, mr * 1.9f, mr * 1.9f)); Fill(Rgb(1, 0.93, 0.75)); c.DrawPath(mp, p); }
                c.Restore();
                // three slowly drifting dune ridges, back to front
                for (int i = 0; i < 3; i++)
                {
                    float fi = i;
                    // Ridges sit at 0.30h, 0.21h and 0.12h and drift 4, 10 and 16 U per unit. The
                    // front ridge is the lowest, the fastest and drawn last.
                    float ridge = h * (0.3f - 0.09f * fi), amp = h * (0.05f + 0.02f * fi), drift = 4 + 6 * fi;
                    using var dune = new SKPath();
                    dune.MoveTo(0, 0);
                    for (float x = 0; x <= w + 10; x += 10)
                    {
                        // Adding T*drift*U to x slides the whole profile sideways over time.
                        float u = (x + T * drift * U) / w;
                        dune.LineTo(x, ridge + amp * MathF.Sin(u * 6.28f * (0.8f + fi * 0.3f) + fi * 2) + amp * 0.4f * MathF.Sin(u * 17 + fi));
                    }
                    dune.LineTo(w, 0);
                    dune.Close();
                    // Each ridge is darker than the last, and its lit crest blends toward A by
                    // 0.25, 0.18 and 0.11. The gradient runs from the crest down to shade at y =
                    // 0.
                    var shade = Mix(theme.B, Rgb(0, 0, 0), 0.45 + 0.18 * fi);
                    var lit = Mix(shade, theme.A, 0.25 - 0.07 * fi);
                    c.Save(); c.ClipPath(dune, SKClipOperation.Intersect, true);
                    VGrad(new SKPoint(0, ridge + amp), new SKPoint(0, 0), new[] { lit, shade }, null, new SKRect(0, 0, w, h));
                    c.Restore();
                }
                break;
            case "lanterns":
                // slowly rising lanterns: glowing capsule bodies, no artwork assets
                Night(0.5);
                Stars(120, 61, 0.3f);
                var rl = new Rng { S = 61 };
                // 24 lanterns with five Next calls each, two of them for size.
                for (int i = 0; i < 24; i++)
                {
                    double lx = rl.Next() * w;
                    double rise = (16 + rl.Next() * 26) * U;                 // px/s upward
                    double size = (14 + rl.Next() * rl.Next() * 40) * U;     // bodies cluster small: depth
                    double span = h + size * 6.4;
                    // Lanterns wrap over h + 6.4*size and are offset by -3.2*size, so each body plus
                    // its glow (radius 3.2*size) is off-screen at the wrap.
                    float ly = (float)((rl.Next() * span + T * rise) % span - size * 3.2);
                    float lxc = (float)(lx + 14 * U * Math.Sin(T * 0.5 + lx)); // gentle sway
                    // Glow strength pulses between 0.7 and 1.0.
                    double glow = 0.85 + 0.15 * Math.Sin(T * 2.3 + lx);
                    float br = (float)size;
                    Glow(lxc, ly, br * 3.2f, theme.Accent, 0.28 * glow);
                    // body: vertical gradient within a rounded capsule
                    var body = new SKRoundRect(SKRect.Create(lxc - br * 0.42f, ly - br * 0.6f, br * 0.84f, br * 1.2f), br * 0.32f, br * 0.32f);
                    c.Save(); c.ClipRoundRect(body, SKClipOperation.Intersect, true);
                    VGrad(new SKPoint(lxc, ly - br * 0.6f), new SKPoint(lxc, ly + br * 0.6f),
                        new[] { Rgb(1, 0.95, 0.75), theme.Accent, Mix(theme.Accent, theme.A, 0.5) }, new[] { 0, 0.45f, 1f }, body.Rect);
                    c.Restore();
                }
                break;
            case "geometric":
                Grad(theme.B, theme.A, 0.5f);
                // drifting tessellation of rotated squares
                float cell = b / 6f, phase = T * 0.05f;
                using (var gp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 * U, Color = With(theme.C, 0.22) })
                {
                    // The shift wraps at one cell, so the grid looks the same when it resets; the
                    // slower vertical drift wraps at a cell of its own. The loops start one cell
                    // early to cover that offset.
                    float shift = T * 8f * U % cell, drift = T * 4f * U % cell;
                    for (float y = -cell; y < h + cell; y += cell)
                        for (float x = -cell; x < w + cell; x += cell)
                        {
                            float px = x + shift, py = y + drift;
                            // Each grid point gets two squares, the second turned 45°.
                            foreach (float rot in new[] { phase, phase + MathF.PI / 4 })
                            {
                                c.Save();
                                c.Translate(px, py);
                                c.RotateRadians(rot);
                                // A square of side 0.6 cells centred on the point. Save/Restore
                                // undo the translate and rotate for each square.
                                c.DrawRect(-cell * 0.3f, -cell * 0.3f, cell * 0.6f, cell * 0.6f, gp);
                                c.Restore();
                            }
                        }
                }
                Glow(w / 2, h / 2, b * 0.6f, theme.C, 0.18);
                break;
            case "snow":
                Night(0.3);
                // Depths of 90, 70 and 50 flakes, with five Next calls per flake.
                var rs = new Rng { S = 71 };
                for (int depth = 0; depth < 3; depth++)
                    for (int i = 0; i < 90 - depth * 20; i++)
                    {
                        // Speed is multiplied by 1, 1.6 and 2.2 for the three depths, so nearer
                        // flakes fall faster.
                        double sx = rs.Next() * w, sp = (18 + rs.Next() * 22) * (1 + depth * 0.6) * U;
                        double flake = (2 + rs.Next() * 2 + depth * 2.5) * U;
                        // py falls from h + flake toward -3*flake and wraps over h + 4*flake.
                        double py = (h + flake) - (rs.Next() * (h + flake * 4) + T * sp) % (h + flake * 4);
                        // Sway amplitude grows with depth, and sx*0.013 gives each flake its own
                        // phase.
                        double dx = sx + (18 + depth * 10) * U * Math.Sin(T * (0.5 + 0.2 * depth) + sx * 0.013);
                        double a = 0.5 + 0.18 * depth + 0.2 * rs.Next();
                        // Only the front depth gets a halo.
                        if (depth == 2) Glow((float)dx, (float)py, (float)(flake * 2.2), Rgb(1, 1, 1), 0.35 * a);
                        Fill(With(Rgb(1, 1, 1), a));
                        // DrawOval takes radii, so a radius of flake/2 gives a flake-wide dot.
                        c.DrawOval((float)dx, (float)py, (float)(flake / 2), (float)(flake / 2), p);
                    }
                break;
            case "fireflies":
                Night(0.2);
                Stars(60, 84, 0.55f);
                // two distant tree shapes for depth
                var rt = new Rng { S = 83 };
                for (int tree = 0; tree < 2; tree++)
                {
                    // The first row is lighter and 1.2 times taller; the second, darker and 0.8
                    // times as tall, is drawn over it.
                    Fill(Mix(theme.B, Rgb(0, 0, 0), 0.75 + 0.15 * tree));
                    // Triangles rise from y = 0, and each next one starts after 50–90% of the
                    // previous width, so they overlap.
                    for (float x = -40; x < w + 40;)
                    {
                        float tw = (float)((40 + rt.Next() * 60) * U), th = (float)(h * (0.18 + rt.Next() * 0.22) * (tree == 0 ? 1.2 : 0.8));
                        using var path = new SKPath();
                        path.MoveTo(x, 0); path.LineTo(x + tw / 2, th); path.LineTo(x + tw, 0); path.Close();
                        c.DrawPath(path, p);
                        x += tw * (float)(0.5 + rt.Next() * 0.4);
                    }
                }
                // slow, wandering, blinking fireflies
                for (int i = 0; i < 40; i++)
                {
                    double bx = rt.Next() * w, by = h * (0.1 + rt.Next() * 0.6), bph = rt.Next() * 6.28;
                    // Each firefly wanders within a 60U by 40U range on two unequal periods.
                    double px = bx + 60 * U * Math.Sin(T * 0.3 + bph), py = by + 40 * U * Math.Cos(T * 0.23 + bph * 1.3);
                    // Blink brightness stays between 0.4 and 1.
                    double blink = 0.4 + 0.6 * (0.5 + 0.5 * Math.Sin(T * 2.0 + bph));
                    Glow((float)px, (float)py, 16 * U, theme.Accent, 0.7 * blink);
                    Fill(With(Rgb(1, 1, 0.85), blink)); c.DrawOval((float)px, (float)py, 2 * U, 2 * U, p);
                }
                break;
            case "skyline":
                Grad(theme.B, theme.A, 0.1f);
                // two building rows, far (fainter) and near, with drifting lit windows
                var rsk = new Rng { S = 97 };
                for (int row = 0; row < 2; row++)
                {
                    // The far row drifts at 3U per unit and the near row at 8U.
                    float speed = (3 + 5f * row) * U;
                    float off = (T * speed) % w;
                    // Buildings are laid out over 0..w, each drawn where it stands and again one
                    // width to its right, and then shifted by off, which is less than w: the
                    // visible width stays covered and the row is the same when off wraps. The rsk
                    // draws run in a fixed order, so the layout repeats every frame.
                    for (float bx = 0; bx < w; )
                    {
                        // Far buildings reach up to 0.50h; near ones reach up to 0.38h.
                        float bw2 = (float)((40 + rsk.Next() * 90) * U), bh = (float)(h * (0.15 + rsk.Next() * (0.35 - 0.12 * row)));
                        // Keeps only the copies that overlap 0..w.
                        foreach (float x in new[] { bx - off, bx - off + w }.Where(x => x + bw2 > 0 && x < w))
                        {
                            // Alpha is 0.7 for the far row and 0.95 for the near row.
                            Fill(With(Rgb(0.02, 0.02, 0.04), 0.7 + 0.25 * row));
                            c.DrawRect(x, 0, bw2, bh, p);
                            if (row == 1)
                                for (float wy = bh * 0.1f; wy < bh - 12; wy += 18 * U)
                                    for (float wx = bw2 * 0.15f; wx < bw2 - 8; wx += 14 * U)
                                        if (Math.Sin((x + wx) * 0.7 + wy * 1.3 + T * 0.15) > 0.35)
                                        { Fill(With(theme.Accent, 0.55)); c.DrawRect(x + wx, wy, 5 * U, 7 * U, p); }
                        }
                        // The 4 px gap between buildings is not scaled by U.
                        bx += bw2 + 4;
                    }
                }
                break;
            case "sunset":
                // calm water with a rippling reflection of the sun
                float horizon = h * 0.38f;
                Grad(theme.C, theme.A, 0.02f);                     // sky: pale up top, hottest colour down the water line
                Glow(w * 0.5f, horizon + b * 0.06f, b * 0.5f, theme.Accent, 0.55); // glow around the sun
                Fill(With(theme.Accent, 0.95));                    // half-sunk sun disc with the accent baked in
                c.DrawOval(SKRect.Create(w * 0.5f - b * 0.09f, horizon - b * 0.03f, b * 0.18f, b * 0.18f), p);
                Fill(theme.B);                                     // hard horizon band sealing the disc's bottom
                c.DrawRect(0, 0, w, horizon, p);
                // reflection: each slice narrows toward the bottom, with drifting ripple distortion
                var rss = new Rng { S = 101 };
                for (int dy = 0; dy < 40; dy++)
                {
                    // 40 slices step from the horizon toward y = 0 in steps of horizon/40. Width
                    // is 0.02..0.14b times (1 - dy/50), which reaches 0.22 at dy = 39.
                    float yy = horizon - dy * horizon / 40f, thin = (float)(b * (0.02 + rss.Next() * 0.12) * (1 - dy / 50.0));
                    // Each slice sways on its own speed; two Next calls are made per slice.
                    float xx = (float)(w * 0.5 + b * 0.05 * Math.Sin(T * (0.6 + rss.Next()) + dy));
                    // Alpha falls from 0.5 at the horizon to 0.0125 at the last slice.
                    Fill(With(theme.Accent, 0.5 * (1 - dy / 40.0)));
                    c.DrawRect(xx - thin / 2, yy, thin, 2 * U, p);
                }
                break;
            case "dust":
                Grad(theme.B, theme.A, 0.7f);
                for (int layer = 0; layer < 4; layer++)
                {
                    // Each shaft leans about -0.62 rad, wobbles by ±0.03, and adds 0.07 per layer.
                    float lf = layer, lean = -0.62f + 0.03f * MathF.Sin(T * 0.15f) + lf * 0.07f;
                    float bw2 = b * (0.06f + 0.03f * MathF.Sin(lf * 2.3f)), lh = b * 1.6f;
                    c.Save();
                    // Pivots lie on y = 1.05h, just past that edge, spaced 0.12w apart from 0.05w.
                    c.Translate(w * (0.05f + 0.12f * lf), h * 1.05f);
                    c.RotateRadians(lean);
                    // The clip is applied in rotated space. The 1.6b length lets each shaft cross
                    // the canvas at any lean.
                    c.ClipRect(SKRect.Create(-bw2, -lh, bw2 * 2, lh), SKClipOperation.Intersect, false);
                    // The horizontal gradient is transparent at both sides and bright in the core.
                    using (var shader = SKShader.CreateLinearGradient(new SKPoint(-bw2, 0), new SKPoint(bw2, 0),
                        new[] { With(theme.Accent, 0), With(theme.Accent, 0.26 + 0.06 * Math.Sin(T * 0.4 + lf)), With(theme.Accent, 0) }, new[] { 0, 0.5f, 1f }, SKShaderTileMode.Clamp))
                    { p.Shader = shader; c.DrawRect(SKRect.Create(-bw2, -lh, bw2 * 2, lh), p); p.Shader = null; }
                    c.Restore();
                }
                // B fades from alpha 0.55 at y = 0 to clear at 0.6h.
                VGrad(new SKPoint(0, 0), new SKPoint(0, h * 0.6f), new[] { With(theme.B, 0.55), With(theme.B, 0) }, null, new SKRect(0, 0, w, h * 0.6f));
                var rd = new Rng { S = 113 };
                // 140 motes, each using five Next calls.
                for (int i = 0; i < 140; i++)
                {
                    double dx = rd.Next() * w, dy = (rd.Next() * h), pp = rd.Next() * 6.28;
                    double ds = (1.2 + rd.Next() * 2.5) * U;
                    double px = dx + 30 * U * Math.Sin(T * 0.15 + pp), py = dy + 30 * U * Math.Cos(T * 0.12 + pp);
                    // Alpha pulses between 0.25 and 0.7.
                    Fill(With(theme.Accent, 0.25 + 0.45 * (0.5 + 0.5 * Math.Sin(T + pp))));
                    c.DrawOval(new SKRect((float)px, (float)py, (float)(px + ds), (float)(py + ds)), p);
                }
                break;
            default: // minimal
                // Also reached by any unknown id. The gradient's end point sweeps between 0.4w and
                // 0.8w.
                Grad(theme.A, theme.B, 0.6f + 0.2f * MathF.Sin(T * 0.05f));
                break;
        }
    }

    /// <summary>
    /// Draws img scaled into r with linear filtering between mipmap levels.
    /// </summary>
    internal static void DrawUpright(SKCanvas c, SKImage img, SKRect r, SKPaint? paint)
    {
        // image rows are top-down while this canvas's y points up: flip locally around the rect
        c.Save();
        // After moving to the bottom-left corner and flipping y, local (0, 0)..(Width, Height)
        // covers r, with local y = 0 at r.Bottom.
        c.Translate(r.Left, r.Bottom);
        c.Scale(1, -1);
        c.DrawImage(img, new SKRect(0, 0, r.Width, r.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        c.Restore();
    }

    /// <summary>
    /// A 64-bit linear congruential step that relies on ulong arithmetic wrapping. Next keeps the
    /// top 31 bits modulo 100000, giving 0.00000..0.99999 in steps of 1e-5, never 1. Hold it in a
    /// variable: calling Next on a copy would not advance the stored state.
    /// </summary>
    private struct Rng { public ulong S; public double Next() { S = S * 6364136223846793005UL + 1442695040888963407UL; return (S >> 33) % 100000 / 100000.0; } }
}
