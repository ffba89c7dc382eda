/*
 * Platform bitmap kinds, numbered 0 to 2 in order.
 */
namespace MelriVik.NAV.Opos.Objects {
    public enum BitmapType {
        Android_Bitmap,
        iOS_UIImage,
        NET_Bitmap
    }
}
