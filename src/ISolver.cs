namespace Elvovik.HSC.Gibbs8dll
{
    /// <summary>
    /// Contract a free-energy minimizing solver meets; call Solve first, since the other members
    /// report on that run, and read Result only when Solve returns true.
    /// </summary>
    public interface ISolver
    {
        /// <returns>Признак нахождения решения</returns>
        bool Solve();

        /// <summary>
        ///     Решение задачи
        /// </summary> 
        double[] Result { get; }

        /// <summary>
        ///     Количество
        /// </summary>
        double[] IncomeSpecieInSystem { get; }

        /// <summary>
        ///     Целевая функция
        /// </summary>
        double ObjectiveFunction { get; }

        /// <summary>
        ///     Число итераций
        /// </summary>
        int CountIteration { get; }

        /// <summary>
        /// Признак неограниченности решения
        /// </summary>
        bool IsUnlimitedResult { get; }
    }
}
