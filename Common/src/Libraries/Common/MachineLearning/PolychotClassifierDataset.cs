/*
 * Stores grouped training examples for multinomial logistic regression in flat chunked arrays, and
 * evaluates the weighted negative log likelihood and its gradient for a parameter vector. Data
 * must arrive in order: BeginTraining; then for each group BeginGroup, one
 * BeginExample/features/EndExample run per candidate outcome, and EndGroup; and finally
 * EndTraining, which appends end markers and sizes the feature space. Each group must have exactly
 * one correct example. ValueAt splits the groups across threads; each thread sums its share of the
 * value and adds its gradient terms into the shared delta array through an atomic add.
 */
namespace Common.MachineLearning
{
using System;
using System.Collections.Generic;
using System.Threading;
using Common.Collections;
using Common.Text;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;

/// <summary>
/// Dataset for a polychotomous log-linear model (multinomial logistic regression).
/// </summary>
public class PolychotClassifierDataset : IDifferentiableFunction
{
public int ThreadCount = 1;

/// <summary>
/// Each feature count is one more than the largest index seen. Binary weights occupy
/// theta[0..m_iMaxBinaryFeature), and real weights follow, shifted by m_iMaxBinaryFeature.
/// </summary>
protected int m_iMaxBinaryFeature;
protected int m_iMaxRealFeature;
protected int m_iMaxOutcomes;
protected int m_iCurrentOutcomes;
protected bool m_fSawCorrect;
/// <summary>
/// Holds the start position in m_lpExamples of each group, plus a final end marker, so group i
/// spans [m_liGroups[i], m_liGroups[i + 1]).
/// </summary>
protected List<int> m_liGroups;
protected List<double> m_ldGroupWeights;
/// <summary>
/// For each example, holds its start offsets into the binary and real feature arrays; the next
/// entry gives where its features stop.
/// </summary>
protected ChunkedArray<Pair<int, int>> m_lpExamples;
protected ChunkedArray<bool> m_lbExampleCorrect;
protected ChunkedArray<int> m_liBinaryFeatures;
protected ChunkedArray<Pair<int, double>> m_lpRealFeatures;
protected double[] m_probs;

public void BeginTraining()
{
m_liGroups = new List<int>();
m_ldGroupWeights = new List<double>();
m_lbExampleCorrect = new ChunkedArray<bool>(1048576);
m_lpExamples = new ChunkedArray<Pair<int, int>>(1048576);
m_liBinaryFeatures = new ChunkedArray<int>(1048576);
m_lpRealFeatures = new ChunkedArray<Pair<int, double>>(1048576);
}

/// <summary>
/// should be called after all examples are added.
/// </summary>
public void EndTraining()
{
// add terminal positions
m_liGroups.Add(m_lpExamples.Count);
// This end marker lets the last example's feature range be read from m_lpExamples[m + 1], just
// like every other example's.
m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));

// Example: binary features 3 and 7 give m_iMaxBinaryFeature 8, so real feature 2 then uses theta
// index 10.
m_iMaxBinaryFeature = 0;
for (int i = 0; i < m_liBinaryFeatures.Count; i++)
{
if (m_liBinaryFeatures[i] >= m_iMaxBinaryFeature)
{
m_iMaxBinaryFeature = m_liBinaryFeatures[i] + 1;
}
}

m_iMaxRealFeature = 0;
for (int i = 0; i < m_lpRealFeatures.Count; i++)
{
if (m_lpRealFeatures[i].First >= m_iMaxRealFeature)
{
m_iMaxRealFeature = m_lpRealFeatures[i].First + 1;
}
}

m_probs = new double[m_iMaxOutcomes * 2];
Logger.WriteLine("groups               : {0}", m_liGroups.Count - 1);
Logger.WriteLine("examples             : {0}", m_lpExamples.Count - 1);
Logger.WriteLine("binary features      : {0}", m_iMaxBinaryFeature);
Logger.WriteLine("real-valued features : {0}", m_iMaxRealFeature);
}

/// <summary>
/// Opens a group at the current example count; the weight later scales both this group's value and
/// its gradient.
/// </summary>
public void BeginGroup(double dWeight)
{
m_liGroups.Add(m_lpExamples.Count);
m_ldGroupWeights.Add(dWeight);
m_iCurrentOutcomes = 0;
m_fSawCorrect = false;
}

public void EndGroup()
{
if (!m_fSawCorrect)
{
throw new Exception("invalid group -- no correct answer!");
}
// m_iMaxOutcomes ends up as the largest example count of any group and sizes the per-thread score
// buffers.
m_iMaxOutcomes = Math.Max(m_iMaxOutcomes, m_iCurrentOutcomes);
}

/// <summary>
/// Features added after this call, up to the next BeginExample or EndTraining, belong to this
/// example.
/// </summary>
public void BeginExample(bool fCorrect)
{
if (fCorrect)
{
if (m_fSawCorrect)
{
throw new Exception("invalid group -- multiple correct answers!");
}
m_fSawCorrect = true;
}
m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));
m_lbExampleCorrect.Add(fCorrect);
}

public void EndExample() 
{
m_iCurrentOutcomes++;
}

public void AddBinaryFeature(int f)
{
m_liBinaryFeatures.Add(f);
}

public void AddBinaryFeatures(IEnumerable<int> e)
{
foreach (int f in e)
{
m_liBinaryFeatures.Add(f);
}
}

public void AddRealFeatures(IEnumerable<Pair<int, double>> pe)
{
foreach (Pair<int, double> p in pe)
{
m_lpRealFeatures.Add(p);
}
}

public void AddRealFeature(int f, double v)
{
m_lpRealFeatures.Add(new Pair<int, double>(f, v));
}

public int BinaryFeatures
{
get
{
return m_iMaxBinaryFeature;
}
}

public int RealFeatures
{
get
{
return m_iMaxRealFeature;
}
}

public int Dimension
{
get
{
return m_iMaxRealFeature + m_iMaxBinaryFeature;
}
}

public void LogStatistics()
{
Logger.WriteLine("Binary feature types  : {0}", m_iMaxBinaryFeature);
Logger.WriteLine("Real feature types    : {0}", m_iMaxRealFeature);
Logger.WriteLine("Example groups        : {0}", m_liGroups.Count - 1);
Logger.WriteLine("Examples              : {0}", m_lpExamples.Count - 1);
Logger.WriteLine("Binary feature tokens : {0}", m_liBinaryFeatures.Count);
Logger.WriteLine("Real feature tokens   : {0}", m_lpRealFeatures.Count);
Logger.WriteLine("Max examples per group: {0}", m_iMaxOutcomes);
}

/// <summary>
/// Compute the log likelihood at some value of theta, using the current training set.
/// </summary>
/// <param name="theta">The theta.</param>
/// <param name="delta">The delta.</param>
/// <returns>The negative log likelihood of the current example set at theta</returns>
public double ValueAt(double[] theta, double[] delta)
{
// A negative ThreadCount means one thread per processor.
int threads = ThreadCount < 0 ? Environment.ProcessorCount : ThreadCount;
return NegativeLogLikelihood(theta, delta, threads);
}

public class LogLikelihoodHelper
{
public double[] theta;
public double[] delta;
public int ThreadCount;
public int Rank;
public double dValue;
public Exception InnerException;

public LogLikelihoodHelper(double[] thetaValues, int threadCount, int rank, double[] deltaValues)
{
this.theta = thetaValues;
this.delta = deltaValues;
this.ThreadCount = threadCount;
this.Rank = rank;
}
};

/// <summary>
/// Each helper gets a rank and handles the groups whose index modulo nThreads equals that rank; all
/// helpers share the same theta and delta arrays. After all threads join, the first recorded worker
/// exception, in rank order, is rethrown wrapped; otherwise the partial values are summed.
/// </summary>
public double NegativeLogLikelihood(double[] theta, double[] delta, int nThreads)
{
double dValue = 0;
Thread[] threads = new Thread[nThreads];
LogLikelihoodHelper[] helpers = new LogLikelihoodHelper[nThreads];
for (int i = 0; i < nThreads; i++)
{
LogLikelihoodHelper ll = new LogLikelihoodHelper(theta, nThreads, i, delta);
helpers[i] = ll;
threads[i] = new Thread(() => GroupNegativeLogLikelihood(ll));
threads[i].Start();
}
foreach (Thread th in threads)
{
th.Join();
}
for (int i = 0; i < helpers.Length; i++)
{
LogLikelihoodHelper h = helpers[i];
if (h.InnerException != null)
{
throw new Exception(string.Format("Caught exception during computation of gradient from thread rank {0}", i), h.InnerException);
}
dValue += h.dValue;
}

return dValue;
}

/// <summary>
/// For each group owned by this rank, adds weight*(logZ - correct score) to the value. It also adds
/// weight*(p(m) - [m correct])*x to delta for each feature value x of each example m, where p is
/// the normalized probability. Delta is added to, never cleared.
/// </summary>
public void GroupNegativeLogLikelihood(LogLikelihoodHelper llHelper)
{
try
{
double[] ldProbs = new double[m_iMaxOutcomes * 2];
for (int i = 0; i < m_liGroups.Count - 1; i++)
{
if (i % llHelper.ThreadCount == llHelper.Rank)
{
double weight = m_ldGroupWeights[i];

// APPROACH: solve for log p(y)
// log p(y) = log exp(f(y)) - log (exp(f(0)) + ... + exp(f(k)))
// = f(y) - log (exp(f(0)) + ... + exp(f(k)))
// let L = log (exp(f(0)) + ... + exp(f(k)))
// = L(0) + log (exp(f(0) - L(0)) + ... + exp(f(k) - L(0)))
//
// d/d theta_i log p(y) = [x_i f_i(y)] - sum_y' exp(f_i(y')) [x_i f_i(y')] / sum_y' exp(f(y'))
// = [x_i f_i(y)] - sum_y' exp(f_i(y')) [x_i f_i(y')] / exp L(0)

int iK = 0;
double dLogZy = 0, dThisVal, dExpZ;

// An example's score is the sum of its binary weights plus each real weight times its value; the
// correct example's score is subtracted from dLogZy.
for (int m = m_liGroups[i]; m < m_liGroups[i + 1]; m++)
{
dThisVal = 0;

Pair<int, int> boundaryFirstExample = m_lpExamples[m], boundarySecondExample = m_lpExamples[m + 1];

for (int j = boundaryFirstExample.First; j < boundarySecondExample.First; j++)
{
dThisVal += llHelper.theta[m_liBinaryFeatures[j]];
}

for (int j = boundaryFirstExample.Second; j < boundarySecondExample.Second; j++)
{
dThisVal += llHelper.theta[m_lpRealFeatures[j].First + m_iMaxBinaryFeature] * m_lpRealFeatures[j].Second;
}

if (m_lbExampleCorrect[m])
{
dLogZy -= dThisVal;
}

ldProbs[iK++] = dThisVal;
}

// The result is the log normalizer, so the next loop turns scores into probabilities; e.g. scores
// 0 and ln 3 give 0.25 and 0.75.
double dLogZ = MathExt.SoftMax(ldProbs, iK);
dLogZy += dLogZ;
llHelper.dValue += dLogZy * weight;

// update delta vector

for (int k = 0; k < iK; k++)
{
ldProbs[k] = Math.Exp(ldProbs[k] - dLogZ);
}

// m2 reads ldProbs in the same example order as the scoring loop.
int m2 = 0;
for (int j = m_liGroups[i]; j < m_liGroups[i + 1]; j++)
{
dExpZ = ldProbs[m2++];

Pair<int, int> boundaryFirstExample = m_lpExamples[j], boundarySecondExample = m_lpExamples[j + 1];

for (int k = boundaryFirstExample.First; k < boundarySecondExample.First; k++)
{
GradientSafeAdd(ref llHelper.delta[m_liBinaryFeatures[k]], dExpZ * weight);
}

for (int k = boundaryFirstExample.Second; k < boundarySecondExample.Second; k++)
{
GradientSafeAdd(ref llHelper.delta[m_lpRealFeatures[k].First + m_iMaxBinaryFeature], dExpZ * m_lpRealFeatures[k].Second * weight);
}

// The correct example also gets -weight times its feature values, which yields the
// probability-minus-indicator gradient.
if (m_lbExampleCorrect[j])
{
for (int k = boundaryFirstExample.First; k < boundarySecondExample.First; k++)
{
GradientSafeAdd(ref llHelper.delta[m_liBinaryFeatures[k]], -weight);
}
for (int k = boundaryFirstExample.Second; k < boundarySecondExample.Second; k++)
{
GradientSafeAdd(ref llHelper.delta[m_lpRealFeatures[k].First + m_iMaxBinaryFeature], -m_lpRealFeatures[k].Second * weight);
}
}
}
}
}
}
catch (Exception ex)
{
// The exception is stored so NegativeLogLikelihood can rethrow it after the join.
llHelper.InnerException = ex;
}
}

/// <summary>
/// Adds to a shared delta entry without a lock: it reads the entry, computes the sum, and retries
/// whenever Interlocked.CompareExchange shows that another thread changed the entry in between.
/// </summary>
private void GradientSafeAdd(ref double addend, double incrementValue)
{
double dStart, dEnd;
do
{
dStart = addend;
dEnd = dStart + incrementValue;
} while (!dStart.Equals(Interlocked.CompareExchange(ref addend, dEnd, dStart)));
}
}
}
