/*
 * A data contract enum in which every member is marked EnumMember and none has the value 0, an
 * unset field's default.
 */
using System.Runtime.Serialization;

namespace MelriVik.NAV.Opos
{
    [DataContract(Name = "WeightUnit")]
    public enum WeightUnit
    {
        [EnumMember]
        Gram = 1,
        [EnumMember]
        Kilogram = 2,
        [EnumMember]
        Ounce = 3,
        [EnumMember]
        Pound = 4

    }

}
