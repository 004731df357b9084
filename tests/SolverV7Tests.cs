/*
 * Tests SolverV7 on a Cu–O–N system in which Cu and CuO form one invariant phase, and on the
 * shared water mixture. The solver is built from element totals, and separately reloaded through
 * LoadDataNew from starting amounts. Both paths must reach the same amounts.
 */
namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using Xunit;

    public class SolverV7Tests
    {
        // O2, N2 (gas) | Cu, CuO (one invariant phase); elements Cu, O, N.
        private static readonly double[,] A = { { 0, 0, 1, 1 }, { 2, 0, 0, 1 }, { 0, 2, 0, 0 } };
        private static readonly double[] B = { 1, 0.4, 1.6 };
        private static readonly double[] C = { 0, 0, 0, 5 };
        private static readonly int[] F = { 2, 2 };
        private static readonly bool[] Invariant = { false, true };
        /// <summary>
        /// These amounts balance B: Cu is 0.600073 + 0.399927 = 1, and O is 2·3.63216e-5 + 0.399927
        /// ≈ 0.4.
        /// </summary>
        private static readonly double[] X = { 3.63216e-5, 0.8, 0.600073, 0.399927 };

        [Fact]
        public void SolvesFromElementTotals()
        {
            var solver = new SolverV7(A, B, C, F, Invariant);
            Assert.True(solver.Solve());
            Check.Amounts(X, solver.Result, 1e-6);
            Check.Balance(A, solver.Result, B);

            var water = new SolverV7(SolverStandardTests.WaterA, SolverStandardTests.WaterB,
                SolverStandardTests.WaterC, new[] { 3 }, new[] { false });
            Assert.True(water.Solve());
            Check.Amounts(SolverStandardTests.WaterX, water.Result, 1e-5);
            Assert.Equal(11.2807, water.ObjectiveFunction, 1e-4);
        }

        [Fact]
        public void SolvesFromStartingAmounts()
        {
            double[,] a = A;
            double[] r = { 0.2, 0.8, 1, 0 }, c = C;
            int[] f = F;
            bool[] invariant = Invariant;
            // The solver starts with the water data, and LoadDataNew then replaces all of it. The
            // starting amounts r give Cu 1, O 2·0.2 = 0.4 and N 2·0.8 = 1.6, which equal B, so X
            // is expected again.
            var solver = new SolverV7(SolverStandardTests.WaterA, SolverStandardTests.WaterB,
                SolverStandardTests.WaterC, new[] { 3 }, new[] { false });
            solver.LoadDataNew(ref a, ref r, ref c, ref f, ref invariant);

            Assert.True(solver.Solve());
            Check.Amounts(X, solver.Result, 1e-6);
        }
    }
}
