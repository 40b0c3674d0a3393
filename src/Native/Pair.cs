/*
 * Pair of int positions named Start and End, eight bytes in total.
 */
namespace Native
{
    internal struct Pair{public int Start;public int End;}
}
