// Stand-in for the USB foot switch's driver class, which is not here: AgileTP only creates it and closes it.
namespace FPAgileTP
{
    public class DelcomHID
    {
        public void Close() { }
    }
}
