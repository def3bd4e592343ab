/*
 * Clusters weighted items around K representative items using a metric supplied by the caller,
 * tries ten starting choices and keeps the cheapest result. Each run alternates two steps. First,
 * every item is assigned to its nearest representative, with distance scaled by that item's
 * weight. Then each representative is replaced by the cluster member whose weighted squared
 * distances to the other members have the smallest sum. A run stops as soon as the total
 * assignment cost repeats the previous pass, and Reps, Classes and Cost are set from the best run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;
using Common.Numeric;
using Common.Utils;

namespace Common.MachineLearning
{
    public class KMedioids<T>
    {
        public interface IMetric
        {
            double Distance(T t1, T t2);
        }

        /// <summary>
        /// lt pairs each item with its weight. The first run indexes the K heaviest items, so lt
        /// must hold at least K items.
        /// </summary>
        public KMedioids(List<Pair<T, double>> lt, IMetric m, int K)
        {
            Logger.WriteLine("Clustering {0} elements into {1} clusters", lt.Count, K);
            for (int iRestart = 0; iRestart < 10; iRestart++)
            {
                double dTotalWeight = 0;
                int[] rgi;
                if (iRestart == 0)
                {
                    rgi = new int[K];
                    int[] rgi2 = new int[lt.Count];
                    for (int i = 0; i < lt.Count; i++)
                    {
                        dTotalWeight += lt[i].Second;
                        rgi2[i] = i;
                    }
                    // Sorts indices by descending weight; e.g. weights 1, 5, 3 give the order 1,
                    // 2, 0.
                    Array.Sort(rgi2, (x, y) => Math.Sign(lt[y].Second - lt[x].Second));
                    for (int i = 0; i < K; i++)
                    {
                        Logger.WriteLine(lt[rgi2[i]].Second.ToString());
                        rgi[i] = rgi2[i];
                    }
                }
                else
                {
                    // Later runs draw K starting indices from a SamplingCollection built with K
                    // and the run number.
                    SamplingCollection<int> sc = new SamplingCollection<int>(K, iRestart);
                    for (int i = 0; i < lt.Count; i++)
                    {
                        sc.AddToSample(i);
                        dTotalWeight += lt[i].Second;
                    }
                    rgi = new int[K];
                    int iBack = 0;
                    foreach (int i in sc.SampledSet)
                        rgi[iBack++] = i;
                }
                Logger.WriteLine("Total weight is {0}", dTotalWeight);
                List<int>[] rgiClasses = new List<int>[K];
                for (int i = 0; i < K; i++)
                    rgiClasses[i] = new List<int>();
                Logger.WriteLine("{0,8} {1,8} {2,8} {3,15} {4,15} {5,15}", "min", "max", "stdev", "assigncompares", "cost", "repcompares");
                Logger.WriteLine("==========================================================================");
                double dOldCost = double.PositiveInfinity;
                int cTimesEqual = 0;
                while (true)
                {
                    int cAssignCompares = 0;
                    double cost = 0;
                    for (int i = 0; i < lt.Count; i++)
                    {
                        Argmax<double, int> amMin = new Argmax<double, int>();
                        for (int j = 0; j < K; j++)
                        {
                            // Distances are negated so the Argmax picks the nearest
                            // representative, and cost adds back the positive weighted distance.
                            amMin.Update( -m.Distance(lt[i].First, lt[rgi[j]].First) * lt[i].Second, j);
                            cAssignCompares++;
                        }
                        rgiClasses[amMin.Backtrace].Add(i);
                        cost -= amMin.Value;
                    }
                    OneVarStats ovs = new OneVarStats();
                    for (int i = 0; i < K; i++)
                        ovs.AddItem(rgiClasses[i].Count);
                    Logger.WriteLine("{0,8} {1,8} {2,8:0.0} {3,15} {4,15:0.00} ", 
                        ovs.Min, ovs.Max, ovs.Stdev, cAssignCompares, cost);
                    Logger.Flush();
                    // The first repeat of the cost ends the run, since cTimesEqual reaches 1 at
                    // once. The break comes before the update step, so rgiClasses still holds the
                    // final assignment and rgi the representatives that produced it.
                    if (cost == dOldCost)
                    {
                        if (++cTimesEqual >= 1)
                        {
                            Logger.WriteLine();
                            break;
                        }
                    }
                    else
                        cTimesEqual = 0;
                    dOldCost = cost;
                    int cCenterCompares = 0;
                    for (int i = 0; i < K; i++)
                    {
                        // Find item in class with minimum distance from other items.
                        Argmax<double, int> amMin = new Argmax<double, int>();
                        foreach (int ii in rgiClasses[i])
                        {
                            double dist = 0;
                            foreach (int jj in rgiClasses[i])
                            {
                                cCenterCompares++;
                                // Each term is the distance times the other member's weight,
                                // squared and subtracted, so a larger dist means a closer
                                // candidate; e.g. distance 2 and weight 3 subtract 36.
                                double dj = m.Distance(lt[ii].First, lt[jj].First) * lt[jj].Second;                                
                                dist -= dj * dj;
                                // dist only falls as terms are subtracted. Once it is below the
                                // best value kept, the candidate cannot win, so the rest of its
                                // sum is skipped.
                                if (amMin.Initialized && dist < amMin.Value)
                                    break;
                            }
                            amMin.Update(dist, ii);
                        }
                        rgi[i] = amMin.Backtrace;
                        // Cleared so the next assignment pass refills each class from empty.
                        rgiClasses[i].Clear();
                    }
                    Logger.WriteLine("{0,15}", cCenterCompares);
                }
                // Cost divided by the summed weights, e.g. cost 50 over weight 20 gives 2.5.
                Logger.WriteLine("Average distance from medioid: {0}", dOldCost / dTotalWeight);
                // Strict comparison keeps the earlier run on a tie. Each run allocates its own
                // arrays, so storing references does not share them across runs.
                if (dOldCost < Cost)
                {
                    Cost = dOldCost;
                    Reps = rgi;
                    Classes = rgiClasses;
                }
            }
        }

        public int[] Reps;
        public List<int>[] Classes;
        public double Cost = double.PositiveInfinity;
    }    
}
