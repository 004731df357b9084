/*
 * Sorts the species of a multiphase system by whether their activity can be fixed, given a
 * material-balance matrix, the phase sizes and the activities already fixed. The constructor
 * copies the activities, maps each specie to its phase and sets up a decomposition table over the
 * extended matrix [a | I], whose starting basis is the m identity columns. It then runs Check,
 * which pivots every fixed-activity specie into that basis and tags the other species through
 * indexFSet. GetStateFixedActivitySpecie turns those tags into StateFixedActivitySpecie objects,
 * and GetSpecieActivityExtend uses the final basis to derive the activities of dependent species.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Elvovik.HSC.Gibbs8dll
{
    // состояния FA-специй
    public class StateFixedActivitySpecie
    {
        /// <summary>
        /// Which TypeOfStateFixedActivitySpecie case the specie falls into.
        /// </summary>
        public TypeOfStateFixedActivitySpecie type;
        /// <summary>
        /// Specie indices; GetStateFixedActivitySpecie fills it only for linearly dependent
        /// species, with the basis columns their decomposition uses, and leaves it empty for every
        /// other case.
        /// </summary>
        public List<int> list;

        public StateFixedActivitySpecie(TypeOfStateFixedActivitySpecie type)
            : this(type, new List<int>())
        {
        }

        /// <summary>
        /// Stores the given list itself, so later changes made through either reference are seen by
        /// both.
        /// </summary>
        public StateFixedActivitySpecie(TypeOfStateFixedActivitySpecie type, List<int> list)
        {
            this.type = type;
            this.list = list;
        }

        /// <summary>
        /// Renders the list as bracketed formulas, mapping each index through formulas; a comma
        /// goes before each entry whose index differs from the first entry's, so [3, 5] yields "["
        /// + formulas[3] + ", " + formulas[5] + "]" and an empty list yields "[]".
        /// </summary>
        public string ListToString(string[] formulas)
        {
            StringBuilder res = new StringBuilder();
            res.Append("[");
            foreach (int index in list)
            {
                if (res.Length > 0 && index != list[0])
                {
                    res.Append(", ");
                }
                res.Append(formulas[index]);
            }
            res.Append("]");

            return res.ToString();
        }
    }

    public class CheckerFASpecie
    {
        const double EPS_DECOMPOSITION = 1e-5; // точность вычисления линейной зависимости FA-спецей через спецеи мольной шкалы

        // матрица равновесного состава
        int n; // n - число специй
        int m; // m - число матер. балансов
        int nf; // nf - число фаз
        int nm; // nm = n + m
        double[,] a; // коэфф. материального баланса

        // разбиения
        int[] sizePhase; // кол-во компонентов в каждой фазе
        int[] indexPhase; // определяет к какой фазе принадлежит компонент index (kf(v) в описании алгоритма)

        // решение разложения
        internal int[] indexBasisColumn; // базисные столбцы исключительно для этого класса
        /// <summary>
        /// Row j holds the negated coordinates of column j of [a | I] in the current basis, one
        /// entry per basis position; a basis column's own row is minus the unit vector of its
        /// position.
        /// </summary>
        internal double[][] changesDecomposition; // решение разложения

        // FA режим
        double[] specieActivity; // длина n - активность спецеи
        /// <summary>
        /// Tags built by Check; an entry left at 0 means the specie can still be fixed.
        /// </summary>
        int[] indexFSet; // длина n - индекс множества F_Set 
        /// <summary>
        /// Per phase, how many species still carry tag 0; Check watches for a count of 1 to find
        /// the last undetermined specie.
        /// </summary>
        int[] leftNonFixedSpeciesInPhase;

        /// <summary>
        /// a has one row per material balance and one column per specie; specieActivity needs at
        /// least n entries, and a positive value marks a specie with fixed activity. Throws from
        /// Check when the fixed species are linearly dependent.
        /// </summary>
        public CheckerFASpecie(double[,] a, int[] sizePhase, double[] specieActivity)
        {
            this.n = a.GetLength(1);
            this.m = a.GetLength(0);
            nm = n + m;
            this.a = a;

            this.nf = sizePhase.Length;
            this.sizePhase = sizePhase;
            indexPhase = new int[n];
            // Species are laid out phase by phase in index order: sizes {2, 3} put species 0-1 in
            // phase 0 and 2-4 in phase 1. A total above n throws IndexOutOfRangeException.
            int curIndex = 0;
            for (int i = 0; i < nf; i++)
            {
                int size = sizePhase[i];
                for (int j = 0; j < size; j++)
                {
                    indexPhase[curIndex + j] = i;
                }
                curIndex += size;
            }

            this.specieActivity = new double[n];
            // A private copy; GetSpecieActivityExtend later writes derived activities into it, not
            // into the caller's array.
            Array.Copy(specieActivity, this.specieActivity, n);

            indexBasisColumn = new int[m];
            changesDecomposition = new double[nm][]; // матрица разложения исключительно для этого класса
            for (int i = 0; i < nm; i++)
            {
                changesDecomposition[i] = new double[m];
            }

            // In the starting identity basis, specie column j has coordinates a[:, j], so its row
            // stores their negatives.
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < m; i++)
                {
                    changesDecomposition[j][i] = -a[i, j];
                }
            }
            // Identity column i sits at basis position i, and its row is minus the unit vector,
            // the same form ReplaceBasis gives every basis column.
            for (int i = 0; i < m; i++)
            {
                indexBasisColumn[i] = n + i;
                changesDecomposition[n + i][i] = -1.0;
            }

            // Check is private and called only here, so the tags reflect the activities passed to
            // this constructor.
            Check();

        }

        /// <summary>
        /// indexFSet codes: 0 can be fixed, 1 fixed already, 2 linearly dependent on the basis, 3
        /// the last undetermined specie of its phase, 4 dependent once such a specie is in the basis.
        /// </summary>
        void Check()
        {
            // Counts start from the full phase sizes and drop by one each time a specie gets a
            // tag.
            indexFSet = new int[n];
            leftNonFixedSpeciesInPhase = new int[nf];
            int i;
            for (i = 0; i < nf; i++)
            {
                leftNonFixedSpeciesInPhase[i] = sizePhase[i];
            }

            // Fixed species enter the basis first, in index order; one that finds no identity
            // column with a nonzero coefficient left depends on fixed species already entered, and
            // the constructor fails with an exception naming its index.
            for (i = 0; i < n; i++)
            {
                if (specieActivity[i] > 0)
                {
                    indexFSet[i] = 1;
                    leftNonFixedSpeciesInPhase[indexPhase[i]]--;
                    if (!AddToBasis(i))
                    {
                        throw new Exception(i + "-th FA-specie is Linearly Dependent");
                    }
                }
            }
            bool addLin = false;
            // With all fixed species in, tag 2 goes to every untagged specie expressible through
            // them alone.
            AddLinearlyDependent(2);
            // Repeats because each tag-3 entry can, through the tag-4 pass, drop another phase's
            // count to 1 and expose a new last undetermined specie; the loop ends after a pass
            // that adds nothing.
            do
            {
                addLin = false;
                for (int j = 0; j < n; j++)
                {
                    if (indexFSet[j] == 0)
                    {
                        int indexPhaseJ = indexPhase[j];
                        // Only a phase with exactly one tag-0 specie left qualifies; a phase whose
                        // count has reached 0 gets nothing.
                        if (leftNonFixedSpeciesInPhase[indexPhaseJ] == 1)
                        {
                            addLin = true;
                            indexFSet[j] = 3;
                            leftNonFixedSpeciesInPhase[indexPhase[j]]--;
                            // A specie still at code 0 is independent of the basis, so it always
                            // enters.
                            AddToBasis(j);
                            // Species that the new basis specie makes dependent get code 4.
                            AddLinearlyDependent(4);
                        }
                    }
                }
            }
            while (addLin);
        }

        //Заменить базис; newColumn - исключим из базиса; changesIndexBasisColumn - в какое место
        void ReplaceBasis(int changesIndexBasisColumn, int newColumn)
        {
            // 1. сматериализовать колонку прайса
            double[] curLine = changesDecomposition[newColumn];// kl - specie or phase
            // Pivot: the entering column's coordinate at the leaving position r, nonzero because
            // AddToBasis picks r that way. Example with m = 1, a = [[2]]: row 0 is [-2], row 1 is
            // [-1]; entering column 0 at r = 0 gives elem = -2, row 0 scales to [1], row 1 becomes
            // 0 and then -(-1)/(-2) = -0.5, and row 0 resets to [-1], matching identity column =
            // 0.5 times column 0.
            double elem = curLine[changesIndexBasisColumn]; // - то, на что надо делить

            for (int j = 0; j < m; j++)
            {
                curLine[j] /= elem; // делим на сам элемент
            }

            // 2. материализовать остальные строки
            for (int k = 0; k < nm; k++)
            {
                // Rows whose entry at r is within EPS_DECOMPOSITION of zero are left unchanged, so
                // that coordinate is treated as zero.
                if ((k != newColumn) && (Math.Abs(changesDecomposition[k][changesIndexBasisColumn]) > EPS_DECOMPOSITION))
                {
                    double mul = changesDecomposition[k][changesIndexBasisColumn];
                    for (int j = 0; j < m; j++)
                    {
                        changesDecomposition[k][j] -= mul * curLine[j];
                    }
                    // After elimination the entry at r is exactly zero; this sets it to the row's
                    // coordinate on the entering column, -mul/elem in the stored negated form.
                    changesDecomposition[k][changesIndexBasisColumn] -= mul / elem;
                }
            }

            // 3.
            for (int j = 0; j < m; j++)
            {
                // The entering column is now a basis column, so its row takes the
                // -1-at-own-position form.
                curLine[j] = 0.0;
            }
            curLine[changesIndexBasisColumn] = -1.0;

            // последний этап
            indexBasisColumn[changesIndexBasisColumn] = newColumn;
            // Snapping near-zero entries to exactly 0 lets GetIndependentLine and
            // GetStateFixedActivitySpecie test coefficients with != 0.
            for (int i = 0; i < nm; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    if (Math.Abs(changesDecomposition[i][j]) < EPS_DECOMPOSITION)
                    {
                        changesDecomposition[i][j] = 0.0;
                    }
                }
            }

        }


        // Определить, можно ли какую-нибудь строку выгнать из базиса.
        int GetIndependentLine(int column)
        {
            // Finds the first basis position still held by an identity column (index n or above)
            // where column has a nonzero coordinate; that is where column can enter. -1 means
            // column is spanned by the species already in the basis.
            for (int i = 0; i < m; i++)
            {
                if ((indexBasisColumn[i] >= n) && (changesDecomposition[column][i] != 0))
                {
                    return i;
                }
            }
            return -1; // поскольку все-таки сюда можно зайти.
        }

        // Добавить линейно независимую специю в базис.
        bool AddToBasis(int column)
        {
            // On false the basis is left unchanged.
            int res = GetIndependentLine(column);
            if (res == -1)
            {
                return false; // Значит он линейно зависим.
            }
            ReplaceBasis(res, column);
            return true;
        }

        /// <summary>
        /// Gives newIndexF to every untagged specie that GetIndependentLine reports as spanned by
        /// the basis species, and lowers its phase's count.
        /// </summary>
        void AddLinearlyDependent(int newIndexF)
        {
            for (int i = 0; i < n; i++)
            {
                if (indexFSet[i] == 0)
                {
                    if (GetIndependentLine(i) == -1)
                    {
                        indexFSet[i] = newIndexF;
                        leftNonFixedSpeciesInPhase[indexPhase[i]]--;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each specie's tag to a new state object; for tags 2 and 4 the list holds the basis
        /// columns on which the specie has nonzero coordinates.
        /// </summary>
        public StateFixedActivitySpecie[] GetStateFixedActivitySpecie()
        {
            StateFixedActivitySpecie[] stateSpecie = new StateFixedActivitySpecie[n];
            for (int i = 0; i < n; i++)
            {
                if (indexFSet[i] == 0)
                {
                    stateSpecie[i] = new StateFixedActivitySpecie(TypeOfStateFixedActivitySpecie.CanFixedActivity);
                    continue;
                }
                if (indexFSet[i] == 1)
                {
                    stateSpecie[i] = new StateFixedActivitySpecie(TypeOfStateFixedActivitySpecie.FixedActivityAlready);
                    continue;
                }
                if ((indexFSet[i] == 2) || (indexFSet[i] == 4))
                {
                    List<int> list = new List<int>();
                    for (int k = 0; k < m; k++)
                    {
                        if (changesDecomposition[i][k] != 0)
                        {
                            list.Add(indexBasisColumn[k]);
                        }
                    }
                    stateSpecie[i] = new
                        StateFixedActivitySpecie(TypeOfStateFixedActivitySpecie.
                                                     IsLinearlyDependent, list);
                    continue;
                }
                if (indexFSet[i] == 3)
                {
                    stateSpecie[i] =
                        new
                            StateFixedActivitySpecie(
                            TypeOfStateFixedActivitySpecie.LastUndeterminedSpecieInPhase);
                }
            }
            return stateSpecie;
        }

        /// <summary>
        /// chem needs at least n entries. Each basis position held by a fixed specie gets chem +
        /// ln(activity); identity columns and tag-3 species, whose activity is not positive,
        /// contribute 0. A tag-2 specie i then gets ln(activity_i) + chem_i = sum of its
        /// coordinates times those values; e.g. a single coordinate 2 on a specie with chem 1 and
        /// activity e gives ln(activity_i) = 2*(1 + 1) - chem_i. Only tag-2 species are filled in,
        /// and the internal array itself is returned.
        /// </summary>
        public double[] GetSpecieActivityExtend(double[] chem)
        {
            double[] basis = new double[m];
            for (int i = 0; i < m; i++)
            {
                int indexBasisElem = indexBasisColumn[i];
                if ((indexBasisElem < n) && (specieActivity[indexBasisElem] > 0))
                {
                    basis[i] = (chem[indexBasisElem] + Math.Log(specieActivity[indexBasisElem]));
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (indexFSet[i] == 2)
                {
                    double tmp = 0;
                    for (int j = 0; j < m; j++)
                    {
                        if (changesDecomposition[i][j] != 0)
                        {
                            tmp += changesDecomposition[i][j] * basis[j];
                        }
                    }
                    // The row stores negated coordinates, hence -tmp.
                    specieActivity[i] = Math.Exp(-tmp - chem[i]);
                }
            }
            return specieActivity;
        }

    }
}
