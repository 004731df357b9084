/*
 * Supplies the step-length and slope calculations for directions of SolverCellEquilibrium2, whose
 * phases are metal phases (a metal specie followed by its electron), aqueous phases with a water
 * specie, or other phases. A direction fills deltaResult for the changed indices in
 * arrChangesIndexes. CalculateMaxT finds where a decreasing amount hits zero,
 * CalculateMinTChangesBasis finds the shortest step after which the basis should be reconsidered,
 * and CalculateVByT gives the slope of the objective at a trial step. MakeMove then writes result
 * plus t times deltaResult into the solver, and electrons are the only amounts these methods let
 * go negative.
 */
using System;

namespace Elvovik.HSC.Gibbs8dll
{
    internal abstract class DirectionCellEquilibriumBase2 : DirectionBase
    {
        public DirectionCellEquilibriumBase2(SolverCellEquilibrium2 solver)
            : base(solver)
        {
            this.solverCE = solver;
        }

        /// <summary>
        /// Typed reference used for isMetalPhase, metalPhaseD, indexH2O, resultPhase and
        /// IsSpecieElectron.
        /// </summary>
        protected SolverCellEquilibrium2 solverCE;

        /// <summary>
        /// Ratio test: maxT is the smallest t at which a decreasing non-electron amount reaches
        /// zero, and indexMoveOut is that amount's index; e.g. result 3 with delta -1.5 limits t to
        /// 2. A decreasing amount already at 0 gives maxT = 0 at once. With no decreasing amount,
        /// maxT stays double.MaxValue and indexMoveOut stays -1.
        /// </summary>
        protected sealed override void CalculateMaxT()
        {
            indexMoveOut = -1;
            maxT = double.MaxValue;
            for (int ind = 0; ind < countChangesIndexes; ind++)
            {
                int i = arrChangesIndexes[ind];
                if (solverCE.IsSpecieElectron(i)) continue;
                if (deltaResult[i] < 0)
                {
                    if (solver.result[i] == 0)
                    {
                        maxT = 0;
                        indexMoveOut = i;
                        return;
                    }
                    double t = -solver.result[i] / deltaResult[i];
                    if (maxT > t)
                    {
                        maxT = t;
                        indexMoveOut = i;
                    }
                }
            }
        }

        /// <summary>
        /// Smallest step at which a watched quantity changes by the fraction minimalChangeBasis of
        /// its value, or double.MaxValue when nothing limits it. For an amount of 4 moving at -2
        /// with minimalChangeBasis 0.5 the limit is |0.5 * 4 / -2| = 1.
        /// </summary>
        protected sealed override double CalculateMinTChangesBasis()
        {
            double res = double.MaxValue;
            for (int i = 0; i < solver.nf; i++)
            {
                if (solverCE.isMetalPhase[i])
                {
                    int indexGroupFirst = solver.firstSpecieInPhase[i];
                    // With the metal or the electron at zero, the limit is the step that moves
                    // either of them by ZERO_VALUE.
                    if (solver.result[indexGroupFirst] == 0 || solver.result[indexGroupFirst + 1] == 0)
                    {
                        if (deltaResult[indexGroupFirst] != 0)
                        {
                            res = Math.Min(res, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[indexGroupFirst]));
                        }

                        if (deltaResult[indexGroupFirst + 1] != 0)
                        {
                            res = Math.Min(res, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[indexGroupFirst + 1]));
                        }
                        continue;
                    }
                    // d/(d+t*deltaResult[indexGroupFirst] - t*deltaResult[indexGroupFirst + 1]) >= minimalChangeBasis
                    // deltaResult[indexGroupFirst + 1] - minimalChangeBasis * deltaResult[indexGroupFirst] > 0
                    // t <= (minimalChangeBasis * result[indexGroupFirst] - result[indexGroupFirst+1]) / (deltaResult[indexGroupFirst + 1] - minimalChangeBasis * deltaResult[indexGroupFirst])
                    if (solver.minimalChangeBasis >= 1)
                    {
                        // A fraction of 1 or more adds no ratio limit for metal phases.
                        continue;
                    }
                    double d = deltaResult[indexGroupFirst + 1] - solver.minimalChangeBasis * deltaResult[indexGroupFirst];
                    if (d != 0)
                    {
                        res = Math.Min(res,
                                       Math.Abs((solver.minimalChangeBasis * solver.result[indexGroupFirst]
                                                 - solver.result[indexGroupFirst + 1]) / d));
                    }
                }
                else if (solverCE.indexH2O[i] != -1)
                {
                    int indexGroupFirstH2O = solverCE.indexH2O[i];
                    // Water at zero limits the step to moving it by ZERO_VALUE; otherwise to
                    // changing it by the fraction minimalChangeBasis.
                    if (solver.result[indexGroupFirstH2O] == 0)
                    {
                        if (deltaResult[indexGroupFirstH2O] != 0)
                        {
                            res = Math.Min(res, Math.Abs(SolverBase.ZERO_VALUE / deltaResult[indexGroupFirstH2O]));
                        }

                    }
                    else
                    {
                        if (deltaResult[indexGroupFirstH2O] != 0)
                        {
                            res = Math.Min(res, Math.Abs(solver.minimalChangeBasis * solver.result[indexGroupFirstH2O] / deltaResult[indexGroupFirstH2O]));
                        }
                    }
                }
                else
                {
                    // Other phases are limited through their total amount, with ZERO_VALUE
                    // standing in for an empty total.
                    if (deltaResultPhase[i] != 0)
                    {
                        if (solverCE.resultPhase[i] == 0)
                        {
                            res = Math.Min(res, Math.Abs(
                                solver.minimalChangeBasis * SolverBase.ZERO_VALUE / deltaResultPhase[i]));
                        }
                        else
                        {
                            res = Math.Min(res, Math.Abs(solver.minimalChangeBasis * solverCE.resultPhase[i] / deltaResultPhase[i]));
                        }
                    }
                }
            }

            // Every basis column's amount is limited the same way, whatever its phase.
            for (int i = 0; i < solver.m; i++)
            {
                int indexBasisColumn = solver.indexBasisColumn[i];
                double d = deltaResult[indexBasisColumn];
                if (d != 0)
                {
                    res = Math.Min(res, Math.Abs(solver.minimalChangeBasis * solver.result[indexBasisColumn] / d));
                }
            }
            return res;
        }
        
        private double sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Slope of the objective along deltaResult at result + t*deltaResult: the sum over the
        /// changed indices of their coefficient times their delta, where each coefficient is cc
        /// plus a phase term evaluated at the trial amounts. CalculateRangeT reads a negative value
        /// as the objective still falling there.
        /// </summary>
        protected sealed override double CalculateVByT(double t)
        {
            double[] tmp_result = new double[solver.nm];
            double[] tmp_resultPhase = new double[solver.nf];

            for (int i = 0; i < solver.nm; i++)
            {
                double res = solver.result[i] + deltaResult[i] * t;
                // Amounts within ZERO_VALUE of zero count as exactly zero, as MakeMove also does.
                if (Math.Abs(res) < SolverBase.ZERO_VALUE) res = 0;
                tmp_result[i] = res;

                // Indices whose phase index is nf or above are left out of the totals, since
                // tmp_resultPhase has only nf entries.
                if (solver.indexPhase[i] < solver.nf)
                {
                    tmp_resultPhase[solver.indexPhase[i]] += res;
                }
            }
            double res2 = 0;

            for (int ind = 0; ind < countChangesIndexes; ind++)
            {
                int i = arrChangesIndexes[ind];
                int nfInd = solver.indexPhase[i];

                double coeff = solver.cc[i];

                if (solverCE.isMetalPhase[nfInd])
                {
                    int iFirst = solver.firstSpecieInPhase[nfInd];
                    // v is electron per metal, with ZERO_VALUE as divisor once the metal is below
                    // it. The two additions are the partial derivatives of D·e²/m: -D·v² for the
                    // metal m and 2·D·v for the electron e; e.g. D = 1, m = 2, e = 1 gives v =
                    // 0.5, so -0.25 and 1.
                    double v = tmp_result[iFirst] < SolverBase.ZERO_VALUE
                                   ? tmp_result[iFirst + 1] / SolverBase.ZERO_VALUE
                                   : tmp_result[iFirst + 1] / tmp_result[iFirst];
                    if (solver.firstSpecieInPhase[nfInd] == i)
                    {
                        coeff += -solverCE.metalPhaseD[nfInd]*v*v;
                    }
                    else
                    {
                        coeff += 2 * solverCE.metalPhaseD[nfInd] * v;
                    }
                }
                else if (solverCE.indexH2O[nfInd] != -1)
                {
                    int iFirstH2O = solverCE.indexH2O[nfInd];
                    // Water gets ln(x_water / total) and solutes ln(x / x_water), with ZERO_VALUE
                    // in place of a zero amount; a phase whose total is below ZERO_VALUE adds
                    // nothing, and so does a zero solute over zero water.
                    if (i == iFirstH2O)
                    {
                        if (tmp_resultPhase[nfInd] >= SolverBase.ZERO_VALUE)
                        {
                            if (tmp_result[i] < SolverBase.ZERO_VALUE)
                            {
                                coeff += Math.Log(SolverBase.ZERO_VALUE / tmp_resultPhase[nfInd]);
                            }
                            else
                            {
                                coeff += Math.Log(tmp_result[i] / tmp_resultPhase[nfInd]);
                            }
                        }
                    }
                    else
                    {
                        if (tmp_resultPhase[nfInd] >= SolverBase.ZERO_VALUE)
                        {
                            if (tmp_result[iFirstH2O] < SolverBase.ZERO_VALUE)
                            {
                                if (tmp_result[i] >= SolverBase.ZERO_VALUE)
                                {
                                    coeff += Math.Log(tmp_result[i] / SolverBase.ZERO_VALUE);
                                }
                            }
                            else
                            {
                                if (tmp_result[i] < SolverBase.ZERO_VALUE)
                                {
                                    coeff += Math.Log(SolverBase.ZERO_VALUE / tmp_result[iFirstH2O]);
                                }
                                else
                                {
                                    coeff += Math.Log(tmp_result[i] / tmp_result[iFirstH2O]);
                                }
                            }
                        }
                    }
                }
                else if (solver.isBigPhase[nfInd] && tmp_resultPhase[nfInd] > 0)
                {
                    // Mixing term ln(x / total) for phases flagged isBigPhase with a positive
                    // total; a zero amount uses ZERO_VALUE so the log stays finite.
                    if (tmp_result[i] == 0)
                    {
                        coeff += Math.Log(SolverBase.ZERO_VALUE / tmp_resultPhase[nfInd]);
                    }
                    else
                    {
                        coeff += Math.Log(tmp_result[i] / tmp_resultPhase[nfInd]);
                    }
                }
                // Only changed indices contribute, since every other delta is zero.
                res2 += coeff * deltaResult[i];
            }
            return res2;
        }

        protected override double CalculateVByTPositiveX(double t, double deltaA, int countChangesIndexes2, int[] arrChangesIndexes2)
        {
            // deltaA and the second index set are ignored; this is CalculateVByT at t.
            return CalculateVByT(t);
        }

        /// <summary>
        /// Applies the step only to changed indices, with the same snap to zero as in
        /// CalculateVByT; an amount other than an electron's that rounds below zero is zero too.
        /// </summary>
        protected sealed override void MakeMove(double t)
        {
            Log.AddLogDetails(sb => sb.Append("make move ").Append(this));

            for (int ind = 0; ind < countChangesIndexes; ind++)
            {
                int i = arrChangesIndexes[ind];
                double res = solver.result[i] + deltaResult[i] * t;
                if (Math.Abs(res) < SolverBase.ZERO_VALUE || (res < 0 && !solverCE.IsSpecieElectron(i))) res = 0;

                solver.result[i] = res;
            }
        }
    }
}
