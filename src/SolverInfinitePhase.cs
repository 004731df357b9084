/*
 * Finds species amounts x ≥ 0 that minimize Σ x·(−c + ln(x / phase total)) while keeping the
 * linear balances a·x = b, where the log term applies inside each multi-species phase. A Load
 * method copies the inputs and calls init. init derives b from starting amounts r when needed,
 * splits invariant phases into one-species phases, assigns each of the n species and m added
 * balance variables to a phase, and marks the species of the chosen infinite phase, whose amounts
 * the search steps leave in place. Solve then runs a basis-exchange loop: each pass prices the
 * nonbasic columns through changesDecomposition, moves one column along its balance-preserving
 * direction with a line search, and pivots with replaceBasis. When no column qualifies, it tries
 * adding an absent phase, then removing a present one, then shrinking the step bound. A Load call
 * must come before Solve, and Result, ObjectiveFunction and CountIteration read the state left by
 * the last Solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    /// <summary>
    /// Holds all working state of one problem in fields; each Load call overwrites every input
    /// array, and each Solve rebuilds the basis, amounts and per-phase totals from them, so one
    /// instance handles one problem at a time.
    /// </summary>
    public class SolverInfinitePhase : ISolver
    {
        // matrix a size m*n
        private int n, m;

        // count of phases include infinite phases
        private int nf;

        /// <summary>
        /// Total column count n + m: species come first, then one added balance variable per row at
        /// column n + i.
        /// </summary>
        private int nm;

        // quantities of species and added variables, size n+m
        private double[] result, result_sum;

        /// <summary>
        /// Private copy of the m×n balance matrix made at load time, so later changes to the
        /// caller's array do not reach the solver.
        /// </summary>
        private double[,] a;

        /// <summary>
        /// Only one of these is given at load: b holds the balance totals, or r holds starting
        /// species amounts from which init derives b = a·r; r stays non-null only in the second
        /// case, and then it also seeds the starting point of Solve.
        /// </summary>
        private double[] r, b;
        // coefficients target function
        private double[] c;

        // count species in phases
        private int[] f;

        /// <summary>
        /// Counts main-loop moves plus phase additions and removals; reaching MAX_COUNT_ITERATION
        /// ends the loop in Solve.
        /// </summary>
        private int nIter;

        // value target function
        private double func;

        // indices basis
        private int[] isBasisColumn, indexBasisColumn;

        // matrix changes for basiscs solutions
        private double[][] changesDecomposition;

        // number of infinite phase
        private int indexInfinitePhase;

        /// <summary>
        /// Floor that normalizeX puts on every amount so that ln(x/sum) stays finite; an amount at
        /// or below it counts as absent throughout Solve.
        /// </summary>
        private const double ZERO_VALUE = 1e-200;

        /// <summary>
        /// Starting factor that limits, relative to current values, how far one step may change a
        /// basic amount or the log of its phase share.
        /// </summary>
        private const double START_MINIMAL_CHANGE_BASIS = 100;

        /// <summary>
        /// Each round that finds no move divides the bound above by this, so after k such rounds it
        /// is 100/2^k.
        /// </summary>
        private const double DIV_MINIMAL_CHANGE_BASIS = 2;

        /// <summary>
        /// Number of further halvings allowed before Solve stops; with 46, the loop ends on the
        /// 47th round that finds no move.
        /// </summary>
        private const int COUNT_MINIMAL_CHANGE_BASIS = 46;

        /// <summary>
        /// Entries of changesDecomposition with magnitude at or below 1e-5 are treated as zero in
        /// pricing, ratio tests and pivoting.
        /// </summary>
        private const double EPS_DECOMPOSITION = 1e-5;

        /// <summary>
        /// Cost of each added balance variable, so pricing strongly favours moves that reduce any
        /// remaining added amount.
        /// </summary>
        private const double MAX_COST = 1.0e200;

        /// <summary>
        /// Cap on nIter; when it is reached the main loop breaks, and Solve then returns false only
        /// if some added variable is still above its tolerance.
        /// </summary>
        private const double MAX_COUNT_ITERATION = 3000;

        /// <summary>
        /// A move counts as real only if some basic amount changes by more than this fraction of
        /// its old value; otherwise the moved column is put on the ignore list.
        /// </summary>
        private const double MINIMAL_RELATIVILY_MOVE = 1e-12;

        /// <summary>
        /// Divisor in the first line-search probe, which places alpha 99999/100000 of the way from
        /// the lower step to the upper step.
        /// </summary>
        private const double STEP_TO_CHECK_MAX_VALUES = 1E5;

        /// <summary>
        /// Largest amount any added variable may keep after the loop for the balances to count as
        /// met.
        /// </summary>
        private const double EPS_ADDED_VARIABLE_AFTER_SOLVE = 1e-5;

        /// <summary>
        /// Upper clamp on every amount; the ratio tests also stop a column or a basic amount from
        /// passing it.
        /// </summary>
        private const double MAX_VALUE = 1e10;

        /// <summary>
        /// True for each column whose phase is the infinite phase; the search steps and the phase
        /// additions and removals hold these amounts fixed.
        /// </summary>
        private bool[] constSpecie;

        /// <summary>
        /// Phase of each column: species get their index in the expanded f, and added variable n +
        /// i gets its own phase nf + i, so per-phase sums need nf + m slots.
        /// </summary>
        private int[] indexPhase;

        /// <summary>
        /// Constant part of each column's potential: −c for species and MAX_COST for added
        /// variables; calcC adds the log share on top.
        /// </summary>
        double[] cc;

        private bool debugMode;

        /// <summary>
        /// When non-null, init sets the Log file name to "debug" + caption + ".txt"; when null, it
        /// clears that name.
        /// </summary>
        private string caption;

        private int step;

        /// <summary>
        /// Loads a problem given by balance totals b, with no debug logging; LoadDataDebug does the
        /// preparation.
        /// </summary>
        public void LoadData(int indexInfinitePhase, ref double[,] a, ref double[] b,
                ref double[] c, ref int[] f, ref bool[] isInvariantPhase)
        {
            LoadDataDebug(indexInfinitePhase, ref a, ref b, ref c, ref f, ref isInvariantPhase, null, 0);
        }

        /// <summary>
        /// Copies a, b and c, so the solver keeps no reference to the caller's arrays. n comes from
        /// c and m from b, so a must be at least m×n, and isInvariantPhase needs an entry for every
        /// entry of f.
        /// </summary>
        public void LoadDataDebug(int indexInfinitePhase, ref double[,] a, ref double[] b, ref double[] c, ref int[] f, ref bool[] isInvariantPhase, string caption, int step)
        {
            this.n = c.Length;
            this.m = b.Length;
            this.a = new double[m, n];
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    this.a[i, j] = a[i, j];
            this.b = new double[b.Length];
            for (int i = 0; i < b.Length; i++) this.b[i] = b[i];
            this.r = null;
            this.c = new double[c.Length];
            for (int i = 0; i < c.Length; i++) this.c[i] = c[i];
            // Each invariant phase of k species becomes k one-species phases, so its species get
            // no mixing term. Example: f = {2, 3} with the second phase invariant gives {2, 1, 1,
            // 1} and nf = 4.
            var listF = new List<int>();
            for (var i = 0; i < f.Length; i++)
            {
                if (isInvariantPhase[i])
                    listF.AddRange(Enumerable.Repeat(1, f[i]));
                else
                    listF.Add(f[i]);
            }
            this.f = listF.ToArray();
            this.nf = this.f.Length;
            // The infinite-phase index is compared with phase numbers in this expanded list, not
            // with the caller's original phase order.
            this.indexInfinitePhase = indexInfinitePhase;
            this.debugMode = caption != null;
            this.caption = caption;
            this.step = step;
            // init must run last, because it reads n, m, nf, f, the inputs and caption set above.
            init();
        }

        /// <summary>
        /// Loads a problem given by starting species amounts r instead of totals; init computes the
        /// totals as a·r.
        /// </summary>
        public void LoadDataR(int indexInfinitePhase, ref double[,] a, ref double[] r,
               ref double[] c, ref int[] f, ref bool[] isInvariantPhase)
        {
            LoadDataDebugR(indexInfinitePhase, ref a, ref r, ref c, ref f, ref isInvariantPhase, null, 0);
        }

        /// <summary>
        /// m is read from the row count of a, since there is no b to size it, and r must hold at
        /// least n amounts.
        /// </summary>
        public void LoadDataDebugR(int indexInfinitePhase, ref double[,] a, ref double[] r, ref double[] c, ref int[] f, ref bool[] isInvariantPhase, string caption, int step)
        {
            this.n = c.Length;
            // b is cleared so that init rebuilds it from r.
            this.b = null;
            this.m = a.GetLength(0);
            this.a = new double[m, n];
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    this.a[i, j] = a[i, j];
            this.r = new double[r.Length];
            for (int i = 0; i < r.Length; i++) this.r[i] = r[i];
            this.c = new double[c.Length];
            for (int i = 0; i < c.Length; i++) this.c[i] = c[i];

            // split invariant phases into single-species phases
            var listF = new List<int>();
            for (var i = 0; i < f.Length; i++)
            {
                if (isInvariantPhase[i])
                    listF.AddRange(Enumerable.Repeat(1, f[i]));
                else
                    listF.Add(f[i]);
            }
            this.f = listF.ToArray();
            this.nf = this.f.Length;
            this.indexInfinitePhase = indexInfinitePhase;
            this.debugMode = caption != null;
            this.caption = caption;
            this.step = step;
            init();
        }

        /// <summary>
        /// Derives everything Solve needs from the loaded inputs; the sizes in f must add up to n
        /// so that indexPhase maps each species column to exactly one phase.
        /// </summary>
        private void init()
        {
            if (b == null)
            {
                // With neither b nor r loaded, there is nothing from which to set the balance
                // totals.
                if (r == null) throw new ArgumentException("Error r is null.");
                // Totals b[i] = Σ_j a[i,j]·r[j]; for example, a row {1, 2} with r = {3, 4} gives
                // 11.
                b = new double[m];
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < m; i++)
                        b[i] += a[i, j] * r[j];
            }
            nm = n + m;
            indexPhase = new int[nm];
            int index = 0;

            // indices phases
            for (var i = 0; i < nf; i++)
            {
                var k = f[i];
                for (var j = 0; j < k; j++)
                    indexPhase[index + j] = i;
                index += k;
            }
            // Each added variable sits alone in its own phase; calcC gives it its fixed cost with
            // no log term.
            for (var i = 0; i < m; i++)
                indexPhase[n + i] = nf + i;

            // infinite phase
            constSpecie = new bool[nm];
            // Added columns have phases at or above nf, so none of them is marked as long as
            // indexInfinitePhase is below nf.
            for (var i = 0; i < nm; i++)
                constSpecie[i] = indexPhase[i] == indexInfinitePhase;

            // coefficient of species
            cc = new double[nm];
            for (int i = 0; i < n; i++)
                cc[i] = -c[i];
            for (int i = 0; i < m; i++)
                cc[n + i] = MAX_COST;

            if (caption != null)
            {
                Log.fileName = "debug" + caption + ".txt";
            }
            else
                Log.fileName = null;
        }

        /// <summary>
        /// Fills coeff with each column's potential at amounts x: cc plus the log of the column's
        /// share of its phase total, which is zero for one-species phases. Example: a phase holding
        /// 1 and 3 gives cc + ln 0.25 and cc + ln 0.75. Species columns are walked phase by phase
        /// in f order, and x must be positive, which normalizeX ensures.
        /// </summary>
        private void calcC(double[] x, double[] coeff)
        {
            int index = 0;
            for (int i = 0; i < nf; i++)
            {
                int N = f[i];
                double sum = 0;
                for (int j = 0; j < N; j++) sum += x[index + j];
                for (int j = 0; j < N; j++) coeff[index + j] = cc[index + j] + Math.Log(x[index + j] / sum);
                index += N;
            }
            // Added variables get their fixed cost only.
            for (int j = n; j < nm; j++) coeff[j] = cc[j];
        }
        /// <summary>
        /// Clamps every amount into [ZERO_VALUE, MAX_VALUE] in place and rebuilds the per-phase
        /// totals in x_sum, which needs nf + m slots; callers run it before taking any log of a
        /// share.
        /// </summary>
        private void normalizeX(double[] x, double[] x_sum)
        {
            for (int i = 0; i < nm; i++)
                x[i] = Math.Min(Math.Max(x[i], ZERO_VALUE), MAX_VALUE);
            for (int j = 0; j < nf + m; j++) x_sum[j] = 0;
            for (int j = 0; j < nm; j++) x_sum[indexPhase[j]] += x[j];

        }

        /// <summary>
        /// Pivot: newColumn becomes basic in the row that oldColumn held, and every column's vector
        /// is rewritten against the new basis. Each vector gives, per basis row, how that row's
        /// basic amount changes per unit increase of the column; a basic column holds −1 in its own
        /// row and 0 elsewhere.
        /// </summary>
        private void replaceBasis(int oldColumn, int newColumn)
        {
            double[] newColumnChanges = changesDecomposition[newColumn];
            int oldRowInTheOldColumn = isBasisColumn[oldColumn];
            // Pivot entry: the entering column's change in the leaving row.
            double divNewColumn = newColumnChanges[oldRowInTheOldColumn];
            for (int i = 0; i < m; i++)
                newColumnChanges[i] /= divNewColumn;
            // For each other column j with entry e in the pivot row, rows other than the pivot row
            // lose e times the normalized entering vector, and the pivot row ends as −e/pivot, the
            // entering column's move that keeps the leaving basic fixed. Example: entering {2, 4}
            // on row 0 with j = {3, 1} turns j into {−1.5, −5}.
            for (int j = 0; j < nm; j++)
            {
                if (j != newColumn)
                    if (Math.Abs(changesDecomposition[j][oldRowInTheOldColumn]) > EPS_DECOMPOSITION)
                    {
                        double divColumn = changesDecomposition[j][oldRowInTheOldColumn];
                        for (int i = 0; i < m; i++)
                            changesDecomposition[j][i] -= divColumn * newColumnChanges[i];
                        changesDecomposition[j][oldRowInTheOldColumn] -= divColumn / divNewColumn;
                    }
            }
            // The entering column now follows the basic convention: −1 in its own row and zero
            // elsewhere.
            for (int i = 0; i < m; i++)
                newColumnChanges[i] = 0;
            newColumnChanges[oldRowInTheOldColumn] = -1;
            // Order matters: the leaving column is found through indexBasisColumn before that slot
            // is overwritten with the entering column.
            isBasisColumn[indexBasisColumn[oldRowInTheOldColumn]] = -1;
            isBasisColumn[newColumn] = oldRowInTheOldColumn;
            indexBasisColumn[oldRowInTheOldColumn] = newColumn;

        }

        /// <summary>
        /// Runs the exchange iterations from the starting amounts r or the totals b. Returns false
        /// if any added variable is still above EPS_ADDED_VARIABLE_AFTER_SOLVE. Otherwise it stores
        /// the trimmed amounts and the objective value.
        /// </summary>
        public bool Solve()
        {
            // Every working array is rebuilt here, so Solve can run again after a new Load.
            isBasisColumn = new int[nm];
            indexBasisColumn = new int[m + 1];
            changesDecomposition = new double[nm][];
            for (var i = 0; i < nm; i++)
            {
                changesDecomposition[i] = new double[m];
            }
            result = new double[nm];
            result_sum = new double[nf + m];
            // A species column starts as −a: raising that species by one lowers added variable i
            // by a[i, j], so that a·x + added = b still holds.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                    changesDecomposition[i][j] = -a[j, i];
                isBasisColumn[i] = -1;
            }
            for (int j = 0; j < n; j++) result[j] = r == null ? 0 : r[j];
            // The added columns start as the basis. From r they hold 0, so the starting point
            // satisfies the balances through r alone; from b the species start at 0 and each added
            // column holds |b|, its row flipped where b is negative. indexBasisColumn has m+1
            // slots, and the last slot temporarily holds a candidate column.
            for (int i = 0; i < m; i++)
            {
                isBasisColumn[n + i] = i;
                indexBasisColumn[i] = n + i;
                changesDecomposition[n + i][i] = -1;
                result[n + i] = r == null ? Math.Abs(b[i]) : 0;
                if (r == null && b[i] < 0)
                    for (int j = 0; j < n; j++) changesDecomposition[j][i] = -changesDecomposition[j][i];
            }
            double[] coefficientsMinimize = new double[nm];
            nIter = 0;
            // Columns that gave no usable move; pricing skips them until a stall round clears the
            // list, or until a real move clears it once countMinimalChange has reached zero.
            var ignoreSpecies = new bool[nm];
            double[] sumMoles = new double[nf + m];
            // Trust bound for step sizes, halved in each round that finds no move.
            double minChangeBasis = START_MINIMAL_CHANGE_BASIS;
            int countMinimalChange = COUNT_MINIMAL_CHANGE_BASIS;
            while (true)
            {
                if (nIter >= MAX_COUNT_ITERATION)
                {
                    break;
                }
                // Each pass first clamps amounts and refreshes phase totals, then computes the
                // potentials at the current point.
                normalizeX(result, result_sum);
                // sumMoles counts only nonbasic amounts per phase; the trial totals below add the
                // basic amounts on top.
                for (int j = 0; j < nf + m; j++) sumMoles[j] = 0;
                for (int j = 0; j < nm; j++)
                    if (isBasisColumn[j] == -1) sumMoles[indexPhase[j]] += result[j];
                calcC(result, coefficientsMinimize);
                double decreasingMax = 0;
                int changedColumn = -1;
                bool singleVariable = false;
                double changeBasis = 0;
                double movedValue = 0;
                int moveRow = -1;
                // Pricing: for each nonbasic column, value is the objective's rate of change when
                // that column rises by one and the basics follow its vector, that is, its own
                // potential plus Σ basic potential × entry. Among columns that can actually move,
                // the one with the largest |value| wins; value < 0 means the column should rise,
                // and value > 0 means it should fall.
                for (int j = 0; j < nm; j++)
                {
                    if ((isBasisColumn[j] < 0) && !ignoreSpecies[j])
                    {
                        // Columns whose move touches only infinite-phase amounts are skipped,
                        // since those amounts never move.
                        bool isFinitePhase = indexPhase[j] != indexInfinitePhase;
                        double value = 0;
                        for (int i = 0; i < m; i++)
                        {
                            if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                            {
                                isFinitePhase |= indexPhase[indexBasisColumn[i]] != indexInfinitePhase;
                                value += coefficientsMinimize[indexBasisColumn[i]] *
                                        changesDecomposition[j][i];
                            }
                        }
                        value += coefficientsMinimize[j];
                        if (isFinitePhase && value != 0)
                        {
                            // Raise case. isPositive asks whether any finite-phase amount can
                            // change in the needed direction: the column itself below MAX_VALUE, a
                            // basic that would fall, or a basic below MAX_VALUE that would rise.
                            if (value < 0)
                            {
                                bool isPositive = false;
                                if (indexPhase[j] != indexInfinitePhase)
                                    if (result[j] < MAX_VALUE) isPositive = true;
                                for (int i = 0; i < m; i++)
                                {
                                    if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                    {
                                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase) isPositive =
                                          true;
                                    }
                                    else if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                            if (result[indexBasisColumn[i]] < MAX_VALUE) isPositive = true;
                                }
                                if (!isPositive || decreasingMax >= -value)
                                {
                                    continue;
                                }
                                // A basic already at the floor that would fall gives a degenerate
                                // candidate with step zero, flagged for a pivot on that row; a
                                // basic at MAX_VALUE that would rise blocks the column.
                                bool canMove = result[j] < MAX_VALUE;
                                for (int i = 0; i < m; i++)
                                {
                                    if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                    {
                                        if (result[indexBasisColumn[i]] <= ZERO_VALUE)
                                        {
                                            decreasingMax = -value;
                                            changedColumn = j;
                                            singleVariable = true;
                                            changeBasis = 0;
                                            movedValue = 0;
                                            moveRow = i;
                                            canMove = false;
                                            break;
                                        }
                                    }
                                    else if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                        if (result[indexBasisColumn[i]] >= MAX_VALUE)
                                        {
                                            canMove = false;
                                            break;
                                        }
                                }
                                if (!canMove)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // Lower case, the mirror of the raise case: the column itself must
                                // hold more than the floor, a basic at the floor that would fall
                                // gives a degenerate pivot, and a basic at MAX_VALUE that would
                                // rise blocks the column.
                                bool isPositive = false;
                                if (indexPhase[j] != indexInfinitePhase) isPositive = true;
                                for (int i = 0; i < m; i++)
                                {
                                    if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                    {
                                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase) isPositive =
                                          true;
                                    }
                                    else if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                            if (result[indexBasisColumn[i]] < MAX_VALUE) isPositive = true;
                                }
                                if (!isPositive || decreasingMax >= value)
                                {
                                    continue;
                                }
                                bool canMove = result[j] > ZERO_VALUE;
                                if (!canMove)
                                {
                                    continue;
                                }
                                for (int i = 0; i < m; i++)
                                {
                                    if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                    {
                                        if (result[indexBasisColumn[i]] <= ZERO_VALUE)
                                        {
                                            decreasingMax = value;
                                            changedColumn = j;
                                            singleVariable = false;
                                            changeBasis = 0;
                                            movedValue = 0;
                                            moveRow = i;
                                            canMove = false;
                                            break;
                                        }
                                    }
                                    else if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                        if (result[indexBasisColumn[i]] >= MAX_VALUE)
                                        {
                                            canMove = false;
                                            break;
                                        }
                                }
                                if (!canMove)
                                {
                                    continue;
                                }
                            }
                            // p holds each phase's total change per unit step: the entries of the
                            // affected basics plus one for the column's own phase, with the
                            // infinite phase counted as unchanged.
                            double[] p = new double[nf + m];
                            for (int i = 0; i < m; i++)
                            {
                                if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                    p[indexPhase[indexBasisColumn[i]]] += changesDecomposition[j][i];
                            }
                            p[indexPhase[j]] += 1.0;
                            p[indexInfinitePhase] = 0;
                            // Trust step: the largest step for which, to first order, no
                            // finite-phase basic changes by more than minChangeBasis times its
                            // amount, and no log share ln(x/S) changes by more than
                            // minChangeBasis, since d ln(x/S)/dt = d/x − p/S = −coeff/(x·S).
                            double changeBasis1 = double.MaxValue;
                            for (int i = 0; i < m; i++)
                            {
                                int index = indexBasisColumn[i];
                                int phase = indexPhase[index];
                                if (phase != indexInfinitePhase)
                                {
                                    if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                    {
                                        double changeBasis2 = Math.Abs(minChangeBasis *
                                                                result[index] / changesDecomposition[j][i]);
                                        if (changeBasis1 > changeBasis2) changeBasis1 = changeBasis2;
                                    }
                                    double coeff = p[phase] * result[index];
                                    if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                        coeff -= changesDecomposition[j][i] * result_sum[phase];
                                    if (coeff != 0)
                                    {
                                        var changeBasis3 = Math.Abs(minChangeBasis *
                                            result[index] * result_sum[phase] / coeff);
                                        if (changeBasis1 > changeBasis3) changeBasis1 = changeBasis3;
                                    }
                                }
                            }
                            // Raise case proper. changeSimplexMethod is the ratio test: how far
                            // the column can rise before it reaches MAX_VALUE, before a falling
                            // finite-phase basic reaches zero (its row is recorded), or before a
                            // rising one reaches MAX_VALUE (no row is recorded, since an upper
                            // bound needs no pivot).
                            if (decreasingMax < -value)
                            {
                                int rowMoving = -1;
                                double changeSimplexMethod = MAX_VALUE - result[j];
                                for (int i = 0; i < m; i++)
                                {
                                    if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                    {
                                        if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                        {
                                            double change = -result[indexBasisColumn[i]] /
                                                    changesDecomposition[j][i];
                                            if (changeSimplexMethod > change)
                                            {
                                                changeSimplexMethod = change;
                                                rowMoving = i;
                                            }
                                        }
                                        else if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                        {
                                            double change = (MAX_VALUE - result[indexBasisColumn[i]]) /
                                                changesDecomposition[j][i];
                                            if (changeSimplexMethod > change)
                                            {
                                                changeSimplexMethod = change;
                                                rowMoving = -1;
                                            }
                                        }
                                    }
                                }
                                // The trial point uses the smaller of the trust step and the ratio
                                // limit.
                                changeBasis1 = Math.Min(changeBasis1, changeSimplexMethod);
                                double[] valuesResult = new double[m + 1];
                                double[] newsumMoles = new double[nf + m];
                                double[] basisCoefficents = new double[m + 1];
                                // Slot m holds the candidate for now, so the trial potentials
                                // below cover the basics and the candidate in one array.
                                indexBasisColumn[m] = j;// add new column
                                if (indexPhase[j] != indexInfinitePhase)
                                    valuesResult[m] = result[j] + changeBasis1;
                                else
                                    valuesResult[m] = result[j];
                                for (int i = 0; i < m; i++)
                                {
                                    if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                    {
                                        double d = result[indexBasisColumn[i]];
                                        if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                            d += changeBasis1 * changesDecomposition[j][i];
                                        valuesResult[i] = Math.Max(ZERO_VALUE, d);
                                    }
                                    else
                                        valuesResult[i] = result[indexBasisColumn[i]];
                                }
                                for (int i = 0; i < nf + m; i++)
                                    newsumMoles[i] = sumMoles[i];
                                // Trial phase totals: the nonbasic totals already include the
                                // candidate's old amount, so only the basic trial values and the
                                // candidate's step are added.
                                for (int i = 0; i < m; i++)
                                {
                                    int index = indexBasisColumn[i];
                                    int phase = indexPhase[index];
                                    newsumMoles[phase] += valuesResult[i];
                                }
                                if (!constSpecie[j]) newsumMoles[indexPhase[j]] += changeBasis1;
                                for (int i = 0; i <= m; i++)
                                {
                                    int index = indexBasisColumn[i];
                                    int phase = indexPhase[index];
                                    basisCoefficents[i] = cc[index];
                                    if (phase < nf && f[phase] > 1)
                                        basisCoefficents[i] +=
                                                Math.Log(valuesResult[i] / newsumMoles[phase]);
                                }
                                // basisValue is the objective's rate of change at the trial point.
                                // If it is still negative, the whole trial step helps, and the
                                // candidate is kept with changeBasis as the lower end of the later
                                // line search and the ratio limit as its upper end; otherwise the
                                // column is ignored while stall rounds remain.
                                double basisValue = basisCoefficents[m];
                                for (int i = 0; i < m; i++)
                                    if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                        basisValue += basisCoefficents[i] * changesDecomposition[j][i];
                                if (basisValue < 0)
                                {
                                    decreasingMax = -value;
                                    changedColumn = j;
                                    singleVariable = true;
                                    changeBasis = changeBasis1;
                                    movedValue = changeSimplexMethod;
                                    moveRow = rowMoving;
                                }
                                else
                            if (countMinimalChange > 0) ignoreSpecies[j] = true;
                            }
                            else if (decreasingMax < value)
                            {
                                int rowMoving = -1;
                                double changeSimplexMethod = double.MaxValue;
                                if (indexPhase[j] != indexInfinitePhase)
                                    changeSimplexMethod = result[j];
                                for (int i = 0; i < m; i++)
                                    if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                    {
                                        if (changesDecomposition[j][i] > EPS_DECOMPOSITION)
                                        {
                                            double change = result[indexBasisColumn[i]] /
                                                    changesDecomposition[j][i];
                                            if (changeSimplexMethod > change)
                                            {
                                                changeSimplexMethod = change;
                                                rowMoving = i;
                                            }
                                        }
                                        else if (changesDecomposition[j][i] < -EPS_DECOMPOSITION)
                                        {
                                            double change = (MAX_VALUE - result[indexBasisColumn[i]]) /
                                                    -changesDecomposition[j][i];
                                            if (changeSimplexMethod > change)
                                            {
                                                changeSimplexMethod = change;
                                                rowMoving = -1;
                                            }
                                        }
                                    }
                                changeBasis1 = Math.Min(changeBasis1, changeSimplexMethod);
                                // Here the trial point is a full copy of all amounts, normalized,
                                // so potentials are read by column index rather than by row.
                                double[] valuesResult = new double[nm];
                                double[] newsumMoles = new double[nf + m];
                                double[] basisCoefficents = new double[m + 1];
                                indexBasisColumn[m] = j;// add new column
                                for (int i = 0; i < nm; i++)
                                    valuesResult[i] = result[i];
                                if (indexPhase[j] != indexInfinitePhase)
                                    valuesResult[j] -= changeBasis1;
                                for (int i = 0; i < m; i++)
                                {
                                    if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                                        if ((Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION))
                                            valuesResult[indexBasisColumn[i]] -=
                                                changeBasis1 * changesDecomposition[j][i];
                                }
                                normalizeX(valuesResult, newsumMoles);
                                for (int i = 0; i <= m; i++)
                                {
                                    int index = indexBasisColumn[i];
                                    int phase = indexPhase[index];
                                    basisCoefficents[i] = cc[index];
                                    if (phase < nf && f[phase] > 1)
                                        basisCoefficents[i] += Math.Log(valuesResult[index] / newsumMoles[phase]);
                                }
                                double basisValue = basisCoefficents[m];
                                for (int i = 0; i < m; i++)
                                    if (Math.Abs(changesDecomposition[j][i]) > EPS_DECOMPOSITION)
                                        basisValue += basisCoefficents[i] * changesDecomposition[j][i];
                                // The candidate is kept only if lowering still helps at the trial
                                // point, that is, if the slope along the raise direction is still
                                // positive there.
                                if (basisValue > 0)
                                {
                                    decreasingMax = value;
                                    changedColumn = j;
                                    singleVariable = false;
                                    changeBasis = changeBasis1;
                                    movedValue = changeSimplexMethod;
                                    moveRow = rowMoving;
                                }
                                else
                            if (countMinimalChange > 0) ignoreSpecies[j] = true;
                            }
                        }
                    }
                }
                // No column can move: first try to bring in an absent phase, then to drop a
                // present one, and only then shrink the trust bound.
                if (changedColumn == -1)
                {
                    bool changedResult = false;
                    int sumCount = 0;
                    // Stability test for each absent multi-species finite phase: exp(−d − cc) is
                    // the share at which a species' rate would be zero under the current basic
                    // potentials. Along a direction proportional to these shares, each species'
                    // rate equals −ln of their sum, so a sum above one means that adding the phase
                    // lowers the objective. A single share above one skips the phase.
                    for (int k = 0; k < nf; k++)
                    {
                        int count = f[k];
                        if (count > 1)
                        {
                            bool canAdd = true;
                            if (k == indexInfinitePhase) canAdd = false;
                            for (int j = 0; j < count; j++)
                                if (result[sumCount + j] > ZERO_VALUE)
                                {
                                    canAdd = false;
                                    break;
                                }
                            if (canAdd)
                            {
                                double value = 0;
                                var outx = new double[count];
                                for (int j = 0; j < count; j++)
                                {
                                    int t = sumCount + j;
                                    double d = 0;
                                    for (int i = 0; i < m; i++)
                                    {
                                        if (Math.Abs(changesDecomposition[t][i]) >
                                         EPS_DECOMPOSITION)
                                            d += coefficientsMinimize[indexBasisColumn[i]] *
                                                    changesDecomposition[t][i];
                                    }
                                    outx[j] = Math.Exp(-d - cc[t]);
                                    value += outx[j];
                                    if (outx[j] > 1.0)
                                    {
                                        value = 0;
                                        break;
                                    }
                                }
                                if (value > 1.0)
                                {
                                    nIter++;
                                    // Direction: each species of the phase rises by its share
                                    // estimate, and the basics follow their vectors.
                                    double[] deltaX = new double[nm];
                                    for (int j = 0; j < count; j++)
                                    {
                                        for (int i = 0; i < m; i++)
                                        {
                                            if (Math.Abs(changesDecomposition[sumCount + j][i]) >
                                                    EPS_DECOMPOSITION)
                                                deltaX[indexBasisColumn[i]] +=
                                                        outx[j] * changesDecomposition[sumCount + j][i];
                                        }
                                        deltaX[sumCount + j] = outx[j];
                                    }
                                    double minAlpha = 0.0;
                                    double maxAlpha = double.MaxValue;

                                    // maxAlpha is the first point where a basis species outside
                                    // the reservoir reaches zero. moveRow remembers which row that
                                    // is. Reservoir amounts are not moved by this step.
                                    for (int j = 0; j < m; j++)
                                    {
                                        if (!constSpecie[indexBasisColumn[j]] &&
                                            deltaX[indexBasisColumn[j]] < -EPS_DECOMPOSITION)
                                        {
                                            double eps = -result[indexBasisColumn[j]] /
                                                    deltaX[indexBasisColumn[j]];
                                            if (maxAlpha > eps)
                                            {
                                                maxAlpha = eps;
                                                movedValue = eps;
                                                moveRow = j;
                                            }
                                        }
                                    }
                                    var xx = new double[nm];
                                    var xx_coeff = new double[nm];
                                    double[] xx_sum = new double[nf + m];

                                    // Bisection on the step: where the slope Σ potential ×
                                    // direction at the midpoint is positive, the upper end moves
                                    // in, otherwise the lower end does; the loop stops once the
                                    // midpoint rounds onto an end.
                                    while (true)
                                    {
                                        double middle = (minAlpha + maxAlpha) / 2.0;
                                        if (middle == minAlpha || middle == maxAlpha) break;
                                        for (int j = 0; j < nm; j++)
                                        {
                                            xx[j] = constSpecie[j] ? result[j] : result[j] + deltaX[j] * middle;
                                        }
                                        normalizeX(xx, xx_sum);
                                        calcC(xx, xx_coeff);
                                        double value2 = 0;
                                        for (int j = 0; j < nm; j++)
                                        {
                                            value2 += xx_coeff[j] * deltaX[j];
                                        }
                                        if (value2 > 0)
                                        {
                                            maxAlpha = middle;
                                        }
                                        else
                                        {
                                            minAlpha = middle;
                                        }
                                    }
                                    // The step taken is maxAlpha: the last point where the slope
                                    // was positive, or the blocking bound.
                                    bool isMoveBasis = false;
                                    for (int j = 0; j < nm; j++)
                                    {
                                        double moveSpecie = constSpecie[j] ? result[j] : result[j] + deltaX[j] * maxAlpha;
                                        if (isBasisColumn[j] >= 0)
                                            isMoveBasis |=
                                            Math.Abs((result[j] - moveSpecie) / result[j]) >
                                            MINIMAL_RELATIVILY_MOVE;
                                        result[j] = moveSpecie;
                                    }
                                    // If the blocking bound was reached, the phase species with
                                    // the largest share estimate replaces the basic that hit zero.
                                    if ((movedValue == maxAlpha) && (moveRow >= 0))
                                    {
                                        int newRow = 0;
                                        for (int j = 1; j < count; j++)
                                        {
                                            if (outx[newRow] < outx[j]) newRow = j;
                                        }
                                        replaceBasis(indexBasisColumn[moveRow],
                                                sumCount + newRow);
                                    }
                                    // Only a real change to some basic counts as progress;
                                    // otherwise the scan goes on to the next phase.
                                    if (isMoveBasis) changedResult = true;
                                }
                            }
                        }
                        if (changedResult) break;
                        sumCount += count;
                    }
                    if (changedResult) continue;
                    // Removal test for each present multi-species finite phase with no basic
                    // species: if the share estimates add up to less than one, the phase becomes a
                    // candidate for removal.
                    sumCount = 0;
                    for (int k = 0; k < nf; k++)
                    {
                        int count = f[k];
                        if (count > 1)
                        {
                            bool canRemove = false;
                            for (int j = 0; j < count; j++)
                                if (result[sumCount + j] > ZERO_VALUE)
                                {
                                    canRemove = true;
                                    break;
                                }
                            if (k == indexInfinitePhase) canRemove = false;
                            if (canRemove)
                            {
                                for (int j = 0; j < count; j++)
                                    if (isBasisColumn[sumCount + j] >= 0)
                                    {
                                        canRemove = false;
                                        break;
                                    }
                            }
                            if (canRemove)
                            {
                                double x_sum = 0;
                                var outx = new double[count];
                                for (int j = 0; j < count; j++)
                                {
                                    int t = sumCount + j;
                                    double d = 0;
                                    for (int i = 0; i < m; i++)
                                    {
                                        if (Math.Abs(changesDecomposition[t][i]) >
                                         EPS_DECOMPOSITION)
                                            d += coefficientsMinimize[indexBasisColumn[i]] *
                                                    changesDecomposition[t][i];
                                    }
                                    x_sum += Math.Exp(-d - cc[t]);
                                    if (outx[j] > 1.0)
                                    {
                                        break;
                                    }
                                }
                                canRemove = x_sum < 1.0;
                            }
                            if (canRemove)
                            {
                                nIter++;
                                // The direction removes the whole phase, and the basics take up
                                // its amounts through their vectors.
                                var deltaX = new double[nm];
                                for (int j = 0; j < count; j++)
                                {
                                    for (int i = 0; i < m; i++)
                                    {
                                        if (Math.Abs(changesDecomposition[sumCount + j][i]) >
                                                EPS_DECOMPOSITION)
                                            deltaX[indexBasisColumn[i]] -=
                                                    result[sumCount + j] * changesDecomposition[sumCount + j][i];
                                    }
                                    deltaX[sumCount + j] -= result[sumCount + j];
                                }
                                var xx = new double[nm];
                                var xx_coeff = new double[nm];
                                var xx_sum = new double[nf + m];
                                for (int j = 0; j < nm; j++)
                                {
                                    xx[j] = constSpecie[j] ? result[j] : result[j] + deltaX[j];
                                }
                                normalizeX(xx, xx_sum);
                                calcC(xx, xx_coeff);
                                // Slope estimate for the removal: the removed phase is priced at
                                // its current potentials and everything else at the point after
                                // removal; the move is applied whole only if this estimate is
                                // negative.
                                double value = 0;
                                for (int j = 0; j < nm; j++)
                                {
                                    if (indexPhase[j] == k)
                                        value += coefficientsMinimize[j] * deltaX[j];
                                    else
                                        value += xx_coeff[j] * deltaX[j];
                                }
                                if (value < 0)
                                {
                                    for (int j = 0; j < nm; j++)
                                    {
                                        if (!constSpecie[j]) result[j] += deltaX[j];
                                    }
                                    changedResult = true;
                                }
                            }
                        }
                        if (changedResult) break;
                        sumCount += count;
                    }
                    if (changedResult) continue;
                    // Stall round: clear the ignored columns and halve the trust bound; after
                    // COUNT_MINIMAL_CHANGE_BASIS + 1 such rounds the loop ends.
                    Array.Clear(ignoreSpecies, 0, nm);
                    minChangeBasis /= DIV_MINIMAL_CHANGE_BASIS;
                    countMinimalChange--;
                    if (countMinimalChange >= 0) continue;
                    break;
                }

                // A column was chosen. Its direction is built in m + 1 slots, the last one for the
                // column itself. changesRow gives the slope and keeps infinite-phase rows;
                // changesColumn moves amounts and has those rows zeroed, so the infinite phase
                // stays fixed. Lowering flips every sign.
                nIter++;

                double[] changesColumn_changedColumn = new double[m + 1];
                double[] changesRow_changedColumn = new double[m + 1];
                double minChange = changeBasis;
                double maxChange = movedValue;
                if (singleVariable)
                {
                    for (int i = 0; i < m; i++)
                    {
                        if (Math.Abs(changesDecomposition[changedColumn][i]) >
                                EPS_DECOMPOSITION)
                            changesRow_changedColumn[i] =
                                    changesDecomposition[changedColumn][i];
                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                            if (Math.Abs(changesDecomposition[changedColumn][i]) >
                                    EPS_DECOMPOSITION)
                                changesColumn_changedColumn[i] =
                                        changesDecomposition[changedColumn][i];
                    }
                    changesRow_changedColumn[m] = 1;
                    if (indexPhase[changedColumn] != indexInfinitePhase)
                        changesColumn_changedColumn[m] = 1;
                    indexBasisColumn[m] = changedColumn;
                }
                else
                {
                    for (int i = 0; i < m; i++)
                    {
                        if (Math.Abs(changesDecomposition[changedColumn][i]) >
                                EPS_DECOMPOSITION)
                            changesRow_changedColumn[i] =
                                    -changesDecomposition[changedColumn][i];
                        if (indexPhase[indexBasisColumn[i]] != indexInfinitePhase)
                            if (Math.Abs(changesDecomposition[changedColumn][i]) >
                                    EPS_DECOMPOSITION)
                                changesColumn_changedColumn[i] =
                                        -changesDecomposition[changedColumn][i];
                    }
                    changesRow_changedColumn[m] = -1.0;
                    if (indexPhase[changedColumn] != indexInfinitePhase)
                        changesColumn_changedColumn[m] = -1.0;
                    indexBasisColumn[m] = changedColumn;
                }
                double[] x_new = new double[m + 1];
                double[] c_new = new double[m + 1];
                double[] y_new = new double[nf + m];
                // y_new holds the per-phase totals of nonbasic amounts other than the chosen
                // column; the trial totals build on them.
                for (int i = 0; i < nm; i++)
                    if ((isBasisColumn[i] == -1) && (i != changedColumn))
                        y_new[indexPhase[i]] += result[i];
                double[] y2_new = new double[nf + m];
                bool found = false;
                double alpha = 0;
                // Line search between changeBasis, where the move still helps, and movedValue, the
                // ratio limit. While found is false, each probe sits 99.999% of the way to the
                // upper end (0 and 10 give 9.9999); a positive slope there, or a probe that lands
                // on an end, switches to plain bisection. With both ends zero, as for a degenerate
                // candidate, the loop ends at once.
                while (true)
                {
                    alpha = 0;
                    if (!found)
                    {
                        alpha = (minChange + 99999 * maxChange) / STEP_TO_CHECK_MAX_VALUES;
                        alpha = Math.Min(alpha, maxChange);
                        if (alpha == minChange || alpha == maxChange) found = true;
                    }
                    if (found)
                    {
                        alpha = (minChange + maxChange) / 2.0;
                        if (alpha == minChange || alpha == maxChange) break;
                    }
                    for (int i = 0; i <= m; i++)
                    {
                        int index = indexBasisColumn[i];
                        x_new[i] = result[index] + changesColumn_changedColumn[i] * alpha;
                        x_new[i] = Math.Max(x_new[i], ZERO_VALUE);
                    }
                    for (int i = 0; i < nf + m; i++) y2_new[i] = y_new[i];
                    for (int i = 0; i <= m; i++)
                        y2_new[indexPhase[indexBasisColumn[i]]] += x_new[i];
                    for (int i = 0; i <= m; i++)
                    {
                        int index = indexBasisColumn[i];
                        c_new[i] = cc[index];
                        int phase = indexPhase[index];
                        if (phase < nf && f[phase] > 1)
                            c_new[i] += Math.Log(x_new[i] / y2_new[phase]);
                    }
                    double c_new_sum = 0;
                    for (int i = 0; i <= m; i++)
                        c_new_sum += c_new[i] * changesRow_changedColumn[i];
                    if (c_new_sum > 0)
                    {
                        maxChange = alpha;
                        found = true;
                    }
                    else
                    {
                        minChange = alpha;
                    }
                }

                // The step taken is maxChange, the upper end of the final bracket.
                bool isMoveBasisXAlpha = false;
                for (int i = 0; i <= m; i++)
                {
                    int index = indexBasisColumn[i];
                    double value = result[index] + changesColumn_changedColumn[i] * maxChange;
                    if (i < m)
                        isMoveBasisXAlpha |=
                            Math.Abs((result[index] - value) / result[index]) >
                                    MINIMAL_RELATIVILY_MOVE;
                    result[index] = value;
                }
                // A move that changes no basic amount measurably puts the column on the ignore
                // list, so a degenerate column is not picked again right away.
                if (!isMoveBasisXAlpha)
                    ignoreSpecies[changedColumn] = true;
                else if (countMinimalChange == 0)
                        Array.Clear(ignoreSpecies, 0, nm);

                normalizeX(result, result_sum);
                // If the step ran all the way to the ratio limit and a basic hit zero, that basic
                // leaves the basis. Otherwise the rule finds, among the column itself and the
                // finite-phase basics it moves, the one whose log share changes fastest per unit
                // step, |p/S − entry/x|; the column enters in that basic's row unless the column
                // itself is fastest.
                if (movedValue == maxChange)
                {
                    if (moveRow >= 0)
                    {
                        replaceBasis(indexBasisColumn[moveRow], changedColumn);
                    }
                }
                else
                {
                    double[] sum_new = new double[nf + m];
                    for (int i = 0; i < m; i++)
                    {
                        if (Math.Abs(changesDecomposition[changedColumn][i]) > EPS_DECOMPOSITION)
                            sum_new[indexPhase[indexBasisColumn[i]]] +=
                                    changesDecomposition[changedColumn][i];
                    }
                    sum_new[indexPhase[changedColumn]] += 1.0;
                    sum_new[indexInfinitePhase] = 0;
                    int phaseC = indexPhase[changedColumn];
                    int newRow = m;
                    double max = Math.Abs(sum_new[phaseC] / result_sum[phaseC]
                            - 1.0 / result[changedColumn]);
                    for (int i = 0; i < m; i++)
                    {
                        if (Math.Abs(changesDecomposition[changedColumn][i]) > EPS_DECOMPOSITION)
                        {
                            int index = indexBasisColumn[i];
                            int phase = indexPhase[index];
                            if (phase != indexInfinitePhase)
                            {
                                double eps = Math.Abs(sum_new[phase] / result_sum[phase]
                                        - changesDecomposition[changedColumn][i]
                                                / result[index]);
                                if (max < eps)
                                {
                                    max = eps;
                                    newRow = i;
                                }
                            }
                        }
                    }
                    if (newRow < m)
                        replaceBasis(indexBasisColumn[newRow], changedColumn);
                }
            }
            // return result
            for (int i = 0; i < m; i++)
            {
                // Any added amount above tolerance means the balances are not met, including after
                // the iteration cap; result then still holds all nm working amounts, and func
                // keeps its earlier value.
                if (result[n + i] > EPS_ADDED_VARIABLE_AFTER_SOLVE) return false;
            }
            normalizeX(result, result_sum);
            calcC(result, coefficientsMinimize);
            // Final adjustment of each present multi-species finite phase: every nonbasic species
            // gets the amount at which its share equals its estimate y = exp(−d − cc), given the
            // others' total S − x, namely (S − x)·y/(1 − y). Example: others 3 and y = 0.25 give
            // 1, a share of 1/4.
            int start = 0;
            for (int k = 0; k < nf; k++)
            {
                int count = f[k];
                bool isEmpty = true;
                for (int j = 0; j < count; j++)
                    if (result[start + j] > ZERO_VALUE)
                    {
                        isEmpty = false;
                        break;
                    }
                if (!isEmpty && count > 1 && k != indexInfinitePhase)
                {
                    for (int j = 0; j < count; j++)
                    {
                        int t = start + j;
                        if (isBasisColumn[t] < 0)
                        {
                            double value = 0;
                            for (int i = 0; i < m; i++)
                            {
                                if (Math.Abs(changesDecomposition[t][i]) > EPS_DECOMPOSITION)
                                    value += coefficientsMinimize[indexBasisColumn[i]] *
                                            changesDecomposition[t][i];
                            }
                            double value2 = Math.Exp(-value - cc[t]);
                            // The negated comparisons also skip a NaN estimate, and estimates
                            // outside (0, 1) leave the amount as it is.
                            if (!(value2 <= 0) && !(value2 >= 1))
                            {
                                value2 = Math.Min(1, Math.Max(0, value2));
                                result[t] = (result_sum[indexPhase[t]] - result[t]) * value2 / (1 - value2);
                            }
                        }
                    }
                }
                start += count;
            }
            for (int i = 0; i < n; i++)
            {
                // Amounts at the floor are reported as exactly zero.
                if (result[i] <= ZERO_VALUE) result[i] = 0;
                if (result[i] >= MAX_VALUE) result[i] = MAX_VALUE;
            }

            // result is cut down to the n species, dropping the added variables.
            var allValues = result;
            result = new double[n];
            for (int i = 0; i < n; i++)
                result[i] = allValues[i];
            // Objective: −Σ x·(cc + ln(x/phase total)), with cc = −c. Phases with a total of at most
            // 1e-10 and species at or below 1e-8 are skipped, which avoids log of zero.
            func = 0;
            int first = 0;
            for (int i = 0; i < nf; i++)
            {
                int count = f[i];
                double sum = 0;
                for (int j = first; j < first + count; j++)
                    sum += result[j];
                if (sum > 1e-10)
                {
                    for (int j = first; j < first + count; j++)
                    {
                        if (result[j] > 1e-8)
                        {
                            func -= result[j] * (cc[j] + Math.Log(result[j] / sum));
                        }
                    }
                }
                first += count;
            }
            return true;
        }

        /// <summary>
        /// Returns the field itself: species amounts after a successful Solve, null before any
        /// Solve, and the full nm-length working array after a failed one.
        /// </summary>
        public double[] getResult()
        {
            return result;
        }

        /// <summary>
        /// Objective from the last successful Solve; a failed Solve leaves the earlier value.
        /// </summary>
        public double getFunc()
        {
            return func;
        }

        /// <summary>
        /// Moves made by the last Solve, phase additions and removals included.
        /// </summary>
        public int getCountIteration()
        {
            return nIter;
        }

        #region ISolver Members


        public double[] Result => getResult();

        public int CountIteration => getCountIteration();

        /// <summary>
        /// Fixed at false; amounts here are clamped to MAX_VALUE rather than allowed to grow
        /// without bound.
        /// </summary>
        public bool IsUnlimitedResult => false;

        /// <summary>
        /// A new zero array of length n on every read.
        /// </summary>
        public double[] IncomeSpecieInSystem => new double[n];

        public double ObjectiveFunction => getFunc();

        #endregion
    }
}
