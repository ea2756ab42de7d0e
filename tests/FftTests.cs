/*
 * Checks the signal blocks against expected numbers. For the resonator, it checks unity gain on a
 * step, a spectral peak at the set formant, and a repeatable response after Clear. It also checks
 * the radiator's difference rule, the Rosenberg pulse shape and period, and FftReal against a
 * direct DFT and a round trip. A final test checks that a non-power-of-two size shows a form
 * before throwing. The resonator's peak is measured with FftReal itself.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using Xunit;
using Zentelix.FFT;

namespace Zentelix.FFT.Tests
{
   public class ResonatorTests
   {
	  const float Fs = 10000.0f;
	  const int N = 1024;

	  static float[] Run(Resonator r, Func<int, float> input, int count)
	  {
		 // Feeds input(i) for i = 0..count-1 through r and keeps the outputs in order. The filter
		 // state carries over from any earlier call.
		 return Enumerable.Range(0, count).Select(i => r.Execute(input(i))).ToArray();
	  }

	  // Frequency of the strongest bin of the impulse response's spectrum.
	  static double PeakHz(Resonator r)
	  {
		 // Clearing first keeps state left by an earlier run out of the impulse response.
		 r.Clear();
		 double[] h = Run(r, i => i == 0 ? 1.0f : 0.0f, N).Select(v => (double)v).ToArray();
		 var y = new Complex[N / 2 + 1];
		 new FftReal(N).Execute(h, y);
		 int peak = Enumerable.Range(0, N / 2 + 1).OrderByDescending(k => y[k].Magnitude).First();
		 // The tests allow one bin of error around this value, which is Fs/N ≈ 9.77 Hz.
		 return peak * Fs / N;
	  }

	  [Fact]
	  public void StepSettlesAtUnityGain()
	  {
		 var r = new Resonator(700.0f, 130.0f, Fs);
		 // A constant input is expected to settle at 1 to four decimals within 2000 samples.
		 Assert.Equal(1.0f, Run(r, i => 1.0f, 2000).Last(), 4);
	  }

	  [Fact]
	  public void SpectrumPeaksAtFormantAndSetMovesIt()
	  {
		 var r = new Resonator(new Resonator.FrBw(1000.0f, 50.0f), Fs);
		 Assert.InRange(PeakHz(r), 1000.0 - Fs / N, 1000.0 + Fs / N);
		 r.Set(new Resonator.FrBw(2500.0f, 50.0f));
		 Assert.InRange(PeakHz(r), 2500.0 - Fs / N, 2500.0 + Fs / N);
	  }

	  [Fact]
	  public void ClearRepeatsTheResponse()
	  {
		 var r = new Resonator(500.0f, 60.0f, Fs);
		 // i % 7 - 3 repeats the integers -3..3 as float input.
		 float[] first = Run(r, i => i % 7 - 3, 50);
		 r.Clear();
		 Assert.Equal(first, Run(r, i => i % 7 - 3, 50));
	  }
   }

   public class SourceTests
   {
	  [Fact]
	  public void RadiatorSubtractsScaledPreviousInput()
	  {
		 var r = new Radiator(0.9f);
		 float[] x = { 1.0f, 2.0f, -1.0f, 0.5f };
		 float[] y = x.Select(r.Execute).ToArray();
		 // Expected y[i] = x[i] - 0.9*x[i-1], with no earlier input before the first sample, so
		 // y[0] equals x[0].
		 Assert.Equal(new[] { 1.0f, 2.0f - 0.9f, -1.0f - 1.8f, 0.5f + 0.9f }, y);
	  }

	  // One period of `samples` samples: 40 % rising to amp, 16 % falling, 44 % zero, then the next pulse.
	  static void AssertOnePeriod(float[] p, int samples, float amp)
	  {
		 // For 100 samples this gives open = 40 and close = 16, which leaves 44 zero samples. The
		 // array must hold samples+2 values.
		 int open = samples * 40 / 100, close = samples * 16 / 100;
		 for (int i = 1; i < open; ++i) { Assert.True(p[i] > p[i - 1]); }
		 Assert.Equal(amp, p[open], 4);
		 for (int i = open + 1; i < open + close; ++i) { Assert.True(p[i] < p[i - 1] && p[i] > 0.0f); }
		 Assert.All(p.Skip(open + close).Take(samples - open - close), v => Assert.Equal(0.0f, v, 4));
		 Assert.Equal(0.0f, p[samples]);
		 Assert.True(p[samples + 1] > 0.0f);
	  }

	  [Fact]
	  public void RosenbergPulseShapePeriodAndReset()
	  {
		 // 10000 / 100 gives 100 samples per period. After Reset, SetPeriod(200) is expected to
		 // give 50-sample periods.
		 var g = new Rosenberg(100.0f, 10000.0f, 2.0f);
		 AssertOnePeriod(Enumerable.Range(0, 102).Select(i => g.Execute()).ToArray(), 100, 2.0f);

		 g.Reset();
		 g.SetPeriod(200.0f);
		 float[] p = Enumerable.Range(0, 52).Select(i => g.Execute()).ToArray();
		 AssertOnePeriod(p, 50, 2.0f);

		 g.Reset();
		 // After a Reset the output is expected to start over exactly the same.
		 Assert.Equal(p.Take(10), Enumerable.Range(0, 10).Select(i => g.Execute()));
	  }
   }

   public class FftRealTests
   {
	  const int N = 16;
	  static readonly double[] X = Enumerable.Range(0, N).Select(i => Math.Sin(1.3 * i * i) + 0.25 * i).ToArray();

	  [Fact]
	  public void ExecuteMatchesPlainDft()
	  {
		 var y = new Complex[N / 2 + 1];
		 new FftReal(N).Execute(X, y);
		 for (int k = 0; k <= N / 2; ++k)
		 {
			// This is the reference value, a direct O(N²) sum of X[n]·e^(-2πikn/N) for bin k.
			Complex dft = Enumerable.Range(0, N).Aggregate(Complex.Zero, (s, n) => s + X[n] * Complex.Exp(new Complex(0.0, -2.0 * Math.PI * k * n / N)));
			Assert.True((y[k] - dft).Magnitude < 1e-5, $"bin {k}: {y[k]} != {dft}");
		 }
	  }

	  [Fact]
	  public void ExecuteIFftGivesTheInputBack()
	  {
		 var fft = new FftReal(N);
		 var y = new Complex[N / 2 + 1];
		 var x = new double[N];
		 fft.Execute(X, y);
		 fft.ExecuteIFft(y, x);
		 for (int i = 0; i < N; ++i) { Assert.Equal(X[i], x[i], 5); }
	  }

	  // A timer ticks inside the message box's modal loop and closes whatever box is open.
	  static Exception Construct(int n, out bool shown)
	  {
		 bool seen = false;
		 // This is the Windows Forms timer, so its ticks run on the message loop that the modal
		 // box pumps.
		 using (var timer = new Timer { Interval = 200 })
		 {
			timer.Tick += (s, e) =>
			{
			   foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) { seen = true; f.Close(); }
			};
			timer.Start();
			// Returns null on success or the thrown exception. The finally block sets shown on
			// both paths, true if any form was open at a tick.
			try { new FftReal(n); return null; }
			catch (Exception e) { return e; }
			finally { shown = seen; }
		 }
	  }

	  [Fact]
	  public void SizeNotPowerOfTwoWarnsThenFails()
	  {
		 Assert.Null(Construct(16, out bool shown));
		 Assert.False(shown);
		 // 12 is not a power of two, so the test expects an open form and then an
		 // IndexOutOfRangeException.
		 Assert.IsType<IndexOutOfRangeException>(Construct(12, out shown));
		 Assert.True(shown);
	  }
   }
}
