/*
 * Minimizes the sum over phases of x·(cc + ln(x / phase total)) under A·x = b and x ≥ 0, where cc
 * = −c. It uses a simplex-style basis of m columns, and the basis starts as one artificial column
 * per row. A load method copies the inputs and calls init, which builds the column-to-phase map
 * and the cost vector cc. Solve then prices non-basic columns through changesDecomposition, moves
 * the chosen one by a line search and pivots it in with replaceBasis. When no single column helps,
 * Solve tries to add or remove whole mixed phases. The state shared across these steps is result,
 * the two basis maps and changesDecomposition, and Solve needs a load call first.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Elvovik.HSC.Gibbs8dll
{
    /// <summary>
    /// Each load call replaces the matrix, costs and phase sizes and reruns init, and each Solve
    /// reallocates its working arrays, so an instance can be given new data and solved again.
    /// </summary>
    public class SolverV7 : ISolver
    {
        /// <summary>
        /// n is the number of real columns (c.Length) and m the number of constraint rows. nf is
        /// the number of phases after invariant phases are split, and nm = n + m counts the real
        /// columns plus one artificial column per row.
        /// </summary>
        private int n, m, nf, nm;
        private double[,] a;
        /// <summary>
        /// Amount per column, read only in init to derive b = A·r when the data came through
        /// LoadDataNew.
        /// </summary>
        private double[] r;
        private double[] b;
        private double[] c;
        /// <summary>
        /// Phase sizes after splitting; phases occupy consecutive column ranges in this order.
        /// </summary>
        private int[] f;
        /// <summary>
        /// Phase of each of the nm columns; artificial column n + row gets its own phase nf + row,
        /// which is why every per-phase array has nf + m slots.
        /// </summary>
        private int[] indexPhase;
        /// <summary>
        /// Linear cost per column: −c for real columns and MAX_COST for artificial ones, so any
        /// amount left in an artificial column raises the objective steeply.
        /// </summary>
        private double[] cc;
        private bool debugMode;
        private string caption;
        private int step;
        /// <summary>
        /// Working amounts for all nm columns during Solve; trimmed to the n real columns only when
        /// Solve succeeds.
        /// </summary>
        private double[] result;
        private double func;
        /// <summary>
        /// Per-phase totals of result, refreshed by normalizeX.
        /// </summary>
        private double[] result_sum;
        /// <summary>
        /// Counts moves made by Solve; the main loop stops once it reaches MAX_COUNT_ITERATION.
        /// </summary>
        private int nIter;
        /// <summary>
        /// Row in which a column is basic, or −1 for a non-basic column; kept as the inverse of
        /// indexBasisColumn.
        /// </summary>
        private int[] isBasisColumn;
        /// <summary>
        /// Basic column of each row. The extra slot m is scratch space that holds the entering
        /// column, so loops over row ≤ m treat that column like one more basic row.
        /// </summary>
        private int[] indexBasisColumn;
        /// <summary>
        /// For a non-basic column j, entry [j][row] is the change in that row's basic amount when
        /// column j rises by one unit and the other non-basic columns stay fixed. A basic column
        /// holds −1 at its own row and zeros elsewhere.
        /// </summary>
        private double[][] changesDecomposition;
        /// <summary>
        /// Floor that amounts are clamped to, so logarithms and relative changes stay finite;
        /// amounts at or below it count as absent.
        /// </summary>
        private const double ZERO_VALUE = 1E-300;
        /// <summary>
        /// minimalChange starts here and is halved after each pass that finds no move: 100, 50, 25
        /// and so on.
        /// </summary>
        private const double START_MINIMAL_CHANGE_BASIS = 100.0;
        private const double DIV_MINIMAL_CHANGE_BASIS = 2.0;
        /// <summary>
        /// The counter starts at 46 and the loop stops when it drops below zero, so Solve allows 47
        /// passes without a move.
        /// </summary>
        private const int COUNT_MINIMAL_CHANGE_BASIS = 46;
        /// <summary>
        /// Entries of changesDecomposition at or below this magnitude count as zero in pricing,
        /// ratio tests and pivots.
        /// </summary>
        private const double EPS_DECOMPOSITION = 1E-5;
        private const double MAX_COST = 1E+200;
        private const double MAX_COUNT_ITERATION = 3000.0;
        private const double MINIMAL_RELATIVILY_MOVE = 1E-12;
        /// <summary>
        /// Together with the weight 99999 in the line search, this puts the first probe 99.999% of
        /// the way from low to high.
        /// </summary>
        private const double STEP_TO_CHECK_MAX_VALUES = 100000.0;
        /// <summary>
        /// Largest artificial amount still accepted as meeting A·x = b at the end of Solve.
        /// </summary>
        private const double EPS_ADDED_VARIABLE_AFTER_SOLVE = 1E-5;
        /// <summary>
        /// Loads the problem at once, without a debug caption.
        /// </summary>
        public SolverV7(double[,] a, double[] b, double[] c, int[] f, bool[] isInvariantPhase)
        {
            this.LoadData(a, b, c, f, isInvariantPhase);
        }
        /// <summary>
        /// Only the b.Length × c.Length block of a is copied, so a needs at least that many rows
        /// and columns. Every input is copied, so later changes by the caller do not reach the
        /// solver.
        /// </summary>
        public void LoadData(double[,] a, double[] b, double[] c, int[] f, bool[] isInvariantPhase)
        {
            this.LoadDataDebug(a, b, c, f, isInvariantPhase, null, 0);
        }
        /// <summary>
        /// A non-null caption turns on debug mode and names the log file in init.
        /// </summary>
        public void LoadDataDebug(double[,] a, double[] b, double[] c, int[] f, bool[] isInvariantPhase, string caption, int step)
        {
            this.n = c.Length;
            this.m = b.Length;
            this.a = new double[this.m, this.n];
            for (int i = 0; i < this.m; i++)
            {
                for (int j = 0; j < this.n; j++)
                {
                    this.a[i, j] = a[i, j];
                }
            }
            this.b = new double[b.Length];
            for (int k = 0; k < b.Length; k++)
            {
                this.b[k] = b[k];
            }
            this.c = new double[c.Length];
            for (int l = 0; l < c.Length; l++)
            {
                this.c[l] = c[l];
            }
            // Invariant phases are split into one-species phases. For example, f = {3, 2} with
            // isInvariantPhase = {false, true} becomes {3, 1, 1}. isInvariantPhase needs at least
            // f.Length entries.
            List<int> list = new List<int>();
            for (int phase = 0; phase < f.Length; phase++)
            {
                if (isInvariantPhase[phase])
                {
                    list.AddRange(Enumerable.Repeat(1, f[phase]));
                }
                else
                {
                    list.Add(f[phase]);
                }
            }
            this.f = list.ToArray();
            this.nf = this.f.Length;
            this.debugMode = (caption != null);
            this.caption = caption;
            this.step = step;
            this.init();
        }
        /// <summary>
        /// Works like LoadData but takes a per-column amount vector r instead of b. b is cleared so
        /// that init rebuilds it as A·r, and the ref parameters are only read.
        /// </summary>
        public void LoadDataNew(ref double[,] a, ref double[] r, ref double[] c, ref int[] f, ref bool[] isInvariantPhase)
        {
            this.LoadDataDebugNew(ref a, ref r, ref c, ref f, ref isInvariantPhase, null, 0);
        }
        public void LoadDataDebugNew(ref double[,] a, ref double[] r, ref double[] c, ref int[] f, ref bool[] isInvariantPhase, string caption, int step)
        {
            this.n = c.Length;
            this.b = null;
            // With no b given, the row count comes from a itself.
            this.m = a.GetLength(0);
            this.a = new double[this.m, this.n];
            for (int i = 0; i < this.m; i++)
            {
                for (int j = 0; j < this.n; j++)
                {
                    this.a[i, j] = a[i, j];
                }
            }
            // r needs at least n entries, since init reads r[0] through r[n − 1].
            this.r = new double[r.Length];
            for (int k = 0; k < r.Length; k++)
            {
                this.r[k] = r[k];
            }
            this.c = new double[c.Length];
            for (int l = 0; l < c.Length; l++)
            {
                this.c[l] = c[l];
            }
            List<int> list = new List<int>();
            for (int phase = 0; phase < f.Length; phase++)
            {
                if (isInvariantPhase[phase])
                {
                    list.AddRange(Enumerable.Repeat(1, f[phase]));
                }
                else
                {
                    list.Add(f[phase]);
                }
            }
            this.f = list.ToArray();
            this.nf = this.f.Length;
            this.debugMode = (caption != null);
            this.caption = caption;
            this.step = step;
            this.init();
        }
        /// <summary>
        /// Derives b when it is missing, then builds indexPhase and cc. This has to run after every
        /// load, because both depend on n, m and f.
        /// </summary>
        private void init()
        {
            // b is null only after LoadDataNew, and then b[j] = Σ a[j, i]·r[i]. For example, a row
            // (1, 2) with r = (3, 4) gives 11.
            if (this.b == null)
            {
                if (this.r == null)
                {
                    throw new ArgumentException("Error r is null.");
                }
                this.b = new double[this.m];
                for (int i = 0; i < this.n; i++)
                {
                    for (int j = 0; j < this.m; j++)
                    {
                        this.b[j] += this.a[j, i] * this.r[i];
                    }
                }
            }
            this.nm = this.n + this.m;
            this.indexPhase = new int[this.nm];
            // Phases take consecutive column ranges in f order, so the expanded counts are meant
            // to add up to n. With f = {2, 1}, columns 0–1 map to phase 0 and column 2 to phase 1.
            int offset = 0;
            for (int k = 0; k < this.nf; k++)
            {
                int count = this.f[k];
                for (int l = 0; l < count; l++)
                {
                    this.indexPhase[offset + l] = k;
                }
                offset += count;
            }
            // Artificial columns follow the real ones, each in its own phase after the nf real
            // phases.
            for (int row = 0; row < this.m; row++)
            {
                this.indexPhase[this.n + row] = this.nf + row;
            }
            this.cc = new double[this.nm];
            for (int column = 0; column < this.n; column++)
            {
                this.cc[column] = -this.c[column];
            }
            for (int row = 0; row < this.m; row++)
            {
                this.cc[this.n + row] = MAX_COST;
            }
            // Sets the shared Log file name from the caption, or clears it when there is none.
            if (this.caption != null)
            {
                Log.fileName = "debug" + this.caption + ".txt";
            }
            else
            {
                Log.fileName = null;
            }
        }
        /// <summary>
        /// Writes the objective's gradient into coeff: cc + ln(x / phase total) for a real column
        /// and cc alone for an artificial one. A one-species phase gets ln 1 = 0, so its entry is
        /// just its cost. With phase amounts 1 and 3, the first entry is cc − 1.386. x must be
        /// positive, so callers run normalizeX first.
        /// </summary>
        private void calcC(double[] x, double[] coeff)
        {
            int offset = 0;
            for (int i = 0; i < this.nf; i++)
            {
                int count = this.f[i];
                double sum = 0.0;
                for (int j = 0; j < count; j++)
                {
                    sum += x[offset + j];
                }
                for (int k = 0; k < count; k++)
                {
                    coeff[offset + k] = this.cc[offset + k] + Math.Log(x[offset + k] / sum);
                }
                offset += count;
            }
            for (int l = this.n; l < this.nm; l++)
            {
                coeff[l] = this.cc[l];
            }
        }
        /// <summary>
        /// Clamps every amount up to ZERO_VALUE and recomputes the totals of all nf + m phases, the
        /// artificial ones included. Callers run it before calcC or before dividing by amounts.
        /// </summary>
        private void normalizeX(double[] x, double[] x_sum)
        {
            for (int i = 0; i < this.nm; i++)
            {
                x[i] = Math.Max(x[i], ZERO_VALUE);
            }
            for (int j = 0; j < this.nf + this.m; j++)
            {
                x_sum[j] = 0.0;
            }
            for (int k = 0; k < this.nm; k++)
            {
                x_sum[this.indexPhase[k]] += x[k];
            }
        }
        /// <summary>
        /// Pivots newColumn into the row where oldColumn is basic and rewrites every column's
        /// direction for the new basis. The new column is divided by the pivot. Every other column
        /// with a non-negligible entry at that row has the row part eliminated, which leaves
        /// −factor/pivot there: that value is the change in the new basic amount. Example: with
        /// pivot 2, a row entry of 4 becomes −2, and oldColumn's −1 becomes 1/2.
        /// </summary>
        private void replaceBasis(int oldColumn, int newColumn)
        {
            double[] changes = this.changesDecomposition[newColumn];
            int row = this.isBasisColumn[oldColumn];
            // Dividing by pivot needs a non-zero entry of the new column at the leaving row.
            double pivot = changes[row];
            for (int i = 0; i < this.m; i++)
            {
                changes[i] /= pivot;
            }
            for (int j = 0; j < this.nm; j++)
            {
                if (j != newColumn && Math.Abs(this.changesDecomposition[j][row]) > EPS_DECOMPOSITION)
                {
                    double factor = this.changesDecomposition[j][row];
                    for (int k = 0; k < this.m; k++)
                    {
                        this.changesDecomposition[j][k] -= factor * changes[k];
                    }
                    this.changesDecomposition[j][row] -= factor / pivot;
                }
            }
            // The new basic column takes the basic form: −1 at its row and zeros elsewhere.
            for (int l = 0; l < this.m; l++)
            {
                changes[l] = 0.0;
            }
            changes[row] = -1.0;
            // Both maps are updated together so that isBasisColumn and indexBasisColumn stay
            // inverse.
            this.isBasisColumn[this.indexBasisColumn[row]] = -1;
            this.isBasisColumn[newColumn] = row;
            this.indexBasisColumn[row] = newColumn;
        }
        /// <summary>
        /// Runs the whole minimization from a fresh artificial basis and returns whether every
        /// artificial amount ended at or below EPS_ADDED_VARIABLE_AFTER_SOLVE. Each pass of the
        /// main loop either makes a move, which raises nIter, or finds none and lowers
        /// countMinimalChange. The loop therefore ends after MAX_COUNT_ITERATION moves or after 47
        /// passes without a move.
        /// </summary>
        public bool Solve()
        {
            this.isBasisColumn = new int[this.nm];
            this.indexBasisColumn = new int[this.m + 1];
            this.changesDecomposition = new double[this.nm][];
            for (int i = 0; i < this.nm; i++)
            {
                this.changesDecomposition[i] = new double[this.m];
            }
            this.result = new double[this.nm];
            this.result_sum = new double[this.nf + this.m];
            // Real columns start non-basic at zero. Raising one by a unit lowers each row's
            // artificial amount by a[row, j], hence the negated column.
            for (int j = 0; j < this.n; j++)
            {
                for (int k = 0; k < this.m; k++)
                {
                    this.changesDecomposition[j][k] = -this.a[k, j];
                }
                this.isBasisColumn[j] = -1;
            }
            // Each row's artificial column starts basic with amount |b[row]|. For a negative
            // b[row], that row is negated in every other column so the artificial amount stays
            // non-negative; b = −4 starts it at 4.
            for (int l = 0; l < this.m; l++)
            {
                this.isBasisColumn[this.n + l] = l;
                this.indexBasisColumn[l] = this.n + l;
                this.changesDecomposition[this.n + l][l] = -1.0;
                if (this.b[l] >= 0.0)
                {
                    this.result[this.n + l] = this.b[l];
                }
                else
                {
                    for (int column = 0; column < this.nm; column++)
                    {
                        if (column != this.n + l)
                        {
                            this.changesDecomposition[column][l] = -this.changesDecomposition[column][l];
                        }
                    }
                    this.result[this.n + l] = -this.b[l];
                }
            }
            // Gradient at the current point, refreshed each pass by calcC.
            double[] coeff = new double[this.nm];
            this.nIter = 0;
            // Columns skipped by pricing until the flags are cleared by a pass without a move, or
            // by a real move once countMinimalChange is 0.
            bool[] excluded = new bool[this.nm];
            double[] freeSum = new double[this.nf + this.m];
            // Caps the relative change of any basic amount, and of its share of its phase, in one
            // priced step.
            double minimalChange = START_MINIMAL_CHANGE_BASIS;
            int countMinimalChange = COUNT_MINIMAL_CHANGE_BASIS;
            while (true)
            {
                if (this.nIter >= MAX_COUNT_ITERATION)
                {
                    break;
                }
                // Clamps amounts and refreshes phase totals so that the logarithms and divisions
                // below see positive values.
                this.normalizeX(this.result, this.result_sum);
                // freeSum holds per-phase totals of non-basic amounts. The increase trial reuses
                // it, since only basic amounts and the entering column change there.
                for (int k = 0; k < this.nf + this.m; k++)
                {
                    freeSum[k] = 0.0;
                }
                for (int k = 0; k < this.nm; k++)
                {
                    if (this.isBasisColumn[k] == -1)
                    {
                        freeSum[this.indexPhase[k]] += this.result[k];
                    }
                }
                this.calcC(this.result, coeff);
                // Pricing keeps the column with the largest |reduced cost| among those that pass
                // their trial. bestIncrease says whether it is raised or lowered, bestLow and
                // bestHigh bound its line search, and bestLeaving is its blocking row.
                double bestReducedCost = 0.0;
                int bestColumn = -1;
                bool bestIncrease = false;
                double bestLow = 0.0;
                double bestHigh = 0.0;
                int bestLeaving = -1;
                for (int column = 0; column < this.nm; column++)
                {
                    if (this.isBasisColumn[column] < 0)
                    {
                        if (!excluded[column])
                        {
                            // reducedCost is the objective's rate of change when this column rises
                            // by one unit and the basis compensates: the column's own gradient
                            // plus each basic gradient times that basic's change.
                            double reducedCost = coeff[column];
                            for (int row = 0; row < this.m; row++)
                            {
                                if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                {
                                    reducedCost += coeff[this.indexBasisColumn[row]] * this.changesDecomposition[column][row];
                                }
                            }
                            if (reducedCost != 0.0)
                            {
                                // A negative value means raising the column lowers the objective.
                                // A column that does not beat the current best is skipped before
                                // any further work.
                                if (reducedCost < 0.0)
                                {
                                    if (bestReducedCost >= -reducedCost)
                                    {
                                        continue;
                                    }
                                    bool canMove = true;
                                    // Degenerate case: a basic amount already at the floor would
                                    // fall, so no positive step is possible. The column is still
                                    // recorded, with zero step bounds and its blocking row, so the
                                    // move branch pivots it in without changing any amount.
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (this.changesDecomposition[column][row] < -EPS_DECOMPOSITION && this.result[this.indexBasisColumn[row]] <= ZERO_VALUE)
                                        {
                                            bestReducedCost = -reducedCost;
                                            bestColumn = column;
                                            bestIncrease = true;
                                            bestLow = 0.0;
                                            bestHigh = 0.0;
                                            bestLeaving = row;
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
                                    if (bestReducedCost >= reducedCost)
                                    {
                                        continue;
                                    }
                                    // A positive value means lowering the column helps, which
                                    // needs an amount above the floor to take from.
                                    bool canMove = this.result[column] > ZERO_VALUE;
                                    if (!canMove)
                                    {
                                        continue;
                                    }
                                    // Lowering reverses the direction, so a positive entry means
                                    // the basic falls; if that basic is already at the floor, this
                                    // is the degenerate case again.
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (this.changesDecomposition[column][row] > EPS_DECOMPOSITION && this.result[this.indexBasisColumn[row]] <= ZERO_VALUE)
                                        {
                                            bestReducedCost = reducedCost;
                                            bestColumn = column;
                                            bestIncrease = false;
                                            bestLow = 0.0;
                                            bestHigh = 0.0;
                                            bestLeaving = row;
                                            canMove = false;
                                            break;
                                        }
                                    }
                                    if (!canMove)
                                    {
                                        continue;
                                    }
                                }
                                // Change in each phase total per unit step: each basic entry adds
                                // to its own phase, and the column adds 1 to its phase.
                                double[] phaseChange = new double[this.nf + this.m];
                                for (int row = 0; row < this.m; row++)
                                {
                                    if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                    {
                                        phaseChange[this.indexPhase[this.indexBasisColumn[row]]] += this.changesDecomposition[column][row];
                                    }
                                }
                                phaseChange[this.indexPhase[column]] += 1.0;
                                // maxStep lets each changing basic amount move by at most
                                // minimalChange times its value. For example, minimalChange 100,
                                // an amount of 2 and an entry of −0.5 give 400.
                                double maxStep = double.MaxValue;
                                for (int row = 0; row < this.m; row++)
                                {
                                    int basisColumn = this.indexBasisColumn[row];
                                    int phase = this.indexPhase[basisColumn];
                                    if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                    {
                                        double limit = Math.Abs(minimalChange * this.result[basisColumn] / this.changesDecomposition[column][row]);
                                        if (maxStep > limit)
                                        {
                                            maxStep = limit;
                                        }
                                    }
                                    // denominator / (x·S) equals phaseChange/S − entry/x, the
                                    // first-order relative rate of change of the share x/S.
                                    // fractionLimit is minimalChange divided by the magnitude of
                                    // that rate.
                                    double denominator = phaseChange[phase] * this.result[basisColumn];
                                    if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                    {
                                        denominator -= this.changesDecomposition[column][row] * this.result_sum[phase];
                                    }
                                    if (denominator != 0.0)
                                    {
                                        double fractionLimit = Math.Abs(minimalChange * this.result[basisColumn] * this.result_sum[phase] / denominator);
                                        if (maxStep > fractionLimit)
                                        {
                                            maxStep = fractionLimit;
                                        }
                                    }
                                }
                                // bestReducedCost is never negative, so this holds for a negative
                                // reduced cost and fails for a positive one, which makes the two
                                // branches split by sign.
                                if (bestReducedCost < -reducedCost)
                                {
                                    int leavingRow = -1;
                                    double boundStep = double.MaxValue;
                                    // boundStep is the step at which the first falling basic
                                    // amount reaches zero, and leavingRow is that row; an amount
                                    // of 3 with entry −1.5 gives 2. When nothing falls, boundStep
                                    // stays double.MaxValue and the row stays −1.
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (this.changesDecomposition[column][row] < -EPS_DECOMPOSITION)
                                        {
                                            double ratio = -this.result[this.indexBasisColumn[row]] / this.changesDecomposition[column][row];
                                            if (boundStep > ratio)
                                            {
                                                boundStep = ratio;
                                                leavingRow = row;
                                            }
                                        }
                                    }
                                    maxStep = Math.Min(maxStep, boundStep);
                                    double[] trialValues = new double[this.m + 1];
                                    double[] trialSum = new double[this.nf + this.m];
                                    double[] trialCost = new double[this.m + 1];
                                    // Slot m holds the entering column so that the cost loop below
                                    // handles it like a basic row.
                                    this.indexBasisColumn[this.m] = column;
                                    trialValues[this.m] = this.result[column] + maxStep;
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        double value = this.result[this.indexBasisColumn[row]];
                                        if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                        {
                                            value += maxStep * this.changesDecomposition[column][row];
                                        }
                                        trialValues[row] = Math.Max(ZERO_VALUE, value);
                                    }
                                    // Phase totals at the trial point: non-basic totals, which
                                    // still include the entering column's current amount, plus the
                                    // trial basic amounts, plus the step added to the entering
                                    // column.
                                    for (int phase = 0; phase < this.nf + this.m; phase++)
                                    {
                                        trialSum[phase] += freeSum[phase];
                                    }
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        int basisColumn = this.indexBasisColumn[row];
                                        int phase = this.indexPhase[basisColumn];
                                        trialSum[phase] += trialValues[row];
                                    }
                                    trialSum[this.indexPhase[column]] += maxStep;
                                    for (int row = 0; row <= this.m; row++)
                                    {
                                        int basisColumn = this.indexBasisColumn[row];
                                        int phase = this.indexPhase[basisColumn];
                                        trialCost[row] = this.cc[basisColumn];
                                        if (phase < this.nf && this.f[phase] > 1)
                                        {
                                            trialCost[row] += Math.Log(trialValues[row] / trialSum[phase]);
                                        }
                                    }
                                    // Derivative of the objective along the move, taken at the end
                                    // of the capped step.
                                    double derivative = trialCost[this.m];
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                        {
                                            derivative += trialCost[row] * this.changesDecomposition[column][row];
                                        }
                                    }
                                    // If the objective still falls at maxStep, this column becomes
                                    // the best candidate, and its line search runs from maxStep up
                                    // to boundStep. Otherwise the objective turns within the cap,
                                    // and while passes without a move remain, the column is
                                    // excluded until the flags are cleared.
                                    if (derivative < 0.0)
                                    {
                                        bestReducedCost = -reducedCost;
                                        bestColumn = column;
                                        bestIncrease = true;
                                        bestLow = maxStep;
                                        bestHigh = boundStep;
                                        bestLeaving = leavingRow;
                                    }
                                    else if (countMinimalChange > 0)
                                    {
                                        excluded[column] = true;
                                    }
                                }
                                else if (bestReducedCost < reducedCost)
                                {
                                    // Decrease branch: the column can fall at most to zero, so
                                    // boundStep starts at its own amount. A basic with a positive
                                    // entry falls as the column falls and may end the step first.
                                    int leavingRow = -1;
                                    double boundStep = this.result[column];
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (this.changesDecomposition[column][row] > EPS_DECOMPOSITION)
                                        {
                                            double ratio = this.result[this.indexBasisColumn[row]] / this.changesDecomposition[column][row];
                                            if (boundStep > ratio)
                                            {
                                                boundStep = ratio;
                                                leavingRow = row;
                                            }
                                        }
                                    }
                                    maxStep = Math.Min(maxStep, boundStep);
                                    // The full trial vector is built and normalizeX clamps it and
                                    // totals the phases, because here the column itself changes a
                                    // non-basic phase total.
                                    double[] trialX = new double[this.nm];
                                    double[] trialSum = new double[this.nf + this.m];
                                    double[] trialCost = new double[this.m + 1];
                                    this.indexBasisColumn[this.m] = column;
                                    for (int k = 0; k < this.nm; k++)
                                    {
                                        trialX[k] = this.result[k];
                                    }
                                    trialX[column] -= maxStep;
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                        {
                                            trialX[this.indexBasisColumn[row]] -= maxStep * this.changesDecomposition[column][row];
                                        }
                                    }
                                    this.normalizeX(trialX, trialSum);
                                    for (int row = 0; row <= this.m; row++)
                                    {
                                        int basisColumn = this.indexBasisColumn[row];
                                        int phase = this.indexPhase[basisColumn];
                                        trialCost[row] = this.cc[basisColumn];
                                        if (phase < this.nf && this.f[phase] > 1)
                                        {
                                            trialCost[row] += Math.Log(trialX[basisColumn] / trialSum[phase]);
                                        }
                                    }
                                    // This is the derivative for raising the column, so a positive
                                    // value at the end of the step means lowering it still helps.
                                    double derivative = trialCost[this.m];
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                        {
                                            derivative += trialCost[row] * this.changesDecomposition[column][row];
                                        }
                                    }
                                    if (derivative > 0.0)
                                    {
                                        bestReducedCost = reducedCost;
                                        bestColumn = column;
                                        bestIncrease = false;
                                        bestLow = maxStep;
                                        bestHigh = boundStep;
                                        bestLeaving = leavingRow;
                                    }
                                    else if (countMinimalChange > 0)
                                    {
                                        excluded[column] = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // No single column improves the objective, so the next step is to bring an empty
                // mixed phase in as a whole.
                if (bestColumn == -1)
                {
                    bool moved = false;
                    int offset = 0;
                    for (int phase = 0; phase < this.nf; phase++)
                    {
                        int count = this.f[phase];
                        if (count > 1)
                        {
                            bool isEmpty = true;
                            for (int k = 0; k < count; k++)
                            {
                                if (this.result[offset + k] > ZERO_VALUE)
                                {
                                    isEmpty = false;
                                    break;
                                }
                            }
                            if (isEmpty)
                            {
                                double fractionSum = 0.0;
                                double[] fractions = new double[count];
                                // Each member's fraction is exp(−(cc + basis part of its reduced
                                // cost)). The phase enters only when these fractions add up to
                                // more than 1: fractions 0.6 and 0.7 give 1.3, so the phase
                                // enters. A single fraction above 1 resets the sum to 0 and leaves
                                // the phase out.
                                for (int k = 0; k < count; k++)
                                {
                                    int column = offset + k;
                                    double potential = 0.0;
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                        {
                                            potential += coeff[this.indexBasisColumn[row]] * this.changesDecomposition[column][row];
                                        }
                                    }
                                    fractions[k] = Math.Exp(-potential - this.cc[column]);
                                    fractionSum += fractions[k];
                                    if (fractions[k] > 1.0)
                                    {
                                        fractionSum = 0.0;
                                        break;
                                    }
                                }
                                if (fractionSum > 1.0)
                                {
                                    this.nIter++;
                                    // Along this direction each member rises by its fraction per
                                    // unit step and the basic amounts compensate.
                                    double[] direction = new double[this.nm];
                                    for (int k = 0; k < count; k++)
                                    {
                                        for (int row = 0; row < this.m; row++)
                                        {
                                            if (Math.Abs(this.changesDecomposition[offset + k][row]) > EPS_DECOMPOSITION)
                                            {
                                                direction[this.indexBasisColumn[row]] += fractions[k] * this.changesDecomposition[offset + k][row];
                                            }
                                        }
                                        direction[offset + k] += fractions[k];
                                    }
                                    double low = 0.0;
                                    double high = double.MaxValue;
                                    // The ratio test sets high to the step where a basic first
                                    // reaches zero and records that bound in bestHigh and
                                    // bestLeaving. If no basic falls, high stays double.MaxValue.
                                    for (int row = 0; row < this.m; row++)
                                    {
                                        if (direction[this.indexBasisColumn[row]] < -EPS_DECOMPOSITION)
                                        {
                                            double ratio = -this.result[this.indexBasisColumn[row]] / direction[this.indexBasisColumn[row]];
                                            if (high > ratio)
                                            {
                                                high = ratio;
                                                bestHigh = ratio;
                                                bestLeaving = row;
                                            }
                                        }
                                    }
                                    double[] trialX = new double[this.nm];
                                    double[] trialCoeff = new double[this.nm];
                                    double[] trialSum = new double[this.nf + this.m];
                                    double middle;
                                    // Bisects [0, high] on the sign of the full gradient along the
                                    // direction until the midpoint equals an end in floating
                                    // point. high is then the point where the derivative turned
                                    // positive, or the ratio bound.
                                    while (true)
                                    {
                                        middle = (low + high) / 2.0;
                                        if (middle == low || middle == high)
                                        {
                                            break;
                                        }
                                        for (int k = 0; k < this.nm; k++)
                                        {
                                            trialX[k] = this.result[k] + direction[k] * middle;
                                        }
                                        this.normalizeX(trialX, trialSum);
                                        this.calcC(trialX, trialCoeff);
                                        double derivative = 0.0;
                                        for (int k = 0; k < this.nm; k++)
                                        {
                                            derivative += trialCoeff[k] * direction[k];
                                        }
                                        if (derivative > 0.0)
                                        {
                                            high = middle;
                                        }
                                        else
                                        {
                                            low = middle;
                                        }
                                    }
                                    // The step is applied at high. basisMoved records whether any
                                    // basic amount changed noticeably, which decides whether the
                                    // pass counts as a move.
                                    bool basisMoved = false;
                                    for (int k = 0; k < this.nm; k++)
                                    {
                                        double value = this.result[k] + direction[k] * high;
                                        // "Moved" means a relative change above MINIMAL_RELATIVILY_MOVE.
                                        if (this.isBasisColumn[k] >= 0)
                                        {
                                            basisMoved |= (Math.Abs((this.result[k] - value) / this.result[k]) > MINIMAL_RELATIVILY_MOVE);
                                        }
                                        this.result[k] = value;
                                    }
                                    // If the step reached the ratio bound, the member with the
                                    // largest fraction replaces the blocking basic.
                                    if (bestHigh == high && bestLeaving >= 0)
                                    {
                                        int largest = 0;
                                        for (int k = 1; k < count; k++)
                                        {
                                            if (fractions[largest] < fractions[k])
                                            {
                                                largest = k;
                                            }
                                        }
                                        this.replaceBasis(this.indexBasisColumn[bestLeaving], offset + largest);
                                    }
                                    if (basisMoved)
                                    {
                                        moved = true;
                                    }
                                }
                            }
                        }
                        // At most one phase moves per pass; scanning stops once one has moved.
                        if (moved)
                        {
                            break;
                        }
                        offset += count;
                    }
                    // Next, try removing a present mixed phase that has no basic member. Such a
                    // phase qualifies only when the sum of its members' fractions is below 1.
                    if (!moved)
                    {
                        offset = 0;
                        for (int phase = 0; phase < this.nf; phase++)
                        {
                            int count = this.f[phase];
                            if (count > 1)
                            {
                                bool canRemove = false;
                                for (int k = 0; k < count; k++)
                                {
                                    if (this.result[offset + k] > ZERO_VALUE)
                                    {
                                        canRemove = true;
                                        break;
                                    }
                                }
                                if (canRemove)
                                {
                                    for (int k = 0; k < count; k++)
                                    {
                                        if (this.isBasisColumn[offset + k] >= 0)
                                        {
                                            canRemove = false;
                                            break;
                                        }
                                    }
                                }
                                if (canRemove)
                                {
                                    double fractionSum = 0.0;
                                    double[] fractions = new double[count];
                                    for (int k = 0; k < count; k++)
                                    {
                                        int column = offset + k;
                                        double potential = 0.0;
                                        for (int row = 0; row < this.m; row++)
                                        {
                                            if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                            {
                                                potential += coeff[this.indexBasisColumn[row]] * this.changesDecomposition[column][row];
                                            }
                                        }
                                        fractionSum += Math.Exp(-potential - this.cc[column]);
                                        if (fractions[k] > 1.0)
                                        {
                                            break;
                                        }
                                    }
                                    canRemove = (fractionSum < 1.0);
                                }
                                if (canRemove)
                                {
                                    this.nIter++;
                                    // This direction removes every member's whole amount, and the
                                    // basic amounts compensate.
                                    double[] direction = new double[this.nm];
                                    for (int k = 0; k < count; k++)
                                    {
                                        for (int row = 0; row < this.m; row++)
                                        {
                                            if (Math.Abs(this.changesDecomposition[offset + k][row]) > EPS_DECOMPOSITION)
                                            {
                                                direction[this.indexBasisColumn[row]] -= this.result[offset + k] * this.changesDecomposition[offset + k][row];
                                            }
                                        }
                                        direction[offset + k] -= this.result[offset + k];
                                    }
                                    double[] trialX = new double[this.nm];
                                    double[] trialCoeff = new double[this.nm];
                                    double[] trialSum = new double[this.nf + this.m];
                                    for (int k = 0; k < this.nm; k++)
                                    {
                                        trialX[k] = this.result[k] + direction[k];
                                    }
                                    this.normalizeX(trialX, trialSum);
                                    this.calcC(trialX, trialCoeff);
                                    // Derivative along the removal: the phase's own members use
                                    // the gradient at the current point, and all other columns use
                                    // the gradient at the trial point. A negative value applies
                                    // the full removal.
                                    double derivative = 0.0;
                                    for (int k = 0; k < this.nm; k++)
                                    {
                                        if (this.indexPhase[k] == phase)
                                        {
                                            derivative += coeff[k] * direction[k];
                                        }
                                        else
                                        {
                                            derivative += trialCoeff[k] * direction[k];
                                        }
                                    }
                                    if (derivative < 0.0)
                                    {
                                        for (int k = 0; k < this.nm; k++)
                                        {
                                            this.result[k] += direction[k];
                                        }
                                        moved = true;
                                    }
                                }
                            }
                            if (moved)
                            {
                                break;
                            }
                            offset += count;
                        }
                    }
                    if (!moved)
                    {
                        // On the pass where countMinimalChange is 1, amounts are tidied. Basic
                        // amounts below 1e-14 become zero, and each row's artificial amount is
                        // reset to match that row's actual residual.
                        if (countMinimalChange == 1)
                        {
                            for (int row = 0; row < this.m; row++)
                            {
                                if (this.result[this.indexBasisColumn[row]] < 1E-14)
                                {
                                    this.result[this.indexBasisColumn[row]] = 0.0;
                                }
                            }
                            for (int row = 0; row < this.m; row++)
                            {
                                // order lists the columns by decreasing amount, so the residual is
                                // summed largest term first; it is rebuilt for each row with the
                                // same result.
                                int[] order = new int[this.nm];
                                for (int k = 0; k < this.nm; k++)
                                {
                                    order[k] = k;
                                }
                                for (int k = 1; k < this.nm; k++)
                                {
                                    for (int j = 0; j < k; j++)
                                    {
                                        if (this.result[order[j]] < this.result[order[k]])
                                        {
                                            int swap = order[k];
                                            order[k] = order[j];
                                            order[j] = swap;
                                        }
                                    }
                                }
                                // residual = b[row] − Σ a[row, k]·x_k − the signed artificial
                                // amount, and it is added to the artificial. Example: b = 5, a
                                // real part of 4 and an artificial of 0.5 give 0.5, so the
                                // artificial becomes 1.
                                double residual = this.b[row];
                                for (int k = 0; k < this.nm; k++)
                                {
                                    if (order[k] < this.n)
                                    {
                                        residual -= this.a[row, order[k]] * this.result[order[k]];
                                    }
                                    else if (this.n + row == order[k])
                                    {
                                        residual -= this.b[row] < 0.0 ? -this.result[order[k]] : this.result[order[k]];
                                    }
                                }
                                if (this.b[row] < 0.0) residual = -residual;
                                if (residual > 0.0)
                                {
                                    this.result[this.n + row] += residual;
                                }
                                else if (residual < 0.0)
                                {
                                    this.result[this.n + row] += residual;
                                    // A negative artificial amount is made positive and its sign
                                    // convention flipped, as for a negative b at start. A
                                    // non-basic artificial negates its own direction; a basic one
                                    // negates its row in every other column.
                                    if (this.result[this.n + row] < 0.0)
                                    {
                                        this.result[this.n + row] = -this.result[this.n + row];
                                        if (this.isBasisColumn[this.n + row] == -1)
                                        {
                                            for (int k = 0; k < this.m; k++)
                                            {
                                                this.changesDecomposition[this.n + row][k] = -this.changesDecomposition[this.n + row][k];
                                            }
                                        }
                                        else
                                        {
                                            for (int k = 0; k < this.nm; k++)
                                            {
                                                if (k != this.n + row)
                                                {
                                                    this.changesDecomposition[k][this.isBasisColumn[this.n + row]] = -this.changesDecomposition[k][this.isBasisColumn[this.n + row]];
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Clears the exclusions, halves the step cap and uses up one pass without
                        // a move.
                        Array.Clear(excluded, 0, this.nm);
                        minimalChange /= DIV_MINIMAL_CHANGE_BASIS;
                        countMinimalChange--;
                        if (countMinimalChange < 0)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    this.nIter++;
                    // direction holds the per-unit change of each basic row plus the entering
                    // column in slot m. Its sign follows bestIncrease, so lowering a column uses
                    // −1 and the negated entries.
                    double[] direction = new double[this.m + 1];
                    double low = bestLow;
                    double high = bestHigh;
                    if (bestIncrease)
                    {
                        for (int row = 0; row < this.m; row++)
                        {
                            if (Math.Abs(this.changesDecomposition[bestColumn][row]) > EPS_DECOMPOSITION)
                            {
                                direction[row] = this.changesDecomposition[bestColumn][row];
                            }
                        }
                        direction[this.m] = 1.0;
                        this.indexBasisColumn[this.m] = bestColumn;
                    }
                    else
                    {
                        for (int row = 0; row < this.m; row++)
                        {
                            if (Math.Abs(this.changesDecomposition[bestColumn][row]) > EPS_DECOMPOSITION)
                            {
                                direction[row] = -this.changesDecomposition[bestColumn][row];
                            }
                        }
                        direction[this.m] = -1.0;
                        this.indexBasisColumn[this.m] = bestColumn;
                    }
                    double[] trialValues = new double[this.m + 1];
                    double[] trialCost = new double[this.m + 1];
                    // fixedSum holds phase totals of the non-basic amounts other than the entering
                    // column, which stay fixed during the line search.
                    double[] fixedSum = new double[this.nf + this.m];
                    for (int k = 0; k < this.nm; k++)
                    {
                        if (this.isBasisColumn[k] == -1 && k != bestColumn)
                        {
                            fixedSum[this.indexPhase[k]] += this.result[k];
                        }
                    }
                    double[] trialSum = new double[this.nf + this.m];
                    // Searches [low, high]. The first probe is at (low + 99999·high)/100000, just
                    // short of high, and low keeps moving up while the derivative is not positive:
                    // low 0 and high 1 probe 0.99999, then 0.9999999999. A positive derivative, or
                    // a probe equal to an end, switches to bisection, which stops when the
                    // midpoint equals an end.
                    bool bisection = false;
                    double middle;
                    while (true)
                    {
                        middle = 0.0;
                        if (!bisection)
                        {
                            middle = (low + 99999.0 * high) / STEP_TO_CHECK_MAX_VALUES;
                            middle = Math.Min(middle, high);
                            if (middle == low || middle == high)
                            {
                                bisection = true;
                            }
                        }
                        if (bisection)
                        {
                            middle = (low + high) / 2.0;
                            if (middle == low || middle == high)
                            {
                                break;
                            }
                        }
                        // Trial amounts are clamped at the floor so that the logarithms stay
                        // defined.
                        for (int row = 0; row <= this.m; row++)
                        {
                            int basisColumn = this.indexBasisColumn[row];
                            trialValues[row] = Math.Max(ZERO_VALUE, this.result[basisColumn] + direction[row] * middle);
                        }
                        for (int k = 0; k < this.nf + this.m; k++)
                        {
                            trialSum[k] = fixedSum[k];
                        }
                        for (int row = 0; row <= this.m; row++)
                        {
                            trialSum[this.indexPhase[this.indexBasisColumn[row]]] += trialValues[row];
                        }
                        for (int row = 0; row <= this.m; row++)
                        {
                            int basisColumn = this.indexBasisColumn[row];
                            trialCost[row] = this.cc[basisColumn];
                            int phase = this.indexPhase[basisColumn];
                            if (phase < this.nf && this.f[phase] > 1)
                            {
                                trialCost[row] += Math.Log(trialValues[row] / trialSum[phase]);
                            }
                        }
                        // Directional derivative of the objective at the probe; a positive value
                        // means the minimum lies before it.
                        double derivative = 0.0;
                        for (int row = 0; row <= this.m; row++)
                        {
                            derivative += trialCost[row] * direction[row];
                        }
                        if (derivative > 0.0)
                        {
                            high = middle;
                            bisection = true;
                        }
                        else
                        {
                            low = middle;
                        }
                    }
                    // The step is applied at high, the upper end of the final bracket. Only basic
                    // rows count toward basisMoved.
                    bool basisMoved = false;
                    for (int row = 0; row <= this.m; row++)
                    {
                        int basisColumn = this.indexBasisColumn[row];
                        double value = this.result[basisColumn] + direction[row] * high;
                        if (row < this.m)
                        {
                            basisMoved |= (Math.Abs((this.result[basisColumn] - value) / this.result[basisColumn]) > MINIMAL_RELATIVILY_MOVE);
                        }
                        this.result[basisColumn] = value;
                    }
                    // A move that changed no basic amount noticeably excludes the column. Once
                    // countMinimalChange reaches 0, any real move clears all exclusions.
                    if (!basisMoved)
                    {
                        excluded[bestColumn] = true;
                    }
                    else if (countMinimalChange == 0)
                    {
                        Array.Clear(excluded, 0, this.nm);
                    }
                    // Ending at the ratio bound means a basic hit zero, so its row's column leaves
                    // and the entering column replaces it. In the degenerate case both values are
                    // 0, which makes this a pivot without a move.
                    if (bestHigh == high)
                    {
                        if (bestLeaving >= 0)
                        {
                            this.replaceBasis(this.indexBasisColumn[bestLeaving], bestColumn);
                        }
                    }
                    else
                    {
                        // If the search stopped inside the bound, the entering column still joins
                        // the basis when some basic's share of its phase is more sensitive to the
                        // step. Sensitivity is |phaseChange/S − entry/x|, with entry 1 for the
                        // entering column itself.
                        this.normalizeX(this.result, this.result_sum);
                        double[] phaseChange = new double[this.nf + this.m];
                        for (int row = 0; row < this.m; row++)
                        {
                            if (Math.Abs(this.changesDecomposition[bestColumn][row]) > EPS_DECOMPOSITION)
                            {
                                phaseChange[this.indexPhase[this.indexBasisColumn[row]]] += this.changesDecomposition[bestColumn][row];
                            }
                        }
                        phaseChange[this.indexPhase[bestColumn]] += 1.0;
                        int enteringPhase = this.indexPhase[bestColumn];
                        // leavingRow = m stands for the entering column's own measure. If no basic
                        // beats it, leavingRow stays m and the basis is unchanged.
                        int leavingRow = this.m;
                        double largestChange = Math.Abs(phaseChange[enteringPhase] / this.result_sum[enteringPhase] - 1.0 / this.result[bestColumn]);
                        for (int row = 0; row < this.m; row++)
                        {
                            if (Math.Abs(this.changesDecomposition[bestColumn][row]) > EPS_DECOMPOSITION)
                            {
                                int basisColumn = this.indexBasisColumn[row];
                                int phase = this.indexPhase[basisColumn];
                                double change = Math.Abs(phaseChange[phase] / this.result_sum[phase] - this.changesDecomposition[bestColumn][row] / this.result[basisColumn]);
                                if (largestChange < change)
                                {
                                    largestChange = change;
                                    leavingRow = row;
                                }
                            }
                        }
                        if (leavingRow < this.m)
                        {
                            this.replaceBasis(this.indexBasisColumn[leavingRow], bestColumn);
                        }
                    }
                }
            }
            // An artificial amount above the tolerance means A·x = b was not met. Solve then
            // returns false and leaves result as the full nm-long working vector.
            for (int row = 0; row < this.m; row++)
            {
                if (this.result[this.n + row] > EPS_ADDED_VARIABLE_AFTER_SOLVE)
                {
                    return false;
                }
            }
            // Refreshes totals and the gradient at the final point for the fill-in of non-basic
            // mixture members below.
            this.normalizeX(this.result, this.result_sum);
            this.calcC(this.result, coeff);
            int start = 0;
            for (int phase = 0; phase < this.nf; phase++)
            {
                int count = this.f[phase];
                bool isEmpty = true;
                for (int k = 0; k < count; k++)
                {
                    if (this.result[start + k] > ZERO_VALUE)
                    {
                        isEmpty = false;
                        break;
                    }
                }
                // Only present mixed phases are touched, and only their non-basic members; basic
                // members keep their amounts.
                if (!isEmpty && count > 1)
                {
                    for (int k = 0; k < count; k++)
                    {
                        int column = start + k;
                        if (this.isBasisColumn[column] < 0)
                        {
                            double potential = 0.0;
                            for (int row = 0; row < this.m; row++)
                            {
                                if (Math.Abs(this.changesDecomposition[column][row]) > EPS_DECOMPOSITION)
                                {
                                    potential += coeff[this.indexBasisColumn[row]] * this.changesDecomposition[column][row];
                                }
                            }
                            // The fraction is computed as in the phase-entry test, then clamped to
                            // the range 0 to 1.
                            double fraction = Math.Exp(-potential - this.cc[column]);
                            fraction = Math.Min(1.0, Math.Max(0.0, fraction));
                            // A non-basic species in a present mixture is given its equilibrium
                            // fraction y against the rest of the phase: x = (S − x)·y/(1 − y). For
                            // example, a rest of 9 and y = 0.1 gives x = 1, so x/(rest + x) = 0.1.
                            // A fraction of 1 has no such amount, and the species keeps its own.
                            if (fraction < 1.0)
                            {
                                this.result[column] = (this.result_sum[this.indexPhase[column]] - this.result[column]) * fraction / (1.0 - fraction);
                            }
                        }
                    }
                }
                start += count;
            }
            // Floor values left by clamping become exact zeros among the n reported amounts.
            for (int k = 0; k < this.n; k++)
            {
                if (this.result[k] <= ZERO_VALUE)
                {
                    this.result[k] = 0.0;
                }
            }
            // Result keeps only the real columns; the artificial amounts are dropped.
            double[] allValues = this.result;
            this.result = new double[this.n];
            for (int k = 0; k < this.n; k++)
            {
                this.result[k] = allValues[k];
            }
            // Only phases with a total above 1e-10, and amounts above 1e-8 within them,
            // contribute, so near-zero amounts add nothing.
            this.func = 0.0;
            int first = 0;
            for (int phase = 0; phase < this.nf; phase++)
            {
                int count = this.f[phase];
                double total = 0.0;
                for (int k = first; k < first + count; k++)
                {
                    total += this.result[k];
                }
                if (total > 1E-10)
                {
                    for (int k = first; k < first + count; k++)
                    {
                        if (this.result[k] > 1E-08)
                        {
                            // The negative of the minimized sum x·(cc + ln x/total), with cc = −c.
                            this.func -= this.result[k] * (this.cc[k] + Math.Log(this.result[k] / total));
                        }
                    }
                }
                first += count;
            }
            return true;
        }
        /// <summary>
        /// Returns the array itself, not a copy. It is null before the first Solve, holds n amounts
        /// after a successful Solve, and holds the nm-long working vector with artificial amounts
        /// after Solve returns false.
        /// </summary>
        public double[] Result
        {
            get
            {
                return this.result;
            }
        }
        /// <summary>
        /// Returns a new zero-filled array of length n on each call.
        /// </summary>
        public double[] IncomeSpecieInSystem
        {
            get
            {
                return new double[this.n];
            }
        }
        /// <summary>
        /// Computed only at the end of a successful Solve; a failed Solve leaves the previous
        /// value.
        /// </summary>
        public double ObjectiveFunction
        {
            get
            {
                return this.func;
            }
        }
        /// <summary>
        /// Number of moves made by the last Solve, counting single-column moves and whole-phase
        /// entries and removals.
        /// </summary>
        public int CountIteration
        {
            get
            {
                return this.nIter;
            }
        }
        /// <summary>
        /// Always false for this solver.
        /// </summary>
        public bool IsUnlimitedResult
        {
            get
            {
                return false;
            }
        }
    }
}
