/*
 * Checks the shape of a dash-separated license code, pulls out its leading customer code, and
 * reads or writes the code as a string value named LicenseCode under keyRoot in the local machine
 * registry hive. Validate runs a fixed sequence of checks and reports the first one that fails as
 * a negative number. GetCustomerCode does not validate anything, so callers run Validate first if
 * they need a well-formed input.
 */
using System;

namespace KInstallNet.Common
{
    public static class LicenseCode
    {
        /// <summary>
        /// The order of these members matches the order of the segments that Split produces, so
        /// casting a member to int gives that segment's index.
        /// </summary>
        enum LicenseCodeParts { CustomerCode, Date, Data1, Data2, Hash };

        private static readonly int LicenceCodeLength = 20;

        /// <summary>
        /// This is the minimum length of the first segment, and GetCustomerCode also takes exactly
        /// this many characters.
        /// </summary>
        private static readonly int CustomerCodeLength = 6;

        private static readonly int Data1Length = 5;

        private static readonly int Data2Length = 6;

        private static readonly int HashLength = 6;

        private static readonly int DateLength = 3;
        
        public static readonly string keyRoot = @"SOFTWARE\Pridavex\KInstallNet\";

        /// <summary>
        /// Returns 0 when the code is valid. It returns -1 unless there are exactly five segments,
        /// then -2 to -6 for the first segment, taken in order, that is shorter than its minimum,
        /// and -7 for any character other than A-Z, 0-9 or '-'. Segments longer than their minimum
        /// pass. For example, "ABCDEF-123-12345-123456-ABCDEF" returns 0, and the same code in
        /// lowercase returns -7.
        /// </summary>
        public static int Validate( string licenseCode ) {
            int retCode = 0;

            string[] licenseParts = licenseCode.Split( new char[] { '-' } );
            
            // Split makes a segment at every dash, so the code needs exactly four dashes. Two
            // dashes in a row give an empty segment, which then fails its length check.
            if( licenseParts.Length != 5 )
                retCode = -1;
            else if( licenseParts[(int)LicenseCodeParts.CustomerCode].Length < CustomerCodeLength )
                retCode = -2;
            else if( licenseParts[(int)LicenseCodeParts.Date].Length < DateLength )
                retCode = -3;
            else if( licenseParts[(int)LicenseCodeParts.Data1].Length < Data1Length )
                retCode = -4;
            else if( licenseParts[(int)LicenseCodeParts.Data2].Length < Data2Length )
                retCode = -5;
            else if( licenseParts[(int)LicenseCodeParts.Hash].Length < HashLength )
                retCode = -6;
            else {
                // The character scan only runs once every length check has passed. The loop keeps
                // going after a bad character, but the result is still -7.
                char[] asCharArray = licenseCode.ToCharArray();
                char currentChar;
                foreach( char c in asCharArray ) {
                    currentChar = (char)c;
                    if( ( currentChar < 'A' || currentChar > 'Z' )
                            && ( currentChar < '0' || currentChar > '9' )
                            && currentChar != '-' )
                        retCode = -7;
                }
            }

            return retCode;
        }

        public static string GetCustomerCode( string licenseCode ) {
            // Throws ArgumentOutOfRangeException if the input is shorter than six characters.
            // After a passing Validate, these six characters all come from the first segment.
            return licenseCode.Substring( 0, CustomerCodeLength );
        }

        /// <summary>
        /// Returns an empty string when the key does not exist or has no LicenseCode value, because
        /// that is the default passed to GetValue.
        /// </summary>
        public static string RegistryGet()
        {
            string sLicensecode = string.Empty;
            
            //Read
            Microsoft.Win32.RegistryKey pridavexKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyRoot);
            // OpenSubKey returns null for a missing key, so the key is only disposed when it was
            // actually opened.
            if (pridavexKey != null) {
                using (pridavexKey)
                    sLicensecode = pridavexKey.GetValue("LicenseCode", string.Empty).ToString();
            }

            return sLicensecode;
        }

        public static void RegistrySet(string license)
        {
            // CreateSubKey opens the key or creates it if it is missing. Writing under
            // LocalMachine normally needs administrative rights.
            using (Microsoft.Win32.RegistryKey pridavexKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyRoot))
                pridavexKey.SetValue("LicenseCode", license, Microsoft.Win32.RegistryValueKind.String);

        }
    }
}
