/*
 * Walks the progression current, current + step, current + 2*step and so on up to upperBound,
 * skipping terms divisible by table primes. BuildSieve marks one window of at most 0x8000 terms
 * through MarkMultiples. NextCandidate hands out unmarked terms, moving current past the window
 * and rebuilding when the window runs out, and returns null once current passes upperBound.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
  internal class PrimeSieve
  {

    private const int SmallPrimeCount = 3511;

    private const int LargestSmallPrime = 32719;

    private const int MaxSieveSize = 0x8000;

    private BigNumber current;

    private BigNumber upperBound;

    private BigNumber step;

    private int position;

    private int[] smallPrimes;

    private bool[] composite;

    public PrimeSieve(BigNumber start, BigNumber end, BigNumber stepSize)
    {
      smallPrimes = new int[SmallPrimeCount];
      current = start;
      upperBound = end;
      step = stepSize;
      position = 0;
      BuildSmallPrimes();
      BuildSieve();
    }

    private void BuildSmallPrimes()
    {
      int divisorLimit = 1;
      int count = 0, index = 0;
      // Index 0 holds 1, and odd primes follow in order. Trial division uses indices 1 to
      // divisorLimit - 1, and divisorLimit is capped at SmallPrimeCount / 64 = 54, so each
      // candidate gets at most 53 divisors.
      smallPrimes[count++] = 1;
      for (int candidate = 3; candidate <= LargestSmallPrime; candidate += 2)
      {
        index = 1;
        for (; index < divisorLimit; index++)
        {
          if (candidate % smallPrimes[index] == 0)
          {
            break;
          }
        }

        if (index == divisorLimit)
        {
          smallPrimes[count] = candidate;
          divisorLimit = (SmallPrimeCount / 64) < count ? (SmallPrimeCount / 64) : count;
          count++;
        }
      }
    }

    public BigNumber NextCandidate()
    {
      for (; position < composite.Length; position++)
      {
        if (!composite[position])
        {
          break;
        }
      }

      if (position == composite.Length)
      {
        current = current.Add(step.Multiply(BigNumber.ValueOf(composite.Length)));
        if (current.CompareTo(upperBound) > 0)
        {
          return null;
        }
        else
        {
          position = 0;
          BuildSieve();
          return NextCandidate();
        }
      }
      else
      {
        position++;
        // position has already moved past the returned entry, so the term's index is position - 1.
        // For example, current 101, step 2 and index 3 give 107.
        return current.Add(step.Multiply(BigNumber.ValueOf(position - 1)));
      }
    }

    private void BuildSieve()
    {
      if (step.Equals(BigNumber.Zero))
      {
        throw new CryptographicException("m_Step should not be ZERO.");
      }

      BigNumber span = upperBound.Subtract(current).Divide(step).Add(BigNumber.One);
      // The window holds (upperBound - current) / step + 1 terms, capped at 0x8000. For example,
      // 101 to 199 with step 2 gives 50 terms.
      int size = span.CompareTo(BigNumber.ValueOf(MaxSieveSize)) < 0 ? span.IntValue() : MaxSieveSize;
      size = size < MaxSieveSize ? size : MaxSieveSize;
      composite = new bool[size];
      for (int index = 0; index < SmallPrimeCount; index++)
      {
        BigNumber inverse = step.ModInverse(BigNumber.ValueOf(smallPrimes[index]));
        MarkMultiples(composite, smallPrimes[index], current, step, inverse.IntValue());
      }
    }

    private void MarkMultiples(bool[] sieve, int prime, BigNumber start, BigNumber stepSize, int stepInverse)
    {
      if (stepInverse > 0)
      {
        BigNumber remainder = start.Mod(BigNumber.ValueOf(prime));
        // offset is the first index k where start + k*step is divisible by prime, computed as
        // (prime - start mod prime) * step^-1 mod prime. For start 101, step 2 and prime 3: (3 -
        // 2) * 2 mod 3 = 2, and 105 is divisible by 3. If that term equals the prime itself,
        // marking starts one prime further on.
        int offset = ((prime - remainder.IntValue()) * stepInverse) % prime;
        if (((start.BitLength() + 31) / 32) <= 1 && start.Add(stepSize.Multiply(BigNumber.ValueOf(offset))).IntValue() == prime)
        {
          offset += prime;
        }

        while (offset < composite.Length)
        {
          sieve[offset] = true;
          offset += prime;
        }
      }
    }

  }

}
