/*
 * Builds 1024 samples of a synthetic vowel, one Rosenberg sample at a time through three
 * resonators in series and the radiator. It then takes the real FFT, prints the five tallest local
 * maxima of the magnitude in Hz and dB, inverts the spectrum and prints the largest sample
 * difference.
 */
using System;
using System.Linq;
using System.Numerics;
using Zentelix.FFT;

// Synthesizes a short vowel "a" (glottal source -> formants -> lip radiation), then takes its
// spectrum with FftReal and turns it back into samples.
class Program
{
   static void Main()
   {
	  const float fs = 10000.0f;
	  const int n = 1024;
	  var source = new Rosenberg(125.0f, fs, 1.0f);
	  var formants = new[] {
		 new Resonator(new Resonator.FrBw(800.0f, 80.0f), fs),
		 new Resonator(new Resonator.FrBw(1200.0f, 90.0f), fs),
		 new Resonator(new Resonator.FrBw(2500.0f, 120.0f), fs) };
	  var lips = new Radiator(0.98f);

	  double[] wave = new double[n];
	  for (int i = 0; i < n; ++i)
	  {
		 float v = source.Execute();
		 foreach (var f in formants) { v = f.Execute(v); }
		 wave[i] = lips.Execute(v);
	  }

	  var fft = new FftReal(n);
	  // A real input of n samples gives n/2+1 bins, from 0 Hz up to fs/2; here that is 513 bins.
	  var spectrum = new Complex[n / 2 + 1];
	  fft.Execute(wave, spectrum);
	  Console.WriteLine("Strongest spectral peaks ({0} samples at {1} Hz):", n, fs);
	  // The range 1..n/2-1 keeps k-1 and k+1 inside the array. The strict > on the left and >= on
	  // the right count a flat top only once.
	  var peaks = Enumerable.Range(1, n / 2 - 1)
		 .Where(k => spectrum[k].Magnitude > spectrum[k - 1].Magnitude && spectrum[k].Magnitude >= spectrum[k + 1].Magnitude)
		 .OrderByDescending(k => spectrum[k].Magnitude).Take(5);
	  foreach (int k in peaks)
	  {
		 // Bin k sits at k*fs/n Hz, with a spacing of about 9.77 Hz. For example, bin 82 is 800.8
		 // Hz.
		 Console.WriteLine("  {0,7:F1} Hz  {1,6:F1} dB", k * fs / n, 20.0 * Math.Log10(spectrum[k].Magnitude));
	  }

	  double[] back = new double[n];
	  fft.ExecuteIFft(spectrum, back);
	  Console.WriteLine("Round-trip error (max |x - IFFT(FFT(x))|): {0:E2}", wave.Zip(back, (a, b) => Math.Abs(a - b)).Max());
   }
}
