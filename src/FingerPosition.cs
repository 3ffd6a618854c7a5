namespace FPAgileTP
{
    // The ten fingers, as the finger position codes of the ANSI/NIST standard; each indexes dfcMapping.
    public enum FingerPosition
    {
        RightThumb = 1,
        RightIndexFinger = 2,
        RightMiddleFinger = 3,
        RightRingFinger = 4,
        RightLittleFinger = 5,
        LeftThumb = 6,
        LeftIndexFinger = 7,
        LeftMiddleFinger = 8,
        LeftRingFinger = 9,
        LeftLittleFinger = 10
    }
}
