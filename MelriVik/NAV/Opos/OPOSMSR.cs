/*
 * Collects magnetic stripe reader codes: track selections as bit masks, plus error-report,
 * encryption, data-authentication and authentication-protocol values. It also holds card-type and
 * card property names, status updates and extended error codes. It contains only constants, so it
 * keeps no state and needs no call order.
 */
namespace MelriVik.NAV.Opos
{
    public class OPOSMSR
    {
        public const long MSR_TR_NONE = 0;
        /// <summary>
        /// Each track is its own bit (1, 2, 4, 8), so any set of tracks fits in four bits, and NONE
        /// (0) means no track at all.
        /// </summary>
        public const long MSR_TR_1 = 0x01;
        public const long MSR_TR_2 = 0x02;
        public const long MSR_TR_3 = 0x04;
        public const long MSR_TR_4 = 0x08;

        /// <summary>
        /// Combinations are sums of distinct bits, which equals a bitwise OR. For example,
        /// MSR_TR_1_3 = 1 + 4 = 5, and MSR_TR_1_2_3_4 = 1 + 2 + 4 + 8 = 15. Adding a track that is
        /// already present would count it twice, so summing is valid only with distinct tracks.
        /// </summary>
        public const long MSR_TR_1_2 = (MSR_TR_1 + MSR_TR_2);
        public const long MSR_TR_1_3 = (MSR_TR_1 + MSR_TR_3);
        public const long MSR_TR_1_4 = (MSR_TR_1 + MSR_TR_4);
        public const long MSR_TR_2_3 = (MSR_TR_2 + MSR_TR_3);
        public const long MSR_TR_2_4 = (MSR_TR_2 + MSR_TR_4);
        public const long MSR_TR_3_4 = (MSR_TR_3 + MSR_TR_4);
        public const long MSR_TR_1_2_3 = (MSR_TR_1 + MSR_TR_2 + MSR_TR_3);
        public const long MSR_TR_1_2_4 = (MSR_TR_1 + MSR_TR_2 + MSR_TR_4);
        public const long MSR_TR_1_3_4 = (MSR_TR_1 + MSR_TR_3 + MSR_TR_4);
        public const long MSR_TR_2_3_4 = (MSR_TR_2 + MSR_TR_3 + MSR_TR_4);
        public const long MSR_TR_1_2_3_4 = (MSR_TR_1 + MSR_TR_2 + MSR_TR_3 + MSR_TR_4);

        public const long MSR_ERT_CARD = 0;
        public const long MSR_ERT_TRACK = 1;

        public const long MSR_DE_NONE = 1;
        public const long MSR_DE_3DEA_DUKPT = 2;

        public const long MSR_DA_NOT_SUPPORTED = 0;
        public const long MSR_DA_OPTIONAL = 1;
        public const long MSR_DA_REQUIRED = 2;

        public const long MSR_AP_NONE = 0;
        public const long MSR_AP_CHALLENGERESPONSE = 1;

        public const string MSR_CT_AAMVA = "AAMVA";
        public const string MSR_CT_BANK = "BANK";

        /// <summary>
        /// Each value spells the part of its constant name after MSR_RCP_, so a key string always
        /// maps back to its constant by that suffix.
        /// </summary>
        public const string MSR_RCP_AccountNumber = "AccountNumber";
        public const string MSR_RCP_Address = "Address";
        public const string MSR_RCP_BirthDate = "BirthDate";
        public const string MSR_RCP_City = "City";
        public const string MSR_RCP_Class = "Class";
        public const string MSR_RCP_Endorsements = "Endorsements";
        public const string MSR_RCP_ExpirationDate = "ExpirationDate";
        public const string MSR_RCP_EyeColor = "EyeColor";
        public const string MSR_RCP_FirstName = "FirstName";
        public const string MSR_RCP_Gender = "Gender";
        public const string MSR_RCP_HairColor = "HairColor";
        public const string MSR_RCP_Height = "Height";
        public const string MSR_RCP_LicenseNumber = "LicenseNumber";
        public const string MSR_RCP_MiddleInitial = "MiddleInitial";
        public const string MSR_RCP_PostalCode = "PostalCode";
        public const string MSR_RCP_Restrictions = "Restrictions";
        public const string MSR_RCP_ServiceCode = "ServiceCode";
        public const string MSR_RCP_State = "State";
        public const string MSR_RCP_Suffix = "Suffix";
        public const string MSR_RCP_Surname = "Surname";
        public const string MSR_RCP_Title = "Title";
        public const string MSR_RCP_Weight = "Weight";

        public const long MSR_SUE_DEVICE_AUTHENTICATED = 11;
        public const long MSR_SUE_DEVICE_DEAUTHENTICATED = 12;

        /// <summary>
        /// These extended error codes, 201–206, reuse the numbers of the fiscal printer's first six
        /// extended errors. OPOSFiscalPrinter.GetExtendedErrorText would describe an MSR code 203
        /// as a receipt paper error, so a code must be interpreted by the device it came from.
        /// </summary>
        public const long OPOS_EMSR_START = 201;
        public const long OPOS_EMSR_END = 202;
        public const long OPOS_EMSR_PARITY = 203;
        public const long OPOS_EMSR_LRC = 204;
        public const long OPOS_EMSR_DEVICE_AUTHENTICATION_FAILED = 205;
        public const long OPOS_EMSR_DEVICE_DEAUTHENTICATION_FAILED = 206;
    }
}
