/*
 * Three image format choices, Gif, Jpeg and Tiff, valued 0 to 2.
 */
namespace EVDANO.CLib.Network
{
    public enum imageType
    {
        Gif,
        Jpeg,
        Tiff,
    }
}
