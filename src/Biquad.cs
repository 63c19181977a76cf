/*
 * Builds normalized biquad coefficients for low shelf, high shelf and peaking filters, and Run
 * applies a set of them to a buffer sample by sample in direct form I. Each builder divides every
 * term by a0, so Run can treat a0 as 1.
 */
namespace SelnoLor;

/// <summary>Direct-form-I biquad with the RBJ cookbook's shelf and peaking forms, in double so a low
/// cutoff keeps its precision.</summary>
internal static class Biquad
{
    internal readonly record struct Coef(double B0, double B1, double B2, double A1, double A2);

    internal static float[] Run(float[] x, Coef c)
    {
        var o = new float[x.Length];
        // z1 and z2 hold the last two inputs, z3 and z4 the last two outputs; each call starts
        // from zero state, so separately filtered chunks do not carry state between calls.
        double z1 = 0, z2 = 0, z3 = 0, z4 = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double input = x[i];
            double y = c.B0 * input + c.B1 * z1 + c.B2 * z2 - c.A1 * z3 - c.A2 * z4;
            z2 = z1; z1 = input;
            z4 = z3; z3 = y;
            o[i] = (float)y;
        }
        return o;
    }

    internal static Coef LowShelf(double sr, double f, double db) => Shelf(sr, f, db, low: true);
    internal static Coef HighShelf(double sr, double f, double db) => Shelf(sr, f, db, low: false);

    private static Coef Shelf(double sr, double f, double db, bool low)
    {
        // a is the square root of the linear gain, so 6 dB gives a ≈ 1.413; the cutoff is clamped
        // to 0.45·sr, so 30 kHz at 44.1 kHz becomes 19845 Hz.
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * Math.Min(f, sr * 0.45) / sr;
        double cosw = Math.Cos(w), alpha = Math.Sin(w) / 2 * Math.Sqrt(2); // shelf slope 1
        double beta = 2 * Math.Sqrt(a) * alpha;
        double b0, b1, b2, a0, a1, a2;
        if (low)
        {
            b0 = a * ((a + 1) - (a - 1) * cosw + beta); b1 = 2 * a * ((a - 1) - (a + 1) * cosw);
            b2 = a * ((a + 1) - (a - 1) * cosw - beta);
            a0 = (a + 1) + (a - 1) * cosw + beta; a1 = -2 * ((a - 1) + (a + 1) * cosw); a2 = (a + 1) + (a - 1) * cosw - beta;
        }
        else
        {
            b0 = a * ((a + 1) + (a - 1) * cosw + beta); b1 = -2 * a * ((a - 1) + (a + 1) * cosw);
            b2 = a * ((a + 1) + (a - 1) * cosw - beta);
            a0 = (a + 1) - (a - 1) * cosw + beta; a1 = 2 * ((a - 1) - (a + 1) * cosw); a2 = (a + 1) - (a - 1) * cosw - beta;
        }
        return new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }

    internal static Coef Peak(double sr, double f, double octaves, double db)
    {
        double a = Math.Pow(10, db / 40), w0 = 2 * Math.PI * f / sr, sin = Math.Sin(w0), cosw = Math.Cos(w0);
        // Converts the bandwidth in octaves to alpha; the w0/sin term compensates for bilinear
        // frequency warping.
        double alpha = sin * Math.Sinh(Math.Log(2) / 2 * octaves * w0 / sin);
        double b0 = 1 + alpha * a, b1 = -2 * cosw, b2 = 1 - alpha * a;
        double a0 = 1 + alpha / a, a1 = -2 * cosw, a2 = 1 - alpha / a;
        return new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
    }
}
