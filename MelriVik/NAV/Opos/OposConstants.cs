/*
 * Holds the OPOS status, result and property codes as long constants and enums, plus static
 * helpers that turn integer codes into readable text taken from Properties.Resources. IsOpenError
 * and IsError follow one pattern: a code of 0 returns false and leaves the caller's text
 * untouched, and any other code builds "number, symbolic name, newline, localized message" and
 * returns true. The Get...FromCode methods map one device property value to a resource string and
 * return an empty string for codes they do not match. Every member is const or static, so no state
 * is shared and calls can be made in any order.
 */
namespace MelriVik.NAV.Opos
{
    using System;
    using System.ComponentModel;
    using System.Text;

    /// <summary>
    /// Class with OPOS standard constants
    /// </summary>
    public class OposConstants
    {
        /// <summary>
        /// The values 1 to 4 equal OPOS_S_CLOSED through OPOS_S_ERROR, so a State code cast to this
        /// enum names the same state that GetStateFromCode describes; change both together or they
        /// stop lining up.
        /// </summary>
        public enum DeviceState
        {
            Closed = 1,
            Idle = 2,
            Busy = 3,
            Error = 4,
        }

        #region Definitions
        /// <summary>
        /// OPOS Specific constants
        /// </summary>
		public const long OPOS_S_CLOSED                         	= 1;
		public const long OPOS_S_IDLE                           	= 2;
		public const long OPOS_S_BUSY                           	= 3;
 		public const long OPOS_S_ERROR                          	= 4;
 		/// <summary>
 		/// OPOS_SUCCESS (0) is the only value that IsOpenError and IsError treat as "no error";
 		/// every other number, even one not listed here, is reported as a failure.
 		/// </summary>
 		public const long OPOS_SUCCESS                          	= 0;
 		/// <summary>
 		/// The OPOS_E_* codes 101 to 115 are the ones IsError recognises, each with its own branch
 		/// there.
 		/// </summary>
 		public const long OPOS_E_CLOSED					= 101;
 		public const long OPOS_E_CLAIMED					= 102;
 		public const long OPOS_E_NOTCLAIMED				= 103;
 		public const long OPOS_E_NOSERVICE				= 104;
 		public const long OPOS_E_DISABLED				= 105;
 		public const long OPOS_E_ILLEGAL			        = 106;
 		public const long OPOS_E_NOHARDWARE				= 107;
 		public const long OPOS_E_OFFLINE					= 108;
 		public const long OPOS_E_NOEXIST				        = 109;
 		public const long OPOS_E_EXISTS					= 110;
 		public const long OPOS_E_FAILURE					= 111;
 		public const long OPOS_E_TIMEOUT					= 112;
 		public const long OPOS_E_BUSY					= 113;
 		public const long OPOS_E_EXTENDED				        = 114;
 		public const long OPOS_E_DEPRECATED              = 115;
 		/// <summary>
 		/// The OPOS_E_* codes are OPOSERR plus 1 through 15, for example OPOS_E_TIMEOUT 112 = 100 +
 		/// 12, and the extended statistics and firmware codes build on OPOSERREXT in the same way,
 		/// for example OPOS_ESTATS_ERROR 280 = 200 + 80.
 		/// </summary>
 		public const long OPOSERR                        = 100;
 		public const long OPOSERREXT                     = 200;
 		public const long OPOS_ESTATS_ERROR              = 280;
 		public const long OPOS_ESTATS_DEPENDENCY         = 282;
 		/// <summary>
 		/// Declaration order does not matter here: 281 is listed after 282, and only the values are
 		/// compared.
 		/// </summary>
 		public const long OPOS_EFIRMWARE_BAD_FILE        = 281;
 		/// <summary>
 		/// The OPOS_OR_* codes (301 to 307) and OPOS_ORS_* codes (401 to 403, 450) are the open
 		/// results that IsOpenError decodes.
 		/// </summary>
 		public const long OPOS_OR_ALREADYOPEN			= 301;
 		public const long OPOS_OR_REGBADNAME				= 302;
 		public const long OPOS_OR_REGPROGID				= 303;
 		public const long OPOS_OR_CREATE					= 304;
 		public const long OPOS_OR_BADIF					= 305;
 		public const long OPOS_OR_FAILEDOPEN				= 306;
 		public const long OPOS_OR_BADVERSION				= 307;
 		public const long OPOS_ORS_NOPORT				= 401;
 		public const long OPOS_ORS_NOTSUPPORTED			= 402;
 		public const long OPOS_ORS_CONFIG				= 403;
 		public const long OPOS_ORS_SPECIFIC				= 450;
 		/// <summary>
 		/// The same three values also appear as the BinaryConversion enum below, so code can use
 		/// either the long form or the enum form.
 		/// </summary>
 		public const long OPOS_BC_NONE                          = 0;
 		public const long OPOS_BC_NIBBLE                        = 1;
 		public const long OPOS_BC_DECIMAL                       = 2;
		/// <summary>
		/// The members must keep the numbers of the OPOS_BC_* long constants above, or the two
		/// forms of a setting would disagree.
		/// </summary>
		public enum BinaryConversion
		{			
 			OPOS_BC_NONE                            =0,
 			OPOS_BC_NIBBLE                          =1,
 			OPOS_BC_DECIMAL                         =2
 		}
 		public const long OPOS_CH_INTERNAL                      = 1;
 		public const long OPOS_CH_EXTERNAL                      = 2;
 		public const long OPOS_CH_INTERACTIVE                   = 3;
 		/// <summary>
 		/// OPOS_PR_* are the values that GetCapPowerReportingFromCode turns into text.
 		/// </summary>
 		public const long OPOS_PR_NONE                          = 0;
 		public const long OPOS_PR_STANDARD                      = 1;
 		public const long OPOS_PR_ADVANCED                      = 2;
 		/// <summary>
 		/// OPOS_PN_* are the values that GetPowerNotifyFromCode turns into text; 0 is a real
 		/// setting here, not an empty value.
 		/// </summary>
 		public const long OPOS_PN_DISABLED			= 0;
 		public const long OPOS_PN_ENABLED			= 1;
 		/// <summary>
 		/// OPOS_PS_* (2000 to 2004) are the values that GetPowerStateFromCode turns into text.
 		/// </summary>
 		public const long OPOS_PS_UNKNOWN                       = 2000;
 		public const long OPOS_PS_ONLINE			= 2001;
 		public const long OPOS_PS_OFF					= 2002;
 		public const long OPOS_PS_OFFLINE				= 2003;
 		public const long OPOS_PS_OFF_OFFLINE			= 2004;
 		public const long OPOS_CFV_FIRMWARE_OLDER			= 1;
 		public const long OPOS_CFV_FIRMWARE_SAME 			= 2;
 		public const long OPOS_CFV_FIRMWARE_NEWER			= 3;
 		public const long OPOS_CFV_FIRMWARE_DIFFERENT		= 4;
 		public const long OPOS_CFV_FIRMWARE_UNKNOWN		= 5;
 		public const long OPOS_EL_OUTPUT					= 1;
 		public const long OPOS_EL_INPUT					= 2;
 		public const long OPOS_EL_INPUT_DATA				= 3;
 		public const long OPOS_ER_RETRY					= 11;
 		public const long OPOS_ER_CLEAR					= 12;
 		public const long OPOS_ER_CONTINUEINPUT			= 13;
 		/// <summary>
 		/// The OPOS_SUE_POWER_* values 2001 to 2004 match OPOS_PS_ONLINE through
 		/// OPOS_PS_OFF_OFFLINE, so passing such a status value to GetPowerStateFromCode yields the
 		/// matching text, for example 2001 gives Online.
 		/// </summary>
 		public const long OPOS_SUE_POWER_ONLINE			= 2001;
 		public const long OPOS_SUE_POWER_OFF				= 2002;
 		public const long OPOS_SUE_POWER_OFFLINE			= 2003;
 		public const long OPOS_SUE_POWER_OFF_OFFLINE		= 2004;
 		/// <summary>
 		/// The update-firmware status values are compared only by number; 2205 is declared before
 		/// 2201 to 2204 without effect.
 		/// </summary>
 		public const long OPOS_SUE_UF_PROGRESS			= 2100;
 		public const long OPOS_SUE_UF_COMPLETE			= 2200;
 		public const long OPOS_SUE_UF_COMPLETE_DEV_NOT_RESTORED = 2205;
 		public const long OPOS_SUE_UF_FAILED_DEV_OK		= 2201;
 		public const long OPOS_SUE_UF_FAILED_DEV_UNRECOVERABLE	= 2202;
 		public const long OPOS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE = 2203;
 		public const long OPOS_SUE_UF_FAILED_DEV_UNKNOWN   = 2204;
 		public const long OPOS_FOREVER                     = -1;
        #endregion

        /// <summary>
        /// This function creates a useful error description for the open result
        /// </summary>
        /// <param name="openResult">Result of the open attempt</param>
        /// <param name="errorText">Error description on error - left unchanged otherwise</param>
        /// <returns>true if there were an error - false otherwise</returns>
        public static bool IsOpenError(Int32 openResult, ref String errorText)
        {
            // if no error - leave the message as it is
            if (openResult == OPOS_SUCCESS)
            {
                // Returning before errorText is touched means the caller's previous text survives
                // a successful open.
                return false;
            }
            // Add result code and error description
            String LF = "\n";
            // For openResult 302 the text reads "<OpenResultError>: (302) OPOS_OR_REGBADNAME",
            // then a newline, then the registry-key message.
            StringBuilder sb = new StringBuilder(Properties.Resources.OpenResultError + ": (" + openResult.ToString() + ") ");
            // openResult is Int32 while the constants are long, so each comparison widens
            // openResult to long; the if/else chain tests the codes one by one until one matches.
            if (openResult == OPOS_OR_ALREADYOPEN)
            {
                sb.Append("OPOS_OR_ALREADYOPEN");
                sb.Append(LF);
                sb.Append(Properties.Resources.ControlAlreadyOpen);
            }
            else if (openResult == OPOS_OR_REGBADNAME)
            {
                sb.Append("OPOS_OR_REGBADNAME");
                sb.Append(LF);
                sb.Append(Properties.Resources.RegistryDoesNotContainAKeyForTheSpecifiedDeviceName);
            }
            else if (openResult == OPOS_OR_REGPROGID)
            {
                sb.Append("OPOS_OR_REGPROGID");
                sb.Append(LF);
                sb.Append(Properties.Resources.CouldNotReadTheDeviceNameKeyDefaultValue);
            }
            else if (openResult == OPOS_OR_CREATE)
            {
                sb.Append("OPOS_OR_CREATE");
                sb.Append(LF);
                sb.Append(Properties.Resources.CouldNotCreateAServiceObjectInstance);
            }
            else if (openResult == OPOS_OR_BADIF)
            {
                sb.Append("OPOS_OR_BADIF");
                sb.Append(LF);
                sb.Append(Properties.Resources.ServiceObjectDoesNotSupportOneOrMoreMethods);
            }
            else if (openResult == OPOS_OR_FAILEDOPEN)
            {
                sb.Append("OPOS_OR_FAILEDOPEN");
                sb.Append(LF);
                sb.Append(Properties.Resources.ServiceObjectReturnedAFailureStatusFromItsOpenCall);
            }
            else if (openResult == OPOS_OR_BADVERSION)
            {
                sb.Append("OPOS_OR_BADVERSION");
                sb.Append(LF);
                sb.Append(Properties.Resources.ServiceObjectMajorVersionNumberDoesNotMatch);
            }
            else if (openResult == OPOS_ORS_NOPORT)
            {
                sb.Append("OPOS_ORS_NOPORT");
                sb.Append(LF);
                sb.Append(Properties.Resources.PortConfiguredForDeviceIsInvalidOrInaccessible);
            }
            else if (openResult == OPOS_ORS_NOTSUPPORTED)
            {
                sb.Append("OPOS_ORS_NOTSUPPORTED");
                sb.Append(LF);
                sb.Append(Properties.Resources.ServiceObjectDoesNotSupportTheSpecifiedDevice);
            }
            else if (openResult == OPOS_ORS_CONFIG)
            {
                sb.Append("OPOS_ORS_CONFIG");
                sb.Append(LF);
                // Two resource strings are joined with ". " so that the configuration error and
                // its likely cause read as one message.
                sb.Append(Properties.Resources.ConfigurationError + ". " + Properties.Resources.PossibleReasonIsIncompleteConfigurationOfRegistry);
            }
            else if (openResult == OPOS_ORS_SPECIFIC)
            {
                // No resource message exists for the service-specific code, so the text ends after
                // the name and newline, and the number in the prefix is all the detail given.
                sb.Append("OPOS_ORS_SPECIFIC");
                sb.Append(LF);
            }
            else
            {
                // Any other non-zero value still returns true; for example 111 passed here gives
                // "(111) UNKNOWN", because this method knows only the open-result codes.
                sb.Append("UNKNOWN");
                sb.Append(LF);
            }

            // errorText is assigned only here, once the whole message has been built.
            errorText = sb.ToString();
            return true;
        }

        /// <summary>
        /// This function creates a useful error descriotion for the resultCode
        /// </summary>
        /// <param name="resultCode">Result code of the operation</param>
        /// <param name="resultCodeExtended">Extended result code of the operation</param>
        /// <param name="errorText">Error Description on error - left unchanged otherwise</param>
        /// <returns>true if there were an error - false otherwise</returns>
        public static bool IsError(Int32 resultCode, Int32 resultCodeExtended, ref String errorText)
        {

            // if no error - leave the message as it is
            if (resultCode == OPOS_SUCCESS)
            {
                // As in IsOpenError, success returns early and leaves errorText and
                // resultCodeExtended unused.
                return false;
            }

            // Add result code and error description
            String LF = "\n";
            // The prefix holds both codes with no label and no trailing space, so resultCode 111
            // with extended 0 gives "(111: 0)OPOS_E_FAILURE", then a newline, then the message.
            StringBuilder sb = new StringBuilder("(" + resultCode.ToString() + ": " + resultCodeExtended.ToString() + ")");

            if (resultCode == OPOS_E_CLOSED)
            {
                sb.Append("OPOS_E_CLOSED");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceIsClosed);
            }
            else if (resultCode == OPOS_E_CLAIMED)
            {
                sb.Append("OPOS_E_CLAIMED");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceIsClaimedByAnotherProcess);
            }
            else if (resultCode == OPOS_E_NOTCLAIMED)
            {
                sb.Append("OPOS_E_NOTCLAIMED");
                sb.Append(LF);
                sb.Append(Properties.Resources.ExclusiveUseDeviceIsNotClaimed);
            }
            else if (resultCode == OPOS_E_NOSERVICE)
            {
                sb.Append("OPOS_E_NOSERVICE");
                sb.Append(LF);
                // The symptom and the suggested remedy come from two resources joined with ". ".
                sb.Append(Properties.Resources.CannotCommunicateWithTheServiceObject + ". " + Properties.Resources.ProbablySetupOfConfigurationMustBeCorrected);
            }
            else if (resultCode == OPOS_E_DISABLED)
            {
                sb.Append("OPOS_E_DISABLED");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceIsDisabled);
            }
            else if (resultCode == OPOS_E_ILLEGAL)
            {
                sb.Append("OPOS_E_ILLEGAL");
                sb.Append(LF);
                sb.Append(Properties.Resources.IllegalOfUnsupportedOperationWithTheDevice);
            }
            else if (resultCode == OPOS_E_NOHARDWARE)
            {
                sb.Append("OPOS_E_NOHARDWARE");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceIsNotConnectedOrIsNotPoweredOn);
            }
            else if (resultCode == OPOS_E_OFFLINE)
            {
                sb.Append("OPOS_E_OFFLINE");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceIsOffLine);
            }
            else if (resultCode == OPOS_E_NOEXIST)
            {
                sb.Append("OPOS_E_NOEXIST");
                sb.Append(LF);
                sb.Append(Properties.Resources.FileNameDoesNotExist);
            }
            else if (resultCode == OPOS_E_EXISTS)
            {
                sb.Append("OPOS_E_EXISTS");
                sb.Append(LF);
                sb.Append(Properties.Resources.FileNameAlreadyExists);
            }
            else if (resultCode == OPOS_E_FAILURE)
            {
                sb.Append("OPOS_E_FAILURE");
                sb.Append(LF);
                sb.Append(Properties.Resources.DeviceCannotPerformTheRequestedProcedure);
            }
            else if (resultCode == OPOS_E_TIMEOUT)
            {
                sb.Append("OPOS_E_TIMEOUT");
                sb.Append(LF);
                sb.Append(Properties.Resources.OperationTimedOut);
            }
            else if (resultCode == OPOS_E_BUSY)
            {
                sb.Append("OPOS_E_BUSY");
                sb.Append(LF);
                // Two resources are joined with ". ", pairing the busy state with its likely
                // cause, output still in progress.
                sb.Append(Properties.Resources.CurrentServiceObjectStateDoesNotAllowThisRequest + ". " + Properties.Resources.PossiblySomeOperationsAreNotAvailableIfAsynchronusOutputIsInProgress);
            }
            else if (resultCode == OPOS_E_EXTENDED)
            {
                sb.Append("OPOS_E_EXTENDED");
                sb.Append(LF);
                // The extended code that explains this class-specific error is not decoded; it
                // appears only as the second number in the prefix.
                sb.Append(Properties.Resources.ClassSpecificErrorConditionOccured);
            }
            else if (resultCode == OPOS_E_DEPRECATED)
            {
                sb.Append("OPOS_E_DEPRECATED");
                sb.Append(LF);
                sb.Append(Properties.Resources.RequestedOperationHasBeenDepricated);
            }
            else
            {
                // Codes outside 101 to 115 give "UNKNOWN RESULTCODE" but still return true,
                // because only 0 counts as success.
                sb.Append("UNKNOWN RESULTCODE");
                sb.Append(LF);
            }

            // This extra newline makes the text end with an empty line, which IsOpenError does not
            // add; callers that join several messages see them spaced apart.
            sb.Append(LF);


            errorText = sb.ToString();
            return true;

        }

        /// <summary>
        /// This function return the OPOS State attribute of a device
        /// </summary>
        /// <param name="code">OPOS State Code</param>
        /// <returns>State of the OPOS device based on the code - empty string on failure</returns>
        /// <remarks>The state code is normaly read from the OPOS State Property in the device.
        /// </remarks>
        public static String GetStateFromCode(Int32 code)
        {
            // Only codes 1 to 4 match, and each widens to long for the comparison; 0, 5 or a
            // negative value falls through to the empty string.
            if (code == OPOS_S_CLOSED)
                return Properties.Resources.Closed;
            else if (code == OPOS_S_IDLE)
                return Properties.Resources.Idle;
            else if (code == OPOS_S_BUSY)
                return Properties.Resources.Busy;
            else if (code == OPOS_S_ERROR)
                return Properties.Resources.Error;

            else return "";
        }

        /// <summary>
        /// This function return the OPOS PowerState attribute of a device
        /// </summary>
        /// <param name="code">OPOS PowerState Code</param>
        /// <returns>State of the OPOS device based on the code - empty string on failure</returns>
        /// <remarks>The state code is normaly read from the OPOS PowerState Property in the device.
        /// </remarks>
        public static String GetPowerStateFromCode(Int32 code)
        {
            // 2000 maps to the localized "Unknown" text, which is different from an unmatched code
            // such as 1999, which returns an empty string.
            if (code == OPOS_PS_UNKNOWN)
                return Properties.Resources.Unknown;
            else if (code == OPOS_PS_ONLINE)
                return Properties.Resources.Online;
            else if (code == OPOS_PS_OFF)
                return Properties.Resources.Off;
            else if (code == OPOS_PS_OFFLINE)
                return Properties.Resources.Offline;
            else if (code == OPOS_PS_OFF_OFFLINE)
                return Properties.Resources.OffOffline;

            else return "";
        }

        /// <summary>
        /// This function return the OPOS PowerNotify attribute of a device
        /// </summary>
        /// <param name="code">OPOS PowerNotify Code</param>
        /// <returns>State of the OPOS device based on the code - empty string on failure</returns>
        /// <remarks>The state code is normaly read from the OPOS PowerNotify Property in the device.
        /// </remarks>
        public static String GetPowerNotifyFromCode(Int32 code)
        {
            // 0 is a valid input and maps to Disabled, so an empty result comes only from values
            // other than 0 and 1.
            if (code == OPOS_PN_DISABLED)
                return Properties.Resources.Disabled;
            else if (code == OPOS_PN_ENABLED)
                return Properties.Resources.Enabled;

            else return "";
        }

        /// <summary>
        /// This function return the OPOS CapPowerReporting attribute of a device
        /// </summary>
        /// <param name="code">OPOS CapPowerReporting Code</param>
        /// <returns>String of the OPOS device based on the code - empty string on failure</returns>
        /// <remarks>The state code is normaly read from the OPOS CapPowerReporting Property in the device.
        /// </remarks>
        public static String GetCapPowerReportingFromCode(Int32 code)
        {
            // 0 maps to None, so a device that reports no power capability still gets non-empty
            // text; only values outside 0 to 2 give the empty string.
            if (code == OPOS_PR_NONE)
                return Properties.Resources.None;
            else if (code == OPOS_PR_STANDARD)
                return Properties.Resources.Standard;
            else if (code == OPOS_PR_ADVANCED)
                return Properties.Resources.Advanced;

            else return "";
        }
    }
}
