/*
 * Provides the step logic for the fixed-activity solver. Species with a fixed activity are left
 * out of the step bounds and the trial amounts; their amounts are instead set from the remaining
 * free amount in their phase. CalculateMaxT and CalculateMinTChangesBasis give the step range.
 * CalculateVByT gives the slope at a trial step, scaling free species' log fractions by
 * leftActivityInPhase. MakeMove applies the step to free species and then rescales every
 * fixed-activity species. An unbounded step does not move anything; it flags the affected species
 * in unlimitedValue instead.
 */
using System;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    abstract class DirectionFixedActivityBase : DirectionBase
    {
        protected SolverFixedActivity solverFA;

        public DirectionFixedActivityBase(SolverFixedActivity solver) : base(solver)
        {
            solverFA = solver;
        }

        /// <summary>
        /// This is the same ratio test as the cell-equilibrium version, but fixed-activity species
        /// are skipped. If nothing in the list decreases, maxT keeps the UNLIMITED_RESULT marker.
        /// </summary>
        protected sealed override void CalculateMaxT()
        {
            indexMoveOut = -1;
            // UNLIMITED_RESULT stands for an unbounded step; MakeMove tests this exact value.
            maxT = SolverFixedActivity.UNLIMITED_RESULT;
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int index = arrChangesIndexes[i];
                if (solverFA.IsSpecieFixedActivity(index)) continue;
                if (deltaResult[index] >= 0.0) continue;
                if (solver.result[index] == 0.0)
                {
                    maxT = 0.0;
                    indexMoveOut = index;
                    break;
                }
                double tValue = -solver.result[index] / deltaResult[index];
                if (maxT > tValue)
                {
                    maxT = tValue;
                    indexMoveOut = index;
                }
            }
        }

        /// <summary>
        /// For each phase, sums the free species' amounts (left) and their deltas (fa), and bounds
        /// t by minimalChangeBasis·left/|fa|. For example, left 4, fa −2 and minimalChangeBasis 0.1
        /// give 0.2. A phase with no free amount and a nonzero fa gives 0.
        /// </summary>
        protected sealed override double CalculateMinTChangesBasis()
        {
            double minT = double.MaxValue;
            for (int i = 0; i < solver.nf; i++)
            {
                int firstSpecie = solver.firstSpecieInPhase[i];
                int size = solver.sizePhase[i];
                double left = 0;
                double fa = 0;
                for (int j = 0; j < size; j++)
                {
                    int index = firstSpecie + j;
                    if (!solverFA.IsSpecieFixedActivity(index))
                    {
                        fa += deltaResult[index];
                        left += solver.result[index];
                    }
                }
                if (fa != 0)
                    minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * left / fa));
            }
            for (int i = 0; i < solver.m; i++)
            {
                int index = solver.indexBasisColumn[i];
                // Fixed-activity basis columns do not limit the step.
                if (!solverFA.IsSpecieFixedActivity(index) && deltaResult[index] != 0)
                    minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * solver.result[index] / deltaResult[index]));
            }
            return minT;
        }

        /// <summary>
        /// Returns the slope sum(coeff·delta) at step t. Fixed-activity species stay at zero in the
        /// trial arrays and are not counted in phase totals. Trial amounts below ZERO_VALUE,
        /// negatives included, become zero.
        /// </summary>
        protected override double CalculateVByT(double t)
        {
            double[] result = new double[solver.nm];

            double[] resultPhase = new double[solver.nf];
            for (int i = 0; i < solver.nm; i++)
            {
                if (!solverFA.IsSpecieFixedActivity(i))
                {
                    double res = solver.result[i] + deltaResult[i] * t;
                    if (res < SolverBase.ZERO_VALUE) res = 0;
                    result[i] = res;
                    if (solver.indexPhase[i] < solver.nf)
                        resultPhase[solver.indexPhase[i]] += res;
                }
            }
            double v = 0;
            for (int idx = 0; idx < countChangesIndexes; idx++)
            {
                int i = arrChangesIndexes[idx];
                int indexPhase = solver.indexPhase[i];
                double resultCoeff = solver.cc[i];
                // In a big phase, a fixed species adds log(specieActivityExtend). A free species
                // adds log(x·leftActivity/total), or log(leftActivity) when the free total is
                // zero. Outside big phases, only fixed species get a log term.
                if (solver.isBigPhase[indexPhase])
                {
                    if (solverFA.IsSpecieFixedActivity(i))
                        resultCoeff += Math.Log(solverFA.specieActivityExtend[i]);
                    else if (resultPhase[indexPhase] == 0)
                        resultCoeff += Math.Log(solverFA.leftActivityInPhase[indexPhase]);
                    else if (result[i] == 0)
                        resultCoeff += Math.Log(SolverBase.ZERO_VALUE * solverFA.leftActivityInPhase[indexPhase] / resultPhase[indexPhase]);
                    else
                        resultCoeff += Math.Log(result[i] * solverFA.leftActivityInPhase[indexPhase] / resultPhase[indexPhase]);
                }
                else if (solverFA.IsSpecieFixedActivity(i))
                    resultCoeff += Math.Log(solverFA.specieActivityExtend[i]);
                v += resultCoeff * deltaResult[i];
            }
            return v;
        }

        protected override double CalculateVByTPositiveX(double t, double deltaA, int countChangesIndexes2, int[] arrChangesIndexes2)
        {
            return CalculateVByT(t);
        }

        protected sealed override void MakeMove(double t)
        {
            Log.AddLogDetails(sb => { sb.Append("make move ").Append(this); });
            // For an unbounded step, the free species in the list are flagged and no amount
            // changes.
            if (t == SolverFixedActivity.UNLIMITED_RESULT)
            {
                for (int i = 0; i < countChangesIndexes; i++)
                {
                    int index = arrChangesIndexes[i];
                    if (!solverFA.IsSpecieFixedActivity(index))
                        solverFA.unlimitedValue[index] = true;
                }
                return;
            }
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int j = arrChangesIndexes[i];
                if (!solverFA.IsSpecieFixedActivity(j))
                {
                    double v = solver.result[j] + deltaResult[j] * t;
                    // Free amounts below ZERO_VALUE, negatives included, become zero.
                    if (v < SolverBase.ZERO_VALUE) v = 0;
                    solver.result[j] = v;
                }
            }
            // Runs after every free amount has moved, because each phase's free total must reflect
            // the whole step.
            for (int indexPhase = 0; indexPhase < solver.nf; indexPhase++)
            {
                int firstSpecie = solver.firstSpecieInPhase[indexPhase];
                int size = solver.sizePhase[indexPhase];
                double left = 0;
                for (int i = 0; i < size; i++)
                {
                    int j = firstSpecie + i;
                    if (!solverFA.IsSpecieFixedActivity(j))
                        left += solver.result[j];
                }
                // Each fixed-activity species is rescaled to activity * specieActivityExtend. The
                // part of that change not explained by the delta is accumulated in
                // deltaSpecieWithFA. A phase whose fixed activities leave nothing holds no amount.
                double leftActivity = solverFA.leftActivityInPhase[indexPhase];
                // For example, left 3 with leftActivity 0.6 gives activity 5, so a species with
                // specieActivityExtend 0.2 is set to 1.0.
                double activity = leftActivity > 0 ? left / leftActivity : 0;
                for (int i = 0; i < size; i++)
                {
                    int j = firstSpecie + i;
                    if (solverFA.IsSpecieFixedActivity(j))
                    {
                        double v = activity * solverFA.specieActivityExtend[j];
                        if (v < SolverBase.ZERO_VALUE) v = 0;
                        double deltaV = v - solver.result[j];
                        deltaV -= deltaResult[j] * t;
                        solverFA.deltaSpecieWithFA[j] += deltaV;
                        solver.result[j] = v;
                    }
                }
            }
        }
    }
}
