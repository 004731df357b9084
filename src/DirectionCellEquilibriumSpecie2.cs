/*
 * A search direction for SolverCellEquilibrium2 that moves one non-basis column by one unit and
 * the basis columns by the entries of that column's decomposition row. NextIteration calls
 * SetSpecie, PreCheck and CalculateRangeT for each column not marked in notHasMove, keeps the best
 * with SaveBest, then restores it with LoadBest before MakeStep. Step bounds, slope and the move
 * itself come from DirectionCellEquilibriumBase2, and an electron may be decreased even from zero
 * amount.
 */
using System;

namespace Elvovik.HSC.Gibbs8dll
{
    internal class DirectionCellEquilibriumSpecie2 : DirectionCellEquilibriumBase2
    {
        public DirectionCellEquilibriumSpecie2(SolverCellEquilibrium2 solver)
            : base(solver)
        {
        }

        protected int indexSpecie;
        protected int indexSpecieBest;
        protected bool isIncrease;
        protected bool isIncreaseBest;
        /// <summary>
        /// Reference to the solver's row for indexSpecie, reset by SetSpecie.
        /// </summary>
        protected double[] curChangeDecomposition;

        public int GetSpecie()
        {
            return indexSpecie;
        }

        public void SetSpecie(int indexSpecie)
        {
            this.indexSpecie = indexSpecie;
            this.curChangeDecomposition = solver.changesDecomposition[indexSpecie];
        }

        /// <summary>
        /// Rejects a basis column, a move that would decrease a zero amount other than an electron,
        /// and any candidate whose |v0| is not above v0Best. A surviving direction is oriented
        /// downhill: when v0 &gt;= 0 every delta, per specie and per phase, is negated.
        /// </summary>
        public override bool PreCheck()
        {
            if (solver.isBasisColumn[indexSpecie] >= 0) return false;

            InitDeltaResult();

            v0 = 0;
            for (int ind = 0; ind < countChangesIndexes; ind++)
            {
                int i = arrChangesIndexes[ind];
                v0 += solver.resultCoeff[i] * deltaResult[i];
            }
            isIncrease = v0 < 0.0;
            if ((!isIncrease) && (solver.result[indexSpecie] == 0) && !solverCE.IsSpecieElectron(indexSpecie))
            {
                return false;
            }

            if (v0Best >= Math.Abs(v0)) return false;

            if (!isIncrease)
            {
                for (int ind = 0; ind < countChangesIndexes; ind++)
                {
                    int i = arrChangesIndexes[ind];
                    deltaResult[i] = -deltaResult[i];
                }
                for (int i = 0; i < solver.nfm; i++)
                {
                    deltaResultPhase[i] = -deltaResultPhase[i];
                }
            }
            return true;
        }

        /// <summary>
        /// Changed indices are the basis columns with a nonzero entry in the row, each moved by
        /// that entry, and indexSpecie moved by +1. They are kept in descending order, so {7, 2, 5}
        /// becomes 7, 5, 2, and deltaResultPhase gets the per-phase sums.
        /// </summary>
        protected void InitDeltaResult()
        {
            Array.Clear(deltaResult, 0, solver.nm);
            Array.Clear(deltaResultPhase, 0, solver.nfm);

            countChangesIndexes = 0;

            for (int i = 0; i < solver.m; i++)
            {
                double nowChange = curChangeDecomposition[i];
                if (nowChange != 0)
                {
                    int indexCol = solver.indexBasisColumn[i];
                    deltaResult[indexCol] = nowChange;
                    arrChangesIndexes[countChangesIndexes++] = indexCol;
                }
            }
            deltaResult[indexSpecie] = 1;
            arrChangesIndexes[countChangesIndexes++] = indexSpecie;

            Array.Sort(arrChangesIndexes, 0, countChangesIndexes);
            Array.Reverse(arrChangesIndexes, 0, countChangesIndexes);

            for (int i = 0; i < countChangesIndexes; i++)
            {
                int ind = arrChangesIndexes[i];
                deltaResultPhase[solver.indexPhase[ind]] += deltaResult[ind];
            }
        }

        /// <summary>
        /// Accepted when maxT is 0 or minT is 0, or when CalculateVByT is still negative at minT; a
        /// basis limit beyond maxT rejects the direction.
        /// </summary>
        public override bool CalculateRangeT()
        {
            minT = 0;
            CalculateMaxT();
            if (maxT == 0)
            {
                return true;
            }
            minT = CalculateMinTChangesBasis();
            if (minT > maxT)
            {
                return false;
            }
            if (minT == 0)
            {
                return true;
            }
            return CalculateVByT(minT) < 0;
        }

        /// <summary>
        /// Relative rate |dP/P - dx/x| at which the amount's share of its phase changes; e.g. x =
        /// 2, P = 8, dx = -1, dP = -1 gives |-0.125 + 0.5| = 0.375. An amount at or below
        /// ZERO_VALUE gives double.MaxValue.
        /// </summary>
        protected double CalculateSpeedChangeCoeff(int indexSpecie)
        {
            int nfx = solver.indexPhase[indexSpecie];
            if (solver.result[indexSpecie] <= SolverBase.ZERO_VALUE)
            {
                return double.MaxValue;
            }
            return Math.Abs(deltaResultPhase[nfx] / solver.resultPhase[nfx]
                            - deltaResult[indexSpecie] / solver.result[indexSpecie]);
        }

        /// <summary>
        /// A full step swaps the blocking index for indexSpecie. A partial step swaps out the
        /// changed basis column whose share changes faster than indexSpecie's, the fastest one
        /// winning; nothing is swapped when none beats it.
        /// </summary>
        protected override void ReplaceBasis(bool isFullMove)
        {
            if (isFullMove && indexMoveOut >= 0)
            {
                if (indexMoveOut != indexSpecie)
                {
                    solver.ReplaceBasis(indexMoveOut, indexSpecie);
                    Log.AddLogDetails(sb => sb.Append("replace basis [F] ").Append(indexMoveOut).Append("\t").Append(indexSpecie));
                }
            }
            else
            {
                indexMoveOut = -1;

                double coeffMax = CalculateSpeedChangeCoeff(indexSpecie);
                for (int ind = 0; ind < countChangesIndexes; ind++)
                {
                    int i = arrChangesIndexes[ind];
                    if (solver.isBasisColumn[i] != -1)
                    {
                        double curCoeff = CalculateSpeedChangeCoeff(i);
                        if (coeffMax < curCoeff)
                        {
                            coeffMax = curCoeff;
                            indexMoveOut = i;
                        }
                    }
                }
                if (indexMoveOut != -1)
                {
                    solver.ReplaceBasis(indexMoveOut, indexSpecie);
                    Log.AddLogDetails(sb => sb.Append("replace basis     ").Append(indexMoveOut).Append("\t").Append(indexSpecie));
                }
            }
        }

        /// <summary>
        /// E.g. "specie+ 3" when specie 3 is being increased.
        /// </summary>
        public override string ToString()
        {
            return "specie" + (isIncrease ? "+" : "-") + " " + indexSpecie;
        }

        public override void SaveBest()
        {
            base.SaveBest();
            indexSpecieBest = indexSpecie;
            isIncreaseBest = isIncrease;
        }

        /// <summary>
        /// Calling SetSpecie also restores curChangeDecomposition for the saved specie.
        /// </summary>
        public override void LoadBest()
        {
            base.LoadBest();
            this.SetSpecie(this.indexSpecieBest);
            isIncrease = isIncreaseBest;
        }

    }
}
