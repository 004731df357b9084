/*
 * Tests SolverStandard on the gaseous water mixture, checking amounts, element balance and
 * objective value. It also checks that SolverStandard, SolverFixedActivity and SolverV7 all handle
 * a negative element total. The water data are internal so that SolverV7Tests can reuse them.
 */
namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using Xunit;

    public class SolverStandardTests
    {
        // Gaseous H2, O2, H2O; elements H, O.
        internal static readonly double[,] WaterA = { { 2, 0, 2 }, { 0, 2, 1 } };
        internal static readonly double[] WaterB = { 4, 3 };
        internal static readonly double[] WaterC = { 0, 0, 5 };
        /// <summary>
        /// These amounts meet both rows: H is 2·0.0293502 + 2·1.97065 ≈ 4, and O is 2·0.514675 +
        /// 1.97065 ≈ 3.
        /// </summary>
        internal static readonly double[] WaterX = { 0.0293502, 0.514675, 1.97065 };

        [Fact]
        public void MixtureEquilibriumMeetsTheElementTotals()
        {
            var solver = new SolverStandard(WaterA, WaterB, WaterC, new[] { 3 }, new[] { false });

            Assert.True(solver.Solve());
            Check.Amounts(WaterX, solver.Result, 1e-5);
            Check.Balance(WaterA, solver.Result, WaterB);
            Assert.Equal(11.2807, solver.ObjectiveFunction, 1e-4);
        }

        [Fact]
        public void NegativeElementTotalIsMetOnlyWhenFeasible()
        {
            // X, Y in one phase cannot make a total of -1 of Y.
            double[,] a = { { 1, 0 }, { 0, 1 } };
            double[] b = { 1, -1 }, c = { 0, 0 };
            int[] f = { 2 };
            bool[] invariant = { false };
            // Y appears only with coefficient +1, so the −1 total cannot be reached and every
            // solver must return false.
            Assert.False(new SolverStandard(a, b, c, f, invariant).Solve());
            Assert.False(new SolverFixedActivity(a, b, c, f, invariant, new double[2]).Solve());
            Assert.False(new SolverV7(a, b, c, f, invariant).Solve());

            // A charge-like row met by the second species.
            double[,] a2 = { { 1, 0, 1 }, { 0, -1, 1 } };
            // The expected amounts (1, 0.5, 0) meet both rows: 1 + 0 = 1 and −0.5 + 0 = −0.5.
            double[] b2 = { 1, -0.5 }, c2 = { 0, 0, 0 };
            int[] f2 = { 1, 1, 1 };
            var invariant2 = new bool[3];
            var solvers = new ISolver[]
            {
                new SolverStandard(a2, b2, c2, f2, invariant2),
                new SolverFixedActivity(a2, b2, c2, f2, invariant2, new double[3]),
                new SolverV7(a2, b2, c2, f2, invariant2),
            };
            foreach (var solver in solvers)
            {
                Assert.True(solver.Solve());
                Check.Amounts(new[] { 1, 0.5, 0 }, solver.Result, 1e-9);
            }
        }
    }
}
