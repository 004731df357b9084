using System;
using Elvovik.HSC.Gibbs8dll;

// Equilibrium of gaseous H2, O2 and H2O from 4 mol H and 3 mol O.
string[] species = { "H2", "O2", "H2O" };
double[,] a = { { 2, 0, 2 }, { 0, 2, 1 } }; // rows H, O
double[] b = { 4, 3 };
double[] c = { 0, 0, 5 };                   // -G/RT
int[] f = { 3 };                            // one ideal gas phase
bool[] isInvariantPhase = { false };

var solver = new SolverStandard(a, b, c, f, isInvariantPhase);
if (!solver.Solve())
{
    Console.WriteLine("No equilibrium meets the element totals.");
    return;
}
for (int i = 0; i < species.Length; i++)
{
    Console.WriteLine($"{species[i],-4}{solver.Result[i]:F5}");
}
