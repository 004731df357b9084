/*
 * Runs the equilibrium search for systems mixing three kinds of phase: metal phases whose second
 * specie is an electron, aqueous phases with a designated water specie, and phases with ideal
 * mixing. InitializeSolve widens the per-phase arrays to nfm entries before the base setup and
 * then creates the specie and phase directions. Each NextIteration takes one step, preferring the
 * best single-specie move and falling back to a whole-phase move on ordinary phases.
 * CalcResultCoeff supplies the coefficients the directions use as slopes, RebalanceConstrains
 * restores the balances through the columns n and above, and CalculateSmallSpecies recomputes
 * non-basis amounts from the basis coefficients.
 */
using System;
using System.Collections.Generic;

namespace Elvovik.HSC.Gibbs8dll
{
    public class SolverCellEquilibrium2 : SolverBase
    {
        DirectionCellEquilibriumSpecie2 moveSpecie;
        DirectionStandardPhase movePhase;

        /// <summary>
        /// Per phase; a metal phase holds its metal specie first and the electron right after it.
        /// </summary>
        public bool[] isMetalPhase;
        /// <summary>
        /// Per metal phase, the D of the D·e²/m term whose derivatives CalcResultCoeff adds.
        /// </summary>
        public double[] metalPhaseD;
        /// <summary>
        /// Per phase, the index of its water specie, or -1 when the phase is not aqueous.
        /// </summary>
        public int[] indexH2O;

        /// <summary>
        /// Passes no caption and step 0.
        /// </summary>
        public SolverCellEquilibrium2(double[,] a, double[] b, double[] c, int[] sizePhase, bool[] isInvariantPhase, bool[] isMetalPhase, double[] metalPhaseD, int[] indexH2O)
            : this(a, b, c, sizePhase, isInvariantPhase, isMetalPhase, metalPhaseD, indexH2O, null, 0)
        {
        }

        public SolverCellEquilibrium2(double[,] a, double[] b, double[] c, int[] sizePhase, bool[] isInvariantPhase, bool[] isMetalPhase, double[] metalPhaseD, int[] indexH2O, string caption, int step)
            : base(a, b, c, sizePhase, isInvariantPhase, caption, step)
        {
            this.isMetalPhase = isMetalPhase;
            this.metalPhaseD = metalPhaseD;
            this.indexH2O = indexH2O;
        }

        protected override void InitializeSolve()
        {
            // Copies the first nf entries into nfm-long arrays so that phase indices from nf up
            // read as not metal and not aqueous.
            bool[] isMetalPhaseTmp = isMetalPhase;
            isMetalPhase = new bool[nfm];
            for (int i = 0; i < nf; i++)
            {
                isMetalPhase[i] = isMetalPhaseTmp[i];
            }

            int[] indexH2OTmp = indexH2O;
            indexH2O = new int[nfm];
            for (int i = 0; i < nf; i++)
            {
                indexH2O[i] = indexH2OTmp[i];
            }
            for (int i = nf; i < nfm; i++)
            {
                indexH2O[i] = -1;
            }

            base.InitializeSolve();

            moveSpecie = new DirectionCellEquilibriumSpecie2(this);
            movePhase = new DirectionStandardPhase(this);
        }

        /// <summary>
        /// True for every specie of a metal phase except the first; e.g. in a phase starting at 6,
        /// specie 7 is the electron.
        /// </summary>
        public bool IsSpecieElectron(int indexSpecie)
        {
            int indexPhase = this.indexPhase[indexSpecie];
            return isMetalPhase[indexPhase] && firstSpecieInPhase[indexPhase] != indexSpecie;
        }

        private double sqr(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Fills resultCoeff with each variable's slope coefficient, cc plus a phase term. Phases
        /// are walked in order with curIndex at their first specie, so species must sit
        /// contiguously per phase.
        /// </summary>
        protected sealed override void CalcResultCoeff()
        {
            int curIndex = 0;
            for (int nfx = 0; nfx < nf; nfx++)
            {
                int sizeGroup = sizePhase[nfx];

                if (isMetalPhase[nfx])
                {
                    // Derivatives of D·e²/m: -D·v² for the metal, 2·D·v for the electron, with v =
                    // e/m and ZERO_VALUE as divisor below it; e.g. D = 2, m = 1, e = 0.5 gives v =
                    // 0.5, so cc - 0.5 and cc + 2.
                    double v = result[curIndex] < ZERO_VALUE
                                   ? result[curIndex + 1] / ZERO_VALUE
                                   : result[curIndex + 1] / result[curIndex];
                    resultCoeff[curIndex] = cc[curIndex] - metalPhaseD[nfx]*v*v;
                    resultCoeff[curIndex + 1] = cc[curIndex + 1] + 2*metalPhaseD[nfx]*v;
                }
                else if (indexH2O[nfx] != -1)
                {
                    int indexH2ONow = indexH2O[nfx];
                    resultCoeff[indexH2ONow] = cc[indexH2ONow];
                    for (int j = 0; j < sizeGroup; j++)
                    {
                        if (curIndex + j != indexH2ONow)
                        {
                            // Solutes get log(x/xH2O); water gets log of its mole fraction.
                            resultCoeff[curIndex + j] = cc[curIndex + j];
                        }
                    }
                    // An empty phase keeps plain cc.
                    if (resultPhase[nfx] < ZERO_VALUE)
                    {
                        // ничего не делаем
                    }
                    else if (result[indexH2ONow] < ZERO_VALUE)
                    {
                        // With water below ZERO_VALUE, ZERO_VALUE stands in for it, and zero
                        // solutes add nothing.
                        resultCoeff[indexH2ONow] += Math.Log(ZERO_VALUE / resultPhase[nfx]);
                        for (int j = 0; j < sizeGroup; j++)
                        {
                            if (curIndex + j != indexH2ONow)
                            {
                                resultCoeff[curIndex + j] +=
                                    result[curIndex + j] < ZERO_VALUE
                                        ? 0
                                        : Math.Log(result[curIndex + j] / ZERO_VALUE);
                            }
                        }
                    }
                    else
                    {
                        resultCoeff[indexH2ONow] += Math.Log(result[indexH2ONow] / resultPhase[nfx]);
                        for (int j = 0; j < sizeGroup; j++)
                        {
                            if (curIndex + j != indexH2ONow)
                            {
                                resultCoeff[curIndex + j] +=
                                    result[curIndex + j] < ZERO_VALUE
                                        ? Math.Log(ZERO_VALUE / result[indexH2ONow])
                                        : Math.Log(result[curIndex + j] / result[indexH2ONow]);
                            }
                        }
                    }
                }
                else if (sizeGroup == 1 || resultPhase[nfx] == 0)
                {
                    // Single-specie phases and empty phases have no mixing term.
                    for (int j = 0; j < sizeGroup; j++)
                    {
                        resultCoeff[curIndex + j] = cc[curIndex + j];
                    }
                }
                else
                {
                    for (int j = 0; j < sizeGroup; j++)
                    {
                        int i = curIndex + j;
                        resultCoeff[i] = cc[i];
                        // A zero amount uses ZERO_VALUE so the log stays finite.
                        if (result[i] == 0)
                        {
                            resultCoeff[i] += Math.Log(ZERO_VALUE / resultPhase[nfx]);
                        }
                        else
                        {
                            resultCoeff[i] += Math.Log(result[i] / resultPhase[nfx]);
                        }
                    }
                }
                curIndex += sizeGroup;
            }

            // Columns n and above carry only cc.
            for (int i = n; i < nm; i++)
            {
                resultCoeff[i] = cc[i];
            }
        }

        /// <summary>
        /// Snaps basis amounts below 1e-14 to zero, then for each balance i resets the amount of
        /// column n + i so that the balance reproduces b[i] exactly; that column enters with
        /// coefficient +1, or -1 when b[i] is negative.
        /// </summary>
        protected sealed override void RebalanceConstrains()
        {
            for (int i = 0; i < m; i++)
            {
                if (result[indexBasisColumn[i]] < 1e-14)
                {
                    result[indexBasisColumn[i]] = 0;
                }
            }

            for (int i = 0; i < m; i++)
            {
                double d = b[i];
                List<double> lst = new List<double>();
                for (int j = 0; j < n; j++)
                {
                    lst.Add(a[i, j]*result[j]);
                }
                lst.Add(b[i] < 0 ? -result[n + i] : result[n + i]);

                // Terms are subtracted in descending order of value.
                lst.Sort();
                lst.Reverse();
                foreach (double v in lst)
                {
                    d -= v;
                }

                // Example: b = 5, a·x = 4 and amount 0.5 give d = 5 - 4.5 = 0.5, so the amount
                // becomes 1. For b = -5, a·x = -4 and amount 0.5 the term enters as -0.5, d = -0.5
                // is negated to 0.5, and -4 - 1 = -5 again.
                if (b[i] < 0)
                {
                    d = -d;
                }

                result[n + i] += d;
                // A negative amount is made positive; to keep the decomposition matching the
                // flipped sign, a non-basis column's row is negated, while for a basis column the
                // entry at its basis position is negated in every other row.
                if (result[n + i] < 0)
                {
                    result[n + i] = -result[n + i];
                    if (isBasisColumn[n + i] == -1)
                    {
                        for (int j = 0; j < m; j++)
                        {
                            changesDecomposition[n + i][j] = -changesDecomposition[n + i][j];
                        }
                    }
                    else
                    {
                        for (int j = 0; j < nm; j++)
                        {
                            if (j != n + i)
                            {
                                changesDecomposition[j][isBasisColumn[n + i]] = -changesDecomposition[j][isBasisColumn[n + i]];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries every column not marked in notHasMove as a single-specie direction and steps along
        /// the best accepted one. Columns rejected by CalculateRangeT are marked for later calls
        /// only while leftMinimalChangeBasis is positive. If none qualifies, the first non-metal,
        /// non-aqueous phase whose direction passes is stepped; false means no move was found.
        /// </summary>
        protected sealed override bool NextIteration()
        {
            // Candidates compete only within this call.
            moveSpecie.ClearBest();

            for (int i = 0; i < nm; i++)
            {
                if (!notHasMove[i])
                {
                    moveSpecie.SetSpecie(i);
                    if (!moveSpecie.PreCheck())
                    {
                        continue;
                    }

                    if (moveSpecie.CalculateRangeT())
                    {
                        moveSpecie.SaveBest();
                    }
                    else if (leftMinimalChangeBasis > 0)
                    {
                        notHasMove[i] = true;
                    }
                }
            }
            if (moveSpecie.HasBest)
            {
                moveSpecie.LoadBest();
                moveSpecie.MakeStep();
                return true;
            }

            for (int i = 0; i < nf; i++)
            {
                if ((!isMetalPhase[i]) && (indexH2O[i] == -1))
                {
                    movePhase.SetPhase(i);
                    if (!movePhase.PreCheck())
                    {
                        continue;
                    }

                    if (movePhase.CalculateRangeT())
                    {
                        movePhase.MakeStep();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Calculate values of X with deltaA &lt; 0
        /// </summary>
        /// <returns>true, if calculation successed</returns>
        protected override bool CalculateSmallSpecies()
        {
            // For each specie, the sum of the basis columns' resultCoeff weighted by its
            // decomposition row entries.
            double[] coeffSpecInPhase = new double[n];

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    if (Math.Abs(changesDecomposition[i][j]) > 0)
                    {
                        coeffSpecInPhase[i] += resultCoeff[indexBasisColumn[j]]*changesDecomposition[i][j];
                    }
                }
            }

            // Only phases with more than one specie and a nonzero total are recomputed; amounts
            // are written as they are checked, so a false return can leave earlier ones already
            // updated.
            for (int nfx = 0; nfx < nf; nfx++)
            {
                int sizeGroup = sizePhase[nfx];
                int indexGroup = firstSpecieInPhase[nfx];
                if (sizeGroup != 1 && resultPhase[nfx] != 0)
                {
                    if (isMetalPhase[nfx])
                    {
                        if (isBasisColumn[indexGroup + 1] == -1)
                        {
                            // Electron amount from zero derivative: (-sum - cc)/(2D) times the
                            // metal amount; as below, a change above 1e-5 rejects the result.
                            double electron = (-coeffSpecInPhase[indexGroup + 1] - cc[indexGroup + 1])/2/
                                              metalPhaseD[nfx]*result[indexGroup];
                            if (Math.Abs(electron - result[indexGroup + 1]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                            {
                                return false;
                            }
                            result[indexGroup + 1] = electron;
                        }
                    }
                    else if (indexH2O[nfx] != -1)
                    {
                        int indexH2ONow = indexH2O[nfx];
                        for (int j = 0; j < sizeGroup; j++)
                        {
                            int ind = indexGroup + j;
                            if (isBasisColumn[ind] < 0 && indexH2ONow != ind)
                            {
                                // Solute amount = water amount times exp(-sum - cc), the factor
                                // clamped to [0, 1]; a change larger than
                                // EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE rejects the result.
                                double coeff = Math.Exp(-coeffSpecInPhase[ind] - cc[ind]);
                                coeff = Math.Min(1, Math.Max(0, coeff));
                                double resCoeffX = result[indexH2ONow]*coeff;
                                if (Math.Abs(resCoeffX - result[ind]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                                {
                                    return false;
                                }
                                result[ind] = resCoeffX;
                            }
                        }
                    }
                    else
                    {
                        // Ideal-mixing phases: amount = phase total times the same clamped factor,
                        // the x at which cc + ln(x/P) + sum is zero.
                        for (int j = 0; j < sizeGroup; j++)
                        {
                            int ind = indexGroup + j;
                            if (isBasisColumn[ind] < 0)
                            {
                                double coeff = Math.Exp(-coeffSpecInPhase[ind] - cc[ind]);
                                coeff = Math.Min(1, Math.Max(0, coeff));
                                double resCoeffX = resultPhase[nfx]*coeff;
                                if (Math.Abs(resCoeffX - result[ind]) > EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE)
                                {
                                    return false;
                                }
                                result[ind] = resCoeffX;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A new all-zero array of length n on every read.
        /// </summary>
        public sealed override double[] IncomeSpecieInSystem
        {
            get
            {
                return new double[n];
            }
        }

        /// <summary>
        /// Always false for this solver.
        /// </summary>
        public override bool IsUnlimitedResult
        {
            get { return false; }
        }
    }
}
