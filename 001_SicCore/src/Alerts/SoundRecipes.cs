/*
 * Builds short notification sounds from closed-form functions of time in seconds. Each SoundRecipe
 * in All pairs an id, a name and a peak with such a function. Samples evaluates the function at
 * 44,100 Hz for up to three seconds, trims the tail once it stays below one hundredth of its
 * loudest sample, and fades the cut. Render hands those samples to WavImage for scaling and
 * encoding, and ToSound wraps Render in a deferred call. The private helpers supply envelopes
 * (Rise, Decay, Gate), oscillators (Sine, At, SoftSquare, SoftSaw), a glide phase and instrument
 * voices, and the recipes add and multiply these together.
 */
namespace Sic.Core.Alerts;

/// <summary>
/// The sounds an agent completing its turn can be given. Each sound is a pure
/// function of time, rendered on demand into a wave file.
/// </summary>
static public class SoundRecipes
{
   /// <summary>Every sound's sample rate.</summary>
   public const int SampleRate = 44_100;

   /// <summary>The longest a rendered sound may last, in seconds.</summary>
   public const double Longest = 3;

   /// <summary>How long the fade that ends every sound lasts, in seconds.</summary>
   public const double Fade = 0.06;

   /// <summary>How far below its loudest sample, in dB, a sound counts as rung out.</summary>
   public const double RungOut = -40;

   /// <summary>
   /// One full turn in radians; multiplied by cycles, or by frequency times seconds, it gives the
   /// angle Math.Sin takes.
   /// </summary>
   const double Tau = 2 * System.Math.PI;

   /// <summary>The default sound, the first in <see cref="All"/>.</summary>
   public static SoundRecipe Chime => All[0];

   /// <summary>
   /// A recipe's samples: taken up to <see cref="Longest"/>, cut where the sound
   /// has rung out, and faded to silence over <see cref="Fade"/>.
   /// </summary>
   public static double[] Samples(SoundRecipe recipe)
   {
      // Three seconds at 44,100 Hz gives 132,300 samples, the most any sound can keep.
      var count = (int)System.Math.Round(Longest * SampleRate);
      var samples = new double[count];
      // Sample i is the wave at i / 44,100 seconds; dividing in double keeps sample times from
      // truncating to whole seconds.
      for (int i = 0; i < count; i++) samples[i] = recipe.Wave(i / (double)SampleRate);

      double loudest = 0;
      foreach (var sample in samples) loudest = System.Math.Max(loudest, System.Math.Abs(sample));
      // -40 dB is 10^(-40/20) = 0.01 of the loudest magnitude, so a loudest of 0.8 gives a floor
      // of 0.008. A silent wave gives a floor of 0, no sample falls below it, and nothing is
      // trimmed.
      var floor = loudest * System.Math.Pow(10, RungOut / 20);

      // Scans back from the end to the last sample that reaches the floor; index 0 is never
      // passed, so at least one sample survives.
      var last = count - 1;
      while (last > 0 && System.Math.Abs(samples[last]) < floor) last--;

      // 0.06 s at 44,100 Hz is 2,646 samples.
      var fade = (int)System.Math.Round(Fade * SampleRate);
      // Keeps one fade's length of tail after the last audible sample, capped at the full length;
      // a last audible index of 20,000 gives 20,000 + 1 + 2,646 = 22,647 samples.
      count = System.Math.Min(count, last + 1 + fade);
      System.Array.Resize(ref samples, count);

      // Count is either last + 1 + fade or the full 132,300, so start is at least 1 and the fade
      // window always holds exactly fade samples.
      var start = count - fade;
      // A raised-cosine taper from 1 at start down to 0 at the final sample; the denominator is
      // fade - 1, so the last sample lands on cos(pi) and ends in silence.
      for (int i = start; i < count; i++)
         samples[i] *= 0.5 + 0.5 * System.Math.Cos(System.Math.PI * (i - start) / (count - 1 - start));
      return samples;
   }

   /// <summary>A recipe rendered as a mono wave file, scaled to <paramref name="peak"/> or the recipe's own peak.</summary>
   public static byte[] Render(SoundRecipe recipe, double? peak = null)
      => WavImage.Write(WavImage.Scale(Samples(recipe), peak ?? recipe.Peak), SampleRate, 1);

   /// <summary>A recipe as a sound, rendered when it is first needed.</summary>
   public static Sound ToSound(SoundRecipe recipe)
      => new Sound(recipe.Id, recipe.Name, true, false, () => Render(recipe));

   /// <summary>The sounds in the library; the first is the default.</summary>
   static public IReadOnlyList<SoundRecipe> All { get; } =
   [
      new SoundRecipe("chime", "Chime", 0.30, t =>
         Mallet(659.255, t, 0, 0.28) + 0.85 * Mallet(880.0, t, 0.12, 0.28)),
      new SoundRecipe("breath", "Breath", 0.12, t =>
         Rise(t, 0.06) * (Decay(t, 0.18) * Sine(220, t)
                        + 0.6 * Decay(t, 0.16) * Sine(330, t)
                        + 0.35 * Decay(t, 0.14) * Sine(440, t))),
      new SoundRecipe("wood", "Wood", 0.20, t =>
         0.6 * Rise(t, 0.001) * Decay(t, 0.006) * Noise(t)
         + Decay(t, 0.02) * Sine(1150, t)
         + 0.5 * Decay(t, 0.012) * Sine(2300, t)),

      new SoundRecipe("drop", "Drop", 0.22, t =>
         Rise(t, 0.004) * (Decay(t, 0.20) * Sine(440, t) + 0.35 * Decay(t, 0.07) * Sine(1760, t)
                        + 0.1 * Decay(t, 0.03) * Sine(4400, t))),
      new SoundRecipe("pluck", "Pluck", 0.25,
         t => Pluck(329.63, t, 0, 0.32)),
      new SoundRecipe("bell", "Bell", 0.30, t =>
         Rise(t, 0.003) * (Decay(t, 0.45) * Sine(1046.5, t) + 0.3 * Decay(t, 0.6) * Sine(1046.5 / 2, t)
                         + 0.5 * Decay(t, 0.3) * Sine(2888.34, t)
                         + 0.25 * Decay(t, 0.15) * Sine(5651.1, t))),
      new SoundRecipe("two-note", "Two-note", 0.30, t =>
         Mallet(783.99, t, 0, 0.2) + 0.9 * Mallet(1174.66, t, 0.09, 0.2)),

      new SoundRecipe("ding", "Ding", 0.35, t =>
         Rise(t, 0.003) * (Decay(t, 0.3) * Sine(1318.51, t)
                         + 0.3 * Decay(t, 0.15) * Sine(2 * 1318.51, t)
                         + 0.15 * Decay(t, 0.08) * Sine(3 * 1318.51, t))),

      new SoundRecipe("glass", "Glass", 0.40, t =>
         Rise(t, 0.002) * (Decay(t, 0.25) * Sine(1760, t)
                         + 0.7 * Decay(t, 0.22) * Sine(2637.02, t)
                         + 0.5  * Decay(t, 0.20) * Sine(3520, t))),

      new SoundRecipe("ping", "Ping", 0.50, t =>
         Rise(t, 0.001) * (Decay(t, 0.12) * Sine(2960, t)
                         + 0.3 * Decay(t, 0.06) * Sine(5920, t))),

      // two 60 ms pips, 100 ms apart
      new SoundRecipe("pierce", "Pierce", 0.70, t =>
         Gate(t, 0.06) * (Sine(4186, t) + 0.3 * Sine(4186 * 3, t))
         + Gate(t - 0.1, 0.06) * (Sine(4186, t) + 0.3 * Sine(4186 * 3, t))),

      new SoundRecipe("pop", "Pop", 0.30, t => Rise(t, 0.001) * Decay(t, 0.045) * At(Glide(400, 120, 0.04, t))),
      new SoundRecipe("bubble", "Bubble", 0.30, t => Rise(t, 0.003) * Decay(t, 0.09) * At(Glide(300, 900, 0.12, t))),
      new SoundRecipe("drip", "Drip", 0.30, t => Rise(t, 0.001) * Decay(t, 0.030) * At(Glide(1800, 600, 0.03, t)) + 0.6 * Rise(t - 0.08, 0.003) * Decay(t - 0.08, 0.070) * At(Glide(500, 1100, 0.08, t - 0.08))),
      new SoundRecipe("boing", "Boing", 0.35, t => Rise(t, 0.004) * Decay(t, 0.25) * (At(Glide(330, 200, 0.4, t) + 0.22 * Decay(t, 0.20) * System.Math.Sin(Tau * 18 * t)) + 0.12 * At(3 * Glide(330, 200, 0.4, t)))),

      new SoundRecipe("coin", "Coin", 0.35, t => 0.8 * Gate(t, 0.08) * SoftSquare(987.77 * t) + Rise(t - 0.08, 0.002) * Decay(t - 0.08, 0.22) * SoftSquare(1318.51 * (t - 0.08))),

      // four 50 ms pips, then a ringing fifth note
      new SoundRecipe("power-up", "Power-up", 0.35, t => Gate(t, 0.05) * SoftSquare(523.25 * t) + Gate(t - 0.05, 0.05) * SoftSquare(659.26 * t) + Gate(t - 0.1, 0.05) * SoftSquare(783.99 * t) + Gate(t - 0.15, 0.05) * SoftSquare(1046.5 * t) + Rise(t - 0.2, 0.002) * Decay(t - 0.2, 0.15) * SoftSquare(1318.51 * t)),

      new SoundRecipe("pew", "Pew", 0.40, t => Rise(t, 0.002) * Decay(t, 0.10) * SoftSaw(Glide(1800, 200, 0.25, t))),

      new SoundRecipe("robot", "Robot", 0.40, t => Gate(t, 0.06) * SoftSquare(880 * t) + Gate(t - 0.08, 0.06) * SoftSquare(1318.51 * t) + Gate(t - 0.16, 0.06) * SoftSquare(659.26 * t)),

      new SoundRecipe("sparkle", "Sparkle", 0.40, t =>
         Rise(t, 0.002) * Decay(t, 0.18) * Sine(1567.98, t)
         + Rise(t - 0.035, 0.002) * Decay(t - 0.035, 0.18) * Sine(1760.0, t)
         + Rise(t - 0.070, 0.002) * Decay(t - 0.070, 0.18) * Sine(2093.0, t)
         + Rise(t - 0.105, 0.002) * Decay(t - 0.105, 0.18) * Sine(2349.32, t)
         + Rise(t - 0.140, 0.002) * Decay(t - 0.140, 0.18) * Sine(2637.02, t)
         + Rise(t - 0.175, 0.002) * Decay(t - 0.175, 0.18) * Sine(3135.96, t)),

      new SoundRecipe("tada", "Tada", 0.50, t => Gate(t, 0.08) * Brass(392, t, 0, 1.0) + Gate(t - 0.08, 0.08) * Brass(523.25, t, 0.08, 1.0) + 0.50 * (Brass(523.25, t, 0.16, 0.30) + Brass(659.26, t, 0.16, 0.30) + Brass(783.99, t, 0.16, 0.30) + Brass(1046.5, t, 0.16, 0.30)))
   ];

   /// <summary>
   /// The phase is measured from t = 0 of the whole sound, so delayed notes that pass t rather than
   /// t - onset keep a phase tied to the sound's start.
   /// </summary>
   static double Sine(double frequency, double t)
      => System.Math.Sin(Tau * frequency * t);

   /// <summary>A sine of a phase given in cycles.</summary>
   static double At(double cycles) => System.Math.Sin(Tau * cycles);

   /// <summary>A square wave made of its first five odd harmonics, its phase given in cycles.</summary>
   static double SoftSquare(double cycles)
   {
      double value = 0;
      // Odd harmonics 1, 3, 5, 7 and 9, each at 1/k amplitude, follow a square wave's Fourier
      // series; stopping at 9 leaves the edges rounded.
      for (int k = 1; k <= 9; k += 2) value += At(k * cycles) / k;
      return value;
   }

   /// <summary>A sawtooth made of its first six harmonics, its phase given in cycles.</summary>
   static double SoftSaw(double cycles)
   {
      double value = 0;
      // Harmonics 1 through 6 at 1/k amplitude, following a sawtooth's Fourier series.
      for (int k = 1; k <= 6; k++) value += At(k * cycles) / k;
      return value;
   }

   /// <summary>
   /// Exponential fall with time constant tau: at t = tau it is e^-1, about 0.37. Returning 0 for
   /// negative t lets recipes delay a note by passing t - onset.
   /// </summary>
   static double Decay(double t, double tau) => t < 0 ? 0 : System.Math.Exp(-t / tau);

   /// <summary>
   /// A half cosine from 0 to 1 over rise seconds, then flat at 1; Rise(0.03, 0.06) is 0.5. Like
   /// Decay, it is silent before t = 0.
   /// </summary>
   static double Rise(double t, double rise) => t < 0 ? 0 : t < rise ? 0.5 - 0.5 * System.Math.Cos(Math.PI * t / rise) : 1;

   static double Gate(double t, double length)
   {
      // Zero outside [0, length), so a gate delayed by passing t - offset stays silent before and
      // after its window.
      if (t < 0 || t >= length) return 0;
      // 4 ms linear ramps at both ends soften the on and off edges; Gate(0.002, 0.06) is 0.5.
      // Lengths under 8 ms would make the ramps overlap, and every length used here is 50 ms or
      // more.
      const double e = 0.004;
      if (t < e) return t / e;
      if (t > length - e) return (length - t) / e;
      return 1;
   }

   /// <summary>
   /// The phase, in cycles, of a tone gliding exponentially from <paramref name="f0"/>
   /// to <paramref name="f1"/> over <paramref name="d"/> seconds and holding there after.
   /// </summary>
   static double Glide(double f0, double f1, double d, double t)
   {
      // The phase is the integral of the frequency f0·e^(kt), so it stays continuous through the
      // glide and after it.
      if (t <= 0) return 0;
      // Equal frequencies would make k zero and the divisions below undefined, so a steady tone is
      // returned directly.
      if (f0 == f1) return f0 * t;
      // This k makes f0·e^(kd) equal f1; Glide(400, 120, 0.04, t) has k = ln(0.3)/0.04, about
      // -30.1.
      var k = System.Math.Log(f1 / f0) / d;
      if (t < d) return f0 * (System.Math.Exp(k * t) - 1) / k;
      // The phase reached at d, plus f1 cycles per second after it; for the pop glide that is
      // 400·0.7/30.1, about 9.3 cycles at 0.04 s.
      return f0 * (System.Math.Exp(k * d) - 1) / k + f1 * (t - d);
   }

   /// <summary>A struck mallet note starting at <paramref name="onset"/>.</summary>
   static double Mallet(double frequency, double t, double onset, double decay)
   {
      // Shifting t makes the voice start at onset and stay silent before it.
      t -= onset; if (t < 0) return 0;
      // A 10 ms attack; the second partial decays twice as fast as the fundamental, and the fourth
      // over a fixed 40 ms.
      const double a = 0.01;
      return Rise(t, a) * (Decay(t, decay) * Sine(frequency, t)
                          + 0.1 * Decay(t, decay / 2) * Sine(2 * frequency, t)
                          + 0.03 * Decay(t, 0.04) * Sine(4 * frequency, t));
   }

   /// <summary>A plucked note starting at <paramref name="onset"/>, each higher partial dying faster.</summary>
   static double Pluck(double frequency, double t, double onset, double decay)
   {
      t -= onset; if (t < 0) return 0;
      double k = 0;
      // Partial n has amplitude 1/n and time constant decay/n; with decay 0.32, the seventh
      // partial's time constant is about 0.046 s.
      for (int n = 1; n <= 7; n++) k += Decay(t, decay / n) * Sine(frequency * n, t) / n;
      return Rise(t, 0.002) * k;
   }

   /// <summary>A brass note starting at <paramref name="onset"/>, every partial decaying together.</summary>
   static double Brass(double frequency, double t, double onset, double decay)
   {
      t -= onset; if (t < 0) return 0;
      double k = 0;
      // Five harmonics at 1/n amplitude share one 10 ms attack and one decay, unlike Pluck, where
      // each partial dies at its own rate.
      for (int n = 1; n <= 5; n++) k += Sine(frequency * n, t) / n;
      return Rise(t, 0.010) * Decay(t, decay) * k;
   }

   /// <summary>
   /// The same t always yields the same value, so a recipe renders identical samples every time.
   /// </summary>
   static double Noise(double t)
   {
      // A cheap, deterministic noise
      var v = System.Math.Sin(t * 100_000.0 + 0.1) * 43758.5453;
      // Maps the fractional part, in [0, 1), to [-1, 1).
      return 2 * (v - System.Math.Floor(v)) - 1;
   }
}
