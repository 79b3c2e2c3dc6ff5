using System;
using System.Security.Cryptography;

namespace LorraRex.Core.Support
{
    /// <summary>
    /// Provides access to a random number generator with that is more secure for cryptographical use than the InBuilt .Net 'Random()' generator
    /// </summary>
    public class CryptoRandom
    {
        // base class used to generate random numbers.
        private RandomNumberGenerator randomNumberGenerator;

        /// <summary>
        /// Constructor: creates a CryptoRandom object.
        /// </summary>
        public CryptoRandom()
        {
            // cryptographically secure pseudorandom number generator.
            randomNumberGenerator = RandomNumberGenerator.Create();
        }

        /// <summary>
        /// Returns a nonnegative random number.
        /// </summary>
        /// <returns>nonnegative random number.</returns>
        public int Next()
        {
            // The sign bit is masked, so results run from 0 to int.MaxValue.
            byte[] bytes = new byte[4];
            NextBytes(bytes);
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        /// <summary>
        /// Returns a nonnegative random number less than maxValue
        /// </summary>
        /// <param name="maxValue">The exclusive upper bound of the size of the nonnegative random number returned.
        /// maxValue must be greater than or equal to zero.</param>
        /// <returns>nonnegative random number.</returns>
        public int Next(int maxValue)
        {
            return Next(0, maxValue);
        }

        /// <summary>
        /// Returns a random number within a specified range.
        /// </summary>
        /// <param name="minValue">The inclusive lower bound of the random number returned.</param>
        /// <param name="maxValue">The exclusive upper bound of the random number returned.  maxValue must be greater than or equal to minValue.</param>
        /// <returns>nonnegative random number.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Occurs when minValue is greater than maxValue</exception>
        public int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (minValue == maxValue)
            {
                return minValue;
            }
            // The range is taken in 64 bits, so one wider than int.MaxValue doesn't overflow, and
            // so is the random number, which leaves the modulo's bias toward lower values below
            // 2^-31.
            byte[] bytes = new byte[8];
            NextBytes(bytes);
            return (int)(minValue + (BitConverter.ToInt64(bytes, 0) & long.MaxValue) % ((long)maxValue - minValue));
        }

        /// <summary>
        /// Returns a random array of bytes. The array is filled with cryptographically strong random values.
        /// </summary>
        /// <param name="buffer">Byte array that receives the random values.</param>
        /// <exception cref="System.ArgumentNullException">Occurs when buffer is null</exception>
        public void NextBytes(byte[] buffer)
        {
            // The lock serializes access to the one shared generator.
            lock (randomNumberGenerator)
            {
                // Gets random values of size is equal to size of buffer.
                randomNumberGenerator.GetBytes(buffer);
            }
        }

        /// <summary>
        /// Returns a random number between 0.0 and 1.0.
        /// </summary>
        /// <returns>double</returns>
        public double NextDouble()
        {
            byte[] buffer = new byte[sizeof(ulong)];
            NextBytes(buffer);
            // Keep the low 52 bits of a random 64 bit integer ...
            ulong divisor = (ulong)Math.Pow(2, 52) - 1;
            // ... and scale them to a double in [0, 1).
            return (double)(BitConverter.ToUInt64(buffer, 0) & divisor) / (double)(divisor + 1);
        }
    }
}
