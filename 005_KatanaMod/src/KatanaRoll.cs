namespace KatanaMod
{
    /// <summary>
    /// One rolled upgrade value with what its stat line needs: the range it was rolled from (after
    /// the pattern-size scaling), the boost direction and the pattern-size ratio. Made by
    /// KatanaProp.Mult / Add / FixedMult / FixedAdd.
    /// </summary>
    internal struct KatanaRoll
    {
        public float value;
        public Range<float> range;
        public BoostParams boost;
        public float ratio;
    }
}
