namespace Elvovik.HSC.Gibbs8dll
{
    /// <summary>
    ///     Тип, определяющий состояние вида по фиксации активности.
    /// </summary>
    public enum TypeOfStateFixedActivitySpecie
    {
        /// <summary>
        ///     Фиксированный вид
        /// </summary>
        FixedActivityAlready, 

        /// <summary>
        ///     Данный вид можно зафиксировать!
        /// </summary>
        CanFixedActivity, 

        /// <summary>
        ///     Вид попал в вырожденную систему.
        /// </summary>
        InSimplePhase,

        /// <summary>
        /// Explicit value 3 equals its position, so IsLinearlyDependent continues at 4; reordering
        /// members changes these numeric values.
        /// </summary>
        LastUndeterminedSpecieInPhase=3,

        IsLinearlyDependent

     }
}
