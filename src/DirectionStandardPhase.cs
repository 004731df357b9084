/*
 * Builds and applies a direction that moves all species of one phase together, each species
 * carried with its decomposition over the basis columns. PreCheck picks the case. For an empty
 * phase it weights species by z values and goes on only when their sum exceeds 1. For a populated
 * phase it scales each species by its current amount and turns the direction toward decreasing
 * when v0 is not negative. CalculateRangeT then bounds the step, CalculateVByT gives a shrinking
 * phase fixed resultCoeff terms, and ReplaceBasis brings in at most one phase species after an
 * increasing move. SetPhase must run before PreCheck.
 */
namespace Elvovik.HSC.Gibbs8dll
{
    using System;
    using System.Linq;

    /// <summary>
    /// Phase direction.
    /// </summary>
    internal class DirectionStandardPhase : DirectionStandardBase
    {
        /// <summary>
        /// Phase index.
        /// </summary>
        protected int indexPhase;

        /// <summary>
        /// Empty phase ot not.
        /// </summary>
        protected bool isEmptyPhase;

        /// <summary>
        /// Value that tells whether the direction is with "increasing" or "decreasing".
        /// </summary>
        protected bool isIncrease;

        /// <summary>
        /// Phase size.
        /// </summary>
        protected int size;

        /// <summary>
        /// Index of the first phase species.
        /// </summary>        
        protected int firstSpecie;

        /// <summary>
        /// Values:  e^(Gi/(R*T)), Gi - Gibbs of specie.
        /// </summary>        
        protected double[] z;

        /// <summary>
        /// Sum of z[]
        /// </summary>        
        protected double zSum;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="solver">Solver</param>
        public DirectionStandardPhase(SolverBase solver) : base(solver)
        {
            // z is indexed by position within the phase, so only the first size entries are used.
            this.z = new double[solver.nm];
        }
        
        /// <summary>
        /// Sets the phase index.
        /// </summary>
        /// <param name="indexPhase">Phase index</param>
        public void SetPhase(int indexPhase)
        {
            // The phase's species are taken as the contiguous block from firstSpecie to
            // firstSpecie+size-1.
            this.indexPhase = indexPhase;
            this.firstSpecie = solver.firstSpecieInPhase[indexPhase];            
            this.size = solver.sizePhase[indexPhase];
        }

        /// <summary>
        /// Checks the need to create a phase direction.
        /// </summary>
        /// <returns>Value that tells whether the phase direction needs to be created</returns>
        public override bool PreCheck()
        {
            // Only one specie phase. 
            if (this.size == 1)
            {
                return false;
            }

            // All specie are nonbasis
            for (int i = 0; i < this.size; i++)
            {
                // A single basis species in the phase is enough to block the phase direction.
                if (this.solver.isBasisColumn[this.firstSpecie + i] >= 0)
                {
                    return false;
                }
            }

            // A phase total of exactly 0 selects the empty-phase case; any other total takes the
            // scaling case below.
            if (this.solver.resultPhase[this.indexPhase] == 0)
            {// Empty phase
                this.zSum = 0;
                for (int i = 0; i < this.size; i++)
                {
                    int indexSpecie = this.firstSpecie + i;
                    double delta = 0;
                    // delta sums resultCoeff of each basis column times the species' decomposition
                    // coefficient. Both loops add the same kind of term, columns at or past n
                    // first and then those below n, which only changes the summation order.
                    for (int j = 0; j < this.solver.m; j++)
                    {
                        // Non-basis specie only
                        if ((this.solver.indexBasisColumn[j] >= this.solver.n) && (this.solver.changesDecomposition[indexSpecie][j] != 0))
                        {
                            delta += this.solver.resultCoeff[this.solver.indexBasisColumn[j]] * this.solver.changesDecomposition[indexSpecie][j];
                        }
                    }
                    for (int j = 0; j < this.solver.m; j++)
                    {
                        // Basis specie only
                        if ((this.solver.indexBasisColumn[j] < this.solver.n) && (this.solver.changesDecomposition[indexSpecie][j] != 0))
                        {
                            delta += this.solver.resultCoeff[this.solver.indexBasisColumn[j]] * this.solver.changesDecomposition[indexSpecie][j];
                        }
                    }
                    // z is exp of minus that sum minus cc; for example, delta 0.5 and cc 1 give
                    // exp(-1.5), about 0.22.
                    this.z[i] = Math.Exp(-delta - solver.cc[indexSpecie]);
                    this.zSum += this.z[i];
                }
                // Phases is possibly unstable => direction definitely necessary
                // see formula 6.10
                if (this.zSum <= 1)
                {
                    // When zSum is at most 1, the empty phase gets no direction.
                    return false;
                }
                // isEmptyPhase must be set before InitDeltaResult, because InitDeltaResult
                // branches on it to choose z weights instead of current amounts.
                this.isEmptyPhase = true;
                this.isIncrease   = true;
                this.InitDeltaResult();
            }
            else
            {
                this.isEmptyPhase = false;
                this.InitDeltaResult();
                // v0 is the rate of change along the scaling direction, measured with resultCoeff.
                // A negative value keeps growth of the phase as the direction.
                this.v0 = 0;
                for (int i = 0; i < this.countChangesIndexes; i++)
                {
                    int indexSpecie = this.arrChangesIndexes[i];
                    this.v0 += solver.resultCoeff[indexSpecie] * this.deltaResult[indexSpecie];
                }
                this.isIncrease = (this.v0 < 0);
                // Change the character direction
                if (!this.isIncrease)
                {
                    // Every entry is negated, so the phase shrinks in proportion to its amounts.
                    // For example, amounts 1 and 3 give deltas -1 and -3, both reach zero at t 1,
                    // and maxT is therefore at most 1.
                    for (int i = 0; i < this.solver.nm; i++)
                    {
                        this.deltaResult[i] = -deltaResult[i];
                    }

                    for (int i = 0; i < this.solver.nfm; i++)
                    {
                        this.deltaResultPhase[i] = -this.deltaResultPhase[i];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Initializes the deltaResult.
        /// </summary>
        protected void InitDeltaResult()
        {
            Array.Clear(this.deltaResult, 0, this.solver.nm);
            if (this.isEmptyPhase)
            {
                for (int i = 0; i < this.size; i++)
                {
                    int indexSpecie = this.firstSpecie + i;
                    for (int j = 0; j < this.solver.m; j++)
                    {
                        if (this.solver.changesDecomposition[indexSpecie][j] != 0)
                        {
                            // Each species adds its weight times its decomposition to the basis
                            // columns and its weight to itself, so the direction is a weighted sum
                            // of single-species moves.
                            this.deltaResult[this.solver.indexBasisColumn[j]] += this.z[i] * this.solver.changesDecomposition[indexSpecie][j];
                        }
                    }
                    this.deltaResult[indexSpecie] += this.z[i];
                }
            }
            else
            {
                for (int i = 0; i < this.size; i++)
                {
                    int indexSpecie = this.firstSpecie + i;
                    for (int j = 0; j < this.solver.m; j++)
                    {
                        if (this.solver.changesDecomposition[indexSpecie][j] != 0)
                        {
                            this.deltaResult[this.solver.indexBasisColumn[j]] += this.solver.result[indexSpecie] * this.solver.changesDecomposition[indexSpecie][j];
                        }
                    }
                    // The weights are the current amounts, so t 1 doubles every species of the
                    // phase.
                    this.deltaResult[indexSpecie] += this.solver.result[indexSpecie];
                }
            }

            // This builds the descending index list and the per-phase totals that the range and
            // step code read.
            this.InitChangesIndexesDeltaResultPhase();
        }
        
        /// <summary>
        /// Calculates the T range.
        /// </summary>
        /// <returns>Value that tells whether the bounds were calculated. False if method unable to get new point</returns>
        public override bool CalculateRangeT()
        {
            this.minT = 0;

            CalculateMaxT();
            // Unlike the specie direction, a zero maxT rejects the phase direction, since no step
            // could be taken.
            if (this.maxT == 0)
            {
                return false;
            }

            // If maxT is still double.MaxValue here, nothing decreases, and only
            // CalculateMinTChangesBasis limits the step.
            this.minT = CalculateMinTChangesBasis();
            if (this.minT > this.maxT)
            {
                return false;
            }
            if (this.minT == 0)
            {
                return true;
            }

            // The direction is accepted only when v is still negative at minT, the smallest
            // worthwhile step.
            return CalculateVByT(this.minT) < 0;          
        }

        /// <summary>
        /// Calculates the v(t) function.
        /// </summary>
        /// <param name="t">T value</param>
        /// <returns>V(t)</returns>
        protected sealed override double CalculateVByT(double t)
        {
            double v = 0;
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexSpecie = this.arrChangesIndexes[i];
                int specieIndexPhase = this.solver.indexPhase[indexSpecie];
                // In a decreasing direction, species of this phase add resultCoeff times delta, a
                // term that does not depend on t, instead of the log form used for all other
                // species.
                if (!this.isIncrease && (specieIndexPhase == this.indexPhase))
                {
                    // No constants due to zero phase 
                    double n = this.solver.resultCoeff[indexSpecie];
                    v += n * this.deltaResult[indexSpecie];
                }
                else
                {
                    double n = Math.Max(this.solver.result[indexSpecie] + this.deltaResult[indexSpecie] * t, 0);
                    // These are clamped at zero, as in the base class, because t may run past the
                    // point where amounts vanish.
                    double ni = Math.Max(this.solver.resultPhase[specieIndexPhase] + this.deltaResultPhase[specieIndexPhase] * t, 0);
                    double cc = this.solver.cc[indexSpecie];
                    if (this.solver.isBigPhase[specieIndexPhase] && (ni > 0))
                    {
                        if (n == 0)
                        {
                            cc += Math.Log(SolverBase.ZERO_VALUE / ni);
                        }
                        else
                        {
                            cc += Math.Log(n / ni);
                        }
                    }
                    v += cc * this.deltaResult[indexSpecie];
                }
            }
            return v;
        }

        /// <summary>
        /// Calculates the "speedChange" coefficient of specie.
        /// </summary>
        /// <param name="indexSpecie">Index specie</param>
        /// <returns>"Speed change" coefficient</returns>
        protected double CalculateSpeedChangeCoeff(int indexSpecie)
        {
            int indexPhase = this.solver.indexPhase[indexSpecie];

            // A zero amount returns double.MaxValue. As a candidate to leave, such a species wins
            // every comparison; as the entering species, it lets no basis species beat it.
            if ((this.solver.result[indexSpecie] == 0))
            {
                return double.MaxValue;
            }

            // This is the gap between the relative rates of change of the phase total and of the
            // species. For example, phase 4 with delta 2 and species 1 with delta 1 give |0.5 - 1|
            // = 0.5.
            return Math.Abs(this.deltaResultPhase[indexPhase] / this.solver.resultPhase[indexPhase] - this.deltaResult[indexSpecie] / this.solver.result[indexSpecie]);
        }

        /// <summary>
        /// Replaces the basis .
        /// </summary>
        /// <param name="isFullMove">True if species was replaced with the basis</param>
        protected override void ReplaceBasis(bool isFullMove)
        {
            // Without restrictions.
            if (!this.isIncrease)
            {
                // Decreasing moves change no basis, and isFullMove is ignored in both cases.
                return;
            }
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int indexMoveIn;
                int index = this.arrChangesIndexes[i];
                // The scan runs through changed species in descending index order, looking for one
                // outside the basis to enter.
                if (this.solver.isBasisColumn[index] == -1)
                {
                    indexMoveIn = index;
                    double coeffMax = CalculateSpeedChangeCoeff(index);
                    this.indexMoveOut = -1;
                    for (int k = 0; k < this.countChangesIndexes; k++)
                    {
                        int index2 = this.arrChangesIndexes[k];
                        if (this.solver.isBasisColumn[index2] != -1)
                        {
                            // isBasisColumn gives the basis row of a basis species. Only rows
                            // where the entering species has a nonzero decomposition coefficient
                            // qualify, so the exchange pivots on a nonzero entry.
                            int ind2 = this.solver.isBasisColumn[index2];
                            if (this.solver.changesDecomposition[indexMoveIn][ind2] != 0)
                            {
                                double curCoeff = CalculateSpeedChangeCoeff(index2);
                                // A basis species must exceed the entering species' own
                                // coefficient to leave; the strict comparison keeps the first of
                                // equal ones.
                                if (coeffMax < curCoeff)
                                {
                                    coeffMax = curCoeff;
                                    this.indexMoveOut = index2;
                                }
                            }
                        }
                    }

                    if (this.indexMoveOut >= 0)
                    {
                        this.solver.ReplaceBasis(this.indexMoveOut, indexMoveIn);
                        Log.AddLogDetails(sb => sb.Append(string.Format("replace basis [P] {0}	{1}", this.indexMoveOut, indexMoveIn)));
                        // At most one exchange happens per step. If no basis species qualifies,
                        // the next non-basis candidate is tried.
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Converts the object to the string representation.
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // For example, phase 3 in an increasing direction prints "phase+ 3".
            return string.Format("phase{0} {1}", this.isIncrease ? "+" : "-", this.indexPhase);
        }
    }
}
