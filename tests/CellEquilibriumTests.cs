/*
 * Tests the two cell-equilibrium solvers. Shared data describe one aqueous phase of six species,
 * and each constructor takes four more arrays with one entry per phase: invariant flags, metal
 * flags, a double for each phase, and an integer for each phase. AssertSolution runs Solve and
 * checks the element balance, the amounts of the paired ions and the salt. Later cases also cover
 * an alloy beside a metal phase with D = 10, an electrode the totals cannot satisfy, and a mixture
 * phase that must not keep small negative amounts.
 */
namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using Xunit;

    public class CellEquilibriumTests
    {
        // Aqueous H2O, H+, OH-, Na+, Cl-, NaCl(aq); elements H, O, Na, Cl, charge.
        private static readonly double[,] A =
        {
            { 2, 1, 1, 0, 0, 0 }, { 1, 0, 1, 0, 0, 0 }, { 0, 0, 0, 1, 0, 1 }, { 0, 0, 0, 0, 1, 1 }, { 0, 1, -1, 1, -1, 0 },
        };
        /// <summary>
        /// The fifth row is charge, so its total of zero requires the cations and anions in the
        /// fourth row of A to cancel.
        /// </summary>
        private static readonly double[] B = { 111, 55.5, 0.1, 0.1, 0 };
        private static readonly double[] C = { 95.66, 0, 63.4, 10, 5, 16 };
        private static readonly int[] F = { 6 };

        private static void AssertSolution(ISolver solver, double ion, double salt, double precision)
        {
            Assert.True(solver.Solve());
            double[] x = solver.Result;
            Check.Balance(A, x, B);
            // Checking x[1] = x[2] here and x[3] = x[4] below is enough to satisfy the charge row
            // (0, 1, −1, 1, −1, 0).
            Assert.Equal(x[1], x[2], 1e-12);
            Assert.Equal(ion, x[1], 1e-9);
            // The salt tolerance is passed in because the two solver variants agree on this amount
            // only to about 1e-5.
            Assert.Equal(salt, x[3], precision);
            Assert.Equal(x[3], x[4], 1e-9);
        }

        [Fact]
        public void SaltSolution()
        {
            // Here the solver gets one phase that is neither invariant nor metal, with a phase
            // double of 0 and a phase integer of 0. Elsewhere the integer is −1.
            var solver = new SolverCellEquilibrium(A, B, C, F, new[] { false }, new[] { false }, new double[] { 0 }, new[] { 0 });
            AssertSolution(solver, 5.455e-6, 0.09951, 1e-5);
        }

        [Fact]
        public void SaltSolutionWithTheSimplerWaterModel()
        {
            var solver = new SolverCellEquilibrium2(A, B, C, F, new[] { false }, new[] { false }, new double[] { 0 }, new[] { 0 });
            AssertSolution(solver, 5.4745e-6, 0.099515, 1e-6);
            // The sodium row closes exactly with this value: 0.099515 + 0.000485 = 0.1 = B[2].
            Assert.Equal(4.850e-4, solver.Result[5], 1e-7);
        }

        [Fact]
        public void MetalBesideAnAlloyThatCanEmpty()
        {
            // Zn(al), Cu(al) | Zn, e- (D = 10); elements Zn, Cu, charge.
            double[,] a = { { 1, 0, 1, 0 }, { 0, 1, 0, 0 }, { 0, 0, 0, -1 } };
            // The charge row holds only −x3, so a total of 0.001 forces the electron amount to
            // −0.001.
            double[] b = { 1, 0.5, 0.001 }, c = { 1, 0, 0, 0 };
            int[] f = { 2, 2 };
            // Only the second phase is flagged as a metal, and only that phase has a D value (10).
            bool[] invariant = { false, false }, metal = { false, true };
            double[] d = { 0, 10 };
            int[] water = { -1, -1 };
            var solvers = new ISolver[]
            {
                new SolverCellEquilibrium(a, b, c, f, invariant, metal, d, water),
                new SolverCellEquilibrium2(a, b, c, f, invariant, metal, d, water),
            };
            foreach (var solver in solvers)
            {
                Assert.True(solver.Solve());
                // The Zn row is 0.997333 + 0.0026666 ≈ 1, and the Cu row is 0.5. Both solvers must
                // give the same amounts.
                Check.Amounts(new[] { 0.997333, 0.5, 0.0026666, -0.001 }, solver.Result, 1e-6);
                Check.Balance(a, solver.Result, b);
            }
        }

        [Fact]
        public void ElectrodeLeftWithoutItsMetalIsNotReportedAsSolved()
        {
            // A, e- | B, e- (D = 10); elements A, B, charge. No A is given, so the electron that
            // the closed form gives B would break the charge balance.
            double[,] a = { { 1, 0, 0, 0 }, { 0, 0, 1, 0 }, { 0, -1, 0, -1 } };
            double[] b = { 0, 1, 0 }, c = { 1, 3, 0, 1 };
            int[] f = { 2, 2 };
            bool[] invariant = { false, false }, metal = { true, true };
            double[] d = { 10, 10 };
            int[] water = { -1, -1 };
            // With no A given, both variants must return false rather than a result that breaks
            // the charge balance.
            Assert.False(new SolverCellEquilibrium(a, b, c, f, invariant, metal, d, water).Solve());
            Assert.False(new SolverCellEquilibrium2(a, b, c, f, invariant, metal, d, water).Solve());
        }

        [Fact]
        public void MixturePhaseEmptiedByAStepStaysAtZero()
        {
            // Plain phases {0}, {1}, {2, 3}, {4}; the step that empties {2, 3} must not leave
            // rounding negatives behind.
            double[,] a = { { 2, 2, 1, 1, 1 }, { 0, -1, 1, 0, 0 } };
            // The totals come from starting amounts. Row 0 is 2·1.9 + 0.81 = 4.61 and row 1 is
            // −1.9 + 0.81 = −1.09.
            double[] b = Check.Totals(a, new[] { 0, 1.9, 0.81, 0, 0 }), c = { 7.51, 3.34, 3.79, 5.63, 1.22 };
            int[] f = { 1, 1, 2, 1 };
            // Every phase is plain: not invariant, not metal, with a D of 0 and a phase integer of
            // −1.
            bool[] invariant = new bool[4], metal = new bool[4];
            double[] d = new double[4];
            int[] water = { -1, -1, -1, -1 };
            var solvers = new ISolver[]
            {
                new SolverCellEquilibrium(a, b, c, f, invariant, metal, d, water),
                new SolverCellEquilibrium2(a, b, c, f, invariant, metal, d, water),
            };
            foreach (var solver in solvers)
            {
                Assert.True(solver.Solve());
                // Species 0 and 4 must end at zero within 1e-5. The row-0 balance checks out as
                // 2·1.09014 + 0.00014 + 2.42958 ≈ 4.61.
                Check.Amounts(new[] { 0, 1.09014, 0.000140206, 2.42958, 0 }, solver.Result, 1e-5);
                Assert.Equal(17.3216, solver.ObjectiveFunction, 1e-4);
            }
        }
    }
}
