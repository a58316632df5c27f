/*
 * Checks the KInstallNet.Common helpers: reading applicationHost values by XPath, the error codes
 * that license validation returns and a registry round trip, byte and char conversions that stop
 * at NUL, and SqlMethods refusing work after Clear.
 */
using System;
using System.IO;
using System.Text;
using KInstallNet.Common;
using Xunit;

namespace KInstallNet.Tests
{
    public class CommonTests
    {
        [Theory]
        [InlineData("system.applicationHost/sites/site[@id='1']/@name", "Default Web Site")]
        [InlineData("system.applicationHost/sites/site[@id='2']/@name", "")]
        public void XMLHelper_GetXmlValue_ReadsTheFirstMatch(string xPath, string expected)
        {
            // Machine.Fresh runs first so the lookup reads from the state it sets up. Site id 2 is
            // absent, and that row expects an empty string.
            Machine.Fresh();
            Assert.Equal(expected, new XMLHelper(Machine.AppHost).GetXmlValue(xPath));
        }

        // made-up codes, each malformed in one way
        [Theory]
        [InlineData("NOT-A-CODE", -1)]
        [InlineData("ABC12-123-12345-123456-123456", -2)]
        [InlineData("ABC123-12-12345-123456-123456", -3)]
        [InlineData("ABC123-123-1234-123456-123456", -4)]
        [InlineData("ABC123-123-12345-12345-123456", -5)]
        [InlineData("ABC123-123-12345-123456-12345", -6)]
        [InlineData("abc123-123-12345-123456-123456", -7)]
        public void LicenseCode_Validate_RefusesMalformedCodes(string code, int expected)
        {
            // Each row breaks one part of the 6-3-5-6-6 layout. The bad segment gives -2 to -6 in
            // order, no layout gives -1, and lowercase gives -7.
            Assert.Equal(expected, LicenseCode.Validate(code));
        }

        [Fact]
        public void LicenseCode_RegistrySet_IsReadBackByRegistryGet()
        {
            Machine.Fresh();
            // After Machine.Fresh, reading before any write yields an empty string.
            Assert.Equal("", LicenseCode.RegistryGet());
            LicenseCode.RegistrySet("NOT-A-CODE");
            Assert.Equal("NOT-A-CODE", LicenseCode.RegistryGet());
        }

        [Theory]
        [InlineData("KInstallNet\0rest", 16, "KInstallNet")]
        [InlineData("KInstallNet", 8, "KInstall")]
        public void StringEx_AsciiBytesToString_StopsAtNulOrLength(string text, int maxLength, string expected)
        {
            // The "##" prefix tests start index 2. The first row stops at NUL before the limit of
            // 16, and the second is cut at 8 characters.
            Assert.Equal(expected, Encoding.ASCII.GetBytes("##" + text).AsciiBytesToString(2, maxLength));
        }

        [Fact]
        public void StringEx_CharsToString_StopsAtNul()
        {
            Assert.Equal("KLC", "KLC\0x".ToCharArray().CharsToString());
        }

        [Fact]
        public void SqlMethods_WithoutConnectionString_RefusesWithArgumentException()
        {
            SqlMethods sql = SqlMethods.Instance;
            // The test expects Clear to leave no usable connection string, so both calls throw
            // ArgumentException.
            sql.ConnStringBuilder.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=x";
            sql.Clear();
            Assert.Throws<ArgumentException>(() => sql.GetSqlValue("SELECT 1"));
            Assert.Throws<ArgumentException>(() => sql.ExecuteSqlFile("kinstall.sql"));
        }
    }
}
