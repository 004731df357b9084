namespace Elvovik.HSC.Gibbs8dll
{
    using System;
    using System.Linq;

    /// <summary>
    /// Base component of the direction.
    /// </summary>
    internal abstract class DirectionBase
    {
        /// <summary>
        /// Solver.
        /// </summary>
        protected SolverBase solver;

        /// <summary>
        /// Has the best variable value.
        /// </summary>
        protected bool hasBest;

        /// <summary>
        /// Value function v0.
        /// </summary>
        protected double v0;

        /// <summary>
        /// Best value of the V0 function.
        /// </summary>
        protected double v0Best;

        /// <summary>
        /// Index moved from the basis.
        /// </summary>
        protected int indexMoveOut;

        /// <summary>
        /// Best index moved from the basis.
        /// </summary>
        protected int indexMoveOutBest;

        /// <summary>
        /// Lower bound of the step t range from MinT to MaxT.
        /// </summary>        
        protected double minT;

        /// <summary>
        /// Best lower bound of the step t range from MinT to MaxT.
        /// </summary>
        protected double minTBest;

        /// <summary>
        /// Upper bound of the step t range from MinT to MaxT.
        /// </summary>        
        protected double maxT;

        /// <summary>
        /// Best upper bound of the step t range from MinT to MaxT.
        /// </summary>
        protected double maxTBest;

        /// <summary>
        /// Deltas of the results.
        /// </summary>
        protected double[] deltaResult;

        /// <summary>
        /// Best deltas of the results.
        /// </summary>
        protected double[] deltaResultBest;

        /// <summary>
        /// Variations in total mass of phases.
        /// </summary>
        protected double[] deltaResultPhase;

        /// <summary>
        /// Best variations in total mass of phases.
        /// </summary>        
        protected double[] deltaResultPhaseBest;

        /// <summary>
        /// Number of elements in the arrChangesIndexes array.
        /// </summary>
        protected int countChangesIndexes;

        /// <summary>
        /// Best number of elements in the arrChangesIndexes array.
        /// </summary>
        protected int countChangesIndexesBest;

        /// <summary>
        /// Array of changes indexes.
        /// </summary>        
        protected int[] arrChangesIndexes;

        /// <summary>
        /// Best array of changes indexes.
        /// </summary>        
        protected int[] arrChangesIndexesBest;

        /// <summary>
        /// Checks the need to create the direction.
        /// </summary>
        /// <returns>Value that tells whether the direction needs to be created</returns>
        public abstract bool PreCheck();

        /// <summary>
        /// Calculates the T range.
        /// </summary>
        /// <returns>Value that tells whether the bounds were calculated. False if method unable to get new point</returns>
        public abstract bool CalculateRangeT();

        /// <summary>
        /// Calculates MaxT.
        /// </summary>
        protected abstract void CalculateMaxT();
        
        /// <summary>
        /// Calculates the MinTChangesBasis (see documentation formula 7.2 and 7.3)
        /// </summary>
        /// <returns>Min of Ti</returns>
        protected abstract double CalculateMinTChangesBasis();

        /// <summary>
        /// Calculates the v(t) function.
        /// </summary>
        /// <param name="t">T value</param>
        /// <returns>V(t)</returns>
        protected abstract double CalculateVByT(double t);
        
        /// <summary>
        /// Calculates the v(t) if x more than zero.
        /// </summary>
        /// <param name="t">T value</param>
        /// <param name="deltaA">The value of the "A"</param>
        /// <param name="countChangesIndexes2">Number element of arrChangesIndexes2 array</param>
        /// <param name="arrChangesIndexes2">Array changed indexes</param>
        /// <returns>V(t)</returns>
        protected abstract double CalculateVByTPositiveX(double t, double deltaA, int countChangesIndexes2, int[] arrChangesIndexes2);
        
        /// <summary>
        /// Makes step from results.
        /// </summary>
        /// <param name="t">Value T</param>
        protected abstract void MakeMove(double t);

        /// <summary>
        /// Replaces the basis.
        /// </summary>
        /// <param name="isFullMove">True if species was replaced with the basis</param>
        protected abstract void ReplaceBasis(bool isFullMove);

        /// <summary>
        /// Gets value that tells whether the object has all the best parameters.
        /// </summary>
        public bool HasBest 
        {
            get
            {
                return this.hasBest;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="solver">Solver</param>
        public DirectionBase(SolverBase solver)
        {
            this.solver = solver;
            this.deltaResult = new double[solver.nm];
            this.deltaResultBest = new double[solver.nm];
            // Phase arrays hold nfm entries, the range cleared and summed elsewhere.
            this.deltaResultPhase = new double[solver.nfm];
            this.deltaResultPhaseBest = new double[solver.nfm];
            this.arrChangesIndexes = new int[solver.nm];
            this.arrChangesIndexesBest = new int[solver.nm];
        }

        /// <summary>
        /// Initializes indexes and values from deltaResult.
        /// </summary>
        protected void InitChangesIndexesDeltaResultPhase()
        {
            // Indexes chages in delatResult.
            this.countChangesIndexes = 0;
            // Every nonzero entry is collected, so the list stays correct whatever order
            // deltaResult was filled in.
            for (int i = 0; i < this.solver.nm; i++)
            {
                if (this.deltaResult[i] != 0)
                {
                    this.arrChangesIndexes[this.countChangesIndexes++] = i;
                }
            }
            Array.Sort(this.arrChangesIndexes, 0, this.countChangesIndexes);
            // Descending order matches the order the specie directions use.
            Array.Reverse(this.arrChangesIndexes, 0, this.countChangesIndexes);     // <- Difference from simplex method.

            // Phase totals are rebuilt from scratch, so stale values from an earlier direction do
            // not remain.
            Array.Clear(this.deltaResultPhase, 0, this.solver.nfm);
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie = this.arrChangesIndexes[i];
                this.deltaResultPhase[this.solver.indexPhase[indexSpecie]] += this.deltaResult[indexSpecie];
            }
        }

        /// <summary>
        /// Calculates the best t.
        /// </summary>
        /// <returns>The best t</returns>
        protected double CalculateBestT()
        {
            // An empty range has only one possible step.
            if (this.minT == this.maxT)
            {
                return this.maxT;
            }

            // If the objective is still falling or flat at maxT, the whole step is taken and maxT
            // is returned.
            if (this.CalculateVByT(this.maxT) <= 0)
            {
                return this.maxT;
            }

            //Method of half; variable number of calculated points and the accuracy of the calculations
            double sum = 0;
            int count = 0;
            int[] curIndex = new int[this.solver.nm];
            // The t-free slope and the list of big phase species are found once here, so each
            // probe only recomputes the log terms.
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie = this.arrChangesIndexes[i];
                sum += this.deltaResult[indexSpecie] * this.solver.cc[indexSpecie];
                    
                if (this.solver.isBigPhase[this.solver.indexPhase[indexSpecie]])
                {
                    curIndex[count++] = indexSpecie;
                }
            }
            double left = this.minT;
            double right = this.maxT;

            bool flag = false;

            while (true)
            {
                double middle = 0;

                if (!flag)
                {
                    // Probes start close to right, 99999 parts in 100000, since the minimum tends
                    // to lie near the bound; this is tried until a probe overshoots.
                    middle = (left + 99999 * right) / SolverBase.STEP_TO_CHECK_MAX_VALUES;
                    middle = Math.Min(middle, right);
                    // When the skewed point no longer differs from an end, plain halving takes
                    // over.
                    if ((middle == left) || (middle == right))
                    {
                        flag = true;
                    }
                }
                // Final method of half
                if (flag)
                {
                    middle = (left + right) / 2;
                    // Halving stops once the midpoint rounds to an end, so the loop always ends at
                    // double precision.
                    if ((middle == left) || (middle == right))
                    {
                        break;
                    }
                }
                // The slope is falling at middle, so the minimum lies to its right.
                if (CalculateVByTPositiveX(middle, sum, count, curIndex) <= 0)
                {
                    left = middle;
                }
                else
                { 
                    right = middle;
                    flag = true;
                }
            }
            // Returning exactly maxT signals a full move to ReplaceBasis through the bestT == maxT
            // test.
            if (right == this.maxT)
            {
                return right;
            }
            return left;
        }

        /// <summary>
        /// Makes step from results.
        /// </summary>
        public void MakeStep()
        {
            // The order is fixed: the step length is chosen from the current state, amounts are
            // moved, solver data is refreshed, then the basis is swapped from the new amounts.
            this.solver.nIter++;

            double bestT = this.CalculateBestT();
            this.MakeMove(bestT);
            this.solver.UpdateData();
            // The exact equality with maxT is what marks a full move; CalculateBestT returns maxT
            // itself in that case.
            this.ReplaceBasis(bestT == this.maxT);
            Log.AddLogDetails(sb => 
            {
                for (int i = 0; i < this.solver.n; i++)
                {
                    sb.Append(this.solver.result[i]).Append("\t");
                }
            });
            Log.AddLogDetails(sb =>
            {
                for (int i = 0; i < this.solver.m; i++)
                {
                    sb.Append(this.solver.indexBasisColumn[i]).Append("\t");
                }
            });
            Log.AddLogDetails(sb =>
            {
                for (int i = 0; i < this.solver.m; i++)
                {
                    sb.Append(this.solver.result[this.solver.indexBasisColumn[i]]).Append("\t");
                }
            });
        }

        /// <summary>
        /// Swaps of values elements.
        /// </summary>
        /// <typeparam name="T">Value type</typeparam>
        /// <param name="a">First value</param>
        /// <param name="b">Second value</param>
        protected static void Swap<T>(ref T a, ref T b) 
        {
            var t = a;
            a = b;
            b = t;
        }

        /// <summary>
        /// Saves the parameters of the direction as the best.
        /// </summary>
        public virtual void SaveBest()
        {
            this.hasBest = true;
            // v0Best stores the absolute slope, the threshold PreCheck of later candidates must
            // beat.
            this.v0Best = Math.Abs(this.v0);

            // Arrays are swapped, not copied, so after saving, the working arrays hold old data
            // that the next PreCheck overwrites.
            Swap(ref this.deltaResult,         ref this.deltaResultBest);
            Swap(ref this.deltaResultPhase,    ref this.deltaResultPhaseBest);
            Swap(ref this.arrChangesIndexes,   ref this.arrChangesIndexesBest);

            this.countChangesIndexesBest = this.countChangesIndexes;
            this.indexMoveOutBest        = this.indexMoveOut;

            this.minTBest                = this.minT;
            this.maxTBest                = this.maxT;
        }

        /// <summary>
        /// Loads the best parameters of the direction.
        /// </summary>
        public virtual void LoadBest()
        {
            // Swapping back makes the best arrays the working arrays; a second LoadBest without a
            // SaveBest would swap them out again.
            Swap(ref this.deltaResult, ref this.deltaResultBest);
            Swap(ref this.deltaResultPhase, ref this.deltaResultPhaseBest);
            Swap(ref this.arrChangesIndexes, ref this.arrChangesIndexesBest);

            this.countChangesIndexes = this.countChangesIndexesBest;
            this.indexMoveOut        = this.indexMoveOutBest;

            this.minT                = this.minTBest;
            this.maxT                = this.maxTBest;
        }

        /// <summary>
        /// Clears the best parameters of the direction.
        /// </summary>
        public virtual void ClearBest()
        {
            this.hasBest = false;
            // Resets the threshold to 1e-12, so a later candidate needs a slope steeper than that
            // to be saved.
            this.v0Best  = 1e-12;
        }
    }
}
