/*
 * Supplies the step-length machinery shared by the standard specie and phase directions: a ratio
 * test for the largest feasible step, a lower bound on a worthwhile step, the v(t) function along
 * deltaResult, and the move itself. Subclass CalculateRangeT calls CalculateMaxT and then
 * CalculateMinTChangesBasis, and DirectionBase.CalculateBestT bisects between them with
 * CalculateVByT and CalculateVByTPositiveX. MakeStep then applies MakeMove before the solver's
 * UpdateData refreshes its totals. All methods read deltaResult, deltaResultPhase and the
 * arrChangesIndexes list that the subclass's PreCheck fills.
 */
namespace Elvovik.HSC.Gibbs8dll
{
    using System;
    using System.Linq;

    /// <summary>
    /// Base component of the standard direction.
    /// </summary>
    internal abstract class DirectionStandardBase : DirectionBase
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="solver">Solver</param>
        public DirectionStandardBase(SolverBase solver) : base(solver) { }

        /// <summary>
        /// Calculates MaxT.
        /// </summary>
        protected sealed override void CalculateMaxT()
        {
            // These defaults mean no bound: indexMoveOut -1 and maxT double.MaxValue remain when
            // no changed species decreases.
            this.indexMoveOut = -1;
            this.maxT = double.MaxValue;
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int index = this.arrChangesIndexes[i];
                if (this.deltaResult[index] < 0)
                {
                    // A decreasing species that is already at zero blocks any step, so the search
                    // stops at once with maxT 0 and that species chosen to leave.
                    if (this.solver.result[index] == 0)
                    {
                        this.maxT = 0;
                        this.indexMoveOut = index;
                        return;
                    }
                    else
                    {
                        // This is the step at which the species reaches zero; for example, result
                        // 2 with delta -4 gives 0.5. On ties the strict comparison keeps the first
                        // species met in the descending index order.
                        double curT = -this.solver.result[index] / this.deltaResult[index];
                        if (this.maxT > curT)
                        {
                            this.maxT = curT;
                            this.indexMoveOut = index;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the MinTChangesBasis (see documentation formula 7.2 and 7.3)
        /// </summary>
        /// <returns>Min of Ti</returns>
        protected sealed override double CalculateMinTChangesBasis()
        {
            // The result stays double.MaxValue when no phase total and no basis column changes.
            double minT = double.MaxValue;
            for (int i = 0; i < this.solver.nf; i++)
            {
                if (this.deltaResultPhase[i] != 0)
                {
                    // This is the step at which a phase total moves by the fraction
                    // minimalChangeBasis of itself; for example, 0.01 of 5 with delta 2 gives
                    // 0.025. An empty phase with a nonzero delta forces the result to 0.
                    minT = Math.Min(minT, Math.Abs(this.solver.minimalChangeBasis * this.solver.resultPhase[i] / this.deltaResultPhase[i]));
                }
            }

            for (int j = 0; j < this.solver.m; j++)
            {
                int index = this.solver.indexBasisColumn[j];
                if (this.deltaResult[index] != 0)
                {
                    minT = Math.Min(minT, Math.Abs(this.solver.minimalChangeBasis * this.solver.result[index] / this.deltaResult[index]));
                }
            }
            return minT;
        }
        
        /// <summary>
        /// Calculates the v(t) if x more than zero.
        /// </summary>
        /// <param name="t">T value</param>
        /// <param name="deltaA">The value of the "A"</param>
        /// <param name="countChangesIndexes2">Number element of arrChangesIndexes2 array</param>
        /// <param name="arrChangesIndexes2">Array changed indexes</param>
        /// <returns>V(t)</returns>
        protected sealed override double CalculateVByTPositiveX(double t, double deltaA, int countChangesIndexes2, int[] arrChangesIndexes2)
        {
            // This starts from deltaA, which CalculateBestT fills with delta times cc summed over
            // every changed species, so only the log terms of the listed species are added here.
            double delta = deltaA;
            for (int i = 0; i < countChangesIndexes2; i++)
            {
                int indexSpecie = arrChangesIndexes2[i];
                int indexPhase = this.solver.indexPhase[indexSpecie];

                // n and ni are not clamped at zero here, so the result matches CalculateVByT only
                // where both stay positive at t.
                double n = this.solver.result[indexSpecie] + this.deltaResult[indexSpecie] * t;
                double ni = this.solver.resultPhase[indexPhase] + this.deltaResultPhase[indexPhase] * t;

                delta += Math.Log(n / ni) * this.deltaResult[indexSpecie];
            }
            return delta;
        }

        /// <summary>
        /// Calculates the v(t) function.
        /// </summary>
        /// <param name="t">T value</param>
        /// <returns>V(t)</returns>
        protected override double CalculateVByT(double t)
        {
            double delta = 0;
            for (int i = 0; i < countChangesIndexes; i++)
            {
                int indexSpecie = this.arrChangesIndexes[i];
                int indexPhase = this.solver.indexPhase[indexSpecie];

                // Clamping keeps the logarithm defined when t lies past the point where a species
                // or its phase would go negative.
                double n = Math.Max(this.solver.result[indexSpecie] + this.deltaResult[indexSpecie] * t, 0);
                double ni = Math.Max(this.solver.resultPhase[indexPhase] + this.deltaResultPhase[indexPhase] * t, 0);

                double cc = this.solver.cc[indexSpecie];
                
                // Only big phases that hold material add the log of the mole fraction. A species
                // at zero uses ZERO_VALUE in place of its amount, so the term stays finite.
                if (this.solver.isBigPhase[indexPhase] && (ni > 0))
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
                // v(t) is the sum of delta times this adjusted cc over the changed species. A
                // negative value is what CalculateRangeT and CalculateBestT treat as room to move
                // further.
                delta += cc * this.deltaResult[indexSpecie];
            }
            return delta;
        }
        
        /// <summary>
        /// Makes step from results.
        /// </summary>
        /// <param name="bestT">Value T</param>
        protected sealed override void MakeMove(double bestT)
        {
            Log.AddLogDetails(sb => sb.Append(@"make move ").Append(this));
            for (int i = 0; i < this.countChangesIndexes; i++)
            {
                int index = this.arrChangesIndexes[i];
                double curVal = this.solver.result[index] + this.deltaResult[index] * bestT;
                // Amounts below ZERO_VALUE, including small negatives left by rounding at maxT,
                // are snapped to zero. Phase totals are not updated here; MakeStep refreshes them
                // through UpdateData afterwards.
                if (curVal < SolverBase.ZERO_VALUE)
                {
                    curVal = 0;
                }
                this.solver.result[index] = curVal;
            }
        }
    }
}
