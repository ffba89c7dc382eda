/*
 * Verifies that a scale driver matches known builds before it is used, and reports the result for
 * legal-metrology labelling. LoadScale clears all state, then runs three checks in order: MD5
 * hashes of the IL of named methods on the scale's class, the OPOS control object's version, and
 * an MD5 hash of the type-library file that the registry points to. Each check sets its own flag,
 * and Ready needs all of them. The per-method results pile up in methodResults, and their
 * concatenation gives one total hash. GetScaleLegalInfo retries any failed check without logging
 * and packages the versions, hashes and flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Log = MelriVik.NAV.Log;


namespace MelriVik.NAV
{
    public class CertifiedScale : ICertifiedScale
    {
        #region constants

        /// <summary>
        /// Type-library GUID; ValidateDevice places it in the HKEY_CLASSES_ROOT path
        /// TypeLib\{GUID}\1.0.
        /// </summary>
        public string SCALEGUID = "CCB90170-B81E-11D2-AB74-0040054C3719";
        /// <summary>
        /// Expected default value of that registry key; any other text fails ValidateDevice.
        /// </summary>
        private string SCALEREGISTRYVERSION = "OPOS Scale Control 1.14.001 [Public, by CRM/MCS]";
        /// <summary>
        /// Expected control-object version, compared as text with ControlObjectVersion.ToString().
        /// </summary>
        private string SCALECCOVERSION = "1014001";
        /// <summary>
        /// These three are filled during validation and only reported by GetScaleLegalInfo;
        /// LoadScale empties them first.
        /// </summary>
        private string m_scaleAssemblyFileVersion = "";
        private string m_scaleCCOFileChecksum = "";
        private string m_scaleCCOFileVersion = "";
        /// <summary>
        /// Certificate number copied into every ScaleLegalInfo.
        /// </summary>
        private string m_scaleTestCertificateText = "S-TC-SC0369-14";
        // Version history
        private const string VERSION = "FendaTix 2.0";

        #endregion

        #region properties
        /// <summary>
        /// Scale being checked; set by LoadScale and read by the assembly check.
        /// </summary>
        private IScale m_scale;
        private bool m_scaleCodeunit_OK = false;     // Scale codeunit OK?
        private bool m_scaleAssembly_OK = false;     // Scale assembly OK?
        private bool m_scaleCCO_OK = false;          // Scale CCO device OK?
        /// <summary>
        /// Ready also needs this flag; in the code shown it is only ever set to false.
        /// </summary>
        private bool m_class_OK = false;             // Class instansiate OK?
        /// <summary>
        /// One entry per hashed method, in call order; this order decides the total hash.
        /// </summary>
        private List<ChecksumResult> methodResults = null;
        /// <summary>
        /// Cached total hash; it is reused only while totalCheckSumPassed is true.
        /// </summary>
        private string totalScaleCheckSum = string.Empty;
        /// <summary>
        /// Starts true and is ANDed with each method result, so one mismatch keeps it false until
        /// LoadScale resets it.
        /// </summary>
        private bool totalCheckSumPassed = true;
        #endregion

        /// <summary>
        /// Returns the SumResult of the most recently hashed method, or an empty string before any
        /// hashing.
        /// </summary>
        public string LastMethodResults()
        {
            if (methodResults == null || !methodResults.Any())
            {
                return string.Empty;
            }
            return methodResults.LastOrDefault().SumResult;
        }
        /// <summary>
        /// True only when all four flags are set.
        /// </summary>
        public bool Ready()
        {
            if (!m_class_OK)
            {
                return false;
            }
            if (!m_scaleCodeunit_OK)
            {
                return false;
            }
            if (!m_scaleAssembly_OK)
            {
                return false;
            }
            if (!m_scaleCCO_OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the whole validation chain and returns whether every step passed. The order
        /// matters: the CCO checksum compares the hash that ValidateDevice stores, so it must
        /// follow ValidateScaleCCOObject.
        /// </summary>
        public bool LoadScale(IScale scale)
        {
            Log.Instance.Debug("");

            // Everything is reset first, so a second call does not keep results or flags from an
            // earlier scale.
            m_class_OK = m_scaleCodeunit_OK = m_scaleAssembly_OK = m_scaleCCO_OK = false;
            m_scaleAssemblyFileVersion = "";
            m_scaleCCOFileChecksum = "";
            m_scaleCCOFileVersion = "";

            methodResults = new List<ChecksumResult>();
            totalScaleCheckSum = string.Empty;
            totalCheckSumPassed = true;

            m_scale = scale;

            // With no scale every flag stays false, so Ready returns false.
            if (m_scale == null)
            {
                Log.Instance.Debug("Scale is null");
                return false;
            }

            if (m_scale.IsVirtual())
            {
                Log.Instance.Debug("Scale is virtual");
            }

            Log.Instance.Debug("Validating checksums");

            // Do not allow logging because in virtual mode these will always fail. We log failures down the line anyway.
            bool isOk = ValidateScaleAssemblyChecksum(false);
            if (isOk)
            {
                // A virtual scale has no OPOS control object, so null is passed and only the
                // registry and file check runs.
                isOk = ValidateScaleCCOObject((m_scale.IsVirtual()) ? null : m_scale.OposControlObject, true, m_scale.IsVirtual());
            }

            if (isOk)
            {
                // If an earlier step fails, this step is skipped and its flag stays false from the
                // reset.
                isOk = ValidateScaleCCOChecksum(true);

            }
            return isOk;
        }

        /// <summary>
        /// Checks that the control object reports the expected version, then validates its registry
        /// entry and file hash. On the virtual path the version text becomes a fixed label and the
        /// result of ValidateDevice is returned without setting m_scaleCCO_OK.
        /// </summary>
        public bool ValidateScaleCCOObject(object oposScaleInstance, bool allowLogging, bool isVirtual)
        {
            Log.Instance.Debug("");

            m_scaleCCO_OK = false;

            if (isVirtual)
            {
                m_scaleCCOFileVersion = "VIRTUAL SCALE";
                Log.Instance.Debug("Scale is virtual, no OposCCO used");
                return ValidateDevice("OPOS Scale CCO", SCALEGUID, SCALEREGISTRYVERSION, ref m_scaleCCOFileChecksum, allowLogging);
            }

            // The explicit cast only works for an OPOSScale object or null; null gets the
            // not-detected error below.
            OposScale_CCO.OPOSScale scale = (OposScale_CCO.OPOSScale)oposScaleInstance;

            if (scale == null)
            {
                if (allowLogging)
                {
                    Log.Instance.Error("Scale Control Object not detected");
                }
                return false;
            }

            // For example, a control object reporting version 1014001 gives "1014001", which
            // equals SCALECCOVERSION and passes.
            m_scaleCCOFileVersion = scale.ControlObjectVersion.ToString();
            if (!SCALECCOVERSION.Equals(m_scaleCCOFileVersion))
            {
                if (allowLogging)
                {
                    Log.Instance.Error("Scale Control Object Version mismatch");
                }
                return false;
            }

            m_scaleCCO_OK = ValidateDevice("OPOS Scale CCO", SCALEGUID, SCALEREGISTRYVERSION, ref m_scaleCCOFileChecksum, allowLogging);
            return m_scaleCCO_OK;
        }

        /// <summary>
        /// Reads the type library's registry entry, checks its description text, and hashes the DLL
        /// file it names. The Base64 MD5 hash is written straight to m_scaleCCOFileChecksum. A
        /// missing key returns false, and any exception returns false, for example when the file
        /// cannot be opened.
        /// </summary>
        private bool ValidateDevice(string deviceTypeLibName, string deviceTypeLibGuid, string deviceVersion, ref string checksum, bool allowLogging)
        {
            try
            {
                RegistryKey deviceHandle = Registry.ClassesRoot.OpenSubKey("TypeLib\\{" + deviceTypeLibGuid + "}\\1.0");

                if (deviceHandle == null)
                {
                    if (allowLogging)
                    {
                        Log.Instance.Error("Failed to read registry Info");
                    }
                    return false;
                }

                // The key's default value holds the type library's description, which is compared
                // with deviceVersion below.
                string registryDeviceVersion = (string)deviceHandle.GetValue("");

                // The 0\win32 subkey's default value holds the path of the library file that is
                // hashed.
                RegistryKey libraryHandle = deviceHandle.OpenSubKey("0\\win32");

                if (libraryHandle == null)
                {
                    if (allowLogging)
                    {
                        Log.Instance.Error("Failed to read registry Info");
                    }
                    return false;
                }

                string registryFileName = (string)libraryHandle.GetValue("");

                if (!deviceVersion.Equals(registryDeviceVersion))
                {
                    if (allowLogging)
                    {
                        Log.Instance.Error(deviceTypeLibName + " registry version mismatch");
                    }
                    return false;
                }

                // The whole file is hashed, so any change to its bytes changes the stored Base64
                // string.
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(registryFileName))
                    {
                        m_scaleCCOFileChecksum = Convert.ToBase64String(md5.ComputeHash(stream));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (allowLogging)
                {
                    Log.Instance.Error(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Hashes the IL of selected methods on the scale's concrete class and accepts the assembly
        /// only if each hash is on its allowed list. A virtual scale returns true at once without
        /// hashing, so methodResults stays empty.
        /// </summary>
        private bool ValidateScaleAssemblyChecksum(bool allowLogging)
        {
            Log.Instance.Debug("");

            m_scaleAssembly_OK = false;
            if (m_scale == null)
            {
                return false;
            }

            if (m_scale.IsVirtual())
            {
                return true;
            }

            try
            {
                Assembly assembly = m_scale.GetType().Assembly;
                // The file version is only recorded for reporting; it plays no part in the
                // pass/fail decision.
                m_scaleAssemblyFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;

                Log.Instance.Info("Scale Assembly File version: " + m_scaleAssemblyFileVersion);

                Assembly currentAssembly = m_scale.GetType().Assembly;
                // FullName includes the namespace, which Assembly.GetType needs to find the type
                // again.
                string currentNameSpace = m_scale.GetType().FullName;

                // Each call passes the accepted hashes and, where given, the parameter types that
                // pick one overload. A ref parameter must be written with MakeByRefType, or the
                // signature will not match. Calls without types search non-public and static
                // members too.
                HandleServiceMethod(currentAssembly, currentNameSpace, "ReadWeightEx", new string[] { "y2wAjGAXXm/W310NDCOfAw==", "zBR7wEuFbzMzrbnnS6VdPw==", "eQQtHDV/NcG97iCSjlfH8A==" }, allowLogging, new[] { typeof(int), typeof(WeightUnit), typeof(string), typeof(decimal), typeof(int) });
                HandleServiceMethod(currentAssembly, currentNameSpace, "ReadWeight", new string[] { "lv9Puac2OzsyPaIWKL18Nw==", "/xG5nHDjHmluLY4x04+J/A==", "74tB6mg4/T4PdqGSfg1waw==" }, allowLogging, new[] { typeof(int).MakeByRefType(), typeof(int) });
                HandleServiceMethod(currentAssembly, currentNameSpace, "GetReadWeightTimeoutSeconds", new string[] { "LKubSvUa5m8wowiyDsrSgQ==", "lZ/G+r6j1f5vXc4T5suGUA==", "LKubSvUa5m8wowiyDsrSgQ==" }, allowLogging);
                HandleServiceMethod(currentAssembly, currentNameSpace, "DirectIO", new string[] { "+ArRckb6nStt/eOJ0zcMrg==", "6t9Ea5kr7dzqTUJN1TopsA==", "RhRfhsRYCAnnlOKCmtFzog==" }, allowLogging, new Type[] { typeof(int), typeof(int).MakeByRefType(), typeof(string).MakeByRefType() });
                HandleServiceMethod(currentAssembly, currentNameSpace, "CheckHealth", new string[] { "qD//seOrF/MBo8FSu7IB8w==", "THT+sPKATftPzoXWw+cktg==", "9DnU/eB31sYRfNP7CIT/kA==" }, allowLogging, new Type[] { typeof(int), typeof(string).MakeByRefType() });
                HandleServiceMethod(currentAssembly, currentNameSpace, "OpenDevice", new string[] { "tGRG1PuwXUFGYGrXkLzieQ==", "AzCm4g9YNt8DBRnLc9G+zg==", "J9G8Hw3gcP7F4Cl7zPO6Qg==" }, allowLogging);
                HandleServiceMethod(currentAssembly, currentNameSpace, "CloseDevice", new string[] { "aZzuyB38CTMpoeaG/0RmPw==", "WcC/d/aXl/GTOFaXBP7XSw==", "Ug3NKy3CxDrLPuVFdeMSYA==" }, allowLogging);
                HandleServiceMethod(currentAssembly, currentNameSpace, "DisplayText", new string[] { "LmPywPsf9fK0xa0H7+qBZw==", "P7bjf2Y0e+xEs3+FUXcGUw==", "zRfk+2L7JhNMPMsRUvk9jw==" }, allowLogging, new Type[] { typeof(string) });
                HandleServiceMethod(currentAssembly, currentNameSpace, "AsWeightUnit", new string[] { "Kc04ZbLomsVv/C/UD8xJTg==", "mi+JVqm/qIHN6XlrY13eNg==", "o2CgDcPZaigaC4oAUfTY0w==" }, allowLogging, new Type[] { typeof(string) });
                HandleServiceMethod(currentAssembly, currentNameSpace, "ZeroScale", new string[] { "QI+CgZqgpMGoELgPf5/+yw==", "mLKdLf/0gystn/ed6xOjzQ==", "5YGPvrlyBN/NCjONseR8Pg==" }, allowLogging);

                // The individual results are not checked here; the ANDed flag alone decides.
                if (!totalCheckSumPassed)
                {
                    if (allowLogging)
                    {
                        Log.Instance.Error("InitScale ERROR: Assembly Checksum validation failed");
                    }
                    return false;
                }

                m_scaleAssembly_OK = true;
                // Logging the total also caches it, because the getter stores the hash it
                // computes.
                Log.Instance.Info(GetTotalScaleChecksum);

                if (allowLogging)
                {
                    Log.Instance.Debug("Scale Assembly Checksum Validation Passed");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (allowLogging)
                {
                    Log.Instance.Error(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Compares the file hash stored by ValidateDevice with the expected value that ScHck(3)
        /// assembles. If ValidateDevice never succeeded, the stored hash is an empty string, which
        /// cannot match.
        /// </summary>
        private bool ValidateScaleCCOChecksum(bool allowLogging)
        {
            Log.Instance.Debug("");

            m_scaleCCO_OK = false;
            if (!m_scaleCCOFileChecksum.Equals(ScHck(3)))
            {
                if (allowLogging)
                {
                    Log.Instance.Error("InitScale ERROR: Scale CCO Checksum validation failed");
                }
                return false;
            }

            m_scaleCCO_OK = true;
            if (allowLogging)
            {
                Log.Instance.Debug("Scale CCO Checksum Validation Passed");
            }
            return true;
        }

        /// <summary>
        /// Returns an expected hash by index. Type 1 is a single stored string; types 2 and 3 join
        /// a start, middle and end fragment. Any other index returns a marker containing '#' and
        /// '*', which never occur in Base64, so it can never equal a computed hash.
        /// </summary>
        private string ScHck(int type)
        {//2nd generation 
            if (type == 1) return /*ASCSHA*/  (new string[] { "HT36Z5SS/F4nh/Jaomx10Q==" }[type - 1]);
            if (type == 2) return ScHckStart(type) + "SG0jIixz" + ScHckEnd(type);
            if (type == 3) return ScHckStart(type) + "wl+31lOl" + ScHckEnd(type);

            return /*never used (para)*/ "##**NOTAVALIDTYPE**##";
        }
        private string ScHckStart(int type)
        {//2nd generation
            if (type == 1) return "";
            if (type == 2) return /*ASCSHAStart*/ "vvjVi64G";
            if (type == 3) return /*CCOSHAStart*/ "BQ2CD7uP";

            return /*never used (para)*/ "##**NOTAVALIDTYPE**##";
        }
        private string ScHckEnd(int type)
        {//2nd generation
            if (type == 1) return "";
            if (type == 2) return /*ASCSHAEnd*/ "c203qg==";
            if (type == 3) return /*CCOSHAEnd*/ "vkV+Qw==";

            return /*never used (para)*/ "##**NOTAVALIDTYPE**##";
        }

        /// <summary>
        /// Builds the legal-info report. Failed checks are retried silently first, so the flags
        /// reflect a fresh attempt.
        /// </summary>
        public ScaleLegalInfo GetScaleLegalInfo()
        {
            if (!m_scaleAssembly_OK)
            {
                ValidateScaleAssemblyChecksum(false);
            }

            if (!m_scaleCCO_OK)
            {
                ValidateScaleCCOChecksum(false);
            }

            ScaleLegalInfo scaleLegalInfo = new ScaleLegalInfo() { TestCertificateNumber = m_scaleTestCertificateText };
            // The assembly row reports the combined method hash, not a single file hash.
            scaleLegalInfo.Add("Assembly", m_scaleAssemblyFileVersion, GetTotalScaleChecksum, m_scaleAssembly_OK);
            scaleLegalInfo.Add("OPOS Scale CCO", m_scaleCCOFileVersion, m_scaleCCOFileChecksum, m_scaleCCO_OK);

            Log.Instance.Info(scaleLegalInfo.ToString());
            return scaleLegalInfo;
        }

        /// <summary>
        /// Joins every recorded SumResult in list order and returns the Base64 MD5 of the UTF-8
        /// bytes. For example, results "A" and "B" hash the string "AB". When no methods were
        /// recorded, it returns the NoChecksumAvailable resource text.
        /// </summary>
        private string GetTotalScaleChecksum
        {
            get
            {
                if (methodResults != null && methodResults.Any())
                {
                    // A cached value is trusted only while all method checks pass; after a failure
                    // the hash is recomputed on each read.
                    if (totalCheckSumPassed && !string.IsNullOrEmpty(totalScaleCheckSum))
                    {
                        return totalScaleCheckSum;
                    }
                    string allSums = string.Empty;
                    methodResults.ForEach(f => allSums += f.SumResult);
                    using (MD5 md5Hasher = new MD5CryptoServiceProvider())
                    {
                        totalScaleCheckSum = Convert.ToBase64String(md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(allSums)));
                        return totalScaleCheckSum;
                    }
                }
                return Properties.Resources.NoChecksumAvailable;
            }
        }

        #region Scale Service Methods
        /// <summary>
        /// Finds the type by full name in the given assembly and hashes one of its methods. If the
        /// assembly or type is missing, it returns false without recording a result or changing
        /// totalCheckSumPassed.
        /// </summary>
        public bool HandleServiceMethod(Assembly assembly, string typeName, string methodName, string[] expectedResult, bool allowLogging, Type[] parameters = null)
        {
            if (assembly != null)
            {
                Type type = assembly.GetType(typeName);
                if (type != null)
                {
                    return HandleMethod(type, methodName, expectedResult, allowLogging, parameters);
                }
            }
            return false;
        }

        /// <summary>
        /// Adds this method's outcome to the running AND, so callers can check totalCheckSumPassed
        /// once after a batch of calls.
        /// </summary>
        public bool HandleMethod(Type type, string methodName, string[] expectedResult, bool allowLogging, Type[] parameters = null)
        {
            string checksum;
            bool result = GetSumForMethod(type, methodName, expectedResult, out checksum, allowLogging, parameters);
            totalCheckSumPassed &= result;
            return result;
        }

        /// <summary>
        /// Hashes a method's IL bytes with MD5, encodes the hash as Base64, and accepts it if it
        /// equals any entry in expectedResult. If no method matches or it has no body, false is
        /// returned without adding an entry.
        /// </summary>
        internal bool GetSumForMethod(Type type, string methodName, string[] expectedResult, out string checksum, bool allowLogging, Type[] parameters = null)
        {
            MethodInfo mi;
            byte[] bytes = null;
            if (parameters == null)
            {
                // With no parameter types the lookup is by name only; if the name is overloaded,
                // GetMethod throws AmbiguousMatchException, which the caller's catch turns into a
                // failed validation.
                mi = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            }
            else
            {
                // This overload of GetMethod searches only public members, so a non-public method
                // with parameters is not found.
                mi = type.GetMethod(methodName, parameters);
            }

            if (mi == null)
            {
                checksum = string.Empty;
                return false;
            }

            MethodBody mb = mi.GetMethodBody();
            if (mb == null)
            {
                checksum = string.Empty;
                return false;
            }

            byte[] ilBytes = mb.GetILAsByteArray();
            using (var md5Hasher = new MD5CryptoServiceProvider())
            {
                bytes = md5Hasher.ComputeHash(ilBytes);
            }
            checksum = Convert.ToBase64String(bytes);

            bool result = expectedResult.Contains(checksum);

            // On a match the first accepted hash is stored, not the one computed. For example,
            // matching the second list entry still records the first, so the total hash stays the
            // same for every accepted build.
            var methodResult = new ChecksumResult(result, type.FullName + ":" + methodName, result ? expectedResult[0] : checksum, true);
            if (methodResults == null)
            {
                methodResults = new List<ChecksumResult>();
            }
            methodResults.Add(methodResult);
            if (allowLogging)
            {
                Log.Instance.Info(methodResult.ToString());
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Returns the value of CertifiedScaleChecksum.GetChecksum.
        /// </summary>
        private string Checksum()
        {
            return CertifiedScaleChecksum.GetChecksum();
        }
    }



    /// <summary>
    /// Holds two constant checksum strings, picked by the static Version11 switch.
    /// </summary>
    public static class CertifiedScaleChecksum
    {
        /// <summary>
        /// Global for the process; setting it changes what every caller of GetChecksum gets.
        /// </summary>
        public static bool Version11 = false;

        public static string GetChecksum()
        {
            if (Version11)
            {
                return "OQBAbtHKMkjM9s0T9tX/hQ==";
            }
            return /*v.1.2.0*/"c5+m4JV4mCypWfYhdfUnog==";
        }
    }
}
