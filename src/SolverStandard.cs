/*
 * Runs the SolverBase minimisation for ideal phases with no fixed activities. CalcResultCoeff
 * gives each species in a non-empty solution phase its cost plus the log of its mole fraction.
 * RebalanceConstrains pushes each element's mass-balance residual into its slack variable.
 * NextIteration takes the best single-variable step, or else the first workable phase step. No
 * species income arises, so IncomeSpecieInSystem is all zeros and the result is never unlimited.
 */
namespace Elvovik.HSC.Gibbs8dll {

  using System;

  public class SolverStandard : SolverBase {
    private DirectionStandardSpecie moveSpecie;
    private DirectionStandardPhase movePhase;

    public SolverStandard(double[,] a, double[] b, double[] c, int[] f, bool[] isInvariantPhase)
      : this(a, b, c, f, isInvariantPhase, null, 0)
    { }

    public SolverStandard(double[,] a, double[] b, double[] c, int[] f, bool[] isInvariantPhase, string caption, int step)
      : base(a, b, c, f, isInvariantPhase, caption, step)
      { }

    protected sealed override void InitializeSolve() {
      base.InitializeSolve();

      this.moveSpecie = new DirectionStandardSpecie(this);
      this.movePhase = new DirectionStandardPhase(this);
    }

    protected sealed override void CalcResultCoeff() {
      int currentPhaseFirst = 0;
      for (int phase = 0; phase < nf; ++phase) {
        int phaseSize = sizePhase[phase];
        // Single-species and empty phases have no mole-fraction term, so the cost is used as it
        // is.
        if ((phaseSize == 1) || (resultPhase[phase] == 0)) {
          for (int i = 0; i < phaseSize; i++)
            resultCoeff[currentPhaseFirst + i] = cc[currentPhaseFirst + i];
        } else {
          for (int i = 0; i < phaseSize; ++i) {
            int totalSpecieIndex = currentPhaseFirst + i;
            // For example, 2 mol in an 8 mol phase gives cc + log(0.25); a zero amount uses
            // ZERO_VALUE so the log stays finite.
            if (result[totalSpecieIndex] == 0) {
              resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] +
                Math.Log(ZERO_VALUE / resultPhase[phase]);

            } else {
              resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] +
                Math.Log(result[totalSpecieIndex] / resultPhase[phase]);
            }
          }
        }
        currentPhaseFirst += phaseSize;
      }
      for (int i = n; i < nm; i++) {
        resultCoeff[i] = cc[i];
      }
    }

    protected sealed override void RebalanceConstrains() {
      for (int i = 0; i < m; i++) {
        // Basic variables below 1e-14 are zeroed before the balances are recomputed.
        if (result[indexBasisColumn[i]] < 1e-14) {
          result[indexBasisColumn[i]] = 0;
        }
      }
      for (int i = 0; i < m; i++) {
        // Orders all variable indices by result, largest first, so the terms below are subtracted
        // in descending size; the order is rebuilt for every element.
        int[] order = new int[nm];
        for (int j = 0; j < nm; j++){
          order[j] = j;
        }
        for (int k = 1; k < nm; k++) {
          for (int i1 = 0; i1 < k; i1++) {
            if (result[order[i1]] < result[order[k]]) {
              int swap = order[k];
              order[k] = order[i1];
              order[i1] = swap;
            }
          }
        }

        double temp = b[i];
        for (int j = 0; j < nm; j++) {
          if (order[j] < n) {
            temp -= a[i, order[j]] * result[order[j]];
          } else if (n + i == order[j]) {
            // Only this element's own slack enters its balance, signed as in InitializeSolve when
            // b is negative.
            temp -= b[i] < 0 ? -result[order[j]] : result[order[j]];
          }
        }
        if (b[i] < 0) temp = -temp;
        // The residual goes into the slack. If that drives it negative, it is made positive and
        // its decomposition entries are negated: its own row if it is nonbasic, or its basis
        // column in every other row.
        if(temp > 0) {
          result[n + i] += temp;
        } else if(temp < 0) {
          result[n + i] += temp;
          if (result[n + i] < 0) {
            result[n + i] = -result[n + i];

            if (isBasisColumn[n + i] == -1) {
              for (int r = 0; r < m; r++) {
                changesDecomposition[n+i][r] = -changesDecomposition[n+i][r];
              }
            } else {
              for (int r = 0; r < nm; ++r) {
                if (r != n + i) {
                  changesDecomposition[r][isBasisColumn[n + i]] = -changesDecomposition[r][isBasisColumn[n + i]];
                }
              }
            }
          }        
        }
      }
    }

    /// <summary>
    /// Uses the same search as the fixed-activity solver but without the unlimited filter;
    /// returning false makes Solve halve minimalChangeBasis.
    /// </summary>
    protected sealed override bool NextIteration () {
      moveSpecie.ClearBest();
      for (int k = 0; k < nm; ++k) {
        if(!notHasMove[k]) {
          moveSpecie.SetSpecie(k);
          if (moveSpecie.PreCheck()) {
            if (moveSpecie.CalculateRangeT()) {
              moveSpecie.SaveBest();
            } else if (leftMinimalChangeBasis > 0) {
              notHasMove[k] = true;
            }
          }
        }
      }
      if (moveSpecie.HasBest) {
        moveSpecie.LoadBest();
        moveSpecie.MakeStep();
        return true;
      }

      for (int k = 0; k < nf; ++k) {
        movePhase.SetPhase(k);
        if (movePhase.PreCheck()) {
          if (movePhase.CalculateRangeT()) {
            movePhase.MakeStep();
            return true;
          }
        }
      }
      return false;
    }

    public sealed override double[] IncomeSpecieInSystem { 
      // Returns a new zero array on each call.
      get => new double[n];
    }

    public override bool IsUnlimitedResult { 
      get => false;
    }
  }

}
