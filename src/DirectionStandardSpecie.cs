namespace Elvovik.HSC.Gibbs8dll
{
    using System;
    using System.Linq;

    /// <summary>
    /// Specie direction.
    /// </summary>
    internal class DirectionStandardSpecie : DirectionStandardBase
    {
        /// <summary>
        /// Specie index.
        /// </summary>
        protected int indexSpecie;

        /// <summary>
        /// Best specie index.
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
        /// Changes of specie muls on moles.
        /// </summary>
        protected double[] curChangeDecomposition;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="solver">Solver</param>
        public DirectionStandardSpecie(SolverStandard solver) : base(solver) { }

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
        /// Checks the need to create a specie direction.
        /// </summary>
        /// <returns>Value that tells whether the specie direction needs to be created</returns>
        public override sealed bool PreCheck()
        {
            if (solver.isBasisColumn[this.indexSpecie] >= 0)
            {
                return false;
            }

            this.InitDeltaResult();

            this.v0 = 0;
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie2 = this.arrChangesIndexes[i];
                this.v0 += solver.resultCoeff[indexSpecie2] * this.deltaResult[indexSpecie2];
            }
            this.isIncrease = (this.v0 < 0);
            // A specie already at zero cannot decrease, so that direction is dropped.
            if ((!this.isIncrease) && (solver.result[this.indexSpecie] == 0))
            {
                return false;
            }

            // v0Best is the steepest absolute slope seen so far; a candidate that is not strictly
            // steeper is rejected.
            if (this.v0Best >= Math.Abs(this.v0))
            {
                return false;
            }

            // A decreasing direction is negated so the step length t stays nonnegative.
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
        public void InitDeltaResult()
        {
            this.countChangesIndexes = 0;
            Array.Clear(this.deltaResult, 0, this.solver.nm);
            Array.Clear(this.deltaResultPhase, 0, this.solver.nfm);

            // The entering specie is placed first with a unit change; sorting below moves it to
            // its place in descending order.
            this.arrChangesIndexes[this.countChangesIndexes++] = indexSpecie;
            this.deltaResult[indexSpecie] = 1.0;

            for (int i = 0; i < this.solver.m; i++)
            {
                double changeDecompositionCoeff = this.curChangeDecomposition[i];
                if (changeDecompositionCoeff != 0)
                {
                    int indexResultColumn = this.solver.indexBasisColumn[i];
                    this.deltaResult[indexResultColumn] = changeDecompositionCoeff;
                    this.arrChangesIndexes[this.countChangesIndexes++] = indexResultColumn;
                }
            }

            // Descending order of changed indexes is relied on by the basis choice in
            // ReplaceBasis, where ties keep the first maximum.
            Array.Sort(this.arrChangesIndexes, 0, this.countChangesIndexes);
            Array.Reverse(this.arrChangesIndexes, 0, this.countChangesIndexes);     // <- Difference from simplex method.

            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie = this.arrChangesIndexes[i];
                this.deltaResultPhase[this.solver.indexPhase[indexSpecie]] += this.deltaResult[indexSpecie];
            }
        }
        
        /// <summary>
        /// Calculates the T range.
        /// </summary>
        /// <returns>Value that tells whether the bounds were calculated. False if method unable to get new point</returns>
        public override bool CalculateRangeT()
        {
            this.minT = 0;

            CalculateMaxT();
            // A zero upper bound still allows the basis swap at maxT, so the range is accepted.
            if (this.maxT == 0)
            {
                return true;
            }

            // Dependent variables in any case is not limited to zero  
            if (this.indexSpecie >= this.solver.n)
            {
                this.minT = 0;
            }
            else
            {
                this.minT = CalculateMinTChangesBasis();
            }
            // A lower bound above the reachable maximum leaves no usable step.
            if (this.minT > this.maxT)
            {
                return false;
            }
            if (this.minT == 0)
            {
                return true;
            }

            // The direction is kept only if the objective still falls at minT.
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

            // A zero amount would divide by zero; the largest value makes it leave first.
            if ((this.solver.result[indexSpecie] == 0))
            {
                return double.MaxValue;
            }

            return Math.Abs(this.deltaResultPhase[indexPhase] / this.solver.resultPhase[indexPhase] - this.deltaResult[indexSpecie] / this.solver.result[indexSpecie]);
        }

        /// <summary>
        /// Replaces the basis.
        /// </summary>
        /// <param name="isFullMove">True if species was replaced with the basis</param>
        protected override void ReplaceBasis(bool isFullMove)
        {
            // A full step means the specie that hit zero at maxT leaves the basis in exchange for
            // the entering specie.
            if (isFullMove)
            {
                // Standard situation: dependent/independent variables being forced to increase.
                if (this.indexMoveOut != this.indexSpecie)
                {
                    this.solver.ReplaceBasis(this.indexMoveOut, this.indexSpecie);
                    Log.AddLogDetails(sb => sb.Append(string.Format(@"replace basis [F] {0}	{1}", this.indexMoveOut, this.indexSpecie)));
                }
                return;
            }

            // Standard simplex replacement for the remaining cases.
            this.indexMoveOut = -1;
            // The entering specie's own coefficient is the bar; the basis stays unchanged unless
            // some basis specie beats it.
            double coeffMax = this.CalculateSpeedChangeCoeff(this.indexSpecie);
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexCol = this.arrChangesIndexes[i];
                if (this.solver.isBasisColumn[indexCol] != -1)
                {
                    double curCoeff = this.CalculateSpeedChangeCoeff(indexCol);
                    // Strict comparison keeps the first maximum in descending index order on ties.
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
        /// Saves the parameters of the specie direction as the best.
        /// </summary>
        public override void SaveBest()
        {
            base.SaveBest();
            this.indexSpecieBest = this.indexSpecie;
            this.isIncreaseBest = this.isIncrease;
        }
        
        /// <summary>
        /// Loads the best parameters of the specie direction.
        /// </summary>
        public override void LoadBest()
        {
            base.LoadBest();
            this.SetSpecie(this.indexSpecieBest);
            this.isIncrease = this.isIncreaseBest;
        }
    }
}
