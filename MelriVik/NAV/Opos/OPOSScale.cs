/*
 * Holds the scale's weight-unit, status and extended-error codes, and turns a weight-unit code
 * into a short unit label for display.
 */
namespace MelriVik.NAV.Opos
{
  public class OPOSScale
  {
    // Weight units
    public const int SCAL_WU_GRAM = 1;
    public const long SCAL_WU_KILOGRAM = 2;
    public const long SCAL_WU_OUNCE = 3;
    public const long SCAL_WU_POUND = 4;

    // Data event status
    public const long SCAL_SN_DISABLED = 1;
    public const long SCAL_SN_ENABLED = 2;

    // Status notification events
    public const long SCAL_SUE_STABLE_WEIGHT = 11;
    public const long SCAL_SUE_WEIGHT_UNSTABLE = 12;
    public const long SCAL_SUE_WEIGHT_ZERO = 13;
    public const long SCAL_SUE_WEIGHT_OVERWEIGHT = 14;
    public const long SCAL_SUE_NOT_READY = 15;
    public const long SCAL_SUE_WEIGHT_UNDER_ZERO = 16;

    // Error codes and static strings
    public const long OPOS_ESCAL_OVERWEIGHT = 201;
    public const long OPOS_ESCAL_UNDER_ZERO = 202;
    public const long OPOS_ESCAL_SAME_WEIGHT = 203;

    #region OPOS static functions

    /// <summary>
    /// Checks the code against each unit constant in turn; the int argument is widened to long for
    /// the long-typed ones. So 2 gives "kg", and any value outside 1–4, such as 0 or 5, falls
    /// through to an empty string.
    /// </summary>
    public static string GetNameFromWeightUnit(int weightUnit)
    {
      if (weightUnit == SCAL_WU_GRAM)
        return "g";
      else if (weightUnit == SCAL_WU_KILOGRAM)
        return "kg";
      else if (weightUnit == SCAL_WU_OUNCE)
        return "oz";
      else if (weightUnit == SCAL_WU_POUND)
        return "lb";

      return "";
    }

    #endregion OPOS static functions
  }
}
