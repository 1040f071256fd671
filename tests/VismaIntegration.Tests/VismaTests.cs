/*
 * Tests the program's jobs that need no server: booking years read from table 67, the numbers held
 * in a licence key, and the error text for a company folder that cannot be opened.
 */
using System;
using Xunit;

namespace VismaIntegration.Tests
{
    // Jobs that work on the Visma company alone, through the ADK stand-in.
    public class VismaTests
    {
        readonly Company company = new Company();

        [Fact]
        public void BookingYearsAreReadAndADateFindsItsYear()
        {
            // Two calendar years, A for 2023 and B for 2024.
            company.Table(67,
                Company.Record(0, "A", 1, Company.Day(2023, 1, 1), 2, Company.Day(2023, 12, 31)),
                Company.Record(0, "B", 1, Company.Day(2024, 1, 1), 2, Company.Day(2024, 12, 31)));

            var years = Program.getListOfBookKeepingYears(company.Common, company.Folder);

            Assert.Equal(2, years.Count);
            Assert.Equal("A", years[0].ID);
            Assert.Equal(new DateTime(2024, 1, 1), years[1].yearFrom);
            Assert.Equal(new DateTime(2024, 12, 31), years[1].yearTo);
            Assert.Equal("B", Program.getYearIDFromListOfBookingYears(new DateTime(2024, 6, 15), years));
            // A date before every year gives an empty string.
            Assert.Equal("", Program.getYearIDFromListOfBookingYears(new DateTime(2022, 6, 15), years));
        }

        [Fact]
        public void TheLicenseKeyGivesItsPartnerAndCustomerNumbers()
        {
            // The first two dash-separated groups with leading zeros dropped: 0012 gives 12, 0345
            // gives 345.
            Assert.Equal("12", Program.getPartnerIDFromLicenseKey("0012-0345-ABCD"));
            Assert.Equal("345", Program.getCustomerIDFromLicenseKey("0012-0345-ABCD"));
        }

        [Fact]
        public void OpenVismaOnAMissingCompanyGivesItsErrorText()
        {
            var missing = company.Folder + "-missing";

            var opened = Program.openVisma(company.Common, missing);

            // The text starts with ERORR: and names the folder asked for.
            Assert.StartsWith("ERORR: ", opened);
            Assert.Contains(missing, opened);
        }
    }
}
