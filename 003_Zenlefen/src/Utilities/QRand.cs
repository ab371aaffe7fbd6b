using System;
using System.Collections.Generic;

namespace Zenlefen.Utilities
{
    //a small, fast PRNG (not cryptographically secure, obviously)

    //this class is intended for situations where you want good random numbers, perhaps multiple generators in
    //mutliple threads, - but do not require the generator to be "serializable"

    //four ulongs of state plus an internal counter, which allows for jumps in the strands if necessary,
    //as well as writing of the generator to disk...
    public class QRand
    {
        public const int STATE_SIZE_ULONGS = 4;
        public const int SIZE_COUNTER_BYTES = 4;

        /// <summary>
        /// Word 0 steps as x*69069+1 mod 2^64, word 1 by xorshifts of 13, 17 and 5, and words 2 and
        /// 3 by lagged addition. A zero word 1 stays zero forever.
        /// </summary>
        ulong[] _State = new ulong[STATE_SIZE_ULONGS];

        uint _Counter;
        ulong[] _InitialState = new ulong[STATE_SIZE_ULONGS];

        public QRand()
        {
            InitViaSeed(1311768467463790320u);
        }

        public QRand(ulong seed)
        {
            InitViaSeed(seed);
        }

        private void InitViaSeed(ulong seed)
        {
            // XOR with fixed constants turns one seed into four different words.
            _State[0] = seed ^ 1229782938247303441ul;
            _State[1] = seed ^ 6510615555426900570ul;
            _State[2] = seed ^ 8509710124242248512ul;
            _State[3] = seed ^ 5691106248700442760ul;
            _State.CopyTo(_InitialState, 0);
            _Counter = 0;
        }

        /// <summary>
        /// The counter starts at 0. The array must not hold more than four values; a shorter one
        /// leaves the remaining words zero.
        /// </summary>
        public QRand(ulong[] init_state)
        {
            this.SetState(init_state, 0);
            _State.CopyTo(_InitialState, 0);
        }

        /// <summary>
        /// Restores the starting words and also resets the counter to 0.
        /// </summary>
        public void ResetToInitialState()
        {
            this.SetState(_InitialState, 0);
        }

        public ulong[] GetState()
        {
            // Returns the live array, not a copy, so changing it changes the generator. The
            // counter is not included; save Counter too and pass both to SetState.
            return _State;
        }

        public void SetState(ulong[] state, uint counter)
        {
            state.CopyTo(_State, 0);
            _Counter = counter;
        }

        public uint Counter
        {
            get
            {
                return _Counter;
            }
            set
            {
                // Forward only, and one AdvanceState per step: going from 10 to 1,000,010 costs a
                // million steps.
                if (value < _Counter)
                    throw new ArgumentException("Cannot set counter lower");

                while (value > _Counter)
                    AdvanceState();
            }
        }

        private void AdvanceState()
        {
            ulong b = _State[1], c = _State[2], d = _State[3];
            _State[0] = (_State[0] * 69069ul) + 1ul;
            b ^= (b << 13);
            b ^= (b >> 17);
            b ^= (b << 5);
            c = d + d + c;
            _State[2] = d;
            _State[3] = c;
            _State[1] = b;

            _Counter++;
        }

        /// <summary>
        /// gets the next 64 bit unsigned random integer (not 32-bit...)
        /// </summary>
        /// <returns></returns>
        public ulong NextUlong()
        {
            // Output is words 0, 1 and 3 of the current state summed mod 2^64, taken before
            // advancing.
            ulong e = _State[0] + _State[1] + _State[3];
            AdvanceState();

            return e;
        }

        /// <summary>
        /// gets the next 32 bit unsigned random integer (not 64-bit...)
        /// </summary>
        /// <returns></returns>
        public uint NextUint()
        {
            return (uint)NextUlong(); //top bits, or bottom bits, who cares, it's pseudo random
        }

        /// <summary>
        /// Gets a random floating point value between 0 and 1, both inclusive
        /// </summary>
        /// <returns></returns>
        public double NextDouble()
        {
            ulong val = NextUlong();
            // Both ends are reachable. 0 gives 0.0, and values near ulong.MaxValue round to
            // exactly 1.0 as doubles.
            return (((double)val) / ((double)ulong.MaxValue));
        }

        /// <summary>
        /// Returns a number from 0 to 1 less than the given max value (so it's like an array index number)
        /// </summary>
        /// <returns></returns>
        public uint Next(uint max_val)
        {
            double val = NextDouble();
            // Maps the 1.0 case to the top index so the result stays below max_val. max_val must
            // be at least 1.
            if (val == 1.0f)
                return max_val - 1;

            return (uint)(val * max_val);
        }

        /// <summary>
        /// Fills the given array fully with random data - for filling weird sized
        /// arrays, the ending data is ignored (not unlike normal System.Random.NextBytes)
        /// </summary>
        /// <param name="array_to_fill"></param>
        public void NextBytes(byte[] array_to_fill)
        {
            ulong temp;

            // Bytes are written most significant first. The loop stops while 1 to 8 bytes remain,
            // and the tail writes them. Length 20 takes two full values plus the top 4 bytes of a
            // third; length 0 writes nothing.
            int max = array_to_fill.Length - sizeof(ulong);
            int i = 0;

            for (; i < max; i += 8)
            {
                temp = NextUlong();
                array_to_fill[i] = (byte)(temp >> 56);
                array_to_fill[i + 1] = (byte)(temp >> 48);
                array_to_fill[i + 2] = (byte)(temp >> 40);
                array_to_fill[i + 3] = (byte)(temp >> 32);
                array_to_fill[i + 4] = (byte)(temp >> 24);
                array_to_fill[i + 5] = (byte)(temp >> 16);
                array_to_fill[i + 6] = (byte)(temp >> 8);
                array_to_fill[i + 7] = (byte)temp;
            }

            //now fill in whatever is left in the array (maybe zero or all of the last iteration)
            //NOTE that this will write data as much as possible into the array, and may not be evenly distributed...
            max += sizeof(ulong);
            if (i != max)
            {
                temp = this.NextUlong();
                array_to_fill[i++] = (byte)(temp >> 56);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 48);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 40);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 32);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 24);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 16);
                if (i == max) return;

                array_to_fill[i++] = (byte)(temp >> 8);
                if (i == max) return;

                array_to_fill[i] = (byte)temp;
            }
        }
    }
}
