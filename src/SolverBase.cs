namespace Elvovik.HSC.Gibbs8dll {
  using System;
  using System.Linq;
  using System.Collections.Generic;

  /// <summary>
  /// Base of the free-energy minimiser. Columns 0..n-1 are species and columns n..n+m-1 are one
  /// slack per element, each slack forming its own phase nf+i.
  /// </summary>
  public abstract class SolverBase : ISolver {

    /// <summary>
    /// Floor used in place of a zero amount before taking a logarithm, so the log stays finite.
    /// </summary>
    internal const double ZERO_VALUE = 1e-300;

    /// <summary>
    /// minimalChangeBasis starts at 100 and is halved on each stall, at most 46 times; 100 / 2^46
    /// is about 1.4e-12.
    /// </summary>
    protected const double START_MINIMAL_CHANGE_BASIS = 100;
    protected const double DIV_MINIMAL_CHANGE_BASIS = 2;
    protected const int COUNT_MINIMAL_CHANGE_BASIS = 46;
    internal const double EPS_DECOMPOSITION      = 1e-5;
    /// <summary>
    /// Slack cost is so high that any slack left positive dominates the objective, which pushes
    /// slacks towards zero.
    /// </summary>
    protected const double MAX_COST                    = 1e200;
    protected const double MAX_COUNT_ITERATION         = 3000;
    internal const double MINIMAL_RELATIVILY_MOVE = 1e-12;
    internal const double STEP_TO_CHECK_MAX_VALUES = 100000;

    /// <summary>
    /// Compensate the effect of breaking one or more restrictions for an extra species, which is
    /// added to a phase during final stage of calculations
    /// </summary><remarks>
    /// The extra species is marked (see method AddExtraVariables) and then the extra amount
    /// is subtracted from other species to fulfil the mass balance. If this extra amount
    /// compared to total mass of system is less than value EPS_ADD_VARIABLE (1e-5) then
    /// it is small enough to be ignored and only notification is made.
    /// </remarks>
    protected const double EPS_ADDED_VARIABLE_AFTER_SOLVE = 1e-5;
    /// <summary>
    /// Compensate the effect of breaking one or more restrictions for a species of
    /// insignificant quantity during final stage of calculations
    /// </summary><remarks>
    /// If an amount of species found at the final stage after solving the body of
    /// the problem is less than EPS_CHANGE_SPECIE (1e-5) compared to total mass of system
    /// then the species value is recalculated from assumption the element should be found
    /// in previously calculated phase so if the mass balance is broken, then
    /// this one recalculated species compensates the effect.
    /// </remarks>
    protected const double EPS_CHANGE_SMALL_VARIABLE_AFTER_SOLVE = 1e-5;

    internal int n;       //specie count
    internal int m;       //element count
    internal int nf;      //phase count
    internal int nm;      //variable count
    internal int nfm;     //phase + basic count

    protected double[,] a;  //specie matrix - numbers of elements in specie
    protected double[] r;   //molar numbers of species
    protected double[] b;   //molar numbers of elements
    protected double[] c;   //specie cost (G)
    internal int[] sizePhase; //phase - number of species
    internal bool[] isBigPhase;  //true, if phase has more then one specie
    internal int[] indexPhase;
    internal int[] firstSpecieInPhase;
    internal double[] cc;   //calculated costs for variable

    protected string caption;
    protected int step;
    protected bool debugMode;

    internal double[] result;         //calculated amount of variables (n-species, m-slack)
    internal double[] resultPhase;    //calculated amots of phases + slacks
    internal double[] resultCoeff;    //resultCoeff[i] = cc[i] * Log(result[i]/resultPhase[phase]),
                                    //   i - specie belong to phase
                                    //resultCoeff[i] = cc[i],  for small phase - i - specie belong to phase
                                    //resultCoeff[i] = cc[i],  - si (i + m <- nm)
    protected double func = 0; //f(result) = SUM(resultCoeff[i] * result[i]),

    internal bool[] notHasMove;
    public int nIter;

    internal int[] isBasisColumn;
    internal int[] indexBasisColumn;
    internal double[][] changesDecomposition;

    internal double minimalChangeBasis = 0;
    internal int leftMinimalChangeBasis;

    protected abstract void CalcResultCoeff();
    protected abstract bool NextIteration ();
    protected abstract void RebalanceConstrains();

    /// <summary>
    /// Finding a result quantities of compositions vary small within
    /// </summary><remarks>
    /// This method searches for a very small amount of species and
    /// assign (for specie of a type in this phase)
    /// result = resultPhase * exp(-resultCoeff[i] - cc[i])
    /// </remarks>
    protected virtual bool CalculateSmallSpecies() {
      // The largest amount is the scale for the relative tolerance below.
      double maxResult = result.Max();

      // If all species in zero, it doesn't make any sense to recalculate result of species
      if (maxResult == 0) {
        return true;
      }

      for (int phase = 0; phase < nf; ++phase) {
        int phaseSize = sizePhase[phase];
        int firstSpecieInPhase = this.firstSpecieInPhase[phase];
        if (phaseSize != 1 && resultPhase[phase] != 0) {
          for (int specieIndex = 0; specieIndex < phaseSize; ++specieIndex) {
            int totalSpecieIndex = firstSpecieInPhase + specieIndex;
            // Only non-basis species are recomputed; basis amounts follow from the mass balance.
            if (isBasisColumn[totalSpecieIndex] < 0) {
              double jr_costs = 0;
              for (int elm = 0; elm < m; elm++) {
                if (Math.Abs(changesDecomposition[totalSpecieIndex][elm]) > 0) {
                  jr_costs += resultCoeff[indexBasisColumn[elm]] * changesDecomposition[totalSpecieIndex][elm];
                }
              }

              // jr_costs combines basis costs through the decomposition. The exponential gives the
              // species' fraction of its phase, clamped to [0, 1].
              double value = Math.Exp(-jr_costs - cc[totalSpecieIndex]);
              value = Math.Min(1, Math.Max(0, value));
              double phaseResult = resultPhase[indexPhase[totalSpecieIndex]] * value;

              // If the recomputed amount differs from the iterated one by more than
              // EPS_DECOMPOSITION of the largest amount, the whole solution is rejected. Species
              // checked before the failure have already been overwritten.
              if(Math.Abs(phaseResult - result[totalSpecieIndex]) / maxResult > EPS_DECOMPOSITION) {
                return false;
              }
              result[totalSpecieIndex] = phaseResult;
            }
          }
        }
      }
      return true;
    }

    protected SolverBase(double[,] a,    double[] b,
                double[] c, int[] f, bool[] isInvariantPhase)
      : this(a, b, c, f, isInvariantPhase, null, 0)
      { }

    protected SolverBase(double[,] a, double[] b,
                double[] c, int[] f, bool[] isInvariantPhase, string caption, int step) {
      this.n = c.Length;
      this.m = b.Length;
      this.a = a;
      this.b = b;
      this.c = c;

      // Let's extend phase array
      List<int> realPhaseList = new List<int>();
      // An invariant phase of size k becomes k one-species phases. For example, f = {3, 2} with
      // invariant {true, false} gives sizePhase {1, 1, 1, 2}. The sum must equal the species
      // count.
      for (int i = 0; i < f.Length; ++i) {
        if (isInvariantPhase[i]) {
          realPhaseList.AddRange(Enumerable.Repeat(1, f[i]));
        } else {
          realPhaseList.Add(f[i]);
        }
      }
      sizePhase = realPhaseList.ToArray();

      nf = this.sizePhase.Length;
      debugMode  = caption != null;
      this.caption = caption;
      this.step = step;

      // Init relies on n, m, b and sizePhase already being set.
      Init();

      Log.fileName = "log.txt";
    }

    protected void Init() {
      //recalc bond count if only moles are set
      if (b == null) {
        if (r == null) {
          throw new ArgumentException("Error: b and r is null.");
        }
        b = new double[m];
        for (int j = 0; j < n; j++) {
          for (var i = 0; i < m; i++) {
            b[i] += a[i, j] * r[j];
          }
        }
      }

      nm  = n + m;
      nfm = nf + m;

      indexPhase = new int[nm];
      firstSpecieInPhase = new int[nf];

      isBigPhase = new bool[nfm];

      int currentPhaseFirst = 0;

      for (int phase = 0; phase < nf; ++phase) {
        int phaseSize = sizePhase[phase];
        isBigPhase[phase] = phaseSize > 1;
        for (int i = 0; i < phaseSize; ++i) {
          indexPhase[currentPhaseFirst + i] = phase;
        }
        firstSpecieInPhase[phase] = currentPhaseFirst;
        currentPhaseFirst += phaseSize;
      }

      // Each slack is alone in its own phase, so its phase is never big.
      for (int i = 0; i < m; i++) {
        isBigPhase[nf + i] = false;
        indexPhase[n + i] = nf + i;
      }

      //extend costs to variables
      cc = new double[nm];
      for (int i = 0; i < n; i++) {
        // Costs are stored negated.
        cc[i] = -c[i];
      }
      for (int i = 0; i < m; i++) {
        cc[n + i] = MAX_COST;
      }
    }

    internal virtual void UpdateData() {
      CalculateResultPhase();
      CalcResultCoeff();
    }

    private void CalculateResultPhase() {
      for (int i = 0; i < nfm; i++) {
        resultPhase[i] = 0;
      }
      for (int i = 0; i < nm; i++) {
        resultPhase[indexPhase[i]] += result[i];
      }
    }

    /// <summary>
    /// Pivot: newColumn enters the basis in the row held by oldColumn. actualE[intOldCol] must be
    /// nonzero. Afterwards the entering column holds -1 in that row, and entries below
    /// EPS_DECOMPOSITION are zeroed to stop round-off building up.
    /// </summary>
    internal void ReplaceBasis(int oldColumn, int newColumn) {
      double[] actualE  = changesDecomposition[newColumn];
      int intOldCol = isBasisColumn[oldColumn];
      double actualNumber = actualE[intOldCol];
      for (int i = 0; i < m; i++) {
        actualE[i] /= actualNumber;
      }
      for (int i = 0; i < nm; i++) {
        if ((i != newColumn) && (Math.Abs(changesDecomposition[i][intOldCol]) > EPS_DECOMPOSITION)) {
          var coeff = changesDecomposition[i][intOldCol];
          for (int j = 0; j < m; j++) {
            changesDecomposition[i][j] -= coeff * actualE[j];
          }
          changesDecomposition[i][intOldCol] -= coeff / actualNumber;
        }
      }
      for (int i = 0; i < m; i++) {
        actualE[i] = 0;
      }
      actualE[intOldCol] = -1;
      isBasisColumn[oldColumn] = -1;
      isBasisColumn[newColumn] = intOldCol;
      indexBasisColumn[intOldCol] = newColumn;
      for (int i = 0; i < nm; i++) {
        for (int j = 0; j < m; j++) {
          if (Math.Abs(changesDecomposition[i][j]) < EPS_DECOMPOSITION) {
            changesDecomposition[i][j] = 0;
          }
        }
      }
    }

    public virtual bool Solve() {
      InitializeSolve();

      nIter = 0;

      minimalChangeBasis = START_MINIMAL_CHANGE_BASIS;
      leftMinimalChangeBasis = COUNT_MINIMAL_CHANGE_BASIS;

      // A stall shrinks the move threshold. At the last allowed value the constraints are
      // rebalanced once; when the budget drops below zero the loop stops.
      while (nIter < MAX_COUNT_ITERATION) {
        bool needDalayMinimalChangeBasis = !NextIteration();
        if (needDalayMinimalChangeBasis) {
          if (leftMinimalChangeBasis == 1) {
            RebalanceConstrains();
            UpdateData();
          }
          // Columns refused at the old threshold may be tried again at the smaller one.
          Array.Clear(notHasMove, 0, nm);
          minimalChangeBasis /= DIV_MINIMAL_CHANGE_BASIS;
          Log.AddLogDetails(sb => sb.Append($"minimalChangeBasis = {minimalChangeBasis}"));
          --leftMinimalChangeBasis;
          if (leftMinimalChangeBasis < 0) {
            break;
          }
        }
      }
      // make sure total mass of elements is correct. m - number of elemnts
      for (int i = 0; i < m; ++i) {
        // A slack still above EPS_DECOMPOSITION means the element balance is not met, so the
        // result is rejected.
        if (result[n + i] > EPS_DECOMPOSITION) {
          return false;
        }
      }
      // Coefficients must reflect the final amounts before small species are recomputed.
      CalcResultCoeff();
      //calc small species
      if(!CalculateSmallSpecies()) {
        return false;
      }

      Log.AddLogSummary(sb =>
      {
        for (int i = 0; i < n; i++) {
          sb.Append(result[i]).Append("\t");
        }
      });

      // Slacks are dropped here, so Result has length n after a successful solve.
      double[] tempRes = result;
      result  = new double[n];
      for (int i = 0; i < n; i++) {
        result[i] = tempRes[i];
      }
      func = 0;
      for (int i = 0; i < n; i++) {
        func -= result[i] * resultCoeff[i];
      }

      return true;
    }

    protected virtual void InitializeSolve() {
      isBasisColumn = new int[nm];
      indexBasisColumn = new int[m];
      changesDecomposition = new double[nm][];
      for (int i = 0; i < nm; i++) {
        changesDecomposition[i] = new double[m];
      }
      result  = new double[nm];
      for (int i = 0; i < n; i++) {
        for (int j = 0; j < m; j++) {
          changesDecomposition[i][j] = -a[j, i];
        }
        isBasisColumn[i] = -1;
      }
      // Each slack starts as the whole element amount. A negative b flips the sign of that row so
      // the slack starts non-negative.
      for (int j = 0; j < m; j++) {
        isBasisColumn[n + j] = j;
        indexBasisColumn[j] = n + j;
        changesDecomposition[n + j][j] = -1;
        if (b[j] >= 0) {
          result[n + j] = b[j];
        } else {
          for (int i = 0; i < nm; i++) {
            if (i != n + j) {
              changesDecomposition[i][j] = -changesDecomposition[i][j];
            }
          }
          result[n + j] = -b[j];
        }
      }
      resultPhase  = new double[nfm];
      resultCoeff  = new double[nm];
      // UpdateData needs resultPhase and resultCoeff to be allocated first.
      UpdateData();
      notHasMove   = new bool[nm];
    }

    public double[] Result   => result;
    public double ObjectiveFunction => func;
    public int CountIteration => nIter;

    public abstract double[] IncomeSpecieInSystem { get; }
    public abstract bool IsUnlimitedResult  { get; }
  }

}
