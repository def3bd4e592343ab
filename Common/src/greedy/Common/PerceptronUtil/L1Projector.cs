using System;

namespace Common.PerceptronUtil
{
    class L1Projector
    {
        /// <summary>
        /// Counts the calls that actually projected. The counter is static, so it is shared by
        /// every caller.
        /// </summary>
        public static int iProjected = 0;
        /** 
 * Projects x onto the L_1 ball with radius "radius". Moves a coefficient to zero on the way
 * when it crosses it. Releases the features in the weight vector if the weight is zero.
 */        
public static void ProjectOntoL1Ball(double[] x, double radius, FeatVoc fvoc)
{
    // absx is handed to GetTheta, which reorders it, so x keeps its original order.
    double[] absx = new double[x.Length];
    double normOfx = 0;
    for(int j=0; j<x.Length; ++j)
    {
        normOfx += absx[j] = Math.Abs(x[j]);
    }
    // A norm strictly below radius leaves x untouched. A norm equal to radius still goes through
    // projection.
    if(normOfx < radius){ return; }
    iProjected++;

    // Every coefficient moves toward zero by theta, and those inside [-theta, theta) become zero.
    // Example: x=[3,-1,0.5], radius 2 gives theta 1 and result [2,0,0], whose L1 norm is 2.
    double theta = GetTheta(absx, radius);
    for(int j=0; j<x.Length; ++j)
    {
        if(x[j] < -theta)
        {
            x[j] += theta;
        }
        else if(x[j] < theta)
        {
            x[j] = 0;
            fvoc.Release(j);
        }
        else
        {
            x[j] -= theta;
        }
    }
}
//computes theta
static double GetTheta(double[] values, double radius)
    {
        /**
         * For optimization reasons, data is ordered as follows:
         * - The first (in whatever order) elements of values are the same as in the input.
         * - The next s-1 elements are the biggest elements that will be made zero. 
         * - The last n-s+1 elements are all the other elements.
         */
        int start = 0;
        int end = values.Length;
        double sum = 0;
        int s = 0;//number of elements that will be set to zero
        double theta;

        int size = end - start;
        // A randomized quickselect uses the median of three random samples as pivot, so no fixed
        // input order forces the worst-case partitions.
        while( size >= 20 )
        {
            double x = values[rand.Next(size) + start];
            double y = values[rand.Next(size) + start];
            double z = values[rand.Next(size) + start];

            double median;
            if(x <= y)
            {
                if(y <= z){ median = y; }
                else if(z <= x){ median = x; }
                else{ median = z; }
            }
            else
            {
                if(y >= z){ median = y; }
                else if(z >= x){ median = x; }
                else{ median = z; }
            }

            int lower = start;
            int upper = end;
            double lowerSum = sum;
            while(lower < upper)
            {
                double val = values[lower];
                // Values above the pivot are moved to [start, lower) and the rest to the back.
                // Values equal to the pivot alternate sides by parity, so a run of equal values
                // still shrinks the range.
                if(val > median || (val == median && (upper - lower) % 2 == 0))
                { //we include elements equal to the median sometimes to avoid corner cases
                    lowerSum += val;
                    ++lower;
                }
                else
                {
                    --upper;
                    values[lower] = values[upper];
                    values[upper] = val;
                }
            }
            int lowerS = s + (lower - start);
            { //See if median will work.
                // This is the L1 mass removed if theta were the median. If it already reaches
                // radius, theta lies above the median, so only the front part is kept. Otherwise
                // every front element is known to exceed theta and is folded into sum and s.
                double lowerWork = lowerSum - lowerS * median;
                if(lowerWork >= radius)
                {
                    end = upper;
                }
                else
                {
                    sum = lowerSum;
                    s = lowerS;
                    start = lower;
                }
            }
            size = end - start;
        }

        // Unoptimized and inefficient for at most 19 elements.
        {
            for(int i = start; i < end; ++i)
            {
                int max = i;
                // Find maximum
                for(int j = i + 1; j < end; ++j)
                {
                    if(values[j] > values[max])
                        max = j;
                }
                double xmax = values[max];
                // For the sake of time efficiency this is the part that limits us to values being
                // the same.
                double curSum = sum + xmax;
                // This stops once subtracting xmax from each of the s+1 largest removes at least
                // radius, meaning xmax will itself be zeroed.
                if(curSum - (s + 1) * xmax >= radius)
                {
                    break;
                }
                ++s;
                sum = curSum;
                // Swap i and maxI
                values[max] = values[i];
                values[i] = xmax;
            }
        }

        // theta is the sum of the s surviving largest values minus radius, spread evenly: (3-2)/1
        // = 1 in the example above.
        theta = (sum - radius) / s;
        return theta;
    }

    private static Random rand = new Random();
    }
}
