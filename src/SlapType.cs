namespace FPAgileTP
{
    // The slap types of StartCapture, as the plain slap codes of the ANSI/NIST standard.
    public static class SlapType
    {
        public const int RightSlap = 13;
        public const int LeftSlap = 14;
        public const int Thumbs = 15;
    }
}
