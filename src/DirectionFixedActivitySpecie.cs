namespace Elvovik.HSC.Gibbs8dll
{
    using System;
    using System.Linq;

    /// <summary>
    /// Direction with some fixed activity specie.
    /// </summary>
    internal class DirectionFixedActivitySpecie : DirectionFixedActivityBase
    {
        /// <summary>
        /// The specie index.
        /// </summary>
        protected int indexSpecie;

        /// <summary>
        /// The best specie index.
        /// </summary>
        protected int indexSpecieBest;

        /// <summary>
        /// Value that tells whether the direction is with "increasing" or "decreasing".
        /// </summary>
        protected bool isIncrease;

        /// <summary>
        /// Value that tells whether the best direction is with "increasing" or "decreasing".
        /// </summary>
        protected bool isIncreaseBest;

        /// <summary>
        /// True if all changes has fixed activity specie.
        /// </summary>
        private bool onlyFASpecie;

        /// <summary>
        /// Index specie with fixed activity that is being replaced.
        /// </summary>        
        private int indexFASpecieOut;

        /// <summary>
        /// Changes of specie muls on moles.
        /// </summary>
        protected double[] curChangeDecomposition;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="solver">Solver</param>
        public DirectionFixedActivitySpecie(SolverFixedActivity solver) : base(solver) { }
        
        /// <summary>
        /// Gets the specie index.
        /// </summary>
        /// <returns>Specie index</returns>
        public int GetSpecie() 
        { 
            return indexSpecie; 
        }

        /// <summary>
        /// Sets the specie index.
        /// </summary>
        /// <param name="indexSpecie">Specie index</param>
        public void SetSpecie(int indexSpecie)
        {
            this.indexSpecie = indexSpecie;
            this.curChangeDecomposition = solver.changesDecomposition[indexSpecie];
        }

        /// <summary>
        /// Checks the need to create a fixed activity specie direction.
        /// </summary>
        /// <returns>Value that tells whether the fixed activity specie direction needs to be created</returns>
        public override bool PreCheck()
        {
            // Only a nonbasis specie can start this direction; a specie already in the basis
            // returns false before any delta is built.
            if (solver.isBasisColumn[indexSpecie] >= 0)
            {
                return false;
            }

            // InitDeltaResult must run first because the loop below reads deltaResult and
            // arrChangesIndexes as it leaves them.
            InitDeltaResult();

            // Starts as true and drops to false on the first changed specie that is not of fixed
            // activity.
            this.onlyFASpecie = true;
            this.indexFASpecieOut = -1;
            this.v0 = 0;
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie2 = this.arrChangesIndexes[i];
                if (!(this.solverFA.IsSpecieFixedActivity(indexSpecie2)))
                {
                    this.onlyFASpecie = false;
                }
                else if (this.deltaResult[indexSpecie2] < 0)
                {
                    // When several fixed activity species fall, the last one in the descending
                    // index order is kept, which is the lowest index.
                    this.indexFASpecieOut = indexSpecie2;
                }
                // v0 is the directional derivative of the objective: the sum of resultCoeff times
                // delta over every changed specie.
                this.v0 += solver.resultCoeff[indexSpecie2] * this.deltaResult[indexSpecie2];
            }

            // A negative slope means moving forward lowers the objective, so the direction
            // increases the specie; otherwise it is reversed.
            this.isIncrease = (this.v0 < 0);
            // Decreasing a specie already at zero is impossible unless its activity is fixed, so
            // such a direction is rejected.
            if ((!isIncrease) && (solver.result[indexSpecie] == 0) && (!(this.solverFA.IsSpecieFixedActivity(indexSpecie))))
            {
                return false;
            }

            // v0Best holds the steepest absolute slope found so far, 1e-12 after ClearBest, so
            // only a strictly steeper candidate survives.
            if (this.v0Best >= Math.Abs(this.v0))
            {
                return false;
            }

            // A decreasing direction is stored as its negation, so every later step length t stays
            // nonnegative.
            if (!this.isIncrease)
            {
                for (int i = 0; i < this.countChangesIndexes; i++)
                {
                    int indexSpecie2 = this.arrChangesIndexes[i];
                    this.deltaResult[indexSpecie2] = -this.deltaResult[indexSpecie2];
                }
                for (int indexPhase = 0; indexPhase < this.solver.nfm; indexPhase++)
                {
                    this.deltaResultPhase[indexPhase] = -this.deltaResultPhase[indexPhase];
                }
            }

            return true;
        }

        /// <summary>
        /// Initializes the deltaResult.
        /// </summary>
        protected void InitDeltaResult()
        {
            // Clearing only the first nm and nfm entries is enough because nothing outside those
            // ranges is read later.
            Array.Clear(this.deltaResult, 0, this.solver.nm);
            Array.Clear(this.deltaResultPhase, 0, this.solver.nfm);

            // Changes ounts from basis to increase indexSpecie.
            this.countChangesIndexes = 0;
            // Each nonzero decomposition coefficient moves the basis specie in that column by that
            // amount per unit of the entering specie.
            for (int indexBasisColumn = 0; indexBasisColumn < this.solver.m; indexBasisColumn++)
            {
                double changeDecompositionCoeff = this.curChangeDecomposition[indexBasisColumn];
                if (changeDecompositionCoeff != 0)
                {
                    int indexResultColumn = this.solver.indexBasisColumn[indexBasisColumn];
                    this.deltaResult[indexResultColumn] = changeDecompositionCoeff;
                    this.arrChangesIndexes[this.countChangesIndexes++] = indexResultColumn;
                }
            }

            // The entering specie moves by exactly one unit per unit of t.
            this.deltaResult[indexSpecie]                   = 1;
            this.arrChangesIndexes[this.countChangesIndexes++] = indexSpecie;

            // Sort then Reverse puts the changed indexes in descending order; the walks below and
            // in ReplaceBasis depend on that order.
            Array.Sort(this.arrChangesIndexes, 0, this.countChangesIndexes);
            Array.Reverse(this.arrChangesIndexes, 0, this.countChangesIndexes);     // <- Difference from simplex method.

            // Phase totals are summed only after the species list is complete, so each specie adds
            // to its phase exactly once.
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie2 = this.arrChangesIndexes[i];
                this.deltaResultPhase[this.solver.indexPhase[indexSpecie2]] += this.deltaResult[indexSpecie2];
            }
        }

        /// <summary>
        /// Calculates the T range.
        /// </summary>
        /// <returns>Value that tells whether the bounds were calculated. False if method unable to get new point</returns>
        public override bool CalculateRangeT()
        {
            // When only fixed activity species change, a step of zero is enough: an increasing
            // direction only swaps the basis, and a decreasing one is dropped.
            if (this.onlyFASpecie)
            {
                if (this.isIncrease)
                {
                    // indexFASpecieOut may still be -1 here, and ReplaceBasis then falls through
                    // to the ordinary simplex choice.
                    this.indexMoveOut = this.indexFASpecieOut;
                    this.minT = 0;
                    this.maxT = 0;
                    return true;
                }

                return false;
            }

            this.minT = 0;
            CalculateMaxT();
            // A zero upper bound means a basis specie at zero blocks the move, yet the basis swap
            // is still wanted, so this returns true.
            if (this.maxT == 0)
            {
                return true;
            }

            // minT is the smallest step that changes some phase or basis amount by the fraction
            // minimalChangeBasis.
            this.minT = CalculateMinTChangesBasis();
            if (this.minT > this.maxT)
            {
                return false;
            }
            // A zero minT comes from a zero amount somewhere, and then any step counts as a
            // change, so the range is accepted as is.
            if (this.minT == 0)
            {
                return true;
            }

            // The range is usable only if the objective is still falling at minT; v(t) of zero or
            // above there means no useful step.
            return CalculateVByT(this.minT) < 0;
        }
        
        /// <summary>
        /// Calculates the "speedChange" coefficient of specie.
        /// </summary>
        /// <param name="indexSpecie">Index specie</param>
        /// <returns>"Speed change" coefficient</returns>
        protected double CalculateSpeedChangeCoeff(int indexSpecie)
        {
            int indexPhase = this.solver.indexPhase[indexSpecie];

            // A fixed activity specie gets 0 so it never wins the largest coefficient test when an
            // outgoing column is picked.
            if (this.solverFA.IsSpecieFixedActivity(indexSpecie))
            {
                return 0;
            }

            // Amounts at or below 1e-300 count as zero and get the largest coefficient, so such a
            // specie is chosen to leave first.
            if (this.solver.result[indexSpecie] <= SolverBase.ZERO_VALUE)
            {
                return double.MaxValue;
            }

            // The coefficient is the gap between the relative change of the phase total and of the
            // specie. Example: phase 10 moving by 1 and specie 2 moving by 1 give |0.1 - 0.5| =
            // 0.4.
            return Math.Abs(this.deltaResultPhase[indexPhase] / this.solver.resultPhase[indexPhase] - this.deltaResult[indexSpecie] / this.solver.result[indexSpecie]);
        }

        /// <summary>
        /// Replaces the basis.
        /// </summary>
        /// <param name="isFullMove">True if species was replaced with the basis</param>
        protected override void ReplaceBasis(bool isFullMove)
        {
            // A full step stopped at maxT, so the blocking specie found by CalculateMaxT is the
            // one that leaves the basis.
            if (isFullMove && (this.indexMoveOut >= 0))
            {
                // Standard situation: FA specie being forced to increase.
                if (this.indexMoveOut != this.indexSpecie)
                {
                    this.solver.ReplaceBasis(this.indexMoveOut, this.indexSpecie);
                    Log.AddLogDetails(sb => sb.Append(string.Format(@"replace basis [F] {0}	{1}", this.indexMoveOut, this.indexSpecie)));
                }
                return;
            }

            // Standard simplex replacement for the remaining cases.
            this.indexMoveOut = -1;
            // The entering specie's own coefficient is the bar to beat; if no basis specie beats
            // it, the basis stays as it is.
            double coeffMax = CalculateSpeedChangeCoeff(this.indexSpecie);
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexCol = this.arrChangesIndexes[i];
                // Only species currently in the basis can leave.
                if (this.solver.isBasisColumn[indexCol] != -1)
                {
                    double curCoeff = CalculateSpeedChangeCoeff(indexCol);
                    // The strict comparison keeps the first maximum in the descending index order
                    // on ties.
                    if (coeffMax < curCoeff)
                    {
                        coeffMax = curCoeff;
                        this.indexMoveOut = indexCol;
                    }
                }
            }
            if (this.indexMoveOut != -1)
            {
                this.solver.ReplaceBasis(this.indexMoveOut, this.indexSpecie);
                Log.AddLogDetails(sb => sb.Append(string.Format(@"replace basis     {0}	{1}", this.indexMoveOut, this.indexSpecie)));
            }
        }
        
        /// <summary>
        /// Converts the object to the string representation.
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            return string.Format("specie{0} {1}", this.isIncrease ? "+" : "-", this.indexSpecie);
        }
        
        /// <summary>
        /// Saves the parameters of the fixed activity specie direction as the best.
        /// </summary>
        public override void SaveBest()
        {
            base.SaveBest();
            this.indexSpecieBest = this.indexSpecie;
            this.isIncreaseBest  = this.isIncrease;
        }
        
        /// <summary>
        /// Loads the best parameters of the fixed activity specie direction.
        /// </summary>
        public override void LoadBest()
        {
            base.LoadBest();
            this.SetSpecie(this.indexSpecieBest);
            this.isIncrease = this.isIncreaseBest;
        }
    }
}
