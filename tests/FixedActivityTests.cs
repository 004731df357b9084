/*
 * Tests SolverFixedActivity and CheckerFASpecie on a Cu–O–N system with an O2/N2 gas phase and
 * separate Cu and CuO phases. The Solve helper passes one activity per species; these tests use
 * zero for species whose activity is not held. The solver adds or removes species to keep fixed
 * activities, and reports that amount as income. The result therefore balances only after the
 * income is subtracted. The checker tests cover how species are classified relative to the fixed
 * ones, and how activities are extended to species that depend on them.
 */
namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using System;
    using Xunit;

    public class FixedActivityTests
    {
        // O2, N2 (gas) | Cu | CuO; elements Cu, O, N.
        private static readonly double[,] A = { { 0, 0, 1, 1 }, { 2, 0, 0, 1 }, { 0, 2, 0, 0 } };
        /// <summary>
        /// The element totals are Cu 1, O 0.4 and N 1.6. The gas phase takes the first two species
        /// (F = 2, 1, 1).
        /// </summary>
        private static readonly double[] B = { 1, 0.4, 1.6 };
        private static readonly double[] C = { 0, 0, 0, 5 };
        private static readonly int[] F = { 2, 1, 1 };
        private static readonly string[] Formulas = { "O2", "N2", "Cu", "CuO" };

        private static SolverFixedActivity Solve(params double[] activity)
        {
            var solver = new SolverFixedActivity(A, B, C, F, new bool[3], activity);
            Assert.True(solver.Solve());
            return solver;
        }

        /// <summary>
        /// A·x = b + A·income: the income is what was added to hold the fixed activities.
        /// </summary>
        private static void AssertBalanceWithIncome(SolverFixedActivity solver)
        {
            var x = new double[4];
            // Subtracting the income leaves the amounts that the original totals B must account
            // for.
            for (int j = 0; j < 4; j++) x[j] = solver.Result[j] - solver.IncomeSpecieInSystem[j];
            Check.Balance(A, x, B);
        }

        [Fact]
        public void HoldsOxygenAtItsActivityAndReportsTheIncome()
        {
            var solver = Solve(0.21, 0, 0, 0);

            Check.Amounts(new[] { 0.212658, 0.8, 0, 1 }, solver.Result, 1e-5);
            // The oxygen row confirms the income: 2·(0.212658 − 0.512658) + 1·1 = 0.4.
            Assert.Equal(0.512658, solver.IncomeSpecieInSystem[0], 1e-5);
            // The O2 mole fraction in the gas equals the fixed activity: 0.212658 / 1.012658 ≈
            // 0.21.
            Assert.Equal(0.21, solver.Result[0] / (solver.Result[0] + solver.Result[1]), 1e-6);
            Assert.True(solver.IsSpecieFixedActivity(0));
            Assert.False(solver.IsSpecieFixedActivity(1));
            Assert.False(solver.IsUnlimitedResult);
            AssertBalanceWithIncome(solver);
        }

        [Fact]
        public void ExhaustedPhaseAndPureFixedSpecie()
        {
            // Air fills the gas: the gas is exhausted and the income stays finite.
            var air = Solve(0.21, 0.79, 0, 0);
            // The activities 0.21 and 0.79 together fix the whole gas phase. The test expects
            // IsUnlimitedResult and the literal value 1e100 in Result[0].
            Assert.True(air.IsUnlimitedResult);
            Assert.Equal(1e100, air.Result[0]);
            // Adding 2·0.3 = 0.6 O to the given 0.4 gives the 1 O that one CuO needs. The −0.8 N2
            // removes all 1.6 N.
            Check.Amounts(new[] { 0.3, -0.8, 0, 0 }, air.IncomeSpecieInSystem, 1e-6);

            // Cu alone in its phase at activity 0.5 sets the O2 fraction of CuO/Cu/O2.
            var copper = Solve(0, 0, 0.5, 0);
            Assert.False(copper.IsUnlimitedResult);
            // Using the relation stated below with a_CuO = 1 and a_Cu = 0.5 gives x_O2 = (1 /
            // (0.5·e^5))² = 4·e^−10 ≈ 1.816e-4.
            Assert.Equal(1.816e-4, copper.Result[0] / (copper.Result[0] + copper.Result[1]), 1e-6);
            AssertBalanceWithIncome(copper);
        }

        [Fact]
        public void CheckerClassifiesSpeciesAndExtendsActivities()
        {
            // Only O2 is fixed here. N2, Cu and CuO are each classified relative to it.
            var states = new CheckerFASpecie(A, F, new double[] { 0.21, 0, 0, 0 }).GetStateFixedActivitySpecie();
            Assert.Equal(TypeOfStateFixedActivitySpecie.FixedActivityAlready, states[0].type);
            Assert.Equal(TypeOfStateFixedActivitySpecie.LastUndeterminedSpecieInPhase, states[1].type);
            Assert.Equal(TypeOfStateFixedActivitySpecie.LastUndeterminedSpecieInPhase, states[2].type);
            Assert.Equal(TypeOfStateFixedActivitySpecie.IsLinearlyDependent, states[3].type);
            // CuO is classified as depending on Cu and O2, listed in that order.
            Assert.Equal("[Cu, O2]", states[3].ListToString(Formulas));

            // With O2 and Cu fixed, CuO = Cu + O2/2 gets activity 1 * sqrt(0.21) * e^5.
            var checker = new CheckerFASpecie(A, F, new double[] { 0.21, 0, 1, 0 });
            // The argument gives CuO a value of −5 and zero for the other species. The result
            // below is ≈ 0.45826·148.413 ≈ 68.01.
            double[] activity = checker.GetSpecieActivityExtend(new double[] { 0, 0, 0, -5 });
            Assert.Equal(Math.Sqrt(0.21) * Math.Exp(5), activity[3], 1e-9);

            // Fixing CuO as well as both of the species it depends on makes the constructor throw.
            // Assert.Throws requires the exact type Exception here.
            Assert.Throws<Exception>(() => new CheckerFASpecie(A, F, new double[] { 0.21, 0, 1, 1 }));
        }

        [Fact]
        public void CheckerMarksSpeciesDependentOnTheLastUndeterminedOne()
        {
            // O2, N2 (gas) | NO2(l), N2O(l), Ar(l); elements O, N, Ar; O2 fixed.
            double[,] a = { { 2, 0, 2, 1, 0 }, { 0, 2, 1, 2, 0 }, { 0, 0, 0, 0, 1 } };
            string[] formulas = { "O2", "N2", "NO2(l)", "N2O(l)", "Ar(l)" };
            // The phases are the gas (O2, N2) and a three-species liquid.
            var states = new CheckerFASpecie(a, new[] { 2, 3 }, new double[] { 0.2, 0, 0, 0, 0 })
                .GetStateFixedActivitySpecie();

            Assert.Equal(TypeOfStateFixedActivitySpecie.LastUndeterminedSpecieInPhase, states[1].type);
            // NO2(l) and N2O(l) both depend on O2 and N2; for example, NO2 = O2 + ½N2 by the
            // columns of A.
            for (int i = 2; i <= 3; i++)
            {
                Assert.Equal(TypeOfStateFixedActivitySpecie.IsLinearlyDependent, states[i].type);
                Assert.Equal("[O2, N2]", states[i].ListToString(formulas));
            }
            // The two dependent liquids leave Ar(l) as the last undetermined species in its phase.
            Assert.Equal(TypeOfStateFixedActivitySpecie.LastUndeterminedSpecieInPhase, states[4].type);
        }
    }
}
