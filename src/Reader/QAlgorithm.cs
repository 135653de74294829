/*
 * Lists static, dynamic and hybrid Q algorithm choices as values 0 to 2.
 */
namespace RFID.Reader
{
    public enum QAlgorithm
    {
        QAlgo_Static = 0,
        QAlgo_Dynamic = 1,
        QAlgo_Hybrid = 2
    }
}
