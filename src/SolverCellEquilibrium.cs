/*
 * Solves an equilibrium whose phases may be metal phases or aqueous phases. In a metal phase, the
 * metal species is followed by its electron species. In an aqueous phase, one species is water.
 * CalcResultCoeff turns the current amounts into per-species coefficients with phase-specific
 * terms. RebalanceConstrains recomputes the slack amounts from the constraint rows. Each call to
 * NextIteration makes one step: the best single-species move if there is one, otherwise the first
 * acceptable phase move. CalculateSmallSpecies resets non-basis species from their equilibrium
 * conditions, and rejects the result if any of them moves noticeably.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    public class SolverCellEquilibrium : SolverBase
    {
        DirectionCellEquilibriumSpecie moveSpecie;
        DirectionStandardPhase movePhase;

        /// <summary>
        /// Holds one entry per phase. In a metal phase, the first species is the metal and every
        /// later species counts as an electron; the code reads the electron at first + 1.
        /// </summary>
        public bool[] isMetalPhase;
        public double[] metalPhaseD;
        /// <summary>
        /// Holds, per phase, the species index of water, or −1 when the phase has none.
        /// </summary>
        public int[] indexH2O;

        public SolverCellEquilibrium(double[,] a, double[] b, double[] c, int[] sizePhase, bool[] isInvariantPhase, bool[] isMetalPhase, double[] metalPhaseD, int[] indexH2O)
            : this(a, b, c, sizePhase, isInvariantPhase, isMetalPhase, metalPhaseD, indexH2O, null, 0)
        {
        }

        public SolverCellEquilibrium(double[,] a, double[] b, double[] c, int[] sizePhase, bool[] isInvariantPhase, bool[] isMetalPhase, double[] metalPhaseD, int[] indexH2O, string caption, int step)
            : base(a, b, c, sizePhase, isInvariantPhase, caption, step)
        {
            this.isMetalPhase = isMetalPhase;
            this.metalPhaseD = metalPhaseD;
            this.indexH2O = indexH2O;
        }

        /// <summary>
        /// Extends the per-phase arrays to nfm entries, and the added phases are neither metal nor
        /// aqueous. nfm is read before base.InitializeSolve runs, so it must already be set; the
        /// direction objects are created only after the base initialisation.
        /// </summary>
        protected override void InitializeSolve()
        {
            bool[] isMetalPhaseOld = isMetalPhase;
            isMetalPhase = new bool[nfm];
            for (int i = 0; i < nf; i++)
                isMetalPhase[i] = isMetalPhaseOld[i];

            int[] indexH2OOld = indexH2O;
            indexH2O = new int[nfm];
            for (int i = 0; i < nf; i++) indexH2O[i] = indexH2OOld[i];
            for (int i = nf; i < nfm; i++) indexH2O[i] = -1;
            base.InitializeSolve();
            moveSpecie = new DirectionCellEquilibriumSpecie(this);
            movePhase = new DirectionStandardPhase(this);
        }

        /// <summary>
        /// For example, in a metal phase whose first species is 4, species 5 is an electron and
        /// species 4 is not.
        /// </summary>
        public bool IsSpecieElectron(int indexSpecie)
        {
            int indexPhase = this.indexPhase[indexSpecie];
            return isMetalPhase[indexPhase] && firstSpecieInPhase[indexPhase] != indexSpecie;
        }

        double sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Walks the phases in order, with index advanced by each phase size, so the species must
        /// be stored contiguously in phase order. Metal phases get cc − D·zn² for the metal and cc
        /// + 2·D·zn for the electron, where zn is electron/metal and the divisor is ZERO_VALUE when
        /// the metal is near zero.
        /// </summary>
        protected override sealed void CalcResultCoeff()
        {
            int index = 0;
            for (int p = 0; p < nf; p++)
            {
                int size = sizePhase[p];
                if (isMetalPhase[p])
                {
                    double zn = result[index] < ZERO_VALUE ? result[index + 1] / ZERO_VALUE : result[index + 1] / result[index];
                    resultCoeff[index] = cc[index] - metalPhaseD[p] * zn * zn;
                    resultCoeff[index + 1] = cc[index + 1] + 2 * metalPhaseD[p] * zn;
                }
                else if (indexH2O[p] != -1)
                {
                    int index_h2o = indexH2O[p];
                    resultCoeff[index_h2o] = cc[index_h2o];
                    for (int i = 0; i < size; i++)
                    {
                        if (index + i != index_h2o)
                        {
                            resultCoeff[index + i] = cc[index + i] + 1;
                        }
                    }
                    // An aqueous phase whose total is below ZERO_VALUE keeps cc for water and cc +
                    // 1 for solutes.
                    if (resultPhase[p] >= ZERO_VALUE)
                    {
                        if (result[index_h2o] < ZERO_VALUE)
                        {
                            resultCoeff[index_h2o] += Math.Log(ZERO_VALUE / resultPhase[p]);
                            resultCoeff[index_h2o] -= sqr(resultPhase[p] - ZERO_VALUE) / resultPhase[p] / ZERO_VALUE;
                            for (int i = 0; i < size; i++)
                            {
                                if (index + i != index_h2o)
                                {
                                    resultCoeff[index + i] += (result[index + i] < ZERO_VALUE ? 0 : Math.Log(result[index + i] / ZERO_VALUE)) - ZERO_VALUE / resultPhase[p];
                                }
                            }
                        }
                        else
                        {
                            resultCoeff[index_h2o] += Math.Log(result[index_h2o] / resultPhase[p]);
                            resultCoeff[index_h2o] -= sqr(resultPhase[p] - result[index_h2o]) / resultPhase[p] / result[index_h2o];
                            for (int i = 0; i < size; i++)
                            {
                                if (index + i != index_h2o)
                                {
                                    resultCoeff[index + i] += (result[index + i] < ZERO_VALUE ? Math.Log(ZERO_VALUE / result[index_h2o]) : Math.Log(result[index + i] / result[index_h2o])) - result[index_h2o] / resultPhase[p];
                                }
                            }
                        }
                    }
                }
                else if (size == 1 || resultPhase[p] == 0)
                {
                    for (int i = 0; i < size; i++)
                    {
                        resultCoeff[index + i] = cc[index + i];
                    }
                }
                else
                {
                    // For a mixed phase, the term is the log mole fraction; for example, 1 of 4
                    // gives log 0.25. A zero amount uses ZERO_VALUE.
                    for (int i = 0; i < size; i++)
                    {
                        int j = index + i;
                        resultCoeff[j] = cc[j];
                        if (result[j] == 0)
                        {
                            resultCoeff[j] += Math.Log(ZERO_VALUE / resultPhase[p]);
                        }
                        else
                        {
                            resultCoeff[j] += Math.Log(result[j] / resultPhase[p]);
                        }
                    }
                }
                index += size;
            }
            // Columns from n to nm, which belong to no species, take the bare cc.
            for (int i = n; i < nm; i++)
            {
                resultCoeff[i] = cc[i];
            }
        }

        protected sealed override void RebalanceConstrains()
        {
            // Basis amounts below 1e-14 are zeroed first.
            for (int i = 0; i < m; i++)
            {
                if (result[indexBasisColumn[i]] < 1e-014) result[indexBasisColumn[i]] = 0;
            }
            // For each row, resets the slack n+i so that a·x + s = b when b ≥ 0, or a·x − s = b
            // when b < 0. For example, b = 5 and a·x = 4 give s = 1. The terms are subtracted in
            // descending order, so the result does not depend on column order.
            for (int i = 0; i < m; i++)
            {
                double v = b[i];
                List<double> sorted = new List<double>();
                for (int j = 0; j < n; j++)
                    sorted.Add(a[i, j] * result[j]);
                sorted.Add(b[i] < 0 ? -result[n + i] : result[n + i]);
                sorted.Sort();
                sorted.Reverse();
                foreach (double val in sorted)
                    v -= val;
                if (b[i] < 0)
                    v = -v;
                result[n + i] += v;
                // A negative slack is made positive, and its decomposition is negated to match:
                // its own row if it is non-basis, or its basis position in every other row if it
                // is basic.
                if (result[n + i] < 0)
                {
                    result[n + i] = -result[n + i];
                    if (isBasisColumn[n + i] == -1)
                    {
                        for (int j = 0; j < m; j++)
                            changesDecomposition[n + i][j] = -changesDecomposition[n + i][j];
                    }
                    else
                    {
                        for (int j = 0; j < nm; j++)
                        {
                            if (j != n + i) changesDecomposition[j][isBasisColumn[n + i]] = -changesDecomposition[j][isBasisColumn[n + i]];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries every species move not marked in notHasMove and keeps the best. A species is
        /// marked only when its range check fails while leftMinimalChangeBasis is positive. Phase
        /// moves are tried only when no species move succeeds, skipping metal and aqueous phases,
        /// and the first phase in index order that passes is taken. Returns false when no move is
        /// made.
        /// </summary>
        protected override sealed bool NextIteration()
        {
            //Specie
            moveSpecie.ClearBest();
            for (int i = 0; i < nm; i++)
            {
                if (notHasMove[i]) continue;
                moveSpecie.SetSpecie(i);
                if (!moveSpecie.PreCheck()) continue;
                if (moveSpecie.CalculateRangeT()) moveSpecie.SaveBest();
                else if (leftMinimalChangeBasis > 0)
                {
                    //Mark as not to use anymore
                    notHasMove[i] = true;
                }
            }
            if (moveSpecie.HasBest)
            {
                moveSpecie.LoadBest();
                moveSpecie.MakeStep();
                return true;
            }
            //Phase
            for (int i = 0; i < nf; i++)
            {
                if (isMetalPhase[i]) continue;
                if (indexH2O[i] != -1) continue;
                movePhase.SetPhase(i);
                if (!movePhase.PreCheck()) continue;
                if (!movePhase.CalculateRangeT()) continue;
                movePhase.MakeStep();
                return true;
            }
            return false;
        }

        protected override bool CalculateSmallSpecies()
        {
            // q[j] is species j's potential projected onto the current basis coefficients.
            double[] q = new double[n];
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < m; i++)
                {
                    if (Math.Abs(changesDecomposition[j][i]) > 0)
                        q[j] += resultCoeff[indexBasisColumn[i]] * changesDecomposition[j][i];
                }
            }
            for (int j = 0; j < nf; j++)
            {
                int size = sizePhase[j];
                int firstSpecieIndex = firstSpecieInPhase[j];
                if (size != 1 && resultPhase[j] != 0)
                {
                    if (isMetalPhase[j])
                    {
                        if (isBasisColumn[firstSpecieIndex + 1] == -1)
                        {
                            // Solves cc + q + 2*D*zn = 0 for zn, then scales by the metal amount
                            // to get the electron amount; as below, a change above 1e-5 rejects.
                            double electron = (-q[firstSpecieIndex + 1] - cc[firstSpecieIndex + 1]) / 2 / metalPhaseD[j] * result[firstSpecieIndex];
                            if (Math.Abs(electron - result[firstSpecieIndex + 1]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                                return false;
                            result[firstSpecieIndex + 1] = electron;
                        }
                    }
                    else if (indexH2O[j] != -1)
                    {
                        int indexH2O = this.indexH2O[j];
                        for (int i = 0; i < size; i++)
                        {
                            int k = firstSpecieIndex + i;
                            if (isBasisColumn[k] >= 0 || indexH2O == k) continue;
                            // A solute's amount is water·e, where e is clamped to the range 0 to
                            // 1. Amounts written before a rejection keep their new values.
                            double e = Math.Exp(-q[k] - cc[k] - 1 + result[indexH2O] / resultPhase[j]);
                            e = Math.Min(1, Math.Max(0, e));
                            double zn = result[indexH2O] * e;
                            if (Math.Abs(zn - result[k]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                                return false;
                            result[k] = zn;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < size; i++)
                        {
                            int k = firstSpecieIndex + i;
                            if (isBasisColumn[k] >= 0) continue;
                            double e = Math.Exp(-q[k] - cc[k]);
                            e = Math.Min(1, Math.Max(0, e));
                            // Here the amount is the phase total times exp(−q − cc), with that
                            // factor clamped to the range 0 to 1.
                            double zn = resultPhase[j] * e;
                            if (Math.Abs(zn - result[k]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                                return false;
                            result[k] = zn;
                        }
                    }
                }
            }
            return true;
        }

        public sealed override double[] IncomeSpecieInSystem
        {
            // Returns a new all-zero array of length n on every read.
            get { return new double[n]; }
        }

        public override bool IsUnlimitedResult
        {
            get { return false; }
        }
    }
}
