/*
 * Unit tests pinning the expected behaviour of the shared helpers: string-to-boolean and enum
 * parsing, folder names and UNC paths, email validation, MD5 hashing, and reading SQL script lists
 * from JSON through the shared serializer. Each test calls a helper directly with literal inputs,
 * so none needs files, servers or environment variables.
 */
using System.Collections.Generic;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Enums;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Utilities;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("true", true)]
        [InlineData("TRUE", true)]
        [InlineData("1", true)]
        [InlineData("false", false)]
        [InlineData("yes", false)]
        [InlineData(null, false)]
        public void StringToBoolean(string text, bool expected)
        {
            Assert.Equal(expected, Converter.StringToBoolean(text));
        }

        [Fact]
        public void ParseToEnumFallsBackToTheDefault()
        {
            // Parsing ignores case, while names not in the enum and numeric strings such as "42"
            // fall back to the given default.
            Assert.Equal(AppCodeSql.WS, AppHelper.ParseToEnum("ws", AppCodeSql.None));
            Assert.Equal(AppCodeSql.None, AppHelper.ParseToEnum("Common", AppCodeSql.None));
            Assert.Equal(AppCodeSql.None, AppHelper.ParseToEnum("42", AppCodeSql.None));
        }

        [Fact]
        public void PathsAndFolderNames()
        {
            // The part after the underscore is the folder name; a name without one comes back
            // unchanged.
            Assert.Equal("WS", AppCodeInfo.GetFolderName("JA_WS"));
            Assert.Equal("Common", AppCodeInfo.GetFolderName("Common"));
            // GetUNCPath2 turns the drive colon into an administrative share on this machine, so
            // C:\Scripts\Init becomes \\<machine>\C$\Scripts\Init, while GetUNCPath returns the
            // local path as is.
            Assert.Equal($@"\\{System.Environment.MachineName}\C$\Scripts\Init", AppHelper.GetUNCPath2(@"C:\Scripts\Init"));
            Assert.Equal(@"C:\Scripts", AppHelper.GetUNCPath(@"C:\Scripts"));
        }

        [Fact]
        public void EmailAndHash()
        {
            Assert.True(Utilities.Utilities.IsValidEmail("admin@example.com"));
            // The display-name form is rejected even though it contains a valid address.
            Assert.False(Utilities.Utilities.IsValidEmail("Admin <admin@example.com>"));
            Assert.False(Utilities.Utilities.IsValidEmail(null));
            // The hash is expected as 32 lowercase hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Utilities.Utilities.Md5GenerateHash("abc"));
        }

        [Fact]
        public void SqlScriptListIsReadFromJson()
        {
            // Property names match the model's PascalCase names, and VersionNumber is a JSON
            // number.
            var json = "[{\"FileName\":\"WS.001.update.sql\",\"TargetSchema\":\"ws\",\"VersionNumber\":7,\"IsInit\":false,\"IsCustom\":true}]";

            var list = SerializerFactory.Create().Deserialize<List<SqlScriptConfiguration>>(json);

            var item = list.Single();
            Assert.Equal("WS.001.update.sql", item.FileName);
            Assert.Equal("ws", item.TargetSchema);
            Assert.Equal(7, item.VersionNumber);
            Assert.True(item.IsCustom);
            Assert.False(item.IsInit);
        }
    }
}
