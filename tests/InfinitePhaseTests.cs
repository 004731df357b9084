namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using Xunit;

    public class InfinitePhaseTests
    {
        // H2, O2, H2O (gas) | Ar; elements H, O, Ar.
        private static readonly double[,] WaterArgonA = { { 2, 0, 2, 0 }, { 0, 2, 1, 0 }, { 0, 0, 0, 1 } };
        private static readonly double[] WaterArgonC = { 0, 0, 5, 0 };

        private static SolverInfinitePhase SolveR(int reservoir, double[,] a, double[] r, double[] c, int[] f)
        {
            var solver = new SolverInfinitePhase();
            var invariant = new bool[f.Length];
            solver.LoadDataR(reservoir, ref a, ref r, ref c, ref f, ref invariant);
            Assert.True(solver.Solve());
            return solver;
        }

        [Fact]
        public void ReservoirFromStartingAmounts()
        {
            // O2, N2 (gas, the reservoir) | Cu | CuO; elements Cu, O, N.
            double[,] a = { { 0, 0, 1, 1 }, { 2, 0, 0, 1 }, { 0, 2, 0, 0 } };
            var copper = SolveR(0, a, new[] { 0.2, 0.8, 1, 0 }, new double[] { 0, 0, 0, 5 }, new[] { 2, 1, 1 });
            Check.Amounts(new double[] { 0.2, 0.8, 0, 1 }, copper.Result, 1e-9);

            var water = SolveR(1, WaterArgonA, new double[] { 2, 1.5, 0, 1 }, WaterArgonC, new[] { 3, 1 });
            Check.Amounts(new[] { 0.0293502, 0.514675, 1.97065, 1 }, water.Result, 1e-5);
            Assert.Equal(11.2807, water.ObjectiveFunction, 1e-4);
        }

        [Fact]
        public void ReservoirFromElementTotals()
        {
            double[,] a = WaterArgonA;
            double[] b = { 4, 3, 1 }, c = WaterArgonC, r = { 1, 1, 1, 1 };
            int[] f = { 3, 1 };
            bool[] invariant = { false, false };
            var solver = new SolverInfinitePhase();
            solver.LoadDataR(0, ref a, ref r, ref c, ref f, ref invariant);

            // Argon is the reservoir and absorbs its element.
            solver.LoadData(1, ref a, ref b, ref c, ref f, ref invariant);
            Assert.True(solver.Solve());
            Check.Amounts(new[] { 0.0293502, 0.514675, 1.97065, 0 }, solver.Result, 1e-5);

            // The gas is the reservoir and stays empty.
            solver.LoadData(0, ref a, ref b, ref c, ref f, ref invariant);
            Assert.True(solver.Solve());
            Check.Amounts(new double[] { 0, 0, 0, 1 }, solver.Result, 1e-9);
        }

        /// <summary>
        /// Solves from r and checks the amounts, the reservoir kept at r, and the balance of the
        /// element rows that no reservoir species holds.
        /// </summary>
        private static void AssertReservoirCase(int reservoir, double[,] a, double[] r, double[] c, int[] f,
            double[] expected, params int[] rowsWithoutReservoir)
        {
            var solver = SolveR(reservoir, a, r, c, f);
            Check.Amounts(expected, solver.Result, 1e-5);
            Check.Balance(a, solver.Result, Check.Totals(a, r), rowsWithoutReservoir);
            Assert.True(solver.CountIteration < 100);
        }

        [Fact]
        public void ReservoirStaysPutAndOtherSpeciesKeepTheirBalance()
        {
            // Phase-add step whose direction has two basis rows; the reservoir is species 7.
            AssertReservoirCase(3, new double[,] { { 0, 0, 0, 0, 0, 0, 0, 1 }, { 2, 2, 1, 2, 2, 1, 1, 0 } },
                new[] { 0.29, 1.48, 0, 0.59, 0, 0, 0.92, 0.06 }, new[] { 8.85, 4.84, 4.19, 8.84, 0.38, 5.2, 5.77, 1.63 },
                new[] { 2, 3, 2, 1 }, new[] { 0, 0, 0, 0, 0, 2.03738, 3.60262, 0.06 }, 1);

            // Phase add and removal beside an H2, H2O reservoir.
            AssertReservoirCase(0, new double[,] { { 2, 2, 0, 0, 0, 0, 0 }, { 0, 1, 0, 1, 2, 0, 1 }, { 0, 0, 1, 1, 1, 0, 0 }, { 0, 0, 0, 0, 0, 1, 1 } },
                new double[] { 1, 1, 2, 0, 0, 1, 0 }, new double[] { 0, 5, 0, 5.5, 12, 0, 5 },
                new[] { 2, 2, 1, 2 }, new[] { 1, 1, 0, 0, 2, 0.5, 0.5 }, 2, 3);

            // Species step whose entering column is in the reservoir.
            AssertReservoirCase(0, new double[,] { { 2, 0, 1, 1, 0, 1 }, { 0, 1, 0, 1, 0, 2 }, { 0, 0, 0, 2, 2, 1 }, { 0, 0, 0, 0, 1, 0 } },
                new[] { 0.06, 0.16, 0.1, 1.82, 1.51, 0 }, new[] { 1.91, 1.75, 0.62884, 3.77, 1.58, 4.59 },
                new[] { 3, 3 }, new[] { 0.06, 0.16, 0.1, 1.63267, 1.51, 0.374653 }, 3);

            // Phase add whose direction moves a reservoir basis species.
            AssertReservoirCase(1, new double[,] { { 2, 2, 0, 2, 2, 1, 0 }, { 1, 0, 2, 0, 2, 2, 2 }, { 0, 1, 2, 0, 0, 2, 2 } },
                new[] { 0, 0, 0.4, 1, 0.4, 0, 0 }, new[] { 2.3, 2.1, 1.8, 9.3, 3.4, 6.2, 1.5 },
                new[] { 3, 2, 2 }, new[] { 0, 0, 0, 1, 0.4, 0.18819, 0.21181 }, 2);
        }
    }
}
