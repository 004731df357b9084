/*
 * Provides a direction that moves a whole phase, for the fixed-activity solver. An empty phase is
 * introduced with a composition z, where each free species' z is exp(−potential − cc) from the
 * current basis potentials and each fixed species' z is its fixed activity extension. An occupied
 * phase is instead shrunk in proportion to its current amounts. The caller uses SetPhase, then
 * PreCheck, which decides feasibility and builds deltaResult, then CalculateRangeT. ReplaceBasis
 * swaps one basis column when a phase is being introduced. CalculateVByT overrides the base slope
 * only for the phase being shrunk.
 */
using System;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    class DirectionFixedActivityPhase : DirectionFixedActivityBase
    {
        /// <summary>
        /// The fields below are set by SetPhase and PreCheck and read by the later calls.
        /// </summary>
        protected int indexPhase;
        protected bool isEmptyPhase;
        protected bool isIncrease;
        protected int size;
        protected int firstSpecie;
        /// <summary>
        /// Indexed by the species' position within the phase, not by the species index, even though
        /// the array is sized nm.
        /// </summary>
        protected double[] z;
        protected double zSum;

        public DirectionFixedActivityPhase(SolverFixedActivity solver) : base(solver)
        {
            z = new double[solver.nm];
        }

        public void SetPhase(int indexPhase)
        {
            this.indexPhase = indexPhase;
            firstSpecie = solver.firstSpecieInPhase[indexPhase];
            size = solver.sizePhase[indexPhase];
        }

        public override bool PreCheck()
        {
            // A single-species phase is rejected. So is any phase with a free species in the
            // basis.
            if (size == 1) return false;
            for (int i = 0; i < size; i++)
            {
                if (!solverFA.IsSpecieFixedActivity(firstSpecie + i) && solver.isBasisColumn[firstSpecie + i] >= 0)
                    return false;
            }
            // For an empty phase, re is the free species' potential projected onto the basis,
            // summed over every basis column with a nonzero decomposition entry, slack columns
            // (index n and above) first.
            if (solver.resultPhase[indexPhase] == 0) //Empty phase
            {
                zSum = 0;
                for (int i = 0; i < size; i++)
                {
                    int j = firstSpecie + i;
                    if (solverFA.IsSpecieFixedActivity(j))
                        z[i] = solverFA.specieActivityExtend[j];
                    else
                    {
                        double re = 0;
                        for (int k = 0; k < solver.m; k++)
                        {
                            if (solver.indexBasisColumn[k] >= solver.n && solver.changesDecomposition[j][k] != 0)
                                re += solver.resultCoeff[solver.indexBasisColumn[k]] * solver.changesDecomposition[j][k];
                        }
                        for (int k = 0; k < solver.m; k++)
                        {
                            if (solver.indexBasisColumn[k] < solver.n && solver.changesDecomposition[j][k] != 0)
                                re += solver.resultCoeff[solver.indexBasisColumn[k]] * solver.changesDecomposition[j][k];
                        }
                        z[i] = Math.Exp(-re - solver.cc[j]);
                    }
                    zSum += z[i];
                }
                // The phase is introduced only when the z values sum to more than 1. For example,
                // z values of 0.7 and 0.5 sum to 1.2, so the phase passes.
                if (zSum <= 1) return false;
                isEmptyPhase = true;
                isIncrease = true;
                InitDeltaResult();
            }
            else
            {
                isEmptyPhase = false;
                InitDeltaResult();
                // v0 is the slope of growing the phase along its current composition. If v0 is
                // negative, growth pays, and this direction does not handle growing an occupied
                // phase. Otherwise the direction is negated so that the phase shrinks.
                v0 = 0;
                for (int j = 0; j < countChangesIndexes; j++)
                {
                    int i = arrChangesIndexes[j];
                    v0 += solver.resultCoeff[i] * deltaResult[i];
                }
                isIncrease = v0 < 0;
                if (isIncrease) return false;
                if (!isIncrease)
                {
                    for (int i = 0; i < solver.nm; i++) deltaResult[i] = -deltaResult[i];
                    for (int i = 0; i < solver.nfm; i++) deltaResultPhase[i] = -deltaResultPhase[i];
                }
            }
            return true;
        }

        /// <summary>
        /// Builds deltaResult from the non-basis species of the phase. Each species adds its own
        /// weight, z[i] or its current amount, and the basis columns absorb it through
        /// changesDecomposition. z or the current amounts must be set before this runs.
        /// </summary>
        protected void InitDeltaResult()
        {
            Array.Clear(deltaResult, 0, solver.nm);
            if (isEmptyPhase)
            {
                for (int i = 0; i < size; i++)
                {
                    int j = firstSpecie + i;
                    if (solver.isBasisColumn[j] < 0)
                    {
                        for (int k = 0; k < solver.m; k++)
                            if (solver.changesDecomposition[j][k] != 0)
                                deltaResult[solver.indexBasisColumn[k]] += z[i] * solver.changesDecomposition[j][k];
                        deltaResult[j] += z[i];
                    }
                }
            }
            else
            {
                for (int i = 0; i < size; i++)
                {
                    int j = firstSpecie + i;
                    if (solver.isBasisColumn[j] < 0)
                    {
                        for (int k = 0; k < solver.m; k++)
                            if (solver.changesDecomposition[j][k] != 0)
                                deltaResult[solver.indexBasisColumn[k]] += solver.result[j] * solver.changesDecomposition[j][k];
                        deltaResult[j] += solver.result[j];
                    }
                }
            }
            InitChangesIndexesDeltaResultPhase();
        }

        /// <summary>
        /// If maxT is 0, the direction fails. An introduced phase takes its lower bound from
        /// CalculateMinTChangesBasis; a shrinking phase must go the full distance, so minT = maxT.
        /// The range is accepted when minT is zero, or when the slope at minT is still negative.
        /// </summary>
        public override bool CalculateRangeT()
        {
            minT = 0;
            CalculateMaxT();
            if (maxT == 0)
                return false;
            if (isEmptyPhase)
                minT = CalculateMinTChangesBasis();
            else
                minT = maxT;
            if (minT > maxT)
                return false;
            if (minT == 0)
                return true;
            return CalculateVByT(minT) < 0;
        }

        /// <summary>
        /// This matches the base slope, except that species of the phase being shrunk use the
        /// current resultCoeff instead of coefficients recomputed at t.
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
                if (solver.isBigPhase[indexPhase])
                {
                    if (!isIncrease && indexPhase == this.indexPhase)
                        resultCoeff = solver.resultCoeff[i];
                    else if (solverFA.IsSpecieFixedActivity(i))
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

        /// <summary>
        /// Returns the gap between the phase's and the species' relative rates of change. For
        /// example, phase delta 2 over 10 and species delta 1 over 2 give |0.2 − 0.5| = 0.3. A
        /// fixed species returns 0, and a species with zero amount returns double.MaxValue.
        /// </summary>
        protected double CalculateSpeedChangeCoeff(int indexSpecie)
        {
            int indexPhase = solver.indexPhase[indexSpecie];
            if (solverFA.IsSpecieFixedActivity(indexSpecie))
                return 0;
            if (solver.result[indexSpecie] == 0)
                return double.MaxValue;
            return Math.Abs(deltaResultPhase[indexPhase] / solver.resultPhase[indexPhase] - deltaResult[indexSpecie] / solver.result[indexSpecie]);
        }

        /// <summary>
        /// Runs only when the phase is being introduced. For each non-basis species in the list, it
        /// looks for a basis species in the list with a nonzero decomposition entry whose rate gap
        /// exceeds that species' own gap, and swaps in the one with the largest gap. At most one
        /// swap is made per call, and isFullMove is not used.
        /// </summary>
        protected override void ReplaceBasis(bool isFullMove)
        {
            if (!isIncrease)
                return;
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int indexSpecie = arrChangesIndexes[i];
                if (solver.isBasisColumn[indexSpecie] == -1)
                {
                    int indexMoveIn = indexSpecie;
                    double bestValue = CalculateSpeedChangeCoeff(indexSpecie);
                    indexMoveOut = -1;
                    for (int j = 0; j < countChangesIndexes; j++)
                    {
                        int specie = arrChangesIndexes[j];
                        if (solver.isBasisColumn[specie] != -1)
                        {
                            int basisIndex = solver.isBasisColumn[specie];
                            if (solver.changesDecomposition[indexMoveIn][basisIndex] != 0)
                            {
                                double v = CalculateSpeedChangeCoeff(specie);
                                if (bestValue < v)
                                {
                                    bestValue = v;
                                    indexMoveOut = specie;
                                }
                            }
                        }
                    }
                    if (indexMoveOut >= 0)
                    {
                        solver.ReplaceBasis(indexMoveOut, indexMoveIn);
                        Log.AddLogDetails(sb => { sb.Append("replace basis [P] ").Append(indexMoveOut).Append("\t").Append(indexMoveIn); });
                        return;
                    }
                }
            }
        }

        public override string ToString()
        {
            // For example, shrinking phase 3 prints "phase- 3".
            return "phase" + (isIncrease ? "+" : "-") + " " + indexPhase;
        }
    }
}
