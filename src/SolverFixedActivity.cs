/*
 * Solves the SolverBase minimisation when some species have a fixed activity. Solve first derives
 * the extended activities and the activity left over in each phase, which CalcResultCoeff reads
 * during base.Solve. It then post-processes the result: saturated phases and variables flagged
 * unlimited get UNLIMITED_RESULT, and species whose activity was only added by the checker have
 * their income redistributed through the checker's decomposition. NextIteration tries
 * single-variable directions before whole-phase ones, and RebalanceConstrains folds the
 * fixed-activity income into each element balance.
 */
namespace Elvovik.HSC.Gibbs8dll {
  using System;

  public class SolverFixedActivity : SolverBase {

    /// <summary>
    /// Floor used in place of a zero activity or mole fraction so Math.Log stays finite. Solve also
    /// uses it as a marker for species that get activity only because their phase's fixed
    /// activities sum to 1 or more.
    /// </summary>
    private const double MINIMAL_SPECIE_ACTIVITY = 1e-300;
    /// <summary>
    /// Marker amount reported for variables that can grow without bound; any such value also sets
    /// isUnlimitedResult.
    /// </summary>
    internal const double UNLIMITED_RESULT = 1e100;

    private DirectionFixedActivitySpecie moveSpecie;
    private DirectionFixedActivityPhase movePhase;

    private double[] specieActivityInput;
    internal double[] specieActivityExtend;

    /// <summary>
    /// Per-species income attributed to fixed activity; it is reallocated on each InitializeSolve
    /// and exposed as IncomeSpecieInSystem.
    /// </summary>
    internal double[] deltaSpecieWithFA;

    internal bool[] unlimitedValue;
    private bool isUnlimitedResult; // if any FA species give unlimited value

    /// <summary>
    /// One minus the sum of fixed activities of the species in each phase, so fixed activities 0.3
    /// and 0.5 leave 0.2; slack entries stay 1.
    /// </summary>
    internal double[] leftActivityInPhase;

    public SolverFixedActivity(double[,] a,    double[] b,
                double[] c, int[] f, bool[] isInvariantPhase, double[] specieActivity)
      : this(a, b, c, f, isInvariantPhase, specieActivity, null, 0)
      { }

    public SolverFixedActivity(double[,] a, double[] b, double[] c, int[] f,
                 bool[] isInvariantPhase, double[] specieActivity, string caption, int step)
      : base(a, b, c, f, isInvariantPhase, caption, step) {

      this.specieActivityInput = specieActivity;
    }

    protected override void InitializeSolve() {
      base.InitializeSolve();

      // The direction objects are recreated on every solve, after base.InitializeSolve has
      // allocated the arrays they work on.
      this.moveSpecie = new DirectionFixedActivitySpecie(this);
      this.movePhase = new DirectionFixedActivityPhase(this);
      //--- FixedActivity
      this.deltaSpecieWithFA = new double[n];
      this.unlimitedValue = new bool[nm];
    }
    
    /// <summary>
    /// Slack indices (n and above) never count as fixed; the check relies on specieActivityExtend,
    /// which Solve sets before base.Solve runs.
    /// </summary>
    public bool IsSpecieFixedActivity(int indexSpecie) {
      if (indexSpecie >= n) {
        return false;
      }
      return specieActivityExtend[indexSpecie] > 0;
    }

    protected sealed override void CalcResultCoeff() {
      int currentPhaseFirst = 0;
      for (int phase = 0; phase < nf; ++phase) {
        int phaseSize = sizePhase[phase];
        // A single-species phase has mole fraction 1, so only a fixed activity adds a log term.
        if (phaseSize == 1) {
          resultCoeff[currentPhaseFirst] = cc[currentPhaseFirst];
          if (IsSpecieFixedActivity(currentPhaseFirst)) {
            resultCoeff[currentPhaseFirst] += Math.Log(specieActivityExtend[currentPhaseFirst]);
          }
        } else {
          // An empty solution phase has no mole fractions: fixed species use their own activity
          // and the rest use the phase's leftover activity, e.g. cc + log(0.2) in the 0.3/0.5
          // case.
          if (resultPhase[phase] == 0) {
            for (int i = 0; i < phaseSize; ++i) {
              int totalSpecieIndex = currentPhaseFirst + i;
              if (IsSpecieFixedActivity(totalSpecieIndex)) {
                resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] + Math.Log(specieActivityExtend[totalSpecieIndex]);
              } else {
                resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] + Math.Log(leftActivityInPhase[phase]);
              }
            }
          } else {
            for (int i = 0; i < phaseSize; ++i) {
              int totalSpecieIndex = currentPhaseFirst + i;
              // Otherwise the term is the log of the mole fraction, e.g. 2 mol in an 8 mol phase
              // gives log(0.25) ≈ -1.386; a zero amount uses the 1e-300 floor to avoid log(0).
              if (result[totalSpecieIndex] == 0) {
                resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] +
                  Math.Log(MINIMAL_SPECIE_ACTIVITY / resultPhase[phase]);
              } else {
                resultCoeff[totalSpecieIndex] = cc[totalSpecieIndex] +
                  Math.Log(result[totalSpecieIndex] / resultPhase[phase]);
              }
            }
          }
        }
        currentPhaseFirst += phaseSize;
      }
      // Slack variables keep MAX_COST, so the objective drives them toward zero.
      for (int i = n; i < nm; i++) {
        resultCoeff[i] = cc[i];
      }
    }

    protected sealed override void RebalanceConstrains() {
      for (int i = 0; i < m; i++) {
        // Basic non-fixed variables below 1e-14 are treated as zero before the balances are
        // recomputed.
        if (!IsSpecieFixedActivity(indexBasisColumn[i]) && result[indexBasisColumn[i]] < 1e-14) {
          result[indexBasisColumn[i]] = 0;
        }
      }
      for (int i = 0; i < m; i++) {
        double temp = b[i];
        // Collects the terms to subtract from b[i]. Either sign of newlyFixed ends up added to the
        // residual: a negative one is stored as a positive term and then subtracted.
        var rowCalcData = new System.Collections.Generic.List<double>();
        for (int j = 0; j < n; j++) {
          rowCalcData.Add(a[i, j] * result[j]);
          if (IsSpecieFixedActivity(j)) {
            double newlyFixed = a[i, j] * deltaSpecieWithFA[j];
            if (newlyFixed < 0) {
              rowCalcData.Add(-newlyFixed);
            } else {
              temp += newlyFixed;
            }
          }
        }
        rowCalcData.Add(b[i] < 0 ? -result[n + i] : result[n + i]);
        // Terms are subtracted from largest to smallest.
        rowCalcData.Sort();
        rowCalcData.Reverse();
        foreach (var value in rowCalcData) {
          temp -= value;
        }
        // For a negative b, InitializeSolve flipped the slack's sign, so the residual is flipped
        // as well before it is added to the slack.
        if (b[i] < 0) temp = -temp;

        result[n + i] += temp;
        // A negative slack is made positive and its decomposition entries are negated: its own row
        // if it is nonbasic, otherwise its basis column in every other row. This mirrors
        // InitializeSolve's handling of a negative b.
        if (result[n + i] < 0) {
          result[n + i] = -result[n + i];
          if (isBasisColumn[n + i] == -1) {
            for (int r = 0; r < m; r++) {
              changesDecomposition[n + i][r] = -changesDecomposition[n + i][r];
            }
          } else {
            for (int r = 0; r < nm; r++) {
              if (r != n + i) {
                changesDecomposition[r][isBasisColumn[n + i]] = -changesDecomposition[r][isBasisColumn[n + i]];
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns true after one step; false tells Solve to halve minimalChangeBasis. The best species
    /// direction is chosen over all variables not flagged unlimited or marked stuck, and only if
    /// none exists is the first workable phase direction taken.
    /// </summary>
    protected sealed override bool NextIteration() {
      moveSpecie.ClearBest();
      for (int k = 0; k < nm; k++) {
        if ((!unlimitedValue[k]) && (!notHasMove[k])) {
          moveSpecie.SetSpecie(k);
          if (moveSpecie.PreCheck()) {
            if (moveSpecie.CalculateRangeT()) {
              moveSpecie.SaveBest();
            } else if (leftMinimalChangeBasis > 0) {
              // A variable with no usable range is skipped until Solve clears notHasMove after the
              // next failed iteration; marking stops once leftMinimalChangeBasis reaches 0.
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

      for (int k = 0; k < nf; k++) {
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

    public sealed override bool Solve() {
      var checker = new CheckerFASpecie(a, sizePhase, specieActivityInput);

      // These values must be ready before base.Solve, because its InitializeSolve calls
      // CalcResultCoeff through UpdateData.
      specieActivityExtend = checker.GetSpecieActivityExtend(cc);

      this.leftActivityInPhase = new double[nfm];

      for (int i = 0; i < nfm; ++i) {
        leftActivityInPhase[i] = 1d;
      }

      for (int i = 0; i < n; ++i) {
        leftActivityInPhase[indexPhase[i]] -= specieActivityExtend[i];
      }

      // When a phase's fixed activities reach 1 or more, no activity is left for its other
      // members, so they get the minimal activity instead of zero.
      for (int i = 0; i < nfm; ++i) {
        if (leftActivityInPhase[i] <= 0) {
          int phaseFirstSpecie = firstSpecieInPhase[i];
          int phaseSize = sizePhase[i];
          for (int j = phaseFirstSpecie; j < phaseFirstSpecie + phaseSize; j++) {
            if (specieActivityExtend[j] == 0) {
              specieActivityExtend[j] = MINIMAL_SPECIE_ACTIVITY; // zero specie
            }
          }
        }
      }

      bool finded = base.Solve();
      this.isUnlimitedResult = false;
      if (finded) {
        for (int i = 0; i < nfm; ++i) {
          // In such saturated phases, species given only the minimal activity report minus their
          // income, and the fixed ones are reported as unlimited.
          if (leftActivityInPhase[i] <= 0) {
            int phaseFirstSpecie = firstSpecieInPhase[i];
            int phaseSize = sizePhase[i];
            for (int j = phaseFirstSpecie; j < phaseFirstSpecie + phaseSize; j++) {
              if (specieActivityExtend[j] == MINIMAL_SPECIE_ACTIVITY) {
                result[j] = -deltaSpecieWithFA[j];
                deltaSpecieWithFA[j] = 0;
              } else {
                result[j] = UNLIMITED_RESULT;
                isUnlimitedResult = true;
              }
            }
          }
        }
        for (int i = 0; i < n; ++i) {
          if (unlimitedValue[i]) {
            result[i] = UNLIMITED_RESULT;
            isUnlimitedResult = true;
          }
        }

        // compensate FixedActivity influence on income species
        for (int i = 0; i < n; ++i) {
          // For species the checker fixed although the input gave activity 0, the income is moved
          // onto the checker's basis columns through its decomposition coefficients.
          if (specieActivityExtend[i] != 0 && specieActivityInput[i] == 0) {
            // Compensating for specie added with FixedActivity = 0.
            // Because we want to solve equation instead of inequality
            double incomeSpecie = deltaSpecieWithFA[i];
            
            deltaSpecieWithFA[i] = 0;

            if (incomeSpecie != 0) {
              for (int j = 0; j < m; ++j) {
                double c1 = checker.changesDecomposition[i][j];
                if (c1 != 0) {
                  deltaSpecieWithFA[checker.indexBasisColumn[j]] -= c1 * incomeSpecie;
                }
              }
            }
          }
        }
      }

      return finded;
    }

    public override double[] IncomeSpecieInSystem { 
      get => deltaSpecieWithFA;
    }

    public override bool IsUnlimitedResult { 
      get => isUnlimitedResult;
    }
  }
}
