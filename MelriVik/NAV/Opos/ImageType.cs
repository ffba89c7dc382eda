/*
 * Image formats; BMP is 0, so an unset value reads as BMP.
 */
namespace MelriVik.NAV.Opos {
    public enum ImageType {
        BMP,
        JPEG,
        GIF,
    }
}
