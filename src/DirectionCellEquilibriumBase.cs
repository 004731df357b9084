/*
 * Provides the step logic for the cell-equilibrium solver: it bounds the step along deltaResult,
 * evaluates the objective slope at a trial step and applies the step. CalculateMaxT and
 * CalculateMinTChangesBasis set the upper and lower step limits from the current amounts.
 * CalculateVByT rebuilds, at amounts result + t·delta, the same per-species coefficients that
 * SolverCellEquilibrium.CalcResultCoeff builds, and sums them against the direction. Every method
 * reads the direction state inherited from DirectionBase: deltaResult and the change list
 * arrChangesIndexes with its length countChangesIndexes. MakeMove writes only the species in that
 * list back into solver.result.
 */
using System;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    abstract class DirectionCellEquilibriumBase : DirectionBase
    {
        /// <summary>
        /// Refers to the same object as the base class's solver, typed so that isMetalPhase,
        /// indexH2O, metalPhaseD and IsSpecieElectron can be reached.
        /// </summary>
        protected SolverCellEquilibrium solverCE;

        public DirectionCellEquilibriumBase(SolverCellEquilibrium solver) : base(solver)
        {
            solverCE = solver;
        }

        /// <summary>
        /// Ratio test: finds the largest t that keeps every non-electron amount in the change list
        /// at zero or above, and records in indexMoveOut the species that reaches zero first.
        /// Electrons are skipped because MakeMove lets their amounts go negative. For example, an
        /// amount of 2 with delta -4 limits t to 0.5.
        /// </summary>
        protected sealed override void CalculateMaxT()
        {
            indexMoveOut = -1;
            // If no amount in the list decreases, maxT stays double.MaxValue and indexMoveOut
            // stays -1.
            maxT = double.MaxValue;
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int index = arrChangesIndexes[i];
                if (solverCE.IsSpecieElectron(index)) continue;
                if (deltaResult[index] >= 0.0) continue;
                // An amount that is already zero and would decrease blocks any move, so the search
                // stops with maxT = 0.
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
        /// Takes the smallest step among per-phase and per-basis candidates, each sized to change
        /// an amount by minimalChangeBasis times its current value, or by ZERO_VALUE when the
        /// amount is zero. Returns double.MaxValue when every relevant delta is zero.
        /// </summary>
        protected sealed override double CalculateMinTChangesBasis()
        {
            double minT = double.MaxValue;
            for (int i = 0; i < solver.nf; i++)
            {
                if (solverCE.isMetalPhase[i])
                {
                    int index = solver.firstSpecieInPhase[i];
                    // If the metal or electron amount is zero, the candidate steps are those that
                    // move either amount by ZERO_VALUE.
                    if (solver.result[index] == 0.0 || solver.result[index + 1] == 0.0)
                    {
                        if (deltaResult[index] != 0.0) minT = Math.Min(minT, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[index]));
                        if (deltaResult[index + 1] != 0.0) minT = Math.Min(minT, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[index + 1]));
                    }
                    else if (solver.minimalChangeBasis < 1.0)
                    {
                        // This solves E + t·dE = k·(M + t·dM) for t, where M is the metal amount,
                        // E the electron amount and k is minimalChangeBasis. That gives t = (k·M −
                        // E)/(dE − k·dM), the step at which the electron-to-metal ratio reaches k.
                        double zn = deltaResult[index + 1] - solver.minimalChangeBasis * deltaResult[index];
                        if (zn != 0.0) minT = Math.Min(minT, Math.Abs((solver.minimalChangeBasis * solver.result[index] - solver.result[index + 1]) / zn));
                    }
                }
                else if (solverCE.indexH2O[i] != -1)
                {
                    int index = solverCE.indexH2O[i];
                    if (solver.result[index] == 0.0)
                    {
                        if (deltaResult[index] != 0.0) minT = Math.Min(minT, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[index]));
                    }
                    else
                    {
                        if (deltaResult[index] != 0.0) minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * solver.result[index] / deltaResult[index]));
                    }
                }
                else
                {
                    // Phases that are neither metal nor aqueous are limited by the change in their
                    // phase total rather than by each species.
                    if (deltaResultPhase[i] != 0.0)
                    {
                        if (solverCE.resultPhase[i] == 0.0)
                            minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * SolverBase.ZERO_VALUE / deltaResultPhase[i]));
                        else
                            minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * solverCE.resultPhase[i] / deltaResultPhase[i]));
                    }
                }
            }
            // Every basis column also bounds the step by the same fraction of its own amount.
            for (int i = 0; i < solver.m; i++)
            {
                int index = solver.indexBasisColumn[i];
                if (deltaResult[index] != 0.0) minT = Math.Min(minT, Math.Abs(solver.minimalChangeBasis * solver.result[index] / deltaResult[index]));
            }
            return minT;
        }

        double sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Returns the slope of the objective along the direction at step t. It builds the trial
        /// amounts, sums them per phase, and returns sum(coeff·delta) over the change list.
        /// </summary>
        protected sealed override double CalculateVByT(double t)
        {
            double[] result = new double[solver.nm];

            double[] resultPhase = new double[solver.nf];
            for (int i = 0; i < solver.nm; i++)
            {
                double res = solver.result[i] + deltaResult[i] * t;
                // Trial values of tiny magnitude are snapped to exact zero, so the ZERO_VALUE
                // comparisons below see a clean zero.
                if (Math.Abs(res) < SolverBase.ZERO_VALUE) res = 0;
                result[i] = res;
                // Species whose phase index is nf or above are not added to any phase total.
                if (solver.indexPhase[i] < solver.nf)
                    resultPhase[solver.indexPhase[i]] += res;
            }
            double v = 0;
            for (int idx = 0; idx < countChangesIndexes; idx++)
            {
                int i = arrChangesIndexes[idx];
                int indexPhase = solver.indexPhase[i];
                double resultCoeff = solver.cc[i];
                if (solverCE.isMetalPhase[indexPhase])
                {
                    int index = solver.firstSpecieInPhase[indexPhase];
                    // zn is the electron-to-metal ratio, with ZERO_VALUE as the divisor when the
                    // metal amount is near zero. For example, metal 2 and electron 1 with D = 3
                    // give zn = 0.5, so the metal term is cc − 0.75 and the electron term is cc +
                    // 3.
                    double zn = result[index] < SolverBase.ZERO_VALUE ? result[index + 1] / SolverBase.ZERO_VALUE : result[index + 1] / result[index];
                    if (solver.firstSpecieInPhase[indexPhase] == i)
                        resultCoeff += -(solverCE.metalPhaseD[indexPhase] * zn * zn);
                    else
                        resultCoeff += 2 * solverCE.metalPhaseD[indexPhase] * zn;
                }
                else if (solverCE.indexH2O[indexPhase] != -1)
                {
                    int indexH2O = solverCE.indexH2O[indexPhase];
                    if (i == indexH2O)
                    {
                        // When the phase total is below ZERO_VALUE, water keeps the bare cc.
                        if (resultPhase[indexPhase] >= SolverBase.ZERO_VALUE)
                        {
                            if (result[i] < SolverBase.ZERO_VALUE)
                            {
                                resultCoeff += Math.Log(SolverBase.ZERO_VALUE / resultPhase[indexPhase]);
                                resultCoeff -= sqr(resultPhase[indexPhase] - SolverBase.ZERO_VALUE) / resultPhase[indexPhase] / SolverBase.ZERO_VALUE;
                            }
                            else
                            {
                                resultCoeff += Math.Log(result[i] / resultPhase[indexPhase]);
                                resultCoeff -= sqr(resultPhase[indexPhase] - result[i]) / resultPhase[indexPhase] / result[i];
                            }
                        }
                    }
                    else
                    {
                        // Solutes get cc + 1, plus log(x/xH2O) − xH2O/total when the phase is
                        // occupied. A near-zero solute or water amount is replaced by ZERO_VALUE
                        // inside the log.
                        resultCoeff++;
                        if (resultPhase[indexPhase] >= SolverBase.ZERO_VALUE)
                        {
                            if (result[indexH2O] < SolverBase.ZERO_VALUE)
                            {
                                resultCoeff -= SolverBase.ZERO_VALUE / resultPhase[indexPhase];
                                if (result[i] >= SolverBase.ZERO_VALUE) resultCoeff += Math.Log(result[i] / SolverBase.ZERO_VALUE);
                            }
                            else
                            {
                                resultCoeff -= result[indexH2O] / resultPhase[indexPhase];
                                if (result[i] < SolverBase.ZERO_VALUE) resultCoeff += Math.Log(SolverBase.ZERO_VALUE / result[indexH2O]);
                                else resultCoeff += Math.Log(result[i] / result[indexH2O]);
                            }
                        }
                    }
                }
                else if (solver.isBigPhase[indexPhase] && resultPhase[indexPhase] > 0)
                {
                    // For an occupied big phase, the term is the log mole fraction, with
                    // ZERO_VALUE standing in for a zero amount. Species in other phases keep the
                    // bare cc.
                    if (result[i] == 0)
                        resultCoeff += Math.Log(SolverBase.ZERO_VALUE / resultPhase[indexPhase]);
                    else
                        resultCoeff += Math.Log(result[i] / resultPhase[indexPhase]);
                }
                v += resultCoeff * deltaResult[i];
            }
            return v;
        }

        /// <summary>
        /// The extra arguments are ignored; the plain slope at t is returned.
        /// </summary>
        protected override double CalculateVByTPositiveX(double t, double deltaA, int countChangesIndexes2, int[] arrChangesIndexes2)
        {
            return CalculateVByT(t);
        }

        /// <summary>
        /// Only the indexes in the change list are updated. Results below 1e-300 in magnitude, and
        /// rounding below zero of any amount but an electron's, are stored as exact zero.
        /// </summary>
        protected sealed override void MakeMove(double t)
        {
            Log.AddLogDetails(sb => { sb.Append("make move ").Append(this); });
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int index = arrChangesIndexes[i];
                double res = solver.result[index] + deltaResult[index] * t;
                // Electrons keep negative values; any other species that lands below zero is
                // clamped to zero.
                if (Math.Abs(res) < SolverBase.ZERO_VALUE || (res < 0 && !solverCE.IsSpecieElectron(index))) res = 0;
                solver.result[index] = res;
            }
        }
    }
}
