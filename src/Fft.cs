/*
 * Generates and filters sampled signals and computes a real-input FFT and its inverse. Rosenberg
 * produces a periodic pulse one sample per call, Resonator is a two-pole recursive filter set by a
 * centre frequency and bandwidth, and Radiator is a first-order difference filter; each keeps its
 * own past samples, so one instance serves one stream in order. FftReal builds twiddle and
 * bit-reversal tables once and reuses a work buffer across calls.
 */
using System;
using System.Windows.Forms;
using System.Numerics;

namespace Zentelix.FFT
{
   public class Resonator
   {
	  public struct FrBw
	  {
		 public FrBw(float fr, float bw) { fr_ = fr; bw_ = bw; }
		 public float fr_; public float bw_;
	  };

	  private float piT_;                 // π/サンプリング周波数
	  private float a1_, a2_, b0_;        //Σy[n]=y[n-1]*a1+y[n-2]*a2+x[n]*b0 :ローパスフィルタ
	  private float yn1_, yn2_;           //フィルタの出力 y[n-1],y[n-2]

	  public Resonator(float fr, float bw, float fs)
	  {
		 Initialize(fr, bw, fs);
	  }
	  public Resonator(FrBw fb, float fs)
	  {
		 Initialize(fb.fr_, fb.bw_, fs);
	  }

	  public void Set(float fr, float bw)
	  {
		 // The pole radius is exp(-πbw/fs) and the pole angle is 2πfr/fs. Setting b0 to 1-a1-a2
		 // gives unit gain for a constant input x, because then y = b0·x/(1-a1-a2) = x.
		 a1_ = (float)(2.0 * Math.Exp(-piT_ * bw) * Math.Cos(2.0 * piT_ * fr));
		 a2_ = (float)(-Math.Exp(-2.0 * piT_ * bw));
		 b0_ = 1.0f - a1_ - a2_;
	  }

	  public void Set(FrBw fb)
	  {
		 Set(fb.fr_, fb.bw_);
	  }

	  public void Clear()
	  {
		 yn1_ = yn2_ = 0.0f;
	  }

	  public float Execute(float xin)
	  {     //    Σy[n] = a1y[n-1]+a2*y[n-2]+b0*x[n]
		 float yn = a1_ * yn1_ + a2_ * yn2_ + b0_ * xin;
		 // yn2_ must take the old yn1_ before yn1_ is overwritten.
		 yn2_ = yn1_; yn1_ = yn;
		 return yn;
	  }
	  private void Initialize(float fr, float bw, float fs)
	  {
		 // Set needs piT_, so it is computed first.
		 piT_ = (float)Math.PI / fs;
		 Set(fr, bw);
		 Clear();
	  }
   }

   /// <summary>
   /// 'c'を係数とする１次差分フィルタ
   /// </summary>
   public class Radiator
   {
	  readonly float c1_;
	  float xnM1_;

	  public Radiator(float c = 1.0f)
	  {
		 c1_ = c;
		 xnM1_ = 0.0f;
	  }
	  public float Execute(float xin)
	  {// y[n] = x[n] - c*x[n-1];
		 float yn = xin - c1_ * xnM1_;
		 xnM1_ = xin;
		 return yn;
	  }
   }

   public class Rosenberg
   {
	  readonly float dt_;
	  float period_;
	  float t1_, t2_;
	  float t_;
	  float amp_;

	  public Rosenberg(float f0, float fs, float amp)
	  {
		 dt_ = 1.0f / fs;  // sampling time
		 t_ = 0.0f;
		 amp_ = amp;
		 SetPeriod(f0);
	  }
	  public float Execute()
	  {
		 float v = 0.0f;
		 // The rising part is the cubic 3x²-2x³ over t1_, the falling part is the parabola 1-x²
		 // over t2_, and the rest of the period is zero. For example, f0=100 gives a 10 ms period
		 // with a 4 ms rise and a 1.6 ms fall.
		 if (t_ < t1_)
		 {
			float x = t_ / t1_;
			v = amp_ * (3.0f - 2.0f * x) * x * x;
		 }
		 if (t_ >= t1_ && t_ < t1_ + t2_)
		 {
			float x = (t_ - t1_) / t2_;
			v = amp_ * (1.0f - x * x);
		 }
		 t_ += dt_; // increment of time
		 // Subtracting the period rather than resetting to zero keeps the leftover phase.
		 if (t_ > period_) { t_ -= period_; }
		 return v;
	  }
	  public void SetPeriod(float f0)
	  {
		 period_ = 1.0f / (f0);
		 t1_ = 0.4f / (f0);
		 t2_ = 0.16f / (f0);
	  }
	  public void Reset()
	  {
		 t_ = 0.0f;
	  }
   }

   public class FftReal
   {
	  readonly int N_FFT_;
	  double nInv_;        //1/N
	  Complex[] wTable_;
	  int[] bTable_;
	  Complex[] u_;

	  public FftReal(int n)
	  {
		 N_FFT_ = n;
		 int k = n;
		 while ((k & 1) == 0) { k >>= 1; }
		 // Only a message is shown, and construction continues. For example, n=12 reduces to k=3.
		 if (k != 1) { MessageBox.Show("データ数が２のべき乗ではありません"); }

		 wTable_ = new Complex[n / 2];
		 bTable_ = new int[n];
		 u_ = new Complex[n];
		 nInv_ = 1.0 / N_FFT_;
		 Complex omega = new Complex(0.0, -2.0f * (float)Math.PI / n);
		 for (int i = 0; i < n / 2; ++i)
		 {
			wTable_[i] = Complex.Exp(omega * i);
		 }
		 int l = n / 2;
		 bTable_[0] = 0;
		 // This builds the bit-reversal permutation by doubling. For n=8 it gives 0,4,2,6,1,5,3,7.
		 for (int i = 1; i < n; i *= 2)
		 {
			for (int j = 0; j < i; ++j)
			{
			   bTable_[j + i] = bTable_[j] + l;
			}
			l /= 2;
		 }
	  }

	  /// <summary>
	  /// FFTを実行する
	  /// </summary>
	  /// <param name="x">実数配列 x[0]から x[N-1]</param>
	  /// <param name="y">結果の格納 複素数</param>
	  public void Execute(double[] x, Complex[] y)
	  {     // 入力は実数系列
		 for (int i = 0; i < N_FFT_; ++i)
		 {
			u_[i] = new Complex(x[i], 0.0);
		 }
		 // The last stage of length-2 butterflies is done inline below, and the results sit in
		 // bit-reversed order.
		 ExceptLast();

		 y[0] = u_[0] + u_[1];
		 // Position 1 holds bin N/2, since bTable_[1] is N/2.
		 y[N_FFT_ / 2] = u_[0] - u_[1];
		 for (int i = 2; i < N_FFT_; i += 2)
		 {
			u_[i] = u_[i] + u_[i + 1];
		 }
		 for (int i = 1; i < N_FFT_ / 2; ++i)
		 {
			y[i] = u_[bTable_[i]];
		 }
	  }

	  public void ExecuteIFft(Complex[] y, double[] x)
	  {
		 int n2 = N_FFT_ / 2;
		 // The upper half is filled by conjugate symmetry, so only bins 0..N/2 of y are read.
		 for (int i = 0; i <= n2; i++)
		 {
			u_[i] = y[i];
		 }
		 for (int i = n2 + 1; i < N_FFT_; i++)
		 {
			u_[i] = Complex.Conjugate(y[N_FFT_ - i]);
		 }
		 // A forward transform of the spectrum yields N·x[-n], so Index maps the outputs back to
		 // time order.
		 ExceptLast();
		 x[0] = nInv_ * (u_[0].Real + u_[1].Real);
		 x[n2] = nInv_ * (u_[0].Real - u_[1].Real);
		 for (int i = 2; i < N_FFT_; i += 2)
		 {
			x[Index(i)] = nInv_ * (u_[i].Real + u_[i + 1].Real);
			x[Index(i + 1)] = nInv_ * (u_[i].Real - u_[i + 1].Real);
		 }
	  }

	  private void ExceptLast()
	  {
		 int n2 = N_FFT_ / 2;
		 // Each pass halves the block size n2 and doubles the twiddle stride l. It stops before n2
		 // reaches 1; for n=8 it runs the passes with n2=4 and n2=2.
		 for (int l = 1; l < N_FFT_ / 2; l *= 2)
		 {
			int m = n2 * 2;
			int t = 0;
			while (t < N_FFT_)
			{
			   int k = 0;
			   for (int j = t; j < t + n2; j++)
			   {
				  Complex tmp = u_[j + n2];
				  u_[j + n2] = (u_[j] - tmp) * wTable_[k];
				  u_[j] = u_[j] + tmp;
				  k += l;
			   }
			   t += m;
			}
			n2 /= 2;
		 }
	  }
	  /// <param name="n">対象のインデックス</param>
	  /// <returns>計算されたインデックス</returns>
	  private int Index(int n)
	  {
		 return N_FFT_ - bTable_[n];
	  }
   }	// FftReal class end
}	// Zentelix.FFT namespace end
