/*
 * These are unit tests for the static helpers in Utils, Utils<T> and Factory<T>. Tests that change
 * the thread culture restore it in a finally block, so later tests on the same thread see the
 * original culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using JALMENIA.ApplicationStandard.Util;
using JALMENIA.ApplicationStandard.Util.Web;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void FindArray_TellsWhetherTheArrayHoldsTheValue()
        {
            string[] columns = { "Id", "Name" };

            Assert.True(Utils<string>.FindArray(columns, "Name"));
            Assert.False(Utils<string>.FindArray(columns, "Email"));
        }

        [Fact]
        public void ToArray_CopiesTheListInOrder()
        {
            // The expected order 3, 1, 2 shows that ToArray keeps the list order and does not
            // sort.
            Assert.Equal(new[] { 3, 1, 2 }, Utils<int>.ToArray(new List<int> { 3, 1, 2 }));
        }

        [Fact]
        public void GenerateRandomPassword_HasTheSizeAndCharactersOfThePool()
        {
            string password = Utils.GenerateRandomPassword(40);

            Assert.Equal(40, password.Length);
            // Every character must come from the pool string, and the length must equal the
            // requested size.
            Assert.All(password, c => Assert.Contains(c, "sdU14FCD94d5z7hb16otwxy5fmmnrDPWF2XWM43"));
        }

        [Fact]
        public void ConvertToMByte_FormatsNumbersAndGivesEmptyForOtherText()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture makes "." the decimal separator in the expected text.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // 1572864 / 1048576 = 1.5, formatted with two decimals as "1.50 Mb".
                Assert.Equal("1.50 Mb", Utils.ConvertToMByte("1572864"));
                // Text that is not a number yields an empty string instead of an exception.
                Assert.Equal("", Utils.ConvertToMByte("many"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CheckWritePermissionOnDirectory_TrueForWritableFalseForMissing()
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);

            Assert.True(Utils.CheckWritePermissionOnDirectory(directory));
            // The check must leave no files behind in the directory it probes.
            Assert.Empty(Directory.GetFiles(directory));
            // A missing directory gives false rather than throwing.
            Assert.False(Utils.CheckWritePermissionOnDirectory(Path.Combine(directory, "missing")));
            // A non-recursive delete is enough because the previous assert showed the directory is
            // empty.
            Directory.Delete(directory);
        }

        [Fact]
        public void GetCultureName_GivesTheLanguageOfTheCurrentCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            try
            {
                // pt-BR yields only its two-letter language part.
                Assert.Equal("pt", Utils.GetCultureName());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Factory_CreatesTypeOfThisLibraryByName()
        {
            // The type name is given relative to the assembly name, which acts as the namespace
            // prefix, and must yield a Util.Web.Security instance.
            Assert.IsType<Security>(Factory<object>.CreateInstance("JALMENIA.ApplicationStandard", "Util.Web.Security"));
        }
    }
}
