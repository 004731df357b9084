namespace Elvovik.HSC.Gibbs8dll.Tests
{
    using Xunit;

    /// <summary>
    /// Assertions shared by the solver tests.
    /// </summary>
    internal static class Check
    {
        public static void Amounts(double[] expected, double[] actual, double tolerance)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], actual[i], tolerance);
            }
        }

        /// <summary>
        /// A·x = b for the element rows listed, or for every row when none are.
        /// </summary>
        public static void Balance(double[,] a, double[] x, double[] b, params int[] rows)
        {
            if (rows.Length == 0)
            {
                rows = new int[b.Length];
                for (int i = 0; i < rows.Length; i++) rows[i] = i;
            }
            foreach (int i in rows)
            {
                double sum = 0;
                for (int j = 0; j < x.Length; j++) sum += a[i, j] * x[j];
                Assert.Equal(b[i], sum, 1e-6);
            }
        }

        /// <summary>
        /// Element totals b = A·r of starting amounts r.
        /// </summary>
        public static double[] Totals(double[,] a, double[] r)
        {
            var b = new double[a.GetLength(0)];
            for (int i = 0; i < b.Length; i++)
                for (int j = 0; j < r.Length; j++) b[i] += a[i, j] * r[j];
            return b;
        }
    }
}
