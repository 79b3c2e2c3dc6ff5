/*
 * Checks the program's command-line handling for several ERP types, each in its own ProgramRun:
 * the hashing switch, the usage text printed for an unknown switch, and the error for a command
 * the configured ERP type does not offer.
 */
using Xunit;

namespace IQRetail.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Sha1PrintsThePasswordHash()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                // The output only has to contain this hex digest; other text around it is allowed.
                Assert.Contains("E5937D08C6B48E1212D1437483308CBA6F117DF9", program.Run("/sha1", "secret"));
            }
        }

        /// <summary>
        /// Each case gives one entry that this ERP type's usage must list and one it must not, so
        /// the usage text is checked per ERP type. The /service line is expected for every type.
        /// </summary>
        [Theory]
        [InlineData("IQRetail", "/testsetup - Test communication with IQ Retail", "/quotes - ")]
        [InlineData("Syspro", "/allSales - Do an orders export", "/testsetup")]
        [InlineData("Palladium", "/salesreps - Do a sales rep export", "/allSales")]
        [InlineData("Pastel", "/all - Do all exports and imports", "/customers")]
        public void AnUnknownSwitchPrintsTheUsageOfTheConfiguredErpType(string erpType, string listed, string notListed)
        {
            using (var program = new ProgramRun(erpType))
            {
                var output = program.Run("/nosuchswitch");
                Assert.Contains("/service - Run from command line as normal exe", output);
                Assert.Contains(listed, output);
                Assert.DoesNotContain(notListed, output);
            }
        }

        [Fact]
        public void ACommandTheErpTypeDoesNotOfferIsReportedAsNotSupported()
        {
            using (var program = new ProgramRun("IQRetail"))
            {
                var output = program.Run("/creditnotes");
                // The exception text has to reach the output, and Main has to log its exit
                // afterwards, so an unsupported command is reported rather than ending the program
                // abruptly.
                Assert.Contains("System.InvalidOperationException: This method is not supported by the currently configured ERP Type", output);
                Assert.Contains("Exiting Main", output);
            }
        }
    }
}
