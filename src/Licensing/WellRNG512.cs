/*
 * Generates a sequence of 32-bit values from a 16-word state using shifts and XORs, with the mask
 * and multiplier given to the constructor shaping the seeded state.
 */
namespace Janus.Licensing
{
    public class WellRNG512{

        private uint  _mask;
        private uint _multiplier;
        private uint[] _state = new uint[16];
        private uint _index = 0;

        public WellRNG512(uint mask, uint multiplier)
        {
            this._mask = mask;
            this._multiplier = multiplier;
            // The state is seeded with 0 at construction; calling init reseeds it and also resets
            // the index.
            this.init( 0 );
        }

        public uint rand() {
            uint   z0, z1, z2, z3;

            // The other positions are read relative to the current index and wrap within the 16
            // words.
            z0 = this._state[this._index];
            z2 = this._state[(this._index + 13) & 0x0f]; // WELL_M1 13
            z1 = z0 ^ z2 ^ (z0 << 16) ^ (z2 << 15);

            z2 = this._state[(this._index + 9) & 0x0f]; // WELL_P2 9
            z2 ^= z2 >> 11;

            this._state[this._index] = z1 ^ z2;
            z0 = this._state[this._index];
            z3 = z0 ^ ((z0 << 5) & 0xDA442D20); // WELL_TM1 5

            // Adding 15 and masking with 0x0f steps the index back by one modulo 16, so 0 becomes
            // 15 and 5 becomes 4.
            this._index = (this._index + 15) & 0x0f;

            z0 = this._state[this._index];
            this._state[this._index] = z0 ^ z1 ^ z3 ^ (z0 << 2) ^ (z1 << 18) ^ (z2 << 28);

            return this._state[this._index];
        }


        public void init ( uint seed )
        {
            this._index = 0;
            for (int i = 0; i < 16; i++)
                this._state[i] = (uint)(seed + i * this._multiplier) ^ this._mask >> i;
        }
    }

}
