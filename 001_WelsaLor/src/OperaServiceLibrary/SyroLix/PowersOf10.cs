/*
 * Returns decimal powers of ten, used to scale decoded chip values.
 */
using System;

namespace OperaServiceLibrary.SyroLix
{
    public static class PowersOf10
    {
        public static decimal Get(int exponent)
        {
            // Exponents 0 to 3 come from the table; others go through Math.Pow.
            if (exponent >= 0 && exponent < ExponentDivisors.Length)
                return ExponentDivisors[exponent];
            else
                return (decimal)System.Math.Pow(10, exponent);
        }

        static readonly decimal[] ExponentDivisors = new decimal[]
        {
            1,
            10,
            100,
            1000,
        };
    }
}
