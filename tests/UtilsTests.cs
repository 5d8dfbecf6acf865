/*
 * Tests the Utils helpers: mapping error text to ErrCode and ErrCode to a message, the MD5 string
 * hash, and reading and writing product registration under HKEY_CURRENT_USER. The registry test
 * writes its own keys in the try block, and the finally block deletes both trees even when an
 * assertion fails.
 */
using System;
using System.Collections.Generic;
using InstGlobal.UserAuth;
using Microsoft.Win32;
using SupportLib;
using Xunit;

// The library keeps static state (the shared UserAreaFunctions, the installer service).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupportLib.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ErrorTextsMapToCodesAndCodesToTheirDescription()
        {
            // Text after the first line does not stop "No such user." from matching NoSuchUser.
            Assert.Equal(ErrCode.NoSuchUser, Utils.ToErrCode("No such user.\r\nat line 3"));
            // Whitespace-only text means no error, while any unrecognised text gives UnknownError.
            Assert.Equal(ErrCode.None, Utils.ToErrCode("  "));
            Assert.Equal(ErrCode.UnknownError, Utils.ToErrCode("something else"));
            Assert.Equal("错误的用户名或密码", Utils.ToMessage(ErrCode.NoSuchUser));
        }

        [Fact]
        public void HashStringGivesMd5Hex()
        {
            // The hash is the MD5 digest of the UTF-8 text, written as 32 lowercase hex
            // characters.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utils.HashString("abc"));
            Assert.True(Utils.TestHashString());
        }

        [Fact]
        public void ProductRegistrationIsReadFromTheRegistry()
        {
            const string maker = "SupportLibTestMaker";
            // BuildDate is stored as the text of DateTime.ToBinary, and CheckProductRegistration
            // turns it back into the date.
            string buildDate = new DateTime(2026, 1, 2).ToBinary().ToString();
            try
            {
                foreach (var version in new[] { "1.0.0.0", "2.0.0.0" })
                {
                    using (var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\{maker}\en\Product\{version}"))
                    {
                        key.SetValue("TypeID", "product");
                        key.SetValue("BuildDate", buildDate);
                        key.SetValue("Version", version);
                        key.SetValue("Locale", "en");
                        key.SetValue("InstallDir", "/opt/product");
                    }
                }
                // A second tree for the same maker lies under another vendor key.
                // GetInstalledProducts must still report a single product for the maker.
                using (var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\RaldaDex\{maker}\Product"))
                {
                    key.SetValue("TypeID", "product");
                    key.SetValue("BuildDate", buildDate);
                    key.SetValue("Version", "2.0.0.0");
                }

                ProductDescription desc;
                List<ProductDescription> others;
                Assert.True(Utils.CheckProductRegistration(maker, "en", "Product", "2.0.0.0", out desc, out others));
                Assert.Equal("product", desc.TypeID);
                Assert.Equal(new DateTime(2026, 1, 2), desc.BuildDate);

                // Only the lower registered version is offered in place of a missing one.
                Assert.False(Utils.CheckProductRegistration(maker, "en", "Product", "1.5.0.0", out desc, out others));
                Assert.Equal("1.0.0.0", Assert.Single(others).Version);

                // A version that cannot be parsed gives false instead of throwing.
                Assert.False(Utils.CheckProductRegistration(maker, "en", "Product", "two", out desc, out others));

                List<ProductDescription> products;
                Assert.True(Utils.GetInstalledProducts(maker, out products));
                Assert.Equal("product", Assert.Single(products).Name, ignoreCase: true);

                var start = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
                Utils.SetLastLicenseHelperStart(maker, "en", "Product", "2.0.0.0", start);
                // DateTime equality compares ticks only, so this checks the stored instant, not
                // the Kind.
                Assert.Equal(start, Utils.GetLastLicenseHelperStart(maker, "en", "Product", "2.0.0.0"));
            }
            finally
            {
                // With false, a key that was never created does not throw, so cleanup also works
                // after an early failure.
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\{maker}", false);
                Registry.CurrentUser.DeleteSubKeyTree($@"SOFTWARE\RaldaDex\{maker}", false);
            }
        }
    }
}
